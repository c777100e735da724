/*
 * Tracks fixed in-app goals over the app's data and records when each one is first reached. A
 * single lazily built list holds one subclass instance per goal. Each subclass's Update reads
 * counts from App.Database into CurrentCount. The static Check methods run IsNewlyCompleted over
 * all or part of that list. A goal that reaches GoalCount stores its completion time in
 * Preferences under its Key. Those stored dates then drive IsComplete, Completion, Image, the
 * total score shown in App.MenuPage and the unlock popup.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PelveRa
{
    public abstract class Achievement : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by every caller and built once by CreateAchievements; it stays null until
        /// Achievements is first read.
        /// </summary>
        private static List<Achievement> achievements;

        /// <summary>
        /// Picks which count a subclass's Update and ShowHelp use; a subclass ignores the values it
        /// has no branch for.
        /// </summary>
        public enum enType { Count, Play, Win, Expansion, Tag, Round, Role, HIndex }

        /// <summary>
        /// Fills CurrentCount from the database; IsNewlyCompleted calls it just before comparing
        /// against GoalCount.
        /// </summary>
        protected abstract void Update();
        public abstract void ShowHelp();

        /// <summary>
        /// Every read goes through CreateAchievements, so callers never see a null list.
        /// </summary>
        public static List<Achievement> Achievements
        {
            get
            {
                CreateAchievements();
                return achievements;
            }
        }

        private static void CreateAchievements()
        {
            // The null check makes creation happen once; later reads return the same instances, so
            // CurrentCount values persist between checks.
            if (achievements == null)
            {
                // IDs must stay stable and unique, because each ID forms the Preferences key
                // holding that goal's completion date.
                achievements = new List<Achievement>() {
                    //Achievement 1-6 Player
                    new PlayerAchievment(1, "Add a New Player", "Add your first player.", 1, enType.Count, 5),
                    new PlayerAchievment(2, "Good For A Game", "Have 4 different players in your Players list.", 4, enType.Count, 10),
                    new PlayerAchievment(3, "Popular", "Have 25 different players in your Players list.", 25, enType.Count, 50),
                    new PlayerAchievment(4, "Veteran", "Record 100 plays with a single player.", 100, enType.Play, 50),
                    new PlayerAchievment(5, "Ultra Vet", "Record 1000 plays with a single player.", 1000, enType.Play, 100),
                    new PlayerAchievment(6, "Winner Winner Chicken Dinner", "Record 100 wins with a single player.", 100, enType.Win, 75),

                    //Achievement 7-8 PlayerGroup
                    new PlayerGroupAchievment(7, "Create a Player Group", "Create your first player group.", 1, enType.Count, 10),
                    new PlayerGroupAchievment(8, "Groupies", "Have 10 player groups.", 10, enType.Count, 50),

                    //Achievement 9-10 Location
                    new LocationAchievment(9, "Add a New Location", "Add your first location.", 1, enType.Count, 5),
                    new LocationAchievment(10, "I've Been Everywhere, Man", "Record a Play at 25 different locations.", 25, enType.Play, 50),

                    //Achievement 11-17 Game
                    new GameAchievment(11, "Add a new Game", "Add your first game.", 1, enType.Count, 5),
                    new GameAchievment(12, "Collector", "Have 50 games in your collection.", 50, enType.Count, 50),
                    new GameAchievment(13, "Still in the Shrink Wrap", "Have 250 games in your collection.", 250, enType.Count, 100),
                    new GameAchievment(14, "Expanded", "Add an expansion to a game.", 1, enType.Expansion, 10),
                    new GameAchievment(15, "Tagged", "Add a tag to a game.", 1, enType.Tag, 10),
                    new GameAchievment(16, "Scoresheet", "Create a scoresheet with at least one round.", 1, enType.Round, 25),
                    new GameAchievment(17, "Role'n Role'n Role'n", "Have a game with 25 roles.", 25, enType.Role, 75),

                    //Achievement 18-28 Play
                    new PlayAchievment(18, "Record a New Play", "Record your first play.", 1, enType.Count, 5),
                    new PlayAchievment(19, "Decaplay", "Record 10 plays.", 10, enType.Count, 10),
                    new PlayAchievment(20, "Hectoplay", "Record 100 plays.", 100, enType.Count, 50),
                    new PlayAchievment(21, "Kiloplay", "Record 1000 plays.", 1000, enType.Count, 100),
                    new PlayAchievment(22, "Expansion Play", "Record a play using an expansion.", 1, enType.Expansion, 25),
                    new PlayAchievment(23, "Tagging a Play", "Record a play with tags.", 1, enType.Tag, 25),
                    new PlayAchievment(24, "Create a New Role", "Add a role to a player in a play.", 1, enType.Role, 10),
                    new PlayAchievment(25, "Multi-Role", "Record a play with a player with more than one role.", 2, enType.Role, 25),
                    new PlayAchievment(26, "5x5", "Get an H-Index of 5.", 5, enType.HIndex, 25),
                    new PlayAchievment(27, "10x10", "Get an H-Index of 10.", 10, enType.HIndex, 50),
                    new PlayAchievment(28, "20x20", "Get an H-Index of 20.", 20, enType.HIndex, 100),

                    //Achievement 29-30 Yearly
                    new YearlyHIndexAchievment(29, "Yearly 10x10", "Get an H-Index of 10 in a single calendar year.", 1, enType.HIndex, 25),
                    new YearlyHIndexAchievment(30, "Five Yearly 10x10", "Get an H-Index of 10, five calendar years in a row.", 5, enType.HIndex, 100),
                };
            }
        }

        /// <summary>
        /// ID, CurrentCount and CompletionDate are the members left out of JsonIgnore, so they are
        /// what JSON serialization writes.
        /// </summary>
        public int ID { get; set; }
        [JsonIgnore]
        public string Key => $"Achievement{ID}";
        [JsonIgnore]
        public string Name { get; set; }

        [JsonIgnore]
        public string Completion
        {
            get
            {
                // DateTime.MinValue is the "never completed" sentinel for the Preferences lookup.
                DateTime val = Preferences.Get(Key, DateTime.MinValue);
                if (val != DateTime.MinValue)
                    return "Completed: " + val.ToShortDateString();

                else if (GoalCount > 1)
                    return $"{CurrentCount}/{GoalCount}";

                // Returns null for an incomplete goal of 1, as there is no useful fraction to
                // show.
                return null;
            }
        }

        /// <summary>
        /// Reads and writes the same Preferences entry as IsComplete, so setting a date here (for
        /// example from deserialized JSON) marks the goal complete.
        /// </summary>
        public DateTime CompletionDate
        {
            get => Preferences.Get(Key, DateTime.MinValue);
            set
            {
                // Ignoring MinValue stops a missing or default date from being stored as if it
                // were a real completion.
                if (value != DateTime.MinValue)
                    Preferences.Set(Key, value);
            }
        }
        /// <summary>
        /// Newtonsoft's ShouldSerialize naming convention leaves CompletionDate out of the JSON for
        /// goals not yet completed.
        /// </summary>
        public bool ShouldSerializeCompletionDate() => CompletionDate != DateTime.MinValue;

        [JsonIgnore]
        public LayoutOptions Alignment => IsComplete ? LayoutOptions.Start : LayoutOptions.Center;
        [JsonIgnore]
        public string Description { get; set; }
        [JsonIgnore]
        public int GoalCount { get; set; }
        /// <summary>
        /// Holds the last value Update produced; it is not refreshed once the goal is complete,
        /// because IsNewlyCompleted returns early.
        /// </summary>
        public int CurrentCount { get; set; }
        [JsonIgnore]
        public bool IsComplete
        {
            get
            {
                // An ID of zero or less never counts as complete, whatever is stored.
                if (ID <= 0)
                    return false;

                var date = Preferences.Get(Key, DateTime.MinValue);
                return date != DateTime.MinValue;
            }
        }
        [JsonIgnore]
        public int Score { get; set; }
        [JsonIgnore]
        public enType Type { get; set; }

        [JsonIgnore]
        public string Image
        {
            get
            {
                if (IsComplete)
                    return "Achievement.png";
                else
                    return "AchievementLocked.png";
            }
        }

        /// <summary>
        /// The float cast avoids integer division: 7 of 25 gives 0.28 rather than 0.
        /// </summary>
        [JsonIgnore]
        public float Progress => CurrentCount / (float)GoalCount;
        /// <summary>
        /// Progress is only shown for multi-step goals still in progress; goals of 1 are simply
        /// locked or unlocked.
        /// </summary>
        [JsonIgnore]
        public bool ShowProgress => GoalCount > 1 && !IsComplete;

        public Achievement(int id, string name, string description, int goalCount, enType type, int score)
        {
            ID = id;
            Name = name;
            Description = description;
            GoalCount = goalCount;
            Type = type;
            Score = score;
        }

        /// <param name="showPopup">Hide popup when initially checking achievements on loading</param>
        public static void Check(bool showPopup)
        {
            // Every achievement is checked here, unlike the generic overloads below that filter
            // the list first.
            List<Achievement> newComplete = new List<Achievement>();
            foreach (var item in Achievements)
            {
                if (item.IsNewlyCompleted())
                    newComplete.Add(item);
            }
            // The score is a sum over all completed goals, not just the new ones, so it can be
            // rebuilt at any time from Preferences.
            int score = Achievements.Where(a => a.IsComplete).Sum(a => a.Score);
            // The label is updated on every call, even when nothing new completed, so the startup
            // check also sets the initial score.
            App.MenuPage.lblScore.Text = score.ToString();

            if (showPopup && !newComplete.IsNullOrEmpty())
                App.RootPage.Navigation.ShowPopup(new Popups.AchievementsUnlocked(newComplete));
        }

        public static void Reset()
        {
            foreach (var item in Achievements)
            {
                // Removing the keys makes IsComplete false again, so the next check can unlock and
                // announce each goal afresh.
                Preferences.Remove(item.Key);
            }
        }

        /// <summary>
        /// Check for codes which apply to specific achievement types
        /// </summary>
        public static void Check<T>() where T : Achievement
        {
            // Only achievements of subclass T are checked, which keeps a targeted check from
            // querying unrelated counts.
            List<Achievement> newComplete = new List<Achievement>();
            foreach (var item in Achievements.Where(i => i is T))
            {
                if (item.IsNewlyCompleted())
                    newComplete.Add(item);
            }
            // Unlike Check(bool), the score label and popup are touched only when something new
            // completed.
            if (!newComplete.IsNullOrEmpty())
            {
                int score = Achievements.Where(a => a.IsComplete).Sum(a => a.Score);
                App.MenuPage.lblScore.Text = score.ToString();
                App.RootPage.Navigation.ShowPopup(new Popups.AchievementsUnlocked(newComplete));
            }
        }

        public static void Check<T>(enType type) where T : Achievement
        {
            List<Achievement> newComplete = new List<Achievement>();
            // Narrows further to one enType within T, e.g. Check<GameAchievment>(enType.Tag) runs
            // only goal 15.
            foreach (var item in Achievements.Where(i => i.Type == type && i is T))
            {
                if (item.IsNewlyCompleted())
                    newComplete.Add(item);
            }
            if (!newComplete.IsNullOrEmpty())
            {
                int score = Achievements.Where(a => a.IsComplete).Sum(a => a.Score);
                App.MenuPage.lblScore.Text = score.ToString();
                App.RootPage.Navigation.ShowPopup(new Popups.AchievementsUnlocked(newComplete));
            }
        }

        public virtual bool IsNewlyCompleted()
        {
            // Returning early skips Update, so completed goals cost no database query.
            if (IsComplete)
                return false;

            // Update must run before the comparison, since CurrentCount otherwise holds a stale
            // value.
            Update();

            // Uses >= so a count that jumps past the goal between checks (e.g. 0 to 30 against 25)
            // still completes it.
            if (CurrentCount >= GoalCount)
            {
                //Save locally
                Preferences.Set(Key, DateTime.Now);
                //Update the UI image
                OnPropertyChanged("Image");
                //Return for UI notification
                return true;
            }
            return false;
        }

        /// <summary>
        /// Refreshes CurrentCount without saving a completion or raising notifications.
        /// </summary>
        public void Test()
        {
            Update();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string property = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }

    public class GameAchievment : Achievement
    {
        public GameAchievment(int id, string name, string description, int goalCount, enType type, int score) : base(id, name, description, goalCount, type, score)
        {
        }

        /// <summary>
        /// Each branch replaces CurrentCount; a Type with no branch leaves it unchanged.
        /// </summary>
        protected override void Update()
        {
            if (Type == enType.Count)
            {
                CurrentCount = App.Database.GetGames().Count;
            }
            else if (Type == enType.Expansion)
            {
                CurrentCount = App.Database.GetExpansionGroup().Count;
            }
            else if (Type == enType.Tag)
            {
                CurrentCount = App.Database.GetGameTags().Count;
            }
            else if (Type == enType.Round)
            {
                CurrentCount = App.Database.GetRounds().Count;
            }
            else if (Type == enType.Role)
            {
                // Groups roles by GameID and keeps the largest group, so the value is the most
                // roles on any one game: 3 on one game and 25 on another gives 25.
                var l = App.Database.GetRoles().ToLookup(i => i.GameID);
                int count = 0;
                foreach (var item in l)
                {
                    count = Math.Max(count, item.Count());
                }
                CurrentCount = count;
            }
        }

        /// <summary>
        /// async void, so callers cannot await the popup or alert, and it picks help content by the
        /// same Type as Update.
        /// </summary>
        public async override void ShowHelp()
        {
            if (Type == enType.Count)
            {
                await App.RootPage.Navigation.ShowPopupAsync(new Popups.NewGameHelp());
            }
            else if (Type == enType.Expansion)
            {
                await App.RootPage.Navigation.ShowPopupAsync(new Popups.NewExpansionHelp());
            }
            else if (Type == enType.Tag)
            {
                await App.RootPage.DisplayAlert("Game Tags", "Custom user defined tags can be added to games to be used to filter lists, stats and the Game Picker. Do this from the 'Edit Game' screen.", "OK");
            }
            else if (Type == enType.Round)
            {
                await App.RootPage.Navigation.ShowPopupAsync(new Popups.RoundHelp());
            }
            else if (Type == enType.Role)
            {
                await App.RootPage.DisplayAlert("Roles", "Roles can be added to a game during the setup of a play. Roles created within a play will be saved to the game for use in other plays of this game.", "OK");
            }
        }
    }

    public class PlayAchievment : Achievement
    {
        public PlayAchievment(int id, string name, string description, int goalCount, enType type, int score) : base(id, name, description, goalCount, type, score)
        {
        }

        protected override void Update()
        {
            if (Type == enType.Count || Type == enType.Play)
            {
                // Count and Play share one query; plays flagged IgnoreWinStats are left out of the
                // total.
                CurrentCount = App.Database.GetPlays(false).Where(p => !p.IgnoreWinStats).Count();
            }
            else if (Type == enType.Expansion)
            {
                CurrentCount = App.Database.GetExpansionPlays().Count;
            }
            else if (Type == enType.Tag)
            {
                CurrentCount = App.Database.GetPlayTags().Count;
            }
            else if (Type == enType.Role)
            {
                // A goal of 1 only needs any role in any play, so the raw row count is enough.
                if (GoalCount == 1)
                    CurrentCount = App.Database.GetPlayerScoreRoles().Count;
                else
                {
                    // Grouping by PlayerScoreID gives roles per player per play; the biggest group
                    // is compared with the goal of 2 for "more than one role".
                    var l = App.Database.GetPlayerScoreRoles().ToLookup(i => i.PlayerScoreID);
                    int count = 0;
                    foreach (var item in l)
                    {
                        count = Math.Max(count, item.Count());
                    }
                    CurrentCount = count;
                }
            }
            else if (Type == enType.HIndex)
            {
                // end is set when a game fails the test, and the next iteration breaks.
                bool end = false;
                int h = 0; //h-core
                // Games are sorted by play count descending; the Title tie-break fixes the order
                // but does not change h.
                foreach (var item in App.Database.GetGames().OrderByDescending(g => g.PlayCount).ThenBy(g => g.Title).ToList())
                {
                    if (end)
                        break;

                    // h grows while the next game has more plays than the current h, e.g. counts
                    // 12, 9, 4, 4, 1 give h = 1, 2, 3, 4, then 1 > 4 fails, so h = 4.
                    if (item.PlayCount > h)
                        h++;
                    else
                        end = true;
                }
                CurrentCount = h;
            }
        }

        public async override void ShowHelp()
        {
            if (Type == enType.Count || Type == enType.Play)
            {
                await App.RootPage.DisplayAlert("New Play", "Tap the 'Start Play' button to bring up a list of games in your collection to play.", "OK");
            }
            else if (Type == enType.Expansion)
            {
                await App.RootPage.Navigation.ShowPopupAsync(new Popups.NewExpansionPlayHelp());
            }
            else if (Type == enType.Tag)
            {
                await App.RootPage.Navigation.ShowPopupAsync(new Popups.NewPlayTagHelp());
            }
            else if (Type == enType.Role)
            {
                if(GoalCount == 1)
                    await App.RootPage.DisplayAlert("Player Roles", "Roles can be defined during a play by tapping the 'Define Roles' button. When a game being played has roles defined a 'Set Role...' link will be added to the scoresheet for each player.", "OK");
                else
                    await App.RootPage.DisplayAlert("Multiple Player Roles", "Each player within a play can have multiple roles assigned to them. Stats can then be view for each role individually or as a combined entity.", "OK");
            }
            else if (Type == enType.HIndex)
            {
                await App.RootPage.DisplayAlert("H-Index", "Your H-Index is the highest value at which the number of games equals the number of plays of each. Eg playing 10 games at least 10 times each for a H-Index of 10.", "OK");
            }
        }
    }

    public class PlayerAchievment : Achievement
    {

        public PlayerAchievment(int id, string name, string description, int goalCount, enType type, int score) : base(id, name, description, goalCount, type, score)
        {
        }

        /// <summary>
        /// Win and Play take the single player's best total from MostWins and MostPlays, not a sum
        /// across players.
        /// </summary>
        protected override void Update()
        {
            if (Type == enType.Count)
            {
                CurrentCount = App.Database.GetPlayers().Count;
            }
            else if (Type == enType.Win)
            {
                CurrentCount = App.Database.MostWins();
            }
            else if (Type == enType.Play)
            {
                CurrentCount = App.Database.MostPlays();
            }
        }

        public async override void ShowHelp()
        {
            if (Type == enType.Count)
            {
                await App.RootPage.DisplayAlert("New Player", "Tap the 'New Player' button from the 'Players' list screen.", "OK");
            }
            else if (Type == enType.Win)
            {
                await App.RootPage.DisplayAlert("Player Wins", "Depending on the win condition of the scoresheet the winning player may be calculated automatically. To override the winning player or if the win condition is set to manual, the meeple silouette can be tapped next to the players name in the scoresheet.", "OK");
            }
            else if (Type == enType.Play)
            {
                await App.RootPage.DisplayAlert("Adding Players to a Play", "Tap the 'Choose Player's button on the play screen to add players to a play. Anonymous players can be added to record scores and player counts for statistics without tracking player specific stats.", "OK");
            }
        }
    }

    public class PlayerGroupAchievment : Achievement
    {
        public PlayerGroupAchievment(int id, string name, string description, int goalCount, enType type, int score) : base(id, name, description, goalCount, type, score)
        {
        }

        protected override void Update()
        {
            if (Type == enType.Count)
            {
                // Only Count is handled; other types leave CurrentCount as it was.
                CurrentCount = App.Database.GetPlayerGroups().Count;
            }
        }

        public async override void ShowHelp()
        {
            if (Type == enType.Count)
            {
                await App.RootPage.Navigation.ShowPopupAsync(new Popups.PlayerGroupsHelp());
            }
        }
    }

    public class LocationAchievment : Achievement
    {
        public LocationAchievment(int id, string name, string description, int goalCount, enType type, int score) : base(id, name, description, goalCount, type, score)
        {
        }

        protected override void Update()
        {
            if (Type == enType.Count)
            {
                CurrentCount = App.Database.GetLocations().Count;
            }
            else if (Type == enType.Play)
            {
                // Counts distinct locations with at least one play, rather than total plays.
                CurrentCount = App.Database.GetLocations().Where(l => l.PlayCount > 0).Count();
            }
        }

        public async override void ShowHelp()
        {
            if (Type == enType.Count)
            {
                await App.RootPage.DisplayAlert("New Location", "Tap the 'New Location' button from the 'Locations' list screen.", "OK");
            }
            else if (Type == enType.Play)
            {
                await App.RootPage.DisplayAlert("Adding Location to a Play", "Tap the 'Set Location...' link on the play screen to add a location to a play.", "OK");
            }
        }
    }

    public class YearlyHIndexAchievment : Achievement
    {
        public YearlyHIndexAchievment(int id, string name, string description, int goalCount, enType type, int score) : base(id, name, description, goalCount, type, score)
        {
        }

        /// <summary>
        /// GoalCount here is a number of years, while the H-index threshold of 10 is fixed in the
        /// code below.
        /// </summary>
        protected override void Update()
        {
            var plays = App.Database.GetPlayDates();
            // With no play dates, CurrentCount is left unchanged.
            if (plays.Count > 0)
            {
                // The year of the first returned play date is the lower bound for the year loop
                // below.
                DateTime date = plays[0].DateTime;
                //Iterate back through years, count consecutive y/y H-Indexes
                int count = 0;
                bool end = false;
                int h = 0; //h-core
                //Check current year first
                foreach (var item in App.Database.GetGamesDetailsList(new DateTime(DateTime.Now.Year, 1, 1), new DateTime(DateTime.Now.Year + 1, 1, 1)))
                {
                    if (end)
                        break;

                    if (item.PlayCount > h)
                        h++;
                    else
                        end = true;
                }

                // The current year adds one when it reaches 10 but does not end the streak when it
                // falls short, since the year may still be in progress.
                if (h >= 10)
                    count++;

                //Iterate back through years
                if (date.Year < DateTime.Now.Year)
                {
                    // Walks backwards one year at a time from last year down to the lower bound.
                    for (int year = DateTime.Now.Year - 1; year >= date.Year; year--)
                    {
                        end = false;
                        int yearHIndex = 0;
                        // Each year's list is scanned with the same h-core rule as PlayAchievment;
                        // the result is only an H-index if the list comes ordered by play count
                        // descending.
                        foreach (var item in App.Database.GetGamesDetailsList(new DateTime(year, 1, 1), new DateTime(year + 1, 1, 1)))
                        {
                            if (end)
                                break;

                            if (item.PlayCount > yearHIndex)
                                yearHIndex++;
                            else
                                end = true;
                        }

                        // The first past year under 10 ends the count. For example, current year
                        // 6, then 12, 11, 8 gives 0 + 1 + 1 and stops, so CurrentCount = 2.
                        if (yearHIndex < 10)
                            break;
                        else
                            count++;
                    }
                }
                CurrentCount = count;
            }
        }

        public async override void ShowHelp()
        {
            await App.RootPage.DisplayAlert("H-Index", "Your yearly H-Index is the highest value at which the number of games equals the number of plays of each in a calendar year. Eg playing 10 games at least 10 times each for a H-Index of 10.", "OK");
        }
    }
}
