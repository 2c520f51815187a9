/*
 * Gives a text entry a suggestions panel built from ItemsSource. A private string collection is
 * bound once to SuggestionsList and rebuilt in place by RefreshFilteredItems. The chevron toggles
 * the panel, and opening it refilters with the current text. While the panel is open, any text
 * change refilters it. Picking a suggestion writes Text, closes the panel and unfocuses the entry.
 * isExpanded and suppressFilter decide when the text handlers refilter.
 */
using System.Collections.ObjectModel;
using System.Collections;
using Microsoft.Maui.Controls;

namespace MiveZo.Controls;

/// <summary>
/// Material-style combobox: editable text field with a suggestions list anchored below it.
/// Shows all items when the chevron is tapped (empty filter) and filters as the user types.
/// </summary>
public partial class EditableDropDown : ContentView
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(
        nameof(Text),
        typeof(string),
        typeof(EditableDropDown),
        default(string),
        BindingMode.TwoWay,
        propertyChanged: OnTextPropertyChanged);

    public static readonly BindableProperty PlaceholderProperty = BindableProperty.Create(
        nameof(Placeholder),
        typeof(string),
        typeof(EditableDropDown),
        default(string));

    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
        nameof(ItemsSource),
        typeof(IList),
        typeof(EditableDropDown),
        default(IList),
        propertyChanged: static (_, _, _) => { });

    private readonly ObservableCollection<string> filteredItems = new();

    /// <summary>
    /// Set only while a picked suggestion is written to Text, so that assignment does not refilter
    /// the list it came from.
    /// </summary>
    private bool suppressFilter;
    /// <summary>
    /// Mirrors SuggestionsPanel visibility; typing refilters only while this is true.
    /// </summary>
    private bool isExpanded;

    public EditableDropDown()
    {
        InitializeComponent();
        // Bound once here; later refreshes clear and refill this same collection, and its change
        // notifications update the list.
        SuggestionsList.ItemsSource = filteredItems;
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>
    /// Floating-label style placeholder shown inside the outlined field (Material)
    /// on the upper-left border notch.
    /// </summary>
    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public IList ItemsSource
    {
        get => (IList)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    private static void OnTextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // Covers Text set through a binding, while OnEntryTextChanged covers typing; one edit may
        // trigger both.
        if (bindable is EditableDropDown control && control.isExpanded && !control.suppressFilter)
            control.RefreshFilteredItems();
    }

    private void OnEntryTextChanged(object sender, TextChangedEventArgs e)
    {
        if (isExpanded && !suppressFilter)
            RefreshFilteredItems();
    }

    private void OnEntryFocused(object sender, FocusEventArgs e)
    {
        // Never auto-expand on focus — the user must tap the chevron to see the list.
    }

    private void OnEntryUnfocused(object sender, FocusEventArgs e)
    {
        // Defer collapse so a tap on the chevron/suggestions lands before the list hides.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(150), () =>
        {
            // Collapses only if focus has not returned to the entry within 150 ms, e.g. after the
            // chevron's Focus call.
            if (InnerEntry?.IsFocused != true)
                SetExpanded(false);
        });
    }

    private void OnChevronTapped(object sender, TappedEventArgs e)
    {
        if (isExpanded)
        {
            SetExpanded(false);
            return;
        }

        RefreshFilteredItems(showAllWhenEmptyQuery: true);
        SetExpanded(true);
        InnerEntry?.Focus();
    }

    private void OnSuggestionSelected(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.Cast<object>().FirstOrDefault() is not string selected)
            return;

        suppressFilter = true;
        Text = selected;
        suppressFilter = false;

        // Clearing the selection raises SelectionChanged again with no string, which the guard
        // above ignores.
        SuggestionsList.SelectedItem = null;
        SetExpanded(false);
        InnerEntry?.Unfocus();
    }

    private void SetExpanded(bool expanded)
    {
        isExpanded = expanded;
        if (SuggestionsPanel is not null)
            SuggestionsPanel.IsVisible = expanded;
    }

    private void RefreshFilteredItems(bool showAllWhenEmptyQuery = false)
    {
        filteredItems.Clear();

        if (ItemsSource is null)
            return;

        // Example: items "Apple", "banana", null and "" with Text " an " give the query "an", so
        // only "banana" is added. An empty query adds every non-empty item whatever
        // showAllWhenEmptyQuery is.
        var query = (Text ?? "").Trim();
        var showAll = showAllWhenEmptyQuery && query.Length == 0;

        foreach (var item in ItemsSource)
        {
            // Null items and items whose ToString is empty are skipped, so they never appear as
            // suggestions.
            var text = item?.ToString() ?? "";

            if (text.Length == 0)
                continue;

            if (showAll || query.Length == 0 || text.Contains(query, StringComparison.OrdinalIgnoreCase))
                filteredItems.Add(text);
        }
    }
}
