/*
 * Hosts a supplier settlement panel bound to a shared state and debounces supplier search, so only
 * text left unchanged for 350 ms reaches state.Search on the main thread.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using MiveZo.Controllers;
using MiveZo.DS.Entities;

namespace MiveZo.Controls.Billing;

public partial class SupplierSettlementView : ContentView
{
    readonly SupplierSettlementState state;
    CancellationTokenSource? searchDebounceCts;

    public SupplierSettlementView(SupplierSettlementState state)
    {
        this.state = state;
        InitializeComponent();
        BindingContext = state;
    }

    void EntSupplierSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        var text = e.NewTextValue ?? "";

        // Cancelling the previous source ends its pending delay, so typing "ab" quickly searches
        // once, for "ab".
        searchDebounceCts?.Cancel();
        searchDebounceCts?.Dispose();
        searchDebounceCts = new CancellationTokenSource();
        // The closure keeps this local reference, so each delay checks its own source rather than
        // a newer one.
        var cts = searchDebounceCts;

        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(350, cts.Token).ConfigureAwait(false);
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // This is checked again because a newer keystroke can cancel after the delay
                    // has finished but before this callback runs.
                    if (!cts.IsCancellationRequested) state.Search(text);
                });
            }
            catch (TaskCanceledException) { }
        });
    }
}
