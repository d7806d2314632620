/*
 * Shows a message with caption, buttons and icon, returning the resulting dialog result.
 */
namespace Pelmemex.IMC.Contracts.Interfaces
{
    using Enums;
    public interface IMessageService
    {
        DialogResult ShowMessage(string message, string caption, MessageButtons buttons,
            MessageIcon image);
    }
}
