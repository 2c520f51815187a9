/*
 * Manages misc transaction types, shown as separate Income and Expense lists. Items is refilled
 * from MiscItemBLL for the chosen type, and SelectedItem both highlights a row and, outside edit
 * mode, fills Name and Description. Save and Delete write through MiscItemBLL, reload the list and
 * notify AppState. Changes to IsBusy, IsEditing, SelectedItem or Name re-evaluate the command
 * enable states.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using MiveZo.Services;
using MiveZo.BLL.Misc;
using MiveZo.DS;
using MiveZo.DS.Entities;
using Page = Microsoft.Maui.Controls.Page;

namespace MiveZo.Controllers;

public sealed class MiscTransactionTypeState : NotifyBase
{
    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly MiscItemBLL miscItemBll;
    private readonly AppState appState;

    private bool isBusy;
    private bool statusIsError;
    private MiscItemListItem? selectedItem;
    private bool isEditing;
    private string statusMessage = "";
    private bool isNew;
    private string selectedItemType = "Expense";
    private string name = "";
    private string description = "";

    public MiscTransactionTypeState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        MiscItemBLL miscItemBll,
        AppState appState)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.miscItemBll = miscItemBll;
        this.appState = appState;
        Items = [];

        // Each can-execute predicate is re-read only when RefreshCommands calls ChangeCanExecute,
        // so every state these predicates read must reach RefreshCommands when it changes.
        RefreshCommand = new Command(async () => await LoadFromDatabaseAsync(), () => !IsBusy);
        NewCommand = new Command(BeginNewItem, () => !IsBusy);
        EditCommand = new Command(BeginEditItem, () => !IsBusy && SelectedItem != null && !IsEditing);
        SaveCommand = new Command(async () => await SaveItemAsync(), () => CanSave);
        DeleteCommand = new Command(async () => await DeleteItemAsync(), () => !IsBusy && SelectedItem != null && !IsEditing);
        CancelCommand = new Command(CancelEdit, () => IsEditing);
        SelectItemCommand = new Command<MiscItemListItem>(item => SelectedItem = item);
    }

    public ObservableCollection<MiscItemListItem> Items { get; }

    public string SelectedItemType
    {
        get => selectedItemType;
        set
        {
            // Set returns false when the type is unchanged, so picking the same type again neither
            // cancels an edit nor reloads.
            if (!Set(ref selectedItemType, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsIncomeType));
            OnPropertyChanged(nameof(IsExpenseType));
            // Cancelling first leaves IsEditing false, so the selection made inside ReloadItems
            // copies its values into Name and Description.
            if (IsEditing)
            {
                CancelEdit();
            }

            // ReloadItems searches the new list for the previously selected id. If that id is
            // absent, SelectedItem becomes null rather than the first row, and the fields are
            // cleared.
            ReloadItems();
        }
    }

    public bool IsIncomeType
    {
        get => SelectedItemType == "Income";
        set
        {
            // Only true is acted on, so writing false to one flag never switches the type; the
            // type changes only when the other flag is set to true.
            if (value)
            {
                SelectedItemType = "Income";
            }
        }
    }

    public bool IsExpenseType
    {
        get => SelectedItemType == "Expense";
        set
        {
            if (value)
            {
                SelectedItemType = "Expense";
            }
        }
    }

    public MiscItemListItem? SelectedItem
    {
        get => selectedItem;
        set
        {
            if (!Set(ref selectedItem, value))
            {
                return;
            }

            SyncItemSelectionStates();

            // During an edit the fields hold the user's input, so picking another row must not
            // overwrite them. BeginNewItem relies on this when it nulls the selection.
            if (!IsEditing && value is not null)
            {
                Name = value.Name;
                Description = value.Description;
            }

            OnPropertyChanged(nameof(CanSave));
            RefreshCommands();
        }
    }

    public string Name
    {
        get => name;
        set
        {
            if (!Set(ref name, value))
            {
                return;
            }

            // CanSave needs a non-blank Name, so typing a name is what enables Save.
            OnPropertyChanged(nameof(CanSave));
            RefreshCommands();
        }
    }

    public string Description
    {
        get => description;
        set => Set(ref description, value);
    }

    public bool IsEditing
    {
        get => isEditing;
        private set
        {
            if (!Set(ref isEditing, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ShowItemList));
            OnPropertyChanged(nameof(ShowEditForm));
            OnPropertyChanged(nameof(EditFormTitle));
            RefreshCommands();
        }
    }

    public bool IsNew
    {
        get => isNew;
        private set => Set(ref isNew, value);
    }

    /// <summary>
    /// Example: not busy, editing, and Name "  " gives false because the name is whitespace only.
    /// </summary>
    public bool CanSave => !IsBusy && IsEditing && !string.IsNullOrWhiteSpace(Name);

    public bool ShowNoItemsHint => Items.Count == 0;

    public bool ShowItemList => !IsEditing;

    public bool ShowEditForm => IsEditing;

    public string EditFormTitle => IsNew ? "Add misc transaction type" : "Edit misc transaction type";

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!Set(ref isBusy, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanSave));
            RefreshCommands();
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set => Set(ref statusMessage, value);
    }

    public bool StatusIsError
    {
        get => statusIsError;
        private set => Set(ref statusIsError, value);
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public ICommand RefreshCommand { get; }

    public ICommand NewCommand { get; }

    public ICommand EditCommand { get; }

    public ICommand SaveCommand { get; }

    public ICommand DeleteCommand { get; }

    public ICommand CancelCommand { get; }

    public ICommand SelectItemCommand { get; }

    public Task LoadFromDatabaseAsync() => LoadCoreAsync();

    private async Task LoadCoreAsync()
    {
        await bootstrap.InitializeAsync().ConfigureAwait(false);

        // ConfigureAwait(false) lets the continuation run off the UI thread, so list and status
        // updates are marshalled back to the main thread.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (!database.IsReady)
            {
                SetStatus(database.LastError ?? "Database not ready.", isError: true);
                return;
            }

            // Cleared first so that a true value afterwards can only come from a list error inside
            // ReloadItems, which the count message must not overwrite.
            StatusIsError = false;
            ReloadItems();
            if (!StatusIsError)
            {
                SetStatus($"{Items.Count} misc transaction type(s) loaded.", isError: false);
            }
        });
    }

    private void ReloadItems(string? selectId = null)
    {
        // An explicit id wins over the current selection, which lets Save reselect the row it just
        // wrote.
        var previous = selectId ?? SelectedItem?.MiscItemId;
        Items.Clear();

        var loadedItems = miscItemBll.ListByType(SelectedItemType, out var listError);
        foreach (var item in loadedItems)
        {
            Items.Add(item);
        }

        if (!string.IsNullOrWhiteSpace(listError))
        {
            SetStatus(listError, isError: true);
        }

        // With a remembered id, the match is chosen, or null if it is absent, never the first row.
        // Without an id, the first row is chosen, or null for an empty list.
        SelectedItem = !string.IsNullOrWhiteSpace(previous)
            ? Items.FirstOrDefault(i => i.MiscItemId == previous)
            : Items.FirstOrDefault();

        // A null selection leaves the fields untouched in the setter, so they are blanked here.
        if (SelectedItem is null)
        {
            Name = "";
            Description = "";
        }

        OnPropertyChanged(nameof(ShowNoItemsHint));
    }

    private void SyncItemSelectionStates()
    {
        var selectedId = SelectedItem?.MiscItemId;
        foreach (var row in Items)
        {
            row.IsSelected = row.MiscItemId == selectedId;
        }
    }

    private void BeginNewItem()
    {
        // IsNew comes before IsEditing because the IsNew setter does not raise EditFormTitle, so
        // the title must be correct when IsEditing announces it. IsEditing precedes the null
        // selection so the setter leaves the fields alone.
        IsNew = true;
        IsEditing = true;
        SelectedItem = null;
        Name = "";
        Description = "";
    }

    private void BeginEditItem()
    {
        if (SelectedItem is null)
        {
            return;
        }

        IsNew = false;
        IsEditing = true;
        Name = SelectedItem.Name;
        Description = SelectedItem.Description;
    }

    private Task SaveItemAsync()
    {
        if (!database.IsReady || !CanSave)
        {
            return Task.CompletedTask;
        }

        var name = Name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return Task.CompletedTask;
        }

        // IsBusy disables the commands while writing, and the finally block clears it on every
        // return path.
        IsBusy = true;
        try
        {
            if (IsNew)
            {
                var record = new MiscItemRecord(
                    miscItemBll.GenerateNextMiscItemId(),
                    name,
                    SelectedItemType,
                    Description.Trim());
                // On failure, edit mode stays on, so the user's input remains in the form.
                if (!miscItemBll.Add(record, out var addError))
                {
                    SetStatus(addError ?? "Failed to add misc transaction type.", isError: true);
                    return Task.CompletedTask;
                }

                // Edit mode ends before reloading so the reselected saved row copies its stored
                // Name and Description into the fields.
                IsEditing = false;
                ReloadItems(record.MiscItemId);
                appState.NotifyInventoryChanged();
                SetStatus($"Misc transaction type \"{record.Name}\" added.", isError: false);
                return Task.CompletedTask;
            }

            // An update needs the selected row's id. Without a selection the save is abandoned and
            // edit mode stays on.
            if (SelectedItem is null)
            {
                return Task.CompletedTask;
            }

            var updated = new MiscItemRecord(
                SelectedItem.MiscItemId,
                name,
                SelectedItemType,
                Description.Trim());
            if (!miscItemBll.Update(updated, out var updateError))
            {
                SetStatus(updateError ?? "Failed to update misc transaction type.", isError: true);
                return Task.CompletedTask;
            }

            IsEditing = false;
            ReloadItems(updated.MiscItemId);
            appState.NotifyInventoryChanged();
            SetStatus($"Misc transaction type \"{updated.Name}\" updated.", isError: false);
        }
        finally
        {
            IsBusy = false;
        }

        return Task.CompletedTask;
    }

    private async Task DeleteItemAsync()
    {
        if (!database.IsReady || SelectedItem is null)
        {
            return;
        }

        // Captured before the awaited dialog, so the confirmed row is the one deleted and named in
        // the status even if the selection changes meanwhile.
        var item = SelectedItem;
        // DisplayAlertAsync returns false when no page exists, which is handled the same as
        // Cancel.
        if (!await DisplayAlertAsync("Delete misc transaction type", $"Delete \"{item.Name}\"?", "Delete", "Cancel"))
        {
            return;
        }

        IsBusy = true;
        try
        {
            if (!miscItemBll.Delete(item.MiscItemId, out var error))
            {
                SetStatus(error ?? "Failed to delete misc transaction type.", isError: true);
                return;
            }

            // The reload below remembers the deleted id, finds no match, and leaves nothing
            // selected.
            Name = "";
            Description = "";
            ReloadItems();
            appState.NotifyInventoryChanged();
            SetStatus($"Misc transaction type \"{item.Name}\" deleted.", isError: false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void CancelEdit()
    {
        // Any typed changes are discarded. The fields are restored from the selection, or blanked
        // when there is none.
        IsEditing = false;
        if (SelectedItem is not null)
        {
            Name = SelectedItem.Name;
            Description = SelectedItem.Description;
        }
        else
        {
            Name = "";
            Description = "";
        }
    }

    /// <summary>
    /// SelectItemCommand is skipped because it has no predicate. ChangeCanExecute belongs to
    /// Command, not ICommand, hence the casts.
    /// </summary>
    private void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanSave));
        (RefreshCommand as Command)?.ChangeCanExecute();
        (NewCommand as Command)?.ChangeCanExecute();
        (EditCommand as Command)?.ChangeCanExecute();
        (SaveCommand as Command)?.ChangeCanExecute();
        (DeleteCommand as Command)?.ChangeCanExecute();
        (CancelCommand as Command)?.ChangeCanExecute();
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        OnPropertyChanged(nameof(HasStatusMessage));
    }

    private static async Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
    {
        Page? page = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is null)
        {
            return false;
        }

        return await MainThread.InvokeOnMainThreadAsync(() => page.DisplayAlert(title, message, accept, cancel));
    }
}
