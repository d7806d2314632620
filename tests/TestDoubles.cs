using System.Collections.Generic;
using Pelmemex.IMC.Contracts.Enums;
using Pelmemex.IMC.Contracts.Interfaces;

// Mono's MEF can fail to build a metadata view proxy when two test classes compose at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Pelmemex.IMC.Tests
{
    /// <summary>
    /// Stands in for the program's message box service, which is WPF; records what it was asked to
    /// show.
    /// </summary>
    public class MessageServiceDouble : IMessageService
    {
        public List<string> Messages { get; } = new List<string>();

        public DialogResult ShowMessage(string message, string caption, MessageButtons buttons, MessageIcon image)
        {
            this.Messages.Add(message);
            return DialogResult.OK;
        }
    }

    /// <summary>
    /// Stands in for the program's window service, which is WPF; does nothing.
    /// </summary>
    public class ViewServiceDouble : IViewService
    {
        public void CloseMainWindow()
        {
        }

        public IView GetView(string type)
        {
            return null;
        }

        public void OpenWindowsExplorer(string path)
        {
        }
    }
}
