namespace Pelmemex.IMC.ImageProcessing.OmeTiff
{
    /// <summary>
    /// OME-XML pixel types that the TIFF writers use. Each name is written as it stands, so it must
    /// match the OME schema's value.
    /// </summary>
    public enum PixelType
    {
        uint16,
        @float
    }
}
