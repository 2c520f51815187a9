/*
 * Shows one report at a time inside TypeHost, chosen from the report type selected in the page
 * state. The constructor keeps the injected state and view objects, binds the page to its page
 * state, and listens for Loaded and for property changes. On load, a report type taken from the
 * app state is selected if the page lists it, pending sub-types are applied, and the matching view
 * is shown. Later changes to SelectedType repeat the last two steps. Each named type starts its
 * state's LoadAsync without awaiting it; any other type falls back to the shared slice view.
 */
using System.ComponentModel;
using MiveZo.Controllers;
using MiveZo.Controls.Reports;

namespace MiveZo.Views;

public partial class ReportsPage : ContentView
{
	private readonly AppState appState;
	private readonly ReportsPageState pageState;
	private readonly ReportSliceState sliceState;
	private readonly DailySummaryReportState dailySummaryState;
	private readonly PrintPosReceiptsReportState printReceiptsState;
	private readonly AccountsSummaryReportState accountsSummaryState;
	private readonly TaxReportState taxReportState;
	private readonly StatisticsReportState statisticsReportState;
	private readonly CustomerReportState customerReportState;
	private readonly InventoryReportState inventoryReportState;
	private readonly TransactionReportState transactionReportState;

	/// <summary>
	/// Each view is one instance for the page's lifetime and is given a new binding context each
	/// time it is shown.
	/// </summary>
	private readonly ReportSliceView       reportSliceView;
	private readonly DailySummaryReportView dailySummaryReportView;
	private readonly PrintPosReceiptsReportView printPosReceiptsReportView;
	private readonly AccountsSummaryReportView accountsSummaryReportView;
	private readonly TaxReportView taxReportView;
	private readonly StatisticsReportView statisticsReportView;
	private readonly CustomerReportView customerReportView;
	private readonly InventoryReportView inventoryReportView;
	private readonly TransactionReportView transactionReportView;

	public ReportsPage(
		AppState appState,
		ReportsPageState pageState,
		ReportSliceState sliceState,
		DailySummaryReportState dailySummaryState,
		PrintPosReceiptsReportState printReceiptsState,
		AccountsSummaryReportState accountsSummaryState,
		TaxReportState taxReportState,
		StatisticsReportState statisticsReportState,
		CustomerReportState customerReportState,
		InventoryReportState inventoryReportState,
		TransactionReportState transactionReportState,
		ReportSliceView       reportSliceView,
		DailySummaryReportView dailySummaryReportView,
		PrintPosReceiptsReportView printPosReceiptsReportView,
		AccountsSummaryReportView accountsSummaryReportView,
		TaxReportView taxReportView,
		StatisticsReportView statisticsReportView,
		CustomerReportView customerReportView,
		InventoryReportView inventoryReportView,
		TransactionReportView transactionReportView)
	{
		InitializeComponent();

		this.appState = appState;
		this.pageState = pageState;
		this.sliceState = sliceState;
		this.dailySummaryState = dailySummaryState;
		this.printReceiptsState = printReceiptsState;
		this.accountsSummaryState = accountsSummaryState;
		this.taxReportState = taxReportState;
		this.statisticsReportState = statisticsReportState;
		this.customerReportState = customerReportState;
		this.inventoryReportState = inventoryReportState;
		this.transactionReportState = transactionReportState;
		this.reportSliceView = reportSliceView;
		this.dailySummaryReportView = dailySummaryReportView;
		this.printPosReceiptsReportView = printPosReceiptsReportView;
		this.accountsSummaryReportView = accountsSummaryReportView;
		this.taxReportView = taxReportView;
		this.statisticsReportView = statisticsReportView;
		this.customerReportView = customerReportView;
		this.inventoryReportView = inventoryReportView;
		this.transactionReportView = transactionReportView;

		BindingContext = pageState;
		// Every property change on the page state arrives here, but only SelectedType changes
		// cause a view switch.
		pageState.PropertyChanged += OnPageStatePropertyChanged;
		Loaded += OnPageLoaded;
	}

