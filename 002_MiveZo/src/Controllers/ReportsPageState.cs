/*
 * Tracks which report type is chosen on the reports page and exposes one boolean per type so the
 * page can show the matching section. Changing SelectedType re-raises all seven flags, because
 * each one is computed from the selected name.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using MiveZo.Constants;

namespace MiveZo.Controllers;

public sealed class ReportsPageState : NotifyBase
{
    /// <summary>
    /// Starts on "Daily Summary", which matches none of the flags below, so every flag is false at
    /// first.
    /// </summary>
    private string selectedType = "Daily Summary";

    /// <summary>
    /// The type list is copied once from ReportTypes.All; later changes to that source do not reach
    /// this collection.
    /// </summary>
    public ReportsPageState() =>
        Types = new ObservableCollection<string>(ReportTypes.All);

    public ObservableCollection<string> Types { get; }

    public string SelectedType
    {
        get => selectedType;
        set
        {
            // Flags are re-raised only when the selection actually changes, as reported by Set.
            if (!Set(ref selectedType, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsPrintPosReceipts));
            OnPropertyChanged(nameof(IsAccountsSummary));
            OnPropertyChanged(nameof(IsTax));
            OnPropertyChanged(nameof(IsStatistics));
            OnPropertyChanged(nameof(IsCustomer));
            OnPropertyChanged(nameof(IsInventory));
            OnPropertyChanged(nameof(IsTransaction));
        }
    }

    /// <summary>
    /// Each flag is an exact, case-sensitive comparison with the type name, so the names must match
    /// the ReportTypes strings exactly.
    /// </summary>
    public bool IsPrintPosReceipts => SelectedType == "Print POS Receipts";
    public bool IsAccountsSummary => SelectedType == "Accounts Summary";
    public bool IsTax => SelectedType == "Tax";
    public bool IsStatistics => SelectedType == "Statistics";
    public bool IsCustomer => SelectedType == "Customer | Supplier";
    public bool IsInventory => SelectedType == "Inventory";
    public bool IsTransaction => SelectedType == "Transaction";
}
