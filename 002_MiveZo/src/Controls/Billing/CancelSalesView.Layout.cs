/*
 * Builds the cancel-sales screen in code. A scrolling stack holds cards for invoice lookup, sale
 * lines, return options and pending rollbacks, and a find-invoice overlay sits above them in the
 * same root grid. Data and actions reach the screen only through bindings to the BindingContext,
 * so its property and command names must match these strings. Row templates send taps back through
 * the view's BindingContext via AddTap. Static resources are read from the application's resources
 * while the layout is built, so they must already exist.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;
using MiveZo.Controls.Common;

namespace MiveZo.Controls.Billing;

public partial class CancelSalesView : Microsoft.Maui.Controls.ContentView
{
    /// <summary>
    /// Points at this view and is registered under the name "Root" in the view's name scope.
    /// </summary>
    private CancelSalesView Root;
    /// <summary>
    /// Its text is two-way bound to InvoiceSearchText, and it is also registered by name.
    /// </summary>
    private Entry EntInvoiceNo;

    /// <summary>
    /// Tells the compiler that both named fields are non-null once this method returns.
    /// </summary>
    [MemberNotNull("Root")]
    [MemberNotNull("EntInvoiceNo")]
    private void InitializeComponent()
    {
        var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
        NameScope.SetNameScope(this, nameScope);
        nameScope.RegisterName("Root", this);
        if (StyleId is null)
            StyleId = "Root";

        Root = this;
        BackgroundColor = Colors.WhiteSmoke;

        var rootGrid = new Grid();

        var scrollView = new ScrollView { Padding = new Thickness(0) };
        var mainStack = new VerticalStackLayout { Spacing = 16 };

        mainStack.Children.Add(new Label
        {
            Text = "Cancel Sales",
            FontSize = 18,
            FontAttributes = FontAttributes.Bold
        });

        var statusView = new StatusMessageView();
        statusView.SetBinding(StatusMessageView.MessageProperty, new Binding("StatusMessage"));
        statusView.SetBinding(StatusMessageView.IsErrorProperty, new Binding("StatusIsError"));
        mainStack.Children.Add(statusView);

        // Invoice lookup card
        var invoiceCard = new Frame();
        invoiceCard.SetValue(VisualElement.StyleProperty, FindStaticResource("CardFrameStyle"));
        var invoiceStack = new VerticalStackLayout { Spacing = 12 };

        invoiceStack.Children.Add(new Label
        {
            Text = "Invoice Number",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold
        });

        var invoiceSearchGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };

        EntInvoiceNo = new Entry { Placeholder = "Enter invoice number" };
        nameScope.RegisterName("EntInvoiceNo", EntInvoiceNo);
        if (EntInvoiceNo.StyleId is null)
            EntInvoiceNo.StyleId = "EntInvoiceNo";
        EntInvoiceNo.SetBinding(Entry.TextProperty, new Binding("InvoiceSearchText", BindingMode.TwoWay));
        EntInvoiceNo.TextChanged += EntInvoiceNo_TextChanged;
        invoiceSearchGrid.Children.Add(EntInvoiceNo);

        var findButton = new Button { Text = "Find" };
        Grid.SetColumn(findButton, 1);
        findButton.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("Primary"));
        findButton.SetBinding(Button.CommandProperty, new Binding("OpenFindInvoiceCommand"));
        invoiceSearchGrid.Children.Add(findButton);

        var clearButton = new Button
        {
            Text = "Clear",
            BackgroundColor = new Color(0.8627451f, 0.14901961f, 0.14901961f, 1f)
        };
        Grid.SetColumn(clearButton, 2);
        clearButton.SetBinding(Button.CommandProperty, new Binding("ClearCommand"));
        invoiceSearchGrid.Children.Add(clearButton);
        invoiceStack.Children.Add(invoiceSearchGrid);

        var searchResultsView = new CollectionView { HeightRequest = 120 };
        searchResultsView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("SearchResults"));
        searchResultsView.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasSearchResults"));
        searchResultsView.ItemTemplate = new DataTemplate(new SearchResultTemplate { root = this }.LoadDataTemplate);
        invoiceStack.Children.Add(searchResultsView);

        var invoiceHeaderLabel = new Label
        {
            FontSize = 13,
            FontAttributes = FontAttributes.Bold
        };
        invoiceHeaderLabel.SetBinding(Label.TextProperty, new Binding("InvoiceHeaderText"));
        invoiceHeaderLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasBillSummary"));
        SetSecondaryTextColor(invoiceHeaderLabel);
        invoiceStack.Children.Add(invoiceHeaderLabel);

        var rollbackDateGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10
        };
        rollbackDateGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasBillSummary"));

        rollbackDateGrid.Children.Add(new Label
        {
            Text = "Rollback date",
            VerticalOptions = LayoutOptions.Center,
            FontSize = 12
        });

        var rollbackDatePicker = new DatePicker();
        Grid.SetColumn(rollbackDatePicker, 1);
        rollbackDatePicker.SetBinding(DatePicker.DateProperty, new Binding("RollbackDate"));
        rollbackDateGrid.Children.Add(rollbackDatePicker);
        invoiceStack.Children.Add(rollbackDateGrid);

        invoiceCard.Content = invoiceStack;
        mainStack.Children.Add(invoiceCard);

        // Sale lines card
        var billLinesCard = new Frame();
        billLinesCard.SetValue(VisualElement.StyleProperty, FindStaticResource("CardFrameStyle"));
        billLinesCard.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasBillLines"));
        var billLinesStack = new VerticalStackLayout { Spacing = 10 };

        billLinesStack.Children.Add(new Label
        {
            Text = "Sale lines (tap to select)",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold
        });

        var billLinesView = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            MaximumHeightRequest = 220
        };
        billLinesView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("BillLines"));
        billLinesView.ItemTemplate = new DataTemplate(new BillLineTemplate { root = this }.LoadDataTemplate);
        billLinesStack.Children.Add(billLinesView);

        billLinesCard.Content = billLinesStack;
        mainStack.Children.Add(billLinesCard);

        // Return options card
        var returnOptionsCard = new Frame();
        returnOptionsCard.SetValue(VisualElement.StyleProperty, FindStaticResource("CardFrameStyle"));
        returnOptionsCard.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasSelectedLine"));
        var returnOptionsStack = new VerticalStackLayout { Spacing = 10 };

        returnOptionsStack.Children.Add(new Label
        {
            Text = "Return options (Windows Sales Details)",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold
        });

        var selectedLineGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10
        };

        var unitPriceStack = new VerticalStackLayout { Spacing = 4 };
        unitPriceStack.Children.Add(new Label { Text = "Unit price", FontSize = 11 });
        var unitPriceLabel = new Label { FontAttributes = FontAttributes.Bold };
        unitPriceLabel.SetBinding(Label.TextProperty, new Binding("SelectedLinePriceText"));
        unitPriceStack.Children.Add(unitPriceLabel);
        selectedLineGrid.Children.Add(unitPriceStack);

        var taxRateStack = new VerticalStackLayout { Spacing = 4 };
        Grid.SetColumn(taxRateStack, 1);
        taxRateStack.Children.Add(new Label { Text = "Tax rate", FontSize = 11 });
        var taxRateLabel = new Label { FontAttributes = FontAttributes.Bold };
        taxRateLabel.SetBinding(Label.TextProperty, new Binding("SelectedLineTaxRateText"));
        taxRateStack.Children.Add(taxRateLabel);
        selectedLineGrid.Children.Add(taxRateStack);
        returnOptionsStack.Children.Add(selectedLineGrid);

        var quantityGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8
        };

        var qtyReturnedStack = new VerticalStackLayout { Spacing = 4 };
        qtyReturnedStack.Children.Add(new Label { Text = "Qty returned", FontSize = 11 });
        var qtyReturnedEntry = new Entry { Keyboard = Keyboard.Numeric };
        qtyReturnedEntry.SetBinding(Entry.TextProperty, new Binding("QtyReturnedText"));
        qtyReturnedStack.Children.Add(qtyReturnedEntry);
        quantityGrid.Children.Add(qtyReturnedStack);

        var qtyToStockStack = new VerticalStackLayout { Spacing = 4 };
        Grid.SetColumn(qtyToStockStack, 1);
        qtyToStockStack.Children.Add(new Label { Text = "Qty to stock", FontSize = 11 });
        var qtyToStockEntry = new Entry { Keyboard = Keyboard.Numeric };
        qtyToStockEntry.SetBinding(Entry.TextProperty, new Binding("QtyUpdatedText"));
        qtyToStockEntry.SetBinding(VisualElement.IsEnabledProperty, new Binding("CanEditStockQtys"));
        qtyToStockStack.Children.Add(qtyToStockEntry);
        quantityGrid.Children.Add(qtyToStockStack);

        var qtyReplacedStack = new VerticalStackLayout { Spacing = 4 };
        Grid.SetColumn(qtyReplacedStack, 2);
        qtyReplacedStack.Children.Add(new Label { Text = "Qty replaced", FontSize = 11 });
        var qtyReplacedEntry = new Entry { Keyboard = Keyboard.Numeric };
        qtyReplacedEntry.SetBinding(Entry.TextProperty, new Binding("QtyReplacedText"));
        qtyReplacedEntry.SetBinding(VisualElement.IsEnabledProperty, new Binding("CanEditStockQtys"));
        qtyReplacedStack.Children.Add(qtyReplacedEntry);
        quantityGrid.Children.Add(qtyReplacedStack);
        returnOptionsStack.Children.Add(quantityGrid);

        var returnMoneyStack = new HorizontalStackLayout { Spacing = 8 };
        var returnMoneyCheckBox = new CheckBox { VerticalOptions = LayoutOptions.Center };
        returnMoneyCheckBox.SetBinding(CheckBox.IsCheckedProperty, new Binding("ReturnMoney"));
        returnMoneyStack.Children.Add(returnMoneyCheckBox);
        returnMoneyStack.Children.Add(new Label
        {
            Text = "Return Money",
            VerticalOptions = LayoutOptions.Center
        });
        returnOptionsStack.Children.Add(returnMoneyStack);

        var moneyFieldsStack = new VerticalStackLayout { Spacing = 8 };
        moneyFieldsStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowMoneyFields"));

        var amountBeforeDeductionLabel = new Label { FontSize = 12 };
        amountBeforeDeductionLabel.SetBinding(Label.TextProperty,
            new Binding("AmountWithoutDeductionText", stringFormat: "Amount before deduction: {0}"));
        moneyFieldsStack.Children.Add(amountBeforeDeductionLabel);

        var deductionGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8
        };

        deductionGrid.Children.Add(new Label
        {
            Text = "Deduction",
            VerticalOptions = LayoutOptions.Center,
            FontSize = 12
        });

        var deductionModeStack = new HorizontalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(deductionModeStack, 1);

        var amountRadioButton = new RadioButton { Content = "Amt" };
        amountRadioButton.SetBinding(RadioButton.IsCheckedProperty,
            new Binding("DeductionIsPercent", BindingMode.TwoWay, (IValueConverter)FindStaticResource("InvertedBoolConverter")));
        amountRadioButton.GroupName = "CancelDeductionMode";
        deductionModeStack.Children.Add(amountRadioButton);

        var percentRadioButton = new RadioButton { Content = "%" };
        percentRadioButton.SetBinding(RadioButton.IsCheckedProperty, new Binding("DeductionIsPercent", BindingMode.TwoWay));
        percentRadioButton.GroupName = "CancelDeductionMode";
        deductionModeStack.Children.Add(percentRadioButton);
        deductionGrid.Children.Add(deductionModeStack);

        var deductionEntry = new Entry { Keyboard = Keyboard.Numeric };
        Grid.SetColumn(deductionEntry, 2);
        deductionEntry.SetBinding(Entry.TextProperty, new Binding("DeductionText"));
        deductionGrid.Children.Add(deductionEntry);
        moneyFieldsStack.Children.Add(deductionGrid);

        var amountReturnedGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8
        };

        amountReturnedGrid.Children.Add(new Label
        {
            Text = "Amount returned",
            VerticalOptions = LayoutOptions.Center,
            FontSize = 12
        });

        var amountReturnedEntry = new Entry { Keyboard = Keyboard.Numeric };
        Grid.SetColumn(amountReturnedEntry, 1);
        amountReturnedEntry.SetBinding(Entry.TextProperty, new Binding("AmountReturnedText"));
        amountReturnedGrid.Children.Add(amountReturnedEntry);
        moneyFieldsStack.Children.Add(amountReturnedGrid);

        var adjustBalanceStack = new HorizontalStackLayout { Spacing = 8 };
        var adjustBalanceCheckBox = new CheckBox { VerticalOptions = LayoutOptions.Center };
        adjustBalanceCheckBox.SetBinding(CheckBox.IsCheckedProperty, new Binding("AdjustWithBalance"));
        adjustBalanceCheckBox.SetBinding(VisualElement.IsEnabledProperty, new Binding("CanAdjustWithBalance"));
        adjustBalanceStack.Children.Add(adjustBalanceCheckBox);
        adjustBalanceStack.Children.Add(new Label
        {
            Text = "Adjust with Balance",
            VerticalOptions = LayoutOptions.Center
        });
        moneyFieldsStack.Children.Add(adjustBalanceStack);

        var customerBalanceGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10
        };
        customerBalanceGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasCustomer"));

        var previousBalanceLabel = new Label { FontSize = 12 };
        previousBalanceLabel.SetBinding(Label.TextProperty,
            new Binding("CustomerPreviousBalanceText", stringFormat: "Prev balance: {0}"));
        customerBalanceGrid.Children.Add(previousBalanceLabel);

        var newBalanceLabel = new Label
        {
            FontSize = 12,
            FontAttributes = FontAttributes.Bold
        };
        Grid.SetColumn(newBalanceLabel, 1);
        newBalanceLabel.SetBinding(Label.TextProperty,
            new Binding("CustomerNewBalanceText", stringFormat: "New balance: {0}"));
        customerBalanceGrid.Children.Add(newBalanceLabel);
        moneyFieldsStack.Children.Add(customerBalanceGrid);
        returnOptionsStack.Children.Add(moneyFieldsStack);

        returnOptionsStack.Children.Add(new Label { Text = "Cause of return", FontSize = 12 });

        var cancelReasonEditor = new Editor
        {
            Placeholder = "Cause of return / cancellation",
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 60
        };
        cancelReasonEditor.SetBinding(Editor.TextProperty, new Binding("CancelReason"));
        returnOptionsStack.Children.Add(cancelReasonEditor);

        var shopImpactLabel = new Label { FontSize = 12 };
        shopImpactLabel.SetBinding(Label.TextProperty, new Binding("PendingShopImpactText"));
        SetSecondaryTextColor(shopImpactLabel);
        returnOptionsStack.Children.Add(shopImpactLabel);

        var rollBackButton = new Button
        {
            Text = "Roll Back",
            BackgroundColor = new Color(0.7058824f, 0.3254902f, 0.03529412f, 1f)
        };
        rollBackButton.SetBinding(Button.CommandProperty, new Binding("RollBackCommand"));
        returnOptionsStack.Children.Add(rollBackButton);

        returnOptionsCard.Content = returnOptionsStack;
        mainStack.Children.Add(returnOptionsCard);

        // Pending rollbacks card
        var pendingCard = new Frame();
        pendingCard.SetValue(VisualElement.StyleProperty, FindStaticResource("CardFrameStyle"));
        pendingCard.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasPendingRollbacks"));
        var pendingStack = new VerticalStackLayout { Spacing = 10 };

        pendingStack.Children.Add(new Label
        {
            Text = "Pending rollbacks",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold
        });

        var pendingRollbacksView = new CollectionView { MaximumHeightRequest = 180 };
        pendingRollbacksView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("PendingRollbacks"));
        pendingRollbacksView.ItemTemplate = new DataTemplate(new PendingRollbackTemplate { root = this }.LoadDataTemplate);
        pendingStack.Children.Add(pendingRollbacksView);

        var pendingButtonsGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10
        };

        var clearPendingButton = new Button { Text = "Clear pending" };
        clearPendingButton.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("Primary"));
        clearPendingButton.SetBinding(Button.CommandProperty, new Binding("ClearPendingCommand"));
        pendingButtonsGrid.Children.Add(clearPendingButton);

        var saveCancelButton = new Button
        {
            Text = "Save cancellation",
            BackgroundColor = new Color(0.8627451f, 0.14901961f, 0.14901961f, 1f)
        };
        Grid.SetColumn(saveCancelButton, 1);
        saveCancelButton.SetBinding(Button.CommandProperty, new Binding("SaveCancelCommand"));
        pendingButtonsGrid.Children.Add(saveCancelButton);
        pendingStack.Children.Add(pendingButtonsGrid);

        pendingCard.Content = pendingStack;
        mainStack.Children.Add(pendingCard);

        scrollView.Content = mainStack;
        rootGrid.Children.Add(scrollView);

        // Find invoice overlay
        var findInvoiceOverlay = new Grid();
        findInvoiceOverlay.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFindInvoiceOpen"));
        findInvoiceOverlay.ZIndex = 1;

        var backdrop = new BoxView { Color = new Color(0f, 0f, 0f, 0.4f) };
        var backdropTap = new TapGestureRecognizer();
        backdropTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("CloseFindInvoiceCommand"));
        backdrop.GestureRecognizers.Add(backdropTap);
        findInvoiceOverlay.Children.Add(backdrop);

        var findInvoiceCard = new Frame { Margin = new Thickness(20) };
        findInvoiceCard.SetValue(VisualElement.StyleProperty, FindStaticResource("CardFrameStyle"));
        findInvoiceCard.VerticalOptions = LayoutOptions.Center;
        findInvoiceCard.HorizontalOptions = LayoutOptions.Fill;
        findInvoiceCard.MaximumHeightRequest = 560;

        var findInvoiceGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            RowSpacing = 12
        };

        var findInvoiceHeaderGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        findInvoiceHeaderGrid.Children.Add(new Label
        {
            Text = "Find Invoice",
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        });

        var closeButton = new Button { Text = "Close" };
        Grid.SetColumn(closeButton, 1);
        closeButton.SetValue(VisualElement.StyleProperty, FindStaticResource("PillButtonStyle"));
        closeButton.SetBinding(Button.CommandProperty, new Binding("CloseFindInvoiceCommand"));
        findInvoiceHeaderGrid.Children.Add(closeButton);
        findInvoiceGrid.Children.Add(findInvoiceHeaderGrid);

        var findInvoiceFilterEntry = new Entry { Placeholder = "Search invoice, customer name, ID, or state" };
        Grid.SetRow(findInvoiceFilterEntry, 1);
        findInvoiceFilterEntry.SetBinding(Entry.TextProperty, new Binding("FindInvoiceFilter", BindingMode.TwoWay));
        findInvoiceGrid.Children.Add(findInvoiceFilterEntry);

        var findInvoiceResultsView = new CollectionView();
        Grid.SetRow(findInvoiceResultsView, 2);
        findInvoiceResultsView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("FindInvoiceResults"));

        var noInvoicesLabel = new Label
        {
            Text = "No invoices found.",
            FontSize = 13,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        SetSecondaryTextColor(noInvoicesLabel);
        findInvoiceResultsView.EmptyView = noInvoicesLabel;
        findInvoiceResultsView.ItemTemplate = new DataTemplate(new FindInvoiceTemplate { root = this }.LoadDataTemplate);
        findInvoiceGrid.Children.Add(findInvoiceResultsView);

        var findInvoiceHintLabel = new Label
        {
            Text = "Tap an invoice to select it.",
            FontSize = 12
        };
        Grid.SetRow(findInvoiceHintLabel, 3);
        SetSecondaryTextColor(findInvoiceHintLabel);
        findInvoiceGrid.Children.Add(findInvoiceHintLabel);

        findInvoiceCard.Content = findInvoiceGrid;
        findInvoiceOverlay.Children.Add(findInvoiceCard);
        rootGrid.Children.Add(findInvoiceOverlay);

        Content = rootGrid;
    }

    private static void SetSecondaryTextColor(Label label)
    {
        // The theme picks the light or dark key, and DynamicResource keeps the colour in step if
        // the resource is replaced.
        label.SetAppTheme<object>(Label.TextColorProperty,
            new DynamicResource("TextSecondaryLight"),
            new DynamicResource("TextSecondaryDark"));
    }

    /// <summary>
    /// Throws instead of returning null, so a missing style, colour or converter key stops the
    /// whole layout build.
    /// </summary>
    private static object FindStaticResource(string key)
    {
        if (Application.Current is not null && Application.Current.Resources.TryGetValue(key, out var value))
            return value;

        throw new KeyNotFoundException($"StaticResource not found for key {key}");
    }

    /// <summary>
    /// Search result row: the bill's list line; a tap loads it through the state's command.
    /// </summary>
    private sealed class SearchResultTemplate
    {
        /// <summary>
        /// Set right after construction in InitializeComponent, before the template is handed to
        /// DataTemplate; null! only silences the nullability warning.
        /// </summary>
        internal CancelSalesView root = null!;

        internal object LoadDataTemplate()
        {
            var label = new Label { FontSize = 13, Padding = new Thickness(0, 6) };
            label.SetBinding(Label.TextProperty, new Binding("ListLine"));
            AddTap(label, root, "SelectSearchResultCommand");
            return label;
        }
    }

    /// <summary>
    /// Sale line row: its display line, highlighted while it is the selected line.
    /// </summary>
    private sealed class BillLineTemplate
    {
        internal CancelSalesView root = null!;

        internal object LoadDataTemplate()
        {
            var label = new Label { FontSize = 13 };
            label.SetBinding(Label.TextProperty, new Binding("DisplayLine"));

            var frame = new Frame { Padding = new Thickness(10, 8), Margin = new Thickness(0, 3), HasShadow = false, Content = label };
            // While the row item's IsSelected is true, the border takes the Primary colour; when
            // it turns false, the setter is undone.
            var selectedTrigger = new DataTrigger(typeof(Frame)) { Binding = new Binding("IsSelected"), Value = true };
            selectedTrigger.Setters.Add(new Setter { Property = Microsoft.Maui.Controls.Frame.BorderColorProperty, Value = FindStaticResource("Primary") });
            frame.Triggers.Add(selectedTrigger);
            AddTap(frame, root, "SelectBillLineCommand");
            return frame;
        }
    }

    /// <summary>
    /// Queued rollback row: its display line only.
    /// </summary>
    private sealed class PendingRollbackTemplate
    {
        internal CancelSalesView root = null!;

        /// <summary>
        /// These rows only display text and get no tap recognizer.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var label = new Label { FontSize = 12, Margin = new Thickness(0, 3) };
            label.SetBinding(Label.TextProperty, new Binding("DisplayLine"));
            return label;
        }
    }

    /// <summary>
    /// Find Invoice row: the bill's find line and detail line; a tap selects it.
    /// </summary>
    private sealed class FindInvoiceTemplate
    {
        internal CancelSalesView root = null!;

        internal object LoadDataTemplate()
        {
            var title = new Label { FontSize = 13, FontAttributes = FontAttributes.Bold };
            title.SetBinding(Label.TextProperty, new Binding("FindDisplayLine"));
            var detail = new Label { FontSize = 11 };
            detail.SetBinding(Label.TextProperty, new Binding("FindDetailLine"));
            SetSecondaryTextColor(detail);

            // The tap is attached to the whole stack, so tapping either label selects the row.
            var stack = new VerticalStackLayout { Spacing = 2, Padding = new Thickness(0, 6) };
            stack.Children.Add(title);
            stack.Children.Add(detail);
            AddTap(stack, root, "SelectFindInvoiceCommand");
            return stack;
        }
    }

    /// <summary>
    /// The command lives on the view's state, so it is read through the view's BindingContext and
    /// the tapped row's item is passed as the parameter.
    /// </summary>
    private static void AddTap(View view, CancelSalesView root, string commandName)
    {
        var tap = new TapGestureRecognizer();
        // Because the source is the view and not the row, a new view BindingContext rebinds every
        // row's command.
        tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext." + commandName, source: root));
        tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        view.GestureRecognizers.Add(tap);
    }
}
