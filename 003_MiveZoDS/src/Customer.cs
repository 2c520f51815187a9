/*
 * Represents the customer attached to a bill. An empty or whitespace Id marks the walk-in case,
 * for which the display name becomes a placeholder and both summary lines become empty. The shared
 * Blank instance is that walk-in value.
 */
namespace MiveZo.DS;

/// <summary>
/// Customer link for a bill. <see cref="Blank"/> = walk-in (no CustomerId).
/// </summary>
public sealed class Customer
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Phone { get; init; }
    public string? Address { get; init; }
    public string? State { get; init; }

    /// <summary>
    /// Only Id decides blankness, so a customer with a name but a blank Id still counts as walk-in.
    /// </summary>
    public bool IsBlank => string.IsNullOrWhiteSpace(Id);

    public string DisplayName => IsBlank ? "(No customer)" : Name;

    /// <summary>Second line under name on checkout card.</summary>
    public string DetailLine
    {
        get
        {
            if (IsBlank)
                return "";
            // A missing phone or state becomes a null entry, which the Where filter drops before
            // joining. For example, Phone "98", Id "C1" and no State give "98  ·  ID: C1".
            var parts = new[]
            {
                string.IsNullOrWhiteSpace(Phone) ? null : Phone,
                "ID: " + Id,
                string.IsNullOrWhiteSpace(State) ? null : State,
            };
            return string.Join("  ·  ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }
    }

    /// <summary>Compact one-line summary for billing panel (matches DetailLine fields).</summary>
    public string BillingSummaryLine
    {
        get
        {
            if (IsBlank)
                return "";
            // Uses the same fields as DetailLine, plus Name first, and without the "ID: " prefix.
            // A blank Name is also dropped.
            var parts = new[]
            {
                Name,
                string.IsNullOrWhiteSpace(Phone) ? null : Phone,
                Id,
                string.IsNullOrWhiteSpace(State) ? null : State,
            };
            return string.Join("  ·  ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }
    }

    public static Customer Blank { get; } = new() { Id = "", Name = "" };
    /// <summary>
    /// A walk-in returns a single space rather than empty text.
    /// </summary>
    public override string ToString() => IsBlank ? " " : Name;
}
