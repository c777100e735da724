using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using PelveRa.Host;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelveRa.Tests
{
    /// <summary>
    /// Starts the app as stubs/Host does, each time on a new, empty data folder.
    /// </summary>
    static class Boot
    {
        public static string DataFolder { get; private set; }

        public static HostApp Start(string incomingFile = null)
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "pelvera-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            Environment.SetEnvironmentVariable("PELVERA_DATA", DataFolder);
            return Launch(incomingFile);
        }

        /// <summary>Closes the app and opens it again on the same data folder, as a phone does.</summary>
        public static HostApp Restart(HostApp host)
        {
            host?.Stop();
            return Launch(null);
        }

        static HostApp Launch(string incomingFile)
        {
            // The app keeps its database, play in progress and ignored articles in statics, and
            // sqlite-net its table mappings, as one process with one database would: start them
            // afresh, the articles read as App's first use reads them.
            App.Database = null;
            App.IgnoredArticles = Xamarin.Essentials.Preferences.Get("IgnoredArticles", "The,A,An").Split(',').ToList();
            ((IDictionary)typeof(SQLite.SQLiteConnection).GetField("_mappings", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
            typeof(App).GetField("activePlay", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // The popup stand-in lists open popups for the whole process: one an earlier app left
            // open is not on this app's screen.
            foreach (var popup in Xamarin.CommunityToolkit.Extensions.NavigationExtensions.OpenPopups.ToList())
                popup.Dismiss(null);
            return HostApp.Start(incomingFile, TimeSpan.FromMilliseconds(100));
        }
    }
}
