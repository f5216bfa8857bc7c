// Stand-in for ReactiveUI.WPF's activation fetcher (ReactiveUI.WPF is not served here): a WPF view is active
// while it is loaded, which is what WhenActivated on the views needs.
using System;
using System.Reactive.Linq;
using System.Windows;

namespace ReactiveUI
{
    public class ActivationForViewFetcher : IActivationForViewFetcher
    {
        public int GetAffinityForView(Type view)
        {
            return typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;
        }

        public IObservable<bool> GetActivationForView(IActivatableView view)
        {
            if (!(view is FrameworkElement element))
            {
                return Observable.Empty<bool>();
            }

            var loaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(handler => element.Loaded += handler, handler => element.Loaded -= handler)
                .Select(_ => true);
            var unloaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(handler => element.Unloaded += handler, handler => element.Unloaded -= handler)
                .Select(_ => false);

            return loaded.Merge(unloaded).StartWith(element.IsLoaded).DistinctUntilChanged();
        }
    }
}
