/*
 * Drives the games pages through the app host's text commands and checks both the screen and what
 * was saved. The tests cover creating a game, refusing empty or taken titles and sheet names,
 * editing and copying scoresheet rounds, grouping expansions, notes, tags and deleting. Each test
 * boots a fresh app, seeds data and navigates by menu, row and tap commands. It then reads the
 * database back through Stored and Sheet. Controls without names are addressed by position, such
 * as #5.
 */
using System;
using System.Linq;
using Xunit;

namespace PelveRa.Tests
{
    /// <summary>Adding and editing a game, its scoresheets, group, notes and tags, and deleting
    /// it.</summary>
    public class GamesEditTests
    {
        /// <summary>
        /// Reads a game back by exact title; First throws if it was not saved, which fails the
        /// test.
        /// </summary>
        static Game Stored(string title) => App.Database.GetGamesWithPlayDetails().First(g => g.Title == title);

        /// <summary>
        /// Finds the named scoresheet among those of the game's ID and loads its stored data before
        /// the rounds are read.
        /// </summary>
        static ScoreSheet Sheet(Game game, string name)
        {
            var sheet = App.Database.GetScoreSheets(new System.Collections.Generic.List<int> { game.ID }).Single(s => s.Name == name);
            sheet.LoadData();
            return sheet;
        }

        [Fact]
        public void NewGame_IsSavedWithItsScoresheet()
        {
            var host = Boot.Start();
            host.Run("menu Games");
            host.Run("tap \"New Game\"");
            host.Run("type Title Pandemic");
            host.Run("toggle #5");                      // not owned
            host.Run("toggle #18");                     // co-op
            host.Run("pick #20 Target Score");
            host.Run("toggle #22");                     // single score, shown for co-op
            host.Run("toggle #24");                     // no start player
            string screen = host.Run("tap Save");

            // The save returns to the games list, where Pandemic is row 1 with no plays.
            Assert.Contains("1. Pandemic | Plays: 0", screen);
            Assert.Contains("Add a new Game", screen);
            var game = Stored("Pandemic");
            var sheet = Sheet(game, "Base");
            Assert.False(game.IsOwned);
            Assert.True(sheet.IsCoop);
            Assert.Equal(ScoreSheet.enWinCondition.TargetScore, sheet.WinConditionEnum);
            Assert.True(sheet.SingleScore);
            Assert.False(sheet.HasStartPlayer);
            Assert.True(sheet.HasPoints);
        }

        /// <summary>
        /// Four cases: an empty title; a title matching Azul apart from case; a new title with
        /// Azul's BGG ID 230802; and a new title with a free ID, which saves.
        /// </summary>
        [Theory]
        [InlineData("", 0, "Alert: No Title -- No title has be entered for this game.")]
        [InlineData("azul", 0, "Alert: Game Exists -- A game with this name already exists.")]
        [InlineData("Azul Duel", 230802, "Alert: Game Exists -- A game with this BGG ID already exists.")]
        [InlineData("Azul Duel", 287084, null)]
        public void Save_RefusesAnEmptyTitleAndATitleOrBggIdAlreadyTaken(string title, int bggID, string alert)
        {
            var host = Boot.Start();
            Seed.Game("Azul", g => g.BGGID = 230802);
            host.Run("menu Games");
            host.Run("tap \"New Game\"");
            host.Run("type Title " + title);
            ((GamePage)host.CurrentPage).Game.BGGID = bggID;    // as linking it on BGG does
            string screen = host.Run("tap Save");

            if (alert == null)
                Assert.Contains("2. Azul Duel | Plays: 0", screen);
            else
            {
                Assert.Contains(alert, screen);
                // On refusal only the seeded Azul is stored.
                Assert.Single(App.Database.GetGamesWithPlayDetails());
            }
        }

