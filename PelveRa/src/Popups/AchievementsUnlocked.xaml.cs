/*
 * Shows a popup listing unlocked achievements, sized to the screen width and entry count, and
 * closes when its button is clicked.
 */
using System;
using System.Collections.Generic;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa.Popups
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AchievementsUnlocked : Popup
    {
		public AchievementsUnlocked(List<Achievement> unlocked)
		{
			InitializeComponent();

			// For any other count the title keeps the text set in the XAML.
			if (unlocked.Count == 1)
			{
				lblTitle.Text = "Achievement Unlocked!";
			}

            // Dividing by density turns raw pixels into device-independent units.
            var pxWidth = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;

			// Height grows 55 per entry: 3 entries give 135 + 165 = 300, and 6 entries give 465,
			// which is capped at 450.
			Size = new Size(pxWidth * 0.8, Math.Min(450, 135 + (55*unlocked.Count)));

			list.ItemsSource = unlocked;
        }

		private void Button_Clicked(object sender, EventArgs e)
        {
			Dismiss(null);
        }
    }
}
