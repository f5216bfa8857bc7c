/*
 * Shows yes/no questions in a message box owned by the screen window. The call goes through the
 * window's dispatcher, so callers on other threads block until it is answered. The yes and no
 * texts are added to the message, not to the buttons.
 */
using System.Windows;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;

namespace Plugin.Sdk.Wpf.Services
{
    public class DialogService : IDialogService
    {
        private readonly AppRouterScreen _screen;

        public DialogService(AppRouterScreen screen)
        {
            _screen = screen;
        }

        public bool ShowYesNo(string title, string message, string yesText, string noText)
        {
            return _screen.View.Dispatcher.Invoke(() =>
                MessageBox.Show(_screen.View, $"{message}\n\n{yesText} / {noText}", title, MessageBoxButton.YesNo) == MessageBoxResult.Yes);
        }
    }
}
