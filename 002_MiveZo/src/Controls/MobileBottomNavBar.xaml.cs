/*
 * Exposes a bindable ItemsSource collection on a content view whose XAML layout the constructor
 * loads.
 */
using System.Collections;
using Microsoft.Maui.Controls;

using Microsoft.Maui.Graphics;
namespace MiveZo.Controls;
public partial class MobileBottomNavBar : ContentView
{
    /// <summary>
    /// No default value or change callback is registered, so ItemsSource reads null until it is
    /// bound or set.
    /// </summary>
    public static readonly BindableProperty ItemsSourceProperty =
        BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(MobileBottomNavBar));

    public IEnumerable ItemsSource
    {
        get => (IEnumerable)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public MobileBottomNavBar()
    {
        InitializeComponent();
    }
}
