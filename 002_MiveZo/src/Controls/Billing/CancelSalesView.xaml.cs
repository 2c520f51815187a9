using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using MiveZo.Controllers;

namespace MiveZo.Controls.Billing
{
    public partial class CancelSalesView : ContentView
    {
        private readonly CancelSalesState cancelSalesState;
        private CancellationTokenSource? loadDebounceCts;

        public CancelSalesView(CancelSalesState cancelSalesState)
        {
            this.cancelSalesState = cancelSalesState;
            this.InitializeComponent();
            this.BindingContext = cancelSalesState;
        }

        private void EntInvoiceNo_TextChanged(object sender, TextChangedEventArgs e)
        {
            var text = e.NewTextValue ?? "";
            // cancel previous debounce
            loadDebounceCts?.Cancel();
            // Blank or whitespace-only text returns after the cancel, starting no lookup.
            if (string.IsNullOrWhiteSpace(text))
                return;

            // The old source is disposed only after Cancel, so a waiting lookup still gets its
            // cancellation.
            loadDebounceCts?.Dispose();
            loadDebounceCts = new CancellationTokenSource();
            // The local copy keeps this keystroke's own token, so replacing the field on a later
            // keystroke cannot affect the token this lookup checks.
            var token = loadDebounceCts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    // Each keystroke restarts the 400 ms wait, so only the last text is searched.
                    await Task.Delay(400, token).ConfigureAwait(false);
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        // A keystroke landing after the delay but before this runs drops the stale
                        // search.
                        if (token.IsCancellationRequested)
                            return;

                        cancelSalesState.LoadInvoiceFromSearch(text);
                    });
                }
                catch (TaskCanceledException)
                {
                }
            });
        }
    }
}
