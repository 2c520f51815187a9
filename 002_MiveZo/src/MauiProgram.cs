using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MiveZo.BLL.Accounts;
using MiveZo.BLL.Billing;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Dashboard;
using MiveZo.BLL.Products;
using MiveZo.BLL.Purchases;
using MiveZo.BLL.Reports;
using MiveZo.BLL.Services;
using MiveZo.BLL.Settings;
using MiveZo.BLL.Stock;
using MiveZo.BLL.Suppliers;
using MiveZo.BLL.Transactions;
using ZXing.Net.Maui.Controls;
using MiveZo.BLL.Misc;
using MiveZo.BLL.Users;
using MiveZo.Controllers;
using MiveZo.Services;
#if WINDOWS
using MiveZo.Platforms.Windows;
#endif
using System.Net.Http;

namespace MiveZo;

public static class MauiProgram
{
    public static Microsoft.Maui.Hosting.MauiApp CreateMauiApp()
    {
        // Runs before the builder exists, so the receipt PDF font setup is finished before any
        // service or page that renders a receipt can be resolved.
        ReceiptPdfFontResolver.EnsureInitialized();
        var builder = Microsoft.Maui.Hosting.MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseBarcodeReader()
            .ConfigureFonts(
                fonts =>
                {
                });

        // The theme mappers change handler mappings that every Switch, Picker and CheckBox uses,
        // so they run before Build and before any page is created.
#if WINDOWS
        SwitchThemeMapper.Configure();
        PickerThemeMapper.Configure();
        CheckBoxThemeMapper.Configure();
#endif

        // All services and business-logic classes are singletons, so any class they depend on that
        // is not registered here or is registered as transient will be held for the app lifetime
        // by the singleton that receives it.
        builder.Services.AddSingleton<IDatabaseService, DatabaseService>();
        builder.Services.AddSingleton<IAppBootstrapService, AppBootstrapService>();
        builder.Services.AddSingleton<IDatabaseBackupService, DatabaseBackupService>();
        builder.Services.AddSingleton<INavigationService, NavigationService>();
        builder.Services.AddSingleton<IBillActionService, BillActionService>();
        builder.Services.AddSingleton<IBarcodeScanService, BarcodeScanService>();
        builder.Services.AddSingleton<IGlobalSearchService, GlobalSearchService>();
        builder.Services.AddSingleton<IPluginService, PluginService>();
        builder.Services.AddSingleton<IWebBrowserService, WebBrowserService>();
        // One shared HttpClient serves every singleton that asks for it, so its 45-second timeout
        // applies to all of their requests, and it lives as long as the app.
        builder.Services.AddSingleton(_ => new HttpClient { Timeout = TimeSpan.FromSeconds(45) });
        builder.Services.AddSingleton<IWebCloudLicenseClient, WebCloudLicenseClient>();
        builder.Services.AddSingleton<ILorveRelSellevexClient, LorveRelSellevexClient>();
        builder.Services.AddSingleton<IUploadDailySummarySettingsStore, UploadDailySummarySettingsStore>();
        builder.Services.AddSingleton<IPeriodicSummaryUploadService, PeriodicSummaryUploadService>();
        builder.Services.AddSingleton<ILicenseSettingsStore, LicenseSettingsStore>();
        builder.Services.AddSingleton<ILicenseService, LicenseService>();
        builder.Services.AddSingleton<BillingBLL>();
        builder.Services.AddSingleton<PurchaseBLL>();
        builder.Services.AddSingleton<QuotationBLL>();
        builder.Services.AddSingleton<SettingsBLL>();
        builder.Services.AddSingleton<ProductsBLL>();
        builder.Services.AddSingleton<GstTaxCategoryEnsure>();
        builder.Services.AddSingleton<PosTaxBLL>();
        builder.Services.AddSingleton<CustomersBLL>();
        builder.Services.AddSingleton<SuppliersBLL>();
        builder.Services.AddSingleton<AccountsBLL>();
        builder.Services.AddSingleton<ServicesBLL>();
        builder.Services.AddSingleton<ServiceTaxBLL>();
        builder.Services.AddSingleton<TransactionsBLL>();
        builder.Services.AddSingleton<StockBLL>();
        builder.Services.AddSingleton<MiscItemBLL>();
        builder.Services.AddSingleton<MiscTransactionBLL>();
        builder.Services.AddSingleton<ReportsBLL>();
        builder.Services.AddSingleton<Gstr1ExportBLL>();
        builder.Services.AddSingleton<DashboardBLL>();
        builder.Services.AddSingleton<UsersBLL>();
        builder.Services.AddSingleton<DatabaseSchemaEnsure>();
        builder.Services.AddSingleton<PosSettingsBLL>();
        // Every screen state is a singleton for the whole app lifetime; anything a state holds,
        // such as a half-finished bill, stays until that state clears it or the app exits.
        builder.Services.AddSingleton<AppState>();
        builder.Services.AddSingleton<MainState>();
        builder.Services.AddSingleton<MainPageState>();
        builder.Services.AddSingleton<BillingPageState>();
        builder.Services.AddSingleton<PosSalesCheckoutState>();
        builder.Services.AddSingleton<PurchaseCheckoutState>();
        builder.Services.AddSingleton<MiscTransactionState>();
        builder.Services.AddSingleton<IssueQuotationState>();
        builder.Services.AddSingleton<SalesCheckoutQuotationState>();
        builder.Services.AddSingleton<Gstr1WizardState>();
        builder.Services.AddSingleton<UploadDailySummaryState>();
        builder.Services.AddSingleton<CancelSalesState>();
        builder.Services.AddSingleton<CancelPurchaseState>();
        builder.Services.AddSingleton<HoldBillCheckoutState>();
        builder.Services.AddSingleton<AcceptPaymentState>();
        builder.Services.AddSingleton<RefundToCustomerState>();
        builder.Services.AddSingleton<SupplierSettlementState>();
        builder.Services.AddSingleton<ServiceMasterState>();
        builder.Services.AddSingleton<TransactionMasterState>();
        builder.Services.AddSingleton<SettingsState>();
        builder.Services.AddSingleton<SetupWizardState>();
        builder.Services.AddSingleton<ProfileState>();
        builder.Services.AddSingleton<LoginState>();
        builder.Services.AddSingleton<DashboardState>();
        builder.Services.AddSingleton<BuyRenewState>();
        builder.Services.AddSingleton<ProductsState>();
        builder.Services.AddSingleton<StockState>();
        builder.Services.AddSingleton<StockTypeState>();
        builder.Services.AddSingleton<MiscTransactionTypeState>();
        builder.Services.AddSingleton<CustomersState>();
        builder.Services.AddSingleton<SuppliersState>();
        builder.Services.AddSingleton<ContactsPageState>();
        builder.Services.AddSingleton<InventoryPageState>();
        builder.Services.AddSingleton<ReportsPageState>();
        builder.Services.AddSingleton<DailySummaryReportState>();
        builder.Services.AddSingleton<ReportSliceState>();
        builder.Services.AddSingleton<PrintPosReceiptsReportState>();
        builder.Services.AddSingleton<AccountsSummaryReportState>();
        builder.Services.AddSingleton<TaxReportState>();
        builder.Services.AddSingleton<StatisticsReportState>();
        builder.Services.AddSingleton<CustomerReportState>();
        builder.Services.AddSingleton<InventoryReportState>();
        builder.Services.AddSingleton<TransactionReportState>();
        // Views are transient but their state classes are singletons, so a view can be discarded
        // and recreated while what the user entered survives in its state object.
        builder.Services.AddTransient<Controls.Billing.PosSalesCheckoutView>();
        builder.Services.AddTransient<Controls.Billing.PurchaseCheckoutView>();
        builder.Services.AddTransient<Controls.Billing.MiscTransactionView>();
        builder.Services.AddTransient<Controls.Billing.IssueQuotationView>();
        builder.Services.AddTransient<Controls.Billing.SalesCheckoutQuotationView>();
        builder.Services.AddTransient<Controls.Billing.Gstr1WizardView>();
        builder.Services.AddTransient<Controls.Billing.UploadDailySummaryView>();
        builder.Services.AddTransient<Controls.Billing.CancelSalesView>();
        builder.Services.AddTransient<Controls.Billing.CancelPurchaseView>();
        builder.Services.AddTransient<Controls.Billing.HoldBillCheckoutView>();
        builder.Services.AddTransient<Controls.Billing.CustomerPaymentView>();
        builder.Services.AddTransient<Controls.Billing.SupplierSettlementView>();
        builder.Services.AddTransient<Controls.Billing.TransactionMasterView>();
        builder.Services.AddSingleton<IFolderPickerService, FolderPickerService>();
        builder.Services.AddTransient<Controls.Contacts.CustomersView>();
        builder.Services.AddTransient<Controls.Contacts.SuppliersView>();
        builder.Services.AddTransient<Controls.Inventory.ProductsView>();
        builder.Services.AddTransient<Controls.Inventory.StockView>();
        builder.Services.AddTransient<Controls.Inventory.StockTypeView>();
        builder.Services.AddTransient<Controls.Inventory.MiscTransactionTypeView>();
        builder.Services.AddTransient<Controls.Inventory.ServiceMasterView>();
        builder.Services.AddTransient<Controls.Reports.DailySummaryReportView>();
        builder.Services.AddTransient<Controls.Reports.ReportSliceView>();
        builder.Services.AddTransient<Controls.Reports.PrintPosReceiptsReportView>();
        builder.Services.AddTransient<Controls.Reports.AccountsSummaryReportView>();
        builder.Services.AddTransient<Controls.Reports.TaxReportView>();
        builder.Services.AddTransient<Controls.Reports.StatisticsReportView>();
        builder.Services.AddTransient<Controls.Reports.CustomerReportView>();
        builder.Services.AddTransient<Controls.Reports.InventoryReportView>();
        builder.Services.AddTransient<Controls.Reports.TransactionReportView>();
        // MainPage, BillingPage and ReportsPage are singletons, so navigating back to them returns
        // the same instance with its controls intact, while the other pages are built fresh on
        // each resolve.
        builder.Services.AddSingleton<Views.MainPage>();
        builder.Services.AddSingleton<Views.BillingPage>();
        builder.Services.AddTransient<Views.DashboardPage>();
        builder.Services.AddTransient<Views.ContactsPage>();
        builder.Services.AddTransient<Views.InventoryPage>();
        builder.Services.AddSingleton<Views.ReportsPage>();
        builder.Services.AddTransient<Views.SettingsPage>();
        builder.Services.AddTransient<Views.SetupWizardPage>();
        builder.Services.AddTransient<Views.ProfilePage>();
        builder.Services.AddTransient<Views.LoginPage>();
        builder.Services.AddTransient<Views.BuyRenewPage>();
        builder.Services.AddTransient<Views.HelpTopicsPage>();
        builder.Services.AddTransient<Views.AboutPage>();
        builder.Services.AddTransient<Views.PluginsPage>();
        // Registrations are fixed once Build returns; a new service, state or page has to be added
        // above this line to be resolvable.
        return builder.Build();
    }
}
