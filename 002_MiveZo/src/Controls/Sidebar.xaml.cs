/*
 * Declares a bindable item source and an expanded flag. IsExpanded defaults to true. ItemsSource
 * has no default and stays null until it is bound or set.
 */
using System.Collections;
using Microsoft.Maui.Controls;

namespace MiveZo.Controls;

public partial class Sidebar : ContentView
{
    public IEnumerable ItemsSource
    {
        get => (IEnumerable)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public static readonly BindableProperty ItemsSourceProperty =
        BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(Sidebar));

    public static readonly BindableProperty IsExpandedProperty =
        BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(Sidebar), true);

    public Sidebar() => InitializeComponent();
}
