/*
 * Places caller-supplied toolbar and body views into two hosts, and keeps the footer panel and
 * both hosted views on the layout's own binding context. Setting either property swaps that host's
 * content, hides the host when the value is not a View, and copies the current context onto the
 * new view. The context is pushed to the children again on Loaded and on every binding-context
 * change, so views assigned before a context exists still receive it later.
 */
using Microsoft.Maui.Controls;
namespace MiveZo.Controls.Reports;
public partial class ReportPageLayout : ContentView
{
    public static readonly BindableProperty ToolbarContentProperty =
        BindableProperty.Create(nameof(ToolbarContent), typeof(View), typeof(ReportPageLayout), propertyChanged: OnToolbarContentChanged);
    public static readonly BindableProperty ReportContentProperty =
        BindableProperty.Create(nameof(ReportContent), typeof(View), typeof(ReportPageLayout), propertyChanged: OnReportContentChanged);
    public ReportPageLayout()
    {
        InitializeComponent();
        // Re-applies the context once the view is loaded, in case the context was set before the
        // children were hosted.
        Loaded += OnLoaded;
    }
    private void OnLoaded(object? sender, EventArgs e)
    {
        ApplyBindingContextToChildren();
    }
    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        ApplyBindingContextToChildren();
    }
    /// <summary>
    /// Hosts whose Content is null or not a View are skipped, but the footer is always updated.
    /// </summary>
    private void ApplyBindingContextToChildren()
    {
        FooterPanel.BindingContext = BindingContext;
        if (ToolbarHost.Content is View toolbarView)
        {
            toolbarView.BindingContext = BindingContext;
        }
        if (BodyHost.Content is View bodyView)
        {
            bodyView.BindingContext = BindingContext;
        }
    }
    public View? ToolbarContent
    {
        get => (View?)GetValue(ToolbarContentProperty);
        set => SetValue(ToolbarContentProperty, value);
    }
    public View? ReportContent
    {
        get => (View?)GetValue(ReportContentProperty);
        set => SetValue(ReportContentProperty, value);
    }
    private static void OnToolbarContentChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not ReportPageLayout layout)
        {
            return;
        }
        layout.ToolbarHost.Content = newValue as View;
        // A null value hides the toolbar host, so an empty toolbar takes up no space.
        layout.ToolbarHost.IsVisible = newValue is View;
        if (newValue is View newView)
        {
            newView.BindingContext = layout.BindingContext;
        }
    }
    private static void OnReportContentChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not ReportPageLayout layout)
        {
            return;
        }
        // Follows the same rules as the toolbar: the value is hosted, the host is hidden when the
        // value is null, and the new view gets the current context.
        layout.BodyHost.Content = newValue as View;
        layout.BodyHost.IsVisible = newValue is View;
        if (newValue is View newView)
        {
            newView.BindingContext = layout.BindingContext;
        }
    }
}
