/*
 * Contract for a blocking yes/no question that returns true when the answer is yes.
 */
namespace Plugin.Sdk.Wpf.Interfaces
{
    public interface IDialogService
    {
        bool ShowYesNo(string title, string message, string yesText, string noText);
    }
}
