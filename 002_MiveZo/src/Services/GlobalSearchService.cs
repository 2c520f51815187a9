/*
 * Routes a free-text search to the first screen that can show a match. It checks products, sales
 * IDs, POS transaction IDs, quotation IDs, customers and suppliers in that order. On a hit it
 * stores the query in AppState as a pending search for the target page, then navigates there.
 * Misses and an unready database are reported through AppState's sync status fields. All work runs
 * synchronously, and the returned Task is already complete.
 */
using System;
using MiveZo.Controllers;
using MiveZo.BLL.Products;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Suppliers;
using MiveZo.BLL.Billing;
using MiveZo.BLL.Transactions;
using MiveZo.DS.Entities;

namespace MiveZo.Services
{
    public sealed class GlobalSearchService : IGlobalSearchService
    {
        private readonly AppState appState;
        private readonly INavigationService navigation;
        private readonly ProductsBLL productsBll;
        private readonly CustomersBLL customersBll;
        private readonly SuppliersBLL suppliersBll;
        private readonly BillingBLL billingBll;
        private readonly QuotationBLL quotationBll;
        private readonly TransactionsBLL transactionsBll;
        private readonly IDatabaseService database;

        public GlobalSearchService(
            AppState appState,
            INavigationService navigation,
            ProductsBLL productsBll,
            CustomersBLL customersBll,
            SuppliersBLL suppliersBll,
            BillingBLL billingBll,
            QuotationBLL quotationBll,
            TransactionsBLL transactionsBll,
            IDatabaseService database)
        {
            this.appState = appState;
            this.navigation = navigation;
            this.productsBll = productsBll;
            this.customersBll = customersBll;
            this.suppliersBll = suppliersBll;
            this.billingBll = billingBll;
            this.quotationBll = quotationBll;
            this.transactionsBll = transactionsBll;
            this.database = database;
        }

        /// <summary>
        /// A null or whitespace-only query does nothing. Surrounding spaces are trimmed before
        /// every lookup.
        /// </summary>
        public System.Threading.Tasks.Task SearchAsync(string query)
        {
            query = query?.Trim();
            if (string.IsNullOrEmpty(query))
            {
                return System.Threading.Tasks.Task.CompletedTask;
            }

            // Checked before any lookup. The message goes to the sync status fields instead of
            // surfacing as an exception.
            if (!database.IsReady)
            {
                appState.SyncStatusText = "Database not ready for search.";
                appState.IsSyncHealthy = false;
                return System.Threading.Tasks.Task.CompletedTask;
            }

            // 1. Products
            string error;
            // Both product checks lead to the same inventory navigation. A query that matches a
            // product therefore never reaches the invoice, transaction or quotation checks, even
            // if it also equals one of those IDs.
            var exactProduct = productsBll.GetProduct(query, out error);
            if (exactProduct != null)
            {
                // The pending values are stored before NavigateTo is called, so they are already
                // in AppState when navigation starts.
                appState.SetPendingProductsSearch(query);
                appState.SetPendingInventoryType("Products");
                navigation.NavigateTo("Inventory", true);
                return System.Threading.Tasks.Task.CompletedTask;
            }
            var partialProducts = productsBll.SearchProducts(query, null, 1, out error);
            if (partialProducts.Count > 0)
            {
                appState.SetPendingProductsSearch(query);
                appState.SetPendingInventoryType("Products");
                navigation.NavigateTo("Inventory", true);
                return System.Threading.Tasks.Task.CompletedTask;
            }

            // 2. Invoices (SALES_ID)
            if (billingBll.SalesIdExists(query))
            {
                // The first argument is a mode label paired with the query. Each kind of ID passes
                // a different label to the same Billing route.
                appState.SetPendingBillingSearch("Cancel Sales", query);
                navigation.NavigateTo("Billing", true);
                return System.Threading.Tasks.Task.CompletedTask;
            }

            // 3. POS service transactions
            if (transactionsBll.TransactionIdExists(query))
            {
                appState.SetPendingBillingSearch("POS Service Transaction | Checkout", query);
                navigation.NavigateTo("Billing", true);
                return System.Threading.Tasks.Task.CompletedTask;
            }

            // 4. Quotations
            if (quotationBll.QuotationIdExists(query))
            {
                appState.SetPendingBillingSearch("Sales Checkout (Quotation)", query);
                navigation.NavigateTo("Billing", true);
                return System.Threading.Tasks.Task.CompletedTask;
            }

            // 5. Customers
            var exactCust = customersBll.SearchCustomers(query, 1, out error);
            if (exactCust.Count > 0)
            {
                appState.SetPendingCustomersSearch(query);
                appState.SetPendingContactType("Customers");
                navigation.NavigateTo("Contacts", true);
                return System.Threading.Tasks.Task.CompletedTask;
            }

            // 6. Suppliers
            var exactSupp = suppliersBll.SearchSuppliers(query, 1, out error);
            if (exactSupp.Count > 0)
            {
                appState.SetPendingSuppliersSearch(query);
                appState.SetPendingContactType("Suppliers");
                navigation.NavigateTo("Contacts", true);
                return System.Threading.Tasks.Task.CompletedTask;
            }

            // Reuses the sync status fields to report the miss, marking it as unhealthy.
            appState.SyncStatusText = "No match for \"" + query + "\".";
            appState.IsSyncHealthy = false;
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
