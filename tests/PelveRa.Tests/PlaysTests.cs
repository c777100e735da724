/*
 * Each test drives the app through the HostApp that Boot.Start returns, sending text commands
 * (tap, row, type, pick, answer, back, menu, sleep, resume) and reading the text rendering of the
 * screen that Run and Show return. StartPlay seeds data and reaches Record Play. Find turns a
 * screen into a view number such as "#12", and TypeScore and RowOf build commands from those
 * screens. After the UI steps, tests check the screen, App.ActivePlay and the stored rows in
 * DatabaseBase.Database. Boot.Restart replaces the host partway through some tests to check what a
 * restart keeps.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using PelveRa.Host;
using Xamarin.Essentials;
using Xunit;

namespace PelveRa.Tests
{
    /// <summary>
    /// Recording plays, each driven from the app's start as a user would.
    /// Games and players are set up through the app's own classes.
    /// </summary>
    public class PlaysTests
    {
        /// <summary>Boots with the games and players given, starts a play of the first game from
        /// Summary and chooses the players.</summary>
        static HostApp StartPlay(string[] games, string[] players = null, Action setUp = null)
        {
            // Seeding comes after the boot, and setUp runs after the seeding, so a setUp can read
            // the seeded rows; the Notes test takes the first Game row.
            var host = Boot.Start();
            // A null list becomes empty so the loops and the Length check below need no null test.
            players = players ?? new string[0];
            foreach (string title in games)
                Seed.Game(title);
            foreach (string name in players)
                Seed.Player(name);
            setUp?.Invoke();
            host.Run("tap \"Start Play...\"");
            // Picks the first game row; the tests expect this to be the first title passed, e.g.
            // Azul of Azul and Catan.
            host.Run("row listView 1");
            if (players.Length > 0)
            {
                // Row i selects the i-th listed player, so with Alice and Bob both are chosen;
                // back returns to Record Play.
                host.Run("tap \"Choose Players\"");
                for (int i = 1; i <= players.Length; i++)
                    host.Run("row listView " + i);
                host.Run("back");
            }
            return host;
        }

        /// <summary>The number (#n) of the index-th view of a kind on the screen, counted after
        /// the line showing a player's name when one is given (e.g. their score entry).</summary>
        static string Find(string screen, string kind, string player = null, int index = 1)
        {
            // The screen is one view per line, each line starting with its number, e.g. "#5 Entry:
            // \"9\"".
            var lines = screen.Split('\n');
            // With no player, start is -1 and Skip(0) below scans the whole screen; otherwise the
            // scan begins after the player's name label.
            int start = player == null ? -1 : Array.FindIndex(lines, l => l.Trim() == "Label: \"" + player + "\"");
            // Fails with the whole screen in the message, so a missing name shows what was
            // actually there.
            Assert.True(player == null || start >= 0, player + " is not on the screen:\n" + screen);
            // The \b stops kind from matching the start of a longer view name. ElementAt throws
            // when fewer than index views follow. In the scoresheet test, index 3 after Alice is
            // the third Entry: her total after two round entries.
            var found = lines.Skip(start + 1).Select(l => Regex.Match(l, @"^\s*(#\d+) " + kind + @"\b")).Where(m => m.Success).ElementAt(index - 1);
            return found.Groups[1].Value;
        }

        /// <summary>
        /// Returns the screen after typing, which callers can read without another Show.
        /// </summary>
        static string TypeScore(HostApp host, string player, string score, int entry = 1) =>
            host.Run("type " + Find(host.Show(), "Entry", player, entry) + " " + score);

        /// <summary>The one play stored, loaded as the app loads a play.</summary>
        static Play OnlyPlay()
        {
            // Single throws unless exactly one play row exists, so callers also assert there is
            // one stored play.
            var play = DatabaseBase.Database.Table<Play>().Single();
            // The tests read PlayerScores, Location, ExpansionPlays and Tags only after this call.
            play.LoadData();
            return play;
        }

        /// <summary>
        /// Throws if the player is missing or listed twice.
        /// </summary>
        static PlayerScore ScoreOf(Play play, string player) => play.PlayerScores.Single(ps => ps.Player.Name == player);

        [Fact]
        public void StartPlay_FromSummaryPickingAGame_OpensRecordPlayForIt()
        {
            var host = StartPlay(new[] { "Azul", "Catan" });
            string screen = host.Show();
            Assert.StartsWith("== Record Play ==", screen);
            Assert.Contains("lblGame: \"Azul\"", screen);
            // The date picker defaults to today, printed as yyyy-MM-dd.
            Assert.Contains("datePicker: " + DateTime.Now.ToString("yyyy-MM-dd"), screen);
            Assert.Equal("Azul", App.ActivePlay.GameTitle);
        }

        /// <summary>Each way into a new play, with a play in progress, offers the popup; Cancel
        /// keeps the play, Go To returns to it and Discard deletes it before the new play.</summary>
        [Theory]
        [InlineData("menu Summary|tap \"Start Play...\"", "Cancel", "== Summary ==")]
        [InlineData("menu Summary|tap \"Start Play...\"", "Go To Active Play", "== Record Play ==")]
        [InlineData("menu Summary|tap \"Start Play...\"", "Discard Active Play", "== Games ==")]
        [InlineData("menu Plays|tap \"Start Play...\"", "Discard Active Play", "== Games ==")]
        [InlineData("menu Plays|row listView 1|tap \"Play Again\"", "Discard Active Play", "== Record Play ==")]
        [InlineData("menu Games|row listView 1|tap \"New Play\"", "Discard Active Play", "== Record Play ==")]
        [InlineData("menu Game Picker|tap btnNewPlay", "Cancel", "== Game Picker ==")]
        [InlineData("menu Game Picker|tap btnNewPlay", "Discard Active Play", "== Record Play ==")]
        public void StartPlay_WithAPlayInProgress_PopupCancelsGoesToOrDiscards(string reach, string choice, string expected)
        {
            // A saved play first, so that the new play's popup can be tested against an older
            // stored play.
            var host = StartPlay(new[] { "Azul" }, new[] { "Alice", "Bob" });
            TypeScore(host, "Alice", "12");
            host.Run("tap Save");
            host.Run("tap OK");
            // Play Again opens a new play that becomes App.ActivePlay.
            host.Run("tap \"Play Again\"");
            // The play in progress is stored when the app goes to sleep.
            host.Run("sleep");
            host.Run("resume");
            var inProgress = App.ActivePlay;
            // An ID above zero shows the sleep stored the play in progress.
            Assert.True(inProgress.ID > 0);

            // Each route is several commands joined by '|', run one at a time.
            foreach (string command in reach.Split('|'))
                host.Run(command);
            Assert.Contains("-- Popup ActivePlay --", host.Show());
            string screen = host.Run("tap \"" + choice + "\"");

            Assert.StartsWith(expected, screen);
            // Only the Discard choices delete the stored play and replace App.ActivePlay; Cancel
            // and Go To keep both.
            bool discarded = choice.StartsWith("Discard");
            Assert.Equal(discarded, App.Database.GetPlay(inProgress.ID) == null);
            Assert.Equal(discarded, App.ActivePlay != inProgress);
            // Whatever the choice, the first saved play survives as the only play that is not
            // active.
            Assert.Single(DatabaseBase.Database.Table<Play>().Where(p => !p.IsActive));
        }

        [Fact]
        public void RecordPlay_PlayersScoresAndSave_OpensPlayInfoWithTheWinner()
        {
            // Bob is seeded in setUp and no players are passed, so StartPlay chooses none and the
            // test opens Choose Players itself.
            var host = StartPlay(new[] { "Azul" }, setUp: () => Seed.Player("Bob"));
            host.Run("tap \"Choose Players\"");
            host.Run("tap \"New Player\"");
            host.Run("answer Alice");
            host.Run("tap OK");
            host.Run("tap \"New Player\"");
            // Names are compared without case: "alice" after "Alice" raises Player Exists.
            Assert.Contains("-- Alert: Player Exists", host.Run("answer alice"));
            host.Run("answer OK");
            host.Run("tap \"New Player\"");
            // An empty name raises No Name; neither alert adds a player.
            Assert.Contains("-- Alert: No Name", host.Run("answer "));
            host.Run("answer OK");
            // Bob's row is looked up by name because adding Alice changes the rows.
            host.Run("row listView " + RowOf(host.Show(), "Bob"));
            // Sets the first Stepper to 1; with Alice and Bob this gives a player count of 3 and
            // "1 Anon" in the player string.
            host.Run("pick " + Find(host.Show(), "Stepper") + " 1");
            host.Run("back");
            TypeScore(host, "Alice", "12");
            TypeScore(host, "Bob", "7");
            host.Run("pick datePicker 2026-12-10");
            host.Run("type " + Find(host.Show(), "Editor") + " Close game");

            // Save goes to Play Info and clears App.ActivePlay.
            string screen = host.Run("tap Save");

            Assert.StartsWith("== Play Info ==", screen);
            Assert.Contains("Record a New Play", screen);
            Assert.Null(App.ActivePlay);
            var play = OnlyPlay();
            Assert.Equal(("Close game", 3, false, new DateTime(2026, 12, 10)), (play.Comments, play.PlayerCount, play.IsActive, play.DateTime));
            // Alice wins with 12 over Bob's 7 on the default scoresheet.
            Assert.Equal((12m, true), (ScoreOf(play, "Alice").TotalScore, ScoreOf(play, "Alice").Victory));
            Assert.Equal((7m, false), (ScoreOf(play, "Bob").TotalScore, ScoreOf(play, "Bob").Victory));
            Assert.Contains("<strong>Alice</strong></font>, Bob, 1 Anon", play.PlayerString);
        }

        [Fact]
        public void TimePlay_AutoStartPopupAndSleep_DurationIsSaved()
        {
            // The preference is set before Record Play opens, so the timer is already running when
            // the screen first shows; btnPause is there.
            var host = StartPlay(new[] { "Azul" }, new[] { "Alice", "Bob" }, () => Preferences.Set("AutoStartPlayTimer", true));
            Assert.Contains("btnPause", host.Show());
            // Tapping the timer label lets the user set the time; 45 minutes is picked.
            host.Run("tap lblTimer");
            host.Run("pick minutePicker 45");
            Assert.Contains("lblTimer: \"00:45:00\"", host.Run("tap OK"));
            // Restarts the timer after the edit.
            host.Run("tap btnPlay");
            host.Run("sleep");
            // Ten minutes asleep, the timer running: they are added back on resume.
            App.ActivePlay.SleepDateTime = DateTime.Now.AddMinutes(-10);
            host.Run("resume");
            host.Run("tap btnPause");
            host.Run("tap Save");

            // 45 set plus 10 asleep is 55 minutes (3300 s); the range allows the seconds the test
            // itself runs.
            Assert.InRange(OnlyPlay().Duration, 55 * 60, 56 * 60);
            Assert.Contains("55 m", host.Run("menu Plays"));
        }

        /// <summary>The row number a list prints for the row starting with name.</summary>
        static int RowOf(string screen, string name) =>
            int.Parse(Regex.Match(screen, @"^\s+(\d+)\. " + Regex.Escape(name) + @"(\s|$)", RegexOptions.Multiline).Groups[1].Value);

        [Fact]
        public void TurnOrder_SpinThenSetTurnOrder_KeptOnReopeningAndSaved()
        {
            var host = StartPlay(new[] { "Azul" }, new[] { "Alice", "Bob", "Carol" });
            // Spin draws a start player at once.
            host.Run("tap Spin");
            Assert.NotNull(App.ActivePlay.StartPlayer);
            string screen = host.Run("tap \"Set Turn Order\"");
            foreach (var (name, order) in new[] { ("Carol", 1), ("Alice", 2), ("Bob", 3) })
                screen = host.Run("row listView " + RowOf(screen, name) + " type #1 " + order);
            Assert.Contains("spinner: \"Carol\"", host.Run("back"));
            // Reopened from the menu's panel, the play keeps its start player: no new draw.
            for (int i = 0; i < 3; i++)
            {
                // Leaving for Games and returning through pnlActivePlay three times shows that no
                // step draws a new start player.
                host.Run("menu Games");
                host.Run("menu");
                Assert.Contains("spinner: \"Carol\"", host.Run("tap pnlActivePlay"));
            }

            host.Run("tap Save");
            var play = OnlyPlay();
            Assert.Equal((1, 2, 3), (ScoreOf(play, "Carol").TurnOrder, ScoreOf(play, "Alice").TurnOrder, ScoreOf(play, "Bob").TurnOrder));
            // The Plays list shows the players in turn order, with the start player underlined.
            Assert.Contains("Azul | No Location | <u>Carol</u>, Alice, Bob", host.Run("menu Plays"));
        }

        [Fact]
        public void PlayDetails_LocationExpansionTagsAndNotes_AreSavedWithThePlay()
        {
            var host = StartPlay(new[] { "Azul", "Catan" }, new[] { "Alice", "Bob" }, () =>
            {
                // The first Game row is Azul, seeded first.
                var azul = DatabaseBase.Database.Table<Game>().First();
                azul.Notes = "Setup: 5 factories for 2p";
                App.Database.SaveItem(azul);
            });
            // Tapping the notes panel shows the game's notes in an alert.
            Assert.Contains("Alert: Notes -- Setup: 5 factories for 2p", host.Run("tap pnlNotes"));
            host.Run("answer OK");
            host.Run("tap pnlLocation");
            host.Run("tap \"New Location\"");
            host.Run("answer Home");
            host.Run("tap OK");
            host.Run("tap pnlLocation");
            host.Run("tap \"New Location\"");
            // Location names are also compared without case.
            Assert.Contains("Alert: Location Exists", host.Run("answer home"));
            host.Run("answer OK");
            // Home is the only location, so it is row 1.
            host.Run("row listView 1");
            host.Run("tap pnlExpansions");
            // Azul is being played, so the expansion row 1 is Catan, as the checks below expect.
            host.Run("row listView 1");
            host.Run("back");
            host.Run("tap \"+\"");
            host.Run("tap btnNew");
            host.Run("answer Win: Tiles");
            host.Run("tap btnNew");
            host.Run("answer Long");
            host.Run("tap btnNew");
            // A tag name already used raises Duplicate Tag Name.
            Assert.Contains("Alert: Duplicate Tag Name", host.Run("answer Long"));
            host.Run("answer OK");
            // Only row 2 is chosen; the checks expect it to be Win: Tiles, while Long, created but
            // not chosen, is not saved with the play.
            host.Run("row listView 2");
            host.Run("back");

            string screen = host.Run("tap Save");

            foreach (string shown in new[] { "Label: \"Catan\"", "Label: \"Home\"", "Label: \"Win: Tiles\"" })
                Assert.Contains(shown, screen);
            Assert.DoesNotContain("Label: \"Long\"", screen);
            var play = OnlyPlay();
            Assert.Equal("Home", play.Location.Name);
            Assert.Equal("Catan", play.ExpansionPlays.Single().Game.Title);
            Assert.Equal("Win: Tiles", play.Tags.Single().Name);
        }

        [Fact]
        public void Location_ClearedWithX_TheSavedPlayHasNone()
        {
            // The location exists before the play starts, so picking row 1 chooses it.
            var host = StartPlay(new[] { "Azul" }, new[] { "Alice" }, () => App.Database.SaveItem(new Location { Name = "Garage" }));
            host.Run("tap pnlLocation");
            host.Run("row listView 1");
            // X clears the chosen location.
            host.Run("tap X");
            host.Run("tap Save");

            // A play without a location is stored with ID 0 and a null name.
            Assert.Equal((0, null), (OnlyPlay().LocationID, OnlyPlay().LocationName));
            Assert.Contains("Azul | No Location", host.Run("menu Plays"));
        }

        [Fact]
        public void Roles_DefineThenAssign_ShownAndSavedForThePlayer()
        {
            var host = StartPlay(new[] { "Azul" }, new[] { "Alice", "Bob" });
            host.Run("tap \"Define Roles\"");
            host.Run("tap plus.png");
            host.Run("answer Red");
            host.Run("tap plus.png");
            host.Run("answer Blue");
            host.Run("tap plus.png");
            // Role names are compared without case, so "red" after "Red" raises Role Exists.
            Assert.Contains("Alert: Role Exists", host.Run("answer red"));
            host.Run("answer OK");
            host.Run("back");
            // The Button after Alice's name label opens her role choice.
            host.Run("tap " + Find(host.Show(), "Button", "Alice"));
            host.Run("row listView " + RowOf(host.Show(), "Red"));
            host.Run("back");
            host.Run("tap " + Find(host.Show(), "Button", "Bob"));
            // Pick Random with 1 assigns one of the defined roles at random, so the checks below
            // accept either.
            host.Run("tap \"Pick Random\"");
            host.Run("answer 1");
            string screen = host.Run("back");

            Assert.Equal(new[] { "Blue", "Red" }, App.Database.GetRoles(App.ActivePlay.GameID).Select(r => r.Name).OrderBy(n => n));
            Assert.Contains("Button: \"Red\"", screen);
            string bobsRole = App.ActivePlay.PlayerScores.Single(ps => ps.Player.Name == "Bob").RoleDisplayString;
            Assert.Contains(bobsRole, new[] { "Red", "Blue" });
            host.Run("tap Save");
            var play = OnlyPlay();
            Assert.Equal("Red", ScoreOf(play, "Alice").Roles.Single().Name);
            Assert.Equal(bobsRole, ScoreOf(play, "Bob").Roles.Single().Name);
        }

        [Fact]
        public void Scoresheet_SwitchKeepsRoundScoresByName_ChangeGameRecordsTheOther()
        {
            var host = Boot.Start();
            // Standard gets two rounds and Solo one, named "Rnd 2", so only that round matches a
            // Standard round by name.
            Seed.Game("Azul", game =>
            {
                game.ScoreSheets[0].Name = "Standard";
                game.ScoreSheets[0].AddRound();
                game.ScoreSheets[0].AddRound();
                game.ScoreSheets.Add(new ScoreSheet("Solo"));
                game.ScoreSheets[1].AddRound("Rnd 2");
            });
            Seed.Game("Catan");
            Seed.Player("Alice");
            host.Run("tap \"Start Play...\"");
            host.Run("row listView 1");
            host.Run("tap \"Choose Players\"");
            host.Run("row listView 1");
            host.Run("back");
            TypeScore(host, "Alice", "4", 1);
            string screen = TypeScore(host, "Alice", "5", 2);
            // The third Entry after Alice is her total: 4 + 5 = 9.
            Assert.Contains(Find(screen, "Entry", "Alice", 3) + " Entry: \"9\"", screen);

            host.Run("tap \"Switch Scoresheet\"");
            // On Solo, entry 1 is its "Rnd 2" round and keeps the 5 typed into Standard's second
            // round; entry 2, the total, becomes 5, and Standard's "Rnd 1" is gone.
            screen = host.Run("answer Solo (Azul)");

            Assert.Contains(Find(screen, "Entry", "Alice", 1) + " Entry: \"5\"", screen);
            Assert.Contains(Find(screen, "Entry", "Alice", 2) + " Entry: \"5\"", screen);
            Assert.DoesNotContain("Rnd 1", screen);

            // An expansion is chosen before the game changes, so the reset can be checked.
            host.Run("tap pnlExpansions");
            host.Run("row listView 1");
            host.Run("back");
            host.Run("tap lblGame");
            // Row 2 is Catan; after the change the expansions panel is back to "Select
            // Expansions...".
            screen = host.Run("row listView 2");

            Assert.Contains("pnlExpansions\n  Label: \"Select Expansions...\"", screen);
            host.Run("tap Save");
            Assert.Equal("Catan", OnlyPlay().Game.Title);
            // The saved play is of Catan, with none of Azul's expansions.
            Assert.Empty(OnlyPlay().ExpansionPlays);
        }

        [Fact]
        public void ActivePlay_ReopensAfterRestartAsItWas_MenuPanelResumes_DiscardDeletes()
        {
            // Home is seeded so the play can have a location to keep across the restart.
            var host = StartPlay(new[] { "Azul" }, new[] { "Alice", "Bob" }, () => App.Database.SaveItem(new Location { Name = "Home" }));
            TypeScore(host, "Alice", "12");
            host.Run("tap pnlLocation");
            host.Run("row listView 1");
            // A play saved since by Carol, nowhere, is what a new play would be filled from.
            Seed.Play(App.ActivePlay.Game, DateTime.Now, (Seed.Player("Carol"), 5, true));
            // Leaving Record Play before the restart.
            host.Run("menu Games");

            // Restart returns a new host; the old one is not used after this.
            host = Boot.Restart(host);

            string screen = host.Show();
            Assert.StartsWith("== Record Play ==", screen);
            Assert.Contains(Find(screen, "Entry", "Alice") + " Entry: \"12\"", screen);
            Assert.Contains("Label: \"Bob\"", screen);
            Assert.Contains("Label: \"Home\"", screen);
            // The reopened play keeps its own players and location, not those of Carol's later
            // play.
            Assert.DoesNotContain("Carol", screen);
            host.Run("menu Plays");
            host.Run("menu");
            Assert.StartsWith("== Record Play ==", host.Run("tap pnlActivePlay"));
            // Discard removes the active play, leaving only Carol's seeded play.
            host.Run("tap Discard");
            Assert.Null(App.ActivePlay);
            Assert.Single(DatabaseBase.Database.Table<Play>());
        }

        /// <summary>A play stored at sleep is counted once, with its expansion, when saved after a
        /// restart; one stored at sleep and then discarded counts nowhere, nor does a saved play
        /// edited, restarted and saved again.</summary>
        [Fact]
        public void ActivePlay_StoredAtSleep_CountedOnceWhenSavedAndNotWhenDiscarded()
        {
            var host = StartPlay(new[] { "Azul", "Catan" }, new[] { "Alice", "Bob" });
            host.Run("tap pnlExpansions");
            host.Run("row listView 1");
            host.Run("back");
            // Sleep stores the play with Catan as its expansion; the restart then reopens it.
            host.Run("sleep");
            host = Boot.Restart(host);
            host.Run("tap Save");
            host.Run("tap OK");
            // A second play is started after the first is saved.
            host.Run("tap \"Play Again\"");
            host.Run("sleep");
            host.Run("resume");
            // This one was stored at sleep and then discarded.
            host.Run("tap Discard");
            host.Run("menu Plays");
            host.Run("row listView 1");
            // Editing the saved play and saving it again after a restart.
            host.Run("tap Edit");
            TypeScore(host, "Alice", "9");
            host = Boot.Restart(host);
            host.Run("tap Save");

            var azul = DatabaseBase.Database.Table<Game>().First(g => g.Title == "Azul");
            Assert.Equal((1, OnlyPlay().DateTime), (azul.PlayCount, azul.LastPlayDateTime));
            Assert.Equal((9m, 1), (ScoreOf(OnlyPlay(), "Alice").TotalScore, DatabaseBase.Database.Table<Game>().First(g => g.Title == "Catan").ExpansionPlayCount));
            // Each count is 1, so neither the discarded play nor the second save added another.
            Assert.All(DatabaseBase.Database.Table<Player>(), player => Assert.Equal(1, player.PlayCount));
        }

        [Fact]
        public void EditPlay_ChangedScore_PlayInfoShowsTheNewWinner()
        {
            var host = StartPlay(new[] { "Azul" }, new[] { "Alice", "Bob" });
            TypeScore(host, "Alice", "12");
            TypeScore(host, "Bob", "7");
            host.Run("tap Save");
            host.Run("tap OK");
            host.Run("tap Edit");
            // Bob's 14 beats Alice's 12, so the win moves to Bob.
            TypeScore(host, "Bob", "14");
            // The first CheckBox marks the play ignored for win stats, shown as
            // "Incomplete/Ignored".
            host.Run("toggle " + Find(host.Show(), "CheckBox"));

            string screen = host.Run("tap Save");

            Assert.StartsWith("== Play Info ==", screen);
            Assert.Contains("Label: \"Bob\"\n  Label: \"14\"", screen);
            Assert.Contains("Label: \"Incomplete/Ignored\"", screen);
            var play = OnlyPlay();
            Assert.Equal((14m, true, false), (ScoreOf(play, "Bob").TotalScore, ScoreOf(play, "Bob").Victory, ScoreOf(play, "Alice").Victory));
            Assert.True(play.IgnoreWinStats);
            // Editing updates the two existing scores instead of adding new rows.
            Assert.Equal(2, DatabaseBase.Database.Table<PlayerScore>().Count());
        }

        [Fact]
        public void EditPlay_AllPlayersRemoved_TheirScoresAreDeleted()
        {
            var host = StartPlay(new[] { "Azul" }, new[] { "Alice", "Bob" });
            TypeScore(host, "Alice", "12");
            host.Run("tap Save");
            host.Run("tap OK");
            // Tapping rows 1 and 2 again deselects both players before saving.
            foreach (string command in new[] { "tap Edit", "tap \"Choose Players\"", "row listView 1", "row listView 2", "back", "tap Save" })
                host.Run(command);

            Assert.Empty(DatabaseBase.Database.Table<PlayerScore>());
            Assert.Equal(0, OnlyPlay().PlayerCount);
        }

        [Fact]
        public void EditPlay_LeftWithBack_IsNotTheActivePlayAnyMore()
        {
            var host = StartPlay(new[] { "Azul" }, new[] { "Alice", "Bob" });
            host.Run("tap Save");
            host.Run("tap OK");
            host.Run("tap Edit");
            // Leaving the edit with back clears it as the active play, so a new play gets no
            // popup.
            host.Run("back");

            Assert.Null(App.ActivePlay);
            host.Run("menu Summary");
            Assert.DoesNotContain("Popup ActivePlay", host.Run("tap \"Start Play...\""));
            Assert.Single(DatabaseBase.Database.Table<Play>());
        }

        [Fact]
        public void DeletePlay_FromPlayInfo_RemovesItAndTheGameCountFollows()
        {
            var host = StartPlay(new[] { "Azul" }, new[] { "Alice", "Bob" });
            TypeScore(host, "Alice", "12");
            host.Run("tap Save");
            host.Run("tap OK");
            host.Run("tap Delete");

            // Confirming with Yes deletes the play and leaves Play Info.
            string screen = host.Run("answer Yes");

            Assert.DoesNotContain("== Play Info ==", screen);
            Assert.Empty(DatabaseBase.Database.Table<Play>());
            Assert.Empty(DatabaseBase.Database.Table<PlayerScore>());
            var azul = DatabaseBase.Database.Table<Game>().Single();
            // With its only play gone, Azul's count is 0 and its last play date is new
            // DateTime(0).
            Assert.Equal((0, new DateTime(0)), (azul.PlayCount, azul.LastPlayDateTime));
        }
    }
}
