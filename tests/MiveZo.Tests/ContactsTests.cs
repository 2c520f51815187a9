/*
 * Drives the customer, supplier, product, stock and stock-type states through their commands and
 * bound properties on the UI thread, each test in its own AppSession, then checks the rows written
 * with direct SQL. Deletes ask for confirmation, so every delete is preceded by
 * HeadlessHost.AnswerAlert(true). Work that ends asynchronously is awaited with WaitUntil on a
 * state flag such as IsEditing or StatusIsError, with StatusMessage as the failure text. Helpers
 * add customers and suppliers through their states, and products straight through ProductsBLL.
 * ShowRoute navigates and then calls ShowLoaded, so Loaded-driven reloads run the way they do when
 * a page appears.
 */
using Microsoft.Maui.Controls;
using MiveZo.BLL.Billing;
using MiveZo.BLL.Products;
using MiveZo.BLL.Purchases;
using MiveZo.Controllers;
using MiveZo.Controls.Inventory;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Host;
using MiveZo.Services;
using MiveZo.Views;
using Xunit;
using static MiveZo.Tests.TestSteps;

namespace MiveZo.Tests;

/// <summary>
/// Contacts and inventory: customers, suppliers, products, stock, stock types and the
/// global search landing in their pages. The app starts behind the licence gate, so the states are
/// driven as their views bind them; where a page must be showing, it is resolved from the app's
/// services and gets Loaded as the platform raises it when the page is shown.
/// </summary>
public sealed class ContactsTests
{
    [Fact]
    public async Task Customers_AddEditDelete_WritesTheCustomerTables()
    {
        using var app = await AppSession.StartAsync();
        var customers = app.Get<CustomersState>();
        await app.RunOnUiAsync(() => customers.LoadFromDatabaseAsync());
        // Read before saving because the customer's membership fee and deposit are expected to be
        // added to the shop balance: 100 + 50 gives the +150 checked below.
        double balanceBefore = Convert.ToDouble(app.Scalar("SELECT CurrentBalance FROM SM_SETTINGS_TB"));

        // RunOnUi returns the lambda's result, so the id is read after SaveCommand has run; the
        // row is queried right after with no wait, so this test relies on the customer save having
        // finished when Execute returns.
        string id = HeadlessHost.RunOnUi(() =>
        {
            customers.NewCommand.Execute(null);
            // The title is chosen from TitleOptions by its value, the way the picker sets it, not
            // typed as free text.
            customers.SelectedTitleOption = customers.TitleOptions.First(o => o.Value == "Mr.");
            customers.FirstName = "Ravi";
            customers.LastName = "Kumar";
            customers.PhoneNo = "9800012345";
            customers.MembershipFeeText = "100";
            customers.DepositText = "50";
            customers.Gstin = "32ABCDE1234F1Z5";
            customers.SelectedState = "Kerala";
            customers.SaveCommand.Execute(null);
            return customers.CustomerId;
        });

        var row = app.Query("SELECT Title, FirstName, PhoneNo, MembershipFee, Deposit FROM SM_CUSTOMER_TB WHERE CustomerId = $id", ("$id", id)).Rows[0];
        Assert.Equal(("Mr.", "Ravi", "9800012345", 100d, 50d), ((string)row[0], (string)row[1], (string)row[2], Convert.ToDouble(row[3]), Convert.ToDouble(row[4])));
        // The GSTIN lands in Reserved1 of the POS customer table; the state goes to Reserved2,
        // which is matched with Contains, so it only has to include the state name.
        Assert.Equal("32ABCDE1234F1Z5", app.Scalar("SELECT Reserved1 FROM SM_POS_CUSTOMER_TB WHERE CustomerId = $id", ("$id", id)));
        Assert.Contains("Kerala", (string)app.Scalar("SELECT Reserved2 FROM SM_POS_CUSTOMER_TB WHERE CustomerId = $id", ("$id", id))!);
        // The last argument is the precision, three decimal places, so floating-point rounding of
        // the stored balance does not fail the check.
        Assert.Equal(balanceBefore + 150, Convert.ToDouble(app.Scalar("SELECT CurrentBalance FROM SM_SETTINGS_TB")), 3);

        // Edited in a comma-decimal culture, where the deposit is typed with a decimal comma.
        HeadlessHost.RunOnUi(() =>
        {
            // The culture is set to de-DE only for this block and restored in finally, so "50,5"
            // must parse as 50.5 while later code on the UI thread is back in the old culture.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                // Single works because the list holds just this customer, as the Count == 0 check
                // after the delete also shows; selecting it must come before EditCommand.
                customers.SelectCustomerCommand.Execute(customers.Customers.Single());
                customers.EditCommand.Execute(null);
                customers.PhoneNo = "9800099999";
                customers.DepositText = "50,5";
                customers.SaveCommand.Execute(null);
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        });
        Assert.Equal("9800099999", app.Scalar("SELECT PhoneNo FROM SM_CUSTOMER_TB WHERE CustomerId = $id", ("$id", id)));
        Assert.Equal(50.5d, Convert.ToDouble(app.Scalar("SELECT Deposit FROM SM_CUSTOMER_TB WHERE CustomerId = $id", ("$id", id))));

        // The answer is queued before DeleteCommand runs because the delete shows a confirmation;
        // true lets it go ahead.
        HeadlessHost.AnswerAlert(true);
        HeadlessHost.RunOnUi(() => customers.DeleteCommand.Execute(null));
        // The delete finishes asynchronously, so the test polls until the list is empty before
        // checking the table.
        Assert.True(HeadlessHost.WaitUntil(() => customers.Customers.Count == 0));
        Assert.Equal(0L, app.Scalar("SELECT COUNT(*) FROM SM_CUSTOMER_TB WHERE CustomerId = $id", ("$id", id)));
    }

