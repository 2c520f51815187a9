/*
 * Activates a visual state when a width falls in the half-open range from MinWidth up to MaxWidth.
 * The width comes from the target element's window, or from the element itself when the window
 * reports no positive width. The trigger subscribes to the target's size and handler events and to
 * its window's size event. It holds at most one window subscription in _window, and reevaluates on
 * each of these events and on any property change.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using System;

namespace MiveZo.Controls.StateTriggers;

public sealed class AdaptiveWidthTrigger : StateTriggerBase
{
    public static readonly BindableProperty MinWidthProperty =
        BindableProperty.Create(
            nameof(MinWidth),
            typeof(double),
            typeof(AdaptiveWidthTrigger),
            0d,
            propertyChanged: OnAnyPropertyChanged);

    /// <summary>
    /// The default of positive infinity leaves the range with no upper bound.
    /// </summary>
    public static readonly BindableProperty MaxWidthProperty =
        BindableProperty.Create(
            nameof(MaxWidth),
            typeof(double),
            typeof(AdaptiveWidthTrigger),
            double.PositiveInfinity,
            propertyChanged: OnAnyPropertyChanged);

    public static readonly BindableProperty TargetProperty =
        BindableProperty.Create(
            nameof(Target),
            typeof(VisualElement),
            typeof(AdaptiveWidthTrigger),
            propertyChanged: OnAnyPropertyChanged);

    /// <summary>
    /// The window whose SizeChanged is currently subscribed; it is swapped whenever the target
    /// reports a different window.
    /// </summary>
    private Window? _window;

    public double MinWidth
    {
        get => (double)GetValue(MinWidthProperty);
        set => SetValue(MinWidthProperty, value);
    }

    public double MaxWidth
    {
        get => (double)GetValue(MaxWidthProperty);
        set => SetValue(MaxWidthProperty, value);
    }

    public VisualElement? Target
    {
        get => (VisualElement?)GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();
        // Detaching first keeps a repeated attach from subscribing the same handlers twice.
        Detach(Target);
        Attach(Target);
        Evaluate();
    }

    protected override void OnDetached()
    {
        Detach(Target);
        base.OnDetached();
    }

    /// <summary>
    /// All three properties share this callback; only Target changes carry VisualElement values, so
    /// MinWidth or MaxWidth changes just reevaluate.
    /// </summary>
    private static void OnAnyPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not AdaptiveWidthTrigger trigger)
            return;

        if (oldValue is VisualElement oldElement)
            trigger.Detach(oldElement);

        if (newValue is VisualElement newElement)
            trigger.Attach(newElement);

        trigger.Evaluate();
    }

    private void Attach(VisualElement? element)
    {
        if (element == null)
            return;

        element.SizeChanged += OnSizeChanged;
        element.HandlerChanged += OnHandlerChanged;
        AttachWindow(element.Window);
    }

    private void Detach(VisualElement? element)
    {
        if (element == null)
            return;

        element.SizeChanged -= OnSizeChanged;
        element.HandlerChanged -= OnHandlerChanged;
        DetachWindow();
    }

    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        // The target's Window is read again here because it can differ from the one held when
        // Attach ran.
        AttachWindow(Target?.Window);
        Evaluate();
    }

    private void AttachWindow(Window? window)
    {
        // Both values being the same window, or both null, needs no resubscription.
        if (ReferenceEquals(_window, window))
            return;

        DetachWindow();
        _window = window;

        if (_window != null)
            _window.SizeChanged += OnWindowSizeChanged;
    }

    private void DetachWindow()
    {
        if (_window == null)
            return;

        _window.SizeChanged -= OnWindowSizeChanged;
        _window = null;
    }

    private void OnWindowSizeChanged(object? sender, EventArgs e)
    {
        Evaluate();
    }

    private void OnSizeChanged(object? sender, EventArgs e)
    {
        AttachWindow(Target?.Window);
        Evaluate();
    }

    private void Evaluate()
    {
        // Prefer window width for shell-level decisions; fall back to target width when window is unavailable.
        var width = Target?.Window?.Width ?? 0;
        if (width <= 0)
            width = Target?.Width ?? -1;

        // The upper bound is exclusive: with MinWidth 600 and MaxWidth 1000, a width of 800
        // activates and 1000 does not. With no target the width is -1, which stays inactive under
        // the default MinWidth of 0.
        var isActive = width >= MinWidth && width < MaxWidth;
        SetActive(isActive);
    }
}
