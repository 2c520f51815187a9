/*
 * Hosts a purchase checkout screen whose data comes from a PurchaseCheckoutState set as
 * BindingContext. Its row templates for line items and supplier results are built in code, and
 * their buttons and taps call commands on the view's own BindingContext. Size, handler and window
 * changes all run ApplyMobileChrome, which switches between a table layout with a side summary and
 * a card layout with a compact summary at a 600-wide breakpoint. Theme changes and a few state
 * properties recolor the buttons from application resources and reset their visual states, always
 * on the main thread.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MiveZo.Controllers;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controls.Billing;

public partial class PurchaseCheckoutView : ContentView
{
    /// <summary>
    /// Widths strictly below 600 count as mobile; exactly 600 gets the desktop layout.
    /// </summary>
    private const double MobileBreakpoint = 600;
    /// <summary>
    /// Kept so the PropertyChanged handler can be detached from the old state when the
    /// BindingContext changes.
    /// </summary>
    private PurchaseCheckoutState? boundState;
    /// <summary>
    /// The window whose SizeChanged is currently subscribed; AttachWindow keeps at most one such
    /// subscription.
    /// </summary>
    private Window? _window;

    public DataTemplate LineItemTemplate { get; }

    public DataTemplate SupplierItemTemplate { get; }

    public PurchaseCheckoutView()
    {
        // The templates must exist before InitializeComponent, because the XAML binds to
        // LineItemTemplate and SupplierItemTemplate and these properties have no setter or change
        // notification to pick up a later value.
        LineItemTemplate = CreateLineItemTemplate();
        SupplierItemTemplate = CreateSupplierItemTemplate();
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += (_, _) => ApplyMobileChrome();
        // Window is usually null until a handler exists, so a handler change is the first chance
        // to hook window resizes.
        HandlerChanged += (_, _) => { AttachWindow(Window); ApplyMobileChrome(); };
        BindingContextChanged += OnBindingContextChanged;
    }
    /// <summary>
    /// Exposes the XAML-named ProductSearchEntry to code outside this view.
    /// </summary>
    public Entry ProductSearchEntryControl => ProductSearchEntry;

    private DataTemplate CreateLineItemTemplate()
    {
        return new DataTemplate(() =>
        {
            // Equal star columns keep name, quantity, unit price, total and tax aligned across
            // rows, since every row gets the same definitions; the last column holds Remove.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };

            var itemNameEntry = new Entry();
            itemNameEntry.SetBinding(Entry.TextProperty, new Binding(nameof(PurchaseLineItem.ItemName), BindingMode.TwoWay));
            Grid.SetColumn(itemNameEntry, 0);
            grid.Children.Add(itemNameEntry);

            var qtyEntry = new Entry { Keyboard = Keyboard.Numeric };
            qtyEntry.SetBinding(Entry.TextProperty, new Binding(nameof(PurchaseLineItem.Qty), BindingMode.TwoWay));
            Grid.SetColumn(qtyEntry, 1);
            grid.Children.Add(qtyEntry);

            var unitPriceEntry = new Entry { Keyboard = Keyboard.Numeric };
            unitPriceEntry.SetBinding(Entry.TextProperty, new Binding(nameof(PurchaseLineItem.UnitPrice), BindingMode.TwoWay));
            Grid.SetColumn(unitPriceEntry, 2);
            grid.Children.Add(unitPriceEntry);

            var totalPriceLabel = new Label();
            totalPriceLabel.SetBinding(Label.TextProperty, new Binding(nameof(PurchaseLineItem.TotalPrice)));
            Grid.SetColumn(totalPriceLabel, 3);
            grid.Children.Add(totalPriceLabel);

            var taxAmountLabel = new Label();
            taxAmountLabel.SetBinding(Label.TextProperty, new Binding(nameof(PurchaseLineItem.TaxAmount)));
            Grid.SetColumn(taxAmountLabel, 4);
            grid.Children.Add(taxAmountLabel);

            var removeButton = new Button { Text = "Remove" };
            // Binding "." puts the row's own PurchaseLineItem into CommandParameter, which is
            // how the state's remove command knows which line to remove.
            removeButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.RemoveItemCommand", source: this));
            removeButton.SetBinding(Button.CommandParameterProperty, ".");
            Grid.SetColumn(removeButton, 5);
            grid.Children.Add(removeButton);

            return grid;
        });
    }

    private DataTemplate CreateSupplierItemTemplate()
    {
        return new DataTemplate(() =>
        {
            var nameLabel = new Label();
            // The supplier row shows name and balance side by side, and a tap anywhere on it sends
            // the row's SupplierListItem to SelectFindSupplierCommand.
            nameLabel.SetBinding(Label.TextProperty, nameof(SupplierListItem.Name));

            var balanceLabel = new Label();
            balanceLabel.SetBinding(Label.TextProperty, nameof(SupplierListItem.Balance));

            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.SelectFindSupplierCommand", source: this));
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");

            var layout = new HorizontalStackLayout
            {
                Children = { nameLabel, balanceLabel }
            };
            layout.GestureRecognizers.Add(tap);
            return layout;
        });
    }

    private void OnBindingContextChanged(object? sender, EventArgs e)
    {
        // Unsubscribe from previous state if any
        if (boundState is not null)
            boundState.PropertyChanged -= OnStatePropertyChanged;

        // A context that is not a PurchaseCheckoutState leaves boundState null, so nothing is
        // subscribed and button visuals are refreshed from resources only.
        boundState = BindingContext as PurchaseCheckoutState;

        if (boundState is not null)
            boundState.PropertyChanged += OnStatePropertyChanged;

        RefreshButtonVisuals();
    }

    private void OnLoaded(object? sender, EventArgs e)
    {
        // Removing before adding keeps a single subscription when Loaded fires more than once.
        // Because the event is reached through the type, the subscription holds this view until
        // OnUnloaded removes it.
        AppThemePreferences.ThemeChanged -= OnThemeChanged;
        AppThemePreferences.ThemeChanged += OnThemeChanged;
        AttachWindow(Window);
        ApplyMobileChrome();
        RefreshButtonVisuals();
    }

    private void OnUnloaded(object? sender, EventArgs e)
    {
        AppThemePreferences.ThemeChanged -= OnThemeChanged;
        if (_window is not null)
        {
            _window.SizeChanged -= OnWindowSizeChanged;
            _window = null;
        }
    }

    private void AttachWindow(Window? window)
    {
        // ApplyMobileChrome calls this on every resize, so the same window must not be subscribed
        // again.
        if (ReferenceEquals(_window, window))
            return;

        if (_window is not null)
            _window.SizeChanged -= OnWindowSizeChanged;

        _window = window;
        if (_window is not null)
            _window.SizeChanged += OnWindowSizeChanged;
    }

    private void OnWindowSizeChanged(object? sender, EventArgs e)
    {
        ApplyMobileChrome();
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // Queuing onto the main thread keeps the color and visual-state changes on the UI thread
        // whatever thread raised the event.
        MainThread.BeginInvokeOnMainThread(RefreshButtonVisuals);
    }

    private void OnStatePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these properties change which actions are shown or enabled; other changes, such as
        // edits to line items, skip the refresh.
        if (e.PropertyName is nameof(PurchaseCheckoutState.CanSave)
            or nameof(PurchaseCheckoutState.CanUsePostSaveActions)
            or nameof(PurchaseCheckoutState.ShowSavePurchaseAction)
            or nameof(PurchaseCheckoutState.ShowPostSavePurchaseActions)
            or nameof(PurchaseCheckoutState.IsBusy))
        {
            MainThread.BeginInvokeOnMainThread(RefreshButtonVisuals);
        }
    }

    public void OnPageShown()
    {
        // Lets the hosting page reapply layout and colors when it is shown again.
        ApplyMobileChrome();
        RefreshButtonVisuals();
    }

    private void ApplyMobileChrome()
    {
        AttachWindow(Window);

        // The named elements are checked because size and handler events can arrive before the
        // XAML elements exist.
        if (MobileBottomBar == null || MobilePurchaseSummary == null || SummaryPanel == null || LayoutRoot == null)
            return;

        // Window width is preferred, with the view's own width as a fallback. If both are zero or
        // negative (not yet laid out), the layout is left as it is.
        var width = Window?.Width ?? -1;
        if (width <= 0)
            width = Width;

        if (width <= 0)
            return;

        // For example, a width of 414 gives one star column with the card list and mobile summary.
        // A width of 1024 gives a star column plus a fixed 320 column, with the table and summary
        // panel.
        var isMobile = width < MobileBreakpoint;

        MobilePurchaseSummary.IsVisible = isMobile;
        // The bottom bar stays hidden at every width.
        MobileBottomBar.IsVisible = false;
        SummaryPanel.IsVisible = !isMobile;

        // Handle mobile-specific item list visibility
        if (PurchaseTableHeader != null)
            PurchaseTableHeader.IsVisible = !isMobile;

        if (PurchaseTableList != null)
            PurchaseTableList.IsVisible = !isMobile;

        if (PurchaseCardList != null)
            PurchaseCardList.IsVisible = isMobile;

        // A new set of column definitions is assigned on every call, not edited in place.
        LayoutRoot.ColumnDefinitions = isMobile
            ? [new ColumnDefinition(GridLength.Star)]
            : [new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(320))];
    }

    private void RefreshButtonVisuals()
    {
        RefreshColoredButton(LookupSupplierButton, "Primary");
        RefreshColoredButton(FindSupplierButton, "Primary");
        RefreshColoredButton(ScanItemButton, "DangerRed");
        RefreshColoredButton(FindItemButton, "InfoBlue");
        RefreshColoredButton(AddItemButton, "Accent");
        RefreshColoredButton(AddProductButton, "Primary");
        RefreshColoredButton(SavePurchaseButton, "SuccessGreen");
        RefreshColoredButton(ClearPurchaseButton, "DangerRed");
        RefreshColoredButton(PrintPurchaseButton, "Primary");
        RefreshColoredButton(PdfPurchaseButton, "PdfIndigo");
        RefreshColoredButton(ClearPurchasePostButton, "DangerRed");
        RefreshColoredButton(MobileSavePurchaseButton, "SuccessGreen");

        RefreshColoredButton(MobileSummarySaveButton, "SuccessGreen");
        RefreshColoredButton(MobileSummaryClearComposeButton, "DangerRed");
        RefreshColoredButton(MobileSummaryPrintButton, "Primary");
        RefreshColoredButton(MobileSummaryPdfButton, "PdfIndigo");
        RefreshColoredButton(MobileSummaryClearPostButton, "DangerRed");

        // Remeasures after the changes so the layout matches the new button states.
        InvalidateMeasure();
    }

    private static void RefreshColoredButton(Button? button, string colorKey)
    {
        if (button is null)
            return;

        // If the key is missing or holds neither a Color nor a solid brush, the button keeps its
        // current background.
        if (TryGetColor(colorKey, out var color))
            button.BackgroundColor = color;

        // Re-enters Normal or Disabled to match IsEnabled after the background has been set
        // directly.
        VisualStateManager.GoToState(button, button.IsEnabled ? "Normal" : "Disabled");
    }

    private static bool TryGetColor(string colorKey, out Color color)
    {
        // The out value must be assigned; callers read it only when this returns true.
        color = null!;
        // A null Application.Current makes the comparison null != true, so it also returns false.
        if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(colorKey, out var resource) != true)
            return false;

        if (resource is Color directColor)
        {
            color = directColor;
            return true;
        }

        // A solid brush resource gives its single color; other brush types fall through to false.
        if (resource is SolidColorBrush brush)
        {
            color = brush.Color;
            return true;
        }

        return false;
    }
}
