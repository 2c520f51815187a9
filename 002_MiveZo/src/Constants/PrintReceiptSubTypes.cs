/*
 * Lists the four document kinds whose saved receipts can be reprinted and maps each one to a
 * picker description and a status hint. Both lookups match the constant strings exactly, so
 * callers must pass one of these values.
 */
namespace MiveZo.Constants;

/// <summary>Print POS Receipts sub-menu — document picker.</summary>
public static class PrintReceiptSubTypes
{
    public const string Sales = "Sales";
    public const string Quotation = "Quotation";
    public const string ServiceTransaction = "Service Transaction";
    public const string Purchase = "Purchase";

    public static IReadOnlyList<string> All { get; } =
    [
        Sales,
        Quotation,
        ServiceTransaction,
        Purchase
    ];

    /// <summary>
    /// An unknown or differently cased value falls through to an empty string, so the caller gets
    /// no description text rather than an exception.
    /// </summary>
    public static string GetDescription(string subType) => subType switch
    {
        Sales => "Find a saved sales bill by number or date range, then reprint or share its receipt.",
        Quotation => "Find a saved quotation by number or date range, then reprint or share its receipt.",
        ServiceTransaction => "Find a saved service transaction by number or date range, then reprint or share its receipt.",
        Purchase => "Find a saved purchase invoice by number or date range, then reprint or share its receipt.",
        _ => string.Empty
    };

    /// <summary>
    /// All four kinds share one hint through the or pattern, and anything else gets the roadmap
    /// pointer.
    /// </summary>
    public static string GetPhaseHint(string subType) => subType switch
    {
        Sales or Quotation or ServiceTransaction or Purchase =>
            "Reprint saved receipts (Print · PDF · WhatsApp · Telegram).",
        _ => "See ROADMAP.md"
    };
}
