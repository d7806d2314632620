/*
 * Button sets for a message box; the value 2 is not used.
 */
namespace Pelmemex.IMC.Contracts.Enums
{
    public enum MessageButtons
    {
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4,
    }
}
