/*
 * Opens the plugin's WPF windows. The first call registers the views and converters with Splat and
 * starts one background STA thread running a dispatcher loop, which then becomes
 * RxApp.MainThreadScheduler. Every window is then built and shown on that dispatcher. Its view
 * model is resolved from a child lifetime scope that lives until the window closes.
 */
using System;
using System.Reactive.Concurrency;
using System.Threading;
using System.Windows.Threading;
using Autofac;
using Plugin.App.Wpf.ViewModels;
using Plugin.App.Wpf.Views;
using Plugin.Sdk.Wpf.Converters;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Resto.Front.Api.UI;
using Splat;

namespace Plugin.App
{
    /// <summary>
    /// Окна плагина (WPF), модели представлений создаёт контейнер.
    /// Типы WPF затрагиваются только здесь, по нажатию кнопки в меню плагинов.
    /// </summary>
    internal static class PluginScreens
    {
        private static readonly object RegistrationLock = new object();
        /// <summary>
        /// Set once, under RegistrationLock, after the dispatcher thread is running. It is never
        /// reset.
        /// </summary>
        private static bool _isRegistered;
        /// <summary>
        /// This is the dispatcher of the shared STA thread. It is assigned on that thread before
        /// RegisterViews returns.
        /// </summary>
        private static Dispatcher _dispatcher;

        public static void ShowSettings(ILifetimeScope container, IViewManager viewManager)
        {
            Show<DejavooConfiguratorViewModel>(container, viewManager);
        }

        public static void ShowAdjustmentTips(ILifetimeScope container, IViewManager viewManager)
        {
            Show<AdjustmentTipsViewModel>(container, viewManager);
        }

        /// <summary>
        /// Показывает окно в общем для всех окон плагина STA-потоке (RxApp.MainThreadScheduler у них один).
        /// </summary>
        private static void Show<TViewModel>(ILifetimeScope container, IViewManager viewManager)
            where TViewModel : IRoutableViewModel
        {
            // Registration must come first, because _dispatcher stays null until it has run.
            RegisterViews();

            // Invoke blocks the calling thread until the window has been created and shown.
            _dispatcher.Invoke(() =>
            {
                var screen = new AppRouterScreen();
                // The child scope adds services that belong to one window. The view model
                // therefore gets this window's own screen and dialog services, alongside the
                // singletons from the plugin container.
                var scope = container.BeginLifetimeScope(builder =>
                {
                    builder.RegisterInstance(screen).AsSelf().As<IScreen>();
                    // The view manager is registered only when the host supplied one.
                    if (viewManager != null)
                        builder.RegisterInstance(viewManager).As<IViewManager>();
                    builder.RegisterType<DialogService>().As<IDialogService>();
                    builder.RegisterType<DialogNotifyService>().As<IDialogNotifyService>();
                    builder.RegisterType<TViewModel>();
                });
                // Execute on a ReactiveCommand does nothing until it is subscribed, so Subscribe
                // is what performs the navigation.
                screen.Router.Navigate.Execute(scope.Resolve<TViewModel>()).Subscribe();
                // Closing the window disposes its scope, along with everything the scope created.
                screen.View.Closed += (sender, args) => scope.Dispose();
                screen.View.Show();
            });
        }

        private static void RegisterViews()
        {
            // The lock makes concurrent first calls register the views once and start only one
            // dispatcher thread.
            lock (RegistrationLock)
            {
                if (_isRegistered)
                    return;

                Locator.CurrentMutable.RegisterViewsForViewModels(typeof(DejavooConfiguratorView).Assembly);
                Locator.CurrentMutable.RegisterConstant(new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));
                Locator.CurrentMutable.RegisterConstant(new BoolToVisibilityConverter(), typeof(IBindingTypeConverter));
                Locator.CurrentMutable.RegisterConstant(new ResourceService(), typeof(ResourceService));

                var started = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    _dispatcher = Dispatcher.CurrentDispatcher;
                    started.Set();
                    Dispatcher.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                // The wait makes sure _dispatcher has been assigned on the new thread before it is
                // used below.
                started.Wait();
                // After this, ReactiveUI schedules its main-thread work on the shared dispatcher.
                RxApp.MainThreadScheduler = new DispatcherScheduler(_dispatcher);
                _isRegistered = true;
            }
        }
    }
}
