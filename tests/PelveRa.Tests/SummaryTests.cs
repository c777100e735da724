/*
 * Tests the summary page: its totals and charts after seeded plays, the H-index of the played
 * games, how each date option becomes a from-to range, stepping month by month, and how a custom
 * range reloads the stats. SummarySeed posts the same refresh message that saving a play sends,
 * and picks values out of the screen text. On that screen each caption's value sits on the next
 * line, and each chart fits on one line. Some tests drive the page through host commands; others
 * build a Summary directly and run its loading on the host loop.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PelveRa.Host;
using Xamarin.Forms;
using Xunit;

namespace PelveRa.Tests
{
    /// <summary>
    /// Games, players and plays saved through the app's own classes, as the play page saves them,
    /// and reading the summary's screen.
    /// </summary>
    static class SummarySeed
    {
        /// <summary>Closes the "Achievements Unlocked" popup an import opens: popups stay open across
        /// starts in the same process.</summary>
        public static void CloseUnlocked(HostApp host)
        {
            // More than one popup can be stacked, so it keeps tapping OK until none is left.
            while (host.Show().Contains("-- Popup AchievementsUnlocked --"))
                host.Run("tap OK");
        }

        /// <summary>Tells the pages that plays changed, as saving a play does, and shows the summary.</summary>
        public static string ShowSummary(HostApp host)
        {
            // The message is sent on the app loop before the menu command runs, so the summary is
            // already refreshed when it is shown.
            host.Loop.Post(() => MessagingCenter.Send(App.RootPage, "RefreshPlays"));
            return host.Run("menu Summary");
        }

        /// <summary>The line after a caption: the summary shows each total under its caption.</summary>
        public static string ValueOf(string screen, string caption)
        {
            var lines = screen.Split('\n').Select(l => l.Trim()).ToList();
            // Lines are trimmed first, so indentation does not matter. A caption that is missing,
            // or that is the last line, gives null.
            int index = lines.IndexOf("Label: \"" + caption + "\"");
            return index >= 0 && index + 1 < lines.Count ? lines[index + 1] : null;
        }

        /// <summary>
        /// A chart line starts with Chart and names the title either as its quoted caption or as
        /// "Chart title:". The first such line is returned, or null if none matches.
        /// </summary>
        public static string ChartLine(string screen, string title) => screen.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith("Chart") && (l.Contains(": \"" + title + "\"") || l.Contains("Chart " + title + ":")));

        public static string DataFile(string name) => Boot.DataFile("Summary", name);
    }

    public class SummaryTests
    {
        [Fact]
        public void Summary_ShowsTotalsChartsGamesAndHIndex()
        {
            var host = Boot.Start();
            var alice = Seed.Player("Alice");
            var bob = Seed.Player("Bob");
            var carol = Seed.Player("Carol");
            var azul = Seed.Game("Azul");
            var catan = Seed.Game("Catan");
            // The three plays fall on consecutive evenings starting three days ago, so all of them
            // are before now.
            DateTime day = DateTime.Now.Date.AddDays(-3).AddHours(19);
            Seed.Play(azul, day, (alice, 12, true), (bob, 7, false));
            Seed.Play(azul, day.AddDays(1), (alice, 9, false), (bob, 15, true));
            Seed.Play(catan, day.AddDays(2), (alice, 5, false), (bob, 8, false), (carol, 10, true));

            string screen = SummarySeed.ShowSummary(host);
            Assert.DoesNotContain("Import BG Stats File", screen);
            Assert.Equal("Label: \"3\"", SummarySeed.ValueOf(screen, "Plays"));
            Assert.Equal("Label: \"2\"", SummarySeed.ValueOf(screen, "Games"));
            Assert.Contains("Alice 3", SummarySeed.ChartLine(screen, "Players"));
            // Two of the plays had two players and one had three, and the same player took part in
            // all three.
            Assert.Contains("2p 2, 3p 1", SummarySeed.ChartLine(screen, "Player Counts"));

            // #6 on the summary opens the players list, and back returns to the summary.
            Assert.StartsWith("== Players ==", host.Run("tap #6"));
            host.Run("back");

            screen = host.Run("tab Games");
            // The games were played twice and once, so h is 1: two games would each need at least
            // two plays for h to be 2.
            Assert.Contains("H-Index: 1", screen);
            Assert.Contains("1. 1 | Azul | 2", screen);
            host.Run("tap Game");
            // A second tap on Game reverses the title sort, which brings the game played once to
            // the top.
            screen = host.Run("tap Game");
            Assert.Contains("1. 1 | Catan | 1", screen);
            // Opening the first row shows that game's own page.
            Assert.StartsWith("== Catan ==", host.Run("row #3 1"));
            Assert.Empty(host.Loop.Errors);
        }

        /// <summary>
        /// h is the largest number with that many games played at least that often. For 9,7,5,3,3,
        /// five games have at least 3 plays but only three have at least 4, so h is 3. For 4,4,4,1,
        /// only three games have at least 3 plays, so h is 3.
        /// </summary>
        [Theory]
        [InlineData(new[] { 3, 3, 3 }, 3)]
        [InlineData(new[] { 9, 7, 5, 3, 3 }, 3)]
        [InlineData(new[] { 4, 4, 4, 1 }, 3)]
        [InlineData(new[] { 2, 1 }, 1)]
        public void HIndex_IsTheMostGamesPlayedAtLeastThatOften(int[] playCounts, int hIndex)
        {
            var host = Boot.Start();
            // A game's plays fall on consecutive days starting 20 days ago, so even nine plays all
            // stay in the past.
            DateTime day = DateTime.Now.Date.AddDays(-20).AddHours(12);
            for (int g = 0; g < playCounts.Length; g++)
            {
                var game = Seed.Game("Game " + g);
                for (int p = 0; p < playCounts[g]; p++)
                    Seed.Play(game, day.AddDays(p));
            }

            // As the summary page loads it: the play dates, then the stats of the chosen range.
            var summary = new Summary();
            // GetDateRange runs first, because the All range starts from the earliest play's
            // month, which that call finds. RunUntilIdle then runs the posted work and its awaits
            // before HIndex is read.
            host.Loop.Post(async () =>
            {
                await summary.GetDateRange();
                summary.SelectedDateOption = Summary.DATE_ALL;
                await summary.LoadStats(false, CancellationToken.None);
            });
            host.Loop.RunUntilIdle();

            Assert.Equal(hIndex, summary.HIndex);
        }

        /// <summary>
        /// Month and year ranges end where the next one begins, so the end is exclusive: February
        /// runs to the first of March. A custom range ends on the chosen end date as it was given.
        /// </summary>
        [Theory]
        [InlineData(Summary.DATE_MONTH, "2024-02-01", null, "2024-02-01", "2024-03-01")]
        [InlineData(Summary.DATE_YEAR, "2020-01-01", null, "2020-01-01", "2021-01-01")]
        [InlineData(Summary.DATE_CUSTOM, "2024-03-03", "2024-03-10", "2024-03-03", "2024-03-10")]
        public void DateOption_GivesARangeThatEndsWhereTheNextBegins(string option, string selected, string selectedTo, string from, string to)
        {
            var summary = new Summary();
            summary.SelectedDateOption = option;
            summary.SelectedDate = DateTime.Parse(selected);
            if (selectedTo != null)
                summary.SelectedDateTo = DateTime.Parse(selectedTo);

            Assert.Equal(DateTime.Parse(from), summary.DateFrom);
            Assert.Equal(DateTime.Parse(to), summary.DateTo);
        }

        [Fact]
        public void DateOption_AllRunsFromTheEarliestPlaysMonthToTomorrow()
        {
            // A mid-month earliest date moves the start back to the first of that month. The end
            // is the day after today, so plays made today fall inside the range.
            var summary = new Summary { EarliestDate = new DateTime(2023, 5, 17) };
            summary.SelectedDateOption = Summary.DATE_ALL;

            Assert.Equal(new DateTime(2023, 5, 1), summary.DateFrom);
            Assert.Equal(DateTime.Now.Date.AddDays(1), summary.DateTo.Date);
        }

        [Fact]
        public void MonthSteps_CountTheMonthsLastDayAndStopAtTheEarliestPlayAndNow()
        {
            var host = Boot.Start();
            var alice = Seed.Player("Alice");
            DateTime thisMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            // The evening of last month's final day is the edge a month range must still count.
            DateTime lastDay = thisMonth.AddDays(-1).AddHours(20);
            Seed.Play(Seed.Game("Azul"), lastDay, (alice, 10, true));
            SummarySeed.ShowSummary(host);

            // Nothing was played this month, so the total is 0.
            string screen = host.Run("pick #1 Month");
            Assert.Equal("Label: \"0\"", SummarySeed.ValueOf(screen, "Plays"));
            // Stepping back reaches last month, which holds the one play, charted on its day.
            screen = host.Run("tap <");
            Assert.Contains("\"" + lastDay.ToString("MMM yyyy") + "\"", screen);
            Assert.Equal("Label: \"1\"", SummarySeed.ValueOf(screen, "Plays"));
            Assert.Contains(lastDay.ToString("yyyy-MM-dd") + ":1", SummarySeed.ChartLine(screen, "Plays Over Time"));
            // No play is earlier, so another step back stays on the same month.
            screen = host.Run("tap <");
            Assert.Contains("\"" + lastDay.ToString("MMM yyyy") + "\"", screen);
            host.Run("tap >");
            // The first step forward returns to this month; the second cannot pass now, so the
            // page stays there.
            screen = host.Run("tap >");
            Assert.Contains("\"" + thisMonth.ToString("MMM yyyy") + "\"", screen);
        }

        [Fact]
        public void ViewPlays_ListsTheSummarysPlaysOnly()
        {
            var host = Boot.Start();
            var alice = Seed.Player("Alice");
            Seed.Play(Seed.Game("Azul"), DateTime.Now.AddYears(-1), (alice, 10, true));
            Seed.Play(Seed.Game("Catan"), DateTime.Now.AddMinutes(-5), (alice, 8, true));
            SummarySeed.ShowSummary(host);
            // Only the play from minutes ago falls in the Year range, and View Plays lists only
            // the plays in that range.
            host.Run("pick #1 Year");
            host.Run("tab Games");

            string screen = host.Run("tap \"View Plays\"");

            Assert.StartsWith("== Plays ==", screen);
            Assert.Contains("1. Catan |", screen);
            Assert.DoesNotContain("Azul |", screen);
        }

        [Fact]
        public void CustomRange_ReloadsTotalsAndChartsForThatRangeOnly()
        {
            var host = Boot.Start();
            var alice = Seed.Player("Alice");
            var azul = Seed.Game("Azul");
            DateTime early = DateTime.Now.Date.AddDays(-40).AddHours(12);
            DateTime late = DateTime.Now.Date.AddDays(-10).AddHours(12);
            Seed.Play(azul, early, (alice, 10, true));
            // Enough plays in the range that loading them takes a while.
            App.Database.SaveItems(Enumerable.Range(0, 2000).Select(i => new Play(azul) { DateTime = late }));
            SummarySeed.ShowSummary(host);

            host.Run("pick #1 Custom");
            // The range opens the day before the late plays and ends after today, which leaves the
            // play from 40 days ago outside it.
            host.Run("pick dateStart " + late.AddDays(-1).ToString("yyyy-MM-dd"));
            host.Run("pick dateEnd " + DateTime.Now.AddDays(1).ToString("yyyy-MM-dd"));
            string screen = host.Run("tap OK");

            Assert.Equal("Label: \"2000\"", SummarySeed.ValueOf(screen, "Plays"));
            // The chart's first bar is the range's first day, which has no plays.
            Assert.Contains("LinearBarSeries: " + late.AddDays(-1).ToString("yyyy-MM-dd") + ":0,", SummarySeed.ChartLine(screen, "Plays Over Time"));
            string days = SummarySeed.ChartLine(screen, "Days of Week");
            Assert.Contains(late.DayOfWeek.ToString().Substring(0, 3) + " 2000", days);
            // The early and late plays are 30 days apart, which puts them two weekdays apart, so
            // the early play's weekday would appear only if that play were counted.
            Assert.DoesNotContain(early.DayOfWeek.ToString().Substring(0, 3), days);
        }
    }
}
