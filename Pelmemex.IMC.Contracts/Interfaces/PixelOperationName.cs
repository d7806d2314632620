/*
 * Names the pixel operations, from finding histogram intensities to creating a total ion current
 * image.
 */
namespace Pelmemex.IMC.Contracts.Interfaces
{
    public enum PixelOperationName
    {
        FindHistogramIntensities,
        IntensityFiltering,
        Gamma,
        RGBTranslation,
        CreateImage,
        CombRGBTranslation,
        CreateMergedImage,
        CreateTotalIonCurrentImage
    }
}
