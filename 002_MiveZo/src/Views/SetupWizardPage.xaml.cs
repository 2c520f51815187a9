/*
 * Binds the setup wizard to its state; OnShownAsync hands the state's initialization task to the
 * caller.
 */
using MiveZo.Controllers;

namespace MiveZo.Views;

public partial class SetupWizardPage : ContentView
{
    private readonly SetupWizardState state;

    public SetupWizardPage(SetupWizardState state)
    {
        InitializeComponent();
        this.state = state;
        BindingContext = state;
    }

    public Task OnShownAsync() => state.InitializeAsync();
}
