/*
 * Drives the transaction master panel's two search boxes. Customer search and transaction find
 * each have their own debouncer, and each debounced search runs on the main thread against the
 * bound TransactionMasterState. The view also watches the state's FindListRevision; when it
 * changes, the view cancels any pending find search and clears the find box.
 */
using System.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using MiveZo.Controllers;
using MiveZo.Services;

namespace MiveZo.Controls.Billing;

public partial class TransactionMasterView : ContentView
{
    /// <summary>
    /// Separate debouncers keep the pending searches of the two boxes apart.
    /// </summary>
    private readonly SearchDebouncer customerSearchDebouncer = new();
    private readonly SearchDebouncer findSearchDebouncer = new();
    private TransactionMasterState? state;

    /// <summary>
    /// The page sets the BindingContext to the TransactionMasterState.
    /// </summary>
    public TransactionMasterView()
    {
        InitializeComponent();
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        // The view detaches from the previous state before switching, so an old state's
        // FindListRevision changes no longer clear this view's find box.
        if (state is not null)
            state.PropertyChanged -= OnStatePropertyChanged;
        state = BindingContext as TransactionMasterState;
        if (state is not null)
            state.PropertyChanged += OnStatePropertyChanged;
    }

    /// <summary>
    /// A new find-list revision means the state reset its find list, so the typed term goes too.
    /// </summary>
    private void OnStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TransactionMasterState.FindListRevision))
            return;

        findSearchDebouncer.Cancel();
        EntFindTransaction.Text = "";
    }

    private void EntCustomerSearch_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // The state is captured now, so the debounced search still targets this state even if the
        // context changes before the search runs.
        if (BindingContext is not TransactionMasterState current)
            return;

        // A null new text is searched as an empty term.
        string text = e.NewTextValue ?? "";
        _ = customerSearchDebouncer.RunAsync(() =>
            MainThread.InvokeOnMainThreadAsync(() => current.SearchCustomers(text)));
    }

    private void EntFindTransaction_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (BindingContext is not TransactionMasterState current)
            return;

        string text = e.NewTextValue ?? "";
        _ = findSearchDebouncer.RunAsync(() =>
            MainThread.InvokeOnMainThreadAsync(() => current.SearchTransactions(text)));
    }
}
