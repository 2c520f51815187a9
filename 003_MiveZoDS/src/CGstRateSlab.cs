/*
 * Holds a named CGST slab whose rate is kept as text and parsed each time it is read.
 */
using System.Globalization;

namespace MiveZo.DS;

/// <summary>CGST tax slab (e.g. 6% CGST).</summary>
public sealed class CGstRateSlab
{
    public string SlabName { get; set; } = "";

    public string SlabRate { get; set; } = "";

    /// <summary>
    /// Uses invariant culture, so "6.5" gives 6.5. Blank, null or non-numeric text yields 0.
    /// </summary>
    public double RateValue =>
        double.TryParse(
            SlabRate?.Trim(),
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var n)
            ? n
            : 0;
}
