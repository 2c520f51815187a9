/*
 * Builds the customer report view's visual tree in code rather than markup, placing a toolbar and
 * a report body into a ReportPageLayout. The toolbar holds two filter layouts: a one-row grid for
 * wide screens and a stacked panel that starts hidden. Below them sit a description, a divider, a
 * status banner and four summaries. The body holds three CollectionViews, each with its own
 * empty-state label. Every value, command and visibility flag comes from string-path bindings
 * against the inherited BindingContext, so each section shows or hides as its bound boolean
 * changes. Static helpers build the repeated pieces and read theme colours from application
 * resources.
 */
using System;
using System.ComponentModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace MiveZo.Controls.Reports;

public partial class CustomerReportView : ContentView
{
    private CustomerReportView Root = null!;
    /// <summary>
    /// Both filter layouts bind to the same SubTypes, SelectedSubType, StartDate, EndDate and
    /// RefreshCommand paths, so switching which one is visible keeps a single shared selection.
    /// </summary>
    private Grid DesktopFilters = null!;
    private VerticalStackLayout MobileFilters = null!;

    /// <summary>
    /// The date pickers in both filter layouts appear only while ShowRefundDetails is true. Content
    /// is assigned last, so the page is complete before it is shown.
    /// </summary>
    private void InitializeComponent()
    {
        var pageLayout = new ReportPageLayout();
        var toolbar = new VerticalStackLayout { Spacing = 12 };

        // Wide screens: filters on a single row.
        var desktopFilters = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(220)),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8,
            VerticalOptions = LayoutOptions.Center
        };

        desktopFilters.Children.Add(new Label
        {
            Text = "Sub Report Type",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        });

        var separator = new Label
        {
            Text = "|",
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(separator, 1);
        SetThemeResource(separator, Label.TextColorProperty, "TextSecondaryLight", "TextSecondaryDark");
        desktopFilters.Children.Add(separator);

        var subTypePicker = new DropDownPicker
        {
            WidthRequest = 220,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(subTypePicker, 2);
        subTypePicker.SetBinding(DropDownPicker.ItemsSourceProperty, "SubTypes");
        subTypePicker.SetBinding(DropDownPicker.SelectedItemProperty, "SelectedSubType");
        desktopFilters.Children.Add(subTypePicker);

        var desktopActions = new HorizontalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.FillAndExpand
        };
        Grid.SetColumn(desktopActions, 3);

        var desktopDates = new HorizontalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center
        };
        desktopDates.SetBinding(VisualElement.IsVisibleProperty, "ShowRefundDetails");
        desktopDates.Children.Add(CreateFieldLabel("From"));
        desktopDates.Children.Add(CreateDatePicker("StartDate"));
        desktopDates.Children.Add(CreateFieldLabel("To"));
        desktopDates.Children.Add(CreateDatePicker("EndDate"));
        desktopActions.Children.Add(desktopDates);

        var desktopRefresh = CreateRefreshButton();
        desktopRefresh.VerticalOptions = LayoutOptions.Center;
        desktopActions.Children.Add(desktopRefresh);

        desktopFilters.Children.Add(desktopActions);
        toolbar.Children.Add(desktopFilters);

        // Narrow screens: filters stacked, hidden until switched on.
        var mobileFilters = new VerticalStackLayout
        {
            Spacing = 8,
            IsVisible = false
        };

        var subTypeDropDown = new LabeledDropDown { Label = "Sub Report Type" };
        subTypeDropDown.SetBinding(LabeledDropDown.ItemsSourceProperty, "SubTypes");
        subTypeDropDown.SetBinding(LabeledDropDown.SelectedItemProperty, "SelectedSubType");
        mobileFilters.Children.Add(subTypeDropDown);

        var mobileDates = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 6
        };
        mobileDates.SetBinding(VisualElement.IsVisibleProperty, "ShowRefundDetails");

        mobileDates.Children.Add(CreateFieldLabel("From"));

        var mobileStartDate = CreateDatePicker("StartDate");
        Grid.SetColumn(mobileStartDate, 1);
        mobileDates.Children.Add(mobileStartDate);

        var mobileToLabel = CreateFieldLabel("To");
        Grid.SetColumn(mobileToLabel, 2);
        mobileDates.Children.Add(mobileToLabel);

        var mobileEndDate = CreateDatePicker("EndDate");
        Grid.SetColumn(mobileEndDate, 3);
        mobileDates.Children.Add(mobileEndDate);

        mobileFilters.Children.Add(mobileDates);

        var mobileRefresh = CreateRefreshButton();
        mobileRefresh.HeightRequest = 44;
        mobileRefresh.HorizontalOptions = LayoutOptions.Fill;
        mobileRefresh.LineBreakMode = LineBreakMode.NoWrap;
        mobileFilters.Children.Add(mobileRefresh);

        toolbar.Children.Add(mobileFilters);

        var description = new Label { FontSize = 13 };
        description.SetBinding(Label.TextProperty, "Description");
        SetThemeResource(description, Label.TextColorProperty, "TextSecondaryLight", "TextSecondaryDark");
        toolbar.Children.Add(description);

        var divider = new BoxView { HeightRequest = 1 };
        SetThemeResource(divider, BoxView.ColorProperty, "Gray200", "Gray600");
        toolbar.Children.Add(divider);

        toolbar.Children.Add(new ReportStatusBanner());

        toolbar.Children.Add(CreateSummary("ShowCustomerList", CreateBoundCaption("CustomerBalanceTotalLabel"), CreateTotal("TotalBalanceText")));

        var receivablesTotal = CreateTotal("TotalBalanceText");
        receivablesTotal.TextColor = Color.FromRgb(220, 38, 38);
        toolbar.Children.Add(CreateSummary("ShowCustomerReceivables", CreateBoundCaption("CustomerBalanceTotalLabel"), receivablesTotal));

        toolbar.Children.Add(CreateSummary("ShowSupplierList", new Label { Text = "Total supplier balance", FontSize = 13 }, CreateTotal("TotalBalanceText")));

        toolbar.Children.Add(CreateSummary("ShowRefundDetails", new Label { Text = "Total refunded", FontSize = 13 }, CreateTotal("TotalRefundText")));

        pageLayout.ToolbarContent = toolbar;

        var reportContent = new VerticalStackLayout { Spacing = 12 };

        var customerEmptyLabel = CreateEmptyStateLabel("ShowEmptyState");
        customerEmptyLabel.SetBinding(Label.TextProperty, "CustomerEmptyMessage");
        reportContent.Children.Add(customerEmptyLabel);

        reportContent.Children.Add(CreateList("Customers", "ShowCustomerRows",
            new CustomerRowTemplate { root = this }.LoadDataTemplate));

        var supplierEmptyLabel = CreateEmptyStateLabel("ShowSupplierEmptyState");
        supplierEmptyLabel.Text = "No suppliers found.";
        reportContent.Children.Add(supplierEmptyLabel);

        reportContent.Children.Add(CreateList("Suppliers", "ShowSupplierRows",
            new SupplierRowTemplate { root = this }.LoadDataTemplate));

        var refundEmptyLabel = CreateEmptyStateLabel("ShowRefundEmptyState");
        refundEmptyLabel.Text = "No refunds found for the selected period.";
        reportContent.Children.Add(refundEmptyLabel);

        reportContent.Children.Add(CreateList("Refunds", "ShowRefundRows",
            new RefundRowTemplate { root = this }.LoadDataTemplate));

        pageLayout.ReportContent = reportContent;

        Root = this;
        DesktopFilters = desktopFilters;
        MobileFilters = mobileFilters;

        Content = pageLayout;
    }

    private static Label CreateFieldLabel(string text) => new Label
    {
        Text = text,
        FontSize = 12,
        FontAttributes = FontAttributes.Bold,
        VerticalOptions = LayoutOptions.Center
    };

    /// <summary>
    /// DatePicker.DateProperty binds two-way by default, so a picked date is written back to the
    /// bound path.
    /// </summary>
    private static DatePicker CreateDatePicker(string datePath)
    {
        var picker = new DatePicker { VerticalOptions = LayoutOptions.Center };
        picker.SetBinding(DatePicker.DateProperty, datePath);
        return picker;
    }

    /// <summary>
    /// If the PrimaryButton resource is missing, FindResource returns null and the cast leaves
    /// Style null, so the button falls back to its default look.
    /// </summary>
    private static Button CreateRefreshButton()
    {
        var button = new Button
        {
            Text = "Refresh",
            Style = FindResource("PrimaryButton") as Style
        };
        button.SetBinding(Button.CommandProperty, "RefreshCommand");
        return button;
    }

    private static Label CreateBoundCaption(string textPath)
    {
        var label = new Label { FontSize = 13 };
        label.SetBinding(Label.TextProperty, textPath);
        return label;
    }

    private static Label CreateTotal(string textPath)
    {
        var label = new Label
        {
            FontSize = 18,
            FontAttributes = FontAttributes.Bold
        };
        label.SetBinding(Label.TextProperty, textPath);
        return label;
    }

    /// <summary>
    /// Places the caption above the total and hides both together when the bound flag is false.
    /// </summary>
    private static VerticalStackLayout CreateSummary(string visibilityPath, Label caption, Label total)
    {
        var summary = new VerticalStackLayout { Spacing = 2 };
        summary.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);
        summary.Children.Add(caption);
        summary.Children.Add(total);
        return summary;
    }

    private static Label CreateEmptyStateLabel(string visibilityPath)
    {
        var label = new Label
        {
            FontSize = 13,
            FontAttributes = FontAttributes.Italic
        };
        label.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);
        SetThemeResource(label, Label.TextColorProperty, "TextSecondaryLight", "TextSecondaryDark");
        return label;
    }

    /// <summary>
    /// The DataTemplate calls loadTemplate once for each item it creates, so every row gets its own
    /// card instance.
    /// </summary>
    private static CollectionView CreateList(string itemsPath, string visibilityPath, Func<object> loadTemplate)
    {
        var list = new CollectionView { ItemTemplate = new DataTemplate(loadTemplate) };
        list.SetBinding(ItemsView.ItemsSourceProperty, itemsPath);
        list.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);
        return list;
    }

    /// <summary>
    /// Placeholders in detailFormat map to detailPaths in order. For example, the supplier card
    /// fills {0} to {3} from RegNo, Phone, Email and Gstin.
    /// </summary>
    private static Frame CreateRowCard(string titlePath, string amountPath, string detailFormat, params string[] detailPaths)
    {
        var frame = new Frame
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(12),
            HasShadow = false
        };
        SetThemeResource(frame, Microsoft.Maui.Controls.Frame.BorderColorProperty, "Gray200", "Gray600");

        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 12
        };

        var title = new Label { FontSize = 14, FontAttributes = FontAttributes.Bold };
        title.SetBinding(Label.TextProperty, titlePath);
        grid.Children.Add(title);

        var amount = new Label { FontSize = 14, HorizontalTextAlignment = TextAlignment.End };
        // The N2 format shows 1234.5 as "1,234.50" under an en-US culture.
        amount.SetBinding(Label.TextProperty, new Binding(amountPath, stringFormat: "{0:N2}"));
        Grid.SetColumn(amount, 1);
        grid.Children.Add(amount);

        var detail = new Label { FontSize = 12 };
        var detailBinding = new MultiBinding { StringFormat = detailFormat };
        // Each path resolves against the row item, not against the view's BindingContext.
        foreach (var path in detailPaths)
            detailBinding.Bindings.Add(new Binding(path));
        detail.SetBinding(Label.TextProperty, detailBinding);
        SetThemeResource(detail, Label.TextColorProperty, "TextSecondaryLight", "TextSecondaryDark");
        Grid.SetRow(detail, 1);
        Grid.SetColumnSpan(detail, 2);
        grid.Children.Add(detail);

        frame.Content = grid;
        return frame;
    }

    private sealed class CustomerRowTemplate
    {
        internal CustomerReportView root = null!;

        public object LoadDataTemplate() =>
            CreateRowCard("DisplayName", "Balance", "{0}  ·  {1}  ·  {2}", "CustomerId", "PhoneNo", "Email");
    }

    private sealed class SupplierRowTemplate
    {
        internal CustomerReportView root = null!;

        public object LoadDataTemplate() =>
            CreateRowCard("Name", "Balance", "{0}  ·  {1}  ·  {2}  ·  GSTIN {3}", "RegNo", "Phone", "Email", "Gstin");
    }

    private sealed class RefundRowTemplate
    {
        internal CustomerReportView root = null!;

        public object LoadDataTemplate() =>
            CreateRowCard("CustomerName", "AmountPaid", "{0}  ·  {1}  ·  {2}", "EventDate", "EventId", "Description");
    }

    /// <summary>
    /// Returns null when there is no running Application or when the key is absent.
    /// </summary>
    private static object FindResource(string key) =>
        Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Both resource values are looked up once at call time. SetAppTheme then picks between them as
    /// the app theme changes, but later edits to the resource dictionary are not reflected.
    /// </summary>
    private static void SetThemeResource(BindableObject target, BindableProperty property, string lightKey, string darkKey) =>
        target.SetAppTheme(property, FindResource(lightKey), FindResource(darkKey));
}