    [Fact]
    public async Task Suppliers_AddThenDelete_WritesTheSupplierTables()
    {
        using var app = await AppSession.StartAsync();
        var suppliers = app.Get<SuppliersState>();
        await app.RunOnUiAsync(() => suppliers.LoadFromDatabaseAsync());

        // AddSupplier fills GSTIN "32AAAAA0000A1Z5" and state Kerala; the checks below find them
        // in the info table's Reserved2 and in the additional info table, which keys the supplier
        // by its RegNo.
        string regNo = AddSupplier(suppliers, "Fresh Farms");

        Assert.Equal("Fresh Farms", app.Scalar("SELECT Name FROM SM_POS_SUPPLIER_INFO_TB WHERE RegNo = $r", ("$r", regNo)));
        Assert.Equal("32AAAAA0000A1Z5", app.Scalar("SELECT Reserved2 FROM SM_POS_SUPPLIER_INFO_TB WHERE RegNo = $r", ("$r", regNo)));
        Assert.Equal("Kerala", app.Scalar("SELECT State FROM SM_POS_SUPPLIER_ADDITIONAL_INFO_TB WHERE SupplierId = $r", ("$r", regNo)));

        // The delete acts on the selected supplier, so selection comes first.
        HeadlessHost.RunOnUi(() => suppliers.SelectSupplierCommand.Execute(suppliers.Suppliers.Single()));
        HeadlessHost.AnswerAlert(true);
        HeadlessHost.RunOnUi(() => suppliers.DeleteCommand.Execute(null));
        Assert.True(HeadlessHost.WaitUntil(() => suppliers.Suppliers.Count == 0));
        Assert.Equal(0L, app.Scalar("SELECT COUNT(*) FROM SM_POS_SUPPLIER_INFO_TB WHERE RegNo = $r", ("$r", regNo)));
    }

    [Fact]
    public async Task Products_AddGstProductEditThenDelete_WritesStockAndTaxTables()
    {
        using var app = await AppSession.StartAsync();
        var products = app.Get<ProductsState>();
        await app.RunOnUiAsync(() => products.LoadFromDatabaseAsync());

        // A tax-separate product with GST 18 and a 1 percent cess, tracking 10 Kg with reorder
        // level 5; the rows it writes are checked below.
        string id = HeadlessHost.RunOnUi(() =>
        {
            products.NewCommand.Execute(null);
            products.ItemName = "Basmati 1kg";
            products.SelectedStockType = "Rice";
            products.PurchasePriceText = "80";
            products.SellingPriceText = "118";
            products.SelectedTaxType = "Tax Separate";
            products.HsnCode = "1006";
            products.GstRateText = "18";
            products.IncludeCess = true;
            products.IgstCessRateText = "1";
            products.Unit = "Kg";
            products.TrackQuantity = true;
            products.QuantityText = "10";
            products.ReorderLevelText = "5";
            products.SaveCommand.Execute(null);
            return products.ItemId;
        });
        // Unlike the customer save, the product save is awaited by polling IsEditing until it
        // turns false.
        Assert.True(HeadlessHost.WaitUntil(() => !products.IsEditing), products.StatusMessage);

        var stock = app.Query("SELECT TaxPercentage, TaxType, SetQuantity, Quantity, Unit FROM SM_STOCK_TB WHERE ItemId = $id", ("$id", id)).Rows[0];
        // "Tax Separate" is stored as TaxType 1 and TrackQuantity as SetQuantity 1; the GST rate
        // goes into TaxPercentage unsplit.
        Assert.Equal((18d, 1L, 1L, 10d, "Kg"), (Convert.ToDouble(stock[0]), Convert.ToInt64(stock[1]), Convert.ToInt64(stock[2]), Convert.ToDouble(stock[3]), (string)stock[4]));
        Assert.Equal("1006", app.Scalar("SELECT Reserved1 FROM SM_POS_STOCK_DETAILS_TB WHERE ItemId = $id", ("$id", id)));
        // Each tax row is joined to its category name, and names are upper-cased so the key
        // matching below ignores case.
        var rates = app.Query(
            "SELECT c.TaxCategoryName, t.TaxRate FROM SM_POS_TAX_TB t JOIN SM_POS_TAX_CATEGORY_TB c ON c.TaxCategoryId = t.TaxCategoryId WHERE t.ItemId = $id",
            ("$id", id)).Rows.Cast<System.Data.DataRow>().ToDictionary(r => ((string)r[0]).ToUpperInvariant(), r => Convert.ToDouble(r[1]));
        // The 18 percent GST is split evenly, SGST 9 and CGST 9; excluding names with CESS keeps
        // the cess categories out of the match.
        Assert.Equal(9d, rates.Single(r => r.Key.Contains("SGST") && !r.Key.Contains("CESS")).Value);
        Assert.Equal(9d, rates.Single(r => r.Key.Contains("CGST") && !r.Key.Contains("CESS")).Value);
        // The cess row's category id is "Cess" joined to the IGST category's id, as the ||
        // concatenation builds it, and it carries the 1 percent cess.
        Assert.Equal(1d, Convert.ToDouble(app.Scalar(
            "SELECT TaxRate FROM SM_POS_TAX_TB WHERE ItemId = $id AND TaxCategoryId = 'Cess' || (SELECT TaxCategoryId FROM SM_POS_TAX_CATEGORY_TB WHERE UPPER(TaxCategoryName) LIKE '%IGST%')",
            ("$id", id))));

        // Written into the data folder so the picker has a real file; the saved image is expected
        // to be exactly these bytes.
        byte[] image = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        string imageFile = Path.Combine(app.DataDirectory, "rice.png");
        File.WriteAllBytes(imageFile, image);
        // Set up before SelectImageCommand runs, so the picker it opens returns this file.
        HeadlessHost.PickFile(imageFile);
        HeadlessHost.RunOnUi(() =>
        {
            products.SelectProductCommand.Execute(products.Products.Single());
            products.EditCommand.Execute(null);
            products.SellingPriceText = "130";
            products.SelectImageCommand.Execute(null);
        });
        // The image loads asynchronously; saving before HasProductImage is true could save without
        // it.
        Assert.True(HeadlessHost.WaitUntil(() => products.HasProductImage), products.StatusMessage);
        HeadlessHost.RunOnUi(() => products.SaveCommand.Execute(null));
        Assert.True(HeadlessHost.WaitUntil(() => !products.IsEditing), products.StatusMessage);
        var edited = app.Query("SELECT SellingPrice, ImagePath FROM SM_STOCK_TB WHERE ItemId = $id", ("$id", id)).Rows[0];
        // ImagePath holds the image itself as base64 of the file bytes, not a path, along with the
        // new selling price of 130.
        Assert.Equal((130d, Convert.ToBase64String(image)), (Convert.ToDouble(edited[0]), (string)edited[1]));

        HeadlessHost.AnswerAlert(true);
        HeadlessHost.RunOnUi(() => products.DeleteCommand.Execute(null));
        Assert.True(HeadlessHost.WaitUntil(() => products.Products.Count == 0));
        Assert.Equal(0L, app.Scalar("SELECT COUNT(*) FROM SM_STOCK_TB WHERE ItemId = $id", ("$id", id)));
        // Deleting the product also removes its tax rows, not only the stock row.
        Assert.Equal(0L, app.Scalar("SELECT COUNT(*) FROM SM_POS_TAX_TB WHERE ItemId = $id", ("$id", id)));
    }