	private void OnPageLoaded(object sender, EventArgs e)
	{
		// The pending type is applied first, so the sub-type and view steps work from the type it
		// selects.
		ApplyPendingReportType();
		ApplyPendingReportSubTypes();
		ShowSelectedType();
	}

	private void OnPageStatePropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName != nameof(ReportsPageState.SelectedType))
			return;
		ApplyPendingReportSubTypes();
		ShowSelectedType();
	}

	private void ApplyPendingReportType()
	{
		// When no pending type is available, the existing selection is kept.
		if (!appState.TryTakePendingReportType(out var report))
			return;
		// A pending type not found in Types is taken but ignored, so the selection stays as it
		// was.
		if (pageState.Types.Contains(report))
			pageState.SelectedType = report;
	}

	private void ApplyPendingReportSubTypes()
	{
		// The four states with sub-types each apply their own pending sub-type. ShowSelectedType
		// calls this again for the state it is about to show.
		inventoryReportState.ApplyPendingSubType();
		transactionReportState.ApplyPendingSubType();
		customerReportState.ApplyPendingSubType();
		taxReportState.ApplyPendingSubType();
	}

	private void ShowSelectedType()
	{
		switch (pageState.SelectedType)
		{
			// Each label must match an entry in Types exactly, or the selection falls through to
			// the default case. The load task is discarded, so the view is shown before loading
			// finishes.
			case "Daily Summary":          _ = dailySummaryState.LoadAsync();              View(dailySummaryReportView,     dailySummaryState);             break;
			case "Print POS Receipts":     _ = printReceiptsState.LoadAsync();             View(printPosReceiptsReportView, printReceiptsState);           break;
			case "Accounts Summary":       _ = accountsSummaryState.LoadAsync();           View(accountsSummaryReportView,  accountsSummaryState);         break;
			case "Tax":                    taxReportState.ApplyPendingSubType();       _ = taxReportState.LoadAsync();         View(taxReportView,         taxReportState);       break;
			case "Statistics":             _ = statisticsReportState.LoadAsync();          View(statisticsReportView,       statisticsReportState);         break;
			case "Customer | Supplier":    customerReportState.ApplyPendingSubType();  _ = customerReportState.LoadAsync();    View(customerReportView,    customerReportState);  break;
			case "Inventory":              inventoryReportState.ApplyPendingSubType(); _ = inventoryReportState.LoadAsync();    View(inventoryReportView,   inventoryReportState); break;
			case "Transaction":            transactionReportState.ApplyPendingSubType(); _ = transactionReportState.LoadAsync(); View(transactionReportView, transactionReportState); break;
			// Any other type, such as a label not listed above, goes to the slice state, which
			// sets itself up from the type name.
			default:
				sliceState.ApplyReportType(pageState.SelectedType);
				View(reportSliceView, sliceState);
				break;
		}
	}

	private void View(View view, object context)
	{
		// Content is cleared before the binding context changes, so the same view instance is
		// detached and then added again rather than rebound in place.
		TypeHost.Content = null;
		view.BindingContext = context;
		TypeHost.Content = view;

		// Picker bindings are refreshed only after the view is attached. The daily summary state
		// and the slice state have no case here, so nothing is refreshed for them.
		switch (context)
		{
			case TransactionReportState state: state.RefreshSubTypePickerBindings(); break;
			case CustomerReportState state:    state.RefreshSubTypePickerBindings(); break;
			case InventoryReportState state:   state.RefreshSubTypePickerBindings(); break;
			case TaxReportState state:         state.RefreshSubTypePickerBindings(); break;
			case PrintPosReceiptsReportState state: state.RefreshSubTypePickerBindings(); break;
			case AccountsSummaryReportState state:  state.RefreshSubTypePickerBindings(); break;
			case StatisticsReportState state:  state.RefreshSubTypePickerBindings(); break;
		}
	}
}
