using System;
using System.Windows.Input;

namespace Plugin.Sdk.Wpf.Interfaces
{
    /// <summary>
    /// PluginScreens registers the implementation in each window's own lifetime scope.
    /// </summary>
    public interface IDialogNotifyService
    {
        /// <summary>
        /// Нажатия клавиш в окне плагина.
        /// </summary>
        IObservable<KeyEventArgs> KeyDown { get; }
    }
}
