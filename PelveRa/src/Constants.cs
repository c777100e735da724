using System.IO;
using Xamarin.Essentials;

namespace PelveRa
{
    /// <summary>
    /// File locations: the database lives with the app's data, the backup and share files in the
    /// cache folder they are shared from.
    /// </summary>
    public static class Constants
    {
        public static string DatabasePath => Path.Combine(FileSystem.AppDataDirectory, "PelveRa.db3");

        public static string JSONPath => Path.Combine(FileSystem.CacheDirectory, "PelveRa_Backup.json");

        public static string SharePath => Path.Combine(FileSystem.CacheDirectory, "PelveRa_Share.json");
    }
}
