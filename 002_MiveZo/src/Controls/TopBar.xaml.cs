/*
 * A .NET MAUI top bar view that exposes bindable commands and settings for its hamburger, logo,
 * search, profile and tax-mode parts. It rearranges its XAML-named children between two layouts
 * based on the width it can find: a compact two-row grid for narrow widths and a single-row,
 * four-column grid for wide ones. The logo, the layout and the search visibility are re-applied on
 * Loaded and on HandlerChanged. A size change re-lays out only when the width crosses the
 * breakpoint. The _isMobile flag is shared between the layout code and the logo code, so logo
 * sizing follows the last applied mode.
 */
using Microsoft.Maui.Controls;
using MiveZo.Services;
using System.Windows.Input;

namespace MiveZo.Controls;

public partial class TopBar : ContentView
{
    /// <summary>
    /// Any change to this value calls EnsureLogoVisible with forceReload, which assigns a new logo
    /// Source whether or not one is already set.
    /// </summary>
    public static readonly BindableProperty ShowHamburgerProperty =
        BindableProperty.Create(nameof(ShowHamburger), typeof(bool), typeof(TopBar), false,
            propertyChanged: (b, _, _) => ((TopBar)b).EnsureLogoVisible(forceReload: true));
    public static readonly BindableProperty HamburgerCommandProperty =
        BindableProperty.Create(nameof(HamburgerCommand), typeof(ICommand), typeof(TopBar));
    public static readonly BindableProperty LogoCommandProperty =
        BindableProperty.Create(nameof(LogoCommand), typeof(ICommand), typeof(TopBar));

    public static readonly BindableProperty SearchCommandProperty =
        BindableProperty.Create(nameof(SearchCommand), typeof(ICommand), typeof(TopBar));
    /// <summary>
    /// Defaults to an empty string, so the placeholder is not null unless it is explicitly set to
    /// null.
    /// </summary>
    public static readonly BindableProperty SearchPlaceholderProperty =
        BindableProperty.Create(nameof(SearchPlaceholder), typeof(string), typeof(TopBar), string.Empty);
    public static readonly BindableProperty SearchReturnTypeProperty =
        BindableProperty.Create(nameof(SearchReturnType), typeof(ReturnType), typeof(TopBar), ReturnType.Search);
    /// <summary>
    /// Defaults to true, so the search box shows unless it is turned off. A change sets
    /// SearchBorder.IsVisible directly, and the layout code never changes that visibility itself.
    /// </summary>
    public static readonly BindableProperty ShowSearchProperty =
        BindableProperty.Create(nameof(ShowSearch), typeof(bool), typeof(TopBar), true,
            propertyChanged: (b, _, _) => ((TopBar)b).ApplySearchVisibility());

    public static readonly BindableProperty ProfileCommandProperty =
        BindableProperty.Create(nameof(ProfileCommand), typeof(ICommand), typeof(TopBar));

    public static readonly BindableProperty TaxModeCommandProperty =
        BindableProperty.Create(nameof(TaxModeCommand), typeof(ICommand), typeof(TopBar));

    public bool ShowHamburger
    {
        get => (bool)GetValue(ShowHamburgerProperty);
        set => SetValue(ShowHamburgerProperty, value);
    }

    public ICommand HamburgerCommand
    {
        get => (ICommand)GetValue(HamburgerCommandProperty);
        set => SetValue(HamburgerCommandProperty, value);
    }

    public ICommand LogoCommand
    {
        get => (ICommand)GetValue(LogoCommandProperty);
        set => SetValue(LogoCommandProperty, value);
    }

    public ICommand SearchCommand
    {
        get => (ICommand)GetValue(SearchCommandProperty);
        set => SetValue(SearchCommandProperty, value);
    }

    public string SearchPlaceholder
    {
        get => (string)GetValue(SearchPlaceholderProperty);
        set => SetValue(SearchPlaceholderProperty, value);
    }

    public ReturnType SearchReturnType
    {
        get => (ReturnType)GetValue(SearchReturnTypeProperty);
        set => SetValue(SearchReturnTypeProperty, value);
    }

    public bool ShowSearch
    {
        get => (bool)GetValue(ShowSearchProperty);
        set => SetValue(ShowSearchProperty, value);
    }

    public ICommand ProfileCommand
    {
        get => (ICommand)GetValue(ProfileCommandProperty);
        set => SetValue(ProfileCommandProperty, value);
    }

    public ICommand TaxModeCommand
    {
        get => (ICommand)GetValue(TaxModeCommandProperty);
        set => SetValue(TaxModeCommandProperty, value);
    }

