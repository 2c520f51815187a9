/*
 * A bindable catalog service whose values are fixed at construction and whose IsSelected flag
 * notifies bindings when it changes. ListLine uses the label "Tax" with the service's own
 * percentage, while FormatListLine lets callers supply a different label and percentage. The
 * "0.##" format drops trailing zeros, so 18 prints as "18%" and 12.5 as "12.5%".
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MiveZo.DS.Entities;

public sealed class ServiceItem : INotifyPropertyChanged
{
    public string ServiceTypeId { get; init; } = "";

    public string ServiceType { get; init; } = "";

    public string Description { get; init; } = "";

    public double Rate { get; init; }

    public double TaxPercentage { get; init; }

    private bool isSelected;

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Setting the same value returns early, so no redundant PropertyChanged is raised;
            // CallerMemberName supplies "IsSelected" as the property name.
            if (isSelected == value)
                return;
            isSelected = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Grid cell: service name or id.</summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(ServiceType) ? ServiceType : ServiceTypeId;

    /// <summary>Single-line catalog summary.</summary>
    public string ListLine => FormatListLine("Tax", TaxPercentage);

    /// <summary>
    /// Formats the service list row with the given tax label and value.
    /// </summary>
    public string FormatListLine(string taxTypeLabel, double taxPercent) =>
        $"{ServiceTypeId}  ·  {DisplayName}  ·  Rate {CurrencyFormatter.Format(Rate)}  ·  {taxTypeLabel} {taxPercent:0.##}%";
}
