/*
 * Pairs a label with a picker in a grid and exposes bindable properties for the label text, title,
 * items, selected item and selected index, while the item display binding is handed straight to
 * the inner picker. On load and on each size change it measures the available width and rearranges
 * the grid. Below the breakpoint, the label sits above a full-width picker and the separator is
 * hidden. Otherwise the label, separator and picker share one row across three columns.
 */
using Microsoft.Maui.Controls;

namespace MiveZo.Controls;

public partial class LabeledDropDown : ContentView
{
    public static readonly BindableProperty LabelProperty =
        BindableProperty.Create(nameof(Label), typeof(string), typeof(LabeledDropDown), "",
            BindingMode.OneWay);

    public static readonly BindableProperty TitleProperty =
        BindableProperty.Create(nameof(Title), typeof(string), typeof(LabeledDropDown), null,
            BindingMode.OneWay);

    public static readonly BindableProperty ItemsSourceProperty =
        BindableProperty.Create(nameof(ItemsSource), typeof(System.Collections.IList), typeof(LabeledDropDown), null,
            BindingMode.OneWay);

    /// <summary>
    /// Selection properties default to two-way, so a bound view model receives the user's picks
    /// without declaring a mode.
    /// </summary>
    public static readonly BindableProperty SelectedItemProperty =
        BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(LabeledDropDown), null,
            BindingMode.TwoWay);

    public static readonly BindableProperty SelectedIndexProperty =
        BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(LabeledDropDown), -1,
            BindingMode.TwoWay);

    /// <summary>
    /// A width of 599 gives the compact layout; 600 or more gives the single-row layout.
    /// </summary>
    private const double CompactBreakpoint = 600;
    /// <summary>
    /// Holds the last layout applied, so size changes that stay on the same side of the breakpoint
    /// skip regridding.
    /// </summary>
    private bool _isCompact;

    public LabeledDropDown()
    {
        InitializeComponent();
        // Forced so the first pass is applied even when the measured width matches the initial
        // false value of _isCompact.
        Loaded += (_, _) => ApplyResponsiveLayout(force: true);
        SizeChanged += (_, _) => ApplyResponsiveLayout(force: false);
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public System.Collections.IList ItemsSource
    {
        get => (System.Collections.IList)GetValue(ItemsSourceProperty);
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

    public BindingBase ItemDisplayBinding
    {
        get => FieldPicker.ItemDisplayBinding;
        set => FieldPicker.ItemDisplayBinding = value;
    }

    private void ApplyResponsiveLayout(bool force)
    {
        if (FieldLabel == null || FieldPicker == null || SeparatorLabel == null)
            return;

        // Width is taken from the window first, then this view, then the nearest ancestor with a
        // positive width. For example, a window of -1 and an own width of -1 with a parent at 800
        // gives 800, which is wide.
        var width = Window?.Width ?? -1;
        if (width <= 0)
            width = Width;
        if (width <= 0)
        {
            var ancestor = Parent as VisualElement;
            while (ancestor != null)
            {
                if (ancestor.Width > 0)
                {
                    width = ancestor.Width;
                    break;
                }

                ancestor = ancestor.Parent as VisualElement;
            }
        }

        // With no positive width anywhere, the grid is left as it is and a later size change
        // decides.
        if (width <= 0)
            return;

        var compact = width < CompactBreakpoint;
        if (!force && compact == _isCompact)
            return;

        _isCompact = compact;

        if (compact)
        {
            SeparatorLabel.IsVisible = false;
            Grid.SetRow(FieldLabel, 0);
            Grid.SetColumn(FieldLabel, 0);
            Grid.SetColumnSpan(FieldLabel, 3);

            Grid.SetRow(FieldPicker, 1);
            Grid.SetColumn(FieldPicker, 0);
            Grid.SetColumnSpan(FieldPicker, 3);
            FieldPicker.HorizontalOptions = LayoutOptions.Fill;
            // -1 clears any fixed width request, so Fill alone sizes the picker.
            FieldPicker.WidthRequest = -1;
        }
        else
        {
            SeparatorLabel.IsVisible = true;
            Grid.SetRow(FieldLabel, 0);
            Grid.SetColumn(FieldLabel, 0);
            Grid.SetColumnSpan(FieldLabel, 1);

            Grid.SetRow(SeparatorLabel, 0);
            Grid.SetColumn(SeparatorLabel, 1);
            Grid.SetColumnSpan(SeparatorLabel, 1);

            Grid.SetRow(FieldPicker, 0);
            Grid.SetColumn(FieldPicker, 2);
            Grid.SetColumnSpan(FieldPicker, 1);
            FieldPicker.HorizontalOptions = LayoutOptions.Fill;
            FieldPicker.WidthRequest = -1;
        }
    }
}
