using System.Collections.Generic;
using System.Linq;

namespace MiveZo.Controllers;

/// <summary>
/// Title combo-box row, with an empty "Select the Title" placeholder before
/// Mr. / Mrs. / Ms. / Dr.
/// </summary>
public sealed class CustomerTitleOption
{
    public const string Prompt = "Select the Title";

    /// <summary>
    /// Omitting value makes Value equal to display, so "Mr." stores "Mr."; passing "" keeps Value
    /// empty, which is what marks the placeholder.
    /// </summary>
    public CustomerTitleOption(string display, string? value = null)
    {
        Display = display;
        Value = value?.Trim() ?? "";
        if (value is null) Value = display;
    }

    public string Display { get; }
    public string Value { get; }
    /// <summary>
    /// Whitespace-only values also count as placeholders and are never returned as a match, only as
    /// the fallback.
    /// </summary>
    public bool IsPlaceholder => string.IsNullOrWhiteSpace(Value);

    /// <summary>
    /// Exposes the display text, so pickers that show ToString() render it.
    /// </summary>
    public override string ToString() => Display;

    /// <summary>
    /// Maps a stored title (e.g. "Mr.") onto this option set. When no option
    /// matches, the placeholder (if present) or else the first option is
    /// returned. Matching ignores case and a trailing period, so "Mr" still
    /// selects the "Mr." option.
    /// </summary>
    public static CustomerTitleOption Match(IEnumerable<CustomerTitleOption> options, string? stored)
    {
        // Assumes at least one option: with an empty list, list[0] below throws.
        var list = options as IList<CustomerTitleOption> ?? options.ToList();
        var fallback = list.FirstOrDefault(option => option.IsPlaceholder) ?? list[0];
        var text = stored?.Trim() ?? "";
        // Null, empty or whitespace-only stored text selects the fallback without comparing
        // anything.
        if (text.Length == 0) return fallback;
        // Normalizing "mr" and "Mr." both gives "MR", so either selects the "Mr." option.
        var normalized = Normalize(text);
        return list.FirstOrDefault(option => !option.IsPlaceholder &&
            (string.Equals(option.Value, text, System.StringComparison.OrdinalIgnoreCase) ||
             string.Equals(option.Display, text, System.StringComparison.OrdinalIgnoreCase) ||
             string.Equals(Normalize(option.Value), normalized, System.StringComparison.OrdinalIgnoreCase) ||
             string.Equals(Normalize(option.Display), normalized, System.StringComparison.OrdinalIgnoreCase)))
            ?? fallback;
    }

    /// <summary>
    /// Only one trailing run of periods is removed, so "Dr.." also normalizes to "DR".
    /// </summary>
    private static string Normalize(string value) => value.Trim().TrimEnd('.').ToUpperInvariant();

    /// <summary>
    /// The placeholder is first, so Match falls back to it whenever nothing matches.
    /// </summary>
    public static IReadOnlyList<CustomerTitleOption> All { get; } = new[]
    {
        new CustomerTitleOption(Prompt, ""),
        new CustomerTitleOption("Mr."),
        new CustomerTitleOption("Mrs."),
        new CustomerTitleOption("Ms."),
        new CustomerTitleOption("Dr")
    };
}
