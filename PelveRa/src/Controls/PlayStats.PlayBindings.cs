using PelveRa.GameLookup;
using PelveRa.Resx;

using Xamarin.Forms;

namespace PelveRa.Controls
{
    /// <summary>
    /// The view to allow users to quickly see details about a play-record
    /// </summary>
    public partial class PlayStats : ContentView
    {
        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public PlayStats()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because the named controls are only created
            // there.
            ApplyPlayBindings();
        }

        #endregion

        #region Bindings

        /// <summary>
        /// Binds the named controls to the properties of the displayed play
        /// </summary>
        private void ApplyPlayBindings()
        {
            // The paths are resolved against the BindingContext, so that context must be a Play.
            // Using nameof keeps each path in step if a property is renamed.
            lblGame.SetBinding(Label.TextProperty, nameof(Play.GameTitle), BindingMode.TwoWay);

            // The same flag both runs and shows the indicator, so it is hidden whenever no sync is
            // running.
            loader.SetBinding(ActivityIndicator.IsRunningProperty, nameof(Play.IsSyncing), BindingMode.TwoWay);
            loader.SetBinding(VisualElement.IsVisibleProperty, nameof(Play.IsSyncing), BindingMode.TwoWay);

            lblCoop.SetBinding(VisualElement.IsVisibleProperty, nameof(Play.ShowCoopVicotry));
            imgWin.SetBinding(VisualElement.IsVisibleProperty, nameof(Play.CoopVictory));

            pnlTags.SetBinding(VisualElement.IsVisibleProperty, nameof(Play.HasTags));
        }

        #endregion
    }
}
