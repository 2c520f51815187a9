/*
 * Hosts one of five inventory views inside the page and binds each to its matching state object,
 * keyed by the page state's selected type string. Changing the selected type, a first Loaded
 * event, or re-showing the Inventory route all go through ShowSelectedType, which swaps the hosted
 * view and, once the page has loaded, reloads that type's data in the background. The first Loaded
 * event awaits the initial load instead. Leaving Products, or unloading the page, asks the
 * products state to abandon a pending product return.
 */
using MiveZo.Controllers;
using MiveZo.Controls.Inventory;
using MiveZo.Services;

namespace MiveZo.Views;

public partial class InventoryPage : ContentView
{
	private readonly AppState appState;
	private readonly InventoryPageState pageState;
	private readonly ProductsState productsState;
	private readonly StockState stockState;
	private readonly StockTypeState stockTypeState;
	private readonly MiscTransactionTypeState miscTransactionTypeState;
	private readonly ServiceMasterState serviceMasterState;
	private readonly ProductsView productsView;
	private readonly StockView stockView;
	private readonly StockTypeView stockTypeView;
	private readonly MiscTransactionTypeView miscTransactionTypeView;
	private readonly ServiceMasterView serviceMasterView;
	/// <summary>
	/// Type shown by the last ShowSelectedType call, or null before the first one; lets
	/// ShowSelectedType tell when the user is leaving Products.
	/// </summary>
	private string? previousType;
	/// <summary>
	/// Set once by the first Loaded event; until then, type changes only swap views and start no
	/// database loads.
	/// </summary>
	private bool initialized;

