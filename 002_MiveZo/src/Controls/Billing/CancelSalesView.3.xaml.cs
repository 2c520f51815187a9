/*
 * Lets the user search for a sales invoice to cancel, working against the CancelSales_Cancel_State
 * object taken in the constructor. Keystrokes in the filter entry are debounced: each change
 * cancels the pending search and schedules a new one. After 400 ms that search runs
 * LoadInvoiceFromSearch on the main thread with the trimmed text. The back handler plays a sound
 * and then navigates to the ManageHome route, logging any failure instead of rethrowing it.
 */
using Microsoft.Maui.Controls;                    // ContentView, Color
using Microsoft.Maui.Controls.Xaml;              // InitializeComponent extension
using System.ComponentModel;                     // INotifyPropertyChanged
using System.Runtime.CompilerServices;           // CallerMemberName
using MiveZo.DS.Entities;                 // SalesBillSummary

using MiveZo.BLL.Controllers.Billing.Sales;
using MiveZo.BLL.Controllers.Masters;
using MiveZo.BLL.Controllers.Sales;
using MiveZo.BLL.Controllers.Product;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using MiveZo.DS.Entities.Masters;
using MiveZo.DS.Entities.Sales;
using MiveZo.DS.Entities.Shared;
using MiveZo.DS.Entities.Products;
using MiveZo.Common;
using MiveZo.DS.Entities.Shared.Utilities;

namespace MiveZo.Controls.Billing;

public partial class CancelSalesView : ContentView
{
    private readonly CancelSales_Cancel_State cancelSalesState;
    private string _selectedListLine;

    public CancelSalesView()
    {
        InitializeComponent();

        Debug.Error(errorMessage: $"CancelSales Update Cancel Context {CancelSales_Cancel_State.Context}");

        // Takes the state object exposed as Instance rather than creating one for this view.
        cancelSalesState = CancelSales_Cancel_State.Instance;
    }

    private async void OnNavigationBack(object? sender, EventArgs e)

    {
        try
        {
            await SfxHelper.PlayBackAsync();
            // Navigation starts only after the sound finishes, and an exception from either step
            // lands in the catch below, so nothing escapes this async void handler.
            await Shell.Current.GoToAsync("///ManageHome");
        }
        catch(Exception exception)
        {
            Debug.Error($"{exception.Message}", "OnNavigationRefresh Exception HomePage SfxHelper","SF_HomePage_NHS");
        }
    }

    private void OnLocalProductFilterChanged(object? sender, TextChangedEventArgs e)
    {
        LocalProductFilterChanged(currentText: e.NewTextValue);
    }

    private CancellationTokenSource? _searchCts;

    private void LocalProductFilterChanged(string currentText)
    {
        // Null input stays null and is passed on as is.
        var text = currentText?.Trim();

        // Optional debug logging
        Debug.Error(
            $"EXT: LocalProductFilterChanged | Text='{text}' | Query='{cancelSalesState.Query}' | InvoiceNo='{cancelSalesState.InvoiceNoEntry}'",
            "CancelSalesView");

        // Cancel any previous pending search
        _searchCts?.Cancel();
        // Each keystroke gets a new source, so typing "ab" and then "abc" within 400 ms cancels
        // the first delay and only "abc" is searched.
        _searchCts = new CancellationTokenSource();

        var token = _searchCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                // Wait a bit—if during this time new TextChanged fires, token will be cancelled
                await Task.Delay(millisecondsDelay: 400, cancellationToken: token).ConfigureAwait(continueOnCapturedContext: false);

                // Only run when still valid (not cancelled by new keystroke)
                await MainThread.InvokeOnMainThreadAsync(action: () =>
                {
                    // Checked again because a newer keystroke can cancel the token after the delay
                    // ends but before this callback runs.
                    if (token.IsCancellationRequested)
                        return;

                    cancelSalesState.LoadInvoiceFromSearch(text);
                });
            }
            catch (TaskCanceledException)
            {
                // Just debounce—ignore
            }
        });
    }
}
