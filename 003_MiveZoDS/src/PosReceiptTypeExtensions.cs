/*
 * Converts PosReceiptType to and from the two labels in Options. Detailed maps to "Detailed
 * Receipt", and every other value maps to Basic; on the way back, null or unknown text also gives
 * Basic.
 */
namespace MiveZo.DS;

public static class PosReceiptTypeExtensions
{
    public const string BasicLabel = "Basic Receipt";
    public const string DetailedLabel = "Detailed Receipt";

    public static readonly System.Collections.Generic.IReadOnlyList<string> Options = new[]
    {
        BasicLabel,
        DetailedLabel,
    };

    public static string ToLabel(this PosReceiptType type) =>
        type == PosReceiptType.Detailed ? DetailedLabel : BasicLabel;

    /// <summary>
    /// Ignores case but does not trim, so " Detailed Receipt" gives Basic.
    /// </summary>
    public static PosReceiptType FromLabel(this string? label) =>
        string.Equals(label, DetailedLabel, StringComparison.OrdinalIgnoreCase)
            ? PosReceiptType.Detailed
            : PosReceiptType.Basic;
}
