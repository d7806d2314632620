/*
 * File formats, each with a Description attribute holding its display text, such as "Text" or
 * "OME-TIFF 16-bit".
 */
using System.ComponentModel;

namespace Pelmemex.IMC.Contracts
{
    public enum FileType
    {
        [Description("TIFF (Rgb 24)")]
        TiffRgb24,

        [Description("Text")]
        Text,

        [Description("OME-TIFF 16-bit")]
        OmeTiffGray16,

        [Description("OME-TIFF 32-bit")]
        OmeTiffGray32
    }
}
