/*
 * ReactiveUI converter from true to Hidden and false to Visible. Its affinity of 1 is below
 * BoolToVisibilityConverter's 10, so it is not chosen over that converter automatically. Hidden
 * keeps the element's layout space, unlike Collapsed.
 */
using System;
using System.Windows;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.Converters
{
    /// <summary>
    /// true -> Hidden, false -> Visible: скрывает представление, пока выполняется команда.
    /// </summary>
    public class TrueToHiddenConverter : IBindingTypeConverter
    {
        public int GetAffinityForObjects(Type fromType, Type toType)
        {
            return fromType == typeof(bool) && toType == typeof(Visibility) ? 1 : 0;
        }

        public bool TryConvert(object from, Type toType, object conversionHint, out object result)
        {
            result = from is true ? Visibility.Hidden : Visibility.Visible;
            return true;
        }
    }
}