    [Fact]
    public async Task Stock_AdjustPriceAndQuantityOfALowStockItem_UpdatesTheStockRow()
    {
        using var app = await AppSession.StartAsync();
        // Quantity 2 under reorder level 5 makes this a low-stock item, which is why it appears in
        // the stock list.
        string id = AddTrackedProduct(app, "Sugar 1kg", "Grocery", quantity: 2, reorderLevel: 5);
        var stock = app.Get<StockState>();
        await app.RunOnUiAsync(() => stock.LoadFromDatabaseAsync());

        HeadlessHost.RunOnUi(() =>
        {
            // Price and quantity each have their own save command; both edits act on the selected
            // item.
            stock.SelectItemCommand.Execute(stock.Items.Single(i => i.ItemId == id));
            stock.EditSellingPriceText = "55";
            stock.SaveSellingPriceCommand.Execute(null);
            stock.EditQuantityText = "12";
            stock.SaveQuantityCommand.Execute(null);
        });

        var row = app.Query("SELECT SellingPrice, Quantity FROM SM_STOCK_TB WHERE ItemId = $id", ("$id", id)).Rows[0];
        Assert.Equal((55d, 12d), (Convert.ToDouble(row[0]), Convert.ToDouble(row[1])));
        // Once quantity 12 exceeds reorder level 5 the item drops out of the stock list.
        Assert.DoesNotContain(stock.Items, i => i.ItemId == id);

        // Open the product: the Products section shows it.
        string other = AddTrackedProduct(app, "Salt 1kg", "Grocery", quantity: 1, reorderLevel: 3);
        // Reloaded so the second low-stock item, added through the BLL, appears in Items.
        await app.RunOnUiAsync(() => stock.LoadFromDatabaseAsync());
        HeadlessHost.RunOnUi(() => stock.OpenProductCommand.Execute(stock.Items.Single(i => i.ItemId == other)));
        var products = app.Get<ProductsState>();
        await app.RunOnUiAsync(() => products.LoadFromDatabaseAsync());
        // OpenProductCommand navigates to Inventory and leaves Products holding only that item:
        // Single passes although both Sugar and Salt exist.
        Assert.Equal("Inventory", app.Get<INavigationService>().CurrentRoute);
        Assert.Equal(other, products.Products.Single().ItemId);
    }

    [Fact]
    public async Task StockTypes_AddThenDeleteWithItsItems_RemovesTypeAndItems()
    {
        using var app = await AppSession.StartAsync();
        var types = app.Get<StockTypeState>();
        await app.RunOnUiAsync(() => types.LoadFromDatabaseAsync());

        HeadlessHost.RunOnUi(() =>
        {
            types.NewStockTypeName = "Snacks";
            types.AddStockTypeCommand.Execute(null);
        });
        // The add is asynchronous, so the test waits for the new type in the list and then checks
        // its one row.
        Assert.True(HeadlessHost.WaitUntil(() => types.StockTypes.Any(t => t.Name == "Snacks")), types.StatusMessage);
        Assert.Equal(1L, app.Scalar("SELECT COUNT(*) FROM SM_STOCK_TYPE_TB WHERE StockType = 'Snacks'"));

        // An item is put under Snacks so the type delete has items to remove with it.
        string item = AddTrackedProduct(app, "Chips", "Snacks", quantity: 4, reorderLevel: 1);
        HeadlessHost.RunOnUi(() => types.SelectedStockType = types.StockTypes.Single(t => t.Name == "Snacks"));
        HeadlessHost.AnswerAlert(true);
        HeadlessHost.RunOnUi(() => types.DeleteStockTypeCommand.Execute(null));
        Assert.True(HeadlessHost.WaitUntil(() => types.StockTypes.All(t => t.Name != "Snacks")), types.StatusMessage);

        Assert.Equal(0L, app.Scalar("SELECT COUNT(*) FROM SM_STOCK_TYPE_TB WHERE StockType = 'Snacks'"));
        // Deleting the type removes its items from SM_STOCK_TB too.
        Assert.Equal(0L, app.Scalar("SELECT COUNT(*) FROM SM_STOCK_TB WHERE ItemId = $id", ("$id", item)));
    }

