/*
 * Declares status enums for acquisitions and panoramas, plus the contract for handling an MCD
 * file: reading and saving schemas, reading images between start and end offsets, saving a slide
 * image, backing up and truncating.
 */
using System.Drawing;

namespace CytofShared
{
    public enum AcquisitionStatus
    {
        Pending,
        Stopped,
        Done,
    }

    public enum PanoramaStatus
    {
        Pending,
        Done,
    }

    public interface IIMCFileHandlingStrategy
    {
        string Filename { get; }
        long SlideImageOffset { get; }
        long WriteOffset { get; }
        void CreateBackupSchema(MCDSchemas schemas);
        MCDSchemas Read(string filename);
        Image ReadImage(long start, long end);
        void Save(MCDSchemas Schemas);
        void Save(Image image);
        void SaveAs(string filename, MCDSchemas Schemas);
        void SaveSlideImage(Image image);
        void Truncate();
    }
}
