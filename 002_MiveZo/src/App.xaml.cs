using MiveZo.Constants;
using MiveZo.Services;
using MiveZo.Views;

namespace MiveZo;

public partial class App : Application
{
    private readonly IServiceProvider services;

    public App(IServiceProvider services)
    {
        InitializeComponent();
        this.services = services;
        // The saved dark-mode choice applies before the first window is created.
        UserAppTheme = AppThemePreferences.IsDarkModeEnabled() ? AppTheme.Dark : AppTheme.Light;
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        // MainPage is a singleton: it hosts the gates and every route's page.
        return new Window(services.GetRequiredService<MainPage>()) { Title = AppConstants.AppName };
    }
}
