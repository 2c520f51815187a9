using System.Globalization;
using Microsoft.Maui.Graphics;

namespace MiveZo.Controls.Converters;

/// <summary>
/// Sync-status → colour mapping. A <c>true</c> value yields
/// <see cref="HealthyColor"/>; anything else (including <c>false</c>,
/// <c>null</c> and non-bool values) yields <see cref="UnhealthyColor"/>.
/// </summary>
/// <remarks>
/// Default colours are inlined as <c>Microsoft.Maui.Graphics.Color.FromArgb</c>
/// instances so the converter stays standalone. Callers can override either
/// colour via the public properties.
/// </remarks>
public sealed class BoolToSyncColorConverter : IValueConverter
{
    /// <summary>Green — <c>#16A34A</c>.</summary>
    public Color HealthyColor { get; set; } = Color.FromArgb("#16A34A");

    /// <summary>Orange — <c>#F97316</c>.</summary>
    public Color UnhealthyColor { get; set; } = Color.FromArgb("#F97316");

    /// <summary>
    /// Only a boxed true is healthy; a nullable bool with no value arrives as null and renders as
    /// unhealthy, so an unknown status never shows green.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => (value is bool b) && b ? HealthyColor : UnhealthyColor;

    /// <summary>
    /// One-way only; a two-way binding to a colour will throw here.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
