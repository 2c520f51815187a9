/*
 * Lists stock types from the settings logic and lets the user add a typed name or delete the
 * selected type after a confirmation dialog. Each load, add and delete rebuilds StockTypes and
 * restores a selection by name. After a successful add or delete, shared app state is told that
 * inventory changed. IsBusy, the selection and the new name feed the CanAdd and CanDelete flags,
 * and their setters all go through RefreshCommands to re-raise those flags and re-query the three
 * commands. Loads await bootstrap and then touch bound state only on the main thread.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using MiveZo.BLL.Settings;
using MiveZo.DS.Entities;
using MiveZo.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace MiveZo.Controllers;

/// <summary>
/// Drives <c>StockTypes.xaml</c> — stock type list, add, and delete. Data via <see cref="SettingsBLL"/>; view via controller state.
/// </summary>
public sealed class StockTypeState : NotifyBase
{
    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly SettingsBLL settingsBll;
    private readonly AppState appState;
    private bool isBusy;
    private bool statusIsError;
    private StockTypeInfo? selectedStockType;
    private string statusMessage = string.Empty;
    private string newStockTypeName = string.Empty;

    public StockTypeState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        SettingsBLL settingsBll,
        AppState appState)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.settingsBll = settingsBll;
        this.appState = appState;
        StockTypes = new ObservableCollection<StockTypeInfo>();
        AddStockTypeCommand = new Command(async () => await AddStockTypeAsync(), () => CanAddStockType);
        DeleteStockTypeCommand = new Command(async () => await DeleteStockTypeAsync(), () => CanDeleteStockType);
        RefreshCommand = new Command(async () => await LoadFromDatabaseAsync(), () => !IsBusy);
    }

    public ObservableCollection<StockTypeInfo> StockTypes { get; }

    public StockTypeInfo? SelectedStockType
    {
        get => selectedStockType;
        set
        {
            if (!Set(ref selectedStockType, value))
                return;
            OnPropertyChanged(nameof(CanDeleteStockType));
            RefreshCommands();
        }
    }

    public string NewStockTypeName
    {
        get => newStockTypeName;
        set
        {
            if (!Set(ref newStockTypeName, value))
                return;
            OnPropertyChanged(nameof(CanAddStockType));
            RefreshCommands();
        }
    }

    /// <summary>
    /// A whitespace-only name keeps Add disabled, and the name is trimmed again when it is added.
    /// </summary>
    public bool CanAddStockType =>
        !IsBusy && !string.IsNullOrWhiteSpace(NewStockTypeName);

    public bool CanDeleteStockType =>
        !IsBusy && SelectedStockType != null;

    /// <summary>
    /// This is raised by hand at the end of each reload, since changes to the collection do not
    /// raise it.
    /// </summary>
    public bool ShowNoStockTypesHint => StockTypes.Count == 0;

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!Set(ref isBusy, value))
                return;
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

    public ICommand AddStockTypeCommand { get; }
    public ICommand DeleteStockTypeCommand { get; }
    public ICommand RefreshCommand { get; }

    public Task LoadFromDatabaseAsync() => LoadCoreAsync();

    private async Task LoadCoreAsync()
    {
        await bootstrap.InitializeAsync().ConfigureAwait(false);
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (!database.IsReady)
            {
                SetStatus(database.LastError ?? "Database not ready.", true);
                return;
            }

            // Any earlier error is cleared first so that StatusIsError afterwards reflects only
            // this reload.
            SetStatus(string.Empty, false);
            ReloadStockTypes();
            // The success message is only shown when ReloadStockTypes reported no load error.
            if (!StatusIsError)
                SetStatus($"{StockTypes.Count} stock type(s) loaded.", false);
        });
    }

    /// <summary>
    /// Prefers selectName over the current selection's name and matches case-insensitively; with
    /// neither, the first type is selected. A name that no longer exists yields no selection, e.g.
    /// after a delete the deleted type's name is looked up, not found, and SelectedStockType
    /// becomes null.
    /// </summary>
    private void ReloadStockTypes(string? selectName = null)
    {
        var previous = selectName ?? SelectedStockType?.Name;
        StockTypes.Clear();
        var types = settingsBll.LoadStockTypeDetails(out var loadError);
        foreach (var type in types)
            StockTypes.Add(type);

        // The loaded types are still listed and a selection is still made even when the load
        // reports an error.
        if (!string.IsNullOrWhiteSpace(loadError))
            SetStatus($"Stock types: {loadError}", true);

        SelectedStockType = previous != null
            ? StockTypes.FirstOrDefault(s => s.Name.Equals(previous, StringComparison.OrdinalIgnoreCase))
            : StockTypes.FirstOrDefault();

        OnPropertyChanged(nameof(ShowNoStockTypesHint));
    }

    /// <summary>
    /// Runs synchronously and returns a completed Task so it fits the async command lambda.
    /// </summary>
    private Task AddStockTypeAsync()
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return Task.CompletedTask;
        }

        // The name is trimmed, e.g. "  Frozen " is stored as "Frozen"; a name that is empty after
        // trimming does nothing.
        var name = NewStockTypeName.Trim();
        if (string.IsNullOrEmpty(name))
            return Task.CompletedTask;

        IsBusy = true;
        try
        {
            if (!settingsBll.AddStockType(name, out var error))
            {
                SetStatus(error ?? "Failed to add stock type.", true);
                return Task.CompletedTask;
            }

            // The field is cleared before the reload, and the new name is then passed so the added
            // type becomes selected.
            NewStockTypeName = string.Empty;
            ReloadStockTypes(name);
            appState.NotifyInventoryChanged();
            SetStatus($"Stock type \"{name}\" added.", false);
        }
        finally
        {
            IsBusy = false;
        }

        return Task.CompletedTask;
    }

    private async Task DeleteStockTypeAsync()
    {
        if (!database.IsReady || SelectedStockType is null)
            return;

        // The type is held in a local before the dialog, so a selection change while the dialog is
        // open cannot change which type is deleted or named in the messages.
        var type = SelectedStockType;
        // The count is read before confirming so the dialog can say how many stock items use the
        // type, and whether any do is passed on to DeleteStockType.
        var itemCount = settingsBll.CountStockItemsForType(type.Id);
        var confirmMessage = itemCount > 0
            ? $"{itemCount} stock item(s) use \"{type.Name}\". Delete the type and all its stock items?"
            : $"Delete stock type \"{type.Name}\"?";

        // ConfigureAwait(true) resumes on the captured context, so the busy flag and list updates
        // after the dialog run where the command was invoked.
        if (!await DisplayAlertAsync("Delete stock type", confirmMessage, "Delete", "Cancel")
                .ConfigureAwait(true))
            return;

        IsBusy = true;
        try
        {
            string? error = null;
            if (!settingsBll.DeleteStockType(type.Id, itemCount > 0, out error))
            {
                SetStatus(error ?? "Failed to delete stock type.", true);
                return;
            }

            ReloadStockTypes();
            appState.NotifyInventoryChanged();
            SetStatus($"Stock type \"{type.Name}\" deleted.", false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The IsBusy, SelectedStockType and NewStockTypeName setters all route here, so every
    /// command's enabled state is re-queried whenever any of its inputs changes.
    /// </summary>
    private void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanAddStockType));
        OnPropertyChanged(nameof(CanDeleteStockType));
        (AddStockTypeCommand as Command)?.ChangeCanExecute();
        (DeleteStockTypeCommand as Command)?.ChangeCanExecute();
        (RefreshCommand as Command)?.ChangeCanExecute();
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        OnPropertyChanged(nameof(HasStatusMessage));
    }

    private static async Task<bool> DisplayAlertAsync(
        string title,
        string message,
        string accept,
        string cancel)
    {
        // With no window page the result is false, which the caller treats as Cancel, so nothing
        // is deleted.
        var page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is null)
            return false;

        return await MainThread.InvokeOnMainThreadAsync(
                () => page.DisplayAlert(title, message, accept, cancel))
            .ConfigureAwait(true);
    }
}
