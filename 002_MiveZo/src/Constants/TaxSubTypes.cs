/*
 * Names the tax report choices and maps each one to a description and a status hint using exact
 * string matches.
 */
namespace MiveZo.Constants;

/// <summary>Tax report sub-menu.</summary>
public static class TaxSubTypes
{
    public const string TaxPayable = "Tax Payable";
    public const string EFilingSales = "E-filing Sales";
    public const string EFilingSummary = "E-filing Summary";
    /// <summary>
    /// Gstr1Wizard is not in All, so a menu bound to All leaves it out. Its description and hint
    /// are still returned when a caller passes this constant directly.
    /// </summary>
    public const string Gstr1Wizard = "GSTR-1 Wizard";

    public static IReadOnlyList<string> All { get; } =
    [
        TaxPayable,
        EFilingSales,
        EFilingSummary
    ];

    public static string GetDescription(string subType) => subType switch
    {
        TaxPayable => "Tax payable report: bill tax minus purchase/service input tax (item sales and service transactions).",
        EFilingSales => "GST e-filing sales export report.",
        EFilingSummary => "GST e-filing summary report.",
        Gstr1Wizard => "GSTR-1 export wizard — B2B, B2CL, and B2CS CSV for government upload or WhatsApp share.",
        _ => string.Empty
    };

    /// <summary>
    /// EFilingSales and EFilingSummary share one hint. Any value not matched here gets the roadmap
    /// pointer.
    /// </summary>
    public static string GetPhaseHint(string subType) => subType switch
    {
        TaxPayable => "Implemented: Phase 8b",
        EFilingSales or EFilingSummary => "Implemented: Phase 8f (simplified GST export)",
        Gstr1Wizard => "GSTR-1 CSV export for portal upload and share",
        _ => "See ROADMAP.md"
    };
}
