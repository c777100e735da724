// Stand-in for the Xamarin.Essentials package: VersionTracking, with the versions and builds
// launched so far kept in Preferences as "|"-separated trails, oldest first.
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Essentials
{
    public static class VersionTracking
    {
        const string VersionsKey = "VersionTracking.Versions";
        const string BuildsKey = "VersionTracking.Builds";

        // The app's change log ends at v2.0.3.
        const string Version = "2.0.3";
        const string Build = "1";

        // The folder (PELVERA_DATA) the values below were worked out for.
        static string trackedFolder;
        static bool isFirstLaunchEver;
        static bool isFirstLaunchForCurrentVersion;
        static string previousVersion;
        static string previousBuild;

        /// <summary>Records a launch of the current version and build.</summary>
        public static void Track()
        {
            trackedFolder = FileSystem.AppDataDirectory;
            isFirstLaunchEver = string.IsNullOrEmpty(Preferences.Get(VersionsKey, ""));
            List<string> versions = Update(VersionsKey, Version, out isFirstLaunchForCurrentVersion);
            List<string> builds = Update(BuildsKey, Build, out _);
            previousVersion = versions.Count >= 2 ? versions[versions.Count - 2] : null;
            previousBuild = builds.Count >= 2 ? builds[builds.Count - 2] : null;
        }

        public static bool IsFirstLaunchEver
        {
            get
            {
                EnsureTracked();
                return isFirstLaunchEver;
            }
        }

        public static bool IsFirstLaunchForCurrentVersion
        {
            get
            {
                EnsureTracked();
                return isFirstLaunchForCurrentVersion;
            }
        }

        public static string CurrentVersion => Version;

        /// <summary>The version launched before the current one; null if there was none.</summary>
        public static string PreviousVersion
        {
            get
            {
                EnsureTracked();
                return previousVersion;
            }
        }

        /// <summary>The build launched before the current one; null if there was none.</summary>
        public static string PreviousBuild
        {
            get
            {
                EnsureTracked();
                return previousBuild;
            }
        }

        static void EnsureTracked()
        {
            if (trackedFolder != FileSystem.AppDataDirectory)
                Track();
        }

        // Moves the current value to the end of the stored trail; isNew tells whether it was not
        // the last one launched before.
        static List<string> Update(string key, string current, out bool isNew)
        {
            List<string> trail = Preferences.Get(key, "").Split('|').Where(s => s.Length > 0).ToList();
            isNew = trail.Count == 0 || trail[trail.Count - 1] != current;
            if (isNew)
            {
                trail.Remove(current);
                trail.Add(current);
                Preferences.Set(key, string.Join("|", trail));
            }
            return trail;
        }
    }
}
