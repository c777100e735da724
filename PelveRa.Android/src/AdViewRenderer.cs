/*
 * Shows a Google Mobile Ads banner for a Xamarin.Forms Banner element on Android. When the element
 * is attached, the renderer hides it for premium users; otherwise it builds one AdView from the
 * element's size and ad unit, starts an ad request and installs it as the native control. It also
 * copies the ad's height back to the element so the Forms layout reserves that space.
 */
using System;
using Android.Content;
using PelveRa;
using PelveRa.Controls.Ads;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AdSize = Android.Gms.Ads.AdSize;
using AdView = Android.Gms.Ads.AdView;

namespace PelveRa
{
    public class AdViewRenderer : ViewRenderer<Banner, AdView>
    {
        private AdView adView;
        private string adUnitId = string.Empty;
        private readonly Context context;

        public AdViewRenderer(Context context) : base(context)
        {
            this.context = context;
        }

        /// <summary>
        /// Chooses a banner height in dp from the screen height in dp (pixels divided by density).
        /// For example, 1280 px at density 2 gives 640 dp, which falls in the middle band and
        /// returns 50.
        /// </summary>
        int GetSmartBannerDpHeight()
        {
            var dpHeight = Resources.DisplayMetrics.HeightPixels / Resources.DisplayMetrics.Density;

            // http://developer.android.com/google/play-services/ads.html#smart
            if (dpHeight <= 400)
                return 32;

            else if (dpHeight > 400 && dpHeight <= 720)
                return 50;

            return 90;
        }

        private AdView CreateNativeAdControl()
        {
            // The view is built once and reused, so later calls return it unchanged and do not
            // re-read the element's size or unit id.
            if (adView != null)
                return adView;

            adView = new AdView(context);

            switch (Element.AdSize)
            {
                case Banner.Sizes.BANNER: adView.AdSize = AdSize.Banner; break;
                case Banner.Sizes.LARGE_BANNER: adView.AdSize = AdSize.LargeBanner; break;
                case Banner.Sizes.MEDIUM_RECTANGLE: adView.AdSize = AdSize.MediumRectangle; break;
                case Banner.Sizes.FULL_BANNER: adView.AdSize = AdSize.FullBanner; break;
                case Banner.Sizes.LEADERBOARD: adView.AdSize = AdSize.Leaderboard; break;
                // Clamps the display width to at most 2560 pixels and converts it to dp before
                // asking for an adaptive size, so 1080 px at density 2.75 requests a 392 dp wide
                // banner.
                case Banner.Sizes.ADAPTIVE_BANNER: adView.AdSize = AdSize.GetCurrentOrientationAnchoredAdaptiveBannerAdSize(context, (int)(Math.Min(2560d, Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Width) / Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Density)); break;
                // Any other size value falls back to the standard banner.
                default: adView.AdSize = AdSize.Banner; break;
            }
            adView.AdUnitId = Element.AdUnitId;

            var adParams = new global::Android.Widget.LinearLayout.LayoutParams(global::Android.Views.ViewGroup.LayoutParams.WrapContent, global::Android.Views.ViewGroup.LayoutParams.WrapContent);

            adView.LayoutParameters = adParams;

            var reqBuilder = new global::Android.Gms.Ads.AdRequest.Builder();
            adView.LoadAd(reqBuilder.Build());
            // Sets the Forms height request from the ad size so the element is laid out at the
            // ad's height.
            Element.HeightRequest = adView.AdSize.Height;

            return adView;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Banner> e)
        {
            base.OnElementChanged(e);
            if (App.IsPremium)
                Element.IsVisible = false;

            // A premium user's element was just made invisible, so no ad view is created or loaded
            // for it.
            if (Control == null && Element.IsVisible)
            {
                var adView = CreateNativeAdControl();

                SetNativeControl(adView);
            }
        }
    }
}
