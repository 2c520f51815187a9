using System.Globalization;
using MiveZo.DS;

namespace MiveZo.Controls.Converters;

/// <summary>
/// Single-place currency formatter. Delegates rendering to
/// <see cref="CurrencyFormatter.Format"/> and prefixes the symbol taken from
/// the converter parameter.
/// </summary>
/// <remarks>
/// <para><b>Parameter shapes</b></para>
/// <list type="bullet">
///   <item><description><c>null</c> → symbol <c>""</c>, decimals 2.</description></item>
///   <item><description><c>"RM"</c> → symbol <c>"RM"</c>, decimals 2.</description></item>
///   <item><description><c>"RM|0"</c> → symbol <c>"RM"</c>, decimals 0.</description></item>
///   <item><description><c>"|0"</c> → symbol <c>""</c>, decimals 0.</description></item>
/// </list>
/// <para>
/// The <c>|N</c> suffix is the only convention the parser recognises — a
/// parameter without it is treated as a pure symbol.
/// </para>
/// <para>
/// Non-numeric values (<c>null</c>, strings that fail
/// <see cref="double.TryParse(string?, NumberStyles, IFormatProvider?, out double)"/>)
/// coerce to <c>0</c> rather than throwing.
/// </para>
/// </remarks>
public sealed class CurrencyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Decimal amounts are narrowed to double here, so very large or very precise values can
        // lose digits before formatting.
        var amount = ToDouble(value);
        var (symbol, decimals) = ParseParameter(parameter as string);
        return symbol + CurrencyFormatter.Format(amount, decimals);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Parses the <c>symbol|decimals</c> parameter shape into its two
    /// halves. A missing or unparseable decimals suffix falls back to the
    /// 2-decimal display rather than throwing; negative decimals clamp to 0.
    /// </summary>
    private static (string Symbol, int Decimals) ParseParameter(string? parameter)
    {
        if (string.IsNullOrEmpty(parameter))
        {
            return ("", 2);
        }

        // LastIndexOf lets the symbol itself contain a pipe: "A|B|0" gives symbol "A|B" and 0
        // decimals.
        var pipeIndex = parameter.LastIndexOf('|');
        if (pipeIndex < 0)
        {
            return (parameter, 2);
        }

        // The symbol keeps any whitespace, so "RM |2" renders as "RM 12.00" for 12.
        var symbol = parameter[..pipeIndex];
        // Parsed with the invariant culture so the decimals suffix does not depend on the device
        // locale.
        if (!int.TryParse(
                parameter[(pipeIndex + 1)..],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var decimals))
        {
            // A bad suffix still keeps the symbol: "RM|x" renders 5 as "RM5.00" rather than
            // dropping the prefix.
            return (symbol, 2);
        }

        // Negative counts clamp: "RM|-1" behaves like "RM|0". Large counts pass through unchanged
        // to the formatter.
        return (symbol, Math.Max(0, decimals));
    }

    /// <summary>
    /// Coerces the bound value into a <see cref="double"/>, accepting
    /// decimal/double/float/int/long directly and otherwise parsing its
    /// invariant-culture string form (or 0 on failure).
    /// </summary>
    private static double ToDouble(object? value) => value switch
    {
        decimal d => (double)d,
        double d => d,
        float f => f,
        int i => i,
        long l => l,
        null => 0d,
        _ => double.TryParse(
                System.Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var d) ? d : 0d,
    };
}
