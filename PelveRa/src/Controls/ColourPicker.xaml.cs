/*
 * Page that sets the colour of the Round it was built with from a tapped button's background
 * colour, then closes itself without animation.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ColourPicker : ContentPage
    {
        readonly Round round;
        public ColourPicker(Round round)
        {
            InitializeComponent();
            this.round = round;
        }

        void Button_Clicked(object sender, EventArgs e)
        {
            // Senders that are not Buttons are ignored, leaving the round unchanged and the page
            // open.
            if (sender is Button btn)
            {
                round.Color = btn.BackgroundColor;
                Navigation.PopAsync(false);
            }
        }
    }
}
