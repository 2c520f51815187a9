/*
 * Debounces typing in the customer search entry: each text change cancels any pending search and
 * schedules a new one 350 ms later, which runs on the main thread against the
 * CustomerPaymentStateBase bound as context, so a burst of keystrokes ends in one search for the
 * latest text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using MiveZo.Controllers;
using MiveZo.DS.Entities;


namespace MiveZo.Controls.Billing
{
    public partial class CustomerPaymentView : ContentView
    {
        /// <summary>
        /// Source for the pending delay, replaced on every handled change.
        /// </summary>
        private CancellationTokenSource? searchDebounceCts;

        public CustomerPaymentView()
        {
            InitializeComponent();
        }

        private void EntCustomerSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Without that context the change is ignored and any pending search is left running.
            if (BindingContext is not CustomerPaymentStateBase state)
                return;

            string text = e.NewTextValue ?? "";

            searchDebounceCts?.Cancel();
            searchDebounceCts?.Dispose();
            searchDebounceCts = new CancellationTokenSource();
            // Local copy, so the task checks its own source rather than a later replacement.
            CancellationTokenSource cts = searchDebounceCts;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(350, cts.Token).ConfigureAwait(false);
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        // Cancellation can arrive after the delay ends but before this callback
                        // runs, so it is checked again here.
                        if (!cts.IsCancellationRequested)
                            state.Search(text);
                    });
                }
                catch (TaskCanceledException)
                {
                    // Debounce cancelled — ignore
                }
            });
        }
    }
}
