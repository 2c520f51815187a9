using System.Globalization;

namespace MiveZo.Controls.Converters;

/// <summary>
/// Boolean inverter for presentational toggles. Non-bool values pass
/// through unchanged in both directions.
/// </summary>
public sealed class InvertedBoolConverter : IValueConverter
{
    /// <summary>
    /// Non-bool values, including null, are returned unchanged, so the target receives whatever the
    /// source held.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b ? !b : value;

    /// <summary>
    /// Inversion is its own inverse, so the same mapping serves two-way bindings.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b ? !b : value;
}
