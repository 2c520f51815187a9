/*
 * A bindable supplier row whose values are fixed at construction and whose selection flag can
 * change later. BalanceDisplay prefixes the formatted balance with "Bal: ". IsSelected is the only
 * member that raises PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MiveZo.DS.Entities
{
    public sealed class SupplierListItem : INotifyPropertyChanged
    {
        public string RegNo { get; init; } = "";
        public string Name { get; init; } = "";
        public string Phone { get; init; } = "";
        public double Balance { get; init; }
        public string BalanceDisplay => $"Bal: {CurrencyFormatter.Format(Balance)}";

        private bool isSelected;

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                // Setting the current value again returns without notifying, and CallerMemberName
                // supplies "IsSelected" as the property name.
                if (isSelected == value)
                    return;
                isSelected = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
