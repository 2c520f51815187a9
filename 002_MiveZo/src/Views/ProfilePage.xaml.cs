using MiveZo.Controllers;

namespace MiveZo.Views;

public partial class ProfilePage : ContentView
{
    private readonly ProfileState state;

    public ProfilePage(ProfileState state)
    {
        InitializeComponent();
        this.state = state;
        BindingContext = state;
    }

    /// <summary>
    /// MainPage places the page in its host each time the Profile route is shown; nothing else
    /// loads the profile, so it is read then.
    /// </summary>
    protected override void OnParentSet()
    {
        base.OnParentSet();
        if (Parent is not null)
            _ = state.LoadAsync();
    }
}
