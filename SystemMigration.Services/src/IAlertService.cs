/*
 * Declares alerts shown with a text and caption; the question and warning variants return a bool.
 */
namespace SystemMigration.Services
{
    public interface IAlertService
    {
        void ShowInformation(string text, string caption);
        void ShowError(string text, string caption);
        bool ShowQuestion(string text, string caption);
        bool ShowWarning(string text, string caption);
    }
}
