/*
 * Builds a misc income/expense screen in code: a status message, then a card holding type choice,
 * date range, Find and Add, a transaction list with Edit and Delete, and an edit form. Every
 * control binds by name to properties and commands on the inherited BindingContext, so behaviour
 * lives in that object. Desktop and mobile toolbars carry the same bindings, and a width-based
 * visual state group shows one and hides the other. The ShowList and ShowEditForm bindings decide
 * which section is visible.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Xaml.Internals;
using Microsoft.Maui.Graphics;
using MiveZo.Controls.Common;
using MiveZo.Controls.StateTriggers;

namespace MiveZo.Controls.Billing;

public partial class MiscTransactionView : ContentView
{
	/// <summary>
	/// Points at this view itself, registered under the name Root.
	/// </summary>
	private ContentView Root;
	/// <summary>
	/// Shown from width 600 up. Visual state setters find it by its registered name.
	/// </summary>
	private Grid DesktopToolbar;
	private VerticalStackLayout MobileToolbar;

	/// <summary>
	/// Names must be registered before the Breakpoints setters use them. Both toolbars start
	/// desktop-first until a trigger fires.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNullAttribute("Root")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNullAttribute("DesktopToolbar")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNullAttribute("MobileToolbar")]
	private void InitializeComponent()
	{
		var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
		NameScope.SetNameScope(this, nameScope);
		nameScope.RegisterName("Root", this);
		if (StyleId is null)
			StyleId = "Root";

		var desktopToolbar = new Grid();
		nameScope.RegisterName("DesktopToolbar", desktopToolbar);
		if (desktopToolbar.StyleId is null)
			desktopToolbar.StyleId = "DesktopToolbar";

		var mobileToolbar = new VerticalStackLayout();
		nameScope.RegisterName("MobileToolbar", mobileToolbar);
		if (mobileToolbar.StyleId is null)
			mobileToolbar.StyleId = "MobileToolbar";

		Root = this;
		DesktopToolbar = desktopToolbar;
		MobileToolbar = mobileToolbar;

		var scrollView = new ScrollView();
		var content = new VerticalStackLayout
		{
			Spacing = 16d,
			Padding = new Thickness(0d, 0d, 0d, 16d),
		};

		// Breakpoints: phone width below 600, tablet/desktop from 600 up.
		var mobileTrigger = new AdaptiveWidthTrigger();
		mobileTrigger.SetValue(AdaptiveWidthTrigger.TargetProperty, this);
		mobileTrigger.SetValue(AdaptiveWidthTrigger.MinWidthProperty, 0d);
		mobileTrigger.SetValue(AdaptiveWidthTrigger.MaxWidthProperty, 600d);
		var mobileState = new VisualState { Name = "Mobile" };
		mobileState.StateTriggers.Add(mobileTrigger);
		mobileState.Setters.Add(new Setter { TargetName = "DesktopToolbar", Property = VisualElement.IsVisibleProperty, Value = false });
		mobileState.Setters.Add(new Setter { TargetName = "MobileToolbar", Property = VisualElement.IsVisibleProperty, Value = true });

		var tabletDesktopTrigger = new AdaptiveWidthTrigger();
		tabletDesktopTrigger.SetValue(AdaptiveWidthTrigger.TargetProperty, this);
		tabletDesktopTrigger.SetValue(AdaptiveWidthTrigger.MinWidthProperty, 600d);
		tabletDesktopTrigger.SetValue(AdaptiveWidthTrigger.MaxWidthProperty, 99999d);
		var tabletDesktopState = new VisualState { Name = "TabletDesktop" };
		tabletDesktopState.StateTriggers.Add(tabletDesktopTrigger);
		tabletDesktopState.Setters.Add(new Setter { TargetName = "DesktopToolbar", Property = VisualElement.IsVisibleProperty, Value = true });
		tabletDesktopState.Setters.Add(new Setter { TargetName = "MobileToolbar", Property = VisualElement.IsVisibleProperty, Value = false });

		var breakpoints = new VisualStateGroup { Name = "Breakpoints" };
		breakpoints.States.Add(mobileState);
		breakpoints.States.Add(tabletDesktopState);
		var visualStateGroups = new VisualStateGroupList();
		visualStateGroups.Add(breakpoints);
		VisualStateManager.SetVisualStateGroups(content, visualStateGroups);

		var statusMessage = new StatusMessageView();
		statusMessage.SetBinding(StatusMessageView.MessageProperty, new Binding("StatusMessage"));
		statusMessage.SetBinding(StatusMessageView.IsErrorProperty, new Binding("StatusIsError"));
		content.Children.Add(statusMessage);

		var card = new Frame();
		card.SetValue(VisualElement.StyleProperty, Application.Current.Resources["CardFrameStyle"]);

		var cardContent = new VerticalStackLayout { Spacing = 12d };

		var title = new Label
		{
			Text = "Misc income / expense",
			FontSize = 18d,
			FontAttributes = FontAttributes.Bold,
		};
		cardContent.Children.Add(title);

		// Desktop toolbar
		desktopToolbar.ColumnDefinitions = new ColumnDefinitionCollection(
			new ColumnDefinition(GridLength.Auto),
			new ColumnDefinition(GridLength.Auto),
			new ColumnDefinition(GridLength.Star),
			new ColumnDefinition(GridLength.Auto),
			new ColumnDefinition(GridLength.Auto),
			new ColumnDefinition(new GridLength(88d)),
			new ColumnDefinition(new GridLength(88d)));
		desktopToolbar.ColumnSpacing = 10d;
		desktopToolbar.RowSpacing = 4d;
		desktopToolbar.IsVisible = true;

		var desktopIncome = new RadioButton
		{
			Content = "Income",
			GroupName = "MiscType",
			VerticalOptions = LayoutOptions.Center,
		};
		Grid.SetColumn(desktopIncome, 0);
		desktopIncome.SetBinding(RadioButton.IsCheckedProperty, new Binding("IsIncome", BindingMode.TwoWay));
		desktopToolbar.Children.Add(desktopIncome);

		var desktopExpense = new RadioButton
		{
			Content = "Expense",
			GroupName = "MiscType",
			VerticalOptions = LayoutOptions.Center,
		};
		Grid.SetColumn(desktopExpense, 1);
		desktopExpense.SetBinding(RadioButton.IsCheckedProperty, new Binding("IsExpense", BindingMode.TwoWay));
		desktopToolbar.Children.Add(desktopExpense);

		var desktopFrom = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto)),
			ColumnSpacing = 8d,
			VerticalOptions = LayoutOptions.Center,
		};
		Grid.SetColumn(desktopFrom, 3);
		var desktopFromLabel = new Label { Text = "From", FontSize = 12d, VerticalOptions = LayoutOptions.Center };
		SetSecondaryTextColor(desktopFromLabel);
		desktopFrom.Children.Add(desktopFromLabel);
		var desktopFromDate = new DatePicker();
		Grid.SetColumn(desktopFromDate, 1);
		desktopFromDate.SetBinding(DatePicker.DateProperty, new Binding("FromDate"));
		desktopFromDate.SetBinding(DatePicker.FormatProperty, new Binding("DatePickerFormat"));
		desktopFrom.Children.Add(desktopFromDate);
		desktopToolbar.Children.Add(desktopFrom);

		var desktopTo = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto)),
			ColumnSpacing = 8d,
			VerticalOptions = LayoutOptions.Center,
		};
		Grid.SetColumn(desktopTo, 4);
		var desktopToLabel = new Label { Text = "To", FontSize = 12d, VerticalOptions = LayoutOptions.Center };
		SetSecondaryTextColor(desktopToLabel);
		desktopTo.Children.Add(desktopToLabel);
		var desktopToDate = new DatePicker();
		Grid.SetColumn(desktopToDate, 1);
		desktopToDate.SetBinding(DatePicker.DateProperty, new Binding("ToDate"));
		desktopToDate.SetBinding(DatePicker.FormatProperty, new Binding("DatePickerFormat"));
		desktopTo.Children.Add(desktopToDate);
		desktopToolbar.Children.Add(desktopTo);

		var desktopFind = new Button { Text = "Find" };
		Grid.SetColumn(desktopFind, 5);
		desktopFind.SetBinding(Button.CommandProperty, new Binding("FindCommand"));
		desktopFind.SetValue(VisualElement.BackgroundColorProperty, Application.Current.Resources["Primary"]);
		desktopFind.WidthRequest = 88d;
		desktopFind.HeightRequest = 44d;
		desktopFind.VerticalOptions = LayoutOptions.Center;
		desktopToolbar.Children.Add(desktopFind);

		var desktopAdd = new Button { Text = "Add" };
		Grid.SetColumn(desktopAdd, 6);
		desktopAdd.SetBinding(Button.CommandProperty, new Binding("NewCommand"));
		desktopAdd.BackgroundColor = Color.FromArgb("#16A34A");
		desktopAdd.WidthRequest = 88d;
		desktopAdd.HeightRequest = 44d;
		desktopAdd.VerticalOptions = LayoutOptions.Center;
		desktopToolbar.Children.Add(desktopAdd);

		cardContent.Children.Add(desktopToolbar);

		// Mobile toolbar
		mobileToolbar.Spacing = 10d;
		mobileToolbar.IsVisible = false;

		var mobileType = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 8d,
		};
		var mobileIncome = new RadioButton
		{
			Content = "Income",
			GroupName = "MiscTypeMobile",
			VerticalOptions = LayoutOptions.Center,
		};
		mobileIncome.SetBinding(RadioButton.IsCheckedProperty, new Binding("IsIncome", BindingMode.TwoWay));
		mobileType.Children.Add(mobileIncome);
		var mobileExpense = new RadioButton
		{
			Content = "Expense",
			GroupName = "MiscTypeMobile",
			VerticalOptions = LayoutOptions.Center,
		};
		Grid.SetColumn(mobileExpense, 1);
		mobileExpense.SetBinding(RadioButton.IsCheckedProperty, new Binding("IsExpense", BindingMode.TwoWay));
		mobileType.Children.Add(mobileExpense);
		mobileToolbar.Children.Add(mobileType);

		var mobileDates = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 8d,
		};
		var mobileFrom = new VerticalStackLayout { Spacing = 2d };
		var mobileFromLabel = new Label { Text = "From", FontSize = 12d };
		SetSecondaryTextColor(mobileFromLabel);
		mobileFrom.Children.Add(mobileFromLabel);
		var mobileFromDate = new DatePicker();
		mobileFromDate.SetBinding(DatePicker.DateProperty, new Binding("FromDate"));
		mobileFromDate.SetBinding(DatePicker.FormatProperty, new Binding("DatePickerFormat"));
		mobileFrom.Children.Add(mobileFromDate);
		mobileDates.Children.Add(mobileFrom);

		var mobileTo = new VerticalStackLayout { Spacing = 2d };
		Grid.SetColumn(mobileTo, 1);
		var mobileToLabel = new Label { Text = "To", FontSize = 12d };
		SetSecondaryTextColor(mobileToLabel);
		mobileTo.Children.Add(mobileToLabel);
		var mobileToDate = new DatePicker();
		mobileToDate.SetBinding(DatePicker.DateProperty, new Binding("ToDate"));
		mobileToDate.SetBinding(DatePicker.FormatProperty, new Binding("DatePickerFormat"));
		mobileTo.Children.Add(mobileToDate);
		mobileDates.Children.Add(mobileTo);
		mobileToolbar.Children.Add(mobileDates);

		var mobileActions = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 8d,
		};
		var mobileFind = new Button { Text = "Find" };
		mobileFind.SetBinding(Button.CommandProperty, new Binding("FindCommand"));
		mobileFind.SetValue(VisualElement.BackgroundColorProperty, Application.Current.Resources["Primary"]);
		mobileFind.HeightRequest = 44d;
		mobileActions.Children.Add(mobileFind);
		var mobileAdd = new Button { Text = "Add" };
		Grid.SetColumn(mobileAdd, 1);
		mobileAdd.SetBinding(Button.CommandProperty, new Binding("NewCommand"));
		mobileAdd.BackgroundColor = Color.FromArgb("#16A34A");
		mobileAdd.HeightRequest = 44d;
		mobileActions.Children.Add(mobileAdd);
		mobileToolbar.Children.Add(mobileActions);

		cardContent.Children.Add(mobileToolbar);

		// Transaction list
		var listSection = new VerticalStackLayout { Spacing = 12d };
		listSection.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowList"));

		var listTitle = new Label { FontAttributes = FontAttributes.Bold };
		listTitle.SetBinding(Label.TextProperty, new Binding("TypeLabel", stringFormat: "{0} in date range"));
		listSection.Children.Add(listTitle);

		var transactionList = new CollectionView
		{
			SelectionMode = SelectionMode.Single,
			HeightRequest = 240d,
		};
		transactionList.SetBinding(ItemsView.ItemsSourceProperty, new Binding("Transactions"));
		transactionList.SetBinding(SelectableItemsView.SelectedItemProperty, new Binding("SelectedTransaction"));

		var emptyLabel = new Label
		{
			Text = "No transactions in this date range. Adjust dates and tap Find, or Add to create one.",
			FontSize = 13d,
			Margin = new Thickness(0d, 12d),
			HorizontalOptions = LayoutOptions.Center,
		};
		SetSecondaryTextColor(emptyLabel);
		transactionList.EmptyView = emptyLabel;

		transactionList.ItemTemplate = new DataTemplate(LoadDataTemplate);
		listSection.Children.Add(transactionList);

		var listActions = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 8d,
		};
		var editButton = new Button { Text = "Edit" };
		editButton.SetBinding(Button.CommandProperty, new Binding("EditCommand"));
		listActions.Children.Add(editButton);
		var deleteButton = new Button { Text = "Delete" };
		Grid.SetColumn(deleteButton, 1);
		deleteButton.SetBinding(Button.CommandProperty, new Binding("DeleteCommand"));
		deleteButton.BackgroundColor = Color.FromArgb("#DC2626");
		listActions.Children.Add(deleteButton);
		listSection.Children.Add(listActions);

		cardContent.Children.Add(listSection);

		// Edit form
		var editForm = new VerticalStackLayout { Spacing = 10d };
		editForm.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowEditForm"));

		var editTitle = new Label { FontAttributes = FontAttributes.Bold };
		editTitle.SetBinding(Label.TextProperty, new Binding("EditFormTitle"));
		editForm.Children.Add(editTitle);

		var transactionIdEntry = new Entry { Placeholder = "Transaction ID", IsReadOnly = true };
		transactionIdEntry.SetBinding(Entry.TextProperty, new Binding("TransactionId"));
		editForm.Children.Add(transactionIdEntry);

		var miscItemPicker = new Picker { Title = "Misc item" };
		miscItemPicker.SetBinding(Picker.ItemsSourceProperty, new Binding("MiscItems"));
		miscItemPicker.ItemDisplayBinding = new Binding("Name");
		miscItemPicker.SetBinding(Picker.SelectedItemProperty, new Binding("SelectedMiscItem"));
		editForm.Children.Add(miscItemPicker);

		var amountEntry = new Entry { Placeholder = "Amount", Keyboard = Keyboard.Numeric };
		amountEntry.SetBinding(Entry.TextProperty, new Binding("AmountText"));
		editForm.Children.Add(amountEntry);

		var descriptionEntry = new Entry { Placeholder = "Description" };
		descriptionEntry.SetBinding(Entry.TextProperty, new Binding("Description"));
		editForm.Children.Add(descriptionEntry);

		var dateRow = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 8d,
		};
		var dateLabel = new Label { Text = "Date", FontSize = 12d, VerticalOptions = LayoutOptions.Center };
		SetSecondaryTextColor(dateLabel);
		dateRow.Children.Add(dateLabel);
		var transactionDate = new DatePicker();
		Grid.SetColumn(transactionDate, 1);
		transactionDate.SetBinding(DatePicker.DateProperty, new Binding("TransactionDate"));
		transactionDate.SetBinding(DatePicker.FormatProperty, new Binding("DatePickerFormat"));
		dateRow.Children.Add(transactionDate);
		editForm.Children.Add(dateRow);

		var formActions = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 8d,
		};
		var saveButton = new Button { Text = "Save" };
		saveButton.SetBinding(Button.CommandProperty, new Binding("SaveCommand"));
		saveButton.BackgroundColor = Color.FromArgb("#16A34A");
		formActions.Children.Add(saveButton);
		var cancelButton = new Button { Text = "Cancel" };
		Grid.SetColumn(cancelButton, 1);
		cancelButton.SetBinding(Button.CommandProperty, new Binding("CancelCommand"));
		formActions.Children.Add(cancelButton);
		editForm.Children.Add(formActions);

		cardContent.Children.Add(editForm);

		card.Content = cardContent;
		content.Children.Add(card);
		scrollView.Content = content;
		Content = scrollView;
	}

	/// <summary>
	/// One row of the transaction list (MiscTransactionListItem); the selected row is highlighted.
	/// </summary>
	private static object LoadDataTemplate()
	{
		var row = new Frame { Margin = new Thickness(0d, 4d), Padding = new Thickness(12d) };
		// Reads IsSelected from each list item and applies blue fill and border while it is true.
		var highlight = new DataTrigger(typeof(Frame)) { Binding = new Binding("IsSelected"), Value = true };
		highlight.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#DBEAFE") });
		highlight.Setters.Add(new Setter { Property = Microsoft.Maui.Controls.Frame.BorderColorProperty, Value = Color.FromArgb("#2563EB") });
		row.Triggers.Add(highlight);

		var grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
			RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)),
			ColumnSpacing = 8d,
		};
		var name = new Label { FontAttributes = FontAttributes.Bold };
		name.SetBinding(Label.TextProperty, new Binding("MiscItemName"));
		grid.Children.Add(name);
		var amount = new Label { FontAttributes = FontAttributes.Bold };
		Grid.SetColumn(amount, 1);
		// Shows two decimals, so an Amount of 12.5 reads 12.50.
		amount.SetBinding(Label.TextProperty, new Binding("Amount", stringFormat: "{0:0.00}"));
		grid.Children.Add(amount);
		var details = new HorizontalStackLayout { Spacing = 12d };
		Grid.SetRow(details, 1);
		Grid.SetColumnSpan(details, 2);
		var id = new Label { FontSize = 12d };
		id.SetBinding(Label.TextProperty, new Binding("TransactionId"));
		details.Children.Add(id);
		var date = new Label { FontSize = 12d };
		date.SetBinding(Label.TextProperty, new Binding("TransactionDate"));
		details.Children.Add(date);
		var description = new Label { FontSize = 12d };
		SetSecondaryTextColor(description);
		description.SetBinding(Label.TextProperty, new Binding("Description"));
		details.Children.Add(description);
		grid.Children.Add(details);

		row.Content = grid;
		return row;
	}

	private static void SetSecondaryTextColor(Label label)
	{
		var themeColor = new AppThemeBindingExtension
		{
			Light = new DynamicResource("TextSecondaryLight"),
			Dark = new DynamicResource("TextSecondaryDark"),
		};
		// Tells the theme extension which label and property it targets, so it can build the
		// binding.
		var services = new XamlServiceProvider();
		services.Add(typeof(IProvideValueTarget), new SimpleValueTargetProvider(new object[] { label }, Label.TextColorProperty, null, false));
		// The binding switches between the light and dark secondary text resources as the app
		// theme changes.
		label.SetBinding(Label.TextColorProperty, ((IMarkupExtension<BindingBase>)themeColor).ProvideValue(services));
	}
}
