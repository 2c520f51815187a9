/*
 * Debounces typing in the purchase number entry and loads the matching purchase into the bound
 * state object: each text change cancels the pending lookup, waits 400 ms on a background task,
 * then runs the search on the main thread unless a newer change cancelled it.
 */
using System.Runtime.CompilerServices;
using MiveZo.Controllers;
using MiveZo.DS.Entities;

namespace MiveZo.Controls.Billing;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CancelPurchaseView : ContentView
{
    private readonly CancelPurchaseState cancelPurchaseState;
    /// <summary>
    /// Token for the most recent pending lookup, replaced on each non-blank change.
    /// </summary>
    private CancellationTokenSource? loadDebounceCts;

    public CancelPurchaseView(CancelPurchaseState cancelPurchaseState)
    {
        this.cancelPurchaseState = cancelPurchaseState;
        InitializeComponent();
        BindingContext = cancelPurchaseState;
    }

    private void EntPurchaseNo_TextChanged(object? sender, TextChangedEventArgs e)
    {
        var text = e.NewTextValue ?? "";
        loadDebounceCts?.Cancel();
        // Empty or whitespace text starts no lookup once any pending one is cancelled.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        loadDebounceCts?.Dispose();
        loadDebounceCts = new CancellationTokenSource();
        // Captured locally so the lambda checks its own token, not a later replacement.
        var cts = loadDebounceCts;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(400, cts.Token).ConfigureAwait(false);
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // A cancel can arrive after the delay ends, so the token is checked again
                    // before searching.
                    if (!cts.IsCancellationRequested)
                    {
                        cancelPurchaseState.LoadPurchaseFromSearch(text);
                    }
                });
            }
            catch (TaskCanceledException)
            {
                // Ignore superseded lookup
            }
        });
    }
}
