/*
 * Switches a checkout view between a narrow single-column layout and a wide layout with a fixed
 * 400-unit summary column, chosen by the window width (or, failing that, the view's own width). It
 * re-evaluates on load, handler change, its own resize and the hosting window's resize, tracking
 * the current window so only one resize handler stays attached. Separately, it listens to the
 * bound checkout state's barcode-focus request and moves focus to the barcode entry.
 */
using System;
using MiveZo.Controllers;
using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Billing
{
    public partial class PosSalesCheckoutView : ContentView
    {
        /// <summary>
        /// Widths strictly below this count as mobile: 599 gives one column, 600 gives two.
        /// </summary>
        private const double MobileBreakpoint = 600;
        /// <summary>
        /// Kept so the focus handler can be detached from the previous state when the binding
        /// context changes.
        /// </summary>
        private BillingCheckoutStateBase checkoutState;
        private Window _window;

        public PosSalesCheckoutView()
        {
            InitializeComponent();

            BindingContextChanged += OnBindingContextChanged;
            Loaded += (_, _) =>
            {
                AttachWindow(Window);
                ApplyMobileChrome();
            };
            SizeChanged += (_, _) => ApplyMobileChrome();
            HandlerChanged += (_, _) =>
            {
                AttachWindow(Window);
                ApplyMobileChrome();
            };
        }

        public Entry BarcodeEntryControl => BarcodeEntry;

        private void AttachWindow(Window window)
        {
            // Called repeatedly from several events, so this early exit prevents stacking
            // duplicate window subscriptions.
            if (ReferenceEquals(_window, window))
                return;

            if (_window is not null)
            {
                _window.SizeChanged -= OnWindowSizeChanged;
            }

            _window = window;

            if (_window is not null)
            {
                _window.SizeChanged += OnWindowSizeChanged;
            }
        }

        private void OnWindowSizeChanged(object sender, EventArgs e)
        {
            ApplyMobileChrome();
        }

        private void OnBindingContextChanged(object sender, EventArgs e)
        {
            // Detaching first stops an old state from still moving focus in this view.
            if (checkoutState is not null)
            {
                checkoutState.RequestBarcodeFocus -= FocusBarcodeEntry;
            }

            checkoutState = BindingContext as BillingCheckoutStateBase;

            if (checkoutState is not null)
            {
                checkoutState.RequestBarcodeFocus += FocusBarcodeEntry;
            }
        }

        private void FocusBarcodeEntry()
        {
            BarcodeEntry.Focus();
        }

        private void ApplyMobileChrome()
        {
            AttachWindow(Window);

            if (MobileBottomBar is null || MobileBillSummary is null || SummaryHost is null || LayoutRoot is null)
                return;

            // Uses the view's own width when there is no window or its width is not yet positive;
            // an unmeasured view (width ≤ 0) is left unchanged.
            var width = Window?.Width > 0 ? Window.Width : Width;
            if (width <= 0)
                return;

            var isMobile = width < MobileBreakpoint;

            MobileBillSummary.IsVisible = isMobile;
            // Bottom bar stays hidden in both layouts.
            MobileBottomBar.IsVisible = false;
            SummaryHost.IsVisible = !isMobile;

            LayoutRoot.ColumnDefinitions = isMobile
                ? new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star))
                : new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(400)));
        }
    }
}