        [Fact]
        public void Scoresheets_RoundsNamedAndCopiedToANewRenamedSheet()
        {
            var host = Boot.Start();
            Seed.Game("Azul");
            host.Run("menu Games");
            host.Run("row listView 1");
            host.Run("tap Edit");
            // Three rounds are set; round 2 is left unnamed and keeps the default name Rnd 2.
            host.Run("pick roundCount 3");
            host.Run("row listRounds 1 type #2 Walls");
            host.Run("row listRounds 3 type #2 Bonus");
            host.Run("row listRounds 1 tap Colour...");
            host.Run("tap #12");                        // red
            // Copy to New asks for a name and makes a sheet with the same rounds; that copy is
            // then cut to two rounds and renamed 2P.
            host.Run("tap \"Copy to New\"");
            host.Run("answer Two Player");
            host.Run("pick roundCount 2");
            host.Run("tap #14");                        // rename
            host.Run("answer 2P");
            // Switching back to Base shows three rounds, so the changes stayed on the copy.
            Assert.Contains("Stepper roundCount: 3", host.Run("pick #13 Base"));
            host.Run("tap Save");

            var game = Stored("Azul");
            var sheet = Sheet(game, "Base");
            Assert.Equal(new[] { "Walls", "Rnd 2", "Bonus" }, sheet.Rounds.Select(r => r.Name));
            // The red picked for round 1 is stored at alpha 0.4 as a hex string.
            Assert.Equal(Xamarin.Forms.Color.Red.MultiplyAlpha(0.4).ToHex(), sheet.Rounds[0].Colour);
            Assert.Equal(new[] { "Walls", "Rnd 2" }, Sheet(game, "2P").Rounds.Select(r => r.Name));
        }

        /// <summary>
        /// Names are compared without case: "base" clashes with Base and "solo" with Solo, both
        /// when copying and when renaming with #14.
        /// </summary>
        [Theory]
        [InlineData("tap \"Copy to New\"", "", "Alert: No Name -- Please enter a name.")]
        [InlineData("tap \"Copy to New\"", "base", "Alert: Scoresheet Exists -- A scoresheet with this name already exists for this game.")]
        [InlineData("tap \"Copy to New\"", "Solo", "Alert: Scoresheet Exists -- A scoresheet with this name already exists for this game.")]
        [InlineData("tap #14", "solo", "Alert: Scoresheet Exists -- A scoresheet with this name already exists for this game.")]
        public void ScoresheetNames_EmptyOrTakenAreRefused(string command, string name, string alert)
        {
            var host = Boot.Start();
            Seed.Game("Azul", g => g.ScoreSheets.Add(new ScoreSheet("Solo")));
            host.Run("menu Games");
            host.Run("row listView 1");
            host.Run("tap Edit");
            host.Run(command);
            string screen = host.Run("answer " + name);

            Assert.Contains(alert, screen);
            // The picker still holds just Base and Solo with Base chosen, so no sheet was added or
            // renamed.
            Assert.Contains("Picker: \"Base\" [Base | Solo]", screen);
        }

        [Fact]
        public void CopyFrom_AnExpansionSheet_SavesOnlyTheCopiedRoundsInTheirColours()
        {
            var host = Boot.Start();
            // The expansion's Base sheet gets a purple Crystals round and a Bonus round; Azul's
            // gets one Walls round.
            var expansion = Seed.Game("Crystal Mosaic", g =>
            {
                g.ScoreSheets[0].AddRound("Crystals", Xamarin.Forms.Color.Purple);
                g.ScoreSheets[0].AddRound("Bonus");
            });
            Seed.Game("Azul", g =>
            {
                g.ScoreSheets[0].AddRound("Walls");
                g.Expansions.Add(expansion);
            });
            host.Run("menu Games");
            host.Run("row listView 2");
            host.Run("tap Edit");
            host.Run("tap \"Copy From...\"");
            // An expansion's sheet is offered as its name with the game in brackets; copying it
            // gives Azul two rounds.
            Assert.Contains("Stepper roundCount: 2", host.Run("answer Base (Crystal Mosaic)"));
            host.Run("tap Save");

            var rounds = Sheet(Stored("Azul"), "Base").Rounds;
            // Walls is gone, so the copy replaces Azul's rounds rather than adding to them.
            Assert.Equal(new[] { "Crystals", "Bonus" }, rounds.Select(r => r.Name));
            Assert.Equal(Sheet(expansion, "Base").Rounds[0].Colour, rounds[0].Colour);
        }

