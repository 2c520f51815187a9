/*
 * Tracks which contact type a contacts page shows, listing the types from ContactTypes.All and
 * deriving customer and supplier flags from the selected name.
 */
namespace MiveZo.Controllers;

using System.Collections.ObjectModel;
using MiveZo.Constants;

public sealed class ContactsPageState : NotifyBase
{
    public ContactsPageState()
    {
        Types = new ObservableCollection<string>(ContactTypes.All);
    }

    public ObservableCollection<string> Types { get; }

    private string selectedType = "Customers";
    public string SelectedType
    {
        get => selectedType;
        set
        {
            // Only a real change re-announces the two flags, which are computed from SelectedType
            // and store nothing.
            if (!Set(ref selectedType, value)) return;
            OnPropertyChanged(nameof(IsCustomers));
            OnPropertyChanged(nameof(IsSuppliers));
        }
    }

    public bool IsCustomers => SelectedType == "Customers";
    public bool IsSuppliers => SelectedType == "Suppliers";
}
