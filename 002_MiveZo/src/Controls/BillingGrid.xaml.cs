/*
 * Shows billing lines either as an aligned table or as a stack of cards, picking between them by
 * the control's own width. InitializeComponent builds everything in code: a header grid, a table
 * list and a card list, both lists bound to ItemsSource, plus a visual state group whose width
 * triggers toggle which parts are visible. Rows and cards come from the two nested loader classes,
 * which read the control back for its RemoveCommand, AllowDiscount and resources. Header text
 * colour follows the app theme through a handler attached only while the control is loaded.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui.Controls.Internals;
using MiveZo.Controls.StateTriggers;

namespace MiveZo.Controls;
public partial class BillingGrid : ContentView
{
    /// <summary>
    /// Set to this during construction and used as binding source and trigger target, so bindings
    /// read the control's own properties.
    /// </summary>
    private BillingGrid Root;
    private Grid TableHeader;
    private CollectionView TableList;
    private CollectionView CardList;

    /// <summary>
    /// Defaults to null, so both lists start empty until a source is bound.
    /// </summary>
    public static readonly BindableProperty ItemsSourceProperty =
        BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(BillingGrid));

    /// <summary>
    /// Defaults to true; when false it hides the discount header and every row's discount entry.
    /// </summary>
    public static readonly BindableProperty AllowDiscountProperty =
        BindableProperty.Create(nameof(AllowDiscount), typeof(bool), typeof(BillingGrid), true);

    public static readonly BindableProperty RemoveCommandProperty =
        BindableProperty.Create(nameof(RemoveCommand), typeof(ICommand), typeof(BillingGrid));

    public BillingGrid()
    {
        this.InitializeComponent(); 
    }

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public bool AllowDiscount
    {
        get => (bool)GetValue(AllowDiscountProperty);
        set => SetValue(AllowDiscountProperty, value);
    }

    public ICommand? RemoveCommand
    {
        get => (ICommand?)GetValue(RemoveCommandProperty);
        set => SetValue(RemoveCommandProperty, value);
    }

    /// <summary>
    /// The state setters find TableHeader, TableList and CardList by name in this scope, so those
    /// names must stay registered. Widths up to 600 select Mobile, cards only, with CardList
    /// spanning both rows to fill the header's space; from 600 up TabletDesktop shows header and
    /// table. The header's nine columns must match TableRowTemplateLoader's: star weights total
    /// 9.4, so Item Name gets 3/9.4, about 32%, of the star width, and the 40-wide spacer matches
    /// the remove button. Loaded detaches before attaching the theme handler so repeated loads
    /// don't subscribe twice.
    /// </summary>
    private void InitializeComponent()
    {
        INameScope nameScope = NameScope.GetNameScope(this) ?? new NameScope();
        NameScope.SetNameScope(this, nameScope);
        RegisterNamedElement(nameScope, "Root", this);

        var layout = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };

        TableHeader = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(3, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.8, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.8, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.8, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8,
            Padding = new Thickness(10, 10)
        };
        RegisterNamedElement(nameScope, "TableHeader", TableHeader);

        TableList = new CollectionView();
        RegisterNamedElement(nameScope, "TableList", TableList);

        CardList = new CollectionView();
        RegisterNamedElement(nameScope, "CardList", CardList);

        Root = this;

        var breakpoints = new VisualStateGroup { Name = "Breakpoints" };

        var mobile = new VisualState { Name = "Mobile" };
        var mobileTrigger = new AdaptiveWidthTrigger();
        mobileTrigger.SetValue(AdaptiveWidthTrigger.TargetProperty, Root);
        mobileTrigger.SetValue(AdaptiveWidthTrigger.MinWidthProperty, 0d);
        mobileTrigger.SetValue(AdaptiveWidthTrigger.MaxWidthProperty, 600d);
        mobile.StateTriggers.Add(mobileTrigger);
        mobile.Setters.Add(CreateVisibilitySetter("TableHeader", false));
        mobile.Setters.Add(CreateVisibilitySetter("TableList", false));
        mobile.Setters.Add(CreateVisibilitySetter("CardList", true));
        breakpoints.States.Add(mobile);

        var tabletDesktop = new VisualState { Name = "TabletDesktop" };
        var tabletDesktopTrigger = new AdaptiveWidthTrigger();
        tabletDesktopTrigger.SetValue(AdaptiveWidthTrigger.TargetProperty, Root);
        tabletDesktopTrigger.SetValue(AdaptiveWidthTrigger.MinWidthProperty, 600d);
        tabletDesktopTrigger.SetValue(AdaptiveWidthTrigger.MaxWidthProperty, 99999d);
        tabletDesktop.StateTriggers.Add(tabletDesktopTrigger);
        tabletDesktop.Setters.Add(CreateVisibilitySetter("TableHeader", true));
        tabletDesktop.Setters.Add(CreateVisibilitySetter("TableList", true));
        tabletDesktop.Setters.Add(CreateVisibilitySetter("CardList", false));
        breakpoints.States.Add(tabletDesktop);

        VisualStateManager.SetVisualStateGroups(layout, new VisualStateGroupList { breakpoints });

        Grid.SetRow(TableHeader, 0);
        TableHeader.Children.Add(CreateHeaderLabel("Item Name", 0, TextAlignment.Start));
        TableHeader.Children.Add(CreateHeaderLabel("HSN/SAC", 1, TextAlignment.Start));
        TableHeader.Children.Add(CreateHeaderLabel("Qty", 2, TextAlignment.Center));
        TableHeader.Children.Add(CreateHeaderLabel("Unit", 3, TextAlignment.Center));
        TableHeader.Children.Add(CreateHeaderLabel("Price (MRP)", 4, TextAlignment.End));

        var discountLabel = CreateHeaderLabel("Disc", 5, TextAlignment.End);
        discountLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("AllowDiscount", source: Root));
        TableHeader.Children.Add(discountLabel);

        TableHeader.Children.Add(CreateHeaderLabel("Tax %", 6, TextAlignment.Center));
        TableHeader.Children.Add(CreateHeaderLabel("Amount", 7, TextAlignment.End));

        var actionSpacer = new BoxView
        {
            WidthRequest = 40,
            HeightRequest = 1,
            Opacity = 0
        };
        Grid.SetColumn(actionSpacer, 8);
        TableHeader.Children.Add(actionSpacer);
        layout.Children.Add(TableHeader);

        Loaded += (_, _) =>
        {
            if (Application.Current == null)
                return;
            Application.Current.RequestedThemeChanged -= OnRequestedThemeChanged;
            Application.Current.RequestedThemeChanged += OnRequestedThemeChanged;
            ApplyHeaderTextColors();
        };
        Unloaded += (_, _) =>
        {
            if (Application.Current != null)
                Application.Current.RequestedThemeChanged -= OnRequestedThemeChanged;
        };

        Grid.SetRow(TableList, 1);
        TableList.SetBinding(ItemsView.ItemsSourceProperty, new Binding("ItemsSource", source: Root));
        TableList.ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems;
        TableList.ItemTemplate = new DataTemplate(new TableRowTemplateLoader { root = this }.LoadDataTemplate);
        layout.Children.Add(TableList);

        Grid.SetRowSpan(CardList, 2);
        CardList.SetBinding(ItemsView.ItemsSourceProperty, new Binding("ItemsSource", source: Root));
        CardList.IsVisible = false;
        CardList.ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems;
        CardList.ItemTemplate = new DataTemplate(new CardTemplateLoader { root = this }.LoadDataTemplate);
        layout.Children.Add(CardList);

        Content = layout;
    }

    private void OnRequestedThemeChanged(object sender, AppThemeChangedEventArgs e)
    {
        ApplyHeaderTextColors();
    }

    /// <summary>
    /// Each label's colour key was fixed for the theme active when it was set, so this picks it
    /// again for every header label.
    /// </summary>
    private void ApplyHeaderTextColors()
    {
        foreach (var label in TableHeader.Children.OfType<Label>())
            ApplySecondaryTextColor(label);
    }

    /// <summary>
    /// An existing StyleId is kept; only an unset one takes the registered name.
    /// </summary>
    private static void RegisterNamedElement(INameScope nameScope, string name, Element element)
    {
        nameScope.RegisterName(name, element);
        if (element.StyleId == null)
            element.StyleId = name;
    }

    /// <summary>
    /// TargetName resolves against the name scope set up in InitializeComponent, so targetName must
    /// be one of the registered names.
    /// </summary>
    private static Setter CreateVisibilitySetter(string targetName, bool isVisible)
    {
        return new Setter
        {
            TargetName = targetName,
            Property = VisualElement.IsVisibleProperty,
            Value = isVisible
        };
    }

    private static Label CreateHeaderLabel(string text, int column, TextAlignment alignment)
    {
        var label = new Label
        {
            Text = text,
            FontSize = 12,
            HorizontalTextAlignment = alignment
        };
        Grid.SetColumn(label, column);
        ApplySecondaryTextColor(label);
        return label;
    }

    private static void ApplySecondaryTextColor(Label label)
    {
        // The key is chosen once per call; the dynamic resource then follows changes to that key's
        // value but not a theme switch, hence the re-apply on RequestedThemeChanged. With no
        // current application the light key is used.
        var key = Application.Current?.RequestedTheme == AppTheme.Dark ? "TextSecondaryDark" : "TextSecondaryLight";
        label.SetDynamicResource(Label.TextColorProperty, key);
    }

    /// <summary>
    /// One table row per line, in the header's columns: quantity and discount are edited in place,
    /// and the last column removes the line through the control's RemoveCommand.
    /// </summary>
    private sealed class TableRowTemplateLoader
    {
        /// <summary>
        /// Assigned right after construction in InitializeComponent; LoadDataTemplate dereferences
        /// it, so it must be set before any row is built.
        /// </summary>
        internal BillingGrid root = null!;

        /// <summary>
        /// Called by the DataTemplate once per row; the returned grid takes the item as binding
        /// context, which every path-only binding below reads.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(3, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.8, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.8, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.8, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8,
                Padding = new Thickness(10, 4)
            };

            row.Children.Add(CreateCell("ItemName", 0, TextAlignment.Start));
            row.Children.Add(CreateCell("HsnOrSac", 1, TextAlignment.Start));

            var qtyEntry = new Entry { Keyboard = Keyboard.Numeric, HorizontalTextAlignment = TextAlignment.Center };
            // TwoWay writes the edited text back to the item's Qty.
            qtyEntry.SetBinding(Entry.TextProperty, new Binding("Qty", BindingMode.TwoWay));
            Grid.SetColumn(qtyEntry, 2);
            row.Children.Add(qtyEntry);

            row.Children.Add(CreateCell("Unit", 3, TextAlignment.Center));
            // If the Money lookup isn't an IValueConverter, the cast gives null and the price
            // binds without a converter.
            row.Children.Add(CreateCell("Price", 4, TextAlignment.End, root.FindResource("Money") as IValueConverter));

            var discountEntry = new Entry { Keyboard = Keyboard.Numeric, HorizontalTextAlignment = TextAlignment.End };
            discountEntry.SetBinding(Entry.TextProperty, new Binding("Discount", BindingMode.TwoWay));
            // Bound to the control rather than the item, so one AllowDiscount flag shows or hides
            // every row's entry together.
            discountEntry.SetBinding(VisualElement.IsVisibleProperty, new Binding("AllowDiscount", source: root));
            Grid.SetColumn(discountEntry, 5);
            row.Children.Add(discountEntry);

            row.Children.Add(CreateCell("TaxPercent", 6, TextAlignment.Center));
            row.Children.Add(CreateCell("Amount", 7, TextAlignment.End, root.FindResource("Money") as IValueConverter));

            var removeButton = new Button { Text = "✕", WidthRequest = 40, BackgroundColor = Colors.Transparent };
            removeButton.SetDynamicResource(Button.TextColorProperty, "Primary");
            removeButton.SetBinding(Button.CommandProperty, new Binding("RemoveCommand", source: root));
            // "." passes the row's own item, so the command receives the line to remove.
            removeButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            Grid.SetColumn(removeButton, 8);
            row.Children.Add(removeButton);

            return row;
        }

        private static Label CreateCell(string path, int column, TextAlignment alignment, IValueConverter? converter = null)
        {
            var label = new Label { HorizontalTextAlignment = alignment, VerticalOptions = LayoutOptions.Center };
            label.SetBinding(Label.TextProperty, new Binding(path, converter: converter));
            Grid.SetColumn(label, column);
            return label;
        }
    }

    /// <summary>
    /// The narrow layout's card per line is the one CreateItemTemplate builds.
    /// </summary>
    private sealed class CardTemplateLoader
    {
        internal BillingGrid root = null!;

        /// <summary>
        /// Each call creates fresh card content from the template CreateItemTemplate returns.
        /// </summary>
        internal object LoadDataTemplate() => root.CreateItemTemplate().CreateContent();
    }
}
