/*
 * Builds in code the row template that shows one player's per-game statistics as a horizontal line
 * of labels, each bound to a PlayerGameStats property. The constructor only loads the compiled
 * XAML. The static factory returns a DataTemplate whose lambda runs once for each row, so every
 * row gets its own labels. Whether the win/loss, points and group-best columns show depends on
 * flags in each bound item, not on anything fixed when the template is built.
 */
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PelveRa.Classes;
using PelveRa.Models;
namespace PelveRa.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlayerStatsTable : ContentView
    {
        public PlayerStatsTable()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns a new DataTemplate on each call and attaches it to nothing, so the caller
        /// decides which list uses it.
        /// </summary>
        private static DataTemplate CreateStatRowTemplate()
        {
            return new DataTemplate(() =>
            {
                var row = new StackLayout { Orientation = StackOrientation.Horizontal };

                var nameLabel = new Label();
                nameLabel.SetBinding(Label.TextProperty, nameof(PlayerGameStats.StatName));
                row.Children.Add(nameLabel);

                var playCountLabel = new Label();
                playCountLabel.SetBinding(Label.TextProperty, nameof(PlayerGameStats.PlayCount));
                row.Children.Add(playCountLabel);

                var winPercentageLabel = new Label();
                winPercentageLabel.SetBinding(Label.TextProperty, nameof(PlayerGameStats.WinPercentageString));
                row.Children.Add(winPercentageLabel);

                var winCountLabel = new Label();
                // The unqualified IsVisibleProperty is the inherited VisualElement property, so it
                // applies to a Label as well.
                winCountLabel.SetBinding(IsVisibleProperty, nameof(PlayerGameStats.ShowWinStats));
                winCountLabel.SetBinding(Label.TextProperty, nameof(PlayerGameStats.WinCount));
                row.Children.Add(winCountLabel);

                var lossCountLabel = new Label();
                lossCountLabel.SetBinding(IsVisibleProperty, nameof(PlayerGameStats.ShowWinStats));
                lossCountLabel.SetBinding(Label.TextProperty, nameof(PlayerGameStats.LossCount));
                row.Children.Add(lossCountLabel);

                var averageLabel = new Label();
                averageLabel.SetBinding(IsVisibleProperty, nameof(PlayerGameStats.HasPoints));
                averageLabel.SetBinding(Label.TextProperty, nameof(PlayerGameStats.Average));
                row.Children.Add(averageLabel);

                var bestLabel = new Label();
                bestLabel.SetBinding(IsVisibleProperty, nameof(PlayerGameStats.HasPoints));
                bestLabel.SetBinding(Label.TextProperty, nameof(PlayerGameStats.Best));
                row.Children.Add(bestLabel);

                // The overall-best label shows only when both ShowGroupBest, set on this panel,
                // and its own HasPoints are true, because hiding a parent also hides its children.
                var groupBestPanel = new StackLayout();
                groupBestPanel.SetBinding(IsVisibleProperty, nameof(PlayerGameStats.ShowGroupBest));

                var overallBestLabel = new Label();
                overallBestLabel.SetBinding(Label.TextProperty, nameof(PlayerGameStats.OverallBest));
                overallBestLabel.SetBinding(IsVisibleProperty, nameof(PlayerGameStats.HasPoints));
                groupBestPanel.Children.Add(overallBestLabel);

                row.Children.Add(groupBestPanel);

                return row;
            });
        }
    }
}
