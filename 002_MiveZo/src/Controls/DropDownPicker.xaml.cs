/*
 * A MAUI content view that wraps an inner picker inside a bordered chrome with a chevron label. It
 * exposes title, items source, selected item and selected index as bindable properties, with
 * selected item and index two-way by default. The chrome is restyled whenever the view loads, gets
 * a new handler or changes size, so the narrow or wide look follows the current width.
 */
using Microsoft.Maui.Controls;
using MiveZo.BLL;
using System.Collections;

namespace MiveZo.Controls
{
    public partial class DropDownPicker : ContentView
    {
       

        public static readonly BindableProperty TitleProperty = BindableProperty.Create("Title", typeof(string), typeof(DropDownPicker), null, BindingMode.OneWay);
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create("ItemsSource", typeof(IList), typeof(DropDownPicker), null, BindingMode.OneWay);
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create("SelectedItem", typeof(object), typeof(DropDownPicker), null, BindingMode.TwoWay);
        /// <summary>
        /// Defaults to -1, the Picker convention for no selection.
        /// </summary>
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create("SelectedIndex", typeof(int), typeof(DropDownPicker), -1, BindingMode.TwoWay);

        public DropDownPicker()
        {
          
            this.InitializeComponent();
            // Width is often unknown before load, so the chrome is re-applied on each of these
            // events rather than once here.
            Loaded += (_, a) => ApplyChrome();
            HandlerChanged += (_, _) => ApplyChrome();
            SizeChanged += (_, _) => ApplyChrome();
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public IList ItemsSource
        {
            get => (IList)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        /// <summary>
        /// This is a plain property, not a bindable one; the value lives only on the inner picker.
        /// </summary>
        public BindingBase ItemDisplayBinding
        {
            get => InnerPicker.ItemDisplayBinding;
            set => InnerPicker.ItemDisplayBinding = value;
        }

        private void ApplyChrome()
        {
            // Returns early if the named XAML elements are not yet available.
            if (ChromeBorder == null || ChevronLabel == null) return;
            // Prefers the window width and falls back to the view's own width when it has no
            // window.
            var w = Window?.Width ?? this.Width;
            // An unmeasured width of 0 or -1 takes the wide branch. For example, 400 shows the
            // border and chevron, while 800 hides them.
            if (w > 0 && w < 600)
            {
                ChromeBorder.StrokeThickness = 1.5;
                ChromeBorder.Padding = new Microsoft.Maui.Thickness(10, 6, 12, 6);
                ChromeBorder.MinimumHeightRequest = 48;
                ChevronLabel.IsVisible = true;
                ChevronLabel.Opacity = 1.0;
                ChevronLabel.Text = "▼";
                ChevronLabel.WidthRequest = 18;
            }
            else
            {
                ChromeBorder.StrokeThickness = 0;
                ChromeBorder.Padding = new Microsoft.Maui.Thickness(0);
                // -1 clears the minimum height request.
                ChromeBorder.MinimumHeightRequest = -1;
                ChevronLabel.IsVisible = false;
                ChevronLabel.WidthRequest = 0;
            }
        }
    }
}
