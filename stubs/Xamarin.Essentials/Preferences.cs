// Stand-in for the Xamarin.Essentials package: Preferences and SecureStorage, each kept as JSON in
// a file of FileSystem.AppDataDirectory, so values last between runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        const string FileName = "preferences.json";

        public static string Get(string key, string defaultValue)
        {
            return KeyValueFile.TryGet(FileName, key, out string value) ? value : defaultValue;
        }

        public static bool Get(string key, bool defaultValue)
        {
            return KeyValueFile.TryGet(FileName, key, out string value) && bool.TryParse(value, out bool result) ? result : defaultValue;
        }

        public static DateTime Get(string key, DateTime defaultValue)
        {
            return KeyValueFile.TryGet(FileName, key, out string value)
                && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime result)
                ? result : defaultValue;
        }

        /// <summary>A null value removes the key.</summary>
        public static void Set(string key, string value)
        {
            if (value == null)
                KeyValueFile.Remove(FileName, key);
            else
                KeyValueFile.Set(FileName, key, value);
        }

        public static void Set(string key, bool value)
        {
            KeyValueFile.Set(FileName, key, value.ToString());
        }

        public static void Set(string key, DateTime value)
        {
            KeyValueFile.Set(FileName, key, value.ToString("o", CultureInfo.InvariantCulture));
        }

        public static void Remove(string key)
        {
            KeyValueFile.Remove(FileName, key);
        }
    }

    /// <summary>Kept like Preferences, in a file of its own; there is no keystore on this host.</summary>
    public static class SecureStorage
    {
        const string FileName = "securestorage.json";

        /// <summary>Null if the key is absent.</summary>
        public static Task<string> GetAsync(string key)
        {
            KeyValueFile.TryGet(FileName, key, out string value);
            return Task.FromResult(value);
        }

        public static Task SetAsync(string key, string value)
        {
            KeyValueFile.Set(FileName, key, value);
            return Task.CompletedTask;
        }

        /// <summary>True if the key was there.</summary>
        public static bool Remove(string key)
        {
            return KeyValueFile.Remove(FileName, key);
        }
    }

    /// <summary>
    /// A string map kept as JSON in a file of FileSystem.AppDataDirectory. It is read on each call,
    /// so a changed PELVERA_DATA takes effect at once.
    /// </summary>
    internal static class KeyValueFile
    {
        static readonly object gate = new object();

        public static bool TryGet(string fileName, string key, out string value)
        {
            lock (gate)
            {
                return Read(fileName).TryGetValue(key, out value);
            }
        }

        public static void Set(string fileName, string key, string value)
        {
            lock (gate)
            {
                var values = Read(fileName);
                values[key] = value;
                Write(fileName, values);
            }
        }

        public static bool Remove(string fileName, string key)
        {
            lock (gate)
            {
                var values = Read(fileName);
                if (!values.Remove(key))
                    return false;
                Write(fileName, values);
                return true;
            }
        }

        static Dictionary<string, string> Read(string fileName)
        {
            string path = Path.Combine(FileSystem.AppDataDirectory, fileName);
            if (!File.Exists(path))
                return new Dictionary<string, string>();
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
        }

        static void Write(string fileName, Dictionary<string, string> values)
        {
            string path = Path.Combine(FileSystem.AppDataDirectory, fileName);
            File.WriteAllText(path, JsonConvert.SerializeObject(values, Formatting.Indented));
        }
    }
}
