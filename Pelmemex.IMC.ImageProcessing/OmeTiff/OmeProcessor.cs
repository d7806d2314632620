using System.Xml.Linq;
using Pelmemex.IMC.Data;

namespace Pelmemex.IMC.ImageProcessing.OmeTiff
{
    /// <summary>
    /// Builds OME-XML for the IMAGEDESCRIPTION tag of OME-TIFF pages.
    /// </summary>
    public static class OmeProcessor
    {
        private static readonly XNamespace ome = "http://www.openmicroscopy.org/Schemas/OME/2016-06";

        /// <summary>
        /// Describes one channel page as a single image of one plane. The size is the ROI's width
        /// and height, and the physical pixel size is the ROI's step in micrometres, the schema's
        /// default unit; a step of 0 or less is left out. The image is named by the channel ID and
        /// the channel by its label. TiffData with no attributes places the plane at the first IFD
        /// of the file.
        /// </summary>
        public static string GenerateOmeHeader(ROIChannel channel, PixelType type)
        {
            var roi = channel.ROI;

            var pixels = new XElement(ome + "Pixels",
                new XAttribute("ID", "Pixels:0"),
                new XAttribute("DimensionOrder", "XYZCT"),
                new XAttribute("Type", type.ToString()),
                new XAttribute("SizeX", roi.Width),
                new XAttribute("SizeY", roi.Height),
                new XAttribute("SizeZ", 1),
                new XAttribute("SizeC", 1),
                new XAttribute("SizeT", 1));

            if (roi.StepX > 0f)
                pixels.Add(new XAttribute("PhysicalSizeX", roi.StepX));
            if (roi.StepY > 0f)
                pixels.Add(new XAttribute("PhysicalSizeY", roi.StepY));

            pixels.Add(
                new XElement(ome + "Channel",
                    new XAttribute("ID", "Channel:0:0"),
                    new XAttribute("Name", channel.Label ?? string.Empty),
                    new XAttribute("SamplesPerPixel", 1)),
                new XElement(ome + "TiffData"));

            var image = new XElement(ome + "Image",
                new XAttribute("ID", "Image:0"),
                new XAttribute("Name", channel.ChannelID),
                pixels);

            return new XElement(ome + "OME", image).ToString();
        }
    }
}