        [Theory]
        [InlineData("pick roundCount 1", "Alert: Cannot Remove -- Rounds cannot be removed from this scoresheet since they are being used by recorded plays.")]
        [InlineData("tap #15", "Alert: Cannot Delete -- Cannot delete a scoresheet which has plays assigned to it.")]
        public void ScoresheetUsedByAPlay_KeepsItsRoundsAndIsNotDeleted(string command, string alert)
        {
            var host = Boot.Start();
            Seed.Game("Azul", g =>
            {
                g.ScoreSheets[0].AddRound("Walls");
                g.ScoreSheets[0].AddRound("Rows");
                g.ScoreSheets.Add(new ScoreSheet("Solo"));
            });
            // Alice's play carries two round scores, 4 and 5, so both rounds of the sheet are in
            // use.
            GamesSeed.Play("Azul", DateTime.Today, null, (Seed.Player("Alice"), new decimal[] { 4, 5 }));
            host.Run("menu Games");
            host.Run("row listView 1");
            host.Run("tap Edit");
            // Cutting to one round, or deleting the selected sheet with #15, is refused; the alert
            // is dismissed and the game still saved.
            string screen = host.Run(command);
            host.Run("answer OK");
            host.Run("tap Save");

            Assert.Contains(alert, screen);
            // After the save Base still has both rounds.
            Assert.Equal(new[] { "Walls", "Rows" }, Sheet(Stored("Azul"), "Base").Rounds.Select(r => r.Name));
        }

        [Fact]
        public void Group_ExpansionsAreAddedAndRemoved()
        {
            var host = Boot.Start();
            Seed.Game("Crystal Mosaic");
            Seed.Game("Summer Pavilion");
            Seed.Game("Azul");
            host.Run("menu Games");
            host.Run("row listView 3");
            host.Run("tap Edit");
            host.Run("tap pnlExpansions");
            host.Run("row listView 2");                 // Crystal Mosaic (the newest is listed first)
            string screen = host.Run("row listView 2"); // Summer Pavilion
            // Summer Pavilion is listed first in the group, then Crystal Mosaic; Replace drops
            // carriage returns so the check holds on either line ending.
            Assert.Contains("-- In Group\n  1. Summer Pavilion | Plays: 0\n  2. Crystal Mosaic | Plays: 0\n  -- Collection", screen.Replace("\r", ""));
            host.Run("row listView 1");                 // Summer Pavilion back to the collection
            Assert.Contains("Label: \"Crystal Mosaic\"", host.Run("back"));
            Assert.Contains("Expanded", host.Run("tap Save"));
            host.Run("tap OK");

            // The stored group holds Azul itself with Crystal Mosaic; Summer Pavilion is no longer
            // in it.
            Assert.Equal(new[] { "Azul", "Crystal Mosaic" }, App.Database.GetExpansions(Stored("Azul").ID).Select(g => g.Title).OrderBy(t => t));
            host.Run("tap Edit");
            Assert.Contains("-- In Group\n  1. Crystal Mosaic", host.Run("tap pnlExpansions").Replace("\r", ""));
        }

        [Fact]
        public void Notes_AreKeptWithTheGameAndBlankNotesCleared()
        {
            var host = Boot.Start();
            host.Run("menu Games");
            host.Run("tap \"New Game\"");
            host.Run("type Title Azul");
            host.Run("tap pnlNotes");
            host.Run("type entryNotes Setup: 5 factories for 2p");
            // OK closes the notes editor and the panel label shows the text.
            Assert.Contains("Label: \"Setup: 5 factories for 2p\"", host.Run("tap OK"));
            host.Run("tap Save");
            Assert.Equal("Setup: 5 factories for 2p", Stored("Azul").Notes);

            host.Run("tap OK");
            host.Run("row listView 1");
            host.Run("tap Edit");
            host.Run("tap pnlNotes");
            // Notes of only spaces count as blank: the label falls back to Notes... and the stored
            // value becomes null.
            host.Run("type entryNotes   ");
            Assert.Contains("Label: \"Notes...\"", host.Run("tap OK"));
            host.Run("tap Save");
            Assert.Null(Stored("Azul").Notes);
        }

