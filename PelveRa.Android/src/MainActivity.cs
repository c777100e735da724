/*
 * Runs the app on Android as the launcher activity and hosts the Xamarin.Forms application. On
 * creation it picks a night mode from a stored preference, initializes the ads SDK,
 * Xamarin.Essentials, Forms and the OxyPlot renderer, then loads a new App. JSON files opened with
 * a view intent become a content stream handed to the app, at launch in OnCreate or later in
 * OnNewIntent. Permission results are forwarded to Xamarin.Essentials.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using AndroidX.AppCompat.App;
using OxyPlot.Xamarin.Forms.Platform.Android;
using Plugin.InAppBilling;
using Xamarin.Forms.Platform.Android;

namespace PelveRa
{
    /// <summary>
    /// Because the activity handles orientation and screen size changes itself, rotating the device
    /// does not recreate it or rerun OnCreate.
    /// </summary>
    [Activity(Label = "PelveRa", Icon = "@mipmap/ic_launcher", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    [IntentFilter(new[] { Intent.ActionView },
    Categories = new[] { Intent.CategoryDefault },
    DataMimeType = "application/json"
    )]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            // Handles a view intent that arrives while the activity already exists; a content URI
            // with a host is opened and passed to the running App instance.
            if (!string.IsNullOrEmpty(intent?.Data?.Host))
            {
                var uri = intent.Data;
                var contentResolver = Self.ContentResolver;
                var input = contentResolver.OpenInputStream(uri);
                App.Instance.IncomingFile = input;
            }
        }

        // Both static references are set in OnCreate and stay null until the first activity is
        // created.
        public static AppCompatDelegate AppDelegate { get; private set; }
        public static MainActivity Self { get; private set; }

        protected override void OnCreate(Bundle bundle)
        {
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            AppDelegate = Delegate;
            Self = this;

            // Night mode is set before base.OnCreate so the activity is created in the chosen mode
            // rather than switching afterwards.
            if (Xamarin.Essentials.Preferences.Get("ForceDark", false))
            {
                Delegate.SetLocalNightMode(AppCompatDelegate.ModeNightYes);
            }
            else
            {
                Delegate.SetLocalNightMode(AppCompatDelegate.ModeNightFollowSystem);
            }

            global::Android.Gms.Ads.MobileAds.Initialize(this);

            base.OnCreate(bundle);

            Xamarin.Essentials.Platform.Init(this, bundle);
            Xamarin.Forms.Forms.Init(this, bundle);
            PlotViewRenderer.Init();
            var app = new App();
            // Only a launch by a view intent that carries a MIME type gives the new App an
            // incoming file before it is loaded.
            if (Intent.ActionView.Equals(Intent.Action))
            {
                if (!string.IsNullOrEmpty(Intent.Type))
                {
                    var uri = Intent.Data;
                    var contentResolver = Self.ContentResolver;
                    var input = contentResolver.OpenInputStream(uri);
                    app.IncomingFile = input;
                }
            }
            LoadApplication(app);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] global::Android.Content.PM.Permission[] grantResults)
        {
            // Xamarin.Essentials needs these results to complete its permission requests.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
