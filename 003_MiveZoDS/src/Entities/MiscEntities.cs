/*
 * Records and list rows for miscellaneous income and expense types and entries. The two records
 * are immutable snapshots. The two list-item classes carry the same fields as init-only properties
 * and add an IsSelected flag that notifies bindings, so a list can show and change selection
 * without rebuilding its rows.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MiveZo.DS.Entities
{
    /// <summary>A misc income or expense type (SM_MISC_ITEM_TB).</summary>
    public sealed record MiscItemRecord(string MiscItemId, string Name, string Type, string Description);

    /// <summary>A misc income or expense entry (SM_MISC_TRANSACTION_TB).</summary>
    public sealed record MiscTransactionRecord(
        string TransactionId,
        string MiscItemId,
        string MiscItemName,
        string MiscItemType,
        double Amount,
        string TransactionDate,
        string Description);

    /// <summary>A misc type in a list; only IsSelected raises change notice.</summary>
    public sealed class MiscItemListItem : INotifyPropertyChanged
    {
        private bool isSelected;

        public string MiscItemId { get; init; } = "";

        public string Name { get; init; } = "";

        public string Type { get; init; } = "";

        public string Description { get; init; } = "";

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                // Returning on an unchanged value keeps a repeated assignment of the same
                // selection from raising a change notice.
                if (isSelected == value)
                {
                    return;
                }

                isSelected = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in "IsSelected" when this is called from that setter.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // The handler is read once through ?., so an event with no subscribers raises nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>A misc entry in a list; only IsSelected raises change notice.</summary>
    public sealed class MiscTransactionListItem : INotifyPropertyChanged
    {
        private bool isSelected;

        public string TransactionId { get; init; } = "";

        public string MiscItemId { get; init; } = "";

        public string MiscItemName { get; init; } = "";

        public string MiscItemType { get; init; } = "";

        public double Amount { get; init; }

        public string TransactionDate { get; init; } = "";

        public string Description { get; init; } = "";

        /// <summary>
        /// The other properties are init-only and never change after creation, so IsSelected is the
        /// only property a binding needs to watch.
        /// </summary>
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (isSelected == value)
                {
                    return;
                }

                isSelected = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