    /// <summary>
    /// Widths strictly below 600 use the compact layout. A width of exactly 600 counts as wide.
    /// </summary>
    private const double MobileBreakpoint = 600;
    /// <summary>
    /// Holds the last applied mode and starts as false, which means wide. Non-forced layout calls
    /// compare against it, and EnsureLogoVisible reads it to decide whether to resize the logo.
    /// </summary>
    private bool _isMobile;

    public TopBar()
    {
        InitializeComponent();
        // Re-apply logo, layout and search visibility once loaded and whenever the handler changes.
        Loaded += (_, _) => { EnsureLogoVisible(forceReload: true); ApplyMobileLayout(force: true); ApplySearchVisibility(); };
        // In both handlers the logo code runs before the forced layout. On a narrow first load the
        // logo is first sized 52x44, because _isMobile is still false, and ApplyMobileLayout then
        // shrinks it to 40x34.
        HandlerChanged += (_, _) => { EnsureLogoVisible(forceReload: true); ApplyMobileLayout(force: true); ApplySearchVisibility(); };
        // Size changes use the non-forced path, so the grid is rebuilt only when the mode actually
        // flips.
        SizeChanged += OnTopBarSizeChanged;
    }

    private void OnTopBarSizeChanged(object? sender, EventArgs e) => ApplyMobileLayout(false);

    private void ApplyMobileLayout(bool force)
    {
        // If the named elements are not available yet, the method returns and changes nothing, so
        // a later Loaded or HandlerChanged call can apply the layout.
        if (SearchBorder is null || DarkModeLabel is null || TopBarGrid is null) return;

        // The width comes from the window first, then from the view's own Width, then from its
        // parent. For example, with no window, a Width of 0 and a parent 480 wide, the width is
        // 480, which gives the mobile layout.
        double width = Window?.Width ?? -1;
        if (width <= 0)
        {
            width = Width > 0 ? Width : Parent is VisualElement parent ? parent.Width : -1;
        }

        // When no positive width is known, both the layout and _isMobile stay as they are.
        if (width <= 0) return;
        bool isMobile = width < MobileBreakpoint;
        // For example, when the width moves from 800 to 700, the mode stays wide and the method
        // returns. When it moves from 700 to 550, the mode becomes mobile and the grid is rebuilt.
        if (!force && isMobile == _isMobile) return;

        _isMobile = isMobile;

        // Compact mode puts the brand, theme/tax and actions clusters side by side on row 0, and
        // the search box spans all three columns on row 1.
        if (isMobile)
        {
            TopBarGrid.Padding = new Thickness(4, 4, 4, 2);
            TopBarGrid.RowSpacing = 2;
            TopBarGrid.ColumnSpacing = 4;
            // ColumnDefinitions is replaced with a new collection on every relayout, so the
            // columns match the mode just chosen.
            TopBarGrid.ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition (GridLength.Star),
                new ColumnDefinition (GridLength.Auto),
                new ColumnDefinition (GridLength.Auto),
            };
            Grid.SetRow(BrandCluster, 0);
            Grid.SetColumn(BrandCluster, 0);
            Grid.SetColumnSpan(BrandCluster, 1);
            BrandCluster.Spacing = 4;
            BrandCluster.Margin = new Thickness(-4, 0, 0, 0);
            BrandCluster.HorizontalOptions = LayoutOptions.Start;
            Grid.SetRow(ThemeTaxCluster, 0);
            Grid.SetColumn(ThemeTaxCluster, 1);
            Grid.SetColumnSpan(ThemeTaxCluster, 1);
            ThemeTaxCluster.Spacing = 4;
            ThemeTaxCluster.Margin = new Thickness(4, 0, 0, 0);
            DarkModeCluster.Margin = new Thickness(0, 0, -2, 0);
            Grid.SetRow(ActionsCluster, 0);
            Grid.SetColumn(ActionsCluster, 2);
            Grid.SetColumnSpan(ActionsCluster, 1);
            ActionsCluster.Spacing = 4;
            ActionsCluster.Margin = new Thickness(0);
            Grid.SetRow(SearchBorder, 1);
            Grid.SetColumn(SearchBorder, 0);
            Grid.SetColumnSpan(SearchBorder, 3);

            // The app name label shows only in compact mode, and the logo and its slot get the
            // smaller 40x34 and 44x40 sizes.
            if (AppNameLabel is not null) { AppNameLabel.IsVisible = true; AppNameLabel.FontSize = 12; }
            if (LogoImage is not null && LogoSlot is not null)
            {
                LogoImage.WidthRequest = 40;
                LogoImage.HeightRequest = 34;
                LogoSlot.WidthRequest = 44;
                LogoSlot.HeightRequest = 40;
            }

            HamburgerButton.HeightRequest = 40;
            HamburgerButton.WidthRequest = 40;

            // In compact mode the text labels are hidden and the tax badge shows only its compact
            // text, not the full value.
            DarkModeLabel.IsVisible = false;
            TaxModeLabel.IsVisible = false;
            TaxModeBadge.IsVisible = true;
            TaxModeBadge.Padding = new Thickness(6, 2);
            if (TaxModeBadgeValue is not null) TaxModeBadgeValue.IsVisible = false;
            if (TaxModeBadgeCompact is not null)
            {
                TaxModeBadgeCompact.IsVisible = true;
                TaxModeBadgeCompact.FontSize = 11;
            }

            // The sync status cluster is hidden on narrow widths and shown again in wide mode.
            SyncStatusCluster.IsVisible = false;
            DarkModeSwitchHost.WidthRequest = 44;
        }
        else
        {
            // Wide mode uses four columns on a single row, with the search box filling the
            // star-sized column 1 between the brand and the theme/tax cluster.
            TopBarGrid.Padding = new Thickness(10);
            TopBarGrid.RowSpacing = 8;
            TopBarGrid.ColumnSpacing = 10;
            TopBarGrid.ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition (GridLength.Auto),
                new ColumnDefinition (GridLength.Star),
                new ColumnDefinition (GridLength.Auto),
                new ColumnDefinition (GridLength.Auto),
            };
            Grid.SetRow(BrandCluster, 0);
            Grid.SetColumn(BrandCluster, 0);
            Grid.SetColumnSpan(BrandCluster, 1);
            BrandCluster.Spacing = 6;
            BrandCluster.Margin = new Thickness(0);
            BrandCluster.HorizontalOptions = LayoutOptions.Fill;
            Grid.SetRow(SearchBorder, 0);
            Grid.SetColumn(SearchBorder, 1);
            Grid.SetColumnSpan(SearchBorder, 1);
            Grid.SetRow(ThemeTaxCluster, 0);
            Grid.SetColumn(ThemeTaxCluster, 2);
            Grid.SetColumnSpan(ThemeTaxCluster, 1);
            ThemeTaxCluster.Spacing = 10;
            ThemeTaxCluster.Margin = new Thickness(0);
            DarkModeCluster.Margin = new Thickness(0);
            Grid.SetRow(ActionsCluster, 0);
            Grid.SetColumn(ActionsCluster, 3);
            Grid.SetColumnSpan(ActionsCluster, 1);
            ActionsCluster.Spacing = 12;
            ActionsCluster.Margin = new Thickness(0);

