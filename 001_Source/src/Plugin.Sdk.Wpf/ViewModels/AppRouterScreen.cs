/*
 * A plugin window driven by a router. Each instance owns a RoutingState and a centred 1024×768
 * Window. Whenever the router's current view model changes, the view is resolved through
 * ViewLocator, given that view model, and set as the window content. Callers therefore navigate
 * before calling ShowDialog so the window opens with content.
 */
using System;
using System.Windows;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.ViewModels
{
    /// <summary>
    /// Окно плагина: показывает представление текущей модели представления маршрутизатора (через ViewLocator).
    /// </summary>
    public class AppRouterScreen : ReactiveObject, IScreen
    {
        public AppRouterScreen()
        {
            Router = new RoutingState();
            View = new Window
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Width = 1024,
                Height = 768,
            };

            Router.CurrentViewModel.Subscribe(viewModel => View.Content = ResolveView(viewModel));
        }

        public RoutingState Router { get; }

        public Window View { get; }

        private static object ResolveView(IRoutableViewModel viewModel)
        {
            if (viewModel == null)
            {
                return null;
            }

            // A missing view registration throws inside the CurrentViewModel subscription. A null
            // view model clears the window content.
            var view = ViewLocator.Current.ResolveView(viewModel)
                       ?? throw new InvalidOperationException($"No view is registered for {viewModel.GetType().Name}.");
            view.ViewModel = viewModel;
            return view;
        }
    }
}
