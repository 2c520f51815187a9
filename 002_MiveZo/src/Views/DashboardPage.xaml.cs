/*
 * Shows the dashboard bound to a shared DashboardState, and asks that state to load each time the
 * view is loaded.
 */
using MiveZo.Controllers;
using MiveZo.Services;

namespace MiveZo.Views;

public partial class DashboardPage : ContentView
{
    private readonly DashboardState dashboardState;
    private bool loadStarted;

    public DashboardPage(DashboardState dashboardState)
    {
        InitializeComponent();
        this.dashboardState = dashboardState;
        BindingContext = dashboardState;
        PointerCursorHelper.SetHandCursor(ShowFullReceivablesLink);
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, EventArgs e)
    {
        // Once a load has run and data exists, this reloads without awaiting; if an earlier load
        // left no data, the code below awaits a fresh load again.
        if (loadStarted && dashboardState.HasData)
        {
            _ = dashboardState.LoadAsync();
            return;
        }

        loadStarted = true;
        await dashboardState.LoadAsync();
    }
}
