/*
 * Disposable contract for a file handler that loads, saves, reports changes, exposes data access
 * and reads an image at an offset.
 */
using System;
using System.Windows.Media.Imaging;

namespace Pelmemex.IMC.Contracts.Interfaces
{
    public interface IFileHandlerStrategy : IDisposable
    {
        string Filename { get; }

        object GetDataAccess();

        bool HasChanges();

        void Load(string filename);

        BitmapSource ReadImage(long offset);

        void Save(string filename);
    }
}
