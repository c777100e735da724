/*
 * Holds the app-wide state behind the pages: the active play, the premium purchase state kept in
 * Preferences, plot colours, and a lazily created database and JSON serializer. The constructor
 * tracks versions and loads styles. On the first launch after an upgrade it runs BackwardsCompat's
 * data migrations, and only then builds MainPage. OnStart restores the active play from the
 * database and catches its timer up, OnSleep stops and saves it, and OnResume adds the time spent
 * asleep. MakePurchase and CheckPremiumPurchase both connect to billing, record the resulting
 * PurchaseState, and disconnect in their finally blocks.
 */
using Newtonsoft.Json;
using org.mariuszgromada.math.mxparser;
using OxyPlot;
using Plugin.InAppBilling;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Exception = System.Exception;
using Math = System.Math;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        /// <summary>
        /// Holds a shared file until OnStart or OnSleep clears it; OnStart passes whether it is
        /// still null to ActivePlayClicked.
        /// </summary>
        Stream incomingFile;

        public static App Instance { get; set; }
        /// <summary>
        /// Write-only: if the root page already exists the import page opens at once; otherwise the
        /// stream waits in incomingFile for OnStart.
        /// </summary>
        public Stream IncomingFile
        {
            set
            {
                incomingFile = value;

                if (RootPage != null)
                    RootPage.Detail = new NavigationPage(new ShareImport(incomingFile));
            }
        }

        /// <summary>
        /// Used by the chart code to cut long axis labels to this many characters.
        /// </summary>
        public const int MAX_AXIS_LABEL_LENGTH = 20;

        ResourceDictionary dictionary;

        /// <summary>
        /// Set to true in OnResume and never reset in this class.
        /// </summary>
        public static bool IsResuming { get; set; }

        /// <summary>
        /// These light-theme defaults are reassigned at every OnStart, which switches them for the
        /// dark theme.
        /// </summary>
        public static OxyColor PlotTextColour { get; set; } = OxyColors.Black;
        public static OxyColor PlotStrokeColour { get; set; } = OxyColors.White;

        /// <summary>
        /// The chart palette; charts with more series than colours start again at the first.
        /// </summary>
        public static Color[] colors =
        {
            Color.FromHex("#8DD3C7"), Color.FromHex("#FFFFB3"), Color.FromHex("#BEBADA"), Color.FromHex("#FB8072"),
            Color.FromHex("#80B1D3"), Color.FromHex("#FDB462"), Color.FromHex("#B3DE69"), Color.FromHex("#FCCDE5")
        };

        /// <summary>
        /// Builds a new list on each read, so callers can change it without touching the palette.
        /// </summary>
        public static IList<OxyColor> DefaultColourValues => colors.Select(c => c.ToOxyColour()).ToList();

        /// <summary>
        /// Words left off the start of game titles when sorting, as saved on the Settings page.
        /// </summary>
        public static List<string> IgnoredArticles { get; set; } = Preferences.Get("IgnoredArticles", "The,A,An").Split(',').ToList();

        /// <summary>
        /// Created on first read of Database; the setter can replace it.
        /// </summary>
        private static DatabaseBase database;

        static Play activePlay;
        public static MainPage RootPage { get { return Current.MainPage as MainPage; } }
        /// <summary>
        /// Must be assigned before ActivePlay changes or OnStart runs, because both write to its
        /// panels.
        /// </summary>
        public static MenuPage MenuPage;

        /// <summary>
        /// The same product id is used for buying and for checking the purchase.
        /// </summary>
        const string productId = "premium";

        /// <summary>
        /// Setting the play it already holds does nothing. IsActive is cleared only when moving to
        /// null, so switching straight from one play to another leaves the old play's flag as it
        /// was.
        /// </summary>
        public static Play ActivePlay
        {
            get
            {
                return activePlay;
            }
            set
            {
                if (activePlay != value)
                {
                    if (activePlay != null && value == null)
                        activePlay.IsActive = false;
                    activePlay = value;

                    if (activePlay != null)
                        activePlay.IsActive = true;

                    // The active-play panel and the achievements panel are always shown opposite
                    // each other.
                    MenuPage.pnlActivePlay.IsVisible = activePlay != null;

                    MenuPage.pnlAchievements.IsVisible = activePlay == null;

                    MenuPage.BindingContext = activePlay;

                }
            }
        }

        /// <summary>
        /// Stored as the enum member's name, with the name of Unknown as default; Enum.Parse throws
        /// if the stored text is not a member name.
        /// </summary>
        public static PurchaseState PremiumState
        {
            get
            {
                string sPurchaseState = Preferences.Get("PremiumState", PurchaseState.Unknown.ToString());
                return (PurchaseState)Enum.Parse(typeof(PurchaseState), sPurchaseState);
            }
            set
            {
                Preferences.Set("PremiumState", value.ToString());
            }
        }

        /// <summary>
        /// Empty until a purchase completes in MakePurchase.
        /// </summary>
        public static string PremiumId
        {
            get
            {
                return Preferences.Get("PremiumId", "");
            }
            set
            {
                Preferences.Set("PremiumId", value);
            }
        }

        /// <summary>
        /// Empty until a purchase completes in MakePurchase.
        /// </summary>
        public static string PremiumToken
        {
            get
            {
                return Preferences.Get("PremiumToken", "");
            }
            set
            {
                Preferences.Set("PremiumToken", value);
            }
        }

        /// <summary>
        /// iOS is always premium; elsewhere Purchased, Canceled and FreeTrial count, and every
        /// other state, Unknown included, does not.
        /// </summary>
        public static bool IsPremium
        {
            get
            {
                if (Device.RuntimePlatform == "iOS")
                    return true;

                return PremiumState == PurchaseState.Purchased || PremiumState == PurchaseState.Canceled || PremiumState == PurchaseState.FreeTrial;
            }
        }

        /// <summary>
        /// Compared with the display's Width and Height, which are in pixels; both must be within
        /// limits.
        /// </summary>
        const int smallWidthResolution = 768;
        const int smallHeightResolution = 1334;

        public static bool IsASmallDevice
        {
            get
            {
                // Example: a 750 x 1334 display counts as small, while 1080 x 1920 does not
                // because its width is over 768.
                var display = DeviceDisplay.MainDisplayInfo;
                double width = display.Width;
                double height = display.Height;
                // defined for iPhone 6
                return width <= smallWidthResolution && height <= smallHeightResolution;
            }
        }

        /// <summary>
        /// Instance is set first and MainPage last, so styles, the ad resource and any migrations
        /// are ready before the first page is built.
        /// </summary>
        public App()
        {
            InitializeComponent();

            Instance = this;

            Log.StartBugSnagSession();

            // Must run before the VersionTracking flags and previous build or version are read
            // below.
            Xamarin.Essentials.VersionTracking.Track();

            LoadStyles();

            Resources.Add("adBanner", "ca-app-pub-0000000000000000/0000000000");

            // Fresh installs skip migration; it runs only on the first launch of a new version
            // after an earlier one.
            if (!Xamarin.Essentials.VersionTracking.IsFirstLaunchEver
                && Xamarin.Essentials.VersionTracking.IsFirstLaunchForCurrentVersion)
            {
                // A failed migration is logged and swallowed, so the app still starts.
                try
                {
                    BackwardsCompat();
                }
                catch (Exception ex)
                {
                    Log.WriteError(ex, false);
                }
            }

            MainPage = new MainPage();
        }

        static Newtonsoft.Json.JsonSerializer jsonSerializer;

        /// <summary>
        /// Merges exactly one of the two shared style dictionaries, chosen by IsASmallDevice.
        /// </summary>
        void LoadStyles()
        {
            if (IsASmallDevice)
            {
                dictionary.MergedDictionaries.Add(SmallScreenStyle.SharedInstance);
                return;
            }

            dictionary.MergedDictionaries.Add(NormalScreenStyle.SharedInstance);
        }

        /// <summary>
        /// Each block checks the previous build number or version on its own, so one upgrade can
        /// run several blocks in the order written. Example: previous build 70 runs all three build
        /// blocks (at most 106, 86 and 73). int.Parse throws on a build that is not numeric, which
        /// the constructor catches.
        /// </summary>
        public static void BackwardsCompat()
        {
            if (!string.IsNullOrEmpty(Xamarin.Essentials.VersionTracking.PreviousBuild) &&
                int.Parse(Xamarin.Essentials.VersionTracking.PreviousBuild) <= 106)
                Play.CreateDetailedPlayerStrings(Database.GetPlays(false), true);

            if (!string.IsNullOrEmpty(Xamarin.Essentials.VersionTracking.PreviousBuild) &&
                int.Parse(Xamarin.Essentials.VersionTracking.PreviousBuild) <= 86)
                Database.UpdateIncomplete();

            if (!string.IsNullOrEmpty(Xamarin.Essentials.VersionTracking.PreviousBuild) &&
                int.Parse(Xamarin.Essentials.VersionTracking.PreviousBuild) <= 73)
            {
                // Every existing tag is given the Play type.
                var l = Database.GetTags().ToList();
                l.ForEach(t => t.TagType = Tag.enTagType.Play);
                Database.SaveItems(l, true);
            }

            if (!string.IsNullOrEmpty(Xamarin.Essentials.VersionTracking.PreviousVersion) &&
                Version.Parse(Xamarin.Essentials.VersionTracking.PreviousVersion) <= new Version(1, 1, 0, 0))
            {
                // Only board-game links between objects and groups are cleaned here.
                var boardGameGroups = Database.GetObjectGroups().Where(og => og.GroupTypeEnum == ObjectGroup.enGroupType.BoardGame).ToList();

                //remove multiples
                for (int i = boardGameGroups.Count() - 1; i >= 0; i--)
                {
                    // Walking backwards lets RemoveAt run without skipping entries and keeps the
                    // lowest-index copy. Example: three equal links at 0, 1 and 2 delete 2 (others
                    // remain), then 1 (0 remains), and keep 0.
                    if (boardGameGroups.Any(g => g.ID != boardGameGroups[i].ID && g.GroupID == boardGameGroups[i].GroupID && g.ObjectID == (boardGameGroups[i].ObjectID)))
                    {
                        Database.DeleteItem(boardGameGroups[i]);
                        boardGameGroups.RemoveAt(i);
                    }
                }

                //remove unrelated
                var l = new List<Game>();
                // Games whose GroupID has no matching board-game link get GroupID 0 and are saved
                // in one batch.
                foreach (var g in Database.GetGames())
                {
                    if (g.GroupID > 0 && Database.GetObjectGroup(g.GroupID, g.ID, ObjectGroup.enGroupType.BoardGame) == null)
                    {
                        g.GroupID = 0;
                        l.Add(g);
                    }
                }
                Database.SaveItems(l, true);

                Database.UpdateGameType();

                Database.UpdateScoresheetHasStartPlayer();
            }

            if (!string.IsNullOrEmpty(Xamarin.Essentials.VersionTracking.PreviousVersion) &&
                Version.Parse(Xamarin.Essentials.VersionTracking.PreviousVersion) <= new Version(1, 0, 7, 0)) //ie version 1.0.7
            {
                // Applies only to upgrades from 1.0.7 or earlier.
                Database.UpdateActivePlays();
            }

            if (!string.IsNullOrEmpty(Xamarin.Essentials.VersionTracking.PreviousVersion) &&
                Version.Parse(Xamarin.Essentials.VersionTracking.PreviousVersion) <= new Version(1, 0, 6, 0)) //ie version 1.0.6
            {
                // Every record of these seven kinds is read and saved back.
                Database.SaveItems(Database.GetPlayers(), true);
                Database.SaveItems(Database.GetLocations(), true);
                Database.SaveItems(Database.GetPlays(false), true);
                Database.SaveItems(Database.GetExpansionPlays(), true);
                Database.SaveItems(Database.GetRoles(), true);
                Database.SaveItems(Database.GetTags(), true);
                Database.SaveItems(Database.GetScoreSheets(), true);
            }

            if (!string.IsNullOrEmpty(Xamarin.Essentials.VersionTracking.PreviousVersion) &&
                Version.Parse(Xamarin.Essentials.VersionTracking.PreviousVersion) <= new Version(0, 1, 5, 2)) //ie version 0.1.5 or less
            {
                // make sure game doesn't have more than one scoresheet that isn't used
                var scoreSheets = Database.GetScoreSheets();
                // Score sheets whose usage count is zero are deleted, but one is always kept.
                // Example: three unused sheets delete the first two, then the loop breaks with the
                // count at 1.
                foreach (var game in Database.GetGames())
                {
                    game.ScoreSheets = scoreSheets.Where(ss => ss.GameID == game.ID).ToList();

                    var scoreSheetCount = game.ScoreSheets.Count;
                    foreach (var ss in game.ScoreSheets)
                    {
                        if (scoreSheetCount == 1) //keep at least one scoresheet
                            break;

                        if (Database.GetScoreSheetUsage(ss.ID) == 0)
                        {
                            Database.DeleteItem(ss);

                            scoreSheetCount--;
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(Xamarin.Essentials.VersionTracking.PreviousVersion) &&
                Version.Parse(Xamarin.Essentials.VersionTracking.PreviousVersion) <= new Version(0, 1, 7, 1)) //ie version 0.1.7 or less
            {
                // make sure play has correct scoresheet populated
                foreach (var play in Database.GetPlays(false))
                {
                    // A play's sheet is loaded by ID; a game play without one gets the game's
                    // first sheet, or a new sheet when the game has none.
                    if (play.ScoreSheetID > 0)
                        play.ScoreSheet = Database.GetScoreSheet(play.ScoreSheetID);

                    if (play.GameID > 0 && play.ScoreSheet == null)
                    {
                        List<ScoreSheet> scoreSheets = Database.GetScoreSheets(new List<int>() { play.GameID });
                        if (scoreSheets.IsNullOrEmpty())
                        {
                            var newsc = new ScoreSheet() { GameID = play.GameID };
                            Database.SaveItem(newsc);
                            // The new sheet's ID is read after SaveItem, so the play links to the
                            // saved record.
                            play.ScoreSheetID = newsc.ID;
                            Database.SaveItem(play);
                        }
                        else
                        {
                            play.ScoreSheetID = scoreSheets[0].ID;
                            Database.SaveItem(play);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Lazily creates one shared DatabaseBase on first read.
        /// </summary>
        public static DatabaseBase Database
        {
            get
            {
                if (database == null)
                {
                    // create the database object
                    database = new DatabaseBase();
                }

                return database;
            }
            set { database = value; }
        }

        /// <summary>
        /// async void, so exceptions from the premium check are not returned to a caller.
        /// </summary>
        protected override async void OnStart()
        {
            // Reset on every start so the colours follow the current theme, dark using white text
            // on a dark stroke.
            PlotTextColour = OxyColors.Black;
            PlotStrokeColour = OxyColors.White;
            if (Current.RequestedTheme == OSAppTheme.Dark)
            {
                PlotTextColour = OxyColors.White;
                PlotStrokeColour = OxyColor.Parse("#303030");
            }

            bool menuPageClicked = false;
            // menuPageClicked records that the play was loaded here from the database rather than
            // already held in memory.
            if (ActivePlay == null)
            {
                ActivePlay = App.Database.GetActivePlay();
                menuPageClicked = true;
            }

            // The panels are set again because the ActivePlay setter only updates them when the
            // value changes, which did not happen if the play was already held.
            if (ActivePlay != null)
            {
                MenuPage.pnlActivePlay.IsVisible = true;
                MenuPage.pnlAchievements.IsVisible = false;
                MenuPage.BindingContext = ActivePlay;
                // The second argument is true when no shared file is waiting.
                MenuPage.ActivePlayClicked(menuPageClicked, incomingFile == null);

                if (ActivePlay?.PlayTimer != null && ActivePlay.PlayTimerRunning)
                {
                    // Adds the time asleep to the duration. Example: slept at 10:00, started at
                    // 10:15, with 20 minutes recorded, gives 35 minutes.
                    ActivePlay.DurationTimeSpan = ActivePlay.DurationTimeSpan.Add(DateTime.Now - ActivePlay.SleepDateTime);
                    ActivePlay.PlayTimer.Start();
                    ActivePlay.PlayTimerRunning = true;
                }
            }
            else
                MenuPage.pnlAchievements.IsVisible = true;

            // The pending file has been handed to ActivePlayClicked, so it is dropped.
            incomingFile = null;

            // Handle when your app starts
            if (IsPremium)
                await CheckPremiumPurchase();
        }

        /// <summary>
        /// Records when sleep began so OnStart or OnResume can add the gap; a failed save is logged
        /// and does not stop sleeping.
        /// </summary>
        protected override async void OnSleep()
        {
            if (ActivePlay?.PlayTimer != null)
            {
                ActivePlay.SleepDateTime = DateTime.Now;
                ActivePlay.PlayTimer.Stop();

                // The play is marked active before saving, so the stored record carries the flag.
                ActivePlay.IsActive = true;

                try
                {
                    await ActivePlay.SaveInTransaction(false, true);
                }
                catch (Exception ex)
                {
                    Log.WriteError(ex, false);
                }
            }
            // A file that was not consumed before sleeping is dropped.
            incomingFile = null;

            // Handle when your app sleeps
        }

        /// <summary>
        /// Adds the sleep gap only when the timer was running; PlayTimerRunning keeps its value.
        /// </summary>
        protected override void OnResume()
        {
            IsResuming = true;
            if (ActivePlay?.PlayTimer != null && ActivePlay.PlayTimerRunning)
            {
                ActivePlay.DurationTimeSpan = ActivePlay.DurationTimeSpan.Add(DateTime.Now - ActivePlay.SleepDateTime);
                ActivePlay.PlayTimer.Start();
            }

            // Handle when your app resumes
        }

        /// <summary>
        /// Configured once on first read. TypeNameHandling.All and
        /// PreserveReferencesHandling.Objects write type names and object references,
        /// IgnoreAndPopulate leaves out default values and fills them back in on reading, and
        /// Replace makes collections replace existing ones rather than being added to.
        /// </summary>
        public static Newtonsoft.Json.JsonSerializer JsonSerializer
        {
            get
            {
                if (jsonSerializer == null)
                {
                    jsonSerializer = new Newtonsoft.Json.JsonSerializer();
                    jsonSerializer.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
                    jsonSerializer.PreserveReferencesHandling = PreserveReferencesHandling.Objects;
                    jsonSerializer.NullValueHandling = NullValueHandling.Ignore;
                    jsonSerializer.DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate;
                    jsonSerializer.TypeNameHandling = TypeNameHandling.All;
                    jsonSerializer.Formatting = Formatting.None;
                    jsonSerializer.ObjectCreationHandling = ObjectCreationHandling.Replace;
                    jsonSerializer.MissingMemberHandling = MissingMemberHandling.Ignore;
                    jsonSerializer.ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor;
                }

                return jsonSerializer;
            }
        }

        /// <summary>
        /// Returns null when connection fails, when no purchase comes back, or on an exception, and
        /// returns an empty string otherwise, even if the state stays Pending.
        /// </summary>
        public static async Task<string> MakePurchase(string source)
        {
            string backupFilePath = "";
            try
            {
                var billing = CrossInAppBilling.Current;
                var connected = await billing.ConnectAsync();

                // The early return still reaches the finally block, so billing is disconnected.
                if (!connected)
                {
                    await Current.MainPage.DisplayAlert("In-App-Purchase", "Couldn't connect to billing...", "OK");
                    return null;
                }

                //Try to purchase an item
                var purchase = await billing.PurchaseAsync(productId, ItemType.InAppPurchase, "premium_upgrade");

                //Possibility that a null came through.
                if (purchase == null)
                {
                    //did not purchase
                    PremiumState = PurchaseState.Unknown;
                    return null;
                }

                // The returned state is stored before anything else, so Canceled or FreeTrial also
                // take effect through IsPremium.
                PremiumState = purchase.State;
                if (PremiumState == PurchaseState.Purchased)
                {
                    //Purchased, save this information
                    PremiumId = purchase.ProductId;
                    PremiumToken = purchase.PurchaseToken;

                    // Once a purchase is confirmed, plays, groups, score sheets, tags and images
                    // are exported to a zip in the cache folder; CreateDirectory does nothing if
                    // the folder exists.
                    var backupFolder = System.IO.Path.Combine(FileSystem.CacheDirectory, "PelveRa_Tracker_Backups");
                    Directory.CreateDirectory(backupFolder);
                    backupFilePath = System.IO.Path.Combine(backupFolder, "PelveRa_Tracker_Pax_Backup.zip");

                    App.Database.SaveExport(new List<DatabaseBase.enExportType>()
                    {
                        DatabaseBase.enExportType.Plays,
                        DatabaseBase.enExportType.ObjectGroups,
                        DatabaseBase.enExportType.ScoreSheets,
                        DatabaseBase.enExportType.Tags,
                        DatabaseBase.enExportType.Images
                    }, backupFilePath);
                }
                else if (PremiumState == PurchaseState.Pending) // attempt to reconnect
                {
                    await Current.MainPage.DisplayAlert("In-App-Purchase", "Pending...please wait...", "OK");
                    // Retries up to six times at 10-second intervals, about one minute, updating
                    // PremiumState each round and stopping on a null result or a purchase.
                    for (int i = 1; i <= 6; i++)
                    {
                        await Task.Delay(10000);
                        purchase = await billing.PurchaseAsync(productId, ItemType.InAppPurchase, "premium_upgrade");
                        if (purchase == null)
                            break;
                        PremiumState = purchase.State;
                        if (PremiumState == PurchaseState.Purchased)
                        {
                            //Purchased, save this information
                            PremiumId = purchase.ProductId;
                            PremiumToken = purchase.PurchaseToken;

                            var backupFolder = System.IO.Path.Combine(FileSystem.CacheDirectory, "PelveRa_Tracker_Backups");
                            Directory.CreateDirectory(backupFolder);
                            backupFilePath = System.IO.Path.Combine(backupFolder, "PelveRa_Tracker_Pax_Backup.zip");

                            App.Database.SaveExport(new List<DatabaseBase.enExportType>()
                            {
                                DatabaseBase.enExportType.Plays,
                                DatabaseBase.enExportType.ObjectGroups,
                                DatabaseBase.enExportType.ScoreSheets,
                                DatabaseBase.enExportType.Tags,
                                DatabaseBase.enExportType.Images
                            }, backupFilePath);

                            break;
                        }
                    }
                }

                // An empty result tells the caller there is no failure to show.
                return "";
            }
            catch (System.Exception e)
            {
                // Data["PurchaseState"] is null when the key is missing, which adds nothing to the
                // message.
                Console.WriteLine(e);
                Log.WriteError(e, $"Failed to make purchase. {e.Data["PurchaseState"]}");

                return null;
            }
            finally
            {
                // Runs on every path, the early returns included.
                await CrossInAppBilling.Current.DisconnectAsync();
            }
        }

        /// <summary>
        /// Returns an empty string when premium, the state name when not, and null on an exception;
        /// a failed connection only shows the alert, and the purchase query still runs.
        /// </summary>
        public static async Task<string> CheckPremiumPurchase()
        {
            try
            {
                var billing = CrossInAppBilling.Current;

                var connected = await billing.ConnectAsync();

                if (!connected)
                {
                    await Current.MainPage.DisplayAlert("In-App-Purchase", "Couldn't connect to billing...", "OK");
                }

                var purchase = await billing.PurchaseAsync(productId, ItemType.InAppPurchase, null);

                // No result sets Unknown, which makes IsPremium false outside iOS.
                if (purchase != null)
                {
                    PremiumState = purchase.State;
                }
                else
                {
                    PremiumState = PurchaseState.Unknown;
                }

                // Only a status that is not premium is returned, for the caller to show.
                return IsPremium ? "" : PremiumState.ToString();
            }
            catch (Exception ex)
            {
                // The failure is logged and null is returned so the caller can tell it apart from
                // a status.
                Log.WriteError(ex, String.Format("Failed to check premium purchases."));
                return null;
            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
            }
        }
    }
}
