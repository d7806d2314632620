/*
 * Holds progress state for a progress display: a maximum, a current value, a message, visibility
 * and an indeterminate flag, each set through SetProperty. Callers start with one of the Show
 * overloads, step with IncrementProgress and finish with Hide.
 */
using System.ComponentModel.Composition;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.Shared.ComponentModel;

namespace Pelmemex.IMC.Tools
{
    [Export( typeof( IReportProgress ) )]
    [PartCreationPolicy( CreationPolicy.NonShared )]
    public class ReportProgress : NotifyPropertyChangedBase, IReportProgress
    {
        private int    progressMaximum;
        private int    progressValue;
        private string progressMessage;
        private bool   visible;
        private bool   isIndeterminate;

        public bool IsIndeterminate
        {
            get { return isIndeterminate; }
            set { SetProperty( ref isIndeterminate, value ); }
        }

        public bool IsVisible
        {
            get { return visible; }
            private set { SetProperty( ref visible, value ); }
        }

        public int Maximum
        {
            get { return progressMaximum; }
            private set { SetProperty( ref progressMaximum, value ); }
        }

        public string Message
        {
            get { return progressMessage; }
            private set { SetProperty( ref progressMessage, value ); }
        }

        public int Progress
        {
            get { return progressValue; }
            private set { SetProperty( ref progressValue, value ); }
        }

        public void Hide()
        {
            IsVisible = false;
        }

        public void IncrementProgress()
        {
            // Not capped at Maximum; after Show(3) and three calls, Progress is 3 of 3.
            Progress++;
        }

        public void SetMaximum( int maximum )
        {
            Maximum = maximum;
        }

        public void SetMessage( string message )
        {
            Message = message;
        }

        public void Show( int maximum, string message )
        {
            SetMaximum( maximum );
            SetMessage( message );
            Progress  = 0;
            // Progress is reset to 0 on every Show, while Hide leaves all values in place.
            IsVisible = true;

            // A zero maximum clears IsIndeterminate; any other maximum leaves it as it was.
            if ( maximum == 0 )
            {
                IsIndeterminate = false;
            }
        }

        public void Show( string message )
        {
            // A message alone gives a maximum of 0, so IsIndeterminate is cleared.
            Show( 0, message );
        }

        public void Show( int maximum )
        {
            // A count alone gives an empty message.
            Show( maximum, string.Empty );
        }
    }
}
