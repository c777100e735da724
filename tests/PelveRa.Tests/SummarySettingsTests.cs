/*
 * Drives the Settings page and the premium purchase flow. Switches and a prompt answer are checked
 * after Boot.Restart, to show that they last to the next start, and the ignored article changes
 * how the summary sorts game titles. The purchase tests swap CrossInAppBilling.Current for a
 * billing object that always reports a purchase, and they put the original back afterwards;
 * without that swap the purchase ends as pending. The feedback test replaces Email.Handler so that
 * it captures the composed message rather than sending it.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Threading.Tasks;
using PelveRa.Host;
using Plugin.InAppBilling;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace PelveRa.Tests
{
    public class SummarySettingsTests
    {
        [Fact]
        public void Preferences_LastToTheNextStart_AndIgnoredArticlesSortTheGames()
        {
            var host = Boot.Start();
            foreach (string title in new[] { "Der Wald", "Catan", "The Crew" })
                Seed.Play(Seed.Game(title), DateTime.Now.AddHours(-1));
            host.Run("menu Settings");
            // Switches are addressed by their number on the page; switch #4 is left as it was.
            host.Run("toggle #1");
            host.Run("toggle #2");
            host.Run("toggle #3");
            host.Run("toggle #5");
            host.Run("tap \"Ignored Articles\"");
            // The article is typed into the prompt that the Ignored Articles button opens.
            host.Run("answer Der");

            // Everything checked after this line is read by a new start, which is what shows that
            // the settings were stored.
            host = Boot.Restart(host);
            // The dark mode switch changes the application's requested theme, not only the
            // switch's own state.
            Assert.Equal(OSAppTheme.Dark, Application.Current.RequestedTheme);
            string screen = host.Run("menu Settings");
            Assert.Contains("Dark Mode\"\n#1 Switch: on", screen);
            Assert.Contains("Custom Scoresheet Font\"\n#2 Switch: off", screen);
            Assert.Contains("Auto Start Play Timer\"\n#3 Switch: on", screen);
            Assert.Contains("BGG Sync\"\n#5 Switch: on", screen);
            Assert.Contains("Label: \"Der\"", screen);

            host.Run("menu Summary");
            host.Run("tab Games");
            // Tapping Game sorts the list by title. With Der ignored, Der Wald sorts under W,
            // after Catan and The Crew; The Crew keeps its article and sorts under T.
            screen = host.Run("tap Game");
            Assert.Contains("1. 1 | Catan", screen);
            Assert.Contains("2. 2 | The Crew", screen);
            Assert.Contains("3. 3 | Der Wald", screen);
        }

        /// <summary>
        /// An IInAppBilling whose connect always succeeds and whose every purchase comes back as
        /// Purchased for the product asked for.
        /// </summary>
        sealed class PaidBilling : IInAppBilling
        {
            public Task<bool> ConnectAsync() => Task.FromResult(true);

            public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload)
                => Task.FromResult(new InAppBillingPurchase { State = PurchaseState.Purchased, ProductId = productId, PurchaseToken = "token" });

            public Task DisconnectAsync() => Task.CompletedTask;
        }

        [Fact]
        public void Premium_UnpaidStore_EndsInNotPurchasedAndUnlocksNothing()
        {
            var host = Boot.Start();
            host.Run("menu");
            // The menu's sale entry opens the premium page, and its Get Premium button starts the
            // purchase.
            host.Run("tap \"Get Premium: On Sale!\"");
            host.Run("tap \"Get Premium\"");
            string screen = host.Run("menu Settings");
            Assert.Contains("Premium Pending", screen);

            screen = host.Run("tap \"Refresh Status\"");
            // Refresh Status asks the store again; with nothing bought, it answers with a failure
            // whose reason is Unknown.
            Assert.Contains("-- Alert: Purchase Failed -- Unknown [OK]", screen);
            host.Run("answer OK");
            Assert.False(App.IsPremium);
            host.Run("menu Players");
            // Player groups are the premium-only feature used here to tell whether premium is
            // unlocked.
            Assert.Contains("Player groups is a premium only feature.", host.Run("tab Groups"));
        }

        [Theory]
        [InlineData("menu", "tap \"Get Premium: On Sale!\"", "tap \"Get Premium\"")]
        [InlineData("menu Settings", "show", "tap \"Refresh Status\"")]
        public void Premium_PaidStore_UnlocksWithoutAFailureMessage(string open, string then, string buy)
        {
            var saved = CrossInAppBilling.Current;
            // CrossInAppBilling.Current is global, so it is restored in finally to keep this
            // billing object out of the tests that run later.
            CrossInAppBilling.Current = new PaidBilling();
            try
            {
                var host = Boot.Start();
                host.Run(open);
                host.Run(then);
                string screen = host.Run(buy);

                Assert.DoesNotContain("Purchase Failed", screen);
                Assert.True(App.IsPremium);
                Assert.Contains("Premium Active.", host.Run("menu Settings"));
                host.Run("menu Players");
                Assert.DoesNotContain("premium only feature", host.Run("tab Groups"));
            }
            finally
            {
                CrossInAppBilling.Current = saved;
            }
        }

        [Fact]
        public void EmailFeedback_ComposesTheSupportMessage()
        {
            var host = Boot.Start();
            EmailMessage sent = null;
            // The handler is reset in finally, so a failing tap cannot leave the capture in place
            // for other tests.
            Email.Handler = message => { sent = message; return Task.CompletedTask; };
            try
            {
                host.Run("menu Settings");
                host.Run("tap \"Email Feedback\"");
            }
            finally
            {
                Email.Handler = null;
            }

            Assert.Equal(new[] { "feedback@support.example" }, sent.To);
            Assert.Equal("PelveRa Issue", sent.Subject);
        }

        [Fact]
        public void ChangeLog_OpensWithTheLatestVersionFirst()
        {
            var host = Boot.Start();
            host.Run("menu Settings");
            string screen = host.Run("tap \"Change Log\"");
            Assert.StartsWith("== Change Log ==", screen);
            // The change log lists its newest entry first, so the latest version's label appears
            // at the top.
            Assert.Contains("Label: \"v2.0.3\t2021-12-31", screen);
        }
    }
}