    [Fact]
    public async Task GlobalSearch_LandsInTheContactsAndInventoryPagesAlreadyShowing()
    {
        using var app = await AppSession.StartAsync();
        var navigation = app.Get<INavigationService>();
        var search = app.Get<IGlobalSearchService>();
        var customers = app.Get<CustomersState>();
        await app.RunOnUiAsync(() => customers.LoadFromDatabaseAsync());
        // Two customers and two products, so a search that lands must narrow each list to one.
        AddCustomer(customers, "Zara");
        AddCustomer(customers, "Yusuf");
        string product = AddTrackedProduct(app, "Green Tea", "Grocery", quantity: 9, reorderLevel: 1);
        AddTrackedProduct(app, "Black Pepper", "Grocery", quantity: 9, reorderLevel: 1);

        // Each page is put on screen before its search, since the search is meant to land in a
        // page already showing; the results are kept to hold the pages alive.
        var contacts = ShowRoute<ContactsPage>(app, "Contacts");
        await app.RunOnUiAsync(() => search.SearchAsync("Zara"));
        // The search sets the state's SearchText and filters its list, which happens after
        // SearchAsync returns, so the test polls.
        Assert.True(HeadlessHost.WaitUntil(() => customers.SearchText == "Zara" && customers.Customers.Count == 1));
        Assert.Equal("Zara", customers.Customers[0].FirstName);

        var inventory = ShowRoute<InventoryPage>(app, "Inventory");
        var products = app.Get<ProductsState>();
        await app.RunOnUiAsync(() => search.SearchAsync("Green Tea"));
        Assert.True(HeadlessHost.WaitUntil(() => products.SearchText == "Green Tea" && products.Products.Count == 1));
        Assert.Equal(product, products.Products[0].ItemId);
        // Keeps both pages reachable until the asserts are done, so the garbage collector cannot
        // take them while the test runs.
        GC.KeepAlive(contacts);
        GC.KeepAlive(inventory);
    }

    // ----- rules and error paths the jobs rest on -----

    [Fact]
    public async Task Customers_DeleteIsRefusedWhileTheBalanceIsNotZeroOrTheCustomerHasABill()
    {
        using var app = await AppSession.StartAsync();
        var customers = app.Get<CustomersState>();
        await app.RunOnUiAsync(() => customers.LoadFromDatabaseAsync());
        // A balance of 25 is the non-zero balance that must block the first delete.
        string owing = AddCustomer(customers, "Owing", balance: "25");
        string billed = AddCustomer(customers, "Billed");
        string item = AddTrackedProduct(app, "Soap", "Grocery", quantity: 10, reorderLevel: 1);
        // A bill of 40, with AmountPaid equal to GrandTotal, ties the second customer to a sale;
        // the date string uses dd/MM/yyyy.
        var bill = app.Get<BillingBLL>().SaveBill(
            new SalesHeaderDraft { SalesId = "INV-T1", SalesDate = DateTime.Today.ToString("dd/MM/yyyy"), CustomerId = billed, GrossAmount = 40, NetAmount = 40, GrandTotal = 40, AmountPaid = 40 },
            new[] { new SalesLineDraft { ItemId = item, ItemName = "Soap", Price = 40, Quantity = 1, LineGross = 40, TotalPrice = 40 } },
            BillTaxMode.Gst,
            "Counter1");
        Assert.True(bill.Success, bill.ErrorMessage);

        // Each case pairs a customer with the fragment its refusal message must contain.
        foreach (var (id, message) in new[] { (owing, "non-zero balance"), (billed, "sales or transactions") })
        {
            // Reloaded on each pass so the selection is made from a fresh list.
            await app.RunOnUiAsync(() => customers.LoadFromDatabaseAsync());
            HeadlessHost.RunOnUi(() => customers.SelectCustomerCommand.Execute(customers.Customers.Single(c => c.CustomerId == id)));
            HeadlessHost.AnswerAlert(true);
            HeadlessHost.RunOnUi(() => customers.DeleteCommand.Execute(null));
            // A refused delete sets StatusIsError and leaves the row in place, count 1.
            Assert.True(HeadlessHost.WaitUntil(() => customers.StatusIsError), customers.StatusMessage);
            Assert.Contains(message, customers.StatusMessage);
            Assert.Equal(1L, app.Scalar("SELECT COUNT(*) FROM SM_CUSTOMER_TB WHERE CustomerId = $id", ("$id", id)));
        }
    }

    [Fact]
    public async Task Suppliers_DeleteIsRefusedWhilePurchasesExist()
    {
        using var app = await AppSession.StartAsync();
        var suppliers = app.Get<SuppliersState>();
        await app.RunOnUiAsync(() => suppliers.LoadFromDatabaseAsync());
        string regNo = AddSupplier(suppliers, "Hill Traders");
        string item = AddTrackedProduct(app, "Tea Dust", "Grocery", quantity: 1, reorderLevel: 0);
        // A one-line purchase of 100 against this supplier's RegNo is what must block its delete.
        var purchase = app.Get<PurchaseBLL>().SavePurchase(new PurchaseSaveRequest
        {
            PurchaseId = "PUR-T1",
            PurchaseDate = DateTime.Today.ToString("dd/MM/yyyy"),
            SupplierId = regNo,
            SupplierName = "Hill Traders",
            PurchaseAmount = 100,
            TotalPrice = 100,
            AmountPaid = 100,
            Lines = new[] { new PurchaseLineDraft { SlNo = 1, ItemId = item, ItemName = "Tea Dust", Qty = 1, UnitPrice = 100, TotalPrice = 100, ItemPrice = 100 } }
        });
        Assert.True(purchase.Success, purchase.ErrorMessage);

        HeadlessHost.RunOnUi(() => suppliers.SelectSupplierCommand.Execute(suppliers.Suppliers.Single()));
        HeadlessHost.AnswerAlert(true);
        HeadlessHost.RunOnUi(() => suppliers.DeleteCommand.Execute(null));
        // The refusal is reported through StatusIsError, and the supplier row stays.
        Assert.True(HeadlessHost.WaitUntil(() => suppliers.StatusIsError), suppliers.StatusMessage);
        Assert.Equal(1L, app.Scalar("SELECT COUNT(*) FROM SM_POS_SUPPLIER_INFO_TB WHERE RegNo = $r", ("$r", regNo)));
    }

