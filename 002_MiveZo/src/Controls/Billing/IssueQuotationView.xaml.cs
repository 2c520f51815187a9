/*
 * Moves keyboard focus to the barcode entry whenever the bound checkout state raises a focus
 * request, and moves that subscription along as the binding context changes.
 */
using MiveZo.Controllers;
using MiveZo.Controls.Common;
using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Billing;

public partial class IssueQuotationView : ContentView
{
    private BillingCheckoutStateBase? checkoutState;

    public IssueQuotationView()
    {
        InitializeComponent();
        BindingContextChanged += OnBindingContextChanged;
    }

    public Entry BarcodeEntryControl => BarcodeEntry;

    private void OnBindingContextChanged(object? sender, EventArgs e)
    {
        // Detaching from the previous state stops it from still focusing this view after
        // rebinding.
        if (checkoutState != null)
            checkoutState.RequestBarcodeFocus -= FocusBarcodeEntry;

        // Any other context type yields null, leaving nothing subscribed.
        checkoutState = BindingContext as BillingCheckoutStateBase;

        if (checkoutState != null)
            checkoutState.RequestBarcodeFocus += FocusBarcodeEntry;
    }

    private void FocusBarcodeEntry()
    {
        BarcodeEntry.Focus();
    }
}