        [Fact]
        public void Tags_AreAddedToggledRenamedAndDeleted()
        {
            var host = Boot.Start();
            Seed.Game("Azul");
            host.Run("menu Games");
            host.Run("row listView 1");
            host.Run("tap Edit");
            host.Run("tap \"Edit Tags\"");
            host.Run("tap btnNew");
            host.Run("answer Abstract");
            host.Run("tap btnNew");
            host.Run("answer Family");
            host.Run("tap btnNew");
            // An empty name and a second Abstract are both refused with alerts, each dismissed
            // with OK.
            Assert.Contains("Alert: No Tag Name", host.Run("answer"));
            host.Run("answer OK");
            host.Run("tap btnNew");
            Assert.Contains("Alert: Duplicate Tag Name -- A tag with this name already exists", host.Run("answer Abstract"));
            host.Run("answer OK");
            host.Run("row listView 1");                 // Abstract on
            // The context action Edit on row 2 renames Family to Family Game; Delete then removes
            // it after confirmation.
            host.Run("action listView 2 Edit");
            Assert.Contains("2. Family Game", host.Run("answer Family Game"));
            host.Run("action listView 2 Delete");
            host.Run("answer Yes");
            host.Run("back");
            host.Run("tap Save");

            Assert.Equal(new[] { "Abstract" }, App.Database.GetTags(Tag.enTagType.Game).Select(t => t.Name));
            // Going up to the games list shows Abstract as Azul's tag.
            Assert.Contains("1. Azul | Plays: 0 | Abstract", host.Run("up"));
        }

        [Fact]
        public void Delete_RemovesAnUnplayedGame_AndAnExpansionLeavesTheOthersInItsGroup()
        {
            var host = Boot.Start();
            Seed.Game("Crystal Mosaic");
            Seed.Game("Summer Pavilion");
            Seed.Game("Azul");
            host.Run("menu Games");
            host.Run("row listView 3");                 // Azul, with both expansions in its group
            host.Run("tap Edit");
            host.Run("tap pnlExpansions");
            // Row 2 twice moves Crystal Mosaic and then Summer Pavilion into the group.
            host.Run("row listView 2");
            host.Run("row listView 2");
            host.Run("back");
            host.Run("tap Save");
            host.Run("tap OK");
            host.Run("up");
            host.Run("row listView 1");                 // Crystal Mosaic
            host.Run("tap Edit");
            host.Run("tap Delete");
            // Confirming returns to the games list without Crystal Mosaic.
            string screen = host.Run("answer Yes");

            Assert.Equal(new[] { "Summer Pavilion", "Azul" }, GamesSeed.Rows(screen));
            Assert.DoesNotContain(App.Database.GetGamesWithPlayDetails(), g => g.Title == "Crystal Mosaic");
            // The rest of the group stays together: Azul keeps Summer Pavilion.
            Assert.Equal(new[] { "Azul", "Summer Pavilion" }, App.Database.GetExpansions(Stored("Azul").ID).Select(g => g.Title).OrderBy(t => t));
        }

        [Theory]
        [InlineData("active", "There is an active play of this game. Discard that play first before deleting this game.")]
        [InlineData("played", "Cannot delete this game because it has plays assigned to it.")]
        [InlineData("expansion", "Cannot delete this game because it has expansion plays assigned to it.")]
        public void Delete_IsRefusedWhileTheGameIsPlayed(string usage, string alert)
        {
            // Catan is in use in one of three ways: as the game of an active play, as the game of
            // a stored play, or as an expansion played with Azul.
            var host = Boot.Start();
            var catan = Seed.Game("Catan");
            Seed.Game("Azul");
            var alice = Seed.Player("Alice");
            // In the expansion case Catan is used only through an ExpansionPlay on an Azul play.
            if (usage == "played")
                GamesSeed.Play("Catan", DateTime.Today, (alice, 10));
            else if (usage == "expansion")
                GamesSeed.Play("Azul", DateTime.Today, p => p.ExpansionPlays.Add(new ExpansionPlay(catan, 0)), (alice, new decimal[] { 10 }));
            host.Run("menu Games");
            host.Run("row listView 1");
            if (usage == "active")
            {
                // Starting a new play and then leaving for the games list keeps that play active.
                host.Run("tap \"New Play\"");
                host.Run("menu Games");
            }
            host.Run("tap Edit");
            string screen = host.Run("tap Delete");

            Assert.Contains("Alert: Cannot Delete -- " + alert, screen);
            // Whatever the alert, Catan is still stored.
            Assert.Contains(App.Database.GetGamesWithPlayDetails(), g => g.Title == "Catan");
        }
    }
}
