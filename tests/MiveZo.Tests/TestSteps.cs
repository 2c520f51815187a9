using System.Reflection;
using System.Windows.Input;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Products;
using MiveZo.BLL.Settings;
using MiveZo.BLL.Suppliers;
using MiveZo.Controllers;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Host;
using MiveZo.Services;
using MiveZo.Views;
using Xunit;

namespace MiveZo.Tests;

/// <summary>
/// The steps the test classes share: running a command and code on the app's UI thread, showing
/// the Billing page in a mode or a page as the platform loads it, tapping a list row, putting the
/// shop, its customers, products, suppliers and purchases in place, and reading figures back.
/// </summary>
internal static class TestSteps
{
    internal static void Run(ICommand command, object? parameter = null)
    {
        Assert.True(command.CanExecute(parameter), "command can not run");
        command.Execute(parameter);
    }

    internal static Task Ui(AppSession s, Action action) =>
        s.RunOnUiAsync(() =>
        {
            action();
            return Task.CompletedTask;
        });

    internal static Task<T> Ui<T>(AppSession s, Func<T> func) => s.RunOnUiAsync(() => Task.FromResult(func()));

    /// <summary>Shows the Billing page (as MainPage does for the route) and picks the mode in its picker.</summary>
    internal static async Task<T> OpenModeAsync<T>(AppSession s, string mode) where T : notnull
    {
        await Ui(s, () =>
        {
            s.Get<BillingPage>().OnPageShown();
            s.Get<BillingPageState>().SelectedMode = mode;
        });
        Assert.True(HeadlessHost.WaitForIdle());
        return s.Get<T>();
    }

    /// <summary>The view the Billing page shows for the selected mode.</summary>
    internal static T ModeView<T>(AppSession s) where T : View =>
        HeadlessHost.RunOnUi(() => Assert.IsType<T>(s.Get<BillingPage>().FindByName<ContentView>("ModeHost").Content));

    /// <summary>Types in the checkout's customer search and picks the customer among the matches.</summary>
    internal static async Task SelectCustomerAsync(AppSession s, BillingCheckoutStateBase state, string name, string customerId)
    {
        await Ui(s, () => state.CustomerSearchText = name);
        Assert.True(HeadlessHost.WaitUntil(() => state.ShowCustomerMatches && state.Customers.Any(c => c.Id == customerId)));
        await Ui(s, () => Run(state.SelectCustomerCommand, state.Customers.First(c => c.Id == customerId)));
    }

    /// <summary>A bill of the product at the POS checkout already shown, saved as it stands.</summary>
    internal static async Task<string> SaveBillAsync(AppSession s, PosSalesCheckoutState pos, string itemId, decimal qty = 1)
    {
        string id = await Ui(s, () =>
        {
            pos.BarcodeOrSearchText = itemId;
            Run(pos.AddItemCommand);
            pos.InvoiceItems[0].Qty = qty;
            var salesId = pos.InvoiceNo;
            Run(pos.SaveCommand);
            return salesId;
        });
        Assert.Equal(1d, Number(s, "SELECT COUNT(*) FROM SM_SALES_TB WHERE SalesId = $id", id));
        return id;
    }

    /// <summary>The page shown at a route gets Loaded as the platform raises it.</summary>
    internal static T ShowLoaded<T>(AppSession s) where T : VisualElement
    {
        var page = HeadlessHost.RunOnUi(() =>
        {
            var view = s.Get<T>();
            SendLoaded.Invoke(view, null);
            return view;
        });
        Assert.True(HeadlessHost.WaitForIdle());
        return page;
    }

    private static readonly MethodInfo SendLoaded =
        typeof(VisualElement).GetMethod("SendLoaded", BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null)!;

    /// <summary>
    /// A tap on the row of <paramref name="item"/> in the view's list bound to <paramref name="items"/>:
    /// the row is built from the list's own template and its tap recognizer fires.
    /// </summary>
    internal static void Tap(View view, object items, object item)
    {
        var list = view.GetVisualTreeDescendants().OfType<CollectionView>().Single(c => ReferenceEquals(c.ItemsSource, items));
        var row = (View)list.ItemTemplate.CreateContent();
        row.BindingContext = item;
        var tap = ((IVisualTreeElement)row).GetVisualTreeDescendants().OfType<View>()
            .SelectMany(v => v.GestureRecognizers).OfType<TapGestureRecognizer>().Single();
        Run(tap.Command!, tap.CommandParameter);
    }

    /// <summary>The shop bills with GST from the given state.</summary>
    internal static Task UseGstShopAsync(AppSession s, string shopState) =>
        UseShopSettingsAsync(s, settings => settings with { ShopName = "Corner Store", BillTaxMode = BillTaxMode.Gst, State = shopState });

