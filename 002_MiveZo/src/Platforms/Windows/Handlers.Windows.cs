/*
 * Extends Windows handler mappings so that toggle switches, check boxes and picker-style controls
 * follow the light or dark choice reported by AppThemePreferences. Each Configure method appends a
 * named entry to a MAUI handler mapper. When that entry runs for a control, it styles the control
 * once. It styles it again on AppThemePreferences.ThemeChanged and on some control events, and it
 * drops the ThemeChanged subscription when the MAUI view's handler is cleared.
 * PickerThemeMapper.SyncRootTheme sets RequestedTheme on each window's root content, and the check
 * box styling calls it before it restyles itself.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using MiveZo.Services;
using WinUIApp = Microsoft.UI.Xaml.Application;
using WinUIControl = Microsoft.UI.Xaml.Controls.Control;
using WinUIWindow = Microsoft.UI.Xaml.Window;
using MauiColors = Microsoft.Maui.Graphics.Colors;
using SolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using TimePicker = Microsoft.UI.Xaml.Controls.TimePicker;
using Visibility = Microsoft.UI.Xaml.Visibility;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace MiveZo.Platforms.Windows;

internal static class SwitchThemeMapper
{
    public static void Configure()
    {
        // Runs each time the switch handler maps the view. It clears the On/Off label content and
        // the minimum width, so the toggle is not padded for its labels.
        SwitchHandler.Mapper.AppendToMapping("ThemeForeground", (handler, view) =>
        {
            if (handler.PlatformView is not ToggleSwitch platform
                || view is not Switch switchView)
            {
                return;
            }

            platform.OnContent = null;
            platform.OffContent = null;
            platform.MinWidth = 0;

            // The top bar dark mode switch is matched by exact ordinal AutomationId and gets a
            // fixed width of 44, centered vertically.
            if (string.Equals(switchView.AutomationId, "TopBarDarkModeSwitch", StringComparison.Ordinal))
            {
                platform.Width = 44;
                platform.VerticalAlignment = VerticalAlignment.Center;
            }

            // Reads handler.PlatformView again instead of using the captured platform, so later
            // calls style the ToggleSwitch the handler holds at that moment and return if it no
            // longer has one. It repeats the layout resets and then picks an opaque foreground
            // brush, white in dark theme and a dark color in light theme.
            void Apply()
            {
                if (handler.PlatformView is not ToggleSwitch current)
                {
                    return;
                }

                current.OnContent = null;
                current.OffContent = null;
                current.MinWidth = 0;

                if (string.Equals(switchView.AutomationId, "TopBarDarkModeSwitch", StringComparison.Ordinal))
                {
                    current.Width = 44;
                    current.VerticalAlignment = VerticalAlignment.Center;
                }

                current.Foreground = AppThemePreferences.IsDarkTheme()
                    ? new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 255, 255, 255))
                    : new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 11, 18, 32));
            }

            Apply();

            // Declared before it is assigned so that the HandlerChanging lambda can remove this
            // exact delegate instance.
            EventHandler? themeChanged = null;
            themeChanged = (_, _) => Apply();
            AppThemePreferences.ThemeChanged += themeChanged;

            // A null NewHandler means the view is being disconnected, so the static ThemeChanged
            // event stops referencing this closure.
            switchView.HandlerChanging += (_, args) =>
            {
                if (args.NewHandler is null && themeChanged is not null)
                {
                    AppThemePreferences.ThemeChanged -= themeChanged;
                }
            };

            // Runs the styling again each time IsOn changes on the native switch.
            platform.RegisterPropertyChangedCallback(ToggleSwitch.IsOnProperty, (_, _) => Apply());
        });
    }
}

internal static class CheckBoxThemeMapper
{
    public static void Configure()
    {
        // Styles both the native check box and the MAUI view's Color, so the two hold matching
        // values for the current theme.
        CheckBoxHandler.Mapper.AppendToMapping("ThemeCheckBox", (handler, view) =>
        {
            if (handler.PlatformView is not Microsoft.UI.Xaml.Controls.CheckBox platform
                || view is not Microsoft.Maui.Controls.CheckBox maui)
            {
                return;
            }

            void Apply()
            {
                // Brings the window root's RequestedTheme in line first, so the root and this
                // control agree before it is restyled.
                PickerThemeMapper.SyncRootTheme();
                var dark = AppThemePreferences.IsDarkTheme();
                platform.RequestedTheme = dark ? ElementTheme.Dark : ElementTheme.Light;

                if (dark)
                {
                    platform.Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 248, 250, 252));
                    maui.Color = MauiColors.White;
                }
                else
                {
                    platform.Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 30, 58, 138));
                    maui.Color = Microsoft.Maui.Graphics.Color.FromArgb("#1E3A8A");
                }

                // Forces a new measure and a synchronous layout pass after the theme and brush
                // change.
                platform.InvalidateMeasure();
                platform.UpdateLayout();
            }

            Apply();

            // Kept in a variable so the same delegate can be removed on disconnect. Loaded runs
            // Apply again when the control enters the visual tree.
            var loadedHandler = new RoutedEventHandler((_, __) => Apply());
            platform.Loaded += loadedHandler;

            EventHandler? themeChanged = null;
            themeChanged = (_, _) =>
            {
                // Without a DispatcherQueue, Apply runs inline on the raising thread. Otherwise it
                // is queued onto the control's UI thread.
                if (platform.DispatcherQueue is null)
                {
                    Apply();
                    return;
                }

                platform.DispatcherQueue.TryEnqueue(Apply);
            };
            AppThemePreferences.ThemeChanged += themeChanged;

            // Fires on every handler change, but only a disconnect (a null NewHandler) detaches
            // the Loaded and ThemeChanged handlers.
            maui.HandlerChanging += (_, args) =>
            {
                if (args.NewHandler is not null)
                {
                    return;
                }

                platform.Loaded -= loadedHandler;
                if (themeChanged is not null)
                {
                    AppThemePreferences.ThemeChanged -= themeChanged;
                }
            };
        });
    }
}

internal static class PickerThemeMapper
{
    public static void Configure()
    {
        // Applies the root theme now and subscribes a delegate that keeps window roots following
        // later theme changes.
        SyncRootTheme();
        AppThemePreferences.ThemeChanged += (_, _) => SyncRootTheme();

        // All three picker handlers get an entry under the same key. The pattern checks skip
        // controls whose native or MAUI type differs, and Attach wires in the matching apply
        // method.
        PickerHandler.Mapper.AppendToMapping("ThemeDropDownGlyph", (handler, view) =>
        {
            if (handler.PlatformView is not ComboBox combo
                || view is not Microsoft.Maui.Controls.Picker picker)
            {
                return;
            }

            Attach(combo, picker, ApplyComboBox);
        });

        DatePickerHandler.Mapper.AppendToMapping("ThemeDropDownGlyph", (handler, view) =>
        {
            if (handler.PlatformView is not CalendarDatePicker calendar
                || view is not Microsoft.Maui.Controls.DatePicker datePicker)
            {
                return;
            }

            Attach(calendar, datePicker, ApplyCalendarDatePicker);
        });

        TimePickerHandler.Mapper.AppendToMapping("ThemeDropDownGlyph", (handler, view) =>
        {
            if (handler.PlatformView is not TimePicker timePicker
                || view is not Microsoft.Maui.Controls.TimePicker mauiTimePicker)
            {
                return;
            }

            Attach(timePicker, mauiTimePicker, ApplyTimePicker);
        });
    }

    /// <summary>
    /// The theme is set on each window's root content element, so theme resources below it resolve
    /// to light or dark. Windows without a native handler, or whose content is not a
    /// FrameworkElement, are skipped. Nothing happens when there is no current application.
    /// </summary>
    internal static void SyncRootTheme()
    {
        var theme = AppThemePreferences.IsDarkTheme() ? ElementTheme.Dark : ElementTheme.Light;
        if (Microsoft.Maui.Controls.Application.Current?.Windows is not { } windows)
        {
            return;
        }

        foreach (var window in windows)
        {
            if (window.Handler?.PlatformView is WinUIWindow nativeWindow
                && nativeWindow.Content is FrameworkElement frameworkElement)
            {
                frameworkElement.RequestedTheme = theme;
            }
        }
    }

    /// <summary>
    /// Generic form of the check box wiring: it applies now, on Loaded and on every ThemeChanged,
    /// then unhooks both events when the view loses its handler. The platform argument is captured,
    /// so every call styles the instance passed in here.
    /// </summary>
    private static void Attach<TPlatform, TView>(TPlatform platform, TView view, Action<TPlatform> apply)
        where TPlatform : FrameworkElement
        where TView : VisualElement
    {
        apply(platform);

        var loadedHandler = new RoutedEventHandler((_, _) => apply(platform));
        platform.Loaded += loadedHandler;

        EventHandler? themeChanged = null;
        themeChanged = (_, _) =>
        {
            if (platform.DispatcherQueue is null)
            {
                apply(platform);
                return;
            }

            // Queues onto the control's own dispatcher instead of running on the thread that
            // raised ThemeChanged.
            platform.DispatcherQueue.TryEnqueue(() => apply(platform));
        };
        AppThemePreferences.ThemeChanged += themeChanged;

        view.HandlerChanging += (_, args) =>
        {
            if (args.NewHandler is not null)
            {
                return;
            }

            platform.Loaded -= loadedHandler;
            if (themeChanged is not null)
            {
                AppThemePreferences.ThemeChanged -= themeChanged;
            }
        };
    }

    /// <summary>
    /// Each apply method sets RequestedTheme and Foreground from one brush, then walks the
    /// control's visual tree so the drop-down glyph uses that same brush.
    /// </summary>
    private static void ApplyComboBox(ComboBox combo)
    {
        var dark = AppThemePreferences.IsDarkTheme();
        var brush = CreateForegroundBrush(dark);
        combo.RequestedTheme = dark ? ElementTheme.Dark : ElementTheme.Light;
        combo.Foreground = brush;
        ApplyGlyphForeground(combo, brush);
    }

    private static void ApplyCalendarDatePicker(CalendarDatePicker calendar)
    {
        var dark = AppThemePreferences.IsDarkTheme();
        var brush = CreateForegroundBrush(dark);
        calendar.RequestedTheme = dark ? ElementTheme.Dark : ElementTheme.Light;
        calendar.Foreground = brush;
        ApplyGlyphForeground(calendar, brush);
    }

    private static void ApplyTimePicker(TimePicker timePicker)
    {
        var dark = AppThemePreferences.IsDarkTheme();
        var brush = CreateForegroundBrush(dark);
        timePicker.RequestedTheme = dark ? ElementTheme.Dark : ElementTheme.Light;
        timePicker.Foreground = brush;
        ApplyGlyphForeground(timePicker, brush);
    }

    /// <summary>
    /// Both colors are fully opaque: a light-colored brush for dark theme and a dark-colored one
    /// for light theme.
    /// </summary>
    private static SolidColorBrush CreateForegroundBrush(bool dark)
    {
        return dark
            ? new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 248, 250, 252))
            : new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 11, 18, 32));
    }

    /// <summary>
    /// Recursive depth-first walk over the whole visual subtree. Matching elements are made visible
    /// and given the brush, and the walk still descends into them. Elements not in the tree when it
    /// is called are only styled on a later apply, such as the one on Loaded.
    /// </summary>
    private static void ApplyGlyphForeground(DependencyObject root, SolidColorBrush brush)
    {
        var children = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < children; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            switch (child)
            {
                case AnimatedIcon animatedIcon:
                    animatedIcon.Visibility = Visibility.Visible;
                    animatedIcon.Foreground = brush;
                    break;
                case FontIcon fontIcon:
                    fontIcon.Visibility = Visibility.Visible;
                    fontIcon.Foreground = brush;
                    break;
                // Only a TextBlock with exactly this name is touched, so other text inside the
                // control keeps its foreground.
                case TextBlock textBlock when textBlock.Name == "DropDownGlyph":
                    textBlock.Visibility = Visibility.Visible;
                    textBlock.Foreground = brush;
                    break;
            }

            ApplyGlyphForeground(child, brush);
        }
    }
}
