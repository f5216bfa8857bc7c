/*
 * Builds one theme dictionary at construction and merges it into the resources it is given, so
 * every caller shares the same instance. Buttons and TextBoxes inherit a base style with font size
 * 20, margin 4 and minimum height 48, while ListBoxes get only the font size. The styles are keyed
 * by type, so they apply as implicit styles.
 */
using System.Windows;
using System.Windows.Controls;

namespace Plugin.Sdk.Wpf.Services
{
    /// <summary>
    /// Тема плагина (крупные элементы для сенсорного экрана), добавляемая в ресурсы представлений.
    /// </summary>
    public class ResourceService
    {
        private readonly ResourceDictionary _theme;

        public ResourceService()
        {
            var control = new Style(typeof(Control));
            control.Setters.Add(new Setter(Control.FontSizeProperty, 20.0));
            control.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4)));
            control.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 48.0));

            _theme = new ResourceDictionary
            {
                { typeof(Button), new Style(typeof(Button), control) },
                { typeof(TextBox), new Style(typeof(TextBox), control) },
                { typeof(ListBox), new Style(typeof(ListBox)) { Setters = { new Setter(Control.FontSizeProperty, 20.0) } } },
            };
        }

        public void SetTheme(ResourceDictionary resources)
        {
            // Each call adds another merged reference, so calling it twice on the same resources
            // adds the theme twice.
            resources.MergedDictionaries.Add(_theme);
        }
    }
}