    [Fact]
    public async Task Customers_NewCustomerTripFromBilling_SavesAndReturnsToBillingWithTheCustomer()
    {
        using var app = await AppSession.StartAsync();
        var navigation = app.Get<INavigationService>();
        var checkout = app.Get<PosSalesCheckoutState>();
        var customers = app.Get<CustomersState>();
        // Billing is the starting route because the trip is expected to come back to it.
        HeadlessHost.RunOnUi(() => navigation.NavigateTo("Billing"));

        // AddCustomerCommand on the checkout moves to Contacts.
        HeadlessHost.RunOnUi(() => checkout.AddCustomerCommand.Execute(null));
        Assert.Equal("Contacts", navigation.CurrentRoute);
        var page = ShowLoaded<ContactsPage>(app);
        // Once the Contacts page loads, the customer form opens as a new entry in edit mode.
        Assert.True(HeadlessHost.WaitUntil(() => customers.IsEditing && customers.IsNew));

        // Only a first name is given; that is enough for the save to go through.
        string id = HeadlessHost.RunOnUi(() =>
        {
            customers.FirstName = "Walk-in";
            customers.SaveCommand.Execute(null);
            return customers.CustomerId;
        });

        // Saving on this trip returns to Billing straight away and hands the new id over through
        // AppState.
        Assert.Equal("Billing", navigation.CurrentRoute);
        Assert.Equal(1L, app.Scalar("SELECT COUNT(*) FROM SM_CUSTOMER_TB WHERE CustomerId = $id", ("$id", id)));
        // TryTakePendingBillingCustomer yields the id saved during the trip, so Billing can pick
        // up the new customer.
        Assert.True(app.Get<AppState>().TryTakePendingBillingCustomer(out var pending));
        Assert.Equal(id, pending);
        GC.KeepAlive(page);
    }

    [Fact]
    public async Task StatePicker_ReloadWhileEditingACustomerOrSupplier_KeepsItsStateAndSaves()
    {
        using var app = await AppSession.StartAsync();
        var page = ShowLoaded<ContactsPage>(app);
        var customers = app.Get<CustomersState>();
        // The state options come from the page's load; index 1 picks an entry other than the
        // first.
        Assert.True(HeadlessHost.WaitUntil(() => customers.StateOptions.Count > 1));
        string chosen = customers.StateOptions[1];
        string id = AddCustomer(customers, "Meera");

        HeadlessHost.RunOnUi(() =>
        {
            customers.SelectCustomerCommand.Execute(customers.Customers.Single());
            customers.EditCommand.Execute(null);
            customers.SelectedState = chosen;
        });
        // The list reloads while the form is open (the page is shown again); the bound Picker is
        // emptied and filled again.
        await app.RunOnUiAsync(() => customers.LoadFromDatabaseAsync());
        // The save after the reload must still carry the state chosen before it.
        HeadlessHost.RunOnUi(() => customers.SaveCommand.Execute(null));

        // The customer save is checked at once, while the supplier save below is polled.
        Assert.False(customers.IsEditing, customers.StatusMessage);
        Assert.Contains(chosen, (string)app.Scalar("SELECT Reserved2 FROM SM_POS_CUSTOMER_TB WHERE CustomerId = $id", ("$id", id))!);

        // The same for a supplier, with the suppliers view shown.
        var suppliers = app.Get<SuppliersState>();
        // Switching the contacts page to Suppliers is what brings in the supplier state options
        // waited for next.
        HeadlessHost.RunOnUi(() => app.Get<ContactsPageState>().SelectedType = "Suppliers");
        Assert.True(HeadlessHost.WaitUntil(() => suppliers.StateOptions.Count > 1));
        string regNo = AddSupplier(suppliers, "Hill Traders");
        HeadlessHost.RunOnUi(() =>
        {
            suppliers.SelectSupplierCommand.Execute(suppliers.Suppliers.Single());
            suppliers.EditCommand.Execute(null);
            suppliers.SelectedState = chosen;
        });
        await app.RunOnUiAsync(() => suppliers.LoadFromDatabaseAsync());
        HeadlessHost.RunOnUi(() => suppliers.SaveCommand.Execute(null));

        Assert.True(HeadlessHost.WaitUntil(() => !suppliers.IsEditing), suppliers.StatusMessage);
        Assert.Equal(chosen, app.Scalar("SELECT State FROM SM_POS_SUPPLIER_ADDITIONAL_INFO_TB WHERE SupplierId = $r", ("$r", regNo)));
        GC.KeepAlive(page);
    }

