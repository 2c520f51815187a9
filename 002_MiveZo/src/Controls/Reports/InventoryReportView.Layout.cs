/*
 * Builds the inventory report's visual tree in code: a toolbar with desktop and mobile filter
 * rows, description, status banner and stock-value summary, plus reorder and stock lists, all
 * placed into a ReportPageLayout. Controls bind by property name to the inherited BindingContext,
 * so both filter rows share SelectedSubType and RefreshCommand.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MiveZo.Controls.Reports;
public partial class InventoryReportView : ContentView
{
    private InventoryReportView Root = null!;
    private Grid DesktopFilters = null!;
    private VerticalStackLayout MobileFilters = null!;

    private void InitializeComponent()
    {
        Root = this;

        // Desktop filter row
        var subTypeLabel = new Label
        {
            Text = "Sub Report Type",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };

        var separatorLabel = new Label
        {
            Text = "|",
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center
        };
        SetThemeResource(separatorLabel, Label.TextColorProperty, "TextSecondaryLight", "TextSecondaryDark");

        var subTypePicker = new DropDownPicker
        {
            WidthRequest = 220,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center
        };
        subTypePicker.SetBinding(DropDownPicker.ItemsSourceProperty, "SubTypes");
        subTypePicker.SetBinding(DropDownPicker.SelectedItemProperty, "SelectedSubType");

        var desktopRefreshButton = new Button
        {
            Text = "Refresh",
            Style = FindStyle("PrimaryButton"),
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Start
        };
        desktopRefreshButton.SetBinding(Button.CommandProperty, "RefreshCommand");

        DesktopFilters = new Grid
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
        DesktopFilters.Add(subTypeLabel);
        DesktopFilters.Add(separatorLabel, 1);
        DesktopFilters.Add(subTypePicker, 2);
        DesktopFilters.Add(desktopRefreshButton, 3);

        // Mobile filter stack
        var subTypeDropDown = new LabeledDropDown();
        subTypeDropDown.SetValue(LabeledDropDown.LabelProperty, "Sub Report Type");
        subTypeDropDown.SetBinding(LabeledDropDown.ItemsSourceProperty, "SubTypes");
        subTypeDropDown.SetBinding(LabeledDropDown.SelectedItemProperty, "SelectedSubType");

        var mobileRefreshButton = new Button
        {
            Text = "Refresh",
            Style = FindStyle("PrimaryButton"),
            HeightRequest = 44,
            HorizontalOptions = LayoutOptions.Fill,
            LineBreakMode = LineBreakMode.NoWrap
        };
        mobileRefreshButton.SetBinding(Button.CommandProperty, "RefreshCommand");

        MobileFilters = new VerticalStackLayout
        {
            Spacing = 8,
            IsVisible = false
        };
        MobileFilters.Add(subTypeDropDown);
        MobileFilters.Add(mobileRefreshButton);

        var descriptionLabel = new Label { FontSize = 13 };
        descriptionLabel.SetBinding(Label.TextProperty, "Description");
        SetThemeResource(descriptionLabel, Label.TextColorProperty, "TextSecondaryLight", "TextSecondaryDark");

        var divider = new BoxView { HeightRequest = 1 };
        SetThemeResource(divider, BoxView.ColorProperty, "Gray200", "Gray600");

        var statusBanner = new ReportStatusBanner();

        var reorderHeaderLabel = new Label
        {
            Text = "Items below reorder level",
            FontSize = 13
        };
        reorderHeaderLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowReorderList");

        var stockValueCaption = new Label
        {
            Text = "Total stock value (tracked items)",
            FontSize = 13
        };

        var stockValueLabel = new Label
        {
            FontSize = 18,
            FontAttributes = FontAttributes.Bold
        };
        stockValueLabel.SetBinding(Label.TextProperty, "TotalStockValueText");

        var stockValueStack = new VerticalStackLayout { Spacing = 2 };
        stockValueStack.SetBinding(VisualElement.IsVisibleProperty, "ShowStockList");
        stockValueStack.Add(stockValueCaption);
        stockValueStack.Add(stockValueLabel);

        var toolbar = new VerticalStackLayout { Spacing = 12 };
        toolbar.Add(DesktopFilters);
        toolbar.Add(MobileFilters);
        toolbar.Add(descriptionLabel);
        toolbar.Add(divider);
        toolbar.Add(statusBanner);
        toolbar.Add(reorderHeaderLabel);
        toolbar.Add(stockValueStack);

        // Report content
        var reorderEmptyLabel = new Label
        {
            Text = "No items below reorder level.",
            FontSize = 13,
            FontAttributes = FontAttributes.Italic
        };
        reorderEmptyLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowReorderEmptyState");
        SetThemeResource(reorderEmptyLabel, Label.TextColorProperty, "TextSecondaryLight", "TextSecondaryDark");

        var reorderList = new CollectionView
        {
            ItemTemplate = CreateReorderItemTemplate()
        };
        reorderList.SetBinding(ItemsView.ItemsSourceProperty, "ReorderItems");
        reorderList.SetBinding(VisualElement.IsVisibleProperty, "ShowReorderList");

        var stockEmptyLabel = new Label
        {
            Text = "No stock items found.",
            FontSize = 13,
            FontAttributes = FontAttributes.Italic
        };
        stockEmptyLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowStockEmptyState");
        SetThemeResource(stockEmptyLabel, Label.TextColorProperty, "TextSecondaryLight", "TextSecondaryDark");

        var stockList = new CollectionView
        {
            ItemTemplate = CreateInventoryItemTemplate()
        };
        stockList.SetBinding(ItemsView.ItemsSourceProperty, "StockItems");
        stockList.SetBinding(VisualElement.IsVisibleProperty, "ShowStockList");

        var reportContent = new VerticalStackLayout { Spacing = 12 };
        reportContent.Add(reorderEmptyLabel);
        reportContent.Add(reorderList);
        reportContent.Add(stockEmptyLabel);
        reportContent.Add(stockList);

        var pageLayout = new ReportPageLayout();
        pageLayout.SetValue(ReportPageLayout.ToolbarContentProperty, toolbar);
        pageLayout.SetValue(ReportPageLayout.ReportContentProperty, reportContent);

        Content = pageLayout;
    }

    /// <summary>
    /// Yields null when there is no current application, the key is absent, or the resource is not
    /// a Style.
    /// </summary>
    private static Style FindStyle(string key)
    {
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value))
            return value as Style;
        return null;
    }

    /// <summary>
    /// Points the property at the light or dark resource key and re-points it whenever the app
    /// theme changes while the element is loaded; with no current application it stays on the
    /// light key.
    /// </summary>
    private static void SetThemeResource(VisualElement element, BindableProperty property, string lightKey, string darkKey)
    {
        void Apply(AppTheme theme) =>
            element.SetDynamicResource(property, theme == AppTheme.Dark ? darkKey : lightKey);
        void OnThemeChanged(object? sender, AppThemeChangedEventArgs e) => Apply(e.RequestedTheme);

        var app = Application.Current;
        Apply(app?.RequestedTheme ?? AppTheme.Light);
        if (app == null)
            return;

        element.Loaded += (_, _) =>
        {
            Apply(app.RequestedTheme);
            // Removing before adding keeps a single subscription when the element loads more than
            // once.
            app.RequestedThemeChanged -= OnThemeChanged;
            app.RequestedThemeChanged += OnThemeChanged;
        };
        element.Unloaded += (_, _) => app.RequestedThemeChanged -= OnThemeChanged;
    }
}
