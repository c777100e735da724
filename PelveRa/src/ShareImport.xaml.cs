/*
 * Imports a shared data file through a three-step wizard and also creates a full backup of the
 * app's data to share. The `step` counter drives `ButtonNext_Clicked`. Step 0 starts `BackupLoad`
 * on the stream passed to the constructor, which deserializes into the shared `backup` field,
 * restores players and lists their share maps. Step 1 applies edited player assignments, saves the
 * maps, restores locations and lists those maps. Step 2 applies edited location assignments and
 * then stores games, plays and object groups. The edit and tap handlers push selection pages that
 * change the listed `ShareMap` objects in place, and the later steps read those changes.
 */
using System;
using System.IO;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PelveRa.Data;
using Xamarin.CommunityToolkit.Extensions;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShareImport : ContentPage
    {
        System.IO.Stream stream = null;
        Backup backup;
        /// <summary>
        /// Raises a change notification through `ImportInProgress`, so bound views can react while
        /// an import or backup is running.
        /// </summary>
        private bool importInProgress = false;
        private int step = 0;

        public bool ImportInProgress
        {
            get { return importInProgress; }
            set
            {
                // Notifies only on a real change, so setting the same value twice raises no event.
                if (value != importInProgress)
                {
                    importInProgress = value;
                    OnPropertyChanged("ImportInProgress");
                }
            }
        }

        /// <summary>
        /// Lets `OnAppearing` set the label only once, because the page appears again each time a
        /// pushed selection page is popped.
        /// </summary>
        bool first = true;
        public ShareImport()
        {
            InitializeComponent();
        }

        public ShareImport(System.IO.Stream stream):this()
        {
            this.stream = stream;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (first)
            {
                first = false;
                // If this ran on every appearance, returning from a selection page would overwrite
                // any text shown in this label.
                lblBackupProgress.Text = "Last backup: " + Preferences.Get("Backup", "Never");
            }
        }

        /// <summary>
        /// This is `async void`, so its exceptions are handled here rather than in the caller. The
        /// caller does not wait for it either, so step 0 in `ButtonNext_Clicked` has already
        /// advanced to 1 while this confirmation dialog is open.
        /// </summary>
        private async void BackupLoad(System.IO.Stream stream)
        {
            try
            {
                // Disposing the reader also closes the shared stream, whether the user confirms or
                // declines.
                using (var sr = new StreamReader(stream))
                {
                    if (await DisplayAlert("Import from Share File?", "You will be stepped through the import procedure to import the shared plays. Continue?", "Yes", "No"))
                    {
                        backup = (Backup)Settings.JsonSerializer.Deserialize(sr, typeof(Backup));
                        // A file of any other backup type is rejected, so a full backup cannot be
                        // run through this share wizard.
                        if (backup.Type == Backup.enType.Share)
                        {
                            backup.CurrentShareMaps = App.Database.GetShareMaps();
                            await backup.RestorePlayers();
                            // With no player maps to review, the code moves straight on: the
                            // recursive call finds `step` already at 1 and goes on to locations.
                            if (backup.NewShareMaps.IsNullOrEmpty())
                            {
                                ButtonNext_Clicked(null, null);
                            }
                            else
                            {
                                // Example: with five maps, two of them matched and one of those
                                // saved, the text reads "3 new player(s) … 2 player(s) will be
                                // matched … (1 saved …)".
                                this.lblInfo.Text = $"{ backup.NewShareMaps.Count(m => !m.IsMatched) } new player(s) will be imported. { backup.NewShareMaps.Count(m => m.IsMatched) } " +
                                    $"player(s) will be matched to existing players ({ backup.NewShareMaps.Count(m => m.IsSavedMatched) } saved from previous import). " +
                                    $"You can assign the new players to existing players or change the matched players by clicking the edit button. " +
                                    $"PelveRa will remember these assignments for future share imports.";
                                // False sorts before true, so unmatched players come first, then
                                // matched players that were not saved, then saved matches, each
                                // group ordered alphabetically.
                                this.list.ItemsSource = backup.NewShareMaps.OrderBy(m => m.IsMatched).ThenBy(m => m.IsSavedMatched).ThenBy(m => m.ToString());
                                this.list.IsVisible = true;
                                grdBegin.IsVisible = false;
                            }
                        }
                        else
                        {
                            await DisplayAlert("Not a Valid Share File", "Could not import this file. Make sure you selected a valid PelveRa share file.", "OK");
                            await App.RootPage.NavigateFromMenu("Summary");
                        }
                    }
                    else
                    {
                        await App.RootPage.NavigateFromMenu("Summary");
                    }
                }
            }
            catch (Xamarin.Essentials.PermissionException ex)
            {
                await DisplayAlert("Permission Denied", "File cannot be accessed because permission was denied.\n" + ex.Message, "OK");
                await App.RootPage.NavigateFromMenu("Summary");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error Importing", "Could not import this file. Make sure you selected a valid PelveRa share file.", "OK");
                Log.WriteError(ex, false);
                await App.RootPage.NavigateFromMenu("Summary");
            }
        }

        /// <summary>
        /// Same routing as `list_ItemTapped`, but the map comes from the button's
        /// `CommandParameter`. A map whose source is neither a `Player` nor a `Location` opens
        /// nothing.
        /// </summary>
        private async void edit_Clicked(object sender, EventArgs e)
        {
            if (sender is ImageButton sendButton)
            {
                if (sendButton.CommandParameter is ShareMap shareMap)
                {
                    if (shareMap.ImportFrom is Player)
                    {
                        // The page gets the same `ShareMap` instance, so a choice made there shows
                        // up later through its `MappingChanged` and `ImportTo` properties.
                        PlayerSingleSelectPage playerSelect = new PlayerSingleSelectPage(shareMap);
                        await Navigation.PushAsync(playerSelect, false);
                    }
                    else if (shareMap.ImportFrom is Location)
                    {
                        LocationListPage locationSelect = new LocationListPage(shareMap);
                        await Navigation.PushAsync(locationSelect, false);
                    }
                }
            }
        }

        private async void list_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item is ShareMap shareMap)
            {
                if (shareMap.ImportFrom is Player)
                {
                    PlayerSingleSelectPage playerSelect = new PlayerSingleSelectPage(shareMap);
                    await Navigation.PushAsync(playerSelect, false);
                }
                else if (shareMap.ImportFrom is Location)
                {
                    LocationListPage locationSelect = new LocationListPage(shareMap);
                    await Navigation.PushAsync(locationSelect, false);
                }
            }
        }

        /// <summary>
        /// Each tap runs the branch for the current `step` value and then advances it. Any failure
        /// shows an error and returns to the summary page.
        /// </summary>
        private async void ButtonNext_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (step == 0)
                {
                    // When no stream was given, the load is skipped and `step` still advances.
                    if (stream != null)
                    {
                        BackupLoad(stream);
                    }
                    step++;
                }
                else if (step == 1)
                {
                    // Only maps the user changed, and which have a target, overwrite the reference
                    // held under the map's `JSONID`. The later restore then uses the chosen
                    // existing player instead of the imported one.
                    foreach (var map in backup.NewShareMaps)
                    {
                        if (map.MappingChanged && map.ImportTo != null)
                        {
                            if (map.ImportTo is Player player)
                            {
                                backup.playerRefs[map.JSONID] = player;
                            }
                        }
                    }
                    // Saves the player maps before the location maps are read, so these
                    // assignments are kept for future imports.
                    App.Database.SaveItems(backup.NewShareMaps, true);
                    await backup.RestoreLocations();
                    step++;
                    // After `RestoreLocations` the maps are read again and describe locations. If
                    // there are none, the recursive call runs step 2 right away.
                    if (backup.NewShareMaps.IsNullOrEmpty())
                    {
                        ButtonNext_Clicked(null, null);
                    }
                    else
                    {
                        this.lblInfo.Text = $"{ backup.NewShareMaps.Count(m => !m.IsMatched) } new location(s) will be imported. { backup.NewShareMaps.Count(m => m.IsMatched) } " +
                            $"location(s) will be matched to existing locations ({ backup.NewShareMaps.Count(m => m.IsSavedMatched) } saved from previous import). " +
                            $"You can assign the new locations to existing locations or change the matched locations by clicking the edit button. " +
                            $"PelveRa will remember these assignments for future share imports.";
                        this.list.ItemsSource = backup.NewShareMaps.OrderBy(m => m.IsMatched).ThenBy(m => m.IsSavedMatched).ThenBy(m => m.ToString());
                        btnNext.Text = "Import";
                    }
                }
                else if (step == 2)
                {
                    ImportInProgress = true;
                    loader.IsRunning = true;
                    // Advances before the first await, so a second tap during the import matches
                    // no branch and cannot start the import twice.
                    this.step++;
                    foreach (var map in backup.NewShareMaps)
                    {
                        if (map.MappingChanged && map.ImportTo != null)
                        {
                            if (map.ImportTo is Location loc)
                            {
                                backup.locationRefs[map.JSONID] = loc;
                            }
                        }
                    }
                    await backup.RestoreGames();
                    // Runs in one transaction, so a failure inside it leaves none of these saves
                    // half done. Only items whose `ID` is still 0 are saved, and the locations,
                    // players, tags and roles are stored before the games and share maps.
                    DatabaseBase.Database.RunInTransaction(() =>
                    {
                        App.Database.SaveItems(backup.locationRefs.Values.Where(l => l.ID == 0), false);
                        App.Database.SaveItems(backup.playerRefs.Values.Where(p => p.ID == 0), false);
                        App.Database.SaveItems(backup.tagRefs.Values.Where(t => t.ID == 0), false);
                        App.Database.SaveItems(backup.roleRefs.Values.Where(r => r.ID == 0), false);
                        foreach (var game in backup.gameRefs.Values)
                        {
                            game.Save(null, true);
                        }
                        App.Database.SaveItems(backup.NewShareMaps, false);
                    });
                    var newPlays = await backup.RestorePlays();
                    await backup.RestoreObjectGroups();
                    // Auto-logging defaults to on when the preference was never set. Plays are
                    // passed to `BGG.LogPlay` one at a time, in order.
                    if (Preferences.Get("AutoLog", true))
                    {
                        foreach (var play in newPlays)
                        {
                            await BGG.LogPlay(play);
                        }
                    }
                    Achievement.Check(true);
                    ImportInProgress = false;
                    loader.IsRunning = false;
                    MessagingCenter.Send(App.RootPage, "RefreshGames");
                    MessagingCenter.Send(App.RootPage, "RefreshPlays");
                    await DisplayAlert("Import Comlete", $"The Share File was successfully imported. {newPlays.Count} new play(s) imported.", "OK");
                    await App.RootPage.NavigateFromMenu("Summary");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error Importing", "Could not import this file. Make sure you selected a valid PelveRa share file.", "OK");
                Log.WriteError(ex, false);
                await App.RootPage.NavigateFromMenu("Summary");
            }
            finally
            {
                // Also runs after steps 0 and 1 and after errors, so the busy indicator is always
                // cleared when the handler ends.
                ImportInProgress = false;
                loader.IsRunning = false;
            }
        }

        private async void Backup_Clicked(object sender, EventArgs e)
        {
            // `Progress<T>` posts its callbacks to the context it was created on, so the label is
            // updated on the UI thread while `Create` reports status text.
            var progress = new Progress<string>(percent => { lblBackupProgress.Text = percent; });
            ImportInProgress = true;
            try
            {
                Backup backup = new Backup();
                // Each collection is ordered by `ID` before it is handed to `Create`. Only game
                // tags are included.
                var players = App.Database.GetAllPlayers().OrderBy(b => b.ID).ToList();
                var locations = App.Database.GetLocations().OrderBy(b => b.ID).ToList();
                var games = App.Database.GetGames().OrderBy(b => b.ID).ToList();
                var plays = App.Database.GetPlays(false).OrderBy(b => b.ID).ToList();
                var objectGroups = App.Database.GetObjectGroups().OrderBy(b => b.ID).ToList();
                var tags = App.Database.GetTags(Tag.enTagType.Game).OrderBy(b => b.ID).ToList();
                await backup.Create(progress, players, locations, games, plays, objectGroups, tags);

                // Overwrites any previous file at that path. The `using` block closes it before
                // sharing, so the shared file is complete.
                using (var sw = System.IO.File.CreateText(Constants.JSONPath))
                {
                    Settings.JsonSerializer.Serialize(sw, backup, backup.GetType());
                }
                await Share.RequestAsync(new ShareFileRequest()
                {
                    Title = "Create Backup",
                    File = new ShareFile(Constants.JSONPath)
                });
                // Recorded only after the share request returns without an exception, so a failed
                // backup leaves the previous date in place.
                Preferences.Set("Backup", DateTime.Now.ToShortDateString());
                lblBackupProgress.Text = "Last backup: " + Preferences.Get("Backup", "Never");
            }
            catch (Xamarin.Essentials.PermissionException ex)
            {
                await App.RootPage.DisplayAlert("Permission Denied", "Backup file cannot be saved because permission was denied.\n" + ex.Message, "OK");
            }
            catch (Exception ex)
            {
                // Other failures are logged with the flag set to true, in place of the alert shown
                // for a permission error.
                Log.WriteError(ex, true);
            }
            finally
            {
                ImportInProgress = false;
            }
        }

        private async void HelpBackup_Clicked(object sender, EventArgs e)
        {
            await DisplayAlert("Backup", "Create a Json file of all PelveRa data. This file can then be saved to your device or cloud storage of choice. " +
                "Importing this backup will restore PelveRa back to it was at that point, clearing any existing data.", "OK");
        }
    }
}
