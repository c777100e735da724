/*
 * Shows one recorded play in a view and lets the user step through a list of plays, open the
 * game's stats, sync the play, and share it. InitialiseAsync stores the play, the list and the
 * owning table, finds the play's position in the list, and binds the details. While needsUpdating
 * is set, it also loads the play's data, group stats, score sheet, co-op text and tag labels, then
 * clears the flag. Prev and Next move currentIndex and call Refresh, which sets the flag again and
 * passes the new play to parent.Initialise. Sharing either builds a one-line text summary for the
 * platform share sheet or writes the play and its related records as a JSON share file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OxyPlot.Series;
using Vapolia.Lib.Ui;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlayStats : Xamarin.Forms.ContentView
    {
        public List<PieSlice> VictoryCountPieChart;
        /// <summary>
        /// The plays the user steps through; currentIndex is the position of Play within this list.
        /// </summary>
        private List<Play> playList;
        private int currentIndex;
        /// <summary>
        /// Decides whether InitialiseAsync does the heavy loading; it starts true, Refresh sets it
        /// again, and only a load that completes clears it.
        /// </summary>
        public bool needsUpdating = true;
        /// <summary>
        /// The table that owns this view; Refresh hands reloading to it, and its combineRoles
        /// setting is passed when group stats are loaded.
        /// </summary>
        private PlayerStatsTable parent;

        public PlayStats()
        {
            InitializeComponent();

            // Tapping the game title opens that game's stats page.
            lblGame.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    GameTitleClicked();
                })
            });
        }

        public Play Play { get; set; }

        /// <summary>
        /// Rebuilds the tag labels on each load while keeping the title label at index 0.
        /// </summary>
        private void AddTags()
        {
            //remove all but first element (which is the title)
            for (int i = pnlTags.Children.Count - 1; i >= 1; i--)
            {
                pnlTags.Children.RemoveAt(i);
            }

            if (Play.Tags.IsNullOrEmpty() == false)
            {
                foreach (var tag in Play.Tags)
                {
                    var lblTags = new Label
                    {
                        Text = tag.Name,
                        TextColor = Color.White,
                        BackgroundColor = (Color)Application.Current.Resources["colorPrimary"],
                        VerticalTextAlignment = TextAlignment.Center,
                        Margin = new Thickness(3),
                        Padding = new Thickness(10, 0),
                        HeightRequest = 25,
                        LineBreakMode = LineBreakMode.NoWrap
                    };

                    // Each tag is inserted at index 1, right after the title, so tags show in
                    // reverse order: tags A, B, C appear as title, C, B, A.
                    pnlTags.Children.Insert(1, lblTags);
                }
            }
        }

        /// <summary>
        /// Errors from building or pushing the page are logged here, because an async void handler
        /// has no caller to receive them.
        /// </summary>
        async void GameTitleClicked()
        {
            try
            {
                GameStatsPage p = new GameStatsPage(Play.GameID);
                await Navigation.PushAsync(p, false);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        private async void HelpSync_Clicked(object sender, EventArgs e)
        {
            string message = "Tapping the sync icon will log this play to BoardGameGeek. This is a one way transfer. Updates made to this play in BGG will not be synced to PelveRa. PelveRa will overwrite all data for this play on BGG.\n\nIf the icon is green it means no changes have been made to this Play since it was last logged to BGG. Red means there are changes which can be logged. A +1 icon means this was an extra play imported from a BGG play with Qty > 1; These plays cannot be synced to BGG.";
            await App.RootPage.DisplayAlert("Log to BGG", message, "OK");
        }

        private async void SyncClicked(object sender, EventArgs e)
        {
            await Data.BGG.LogPlay(Play);
        }

        public async ValueTask InitialiseAsync(Play play, List<Play> plays, PlayerStatsTable parent)
        {
            try
            {
                Play = play;
                this.parent = parent;

                playList = plays;
                // The play is matched by ID rather than by reference; FindIndex gives -1 when no
                // play in the list has that ID.
                currentIndex = plays.FindIndex(p => p.ID == play.ID);
                UpdateButtons();

                // The binding is set before the needsUpdating check, so the details update even
                // when the heavy load is skipped.
                pnlPlayDetails.BindingContext = play;

                if (!needsUpdating) return;

                await Play.LoadDataAsync();

                if (!Play.PlayerScores.IsNullOrEmpty())
                {
                    // Group stats are loaded only for plays that have scores, with the three
                    // filter arguments left null.
                    Play.PlayGroupStats = await Play.LoadGroupStats(DatabaseBase.enPlayerStats.ByPlayer, null, null, null, parent.combineRoles);
                }

                scoreSheetControl.Initialise(Play, true, false);

                if (Play.CoopVictory)
                {
                    lblCoop.Text = "Co-op Play: Players Won!";
                }
                else
                {
                    lblCoop.Text = "Co-op Play: Game Won";
                }

                AddTags();

                // This is reached only when no exception was thrown, so a failed load leaves the
                // flag set and the next call tries again.
                needsUpdating = false;
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        public async ValueTask Refresh(Play play)
        {
            // The spinner is started here and stopped only after the parent has finished
            // re-initialising.
            loader.IsRunning = true;
            loader.IsVisible = true;

            scoreSheetControl.Clear();
            UpdateButtons();
            Play = play;
            needsUpdating = true;
            // The parent gets the two grouping option labels and Play.LoadGroupStats as the method
            // that loads stats for the new play.
            await parent.Initialise(DatabaseBase.enPlayerStats.ByPlayer, play, playList, new string[] { "Players", "Players+Roles" }, Play.LoadGroupStats);
            loader.IsRunning = false;
        }

        private void UpdateButtons()
        {
            // Prev moves to a higher index and Next to a lower one. With 5 plays at index 0, Prev
            // is enabled (0 < 4) and Next is disabled; at index 4 it is the other way round.
            btnPrev.IsEnabled = currentIndex < playList.Count() - 1;
            btnNext.IsEnabled = currentIndex > 0;
        }

        private async void ShareClicked(object sender, EventArgs e)
        {
            try
            {
                // The sheet returns the chosen label, or the cancel text; any value not matched
                // below does nothing.
                string action = await App.RootPage.DisplayActionSheet("Share", "Cancel", null, "To Social Media", "Export Share File");

                if (action == "Export Share File" || action == "QR Code")
                {
                    // While the file is exported, IsSyncing is set and a SyncImage change is
                    // raised so the sync icon shows a busy state, and the share button is hidden.
                    Play.IsSyncing = true;
                    Play.OnPropertyChanged("SyncImage");
                    btnShare.IsVisible = false;

                    await ShareFile(action);

                    btnShare.IsVisible = true;
                    Play.IsSyncing = false;
                    Play.OnPropertyChanged("SyncImage");
                }
                else if (action == "To Social Media")
                {
                    var players = await Play.PlayersDisplayString();

                    string text = "";

                    // Co-op plays report a win or a loss; other plays only say the game was
                    // played. For example: "Won a game of X with A, B. Recorded with …".
                    if(Play.ScoreSheet.IsCoop)
                    {
                        if (Play.CoopVictory)
                        {
                            text += "Won a game of ";
                        }
                        else
                        {
                            text += "Lost a game of ";
                        }
                    }
                    else
                    {
                        text = "Played a game of ";
                    }

                    text += Play.GameTitle;
                    // The " with …" part is left out when there is no players string.
                    if (string.IsNullOrEmpty(players) == false) text += " with " + players;
                    text += ". Recorded with PelveRa";

                    await Share.RequestAsync(new ShareTextRequest
                    {
                        Title = "Share to Social Media",
                        Text = text
                    });
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Packs this single play into a share-type backup made of its players, location, game and
        /// expansion games, and their groups.
        /// </summary>
        private async Task ShareFile(string action)
        {
            try
            {
                Data.Backup backup = new Data.Backup();

                List<Player> players = new List<Player>();

                if (!Play.PlayerScores.IsNullOrEmpty())
                {
                    foreach (var p in Play.PlayerScores)
                    {
                        players.Add(p.Player);
                    }
                }

                var locations = new List<Location>() { Play.Location };

                var games = new List<Game>() { Play.Game };

                // The base game's data is loaded before its groups and GameTags are collected.
                await Play.Game.LoadDataAsync();

                var groups = App.Database.GetGroupsByGame(Play.Game.ID);

                // Each expansion's game is loaded, its groups are appended and the game is added,
                // so the file holds the base game plus all its expansions.
                if (!Play.ExpansionPlays.IsNullOrEmpty())
                {
                    foreach (var e in Play.ExpansionPlays)
                    {
                        e.Game.LoadData();
                        groups.AddRange(App.Database.GetGroupsByGame(e.Game.ID));
                        games.Add(e.Game);
                    }
                }

                var plays = new List<Play>() { Play };

                string filePath = Constants.SharePath;

                await backup.Create(null, players, locations, games, plays, groups, Play.Game.GameTags);

                // Achievements are emptied after Create, so the share file carries none.
                backup.Achievements.Clear();

                backup.Type = Data.Backup.enType.Share;
                // File.CreateText replaces any existing file at the share path, so each export
                // overwrites the last one.
                using (StreamWriter file = File.CreateText(filePath))
                {
                    // The backup is serialized using its runtime type.
                    Settings.JsonSerializer.Serialize(file, backup, backup.GetType());
                }

                await Share.RequestAsync(new ShareFileRequest
                {
                    Title = "Create Share File",
                    File = new ShareFile(filePath)
                });
            }
            catch (PermissionException pe)
            {
                // A permission failure is shown to the user; any other error is logged.
                await App.RootPage.DisplayAlert("Permission Denied", "Share file cannot be saved because permission was denied.\n" + pe.Message, "OK");
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        private async void Prev_Clicked(object sender, EventArgs e)
        {
            // Relies on UpdateButtons disabling Prev at the last index, so the incremented index
            // stays inside the list.
            currentIndex++;
            await Refresh(playList[currentIndex]);
        }

        private async void Next_Clicked(object sender, EventArgs e)
        {
            currentIndex--;
            // Relies on UpdateButtons disabling Next at index 0, so the decremented index does not
            // go below zero.
            await Refresh(playList[currentIndex]);
        }
        private async void OnCopyClicked(object sender, EventArgs e)
        {
            // Copy the text to the clipboard
            await Clipboard.SetTextAsync(Play.Comments);

            // Confirms the copy with a toast shown for 3000 milliseconds.
            await ((VisualElement)App.RootPage).DisplayToastAsync("Copied to Clipboard", 3000);
        }
    }
}
