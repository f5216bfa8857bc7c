/*
 * ReactiveUI binding converter from bool to Visibility. Its affinity of 10 beats
 * TrueToHiddenConverter's 1, so it is chosen when both are registered.
 */
using System;
using System.Windows;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.Converters
{
    /// <summary>
    /// true -> Visible, false -> Collapsed.
    /// </summary>
    public class BoolToVisibilityConverter : IBindingTypeConverter
    {
        public int GetAffinityForObjects(Type fromType, Type toType)
        {
            return fromType == typeof(bool) && toType == typeof(Visibility) ? 10 : 0;
        }

        public bool TryConvert(object from, Type toType, object conversionHint, out object result)
        {
            // Anything but a boxed true, including null, gives Collapsed.
            result = from is true ? Visibility.Visible : Visibility.Collapsed;
            return true;
        }
    }
}
