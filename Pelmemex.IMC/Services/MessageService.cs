using System.ComponentModel.Composition;
using System.Windows;
using Pelmemex.IMC.Contracts.Interfaces;
using DialogResult = Pelmemex.IMC.Contracts.Enums.DialogResult;
using MessageButtons = Pelmemex.IMC.Contracts.Enums.MessageButtons;
using MessageIcon = Pelmemex.IMC.Contracts.Enums.MessageIcon;

namespace Pelmemex.IMC.Services
{
    /// <summary>
    /// Shows messages in a WPF message box. The buttons, icons and results share their values with
    /// the message box's own.
    /// </summary>
    [Export(typeof(IMessageService))]
    public class MessageService : IMessageService
    {
        public DialogResult ShowMessage(string message, string caption, MessageButtons buttons, MessageIcon image)
        {
            return (DialogResult)MessageBox.Show(message, caption, (MessageBoxButton)buttons, (MessageBoxImage)image);
        }
    }
}