	public InventoryPage(
		AppState appState,
		INavigationService navigation,
		InventoryPageState pageState,
		ProductsState productsState,
		StockState stockState,
		StockTypeState stockTypeState,
		MiscTransactionTypeState miscTransactionTypeState,
		ServiceMasterState serviceMasterState,
		ProductsView productsView,
		StockView stockView,
		StockTypeView stockTypeView,
		MiscTransactionTypeView miscTransactionTypeView,
		ServiceMasterView serviceMasterView)
	{
		InitializeComponent();
		this.appState = appState;
		this.pageState = pageState;
		this.productsState = productsState;
		this.stockState = stockState;
		this.stockTypeState = stockTypeState;
		this.miscTransactionTypeState = miscTransactionTypeState;
		this.serviceMasterState = serviceMasterState;
		this.productsView = productsView;
		this.stockView = stockView;
		this.stockTypeView = stockTypeView;
		this.miscTransactionTypeView = miscTransactionTypeView;
		this.serviceMasterView = serviceMasterView;
		BindingContext = pageState;
		// On a type change ShowSelectedType swaps the view first; the loads below start only after
		// initialization and are not awaited.
		pageState.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName == nameof(InventoryPageState.SelectedType))
			{
				ShowSelectedType();

				if (!initialized)
				{
					return;
				}
				if (pageState.IsProducts) {
					_ = productsState.LoadFromDatabaseAsync();
				} else if (pageState.IsStock) {
					_ = stockState.LoadFromDatabaseAsync();
				} else if (pageState.IsStockTypeMaster) {
					_ = stockTypeState.LoadFromDatabaseAsync();
				} else if (pageState.IsMiscTransactionType) {
					_ = miscTransactionTypeState.LoadFromDatabaseAsync();
				} else if (pageState.IsServiceMaster) {
					_ = serviceMasterState.LoadFromDatabaseAsync();
				}
			}
		};

		Loaded += OnLoaded;
		// Coming from another route, Loaded takes the pending type and search. Showing Inventory
		// again (a global search hit, Open Stock Type Master) sets the same cached page, so Loaded
		// does not run; they are taken here.
		var shownRoute = navigation.CurrentRoute;
		// shownRoute holds the previous route, so shownAgain is true only when the new route
		// equals the last one, such as Inventory followed by Inventory.
		navigation.RouteChanged += (_, route) =>
		{
			var shownAgain = string.Equals(shownRoute, route, StringComparison.OrdinalIgnoreCase);
			shownRoute = route;
			if (shownAgain && initialized && string.Equals(route, "Inventory", StringComparison.OrdinalIgnoreCase))
			{
				ApplyPendingInventoryType();
				ShowSelectedType();
			}
		};
		// Also covers leaving the page while Products is still selected, which ShowSelectedType
		// alone would not see.
		Unloaded += (_, _) => productsState.AbandonProductReturnIfNeeded();
		// Runs before initialized is set, so it only picks the view and starts no load.
		ShowSelectedType();
	}

	private async void OnLoaded(object? sender, EventArgs e)
	{
		// The pending type is applied before the guard so it takes effect on every Loaded event,
		// not only the first.
		ApplyPendingInventoryType();
		ShowSelectedType();
		if (initialized)
		{
			return;
		}

		initialized = true;
		// Only the selected type is loaded; other types load when they are selected later.
		if (pageState.IsProducts) {
			await productsState.LoadFromDatabaseAsync();
			// Called after the awaited load, so the new product opens against loaded product data.
			productsState.TryOpenNewProductFromPurchaseCheckout();
		} else if (pageState.IsStock) {
			await stockState.LoadFromDatabaseAsync();
		} else if (pageState.IsStockTypeMaster) {
			await stockTypeState.LoadFromDatabaseAsync();
		} else if (pageState.IsMiscTransactionType) {
			await miscTransactionTypeState.LoadFromDatabaseAsync();
		} else if (pageState.IsServiceMaster) {
			await serviceMasterState.LoadFromDatabaseAsync();
		}
	}

	private void ApplyPendingInventoryType()
	{
		// A pending type that is not one of the page's listed types leaves the current selection
		// unchanged.
		if (appState.TryTakePendingInventoryType(out var type) && pageState.Types.Contains(type))
		{
			pageState.SelectedType = type;
		}
	}

	private void ShowSelectedType()
	{
		// Notice: leaving Products with an unsaved new product that was brought here from Purchase.
		if (string.Equals(previousType, "Products", StringComparison.Ordinal) && !pageState.IsProducts)
		{
			productsState.AbandonProductReturnIfNeeded();
		}

		// Any unmatched value, including "Products" or null, falls back to the products view.
		View content = pageState.SelectedType switch
		{
			"Stock" => stockView,
			"Stock Type Master" => stockTypeView,
			"Misc Transaction Type" => miscTransactionTypeView,
			"Service Master" => serviceMasterView,
			_ => productsView
		};

		// Rebinding on every call ties each cached view to its own state object, whatever context
		// it held before.
		if (content is ProductsView) {
			content.BindingContext = productsState;
		} else if (content is StockView) {
			content.BindingContext = stockState;
		} else if (content is StockTypeView) {
			content.BindingContext = stockTypeState;
		} else if (content is MiscTransactionTypeView) {
			content.BindingContext = miscTransactionTypeState;
		} else if (content is ServiceMasterView) {
			content.BindingContext = serviceMasterState;
		} else {
			content.BindingContext = null;
		}

		TypeHost.Content = content;
		// Recorded before the initialized check, so the Products exit check works even before the
		// first load.
		previousType = pageState.SelectedType;

		if (!initialized)
		{
			return;
		}

		// Not awaited; failures in these loads are not observed here.
		if (pageState.IsProducts) {
			_ = productsState.LoadFromDatabaseAsync();
			productsState.TryOpenNewProductFromPurchaseCheckout();
		} else if (pageState.IsStock) {
			_ = stockState.LoadFromDatabaseAsync();
		} else if (pageState.IsStockTypeMaster) {
			_ = stockTypeState.LoadFromDatabaseAsync();
		} else if (pageState.IsMiscTransactionType) {
			_ = miscTransactionTypeState.LoadFromDatabaseAsync();
		} else if (pageState.IsServiceMaster) {
			_ = serviceMasterState.LoadFromDatabaseAsync();
		}
	}
}
