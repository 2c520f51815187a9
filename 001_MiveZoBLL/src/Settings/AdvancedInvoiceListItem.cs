/*
 * Row model for an invoice list: the display fields are set once at construction, and a selection
 * flag notifies bound views when it changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MiveZo.BLL.Settings;

public sealed class AdvancedInvoiceListItem : INotifyPropertyChanged
{
    private bool isSelected;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public int RowNumber { get; init; }

    public string InvoiceNo { get; init; } = "";

    public string InvoiceDate { get; init; } = "";

    public string InvoiceAmount { get; init; } = "";

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // The early return on an unchanged value means PropertyChanged fires only on a real
            // toggle, not on every assignment.
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            OnPropertyChanged();
        }
    }
}
