/*
 * Builds one card for the list: a label bound to the item's ListLine value inside a frame whose
 * border and background colors follow the app's light or dark theme. The theme handler is attached
 * while the card is loaded and removed when it unloads.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Billing
{
	public partial class Gstr1WizardView : ContentView
	{
		private sealed partial class LineCardTemplate
		{
			internal object LoadDataTemplate()
			{
				var label = new Label
				{
					FontSize = 13.0
				};
				label.SetBinding(Label.TextProperty, "ListLine");

				var frame = new Frame
				{
					Margin = new Thickness(0.0, 0.0, 0.0, 8.0),
					Padding = new Thickness(12.0),
					HasShadow = false,
					Content = label
				};

				// Uses dynamic resource keys, so the colors come from the app's resources rather
				// than fixed values.
				void ApplyTheme()
				{
					bool dark = Application.Current?.RequestedTheme == AppTheme.Dark;
					frame.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, dark ? "Gray600" : "Gray200");
					frame.SetDynamicResource(VisualElement.BackgroundColorProperty, dark ? "Gray900" : "Gray50");
				}

				// Kept in a variable so the same delegate instance can later be unsubscribed.
				EventHandler<AppThemeChangedEventArgs> onThemeChanged = (sender, e) => ApplyTheme();

				ApplyTheme();
				frame.Loaded += (sender, e) =>
				{
					ApplyTheme();
					if (Application.Current != null)
					{
						// Removing first means repeated Loaded events leave only one subscription.
						Application.Current.RequestedThemeChanged -= onThemeChanged;
						Application.Current.RequestedThemeChanged += onThemeChanged;
					}
				};
				// Unsubscribing lets the application-level event drop its reference to this card's
				// handler.
				frame.Unloaded += (sender, e) =>
				{
					if (Application.Current != null)
						Application.Current.RequestedThemeChanged -= onThemeChanged;
				};

				return frame;
			}
		}
	}
}
