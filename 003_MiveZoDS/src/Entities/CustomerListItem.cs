/*
 * Wraps a customer row for a selectable list. All data fields are fixed at creation. Only
 * IsSelected can change, and it raises PropertyChanged so bound controls update.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MiveZo.DS.Entities;

public sealed class CustomerListItem : INotifyPropertyChanged
{
    private bool isSelected;
    public event PropertyChangedEventHandler? PropertyChanged;

    public string CustomerId { get; init; } = "";
    public string FirstName { get; init; } = "";
    public string LastName { get; init; } = "";
    public string PhoneNo { get; init; } = "";
    public string CategoryName { get; init; } = "";
    public double Balance { get; init; }
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Returning early on an equal value keeps repeated assignments from raising change
            // events.
            if (isSelected == value)
                return;
            isSelected = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Balances within 0.0000001 of zero show as empty. A balance of 250.5 shows "Bal: Rs. 250.50"
    /// with the default symbol.
    /// </summary>
    public string BalanceDisplay =>
        Math.Abs(Balance) < 0.0000001 ? "" : $"Bal: {CurrencyFormatter.Format(Balance)}";

    /// <summary>
    /// Blank parts are dropped, so a missing last name leaves no trailing space.
    /// </summary>
    public string DisplayName =>
        string.Join(" ", new[] { FirstName, LastName }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim();

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
