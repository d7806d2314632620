/*
 * Progress reporting contract: Show starts a display with a maximum, a message or both,
 * IncrementProgress advances it, SetMessage changes its text, and Hide ends it.
 */
namespace Pelmemex.IMC.Contracts.Interfaces
{
    public interface IReportProgress
    {
        bool IsIndeterminate { get; set; }
        bool IsVisible { get; }
        int Maximum { get; }
        string Message { get; }
        int Progress { get; }

        void Hide();

        void IncrementProgress();

        void SetMessage(string message);

        void Show(int maximum, string message);

        void Show(string message);

        void Show(int maximum);
    }
}
