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
            // The app keeps its database and play in progress in statics, and sqlite-net its table
            // mappings, as one process with one database would.
            App.Database = null;
            ((IDictionary)typeof(SQLite.SQLiteConnection).GetField("_mappings", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
            typeof(App).GetField("activePlay", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // The toolkit stand-in lists open popups in a static; those an earlier app left open
            // would cover the new app's screen.
            foreach (var popup in Xamarin.CommunityToolkit.Extensions.NavigationExtensions.OpenPopups.ToList())
                popup.LightDismiss();
            return HostApp.Start(incomingFile, TimeSpan.FromMilliseconds(250));
        }
    }
}