    [Fact]
    public async Task Products_InlineStockTypeAndOpenStockTypeMasterFromTheShowingInventoryPage()
    {
        using var app = await AppSession.StartAsync();
        var inventory = ShowRoute<InventoryPage>(app, "Inventory");
        var products = app.Get<ProductsState>();
        // The options come from the Inventory page's load, so the test waits for them.
        Assert.True(HeadlessHost.WaitUntil(() => products.StockTypeOptions.Count > 0));

        HeadlessHost.RunOnUi(() =>
        {
            products.NewCommand.Execute(null);
            products.ToggleAddStockTypeCommand.Execute(null);
            products.NewStockTypeName = "Dairy";
            // Saving an inline stock type writes its row and selects it in the open product form.
            products.SaveNewStockTypeCommand.Execute(null);
        });
        Assert.Equal("Dairy", products.SelectedStockType);
        Assert.Equal(1L, app.Scalar("SELECT COUNT(*) FROM SM_STOCK_TYPE_TB WHERE StockType = 'Dairy'"));

        HeadlessHost.RunOnUi(() => products.OpenStockTypeMasterCommand.Execute(null));
        // The command switches the inventory page's selected type and puts a StockTypeView into
        // the TypeHost container.
        Assert.Equal("Stock Type Master", app.Get<InventoryPageState>().SelectedType);
        // The named element is read on the UI thread, where the page lives.
        Assert.IsType<StockTypeView>(HeadlessHost.RunOnUi(() => inventory.FindByName<ContentView>("TypeHost").Content));
    }

    [Fact]
    public async Task Products_OpenGstProductKeepsItsTaxFieldsWhenTheInventoryPageReloads_AndSavesThemUnchanged()
    {
        using var app = await AppSession.StartAsync();
        // The shop is set up for GST in Kerala before the Inventory page is shown and loads its
        // options.
        await UseGstShopAsync(app, "Kerala");
        var inventory = ShowRoute<InventoryPage>(app, "Inventory");
        var products = app.Get<ProductsState>();
        Assert.True(HeadlessHost.WaitUntil(() => products.GstRateOptions.Count > 0 && !products.IsBusy));
        string id = HeadlessHost.RunOnUi(() =>
        {
            products.NewCommand.Execute(null);
            products.ItemName = "Sona Rice";
            products.PurchasePriceText = "525";
            products.SellingPriceText = "590";
            products.SelectedTaxType = "Tax Separate";
            products.HsnCode = "1006";
            products.GstRateText = "5";
            products.IncludeCess = true;
            products.IgstCessRateText = "1";
            products.PurchaseTaxRateText = "5";
            products.SaveCommand.Execute(null);
            return products.ItemId;
        });
        Assert.True(HeadlessHost.WaitUntil(() => !products.IsEditing), products.StatusMessage);
        // Saved snapshots the tax rows ordered by category id, the stock TaxPercentage, and the
        // purchase tax rate and amount joined with a space.
        string[] Saved() =>
        [
            .. app.Query("SELECT TaxCategoryId, TaxRate FROM SM_POS_TAX_TB WHERE ItemId = $id ORDER BY TaxCategoryId", ("$id", id))
                .Rows.Cast<System.Data.DataRow>().Select(r => $"{r[0]} {Convert.ToDouble(r[1])}"),
            $"{app.Scalar("SELECT TaxPercentage FROM SM_STOCK_TB WHERE ItemId = $id", ("$id", id))}",
            $"{app.Scalar("SELECT PurchaseTaxRate || ' ' || PurchaseTaxAmount FROM SM_POS_STOCK_DETAILS_TB WHERE ItemId = $id", ("$id", id))}",
        ];
        string[] before = Saved();
        // GST 5 is split into categories 1 and 2 at 2.5 each, category 3 holds the full 5, and the
        // Cess3 row holds the 1 percent cess. Purchase tax 25.0 equals 525 − 525 / 1.05 = 525 −
        // 500.
        Assert.Equal(["1 2.5", "2 2.5", "3 5", "Cess3 1", "5", "5.0 25.0"], before);

        // Open for edit, leave for Billing and come back (Loaded again): the list and its GST rate
        // options reload under the open form.
        var form = HeadlessHost.RunOnUi(() =>
        {
            products.SelectProductCommand.Execute(products.Products.Single(p => p.ItemId == id));
            products.EditCommand.Execute(null);
            app.Get<INavigationService>().NavigateTo("Billing");
            return (products.GstRateText, products.SgstRateText, products.CgstRateText, products.IgstCessRateText, products.PurchaseTaxRateText, products.PurchaseTaxAmountText);
        });
        // WaitForIdle returns whether things settled, so it is asserted too.
        Assert.True(HeadlessHost.WaitForIdle());
        ShowRoute<InventoryPage>(app, "Inventory");
        Assert.True(HeadlessHost.WaitForIdle() && !products.IsBusy);
        Assert.True(products.IsEditing);
        // The list and rate options reloaded under the open form, yet every tax field must read as
        // before.
        Assert.Equal(form, HeadlessHost.RunOnUi(() =>
            (products.GstRateText, products.SgstRateText, products.CgstRateText, products.IgstCessRateText, products.PurchaseTaxRateText, products.PurchaseTaxAmountText)));

        HeadlessHost.RunOnUi(() => products.SaveCommand.Execute(null));
        Assert.True(HeadlessHost.WaitUntil(() => !products.IsEditing), products.StatusMessage);
        // Saving the unchanged form must write exactly the same rows and values as the first save.
        Assert.Equal(before, Saved());
        GC.KeepAlive(inventory);
    }

