/*
 * Names the kinds of data an export works on.
 */
namespace Pelmemex.IMC.Contracts
{
    public enum ExportDataType
    {
        ROI,
        UIElement,
        Region,
        Array,
    }
}