            if (AppNameLabel is not null) AppNameLabel.IsVisible = false;

            if (LogoImage is not null && LogoSlot is not null)
            {
                // These are the same 52x44 logo dimensions that EnsureLogoVisible restores when
                // the mode is not mobile.
                LogoImage.WidthRequest = 52;
                LogoImage.HeightRequest = 44;
                LogoSlot.WidthRequest = 56;
                LogoSlot.HeightRequest = 48;
            }

            HamburgerButton.HeightRequest = 52;
            HamburgerButton.WidthRequest = 52;

            DarkModeLabel.IsVisible = true;
            TaxModeLabel.IsVisible = true;
            TaxModeBadge.IsVisible = true;
            TaxModeBadge.Padding = new Thickness(10, 4);
            if (TaxModeBadgeValue is not null) TaxModeBadgeValue.IsVisible = true;
            if (TaxModeBadgeCompact is not null)
            {
                TaxModeBadgeCompact.IsVisible = false;
                TaxModeBadgeCompact.FontSize = 12;
            }

            SyncStatusCluster.IsVisible = true;
            DarkModeSwitchHost.WidthRequest = 44;
        }

        // The search box was just moved to another row or column, so ShowSearch is applied again
        // to keep its visibility in step with the property.
        ApplySearchVisibility();
    }

    private void ApplySearchVisibility()
    {
        if (SearchBorder is null) return;
        SearchBorder.IsVisible = ShowSearch;
    }

    /// <summary>
    /// Resets the logo's visibility and opacity on every call. In wide mode it restores the 52x44
    /// size. In mobile mode it leaves the sizes that ApplyMobileLayout set.
    /// </summary>
    private void EnsureLogoVisible(bool forceReload = false)
    {
        if (LogoImage is null) return;
        LogoImage.IsVisible = true;
        LogoImage.Opacity = 1;
        if (!_isMobile)
        {
            LogoImage.WidthRequest = 52;
            LogoImage.HeightRequest = 44;
        }

        // Only re-assign the Source when forced or when none is set yet.
        if (!forceReload && LogoImage.Source is not null) return;

        // Runs only when forced or when the image has no Source yet. Every Loaded, HandlerChanged
        // and ShowHamburger change takes this path.
        LogoImage.Source = BrandImages.CreateLogoSource();
    }

}
