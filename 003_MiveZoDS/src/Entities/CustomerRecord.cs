/*
 * Holds a full customer record as init-only values, with money amounts as double and dates kept as
 * text. DisplayName joins the non-blank first and last names with one space: "Ann" and "" give
 * "Ann", and both blank give "".
 */
namespace MiveZo.DS.Entities;

public sealed class CustomerRecord
{
    public string CustomerId { get; init; } = "";
    public string FirstName { get; init; } = "";
    public string LastName { get; init; } = "";
    public string Title { get; init; } = "";
    public string Address { get; init; } = "";
    public string PhoneNo { get; init; } = "";
    public string Email { get; init; } = "";
    public string CategoryId { get; init; } = "";
    public string CategoryName { get; init; } = "";
    public double MembershipFee { get; init; }
    public string MembershipDate { get; init; } = "";
    public string ExpiryDate { get; init; } = "";
    public double Deposit { get; init; }
    public double Balance { get; init; }
    public string Picture { get; init; } = "";
    public string Comments { get; init; } = "";

    public string DisplayName =>
        string.Join(" ", new[] { FirstName, LastName }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
}
