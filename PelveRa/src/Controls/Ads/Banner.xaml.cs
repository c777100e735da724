/*
 * Defines a XAML-compiled ContentView that carries an ad unit identifier and a banner size as
 * bindable properties, so pages can set or bind them in markup. The constructor only loads the
 * compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using PelveRa;
using Xamarin.Essentials;

namespace PelveRa.Controls.Ads
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Banner : ContentView
    {
        public enum Sizes
        {
            Standardbanner,
            LargeBanner,
            MediumRectangle,
            FullBanner,
            Leaderboard,
            SmartBanner
        }
        /// <summary>
        /// Defaults to an empty string. TwoWay means a bound source also receives values set on the
        /// control.
        /// </summary>
        public static readonly BindableProperty AdUnitIdProperty = BindableProperty.Create(nameof(AdUnitId), typeof(string), typeof(Banner), string.Empty, BindingMode.TwoWay);

        public string AdUnitId
        {
            get { return (string)GetValue(AdUnitIdProperty); }
            set { SetValue(AdUnitIdProperty, value); }
        }
        /// <summary>
        /// A Banner whose size is never set reports SmartBanner.
        /// </summary>
        public static readonly BindableProperty AdSizeProperty = BindableProperty.Create(nameof(AdSize), typeof(Sizes), typeof(Banner), Sizes.SmartBanner, BindingMode.TwoWay);

        public Sizes AdSize
        {
            get { return (Sizes)GetValue(AdSizeProperty); }
            set { SetValue(AdSizeProperty, value); }
        }
        public Banner()
        {
            InitializeComponent();
        }
    }
}
