/*
 * Holds the billing page's chosen mode and exposes one true/false flag per mode for the page to
 * bind to. The mode list is filled once from BillingModes.All, and every flag is computed from
 * SelectedMode, so a mode change has to announce each flag again.
 */
using System.Collections.ObjectModel;
using MiveZo.Constants;

namespace MiveZo.Controllers;

public sealed class BillingPageState : NotifyBase
{
    private string selectedMode = "POS Sales Checkout";

    public BillingPageState()
    {
        Modes = new ObservableCollection<string>(BillingModes.All);
    }

    public ObservableCollection<string> Modes { get; }

    public string SelectedMode
    {
        get => selectedMode;
        set
        {
            // When Set reports no change, the flags are not raised again.
            if (!Set(ref selectedMode, value))
            {
                return;
            }

            // The flags have no backing fields, so they must be announced here or bound views
            // would keep showing the old mode.
            OnPropertyChanged(nameof(ShowCheckoutSummary));
            OnPropertyChanged(nameof(IsPosSalesCheckout));
            OnPropertyChanged(nameof(IsPosPurchaseCheckout));
            OnPropertyChanged(nameof(IsMiscIncomeExpense));
            OnPropertyChanged(nameof(IsIssueQuotation));
            OnPropertyChanged(nameof(IsSalesCheckoutQuotation));
            OnPropertyChanged(nameof(IsCancelSales));
        }
    }

    /// <summary>
    /// Only the two sales checkout modes show the checkout summary; every other mode hides it.
    /// </summary>
    public bool ShowCheckoutSummary =>
        SelectedMode is "POS Sales Checkout" or "Sales Checkout (Quotation)";

    public bool IsPosSalesCheckout => SelectedMode == "POS Sales Checkout";
    public bool IsPosPurchaseCheckout => SelectedMode == "POS Purchase Checkout";
    public bool IsMiscIncomeExpense => SelectedMode == "Misc Income / Expense";
    public bool IsIssueQuotation => SelectedMode == "Issue Quotation";
    public bool IsSalesCheckoutQuotation => SelectedMode == "Sales Checkout (Quotation)";
    public bool IsCancelSales => SelectedMode == "Cancel Sales";
}
