/*
 * Keeps a login across app runs: the session ID and name go to plain preferences and the password
 * to secure storage. Load moves any password still in preferences into secure storage, and async
 * storage calls are blocked on synchronously.
 */
using SQLite;
using Realms;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PelveRa.Data
{
    public class BGGCookie
    {
        public string Password { get; set; }
        public string Name { get; set; }
        public string SessionID { get; set; }

		public void Save()
		{
            Preferences.Set("BGGID", SessionID);
            Preferences.Set("BGGName", Name);
            if (string.IsNullOrEmpty(Password))
                SecureStorage.Remove("BGGPW");
            else
                SecureStorage.SetAsync("BGGPW", Password).GetAwaiter().GetResult();
            // Drops any plain-preferences copy so the password is kept only in secure storage.
            Preferences.Remove("BGGPW");
		}

		public void Load()
		{
            SessionID = Preferences.Get("BGGID", "");
            Name = Preferences.Get("BGGName", "");
            Password = SecureStorage.GetAsync("BGGPW").GetAwaiter().GetResult();
            // Null means secure storage has no entry, so preferences are checked instead.
            if (Password == null)
            {
                Password = Preferences.Get("BGGPW", "");
                if (Password.Length > 0)
                {
                    SecureStorage.SetAsync("BGGPW", Password).GetAwaiter().GetResult();
                    Preferences.Remove("BGGPW");
                }
            }
		}

		public void Clear()
		{
            Preferences.Set("BGGID", "");
            SecureStorage.Remove("BGGPW");
            Preferences.Remove("BGGPW");
            // Reloads the fields from storage, so Password becomes empty while Name keeps its
            // stored value.
            Load();
		}
	}
}
