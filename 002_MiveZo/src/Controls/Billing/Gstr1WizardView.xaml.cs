/*
 * Content view that loads its XAML layout, then sets the item template of its lines list.
 */
namespace MiveZo.Controls.Billing
{
    public partial class Gstr1WizardView : global::Microsoft.Maui.Controls.ContentView
    {
        public Gstr1WizardView()
        {
            // Must run first, since it creates LinesView from the XAML.
            InitializeComponent();
            // The factory is called whenever the list needs an item's content, building a new card
            // each time.
            LinesView.ItemTemplate = new DataTemplate(() => new LineCardTemplate().LoadDataTemplate());
        }
    }
}
