/*
 * Builds the dashboard's read-only snapshot by querying the report, stock, settings, supplier,
 * customer and purchase layers. The settings come first because their date format produces the
 * "today" text that the sales, purchase, activity, service and misc lookups take. Most lookups
 * stop the build by returning null with a message, and any exception is turned into a message the
 * same way. The seven-day sales, top items and receivables are then scaled by the two normalizers
 * into 0..1 RelativeValue figures. The data flows one way, and the class holds no state beyond its
 * six injected collaborators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Purchases;
using MiveZo.BLL.Reports;
using MiveZo.BLL.Settings;
using MiveZo.BLL.Stock;
using MiveZo.BLL.Suppliers;
using MiveZo.DS;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Dashboard
{
    /// <summary>
    /// Holds only the collaborators passed to the constructor, so each snapshot is built fresh from
    /// the database on every call.
    /// </summary>
    public sealed class DashboardBLL
    {
        private readonly ReportsBLL reportsBll;
        private readonly StockBLL stockBll;
        private readonly SettingsBLL settingsBll;
        private readonly SuppliersBLL suppliersBll;
        private readonly CustomersBLL customersBll;
        private readonly PurchaseBLL purchaseBll;

        public DashboardBLL(
            ReportsBLL reportsBll,
            StockBLL stockBll,
            SettingsBLL settingsBll,
            SuppliersBLL suppliersBll,
            CustomersBLL customersBll,
            PurchaseBLL purchaseBll)
        {
            this.reportsBll = reportsBll;
            this.stockBll = stockBll;
            this.settingsBll = settingsBll;
            this.suppliersBll = suppliersBll;
            this.customersBll = customersBll;
            this.purchaseBll = purchaseBll;
        }

        /// <summary>
        /// Returns a filled snapshot, or null with errorMessage set. Lookups run in a fixed order,
        /// and the first one that fails stops the build, so later values are never fetched after an
        /// earlier failure. errorMessage is reset to null first so that a successful call always
        /// leaves it null.
        /// </summary>
        public DashboardSnapshot GetSnapshot(string posIniPath, out string errorMessage)
        {
            errorMessage = null;

            try
            {
                AppSettings settings = settingsBll.Load(posIniPath);
                // The same date text is the key for all of today's queries below, so it must match
                // how dates were stored under the configured format.
                string today = reportsBll.FormatToday(settings.DateFormat);

                DailySalesSummary todaySales = reportsBll.GetDailySalesSummary(today, out string todaySalesError);
                // A null summary means failure. The fallback text covers the case where the report
                // layer returns null without giving a reason.
                if (todaySales == null)
                {
                    errorMessage = todaySalesError ?? "Failed to load today's sales.";
                    return null;
                }

                // These calls signal failure through a non-blank error string rather than a null
                // result, so the check is on the message.
                int lowStockCount = stockBll.GetLowStockCount(out string lowStockError);
                if (!string.IsNullOrWhiteSpace(lowStockError))
                {
                    errorMessage = lowStockError;
                    return null;
                }

                int totalBillCount = reportsBll.GetTotalSalesBillCount(out string totalBillError);
                if (!string.IsNullOrWhiteSpace(totalBillError))
                {
                    errorMessage = totalBillError;
                    return null;
                }

                var stockValuation = stockBll.GetStockValuation(out string valuationError);
                double totalStockValue = stockValuation.TotalValue;
                int trackedStockCount = stockValuation.TrackedCount;
                if (!string.IsNullOrWhiteSpace(valuationError))
                {
                    errorMessage = valuationError;
                    return null;
                }

                int supplierCount = suppliersBll.GetSupplierCount(out string suppliersError);
                int customerCount = customersBll.GetCustomerCount(out string customersError);
                var purchaseSummary = purchaseBll.GetTodayPurchaseSummary(today, out string purchaseSummaryError);
                double todayPurchaseTotal = purchaseSummary.TotalAmount;
                int todayPurchaseCount = purchaseSummary.Count;

                // A null summary is treated as failure here. Its canceled-sales count and current
                // shop balance feed the snapshot directly.
                var windowsDailySummary = reportsBll.GetWindowsDailySummary(today, true, out string windowsDailyError);
                if (windowsDailySummary == null)
                {
                    errorMessage = windowsDailyError ?? "Failed to load today's activity summary.";
                    return null;
                }

                (int serviceTransactionCount, double serviceTransactionTotal) = reportsBll.GetServiceTransactionDailyTotals(today, out string serviceError);
                if (!string.IsNullOrWhiteSpace(serviceError))
                {
                    errorMessage = serviceError;
                    return null;
                }

                int todayMiscTransactionCount = reportsBll.GetMiscTransactionDailyCount(today, out string miscError);
                if (!string.IsNullOrWhiteSpace(miscError))
                {
                    errorMessage = miscError;
                    return null;
                }

                // Counts i from 6 down to 0, so the list runs oldest first and ends on today:
                // seven entries. A day whose summary cannot be loaded gets a blank summary
                // carrying only its date, so the chart keeps seven bars instead of failing.
                var sevenDays = new List<(DateTime Date, DailySalesSummary Summary)>();
                for (int i = 6; i >= 0; i--)
                {
                    DateTime day = DateTime.Today.AddDays(-i);
                    string dateText = reportsBll.FormatSalesDate(day, settings.DateFormat);
                    DailySalesSummary summary = reportsBll.GetDailySalesSummary(dateText, out string summaryError) ?? new DailySalesSummary
                    {
                        SalesDate = dateText
                    };
                    sevenDays.Add((day, summary));
                }

                // The largest day becomes 1.0 and the others are scaled against it. For example,
                // totals of 400 and 100 give 1.0 and 0.25. If no day has a positive total, every
                // bar gets 0, which avoids dividing by zero.
                double maxDailySales = sevenDays.Max(item => item.Summary.GrandTotal);
                var sevenDaySales = sevenDays
                    .Select(item => new DashboardSalesDay
                    {
                        DayLabel = item.Date.ToString("ddd"),
                        SalesTotal = item.Summary.GrandTotal,
                        BillCount = item.Summary.BillCount,
                        RelativeValue = maxDailySales <= 0 ? 0 : item.Summary.GrandTotal / maxDailySales
                    })
                    .ToList();

                // Asks for at most five items, first for today alone and then for the seven-day
                // window from today minus six to today, which matches the chart above.
                var topItemsToday = NormalizeTopItems(reportsBll.ListDashboardTopItems(DateTime.Today, DateTime.Today, settings.DateFormat, 5, out string topTodayError));
                var topItemsPeriod = NormalizeTopItems(reportsBll.ListDashboardTopItems(DateTime.Today.AddDays(-6), DateTime.Today, settings.DateFormat, 5, out string topPeriodError));
                // Also fills the total outstanding balance and the number of customers who owe,
                // which go into the snapshot next to the top-five list.
                var receivables = NormalizeReceivables(reportsBll.ListDashboardReceivables(5, out double totalReceivables, out int receivableCustomerCount, out string receivablesError));

                return new DashboardSnapshot
                {
                    TodaySales = todaySales,
                    LowStockCount = lowStockCount,
                    TotalBillCount = totalBillCount,
                    TotalStockValue = totalStockValue,
                    TrackedStockCount = trackedStockCount,
                    SupplierCount = supplierCount,
                    CustomerCount = customerCount,
                    TodayPurchaseTotal = todayPurchaseTotal,
                    TodayPurchaseCount = todayPurchaseCount,
                    TodayServiceTransactionCount = serviceTransactionCount,
                    TodayServiceTransactionTotal = serviceTransactionTotal,
                    TodayMiscTransactionCount = todayMiscTransactionCount,
                    TodayCanceledSalesCount = windowsDailySummary.CanceledSalesCount,
                    ShopBalance = windowsDailySummary.CurrentShopBalance,
                    SevenDaySales = sevenDaySales,
                    TopItemsToday = topItemsToday,
                    TopItemsPeriod = topItemsPeriod,
                    CustomerReceivables = receivables,
                    TotalReceivables = totalReceivables,
                    ReceivableCustomerCount = receivableCustomerCount
                };
            }
            catch (Exception ex)
            {
                // Any exception from any lookup ends up here, giving the same null-plus-message
                // result as the explicit checks.
                errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Copies each item and sets RelativeValue to its share of the largest SalesTotal. Totals
        /// of 200 and 50 give 1.0 and 0.25. An empty list gives an empty result, and a maximum of
        /// zero or below sets every value to 0.
        /// </summary>
        private static IReadOnlyList<DashboardTopItem> NormalizeTopItems(IReadOnlyList<DashboardTopItem> items)
        {
            double maximum = items.Count == 0 ? 0 : items.Max(item => item.SalesTotal);
            return items
                .Select(item => new DashboardTopItem
                {
                    ItemId = item.ItemId,
                    ItemName = item.ItemName,
                    Quantity = item.Quantity,
                    SalesTotal = item.SalesTotal,
                    RelativeValue = maximum <= 0 ? 0 : item.SalesTotal / maximum
                })
                .ToList();
        }

        /// <summary>
        /// Does the same scaling against the largest Balance, so the customer who owes most gets
        /// 1.0. Balances of zero or below as the maximum give 0 for all.
        /// </summary>
        private static IReadOnlyList<DashboardReceivable> NormalizeReceivables(IReadOnlyList<DashboardReceivable> items)
        {
            double maximum = items.Count == 0 ? 0 : items.Max(item => item.Balance);
            return items
                .Select(item => new DashboardReceivable
                {
                    CustomerId = item.CustomerId,
                    CustomerName = item.CustomerName,
                    Balance = item.Balance,
                    RelativeValue = maximum <= 0 ? 0 : item.Balance / maximum
                })
                .ToList();
        }
    }
}
