/*
 * Message box icons; some names share a value, so Hand, Stop and Error are equal.
 */
namespace Pelmemex.IMC.Contracts.Enums
{
    public enum MessageIcon
    {
        None = 0,
        Hand = 16,
        Stop = 16,
        Error = 16,
        Question = 32,
        Exclamation = 48,
        Warning = 48,
        Asterisk = 64,
        Information = 64
    }
}
