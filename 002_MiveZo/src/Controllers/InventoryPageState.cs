/*
 * Tracks which inventory section is chosen from InventoryTypes.All, starting at "Products".
 * Setting SelectedType raises a change for every Is flag, so views bound to those flags switch
 * together.
 */
using System.Collections.ObjectModel;
using MiveZo.Constants;

namespace MiveZo.Controllers;

public sealed class InventoryPageState : NotifyBase
{
    public InventoryPageState()
    {
        Types = new ObservableCollection<string>(InventoryTypes.All);
    }

    public ObservableCollection<string> Types { get; }

    public string SelectedType
    {
        get;
        set
        {
            if (!Set(ref field, value)) return;
            OnPropertyChanged(nameof(IsProducts));
            OnPropertyChanged(nameof(IsStock));
            OnPropertyChanged(nameof(IsStockTypeMaster));
            OnPropertyChanged(nameof(IsMiscTransactionType));
            OnPropertyChanged(nameof(IsServiceMaster));
        }
    } = "Products";

    /// <summary>
    /// Exact string comparisons, so a value outside these five leaves every flag false.
    /// </summary>
    public bool IsProducts => SelectedType == "Products";
    public bool IsStock => SelectedType == "Stock";
    public bool IsStockTypeMaster => SelectedType == "Stock Type Master";
    public bool IsMiscTransactionType => SelectedType == "Misc Transaction Type";
    public bool IsServiceMaster => SelectedType == "Service Master";
}