    [Fact]
    public async Task Products_GstRateOutsideTheSlabListIsRefusedAndNothingIsSaved()
    {
        using var app = await AppSession.StartAsync();
        var products = app.Get<ProductsState>();
        await app.RunOnUiAsync(() => products.LoadFromDatabaseAsync());

        string id = HeadlessHost.RunOnUi(() =>
        {
            products.NewCommand.Execute(null);
            products.ItemName = "Odd Rate";
            products.SellingPriceText = "100";
            products.SelectedTaxType = "Tax Separate";
            // 7 is not one of the GST slab rates, so the save must be refused.
            products.GstRateText = "7";
            products.SaveCommand.Execute(null);
            // NewCommand already assigned an ItemId, which is used below to show no row was
            // written under it.
            return products.ItemId;
        });

        // A refused save leaves the form open, shows a "GST Tax Rate" dialog and writes no stock
        // row.
        Assert.True(HeadlessHost.WaitUntil(() => products.StatusIsError && !products.IsBusy));
        Assert.True(products.IsEditing);
        Assert.Contains(HeadlessHost.Dialogs, d => d.Title == "GST Tax Rate");
        Assert.Equal(0L, app.Scalar("SELECT COUNT(*) FROM SM_STOCK_TB WHERE ItemId = $id", ("$id", id)));
    }

    [Fact]
    public async Task Customers_EditOfACustomerOfAnotherCategoryWithoutATaxRow_KeepsTheCategoryAndTakesTheShopState()
    {
        using var app = await AppSession.StartAsync();
        await UseGstShopAsync(app, "Kerala");
        var customers = app.Get<CustomersState>();
        await app.RunOnUiAsync(() => customers.LoadFromDatabaseAsync());
        // Made in General mode (no tax row) and put in another category by data from elsewhere.
        await AddCustomerAsync(app, "C900", "Anil", state: null);
        // Query also runs writes; it executes the statement and returns an empty table.
        app.Query("INSERT INTO SM_CATEGORY_TB (CategoryId, CategoryName, IsDefault) VALUES ('2', 'Wholesale', 0)");
        app.Query("UPDATE SM_CUSTOMER_TB SET CategoryId = '2' WHERE CustomerId = 'C900'");
        await app.RunOnUiAsync(() => customers.LoadFromDatabaseAsync());

        string state = HeadlessHost.RunOnUi(() =>
        {
            customers.SelectCustomerCommand.Execute(customers.Customers.Single(c => c.CustomerId == "C900"));
            customers.EditCommand.Execute(null);
            customers.PhoneNo = "9800011111";
            var shown = customers.SelectedState;
            customers.SaveCommand.Execute(null);
            return shown;
        });

        Assert.False(customers.IsEditing, customers.StatusMessage);
        // With no tax row to read, the form shows the shop's state, Kerala, and saving writes it.
        Assert.Equal("Kerala", state);
        Assert.Contains("Kerala", (string)app.Scalar("SELECT Reserved2 FROM SM_POS_CUSTOMER_TB WHERE CustomerId = 'C900'")!);
        // The edit keeps the customer's category '2' rather than resetting it.
        Assert.Equal("2", app.Scalar("SELECT CategoryId FROM SM_CUSTOMER_TB WHERE CustomerId = 'C900'"));
    }

    [Fact]
    public async Task Products_EditOfAVatProductWithoutAVatRowAfterAnother_StartsWithAnEmptyVatField()
    {
        using var app = await AppSession.StartAsync();
        await UseTaxModeAsync(app, BillTaxMode.Vat);
        var products = app.Get<ProductsState>();
        await app.RunOnUiAsync(() => products.LoadFromDatabaseAsync());
        // Product a gets VAT 5, so opening it puts "5" into VatRateText.
        string a = HeadlessHost.RunOnUi(() =>
        {
            products.NewCommand.Execute(null);
            products.ItemName = "Olive Oil";
            products.SellingPriceText = "105";
            products.SelectedTaxType = "Tax Separate";
            products.VatRateText = "5";
            products.SaveCommand.Execute(null);
            return products.ItemId;
        });
        Assert.True(HeadlessHost.WaitUntil(() => !products.IsEditing), products.StatusMessage);
        // A tax-separate product with no VAT row, as one made in General mode.
        var bll = app.Get<ProductsBLL>();
        // Saved straight through the BLL with TaxType 1 and no VAT rate, so it has no VAT row.
        var b = new StockItem { ItemId = bll.GenerateNextItemId(), ItemName = "Plain Flour", StockTypeId = "2", SellingPrice = 40, TaxType = 1 };
        Assert.True(bll.SaveProduct(b, true, out var error), error);
        await app.RunOnUiAsync(() => products.LoadFromDatabaseAsync());

        string vat = HeadlessHost.RunOnUi(() =>
        {
            products.SelectProductCommand.Execute(products.Products.Single(p => p.ItemId == a));
            products.EditCommand.Execute(null);
            // Opening a and then cancelling leaves the form having shown a's 5; opening b must
            // clear it.
            products.CancelCommand.Execute(null);
            products.SelectProductCommand.Execute(products.Products.Single(p => p.ItemId == b.ItemId));
            products.EditCommand.Execute(null);
            var shown = products.VatRateText;
            products.SaveCommand.Execute(null);
            return shown;
        });
        Assert.True(HeadlessHost.WaitUntil(() => !products.IsEditing), products.StatusMessage);

        // The VAT field is empty for b rather than carrying a's 5, and saving keeps its
        // TaxPercentage at 0.
        Assert.Equal("", vat);
        Assert.Equal(0d, Convert.ToDouble(app.Scalar("SELECT TaxPercentage FROM SM_STOCK_TB WHERE ItemId = $id", ("$id", b.ItemId))));
    }

