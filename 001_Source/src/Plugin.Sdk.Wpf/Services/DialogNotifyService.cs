/*
 * Exposes the screen window's KeyDown events as an observable of KeyEventArgs. The handler is
 * attached when something subscribes and removed when that subscription is disposed.
 */
using System;
using System.Reactive.Linq;
using System.Windows.Input;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;

namespace Plugin.Sdk.Wpf.Services
{
    public class DialogNotifyService : IDialogNotifyService
    {
        public DialogNotifyService(AppRouterScreen screen)
        {
            KeyDown = Observable
                .FromEventPattern<KeyEventHandler, KeyEventArgs>(handler => screen.View.KeyDown += handler, handler => screen.View.KeyDown -= handler)
                .Select(item => item.EventArgs);
        }

        public IObservable<KeyEventArgs> KeyDown { get; }
    }
}
