using MiveZo.DS.Entities;
using MiveZo.Views;
using MiveZo.Services;

#if WINDOWS
using WinRT.Interop;
#endif

namespace MiveZo.Controllers;

public static class TransactionMasterModeExtensions
{
    public static readonly IReadOnlyList<string> OptionLabels =
    [
        "Add", "Edit", "Delete", "Cancel"
    ];

    public static string ToOptionLabel(this TransactionMasterMode mode) => mode switch
    {
        TransactionMasterMode.Edit => "Edit",
        TransactionMasterMode.Delete => "Delete",
        TransactionMasterMode.Cancel => "Cancel",
        _ => "Add"
    };

    public static TransactionMasterMode FromOptionLabel(string? label) =>
        (label ?? "").Trim() switch
        {
            "Edit" => TransactionMasterMode.Edit,
            "Delete" => TransactionMasterMode.Delete,
            "Cancel" => TransactionMasterMode.Cancel,
            _ => TransactionMasterMode.Add
        };

    public static string ToStatusMessage(this TransactionMasterMode mode, bool databaseReady)
    {
        if (!databaseReady)
            return "Database not ready.";

        return mode switch
        {
            TransactionMasterMode.Edit => "Select a transaction to edit.",
            TransactionMasterMode.Delete => "Select a transaction to delete.",
            TransactionMasterMode.Cancel => "Select a transaction to cancel.",
            _ => "Add customer & services, then Save."
        };
    }
}

public sealed class ServicePickerItem
{
    public required ServiceItem Service { get; init; }
    public string ListLine { get; init; } = "";

    public override string ToString() => ListLine;
}
