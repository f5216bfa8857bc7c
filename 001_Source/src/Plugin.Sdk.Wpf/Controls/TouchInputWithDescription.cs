/*
 * Text input for touch screens. It wraps a TextBox bound two-way to Text. A touch or mouse press
 * opens the ViewManager keyboard with the current text, and a non-null result replaces Text.
 * Changes to the dependency properties are also raised through INotifyPropertyChanged so
 * ReactiveUI bindings see them. Without a ViewManager, the press goes through and the TextBox
 * works normally.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Resto.Front.Api.UI;

namespace Plugin.Sdk.Wpf.Controls
{
    /// <summary>
    /// Поле ввода для сенсорного экрана: при касании открывает экранную клавиатуру iikoFront.
    /// </summary>
    public class TouchInputWithDescription : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Text binds two-way by default and starts as an empty string.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(TouchInputWithDescription),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPropertyChanged));

        public static readonly DependencyProperty ViewManagerProperty = DependencyProperty.Register(
            nameof(ViewManager), typeof(IViewManager), typeof(TouchInputWithDescription),
            new PropertyMetadata(null, OnPropertyChanged));

        public TouchInputWithDescription()
        {
            var textBox = new TextBox { Margin = new Thickness(4) };
            // The PropertyChanged trigger copies every typed character into Text straight away,
            // not only when focus is lost.
            textBox.SetBinding(TextBox.TextProperty, new Binding(nameof(Text))
            {
                Source = this,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            });
            // These are preview events, so they fire before the TextBox handles the press. Marking
            // them handled after the keyboard is shown stops the TextBox from also taking the
            // press.
            textBox.PreviewTouchDown += (sender, args) => args.Handled = ShowKeyboard();
            textBox.PreviewMouseDown += (sender, args) => args.Handled = ShowKeyboard();
            Content = textBox;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public IViewManager ViewManager
        {
            get => (IViewManager)GetValue(ViewManagerProperty);
            set => SetValue(ViewManagerProperty, value);
        }

        /// <summary>
        /// One callback serves both properties and forwards the property's name.
        /// </summary>
        private static void OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var control = (TouchInputWithDescription)sender;
            control.PropertyChanged?.Invoke(control, new PropertyChangedEventArgs(args.Property.Name));
        }

        private bool ShowKeyboard()
        {
            if (ViewManager == null)
            {
                return false;
            }

            // A null result from the keyboard leaves Text unchanged.
            var text = ViewManager.ShowKeyboard(Text);
            if (text != null)
            {
                Text = text;
            }

            return true;
        }
    }
}
