/*
 * Premium button handler: rechecks a purchase already in progress or starts a new one, depending
 * on the shared App.PremiumState, then shows any error text returned.
 */
using System;
using Plugin.InAppBilling;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PremiumPage : ContentPage
    {
        public PremiumPage()
        {
            InitializeComponent();
        }

        async void Premium_Clicked(object sender, EventArgs e)
        {
            string result = "";

            // Unfinished purchase states get a recheck rather than a second purchase attempt.
            if (App.PremiumState == PurchaseState.PaymentPending || 
                App.PremiumState == PurchaseState.Pending ||
                App.PremiumState == PurchaseState.Purchasing ||
                App.PremiumState == PurchaseState.Deferred)
            {
                result = await App.CheckPremiumPurchase();
            }
            else
            {
                result = await App.MakePurchase("PremiumPage");
            }

            // An empty result means success, and any text is shown as the failure reason.
            if (!String.IsNullOrEmpty(result))
            {
                await DisplayAlert("Purchase Failed", result, "OK");
            }
        }
    }
}