    internal static Task UseTaxModeAsync(AppSession s, BillTaxMode mode) =>
        UseShopSettingsAsync(s, settings => settings with { ShopName = "Corner Store", BillTaxMode = mode });

    /// <summary>Saves the changed settings to the ini and applies them app-wide, as saving the Settings page does.</summary>
    internal static async Task UseShopSettingsAsync(AppSession s, Func<AppSettings, AppSettings> change)
    {
        var settingsBll = s.Get<SettingsBLL>();
        string ini = s.Get<IDatabaseService>().PosIniPath;
        var settings = change(settingsBll.Load(ini));
        Assert.True(settingsBll.Save(settings, ini, out var error), error);
        await Ui(s, () => s.Get<AppState>().ApplyAppSettings(settingsBll.Load(ini)));
    }

    internal static async Task AddCustomerAsync(AppSession s, string id, string firstName, string? state, double openingBalance = 0, string gstin = "")
    {
        var customers = s.Get<CustomersBLL>();
        Assert.True(customers.SaveCustomer(new CustomerRecord { CustomerId = id, FirstName = firstName, Balance = openingBalance }, true, out var error), error);
        if (state != null)
            Assert.True(customers.SaveCustomerPosInfo(new CustomerPosInfo { CustomerId = id, CustomerState = state, Gstin = gstin }, out error), error);
        await Ui(s, () => s.Get<AppState>().NotifyCustomersChanged());
    }

    /// <summary>A product of stock type 2 whose quantity is tracked.</summary>
    internal static void AddProduct(AppSession s, string id, string name, double price, double quantity, double purchasePrice = 0)
    {
        var item = new StockItem { ItemId = id, ItemName = name, StockTypeId = "2", PurchasePrice = purchasePrice, SellingPrice = price, TrackQuantity = true, Quantity = quantity };
        Assert.True(s.Get<ProductsBLL>().SaveProduct(item, true, out var error), error);
    }

    /// <summary>A product of 50 in stock with a GST rate split evenly into CGST and SGST.</summary>
    internal static void AddGstProduct(AppSession s, string id, string name, double price, double rate = 18)
    {
        AddProduct(s, id, name, price, 50);
        var tax = s.Get<PosTaxBLL>();
        Assert.True(tax.SaveGstTaxSettings(id, name, price, "8414", rate / 2, rate / 2, rate, 0, 0,
            tax.LoadTaxCategories(BillTaxMode.Gst, out _), false, out var error), error);
    }

    internal static void AddSupplier(AppSession s, string regNo, string name, double balance)
    {
        var supplier = new SupplierRecord(regNo, name, "Market Road", "0484222333", "", balance, "", "Kerala");
        Assert.True(s.Get<SuppliersBLL>().SaveSupplier(supplier, true, out var error), error);
    }

    /// <summary>A purchase from the supplier, nothing paid, made at the Billing page's purchase checkout.</summary>
    internal static async Task<string> SavePurchaseAsync(AppSession s, string supplier, params (string ItemId, decimal Qty, decimal Price)[] lines)
    {
        var purchase = await OpenModeAsync<PurchaseCheckoutState>(s, "POS Purchase Checkout");
        string id = await Ui(s, () =>
        {
            purchase.SupplierRegNo = supplier;
            Run(purchase.LookupSupplierCommand);
            foreach (var (itemId, qty, price) in lines)
            {
                purchase.ProductSearchText = itemId;
                Run(purchase.AddItemCommand);
                var line = purchase.LineItems.Single(l => l.ItemId == itemId);
                line.Qty = qty;
                line.UnitPrice = price;
            }

            purchase.AmountPaidText = "0";
            var purchaseId = purchase.PurchaseId;
            Run(purchase.SaveCommand);
            return purchaseId;
        });
        Assert.Equal(1d, Number(s, "SELECT COUNT(*) FROM SM_POS_PURCHASE_TB WHERE PurchaseId = $id", id));
        return id;
    }

    /// <summary>A long history: 5000 older bills, of 1 January 2020, that no report range here takes in.</summary>
    internal static void AddOldSales(AppSession s) =>
        s.Query("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 5000) " +
            "INSERT INTO SM_SALES_TB (SalesId, SalesDate, NetAmount, TaxAmount, GrandTotal, Status) SELECT 'OLD' || i, '01/01/2020', 100, 0, 100, 1 FROM n");

    internal static double ShopBalance(AppSession s) => Convert.ToDouble(s.Scalar("SELECT COALESCE(CurrentBalance, 0) FROM SM_SETTINGS_TB"));

    internal static double Number(AppSession s, string sql, string? id = null) =>
        Convert.ToDouble(id == null ? s.Scalar(sql) : s.Scalar(sql, ("$id", id)));
}
