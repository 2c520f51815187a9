/*
 * Moves keyboard focus to the barcode entry whenever the bound checkout state raises
 * RequestBarcodeFocus, following the state as the binding context changes.
 */
using MiveZo.Controllers;
using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Billing;

public partial class SalesCheckoutQuotationView : ContentView
{
    private BillingCheckoutStateBase? checkoutState;

    public SalesCheckoutQuotationView()
    {
        InitializeComponent();
        BindingContextChanged += OnBindingContextChanged;
    }

    private void OnBindingContextChanged(object? sender, EventArgs e)
    {
        // Unhook from the previous state first, so a replaced context cannot move focus here.
        if (checkoutState != null)
            checkoutState.RequestBarcodeFocus -= FocusBarcodeEntry;

        // A context that is not a BillingCheckoutStateBase leaves the field null, so no state is
        // hooked until a matching one is bound.
        checkoutState = BindingContext as BillingCheckoutStateBase;

        if (checkoutState != null)
            checkoutState.RequestBarcodeFocus += FocusBarcodeEntry;
    }

    private void FocusBarcodeEntry()
    {
        BarcodeEntry.Focus();
    }
}
