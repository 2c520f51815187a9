/*
 * Shows the products that the stock logic reports as low, lets the user edit the selected one's
 * quantity or selling price, and can jump to that product on the Inventory page. Loading first
 * awaits app bootstrap. It then checks the database on the main thread and rebuilds Items, keeping
 * the same selection by item id where it can. Each save parses its text field, calls the stock
 * logic, reloads the list and notifies shared app state that inventory changed. IsBusy, the
 * selection and both edit texts feed the CanSave flags, so each of their setters re-raises those
 * flags and refreshes whether the save commands are enabled.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using MiveZo.BLL.Stock;
using MiveZo.DS.Entities;
using MiveZo.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace MiveZo.Controllers;

/// <summary>
/// Drives <c>Stock.xaml</c> — low stock items only. Listing and updates stay in <see cref="StockBLL"/>; view via controller only.
/// </summary>
public sealed class StockState : NotifyBase
{
    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly StockBLL stockBll;
    private readonly AppState appState;
    private readonly InventoryPageState inventoryPageState;
    private readonly ProductsState productsState;
    private readonly INavigationService navigation;
    private bool isBusy;
    private bool statusIsError;
    private ProductListItem? selectedItem;
    private string statusMessage = string.Empty;
    private string editQuantityText = string.Empty;
    private string editSellingPriceText = string.Empty;

    public StockState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        StockBLL stockBll,
        AppState appState,
        InventoryPageState inventoryPageState,
        ProductsState productsState,
        INavigationService navigation)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.stockBll = stockBll;
        this.appState = appState;
        this.inventoryPageState = inventoryPageState;
        this.productsState = productsState;
        this.navigation = navigation;
        Items = new ObservableCollection<ProductListItem>();
        // Refresh is disabled while IsBusy is set; the IsBusy setter calls ChangeCanExecute, so
        // the button comes back once a load finishes.
        RefreshCommand = new Command(async () => await LoadFromDatabaseAsync(), () => !IsBusy);
        SelectItemCommand = new Command<ProductListItem>(SelectItem);
        OpenProductCommand = new Command<ProductListItem>(OpenProduct, item => item != null);
        // The save commands query the same CanSave flags the view binds to, so button state and
        // flags agree after each RefreshEditCommands call.
        SaveQuantityCommand = new Command(SaveQuantity, () => CanSaveQuantity);
        SaveSellingPriceCommand = new Command(SaveSellingPrice, () => CanSaveSellingPrice);
    }

    public ObservableCollection<ProductListItem> Items { get; }

    /// <summary>
    /// The setter is private, so the selection changes only through SelectItem or a reload, both of
    /// which also fill the edit texts; each change re-raises every property derived from it.
    /// </summary>
    public ProductListItem? SelectedItem
    {
        get => selectedItem;
        private set
        {
            if (!Set(ref selectedItem, value))
                return;
            OnPropertyChanged(nameof(HasSelectedItem));
            OnPropertyChanged(nameof(SelectedItemName));
            OnPropertyChanged(nameof(CanSaveQuantity));
            OnPropertyChanged(nameof(CanSaveSellingPrice));
            RefreshEditCommands();
        }
    }

    public bool HasSelectedItem => SelectedItem != null;
    public string SelectedItemName => SelectedItem is null ? string.Empty : $"{SelectedItem.ItemName} ({SelectedItem.ItemId})";

    public string EditQuantityText
    {
        get => editQuantityText;
        set
        {
            if (!Set(ref editQuantityText, value))
                return;
            OnPropertyChanged(nameof(CanSaveQuantity));
            RefreshEditCommands();
        }
    }

    public string EditSellingPriceText
    {
        get => editSellingPriceText;
        set
        {
            if (!Set(ref editSellingPriceText, value))
                return;
            OnPropertyChanged(nameof(CanSaveSellingPrice));
            RefreshEditCommands();
        }
    }

    /// <summary>
    /// True only when idle, an item is selected and the text parses as zero or more, e.g. "12.5"
    /// enables saving while "-3" or "abc" does not.
    /// </summary>
    public bool CanSaveQuantity =>
        !IsBusy
        && SelectedItem != null
        && TryParsePositiveNumber(EditQuantityText, out _);

    public bool CanSaveSellingPrice =>
        !IsBusy
        && SelectedItem != null
        && TryParsePositiveNumber(EditSellingPriceText, out _);

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!Set(ref isBusy, value))
                return;
            (RefreshCommand as Command)?.ChangeCanExecute();
            OnPropertyChanged(nameof(CanSaveQuantity));
            OnPropertyChanged(nameof(CanSaveSellingPrice));
            RefreshEditCommands();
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
    public bool HasItems => Items.Count > 0;
    public bool ShowEmptyState => !IsBusy && !HasItems;

    public ICommand RefreshCommand { get; }
    public ICommand SelectItemCommand { get; }
    public ICommand OpenProductCommand { get; }
    public ICommand SaveQuantityCommand { get; }
    public ICommand SaveSellingPriceCommand { get; }

    public Task LoadFromDatabaseAsync() => LoadCoreAsync();

    /// <summary>
    /// Bootstrap is awaited with ConfigureAwait(false), so the rest may run off the UI thread; the
    /// status and collection work is therefore marshalled onto the main thread.
    /// </summary>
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

            ReloadItems();
        });
    }

    /// <summary>
    /// Rebuilds Items from the low-stock query and reselects the earlier choice by id, ignoring
    /// case. If that item is no longer low, the lookup yields null and SelectItem empties both edit
    /// fields.
    /// </summary>
    private void ReloadItems()
    {
        IsBusy = true;
        try
        {
            // The id is captured before the list is rebuilt so the matching fresh instance can be
            // found afterwards.
            var previousId = SelectedItem?.ItemId;
            Items.Clear();
            var items = stockBll.GetLowStockItems(out var loadError);
            foreach (var item in items)
                Items.Add(item);

            // Items already loaded stay listed, but on an error the method returns before
            // reselecting, which leaves the selection untouched.
            if (!string.IsNullOrWhiteSpace(loadError))
            {
                SetStatus(loadError, true);
                return;
            }

            if (!string.IsNullOrWhiteSpace(previousId))
            {
                var reselect = Items.FirstOrDefault(i =>
                    i.ItemId.Equals(previousId, StringComparison.OrdinalIgnoreCase));
                SelectItem(reselect);
            }
            else
            {
                SelectedItem = null;
            }

            SetStatus(
                Items.Count == 0
                    ? "No low-stock items. All tracked products are above reorder level."
                    : $"{Items.Count} item(s) below reorder level.",
                false);
        }
        finally
        {
            // HasItems and ShowEmptyState derive from Items and IsBusy, and changes to the
            // collection do not raise them, so they are raised here after every reload, including
            // failed ones.
            IsBusy = false;
            OnPropertyChanged(nameof(HasItems));
            OnPropertyChanged(nameof(ShowEmptyState));
        }
    }

    /// <summary>
    /// Fills the edit texts with format "0.##" in invariant culture, e.g. 7 shows as "7" and
    /// 3.14159 as "3.14"; a null item empties both fields.
    /// </summary>
    private void SelectItem(ProductListItem? item)
    {
        SelectedItem = item;
        if (item is null)
        {
            EditQuantityText = string.Empty;
            EditSellingPriceText = string.Empty;
            return;
        }

        EditQuantityText = item.Quantity.ToString("0.##", CultureInfo.InvariantCulture);
        EditSellingPriceText = item.SellingPrice.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private void OpenProduct(ProductListItem? item)
    {
        if (item is null)
            return;

        // The search is stored before any navigation so the Products view can filter on this
        // item's id.
        appState.SetPendingProductsSearch(item.ItemId);

        // Away from Inventory, the type is left pending only then, for that page to pick up with
        // the search on arrival; already on it, nothing navigates, so the type is set directly and
        // the products reload takes the search.
        if (!string.Equals(navigation.CurrentRoute, "Inventory", StringComparison.OrdinalIgnoreCase))
        {
            appState.SetPendingInventoryType("Products");
            navigation.NavigateTo("Inventory", false);
            return;
        }

        inventoryPageState.SelectedType = "Products";
        productsState.LoadFromDatabaseAsync();
    }

    private void SaveQuantity()
    {
        // Repeats the CanSaveQuantity checks and yields the parsed quantity for the update.
        if (SelectedItem is null || !TryParsePositiveNumber(EditQuantityText, out var quantity))
            return;

        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        IsBusy = true;
        try
        {
            if (!stockBll.UpdateQuantity(SelectedItem.ItemId, quantity, out var error))
            {
                SetStatus(error ?? "Failed to update quantity.", true);
                return;
            }

            // The reload's own status text is replaced by the success message below. If the new
            // quantity lifts the item above reorder level, the item leaves the list, SelectedItem
            // becomes null and the message falls back to "item".
            ReloadItems();
            appState.NotifyInventoryChanged();
            SetStatus($"Quantity updated for {SelectedItem?.ItemName ?? "item"}.", false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Follows the same flow as SaveQuantity, applied to the selling price.
    /// </summary>
    private void SaveSellingPrice()
    {
        if (SelectedItem is null || !TryParsePositiveNumber(EditSellingPriceText, out var selling))
            return;

        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        IsBusy = true;
        try
        {
            if (!stockBll.UpdateSellingPrice(SelectedItem.ItemId, selling, out var error))
            {
                SetStatus(error ?? "Failed to update selling price.", true);
                return;
            }

            ReloadItems();
            appState.NotifyInventoryChanged();
            SetStatus($"Selling price updated for {SelectedItem?.ItemName ?? "item"}.", false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Parses with NumberStyles.Any in invariant culture after trimming, so " 1,250.50 " gives
    /// 1250.5. Zero passes, while negative or unparsable text returns false.
    /// </summary>
    private static bool TryParsePositiveNumber(string text, out double value)
    {
        value = 0;
        if (!double.TryParse(
                text.Trim(),
                System.Globalization.NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out value))
        {
            return false;
        }

        return value >= 0;
    }

    /// <summary>
    /// Tells both save buttons to re-query CanExecute; raising the CanSave properties alone only
    /// updates bindings that read them.
    /// </summary>
    private void RefreshEditCommands()
    {
        (SaveQuantityCommand as Command)?.ChangeCanExecute();
        (SaveSellingPriceCommand as Command)?.ChangeCanExecute();
    }

    /// <summary>
    /// HasStatusMessage is derived, so it is raised by hand after each status change.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        OnPropertyChanged(nameof(HasStatusMessage));
    }
}
