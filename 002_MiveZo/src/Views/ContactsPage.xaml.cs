/*
 * Shows either the customers or the suppliers view inside TypeHost, chosen by the page state's
 * SelectedType, and binds that view to its matching state. A SelectedType change, each Loaded and
 * a repeated route change to Contacts all go through ShowSelectedType. The initialized flag is
 * shared by these paths: the first Loaded awaits the database load itself, and only after that
 * does ShowSelectedType start reloads. Leaving Customers, by switching type or unloading, makes
 * the customers state abandon a pending return.
 */
using Microsoft.Maui.Controls.Xaml;
using MiveZo.Controllers;
using MiveZo.Controls;
using MiveZo.Controls.Contacts;
using MiveZo.Services;

namespace MiveZo.Views;

public partial class ContactsPage : ContentView
{
    private readonly AppState appState;
    private readonly ContactsPageState pageState;
    private readonly CustomersState customersState;
    private readonly SuppliersState suppliersState;
    private readonly CustomersView customersView;
    private readonly SuppliersView suppliersView;

    /// <summary>
    /// Type shown by the last ShowSelectedType call, used to detect a switch away from Customers.
    /// </summary>
    private string previousType;
    private bool initialized;

    public ContactsPage(
        AppState appState,
        INavigationService navigation,
        ContactsPageState pageState,
        CustomersState customersState,
        SuppliersState suppliersState,
        CustomersView customersView,
        SuppliersView suppliersView)
    {
        InitializeComponent();

        this.appState = appState;
        this.pageState = pageState;
        this.customersState = customersState;
        this.suppliersState = suppliersState;
        this.customersView = customersView;
        this.suppliersView = suppliersView;

        BindingContext = pageState;

        pageState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ContactsPageState.SelectedType))
                ShowSelectedType();
        };

        Loaded += OnLoaded;
        // Coming from another route, Loaded takes the pending type and search. Showing Contacts
        // again (a global search hit while it is showing) sets the same cached page, so Loaded
        // does not run; they are taken here.
        var shownRoute = navigation.CurrentRoute;
        navigation.RouteChanged += (_, route) =>
        {
            var shownAgain = string.Equals(shownRoute, route, StringComparison.OrdinalIgnoreCase);
            shownRoute = route;
            // Requiring initialized keeps this path from loading before the first Loaded has run
            // its own awaited load.
            if (shownAgain && initialized && string.Equals(route, "Contacts", StringComparison.OrdinalIgnoreCase))
            {
                ApplyPendingContactType();
                ShowSelectedType();
            }
        };
        Unloaded += (_, _) => customersState.AbandonCustomerReturnIfNeeded();

        // Runs while initialized is still false, so it only sets the content and loads nothing.
        ShowSelectedType();
    }

    private async void OnLoaded(object sender, EventArgs e)
    {
        // Setting SelectedType here also raises PropertyChanged, which runs ShowSelectedType
        // before the explicit call below.
        ApplyPendingContactType();
        ShowSelectedType();

        // Later Loaded events stop here, because ShowSelectedType above has already started the
        // reload without awaiting it.
        if (initialized)
            return;

        initialized = true;

        if (pageState.IsCustomers)
        {
            await customersState.LoadFromDatabaseAsync();
            customersState.TryOpenNewCustomerFromBilling();
        }
        else if (pageState.IsSuppliers)
        {
            await suppliersState.LoadFromDatabaseAsync();
        }
    }

    private void ApplyPendingContactType()
    {
        if (!appState.TryTakePendingContactType(
            out string contactType))
            return;

        // A pending type that is not in Types is taken and dropped, and the selection stays as it
        // was.
        if (pageState.Types.Contains(contactType))
            pageState.SelectedType = contactType;
    }

    private void ShowSelectedType()
    {
        if (string.Equals(previousType, "Customers", StringComparison.Ordinal)
            && !pageState.IsCustomers)
        {
            customersState.AbandonCustomerReturnIfNeeded();
        }

        // Any type other than the two known names falls back to the customers view and state.
        View content = pageState.SelectedType switch
        {
            "Customers" => customersView,
            "Suppliers" => suppliersView,
            _ => customersView
        };

        content.BindingContext = pageState.SelectedType switch
        {
            "Customers" => customersState,
            "Suppliers" => suppliersState,
            _ => customersState
        };

        TypeHost.Content = content;
        previousType = pageState.SelectedType;

        if (!initialized)
            return;

        if (pageState.IsCustomers)
        {
            _ = customersState.LoadFromDatabaseAsync();
            customersState.TryOpenNewCustomerFromBilling();
        }
        else if (pageState.IsSuppliers)
        {
            _ = suppliersState.LoadFromDatabaseAsync();
        }
    }
}
