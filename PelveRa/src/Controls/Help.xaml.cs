/*
 * Lets the user import board game data from three sources: BoardGameGeek by username, a BG Stats
 * JSON backup, or a ScorePal .realm file. The other buttons only show help alerts. The view is its
 * own binding context, so XAML can read ImportInProgress and ExpansionImport. Each import handler
 * raises ImportInProgress while it works, clears it in a finally block, and sends progress text to
 * its own label through a Progress<string>. On success it runs Achievement.Check, sends
 * RefreshGames and RefreshPlays to the root page, and writes " Done!". Known connection,
 * permission and format errors show alerts, and anything else is logged.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelveRa.Data;
using PelveRa;

namespace PelveRa.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Help : ContentView
    {
        public Help()
        {
            InitializeComponent();
            // Points bindings at this instance, so XAML expressions resolve against
            // ImportInProgress and ExpansionImport here.
            BindingContext = this;
        }
        /// <summary>
        /// Backing field for ImportInProgress; no import is running when the view is created.
        /// </summary>
        bool importInProgress = false;

        public bool ImportInProgress
        {
            get => importInProgress;
            set
            {
                // Notifies only on a real change, so the finally blocks can reset the flag when it
                // is already false without raising PropertyChanged.
                if (value != importInProgress)
                {
                    importInProgress = value;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Kept in app Preferences under "ExpansionImport" so the choice survives restarts, and
        /// reads as true until the user sets it. Each get reads storage again instead of caching.
        /// </summary>
        public bool ExpansionImport
        {
            get
            {
                return Preferences.Get("ExpansionImport", true);
            }

            set
            {
                Preferences.Set("ExpansionImport", value);
            }
        }

        /// <summary>
        /// One token source is created with the view and shared by every BGG import started from
        /// it; its token goes to ImportBegin.
        /// </summary>
        private CancellationTokenSource cancelationToken = new CancellationTokenSource();

        private async void Import_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Loads the stored BGG name so the prompt below can show it as the initial text.
                var cookie = new BGGCookie();
                cookie.Load();
                // Captured before the prompt so the code can later tell whether a name was stored
                // before this import.
                var username = cookie.Name;
                // The prompt has no length limit (-1) and returns null when dismissed with Cancel.
                string bggUser = await Application.Current.MainPage.DisplayPromptAsync("BoardGameGeek Import", "Enter the BGG username to import from.", "Begin Import", "Cancel", "username", -1, null, cookie.Name);

                // Stops when the answer is null, empty or the literal text "Cancel"; nothing has
                // been set yet, so the finally only resets an already-false flag.
                if (!string.IsNullOrEmpty(bggUser) && bggUser != "Cancel")
                {
                    // Progress<T> posts its callbacks to the context it was created on, so text
                    // reported during the import reaches the label on the UI thread.
                    var progress = new Progress<string>(percent =>
                    {
                        lblProgress.Text = percent;
                    });

                    ImportInProgress = true;
                    // A null result ends the handler with no message.
                    var result = await PelveRa.Data.BGG.GetPlayList(bggUser);

                    if (result != null)
                    {
                        // The root's "total" attribute must parse as an integer, which becomes
                        // maxcount for ImportBegin; for example total="250" gives 250. A missing
                        // or non-numeric total falls to the failure branch below.
                        if (result.Root.Attribute("total") != null && int.TryParse(result.Root.Attribute("total").Value, out int maxcount))
                        {
                            // Saves the entered name only when no name was stored before, so
                            // entering a different name later does not replace the stored one.
                            if (string.IsNullOrEmpty(username))
                            {
                                cookie.Name = bggUser;
                                cookie.Save();
                            }

                            // Keeps the progress text on one line while it changes.
                            lblProgress.LineBreakMode = LineBreakMode.NoWrap;
                            // Passes the play list already fetched and its total, so ImportBegin
                            // does not fetch it again; the returned summary text is shown in the
                            // alert.
                            var outputResult = await PelveRa.Data.BGG.ImportBegin(bggUser, progress, cancelationToken.Token, result, maxcount);
                            await Application.Current.MainPage.DisplayAlert("Import Complete", outputResult, "OK");
                            Achievement.Check(true);
                            lblProgress.Text = " Done!";
                            // Tells the root page to reload its game and play lists so the
                            // imported data appears.
                            Xamarin.Forms.MessagingCenter.Send<MainPage>(App.RootPage, "RefreshGames");
                            Xamarin.Forms.MessagingCenter.Send<MainPage>(App.RootPage, "RefreshPlays");
                        }
                        else if (result != null && result.Root?.Value != null)
                        {
                            // Without a usable total, the root element's text is treated as the
                            // failure message from BGG.
                            await Application.Current.MainPage.DisplayAlert("Import Failed", result.Root.Value, "OK");
                        }
                    }
                }
            }
            catch (HttpRequestException)
            {
                // The three network-related exception types all give the same connection alert;
                // TaskCanceledException also covers HttpClient timeouts.
                await Application.Current.MainPage.DisplayAlert("Cannot Import", "Connection error trying to import from BGG.", "OK");
            }
            catch (System.Net.Sockets.SocketException)
            {
                await Application.Current.MainPage.DisplayAlert("Cannot Import", "Connection error trying to import from BGG.", "OK");
            }
            catch (TaskCanceledException)
            {
                await Application.Current.MainPage.DisplayAlert("Cannot Import", "Connection error trying to import from BGG.", "OK");
            }
            catch (Exception ex)
            {
                // Any other failure is only logged, and the user sees no alert.
                Log.WriteError(ex);
            }
            finally
            {
                // Runs on every path, including the alert branches, so the UI is never left
                // showing an import in progress.
                ImportInProgress = false;
            }

        }
        /// <summary>
        /// The help handlers below only show fixed text and do not change any state.
        /// </summary>
        async void HelpImport_Clicked(object sender, EventArgs e)
        {
            string helpText = "Imports your Collection and Plays from BoardGameGeek. Existing plays will be ignored (if you have made changes to any plays on BGG these changes will need to be made manually in PelveRa).\n\nAfter importing plays, the BGG Collection Status and details of your board games will be updated. PelveRa will also automatically assign expansions to the Game Group of the base game.\n\nBoard Record will also attempt to set the scoresheet details of each board game based on the BGG play details. Eg, games which have every player either win or lose in every game will be set as a co-op game.\n\nPlays with a quantity > 1 will be imported as separate plays with only the first one linked to BGG.";
            await Application.Current.MainPage.DisplayAlert("Import", helpText, "OK");
        }
        async void HelpExpansionImport_Clicked(object sender, EventArgs e)
        {
            string helpText = "If checked, PelveRa will attempt to assign 0 quantity Plays on BGG as expansion plays to a Base Game Play by matching timestamp and play details. If it cannot match a Base Play it will be ignored.";
            await Application.Current.MainPage.DisplayAlert("Expansion Import", helpText, "OK");
        }
        async void HelpBGStats_Clicked(object sender, EventArgs e)
        {
            string helpText = "Import from a BGStats JSON file. PelveRa will match up any existing games and plays which share a BGG ID to fill in some extra data which BGStats may contain.\n\nBoard game variants will try to match to expansions and if found will be added as an expansion play, otherwise they will be added as tags.\n\nIf BGG auto-logging is enabled and Logging Expansion Play as 0 Qty is enabled expansion plays will be logged to BGG. Additionally if Append Tags to Comment is enabled, any plays synced to BGG which have newly created tags will also log the update to BGG.";
            await Application.Current.MainPage.DisplayAlert("BGStats Import", helpText, "OK");
        }
        private async void BGStats_Clicked(object sender, EventArgs e)
        {
            var progress = new Progress<string>(percent =>
            {
                lblBGStatsProgress.Text = percent;
            });
            ImportInProgress = true;
            try
            {
                // Only the running platform gets a filter; on any other platform the map stays
                // empty.
                Dictionary<DevicePlatform, IEnumerable<string>> jsonTypes = new Dictionary<DevicePlatform, IEnumerable<string>>();
                if (Device.RuntimePlatform == Device.iOS)
                {
                    jsonTypes.Add(DevicePlatform.iOS, new string[] { "public.json" });
                }
                else if (Device.RuntimePlatform == Device.Android)
                {
                    jsonTypes.Add(DevicePlatform.Android, new string[] { "application/json" });
                }
                var customFileTypes = new FilePickerFileType(jsonTypes);
                var file = await FilePicker.PickAsync(new PickOptions { PickerTitle = "Please select a BG Stats backup file", FileTypes = customFileTypes });

                if (file != null)
                {
                    // The stream is disposed when the StreamReader wrapping it is disposed by the
                    // using block.
                    Stream stream = await file.OpenReadAsync();
                    using (var reader = new StreamReader(stream))
                    {
                        string fileText = await reader.ReadToEndAsync();
                        // Deserializing without a target type yields a JToken; the as-cast gives
                        // null when the file holds a single scalar value, and that null is passed
                        // on to BGStatsImport.
                        var json = JsonConvert.DeserializeObject(fileText) as JContainer;
                        await PelveRa.Data.BGG.BGStatsImport(progress, json);
                        Achievement.Check(true);
                        MessagingCenter.Send<MainPage>(App.RootPage, "RefreshGames");
                        MessagingCenter.Send<MainPage>(App.RootPage, "RefreshPlays");
                        lblBGStatsProgress.Text = " Done!";
                    }
                }
            }
            catch (PermissionException ex)
            {
                await App.RootPage.DisplayAlert("Permission Denied", "BG Stats file cannot be accessed because permission was denied.\n" + ex.Message, "OK");
                // The return still runs the finally block, so the flag is cleared here too.
                return;
            }
            catch (JsonReaderException)
            {
                // Raised when the chosen file is not parseable JSON.
                await App.RootPage.DisplayAlert("Invalid File", "The selected file is not a valid BG Stats JSON backup file.", "OK");
                return;
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
            finally
            {
                ImportInProgress = false;
            }
        }
        private async void ScorePal_Clicked(object sender, EventArgs e)
        {
            var progress = new Progress<string>(percent =>
            {
                lblScorePalProgress.Text = percent;
            });
            ImportInProgress = true;
            try
            {
                Dictionary<DevicePlatform, IEnumerable<string>> jsonTypes = new Dictionary<DevicePlatform, IEnumerable<string>>();
                // Only Android gets a MIME filter, and a generic binary type since .realm has no
                // specific one; other platforms get an empty map, and the name check below does
                // the filtering.
                if (Device.RuntimePlatform == Device.Android)
                {
                    jsonTypes.Add(DevicePlatform.Android, new string[] { "application/octet-stream" });
                }
                var customFileTypes = new FilePickerFileType(jsonTypes);
                var file = await FilePicker.PickAsync(new PickOptions { PickerTitle = "Please select a ScorePal backup file", FileTypes = customFileTypes });

                if (file != null)
                {
                    // Compares only the name's ending, ignoring case, so "backup.REALM" is
                    // accepted and any other extension gets the alert below.
                    if (file.FileName.EndsWith("realm", StringComparison.OrdinalIgnoreCase))
                    {
                        // The import opens the file by its full path instead of through a stream.
                        await ScorePal.ScorePal.Import(progress, file.FullPath);
                        Achievement.Check(true);
                        MessagingCenter.Send<MainPage>(App.RootPage, "RefreshGames");
                        MessagingCenter.Send<MainPage>(App.RootPage, "RefreshPlays");
                        lblScorePalProgress.Text = " Done!";
                    }
                    else
                    {
                        await App.RootPage.DisplayAlert("Invalid File", "The selected file is not a valid ScorePal .realm backup file.", "OK");
                    }
                }
            }
            catch (Realms.Exceptions.RealmPermissionDeniedException ex)
            {
                // Realm's own permission error gets the same alert text as the platform
                // PermissionException handled next.
                await App.RootPage.DisplayAlert("Permission Denied", "ScorePal file cannot be accessed because permission was denied.\n" + ex.Message, "OK");
                return;
            }
            catch (PermissionException ex)
            {
                await App.RootPage.DisplayAlert("Permission Denied", "ScorePal file cannot be accessed because permission was denied.\n" + ex.Message, "OK");
                return;
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
            finally
            {
                ImportInProgress = false;
            }
        }

        /// <summary>
        /// Shown from the ScorePal help button; like the other help handlers it only displays text.
        /// </summary>
        private async void HelpScorePal_Clicked(object sender, EventArgs e)
        {
            string helpText = "Import from a ScorePal .realm file.\n\nBoard Record will import games, plays and scoresheets from ScorePal. Any plays it determines to be a match which does not already contain a detailed scoresheet will be updated, otherwise it will be ignored.";
            await App.RootPage.DisplayAlert("ScorePal Import", helpText, "OK");
        }
    }
}