    [Fact]
    public async Task Products_NewGstProductTakesPurchaseGstFromItsRate_AndItsStockTypeDeleteLeavesNoRowsForTheNextProduct()
    {
        using var app = await AppSession.StartAsync();
        await UseGstShopAsync(app, "Kerala");
        var types = app.Get<StockTypeState>();
        await app.RunOnUiAsync(() => types.LoadFromDatabaseAsync());
        HeadlessHost.RunOnUi(() =>
        {
            types.NewStockTypeName = "Cables";
            types.AddStockTypeCommand.Execute(null);
        });
        Assert.True(HeadlessHost.WaitUntil(() => types.StockTypes.Any(t => t.Name == "Cables")), types.StatusMessage);
        var products = app.Get<ProductsState>();
        await app.RunOnUiAsync(() => products.LoadFromDatabaseAsync());

        var (id, purchase) = HeadlessHost.RunOnUi(() =>
        {
            products.NewCommand.Execute(null);
            products.ItemName = "Copper Wire";
            products.SelectedStockType = "Cables";
            products.PurchasePriceText = "118";
            products.SellingPriceText = "150";
            products.SelectedTaxType = "Tax Separate";
            products.HsnCode = "8544";
            // Choosing the "18.00" option fills the purchase tax fields. The rate is copied as
            // "18.00" and the amount is 18 = 118 − 118 / 1.18 = 118 − 100.
            products.GstRateText = products.GstRateOptions.Single(o => o == "18.00");
            var typed = (products.PurchaseTaxRateText, products.PurchaseTaxAmountText);
            products.SaveCommand.Execute(null);
            return (products.ItemId, typed);
        });
        Assert.True(HeadlessHost.WaitUntil(() => !products.IsEditing), products.StatusMessage);
        Assert.Equal(("18.00", "18"), purchase);
        Assert.Equal(18d, Number(app, "SELECT PurchaseTaxRate FROM SM_POS_STOCK_DETAILS_TB WHERE ItemId = $id", id));

        // Deleting Cables also deletes Copper Wire, the item under it.
        HeadlessHost.RunOnUi(() => types.SelectedStockType = types.StockTypes.Single(t => t.Name == "Cables"));
        HeadlessHost.AnswerAlert(true);
        HeadlessHost.RunOnUi(() => types.DeleteStockTypeCommand.Execute(null));
        Assert.True(HeadlessHost.WaitUntil(() => types.StockTypes.All(t => t.Name != "Cables")), types.StatusMessage);

        // The next new product, made in General mode (no tax rows written), takes the freed id and
        // none of the old item's rows.
        await UseTaxModeAsync(app, BillTaxMode.General);
        await app.RunOnUiAsync(() => products.LoadFromDatabaseAsync());
        string next = HeadlessHost.RunOnUi(() =>
        {
            products.NewCommand.Execute(null);
            products.ItemName = "Matchbox";
            products.SellingPriceText = "2";
            products.SaveCommand.Execute(null);
            return products.ItemId;
        });
        Assert.True(HeadlessHost.WaitUntil(() => !products.IsEditing), products.StatusMessage);
        // The new product gets the freed id, and zero detail and tax rows under it show the type
        // delete removed the old item's rows.
        Assert.Equal(id, next);
        Assert.Equal(0d, Number(app, "SELECT COUNT(*) FROM SM_POS_STOCK_DETAILS_TB WHERE ItemId = $id", next));
        Assert.Equal(0d, Number(app, "SELECT COUNT(*) FROM SM_POS_TAX_TB WHERE ItemId = $id", next));
    }

    // ----- helpers -----

    /// <summary>The user goes to the route; the page shown there gets Loaded as the platform raises it.</summary>
    private static T ShowRoute<T>(AppSession app, string route) where T : VisualElement
    {
        // Navigation runs first so the page shown next is the one for this route.
        HeadlessHost.RunOnUi(() => app.Get<INavigationService>().NavigateTo(route));
        return ShowLoaded<T>(app);
    }

    /// <summary>
    /// The balance defaults to empty. The check that the form closed inside the same UI call shows
    /// the customer save finishes within Execute.
    /// </summary>
    private static string AddCustomer(CustomersState customers, string firstName, string balance = "") =>
        HeadlessHost.RunOnUi(() =>
        {
            customers.NewCommand.Execute(null);
            customers.FirstName = firstName;
            customers.BalanceText = balance;
            customers.SaveCommand.Execute(null);
            Assert.False(customers.IsEditing, customers.StatusMessage);
            return customers.CustomerId;
        });

    /// <summary>
    /// Unlike customers, the supplier save is awaited by polling IsEditing after the UI call
    /// returns.
    /// </summary>
    private static string AddSupplier(SuppliersState suppliers, string name)
    {
        string regNo = HeadlessHost.RunOnUi(() =>
        {
            suppliers.NewCommand.Execute(null);
            suppliers.Name = name;
            suppliers.Phone = "0484222333";
            suppliers.Gstin = "32AAAAA0000A1Z5";
            suppliers.SelectedState = "Kerala";
            suppliers.SaveCommand.Execute(null);
            return suppliers.RegNo;
        });
        Assert.True(HeadlessHost.WaitUntil(() => !suppliers.IsEditing), suppliers.StatusMessage);
        return regNo;
    }

    /// <summary>
    /// Adds a product without the UI: the BLL gives the next item id and maps the stock type name
    /// to its id. Prices are fixed at 40 selling and MRP and 30 purchase, with quantity tracking
    /// on.
    /// </summary>
    private static string AddTrackedProduct(AppSession app, string name, string stockType, double quantity, double reorderLevel)
    {
        var bll = app.Get<ProductsBLL>();
        var item = new StockItem
        {
            ItemId = bll.GenerateNextItemId(),
            ItemName = name,
            StockTypeId = bll.ResolveStockTypeId(stockType),
            SellingPrice = 40,
            Mrp = 40,
            PurchasePrice = 30,
            TrackQuantity = true,
            Quantity = quantity,
            ReorderLevel = reorderLevel
        };
        Assert.True(bll.SaveProduct(item, true, out var error), error);
        return item.ItemId;
    }
}
