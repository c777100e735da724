// Stand-in for the Xamarin.Essentials package: the app's data and cache folders, taken from the
// environment variable PELVERA_DATA so that each run or test can have folders of its own.
using System;
using System.IO;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        /// <summary>
        /// The folder named by PELVERA_DATA, or else "PelveRa" in the user's local application data;
        /// created if missing.
        /// </summary>
        public static string AppDataDirectory
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PELVERA_DATA");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelveRa");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>The "cache" folder inside AppDataDirectory; created if missing.</summary>
        public static string CacheDirectory
        {
            get
            {
                string path = Path.Combine(AppDataDirectory, "cache");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
