/*
 * Syncs games, collections and plays with the boardgamegeek.com website and its XML API, and
 * imports play histories into the local database, either from that site or from another tracker
 * app's JSON backup. Every request goes through one lazily built HttpClient whose handler shares a
 * static cookie container; IsLoggedIn and Login fill that container, and the calls that change the
 * user's account (collection status, logging and deleting plays) check IsLoggedIn first. Read
 * calls fetch XML, retry a few times with a short delay, and write parsed values straight into the
 * Game, Play and Player objects they are given. The import methods share static working lists:
 * ImportBegin or BGStatsImport loads them from the database, ImportBGGPage and UpdateCollection
 * read them, and they stay in place between calls. Site rewrites every request address, so all
 * traffic can be pointed at another host through one environment setting.
 */
using Plugin.InAppBilling;
using Vapolia.WheelPickerForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using Xamarin.Forms;
using Xamarin.Essentials;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelveRa.Data
{
    /// <summary>
    /// Every member is static, so the HTTP client, the cookie container, the stored login and the
    /// working lists are shared by all callers for the life of the process. The shown code takes no
    /// lock around any of them, so two imports or syncs running at once work on the same lists.
    /// </summary>
    public static class BGG
    {
        /// <summary>
        /// Backing field for the HttpClient property. It stays null until that property is first
        /// read and is then reused for every request, so its handler and default headers are fixed
        /// from that point on.
        /// </summary>
        static HttpClient httpClient;
        /// <summary>
        /// One container shared by the handler, IsLoggedIn and Login. Whichever of HttpClient or
        /// IsLoggedIn runs first creates it; both test for null and nothing sets it back to null,
        /// so a single instance is used and cookies added later still reach the handler.
        /// </summary>
        private static CookieContainer cookies;
        /// <summary>
        /// Backing field for BGGLogin. It is created on first read and never replaced, so every
        /// method sees the same Name, Password and SessionID values.
        /// </summary>
        static BGGCookie bgg;

        /// <summary>
        /// Plays created by ImportBGGPage during the current remote import. Rows with Quantity 0
        /// stay in this list but are not saved as plays; ImportBegin later tries to attach them to
        /// base plays as expansion plays.
        /// </summary>
        static List<Play> newPlayList;
        /// <summary>
        /// Games created, or newly linked to a remote id, while reading plays. ImportBegin passes
        /// this list to UpdateCollection, which appends the owned games it creates, and then uses
        /// it for expansion linking and score-sheet guessing.
        /// </summary>
        static List<Game> newGameList;
        /// <summary>
        /// Players from the remote import whose IsDirty flag is set after matching. ImportBegin
        /// saves them before the plays, so the plays can refer to their IDs.
        /// </summary>
        static List<Player> newPlayerList;
        /// <summary>
        /// Locations created while reading plays, saved in the same transaction as the players and
        /// before any play.
        /// </summary>
        static List<Location> newLocationList;

        /// <summary>
        /// Null until ImportBegin first runs. ImportBGGPage reads it without a null check, so that
        /// method must only be called after ImportBegin has set it.
        /// </summary>
        static HashSet<int> LoadedGames;

        /// <summary>
        /// Working copies of the database tables. ImportBegin and BGStatsImport reload all of them;
        /// before either has run they are empty lists, which UpdateCollection still reads when it
        /// checks whether a game is already known.
        /// </summary>
        static List<Game> currentGamesList = new List<Game>();
        static List<Player> currentPlayersList = new List<Player>();
        /// <summary>
        /// Checked by ImportBGGPage so that a remote play already stored locally as an expansion
        /// play is not imported a second time as a play.
        /// </summary>
        static List<ExpansionPlay> currentExpansionPlayList = new List<ExpansionPlay>();
        static List<Location> currentLocationsList = new List<Location>();
        static List<Play> currentPlaysList = new List<Play>();
        /// <summary>
        /// Holds only game-type tags. RetrieveGameTags replaces it with a fresh database read each
        /// time it gets a successful reply.
        /// </summary>
        static List<Tag> currentTagsList = new List<Tag>();

        /// <summary>
        /// Last date parsed by ImportBGGPage. Being public and static, it carries over between
        /// plays, pages and whole imports, and it starts as the time the class is first used.
        /// </summary>
        public static DateTime playDate = DateTime.Now;

        /// <summary>
        /// The website's address, or its cookie domain, with the website's scheme and host
        /// replaced by the PELVERA_BGG setting (a stand-in such as http://127.0.0.1:5080) when it
        /// is set; unset, the address is kept as it is.
        /// </summary>
        static string Site(string address)
        {
            // Read on every call, so a change to the environment setting affects the very next
            // request; nothing is cached between calls.
            var site = Environment.GetEnvironmentVariable("PELVERA_BGG");
            if (string.IsNullOrEmpty(site))
            {
                // When the setting is unset or empty, the address is returned unchanged, which is
                // the usual path.
                return address;
            }
            return Regex.Replace(address, @"^(https://(www\.)?|\.)boardgamegeek\.com", m => m.Value.StartsWith(".") ? new Uri(site).Host : site.TrimEnd('/'));
        }

        /// <summary>
        /// Lazily builds one shared client whose handler uses the static cookie container, so the
        /// cookies set by Login and IsLoggedIn ride on every later request.
        /// </summary>
        public static HttpClient HttpClient
        {
            get
            {
                // The first read builds the client; every later read returns the same instance, so
                // the default headers below are added exactly once and cannot pile up.
                if (httpClient == null)
                {
                    if (cookies == null)
                    {
                        // The container has to exist before the handler is built, because the
                        // handler keeps this exact instance for the client's whole lifetime.
                        cookies = new CookieContainer();
                    }
                    // The handler holds the static container itself, so cookies that IsLoggedIn
                    // seeds after the client exists, and cookies set by any response, go out on
                    // later requests.
                    httpClient = new HttpClient(new HttpClientHandler
                    {
                        CookieContainer = cookies
                    });
                    // Both headers are sent on every request from this client, whatever host Site
                    // maps the address to.
                    httpClient.DefaultRequestHeaders.Add("Origin", "https://boardgamegeek.com");
                    httpClient.DefaultRequestHeaders.Add("authority", "boardgamegeek.com");
                }
                return httpClient;
            }
        }

        public static BGGCookie BGGLogin
        {
            get
            {
                if (bgg == null)
                {
                    // Created empty on first read. Nothing here loads stored values, which is why
                    // IsLoggedIn calls Load before reading them.
                    bgg = new BGGCookie();
                }
                return bgg;
            }
        }

        public static bool IsLoggedIn
        {
            get
            {
                if (!Preferences.Get("BGGSync", false))
                {
                    // Sync is turned off in preferences, so this reports logged out even when
                    // credentials are stored.
                    return false;
                }
                // Load is called on every read of this property, so the check below always uses
                // whatever Load leaves in Name, Password and SessionID at that moment.
                BGGLogin.Load();
                // All three stored values must be present; when they are, the shared cookie
                // container is seeded once so later requests carry the session without calling
                // Login again.
                if (!string.IsNullOrEmpty(BGGLogin.Name) && !string.IsNullOrEmpty(BGGLogin.Password) && !string.IsNullOrEmpty(BGGLogin.SessionID))
                {
                    if (cookies == null)
                    {
                        cookies = new CookieContainer();
                    }
                    // Cookies are added only to an empty container, so a container already filled
                    // by a live login response is left as it is.
                    if (cookies.Count == 0)
                    {
                        // Each cookie gets path "/" and the Site-mapped domain: with no setting it
                        // belongs to the leading-dot domain, and with a setting it belongs to that
                        // host alone.
                        cookies.Add(new Cookie("bggusername", BGGLogin.Name, "/", Site(".boardgamegeek.com")));
                        cookies.Add(new Cookie("bggpassword", BGGLogin.Password, "/", Site(".boardgamegeek.com")));
                        cookies.Add(new Cookie("SessionID", BGGLogin.SessionID, "/", Site(".boardgamegeek.com")));
                    }
                    // True means only that the three values are stored and the container holds
                    // cookies. No request is made here to confirm that the session still works on
                    // the server.
                    return true;
                }

                // Any missing value gives false, even though the container may still hold cookies
                // from an earlier login in this process.
                return false;
            }
        }

        public static void Logout()
        {
            // Only the stored login is cleared. The shared cookie container is not touched, so
            // cookies already in it remain there and keep going out with requests.
            BGGLogin.Clear();
        }

        /// <summary>
        /// Posts the credentials as JSON, then copies the session cookies the server sets back into
        /// the stored login. It returns false without any request when sync is off or either field
        /// is empty.
        /// </summary>
        public static async Task<bool> Login(string username, string password)
        {
            if (!Preferences.Get("BGGSync", false))
            {
                return false;
            }
            // Both fields must be non-empty; otherwise control drops to the final return false
            // without sending anything.
            if (!(string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)))
            {
                var uri = Site("https://boardgamegeek.com/login/api/v1");
                // The credentials are nested inside a Credentials wrapper and sent as a UTF-8 JSON
                // body.
                var postparams = new StringContent(JsonConvert.SerializeObject(new Credentials
                {
                    credentials = new LoginData { username = username, password = password }
                }), Encoding.UTF8, "application/json");
                // Posting through the shared client is what lets the handler put the returned
                // session cookies into the static container read below. Nothing in this method
                // catches exceptions, so a network failure or timeout reaches the caller.
                var response = await HttpClient.PostAsync(uri, postparams);
                // Any non-success status leaves the stored login as it was and falls through to
                // return false.
                if (response.IsSuccessStatusCode)
                {
                    // Cookies are read for the site root after Site mapping, so the lookup uses
                    // the same host the login request went to.
                    var loginUri = new Uri(Site("https://boardgamegeek.com"));
                    // The cookies are read from the container the shared handler filled while the
                    // response came in, not from the response headers.
                    var loginCookies = cookies.GetCookies(loginUri).Cast<Cookie>();
                    if (loginCookies.Count() == 1)
                    {
                        Debugger.Break();
                    }
                    // Cookie names are compared ignoring case, so any casing of the session cookie
                    // name is still picked up.
                    foreach (Cookie c in loginCookies)
                    {
                        if (c.Name.Equals("bggusername", StringComparison.OrdinalIgnoreCase))
                        {
                            BGGLogin.Name = c.Value;
                        }
                        if (c.Name.Equals("bggpassword", StringComparison.OrdinalIgnoreCase))
                        {
                            BGGLogin.Password = c.Value;
                        }
                        if (c.Name.Equals("sessionid", StringComparison.OrdinalIgnoreCase))
                        {
                            BGGLogin.SessionID = c.Value;
                        }
                    }
                    // Save runs even when none of the three cookie names matched; the values
                    // BGGLogin already held are then written back unchanged.
                    BGGLogin.Save();
                    // True follows from the status code alone, whether or not a session cookie
                    // came back.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Searches board game titles and sorts titles that start with the query ahead of titles
        /// that only contain it. A non-success status is retried up to three times, 1.5 s apart.
        /// Other exceptions are logged and return whatever was collected so far, which can be an
        /// empty list.
        /// </summary>
        public static async Task<List<Game>> Search(string searchString)
        {
            // Items are added only while a successful reply is parsed, so a parse failure part way
            // returns the items read before it, unsorted.
            var searchList = new List<Game>();
            var retry = 0;
            var maxRetry = 3;
            // Each pass makes one request. After maxRetry failed passes the loop ends and the
            // empty list is returned.
            while (retry < maxRetry)
            {
                try
                {
                    // Spaces become '+', and colons and hyphens are dropped from the query string,
                    // before it goes into the URL.
                    string uri = Site("https://www.boardgamegeek.com/xmlapi2/search?query=") + searchString.Replace(' ', '+').Replace(":", "").Replace("-", "") + "&type=boardgame";
                    // A null searchString throws NullReferenceException on the Replace calls; the
                    // general catch below logs it and returns an empty list. Example: "Red-Blue
                    // Stars: Two" becomes "RedBlue+Stars+Two" in the query string.
                    HttpResponseMessage hrm = await HttpClient.GetAsync(new Uri(uri));

                    // Check that response was successful or throw exception
                    if (hrm.IsSuccessStatusCode)
                    {
                        // The body is read as bytes and decoded as UTF-8, whatever charset the
                        // reply declares.
                        byte[] ms = await hrm.Content.ReadAsByteArrayAsync();
                        XDocument xdoc = XDocument.Parse(Encoding.UTF8.GetString(ms));
                        foreach (XElement xItem in xdoc.Descendants("item"))
                        {
                            var g = new Game();
                            // An item without an id attribute or without a name element throws
                            // here; the general catch then returns the items parsed so far.
                            g.BGGID = int.Parse(xItem.Attribute("id").Value);
                            // Element returns the first name child, so when an item lists several
                            // names the first one becomes the title.
                            g.Title = xItem.Element("name").Attribute("value").Value;
                            if (xItem.Element("yearpublished") != null)
                            {
                                // yearpublished is optional; without it Year keeps whatever value
                                // a new Game starts with.
                                g.Year = int.Parse(xItem.Element("yearpublished").Attribute("value").Value);
                            }
                            searchList.Add(g);
                        }
                        // Both sides are lower-cased, stripped of ':' and '-', have runs of spaces
                        // collapsed, and are trimmed before comparing. For example, the query
                        // "Catan" ranks "Catan: Seafarers" (key 0,0) ahead of "Settlers of Catan"
                        // (key 1,0).
                        searchList = searchList.OrderBy(g => g.Title.ToLower().Replace(":", "").Replace("-", "").Replace("   ", " ").Replace("  ", " ").Trim().StartsWith(searchString.ToLower().Replace(":", "").Replace("-", "").Replace("   ", " ").Replace("  ", " ").Trim()) ? 0 : 1)
                                        .ThenBy(g => g.Title.ToLower().Replace(":", "").Replace("-", "").Replace("   ", " ").Replace("  ", " ").Trim().Contains(searchString.ToLower().Replace(":", "").Replace("-", "").Replace("   ", " ").Replace("  ", " ").Trim()) ? 0 : 1)
                                        .ToList();
                        // Titles that neither start with nor contain the query get key (1,1) and
                        // sort last. LINQ's OrderBy is stable, so within each of the three groups
                        // the server's order is kept.
                        return searchList;
                    }
                    // A non-success status counts as a failed try, but unlike a network exception
                    // it shows no alert when the tries run out.
                    retry++;
                    // The wait also follows the last failed try, so three non-success replies take
                    // about 4.5 seconds of waiting before the empty list returns.
                    await Task.Delay(1500);
                }
                catch (HttpRequestException)
                {
                    retry++;
                    // The alert appears only on the last failed try, so earlier transient errors
                    // pass silently.
                    if (retry == maxRetry)
                    {
                        await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Connectoin Error", "Connection error trying to retrieve BGG search results.", "OK");
                    }
                    // As with a non-success status, the delay runs after the final failure too,
                    // once the alert has been dismissed.
                    await Task.Delay(1500);
                }
                catch (Exception ex)
                {
                    // This catch also receives timeouts, which HttpClient reports as
                    // TaskCanceledException, along with XML parse errors and a null query. None of
                    // them is retried and no alert is shown.
                    Log.WriteError(ex, true);
                    return searchList;
                }
            }

            // Reached only after maxRetry failed tries, and items are only ever added on a path
            // that returns, so the list is always empty here.
            return searchList;
        }

        /// <summary>
        /// Fetches details for every game that has a positive BGGID in a single request and writes
        /// them into the matching objects in place. Games with no BGGID are skipped, and if none
        /// remain no request is made at all.
        /// </summary>
        static public async Task UpdateGameData(IProgress<string> progress, List<Game> games, int maxRetry = 3)
        {
            // RetrieveGameTags builds its request URL the same way: one call carrying every
            // positive BGGID.
            string URL = Site("https://www.boardgamegeek.com/xmlapi2/thing?id=");

            // Starts null so the first id goes in without a leading comma: games with BGGIDs 12, 0
            // and 34 give "12,34".
            string ids = null;
            foreach (Game g in games)
            {
                // Zero and negative BGGIDs are left out of the request, so those games are never
                // updated by this method.
                if (g.BGGID > 0)
                {
                    if (!string.IsNullOrEmpty(ids))
                    {
                        ids += ",";
                    }
                    ids += g.BGGID;
                }
            }
            if (string.IsNullOrEmpty(ids))
            {
                return;
            }
            // All ids go into one request, so the URL grows with the list; the shown code does not
            // split it into several calls.
            URL += ids;

            // Clears every game's previous error marker before the request, including games
            // without a BGGID.
            games.ForEach(g => g.UpdateDataError = null);

            var retry = 0;
            // Clamps the retry count to at least 1 so that a zero or negative value still makes
            // one attempt.
            maxRetry = Math.Max(1, maxRetry);
            if (progress != null)
            {
                // The first progress range counts tries; it is replaced by the number of items as
                // soon as a successful reply arrives.
                Progress.StartProgress(progress, "Updating Game Data.", maxRetry);
            }
            while (retry < maxRetry)
            {
                try
                {
                    // A client timeout surfaces as TaskCanceledException and is handled by its own
                    // catch below.
                    HttpResponseMessage hrm = await HttpClient.GetAsync(new Uri(URL));

                    // Check that response was successful or throw exception
                    if (hrm.IsSuccessStatusCode)
                    {
                        byte[] ms = await hrm.Content.ReadAsByteArrayAsync();
                        XDocument xdoc = XDocument.Parse(Encoding.UTF8.GetString(ms));

                        var count = 0;
                        // The item elements are walked twice, once for this count and once for the
                        // loop, so progress can end exactly at the total.
                        var totalCount = xdoc.Descendants("item").Count();
                        if (progress != null)
                        {
                            Progress.StartProgress(progress, "Updating Game Data:", totalCount);
                        }

                        foreach (XElement xItem in xdoc.Descendants("item"))
                        {
                            // A missing or non-numeric id throws an exception type none of the
                            // catches below handles, so it reaches the caller and leaves the
                            // remaining games untouched.
                            int bggId = int.Parse(xItem.Attribute("id").Value);
                            if (bggId > 0)
                            {
                                // First throws if the reply holds an id that none of the passed
                                // games has; the outer try does not catch that exception type, so
                                // it reaches the caller.
                                Game bggItem = games.First(g => g.BGGID == bggId);

                                if (xItem.Element("thumbnail") != null)
                                {
                                    // Thumbnail is replaced only when the element exists;
                                    // otherwise the value stored before stays.
                                    bggItem.Thumbnail = xItem.Element("thumbnail").Value;
                                }
                                if (xItem.Element("image") != null)
                                {
                                    bggItem.Image = xItem.Element("image").Value;
                                }
                                else
                                {
                                    // When there is no full image, the thumbnail stands in for it,
                                    // which may be the value just set above or the earlier one.
                                    bggItem.Image = bggItem.Thumbnail;
                                }
                                if (xItem.Element("minplayers") != null)
                                {
                                    // Players, year and playing time are read from value
                                    // attributes. A missing element keeps the stored number, while
                                    // a present element with a non-numeric value throws out of the
                                    // method.
                                    bggItem.MinPlayers = int.Parse(xItem.Element("minplayers").Attribute("value").Value);
                                }
                                if (xItem.Element("maxplayers") != null)
                                {
                                    bggItem.MaxPlayers = int.Parse(xItem.Element("maxplayers").Attribute("value").Value);
                                }
                                if (xItem.Element("yearpublished") != null)
                                {
                                    bggItem.Year = int.Parse(xItem.Element("yearpublished").Attribute("value").Value);
                                }
                                if (xItem.Element("playingtime") != null)
                                {
                                    // The server gives minutes while the stored value is in
                                    // seconds: 90 becomes 5400.
                                    bggItem.PlayingTime = int.Parse(xItem.Element("playingtime").Attribute("value").Value) * 60;
                                }
                                // isFound records whether the type was already known before this
                                // reply. Outbound expansion links still add expansion ids to such
                                // a game, even though its type stays as it was.
                                var isFound = false;
                                // A type set earlier is never downgraded by the link scan below.
                                // Only a game that is still Unknown gets its type worked out from
                                // its links.
                                if (bggItem.GameTypeEnum != Game.enGameType.Unknown)
                                {
                                    isFound = true;
                                }
                                // Link order matters for an Unknown game. An outbound link
                                // followed by an inbound one gives Base and then Both; an inbound
                                // link first gives Expansion, and a later outbound link only adds
                                // its id, because the type is no longer Unknown.
                                foreach (XElement xLink in xItem.Descendants("link"))
                                {
                                    // An outbound expansion link, with inbound missing or "false",
                                    // means this game has expansions of its own, so it is at least
                                    // a Base game.
                                    if (xLink.Attribute("type").Value.Equals("boardgameexpansion") && (xLink.Attribute("inbound") == null || xLink.Attribute("inbound").Value.Equals("false")))
                                    {
                                        if (bggItem.GameTypeEnum == Game.enGameType.Unknown)
                                        {
                                            bggItem.GameTypeEnum = Game.enGameType.Base;
                                        }
                                        if (bggItem.ExpansionIDs == null)
                                        {
                                            bggItem.ExpansionIDs = new List<int>();
                                        }
                                        // A link without an id attribute, or with a non-numeric
                                        // id, throws out of the method.
                                        var expBGGID = int.Parse(xLink.Attribute("id").Value);
                                        // A game is never recorded as its own expansion, and
                                        // duplicate ids are never added.
                                        if (expBGGID == bggItem.BGGID || bggItem.ExpansionIDs.Contains(expBGGID))
                                        {
                                            continue;
                                        }
                                        bggItem.ExpansionIDs.Add(expBGGID);
                                    }
                                    else if (xLink.Attribute("type").Value.Equals("boardgameexpansion") && xLink.Attribute("inbound") != null && xLink.Attribute("inbound").Value.Equals("true"))
                                    {
                                        // An inbound expansion link means this game is itself an
                                        // expansion. If outbound links already made it Base, it
                                        // becomes Both.
                                        if (!isFound)
                                        {
                                            if (bggItem.GameTypeEnum == Game.enGameType.Base)
                                            {
                                                bggItem.GameTypeEnum = Game.enGameType.Both;
                                            }
                                            else
                                            {
                                                bggItem.GameTypeEnum = Game.enGameType.Expansion;
                                            }
                                        }
                                    }
                                    else if (xLink.Attribute("type").Value.Equals("boardgameintegration"))
                                    {
                                        if (!isFound)
                                        {
                                            // An integration link sets Both directly, overriding
                                            // Base or Expansion set by earlier links in this same
                                            // reply.
                                            bggItem.GameTypeEnum = Game.enGameType.Both;
                                        }
                                    }
                                }
                                // A game with no expansion links at all is treated as a plain Base
                                // game.
                                if (bggItem.GameTypeEnum == Game.enGameType.Unknown)
                                {
                                    bggItem.GameTypeEnum = Game.enGameType.Base;
                                }
                            }
                            // Items whose id is not positive still count, so progress reaches
                            // totalCount.
                            count++;
                            if (progress != null)
                            {
                                await Progress.UpdateProgress(progress, count);
                            }
                        }
                        // Returns after the first successful reply. Games not listed in it keep
                        // their old data, and their UpdateDataError, cleared above, stays null.
                        return;
                    }
                    // After maxRetry non-success replies the loop simply ends, so the method
                    // returns normally with nothing updated and no error raised.
                    retry++;
                    if (progress != null)
                    {
                        string dots = ".";
                        // The loop runs retry+1 times on top of the starting dot, so retry 1 gives
                        // "..." and retry 2 gives "....".
                        for (int i = 0; i <= retry; i++)
                        {
                            dots += "."; ;
                        }
                        // The growing row of dots shows the user that another try is under way;
                        // the range is reset to the retry count.
                        Progress.StartProgress(progress, "Updating Game Data" + dots, maxRetry);
                    }
                    await Task.Delay(1500);
                }
                catch (HttpRequestException ex)
                {
                    // HttpRequestException, SocketException and TaskCanceledException get the same
                    // retry handling; any other exception is not caught and reaches the caller on
                    // the first try.
                    retry++;
                    if (retry == maxRetry)
                    {
                        // Only the final failed try rethrows; `throw ex` resets the stack trace to
                        // this line.
                        throw ex;
                    }
                    if (progress != null)
                    {
                        string dots = ".";
                        for (int i = 0; i <= retry; i++)
                        {
                            dots += ".";
                        }
                        Progress.StartProgress(progress, "Updating Game Data" + dots, maxRetry);
                    }
                    await Task.Delay(1500);
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    retry++;
                    if (retry == maxRetry)
                    {
                        throw ex;
                    }
                    if (progress != null)
                    {
                        string dots = ".";
                        for (int i = 0; i <= retry; i++)
                        {
                            dots += ".";
                        }
                        Progress.StartProgress(progress, "Updating Game Data" + dots, maxRetry);
                    }
                    await Task.Delay(1500);
                }
                catch (TaskCanceledException ex)
                {
                    // This catch also takes client timeouts. On the last try the exception goes to
                    // the caller instead of another wait.
                    retry++;
                    if (retry == maxRetry)
                    {
                        throw ex;
                    }
                    if (progress != null)
                    {
                        string dots = ".";
                        for (int i = 0; i <= retry; i++)
                        {
                            dots += "."; ;
                        }
                        Progress.StartProgress(progress, "Updating Game Data" + dots, maxRetry);
                    }
                    await Task.Delay(1500);
                }
            }
        }

        /// <summary>
        /// Gathers category and mechanic names for the given games as BGGTag entries. Each entry
        /// holds the IDs of the games that do not yet carry that tag locally. Returns an empty list
        /// when there are no ids or every try fails.
        /// </summary>
        static public async Task<List<BGGTag>> RetrieveGameTags(IProgress<string> progress, List<Game> games, List<GameTag> existingGameTags, int maxRetry = 3)
        {
            // Same request as UpdateGameData: one call carrying every positive BGGID from the
            // list.
            string URL = Site("https://www.boardgamegeek.com/xmlapi2/thing?id=");

            string ids = null;
            foreach (Game g in games)
            {
                if (g.BGGID > 0)
                {
                    if (!string.IsNullOrEmpty(ids))
                    {
                        ids += ",";
                    }
                    ids += g.BGGID;
                }
            }
            if (string.IsNullOrEmpty(ids))
            {
                // Every normal return gives a list, possibly empty, so callers never receive null;
                // failures reach them as exceptions instead.
                return new List<BGGTag>();
            }
            URL += ids;

            // This resets the data-error markers too, the same as UpdateGameData.
            games.ForEach(g => g.UpdateDataError = null);

            var retry = 0;
            // Clamped the same way as UpdateGameData, so 0 or a negative value still makes one
            // request.
            maxRetry = Math.Max(1, maxRetry);
            if (progress != null)
            {
                Progress.StartProgress(progress, "Retrieving Game Tags.", maxRetry);
            }
            while (retry < maxRetry)
            {
                try
                {
                    HttpResponseMessage hrm = await HttpClient.GetAsync(new Uri(URL));

                    // Check that response was successful or throw exception
                    if (hrm.IsSuccessStatusCode)
                    {
                        byte[] ms = await hrm.Content.ReadAsByteArrayAsync();
                        XDocument xDoc = XDocument.Parse(Encoding.UTF8.GetString(ms));

                        var count = 0;
                        var totalCount = xDoc.Descendants("item").Count();
                        if (progress != null)
                        {
                            // The progress text reuses the game-data label while the items are
                            // processed.
                            Progress.StartProgress(progress, "Updating Game Data:", totalCount);
                        }

                        // Each tag name appears at most once in this list, compared ignoring case;
                        // the spelling seen first is the one kept.
                        var importedTagList = new List<BGGTag>();

                        // Reloads the game-type tags from the database so matching uses the
                        // current names, not an earlier snapshot.
                        currentTagsList = App.Database.GetTags(Tag.enTagType.Game);

                        foreach (XElement xItem in xDoc.Descendants("item"))
                        {
                            // A missing or non-numeric id throws an exception the catches below do
                            // not handle.
                            int bggId = int.Parse(xItem.Attribute("id").Value);
                            if (bggId > 0)
                            {
                                // First throws InvalidOperationException when the reply holds an
                                // id that no passed game has; it is not caught and reaches the
                                // caller.
                                var game = games.First(g => g.BGGID == bggId);

                                foreach (XElement xLink in xItem.Descendants("link"))
                                {
                                    // Only category and mechanic links become tags; every other
                                    // link type is skipped.
                                    if (xLink.Attribute("type").Value.Equals("boardgamecategory") || xLink.Attribute("type").Value.Equals("boardgamemechanic"))
                                    {
                                        var tagName = xLink.Attribute("value").Value;
                                        if (!string.IsNullOrEmpty(tagName))
                                        {
                                            var tag = new BGGTag(tagName);
                                            // Tag names are matched without regard to case, so
                                            // "Dice" and "dice" count as the same tag.
                                            var currentTag = currentTagsList.FirstOrDefault(t => string.Equals(t.Name, tagName, StringComparison.OrdinalIgnoreCase));
                                            if (currentTag != null)
                                            {
                                                tag.AlreadyExists = true;
                                                tag.Tag = currentTag;
                                            }
                                            // A game is added to a tag only when the tag is new or
                                            // the game lacks the link in existingGameTags. The
                                            // lookup uses game.ID, so a game that is not yet saved
                                            // (ID 0) is compared by 0.
                                            if (tag.Tag == null || !existingGameTags.Any(gt => gt.GameID == game.ID && gt.TagID == tag.Tag.ID))
                                            {
                                                // Example: two games both listing "Dice", with no
                                                // local tag of that name, give one entry whose
                                                // GameIDs holds both game IDs.
                                                if (importedTagList.Any(t => string.Equals(t.Name, tagName, StringComparison.OrdinalIgnoreCase)))
                                                {
                                                    tag = importedTagList.First(t => string.Equals(t.Name, tagName, StringComparison.OrdinalIgnoreCase));
                                                    // A game already listed under this tag is not added
                                                    // a second time.
                                                    if (!tag.GameIDs.Contains(game.ID))
                                                    {
                                                        tag.GameIDs.Add(game.ID);
                                                    }
                                                }
                                                else
                                                {
                                                    tag.GameIDs.Add(game.ID);
                                                    importedTagList.Add(tag);
                                                }
                                            }
                                            else if (!importedTagList.Any(t => string.Equals(t.Name, tagName, StringComparison.OrdinalIgnoreCase)))
                                            {
                                                // A tag that exists locally and is already linked to
                                                // this game is still returned, with empty GameIDs
                                                // unless another game in the reply needs it, so the
                                                // list names every tag met in the reply.
                                                importedTagList.Add(tag);
                                            }
                                        }
                                    }
                                }
                            }
                            count++;
                            if (progress != null)
                            {
                                await Progress.UpdateProgress(progress, count);
                            }
                        }
                        // Entries come in the order first met in the reply. Nothing is saved to
                        // the database here, so the caller decides what to create and link.
                        return importedTagList;
                    }
                    // Non-success replies retry as in UpdateGameData; after the last one, control
                    // reaches the empty-list return at the end.
                    retry++;
                    if (progress != null)
                    {
                        string dots = ".";
                        for (int i = 0; i <= retry; i++)
                        {
                            dots += "."; ;
                        }
                        Progress.StartProgress(progress, "Retrieving Game Tags" + dots, maxRetry);
                    }
                    await Task.Delay(1500);
                }
                catch (HttpRequestException ex)
                {
                    // On the last try a network failure is rethrown rather than turned into an
                    // empty list.
                    retry++;
                    if (retry == maxRetry)
                    {
                        throw ex;
                    }
                    if (progress != null)
                    {
                        string dots = ".";
                        for (int i = 0; i <= retry; i++)
                        {
                            dots += ".";
                        }
                        Progress.StartProgress(progress, "Retrieving Game Tags" + dots, maxRetry);
                    }
                    await Task.Delay(1500);
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    retry++;
                    if (retry == maxRetry)
                    {
                        throw ex;
                    }
                    if (progress != null)
                    {
                        string dots = ".";
                        for (int i = 0; i <= retry; i++)
                        {
                            dots += ".";
                        }
                        Progress.StartProgress(progress, "Retrieving Game Tags" + dots, maxRetry);
                    }
                    await Task.Delay(1500);
                }
                catch (TaskCanceledException ex)
                {
                    retry++;
                    if (retry == maxRetry)
                    {
                        throw ex;
                    }
                    if (progress != null)
                    {
                        string dots = ".";
                        for (int i = 0; i <= retry; i++)
                        {
                            dots += "."; ;
                        }
                        Progress.StartProgress(progress, "Retrieving Game Tags" + dots, maxRetry);
                    }
                    await Task.Delay(1500);
                }
            }
            // Reached only after every try got a non-success status.
            return new List<BGGTag>();
        }

        #region Collection

        /// <summary>
        /// Pushes the local collection flags for one game. Without a collection id, it first looks
        /// the id up; then either the form endpoint updates the existing entry or the JSON endpoint
        /// creates one. Network exceptions are swallowed and others are logged, so the caller never
        /// sees a failure.
        /// </summary>
        public static async Task SetCollectionStatus(Game game)
        {
            try
            {
                // Not logged in means no request and no change to the game.
                if (IsLoggedIn)
                {
                    // The base URL gains "/" and the collection id only for an existing entry; a
                    // new entry is posted to the bare collection endpoint.
                    string url = Site("https://boardgamegeek.com/api/collectionitems");

                    // Games without a remote id are skipped entirely.
                    if (game.BGGID > 0)
                    {
                        // A lookup may fill in CollectionID here, which changes both the URL and
                        // the branch taken below.
                        if (game.CollectionID == 0)
                        {
                            // The lookup runs with collidOnly true, so only CollectionID is taken
                            // from the remote list; the local status flags are not overwritten
                            // before they are sent.
                            await UpdateCollection(BGGLogin.Name, null, new List<Game> { game }, true, false);
                        }
                        if (game.CollectionID > 0)
                        {
                            url += String.Format("/{0}", game.CollectionID);
                        }
                        // collData is used only by the create path below, while the update path
                        // sends the form-encoded data instead. Both are built before the branch is
                        // chosen.
                        CollectionData collData = new CollectionData
                        {
                            item = new CollectionItem
                            {
                                collid = game.CollectionID,
                                objectid = game.BGGID,
                                objectname = game.Title,
                                user = new LoginData { username = BGGLogin.Name },
                                status = new Status
                                {
                                    own = game.IsOwned,
                                    prevowned = game.PrevOwned,
                                    want = game.WantinTrade,
                                    wanttoplay = game.WantToPlay,
                                    wanttobuy = game.WantToBuy,
                                    wishlist = game.WishList,
                                    fortrade = game.ForTrade,
                                    preordered = game.Preordered
                                },
                                wishlistpriority = game.WishListPriority,
                                tstamp = DateTime.UtcNow.AddHours(-6).ToString("yyyy-MM-dd HH:mm:ss"),
                                status_tstamp = DateTime.UtcNow.AddHours(-6).ToString("yyyy-MM-dd HH:mm:ss")
                            }
                        };

                        // The form-encoded payload sends each flag as 1 or 0 and names the status
                        // field, as geekcollection.php expects.
                        CollectionItem2 data = new CollectionItem2
                        {
                            collid = game.CollectionID,
                            objectid = game.BGGID,
                            own = game.IsOwned ? 1 : 0,
                            PrevOwned = game.PrevOwned ? 1 : 0,
                            WantinTrade = game.WantinTrade ? 1 : 0,
                            WantToPlay = game.WantToPlay ? 1 : 0,
                            WantToBuy = game.WantToBuy ? 1 : 0,
                            WishList = game.WishList ? 1 : 0,
                            WishListPriority = game.WishListPriority,
                            ForTrade = game.ForTrade ? 1 : 0,
                            Preordered = game.Preordered ? 1 : 0,
                            fieldname = "status"
                        };
                        // The branch follows CollectionID after the lookup: a positive id updates
                        // through geekcollection.php, while 0 either looks the id up again or
                        // creates the entry.
                        if (game.CollectionID > 0)
                        {
                            var postparams = new StringContent(data.Serialise(), Encoding.UTF8, "application/x-www-form-urlencoded");
                            // Statuses other than BadRequest and success are ignored, so
                            // IsCollectionSynced keeps its previous value.
                            var response = await HttpClient.PostAsync(Site("https://boardgamegeek.com/geekcollection.php"), postparams);
                            // BadRequest means the stored collection id may be stale. It is cleared
                            // and looked up again, and the call recurses only when the lookup gives
                            // a different id; an id of 0 then takes the create path.
                            if (response.StatusCode == HttpStatusCode.BadRequest)
                            {//If game not in our collection, try to add it, and then set the status
                                // Example: the stored id is 55 and the lookup finds 55 again, so
                                // no second call is made and the game stays marked out of the
                                // collection. If the lookup finds nothing, CollectionID becomes 0,
                                // which differs from 55, and the recursive call creates the entry.
                                var staleCollectionID = game.CollectionID;
                                game.CollectionID = 0;
                                game.IsInCollection = false;
                                await UpdateCollection(BGGLogin.Name, null, new List<Game> { game }, true, false);
                                if (game.CollectionID != staleCollectionID)
                                {
                                    await SetCollectionStatus(game);
                                }
                            }
                            else if (response.IsSuccessStatusCode)
                            {
                                // Only the update path sets IsCollectionSynced here; the create
                                // path below relies on the follow-up lookup.
                                game.IsCollectionSynced = true;
                                if (game.IsDirty)
                                {
                                    // The game is written only when flagged dirty; a clean game is
                                    // left alone.
                                    await game.SaveInTransaction();
                                }
                            }
                        }
                        else
                        {
                            var postparams = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(collData), Encoding.UTF8, "application/json");

                            // The game is marked in the collection but has no id locally, so its
                            // id is fetched instead of creating a duplicate. A second round runs
                            // only if an id turned up; otherwise the loop ends here.
                            if (game.IsInCollection)
                            {
                                await UpdateCollection(BGGLogin.Name, null, new List<Game> { game }, true, false);
                                if (game.CollectionID > 0)
                                {
                                    await SetCollectionStatus(game);
                                }
                            }
                            else
                            {
                                // CollectionID is 0 on this path, so the create goes to the bare
                                // collection URL chosen above.
                                var response = await HttpClient.PostAsync(url, postparams);
                                // A failed create is not reported; the game keeps CollectionID 0
                                // and the next call tries again.
                                if (response.IsSuccessStatusCode)
                                {
                                    // After a successful create, the collection is read back so
                                    // the new collection id is stored on the game.
                                    await UpdateCollection(BGGLogin.Name, null, new List<Game> { game }, true, false);
                                    if (game.IsDirty)
                                    {
                                        await game.SaveInTransaction();
                                    }
                                }
                            }
                        }
                        
                    }
                }
            }
            catch (HttpRequestException)
            {
            }
            catch (System.Net.Sockets.SocketException)
            {
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Anything other than the three network exceptions is logged, and the method still
                // returns normally.
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Reads the user's collection (brief form) and copies the status flags onto the matching
        /// games. With createOwnedGames, owned items not known locally are created and returned.
        /// collidOnly copies only the collection ids. Returns null when nothing is listed or on
        /// failure.
        /// </summary>
        static public async Task<List<Game>> UpdateCollection(string bggUserName, IProgress<string> progress, List<Game> gamesList, bool collidOnly = false, bool createOwnedGames = false)
        {
            // The outer try also catches the rethrows from the inner catches, so callers get null
            // after repeated network failures rather than an exception.
            try
            {
                // A null bggUserName concatenates as an empty string.
                string URL = Site("https://www.boardgamegeek.com/xmlapi2/collection?username=") + bggUserName + "&brief=1";

                // Returns null straight away when there are no games and creation is off.
                if (!gamesList.IsNullOrEmpty() || createOwnedGames)
                {
                    // Reached with a null list only when createOwnedGames is true; a new list
                    // gives the created games somewhere to go.
                    if (gamesList == null)
                    {
                        gamesList = new List<Game>();
                    }
                    // When creating owned games the whole collection must be read, so the id
                    // filter is applied only when the list is just being updated.
                    if (gamesList.Count > 0 && !createOwnedGames)
                    {
                        // When no game in the list has a BGGID the URL ends in "&id=" with nothing
                        // after it.
                        URL += "&id=";

                        foreach (Game g in gamesList)
                        {
                            if (g.BGGID > 0)
                            {
                                // The id list keeps a trailing comma, as in "&id=12,34,".
                                URL += g.BGGID + ",";
                            }
                        }
                    }

                    // Up to three requests; a 202 reply and a non-success reply each use one.
                    var retry = 0;
                    var maxRetry = 3;
                    var addGames = new List<Game>();

                    if (progress != null)
                    {
                        Progress.StartProgress(progress, "Updating Collection Status.", maxRetry);
                    }
                    while (retry < maxRetry)
                    {
                        try
                        {
                            // The 202 check comes before the success check, because 202 also
                            // counts as a success status and would otherwise be parsed.
                            HttpResponseMessage hrm = await HttpClient.GetAsync(new Uri(URL));
                            // Accepted (202) means the server has queued the collection and is not
                            // ready yet. It uses up a retry and waits 1.5 s before asking again.
                            if (hrm.StatusCode == HttpStatusCode.Accepted)
                            {
                                retry++;
                                if (progress != null)
                                {
                                    string dots = ".";
                                    for (int i = 0; i <= retry; i++)
                                    {
                                        dots += ".";
                                    }
                                    Progress.StartProgress(progress, "Updating  Collection Status" + dots, maxRetry);
                                }
                                await Task.Delay(1500);
                                continue;
                            }
                            // Check that response was successful or throw exception
                            if (hrm.IsSuccessStatusCode)
                            {
                                byte[] ms = await hrm.Content.ReadAsByteArrayAsync();
                                XDocument xdoc = XDocument.Parse(Encoding.UTF8.GetString(ms));

                                // An empty reply clears the collection link on every game passed
                                // in and returns null, not an empty list.
                                if (xdoc.Descendants("item").Count() == 0)
                                {
                                    // This runs for collidOnly lookups too, so a lookup that finds
                                    // nothing marks the games synced and out of the collection.
                                    if (!gamesList.IsNullOrEmpty())
                                    {
                                        foreach (Game g in gamesList)
                                        {
                                            g.CollectionID = 0;
                                            g.IsCollectionSynced = true;
                                            g.IsInCollection = false;
                                        }
                                    }
                                    // ImportBegin checks for null before adding the result, so an
                                    // empty collection adds no games.
                                    return null;
                                }

                                var count = 0;
                                var totalCount = xdoc.Descendants("item").Count();
                                if (progress != null)
                                {
                                    Progress.StartProgress(progress, "Updating Collection Status:", totalCount);
                                }

                                foreach (XElement xItem in xdoc.Descendants("item"))
                                {
                                    // Items are keyed by objectid, the game's remote id; collid,
                                    // read below, is the separate id of the collection entry.
                                    int bggId = int.Parse(xItem.Attribute("objectid").Value);
                                    Game bggItem = null;
                                    if (!gamesList.IsNullOrEmpty())
                                    {
                                        // When one game appears in several collection entries,
                                        // each is applied in turn and the last one wins.
                                        bggItem = gamesList.FirstOrDefault(g => g.BGGID == bggId);
                                    }

                                    bool own = false;
                                    // With collidOnly the status is not read, so own stays false
                                    // and no games are created.
                                    if (xItem.Element("status") != null && !collidOnly)
                                    {
                                        // A missing own attribute throws; no inner catch handles
                                        // it, so the outer catch logs it and the method returns
                                        // null.
                                        own = int.Parse(xItem.Element("status").Attribute("own").Value) > 0;
                                    }

                                    // The `&` here does not short-circuit, though both sides are
                                    // plain bools. A new game is made only when it is owned, not
                                    // already known, and has a name.
                                    if (bggItem == null & createOwnedGames && own && !currentGamesList.Any(g => g.BGGID == bggId) && xItem.Element("name") != null)
                                    {
                                        // The new game takes its title from the name element's
                                        // text and is not saved here; ImportBegin saves it with
                                        // its other dirty games.
                                        bggItem = new Game(xItem.Element("name").Value);
                                        bggItem.BGGID = bggId;
                                        bggItem.IsDirty = true;
                                        // gamesList is the caller's own list, so the caller sees
                                        // the created game in it, and it also goes through the
                                        // not-listed pass and the details fetch below.
                                        gamesList.Add(bggItem);
                                        addGames.Add(bggItem);
                                    }

                                    if (bggItem != null)
                                    {
                                        // For a collidOnly call this is the only field changed on
                                        // a listed game.
                                        bggItem.CollectionID = int.Parse(xItem.Attribute("collid").Value);
                                        if (xItem.Element("status") != null && !collidOnly)
                                        {
                                            // Each of these attributes must be present; a missing
                                            // one throws and ends the whole update through the
                                            // outer catch.
                                            bggItem.IsOwned = int.Parse(xItem.Element("status").Attribute("own").Value) > 0;
                                            bggItem.PrevOwned = int.Parse(xItem.Element("status").Attribute("prevowned").Value) > 0;
                                            bggItem.WantinTrade = int.Parse(xItem.Element("status").Attribute("want").Value) > 0;
                                            bggItem.WantToPlay = int.Parse(xItem.Element("status").Attribute("wanttoplay").Value) > 0;
                                            bggItem.WantToBuy = int.Parse(xItem.Element("status").Attribute("wanttobuy").Value) > 0;
                                            bggItem.WishList = int.Parse(xItem.Element("status").Attribute("wishlist").Value) > 0;
                                            bggItem.ForTrade = int.Parse(xItem.Element("status").Attribute("fortrade").Value) > 0;
                                            bggItem.Preordered = int.Parse(xItem.Element("status").Attribute("preordered").Value) > 0;
                                            if (xItem.Element("status").Attribute("wishlistpriority") != null)
                                            {
                                                // wishlistpriority is optional; when absent, the
                                                // stored priority stays.
                                                bggItem.WishListPriority = int.Parse(xItem.Element("status").Attribute("wishlistpriority").Value);
                                            }
                                            bggItem.IsCollectionSynced = true;
                                            bggItem.IsInCollection = true;
                                        }
                                    }
                                    count++;
                                    if (progress != null)
                                    {
                                        await Progress.UpdateProgress(progress, count);
                                    }
                                }

                                // After a full read, games with a BGGID that got no collection id
                                // were not listed, so they are marked as out of the collection and
                                // not owned.
                                if (!collidOnly)
                                {
                                    // Only a CollectionID of 0 marks a game as unlisted, so a game
                                    // that kept a stored id from before is left with its old flags
                                    // even if this reply no longer lists it.
                                    foreach (Game g in gamesList)
                                    {
                                        if (g.BGGID > 0 && g.CollectionID == 0)
                                        {
                                            g.IsCollectionSynced = true;
                                            g.IsInCollection = false;
                                            g.IsOwned = false;
                                        }
                                    }
                                }

                                // Fetches details for every game in the list, including newly
                                // created ones, before returning.
                                await UpdateGameData(progress, gamesList);
                                // UpdateGameData also runs for the collidOnly lookups made by
                                // SetCollectionStatus, so each lookup costs a details request for
                                // that game too. The returned list holds only games created in
                                // this call.
                                return addGames;
                            }
                            // A non-success reply other than 202 shows no progress dots, unlike
                            // the 202 path.
                            retry++;
                            await Task.Delay(1500);
                        }
                        catch (HttpRequestException ex)
                        {
                            // The rethrow on the last try is caught by the outer catch and logged,
                            // so it does not reach the caller.
                            retry++;
                            if (retry == maxRetry)
                            {
                                throw ex;
                            }
                            if (progress != null)
                            {
                                string dots = ".";
                                for (int i = 0; i <= retry; i++)
                                {
                                    dots += ".";
                                }
                                Progress.StartProgress(progress, "Updating Collection Status" + dots, maxRetry);
                            }
                            await Task.Delay(1500);
                        }
                        catch (System.Net.Sockets.SocketException ex)
                        {
                            retry++;
                            if (retry == maxRetry)
                            {
                                throw ex;
                            }
                            if (progress != null)
                            {
                                string dots = ".";
                                for (int i = 0; i <= retry; i++)
                                {
                                    dots += ".";
                                }
                                Progress.StartProgress(progress, "Updating Collection Status" + dots, maxRetry);
                            }
                            await Task.Delay(1500);
                        }
                        catch (TaskCanceledException ex)
                        {
                            retry++;
                            if (retry == maxRetry)
                            {
                                throw ex;
                            }
                            if (progress != null)
                            {
                                string dots = ".";
                                for (int i = 0; i <= retry; i++)
                                {
                                    dots += ".";
                                }
                                Progress.StartProgress(progress, "Updating Collection Status" + dots, maxRetry);
                            }
                            await Task.Delay(1500);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
            // Reached after an exception, after every try got 202 or a non-success status, or when
            // there was nothing to look up.
            return null;
        }

        #endregion

        /// <summary>
        /// Deletes each listed remote play in turn. The first failed response throws and ends the
        /// loop, so any later ids are not tried.
        /// </summary>
        static public async Task DeletePlay(List<int> BGGIDs)
        {
            try
            {
                // Not logged in means no request and no alert.
                if (IsLoggedIn)
                {
                    var uri = Site("https://boardgamegeek.com/geekplay.php");

                    // A null BGGIDs list throws NullReferenceException, which the general catch
                    // logs without an alert.
                    foreach (int bggID in BGGIDs)
                    {
                        // Each delete is a JSON post to the same endpoint LogPlay uses, with only
                        // playid set on the DeleteData object.
                        var playData = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new DeleteData
                        {
                            playid = bggID,
                        }), Encoding.UTF8, "application/json");

                        var dResponse = await HttpClient.PostAsync(uri, playData);
                        // EnsureSuccessStatusCode throws HttpRequestException for a rejected
                        // request, so a refused delete shows the same alert as a lost connection.
                        dResponse.EnsureSuccessStatusCode();
                    }
                }
            }
            catch (HttpRequestException)
            {
                // Ids before the failing one stay deleted remotely; the caller is not told which
                // ones went through.
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Cannot Delete BGG Play", "Connection error trying to delete play from BGG.", "OK");
            }
            catch (System.Net.Sockets.SocketException)
            {
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Cannot Delete BGG Play", "Connection error trying to log play from BGG.", "OK");
            }
            catch (TaskCanceledException)
            {
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Cannot Delete BGG Play", "Connection error trying to log play from BGG.", "OK");
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Posts one play, with an ID of 0 meaning a new one, and then its expansion plays when the
        /// ExpansionLog preference is on. Plays with no remote game, and extra copies made from a
        /// quantity, are never sent.
        /// </summary>
        static public async Task LogPlay(Play play)
        {
            // These early returns sit outside the try/finally, so IsSyncing and the sync image are
            // not touched for a skipped play.
            if (play == null || play.Game == null)
            {
                return;
            }
            if (play.Game.BGGID == 0 || play.IsBGGExtra)
            {
                return;
            }

            try
            {
                // 0 means no connection failure; 1, 2 and 3 record which of the three network
                // exceptions was caught.
                var logFail = 0;
                try
                {
                    if (IsLoggedIn)
                    {
                        // Set only once logged in; the finally clears it whichever way the method
                        // ends.
                        play.IsSyncing = true;
                        // A play that has an id, or is marked synced but lost its id, is matched
                        // again against the remote log first. This keeps a resend from creating a
                        // duplicate.
                        if (play.BGGID > 0 || (play.IsBGGSynced && play.BGGID == 0))
                        {
                            // Returns 0 when the known id is not listed for the play's game and
                            // date, so gd.playid below becomes 0 and the play is posted as a new
                            // one.
                            play.BGGID = await GetPlayBGGID(play.BGGID, play, play.Game);
                            // Saved straight away so the refreshed id is kept even if the post
                            // below fails.
                            if (play.IsDirty)
                            {
                                App.Database.SaveItem(play);
                                play.IsDirty = false;
                            }
                        }

                        var url = Site("https://boardgamegeek.com/geekplay.php");

                        var players = new List<PlayerData>();
                        if (!play.PlayerScores.IsNullOrEmpty())
                        {
                            // Scores without a player are skipped and not sent.
                            foreach (PlayerScore s in play.PlayerScores)
                            {
                                if (s.Player != null)
                                {
                                    // Each score becomes one PlayerData entry; color starts empty
                                    // and is built from team and roles below.
                                    var pd = new PlayerData
                                    {
                                        name = s.Player.Name,
                                        username = s.Player.BGGUsername,
                                        userid = s.Player.BGGID,
                                        win = s.Victory,
                                        score = s.TotalScore,
                                        @new = s.FirstPlay,
                                        color = ""
                                    };
                                    if (s.Player.IsAnon)
                                    {
                                        // Anonymous players go out under the fixed name that the
                                        // import below recognises as anonymous.
                                        pd.name = "Anonymous player";
                                    }
                                    if (!string.IsNullOrEmpty(s.Team))
                                    {
                                        pd.color = s.Team;
                                    }
                                    if (!s.Roles.IsNullOrEmpty())
                                    {
                                        var role = "";
                                        foreach (Role r in s.Roles)
                                        {
                                            if (!string.IsNullOrEmpty(role))
                                            {
                                                // Roles are joined with a full-width slash, not '/',
                                                // so the import can split them apart again. The team
                                                // is put first with " - ", giving for example "Red -
                                                // Spy／Guard".
                                                role += "／";
                                            }
                                            role += r.Name;
                                        }
                                        if (!string.IsNullOrEmpty(role))
                                        {
                                            if (!string.IsNullOrEmpty(pd.color))
                                            {
                                                pd.color += " - ";
                                            }
                                            pd.color += role;
                                        }
                                    }
                                    // A TurnOrder of 1 or less keeps "start player" when
                                    // StartPlayer is set, and leaves no position at all when it is
                                    // not.
                                    if (s.StartPlayer)
                                    {
                                        pd.position = "start player";
                                    }
                                    // A turn order above 1 replaces the "start player" marker. A
                                    // player with StartPlayer set and TurnOrder 3 is sent as "3".
                                    if (s.TurnOrder > 1)
                                    {
                                        pd.position = s.TurnOrder.ToString();
                                    }
                                    players.Add(pd);
                                }
                            }
                        }
                        // minutes and length both carry whole minutes, truncated: a duration of 1
                        // h 30 min 45 s sends 90. playdate is the play's local date, and date is
                        // the current UTC time in ISO form with a Z suffix.
                        var gd = new PlayData
                        {
                            players = players.ToArray(),
                            objectid = play.Game.BGGID,
                            playdate = play.DateTime.ToString("yyyy-MM-dd"),
                            date = DateTime.UtcNow.ToString("s") + "Z",
                            location = play.Location != null ? play.Location.Name : "",
                            minutes = (int)play.DurationTimeSpan.TotalMinutes,
                            length = (int)play.DurationTimeSpan.TotalMinutes,
                        };
                        // Without a score sheet, nowinstats keeps whatever default PlayData has.
                        if (play.ScoreSheet != null)
                        {
                            gd.nowinstats = play.ScoreSheet.WinConditionEnum == ScoreSheet.enWinCondition.NoWinner;
                        }
                        // IgnoreWinStats is sent as the incomplete field, which ImportBGGPage
                        // reads back into IgnoreWinStats.
                        if (play.IgnoreWinStats)
                        {
                            gd.incomplete = 1;
                        }
                        gd.playid = play.BGGID > 0 ? play.BGGID : 0;
                        // A null comment with tags gives " [a,b]", because string concatenation
                        // treats null as empty.
                        gd.comments = play.Comments;
                        // Tags are added to the end of the comments as "[a,b]".
                        // GetTagsFromComments splits this same form back out when the play is
                        // imported.
                        if (Preferences.Get("TagComments", true) && !play.Tags.IsNullOrEmpty())
                        {
                            gd.comments += " [";
                            var tagComment = "";
                            foreach (Tag t in play.Tags)
                            {
                                if (!string.IsNullOrEmpty(tagComment))
                                {
                                    tagComment += ",";
                                }
                                tagComment += t.Name;
                            }
                            gd.comments += tagComment + "]";
                        }

                        var postparams = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(gd), Encoding.UTF8, "application/json");

                        // A network failure here jumps to the catches below with logFail set;
                        // nothing after the post runs.
                        var pResponse = await HttpClient.PostAsync(url, postparams);
                        if (pResponse.IsSuccessStatusCode)
                        {
                            // A new remote play's id is not in the reply, so it is found by
                            // reading the remote log for that date and game.
                            if (play.BGGID == 0)
                            {
                                // If the lookup finds nothing, BGGID stays 0 while IsBGGSynced is
                                // still set next, so the next LogPlay repeats the lookup before
                                // posting.
                                play.BGGID = await GetPlayBGGID(play.BGGID, play, play.Game);
                            }
                            play.IsBGGSynced = true;
                            // The expansion plays are sent only when this save happens, so a base
                            // play with no unsaved changes never resends its expansions.
                            if (play.IsDirty)
                            {
                                App.Database.SaveItem(play);
                                play.IsDirty = false;

                                // ExpansionLog counts as on when the preference was never set.
                                if (!play.ExpansionPlays.IsNullOrEmpty() && Preferences.Get("ExpansionLog", true))
                                {
                                    foreach (ExpansionPlay expPlay in play.ExpansionPlays)
                                    {
                                        // Expansions without a remote id are skipped.
                                        if (expPlay.Game != null && expPlay.Game.BGGID != 0)
                                        {
                                            if (expPlay.BGGID > 0 || (expPlay.IsBGGSynced && expPlay.BGGID == 0))
                                            {
                                                expPlay.BGGID = await GetPlayBGGID(expPlay.BGGID, play, expPlay.Game);
                                                if (expPlay.IsDirty)
                                                {
                                                    App.Database.SaveItem(expPlay);
                                                    expPlay.IsDirty = false;
                                                }
                                            }

                                            // gd is reused, so the players, date, location,
                                            // duration and comments of the base play go out again
                                            // with each expansion.
                                            gd.objectid = expPlay.Game.BGGID;
                                            // Each expansion reuses the base payload with a
                                            // different object id and quantity 0.
                                            gd.quantity = 0;
                                            gd.playid = expPlay.BGGID > 0 ? expPlay.BGGID : 0;
                                            postparams = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(gd), Encoding.UTF8, "application/json");

                                            // A failed expansion post is not reported; only a
                                            // failure of the base play shows an alert.
                                            pResponse = await HttpClient.PostAsync(url, postparams);
                                            if (pResponse.IsSuccessStatusCode)
                                            {
                                                if (expPlay.BGGID == 0)
                                                {
                                                    // The lookup uses the base play's date with the
                                                    // expansion's game, matching the object id the
                                                    // expansion was posted under.
                                                    expPlay.BGGID = await GetPlayBGGID(expPlay.BGGID, play, expPlay.Game);
                                                }
                                                expPlay.IsBGGSynced = true;
                                                if (expPlay.IsDirty)
                                                {
                                                    App.Database.SaveItem(expPlay);
                                                    expPlay.IsDirty = false;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Only a non-success reply reaches this alert; exceptions are handled
                            // below instead.
                            await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Cannot Log Play", "Connection error trying to log play to BGG. Response: " + pResponse.ReasonPhrase, "OK");
                        }
                    }
                }
                catch (HttpRequestException)
                {
                    logFail = 1;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    logFail = 2;
                }
                catch (TaskCanceledException)
                {
                    logFail = 3;
                }
                catch (Exception ex)
                {
                    // Other exceptions are logged without an alert, and logFail stays 0.
                    Log.WriteError(ex, true);
                }
                // A connection failure sets only a code inside the try, and the alert is shown
                // here afterwards.
                switch (logFail)
                {
                    // All three codes show the same message; the separate cases only record which
                    // exception occurred.
                    case 1:
                        await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Cannot Log Play", "Connection error trying to log play to BGG.", "OK");
                        break;
                    case 2:
                        await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Cannot Log Play", "Connection error trying to log play to BGG.", "OK");
                        break;
                    case 3:
                        await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Cannot Log Play", "Connection error trying to log play to BGG.", "OK");
                        break;
                }
            }
            finally
            {
                // The syncing flag is always cleared and the sync image refreshed, even after an
                // error or an early return inside the try.
                play.IsSyncing = false;
                // Raising the change for SyncImage lets bound views redraw the icon now that
                // IsSyncing is false.
                play.OnPropertyChanged("SyncImage");
            }
        }

        /// <summary>
        /// Finds the remote play id for a play by reading the user's plays for that game and that
        /// date. With a known id, it confirms that the id is listed. Without one, it takes the
        /// first listed play whose id is not yet stored as a local play or expansion play. Returns
        /// 0 when nothing matches.
        /// </summary>
        static async Task<int> GetPlayBGGID(int BGGID, Play play, Game game)
        {
            // The search reads BGGLogin.Name, so it covers the logged-in account's plays only.
            var page = 1;
            var morePages = true;
            while (morePages)
            {
                // Min and max date are both the play's date, so only that day's plays of that game
                // are listed. GetPlayList rethrows after three network failures, and that
                // exception passes straight through here.
                var doc = await GetPlayList(BGGLogin.Name, page, game.BGGID, play.DateTime, play.DateTime);
                var count = 0;
                if (doc != null)
                {
                    foreach (XElement xPlay in doc.Descendants("play"))
                    {
                        count++;
                        int newBGGID = int.Parse(xPlay.Attribute("id").Value);
                        // With a known id the database check below is skipped, so a listed id is
                        // returned even though it is already stored.
                        if (BGGID > 0)
                        {
                            if (newBGGID != BGGID)
                            {
                                continue;
                            }
                            return newBGGID;
                        }
                        // Without a known id, the first listed play not stored as a local play or
                        // expansion play wins; with two remote plays of the same game that day,
                        // the one listed first is claimed first.
                        if (DatabaseBase.Database.ExecuteScalar<int>("Select Count(BGGID) From Play Where BGGID == ?", newBGGID) <= 0 && DatabaseBase.Database.ExecuteScalar<int>("Select Count(BGGID) From ExpansionPlay Where BGGID == ?", newBGGID) <= 0)
                        {
                            return newBGGID;
                        }
                    }
                }
                // A full page of 100 is taken to mean there may be more, so the next page is read;
                // a shorter page ends the search.
                if (count == 100)
                {
                    page++;
                }
                else
                {
                    morePages = false;
                }
            }
            // 0 is what callers store when nothing matches; LogPlay then posts the play as new.
            return 0;
        }

        /// <summary>
        /// Gets one page of the user's plays, optionally limited to one game and a date range. A
        /// non-success status is retried three times, 1 s apart, and then returns null. A network
        /// exception rethrows on the third failure.
        /// </summary>
        static public async Task<XDocument> GetPlayList(string bggUserName, int page = 1, int gameID = 0, DateTime? minDate = null, DateTime? maxDate = null)
        {
            // The user name goes into the query as it is, and page numbers start at 1.
            string URL = string.Format(Site("https://www.boardgamegeek.com/xmlapi2/plays?username={0}&page={1}"), bggUserName, page);
            // A gameID of 0 or less lists plays of every game.
            if (gameID > 0)
            {
                URL += string.Format("&id={0}", gameID);
            }
            if (minDate.HasValue)
            {
                // Only the day part is sent, in yyyy-MM-dd form, so the time of day plays no part
                // in the filter.
                URL += "&mindate=" + minDate.Value.ToString("yyyy-MM-dd");
            }
            if (maxDate.HasValue)
            {
                URL += "&maxdate=" + maxDate.Value.ToString("yyyy-MM-dd");
            }

            // Three tries with a 1 s wait, shorter than the 1.5 s used by the other methods.
            var retryCount = 0;
            var maxRetry = 3;
            while (retryCount < maxRetry)
            {
                try
                {
                    HttpResponseMessage hrm = await HttpClient.GetAsync(new Uri(URL));

                    // Check that response was successful or throw exception
                    if (hrm.IsSuccessStatusCode)
                    {
                        byte[] ms = await hrm.Content.ReadAsByteArrayAsync();
                        // The whole reply is parsed and returned; callers read the play elements
                        // and decide on paging themselves.
                        return XDocument.Parse(Encoding.UTF8.GetString(ms));
                    }
                    // After the third non-success reply the loop ends and null is returned;
                    // GetPlayBGGID treats null as an empty page.
                    await Task.Delay(1000);
                    retryCount++;
                }
                catch (HttpRequestException ex)
                {
                    retryCount++;
                    if (retryCount == maxRetry)
                    {
                        throw ex;
                    }
                    await Task.Delay(1000);
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    retryCount++;
                    if (retryCount == maxRetry)
                    {
                        throw ex;
                    }
                    await Task.Delay(1000);
                }
                catch (TaskCanceledException ex)
                {
                    retryCount++;
                    if (retryCount == maxRetry)
                    {
                        throw ex;
                    }
                    await Task.Delay(1000);
                }
            }
            return null;
        }

        /// <summary>
        /// Imports the remote play history into the database. It fills the static working lists
        /// from the database, walks every page, builds any missing games from the collection, saves
        /// everything, and then attaches plays that have quantity 0 to matching base plays as
        /// expansion plays. Returns a summary text.
        /// </summary>
        public static async Task<string> ImportBegin(string bggUserName, IProgress<string> progress, CancellationToken ct, XDocument doc, int totalPlayCount)
        {
            // Each import reloads the six working lists from the database, replacing whatever a
            // previous import or BGStatsImport left in them.
            currentPlaysList = App.Database.GetPlays(false);
            // Dirty flags are cleared so that only items the import changes are saved afterwards.
            currentPlaysList.ForEach(i => i.IsDirty = false);
            currentGamesList = App.Database.GetGames();
            currentGamesList.ForEach(i => i.IsDirty = false);
            currentPlayersList = App.Database.GetAllPlayers();
            currentPlayersList.ForEach(i => i.IsDirty = false);
            currentLocationsList = App.Database.GetLocations();
            currentLocationsList.ForEach(i => i.IsDirty = false);
            currentExpansionPlayList = App.Database.GetExpansionPlays();
            currentExpansionPlayList.ForEach(i => i.IsDirty = false);
            currentTagsList = App.Database.GetTags(Tag.enTagType.Game);
            currentTagsList.ForEach(i => i.IsDirty = false);
            
            // Fresh lists for this run; ImportBGGPage appends to them and the code below saves
            // them.
            newPlayList = new List<Play>();
            newGameList = new List<Game>();
            newPlayerList = new List<Player>();
            newLocationList = new List<Location>();

            // Summary counters: imported means attached to a base play, ignored means already
            // linked, and not matched means no candidate base play passed the checks.
            int expansionImported = 0;
            int expansionIgnored = 0;
            int expansionNotMatched = 0;

            // The range is the caller's totalPlayCount, and ImportBGGPage advances it once per
            // play element.
            Progress.StartProgress(progress, "Retrieving BGG Data:", totalPlayCount);

            // This holds the IDs of games whose details were already loaded during this import, so
            // each game is loaded only once.
            LoadedGames = new HashSet<int>();

            // doc is the first page, fetched by the caller; ImportBGGPage fetches the rest. A
            // false result, from cancellation on the first page, skips every save, so nothing read
            // is stored.
            bool updated = await ImportBGGPage(bggUserName, progress, ct, doc, 1, 0, totalPlayCount);
            if (updated)
            {
                //collection updates create games (if unable to find game in plays) and must be processed before saving
                var collectionGames = await UpdateCollection(bggUserName, progress, newGameList, false, true);
                if (collectionGames != null)
                {
                    // The games the collection adds are saved with the other games below.
                    currentGamesList.AddRange(collectionGames);
                }

                //Update game expansions in-memory
                foreach (Game bggGame in newGameList)
                {
                    // ExpansionIDs comes from UpdateGameData, which the UpdateCollection call
                    // above runs at its end; a game without any is skipped.
                    if (!bggGame.ExpansionIDs.IsNullOrEmpty())
                    {
                        foreach (int expID in bggGame.ExpansionIDs)
                        {
                            // Only expansions already present in currentGamesList are linked;
                            // other expansion ids are ignored.
                            var expansion = currentGamesList.FirstOrDefault(q => q.BGGID == expID);
                            if (expansion != null)
                            {
                                if (bggGame.Expansions.IsNullOrEmpty())
                                {
                                    // Expansions are read from the database only once, while the
                                    // in-memory list is still empty.
                                    bggGame.Expansions = App.Database.GetExpansions(bggGame.ID);
                                }
                                // Matching by BGGID stops the same expansion being added twice.
                                if (!bggGame.Expansions.Any(e => e.BGGID == expansion.BGGID))
                                {
                                    bggGame.Expansions.Add(expansion);
                                    bggGame.IsDirty = true;
                                }
                            }
                        }
                    }
                }

                // Each dirty game and each new play, quantity-0 rows included, advances the bar
                // one step, so it ends exactly at this total.
                Progress.StartProgress(progress, "Saving Data:", newPlayList.Count + currentGamesList.Count(g => g.IsDirty));

                // Players and locations are saved first, inside one transaction, so plays saved
                // later can refer to their IDs.
                DatabaseBase.Database.BeginTransaction();
                // These saves run inside the transaction begun above, which is committed only
                // after the games, plays and score sheets.
                App.Database.SaveItems(newPlayerList, false);
                App.Database.SaveItems(newLocationList, false);

                var count = 0;
                //Update Game Expansions
                foreach (Game g in currentGamesList)
                {
                    if (g.IsDirty)
                    {
                        // Includes games created by UpdateCollection and games whose expansions or
                        // roles changed during the import.
                        g.Save(null, false);

                        count++;
                        await Progress.UpdateProgress(progress, count);
                    }
                }

                //save and order plays
                foreach (Play r in newPlayList.OrderBy(p => p.DateTime).ThenBy(p => p.BGGID))
                {
                    // A play of a game that was new when the play was read gets its GameID only
                    // now, after the game save above has given the game an ID.
                    if (r.GameID == 0 && r.Game != null)
                    {
                        r.GameID = r.Game.ID;
                    }
                    // A quantity of 0 marks a remote expansion play. It is not saved as a play but
                    // is matched to a base play further down.
                    if (r.Quantity == 0)
                    {
                        count++;
                        continue;
                    }
                    r.IsBGGSynced = true;
                    GetTagsFromComments(r);
                    r.Save(true, false);
                    if (r.Quantity > 1)
                    {
                        // Quantity N is stored as one synced play plus N-1 local copies: ID and
                        // BGGID are reset and IsBGGExtra is set, so LogPlay never sends them.
                        // Quantity 3 gives 1 synced play and 2 extras.
                        for (int i = 1; i < r.Quantity; i++)
                        {
                            r.ID = 0;
                            r.BGGID = 0;
                            r.IsBGGExtra = true;
                            r.Save(true, false);
                        }
                    }
                    count++;
                    await Progress.UpdateProgress(progress, count);
                }

                // Perform scoresheet "Smart" import
                foreach (Game g in newGameList)
                {
                    // Indexing [0] assumes each new game has at least one score sheet; an empty
                    // list would throw here.
                    if (g.ScoreSheets[0] != null)
                    {
                        // SmartImport reads every new play of this game, including quantity-0
                        // rows, whose GameID was also filled in above.
                        SmartImport(g, newPlayList);
                        if (g.ScoreSheets[0].IsDirty)
                        {
                            // Written only when flagged dirty.
                            g.ScoreSheets[0].Save(g.ID);
                        }
                    }
                }

                DatabaseBase.Database.Commit();

                // Quantity-0 rows are left out because they were never saved as plays.
                Play.CreateDetailedPlayerStrings(newPlayList.Where(p => p.Quantity > 0).ToList(), true);

                // Clearing the flags means the matching below marks only the base plays it
                // changes, and only those are saved afterwards.
                currentPlaysList.ForEach(p => p.IsDirty = false);

                // With ExpansionImport off, quantity-0 rows are never attached and the expansion
                // counts in the summary stay 0.
                if (Preferences.Get("ExpansionImport", true))
                {
                    foreach (Play expPlay in newPlayList)
                    {
                        if (expPlay.Quantity == 0)
                        {
                            // A base play must share date and duration, have quantity above 0, and
                            // have a different remote id.
                            List<Play> matchedList = currentPlaysList.Where(p => p.BGGID != expPlay.BGGID && string.Equals(p.Date, expPlay.Date) && p.Duration == expPlay.Duration && p.Quantity > 0).ToList();
                            // Candidates need the same Date text, exactly the same Duration and a
                            // quantity above 0; for example, a 45-minute expansion row matches
                            // only 45-minute base plays on that date.
                            if (matchedList.Count > 0)
                            {
                                List<Play> matchedListReduced;
                                // With several candidates, those whose game lists this expansion
                                // come first and the rest follow, so the most likely base play is
                                // tried first.
                                if (matchedList.Count > 1)
                                {
                                    // Example: candidates B then A, where only A's game lists the
                                    // expansion, are tried as A then B.
                                    matchedListReduced = new List<Play>();
                                    foreach (Play p in matchedList)
                                    {
                                        // One database read per candidate play.
                                        var expansions = App.Database.GetExpansions(p.GameID);
                                        if (!expansions.IsNullOrEmpty())
                                        {
                                            if (expansions.Any(g => g.ID == expPlay.GameID))
                                            {
                                                matchedListReduced.Add(p);
                                            }
                                        }
                                    }
                                    foreach (Play p in matchedList)
                                    {
                                        if (!matchedListReduced.Contains(p))
                                        {
                                            matchedListReduced.Add(p);
                                        }
                                    }
                                }
                                else
                                {
                                    matchedListReduced = matchedList;
                                }

                                var matched = false;
                                // This expansion play is already attached to one of the
                                // candidates, so it is counted as ignored and not added again.
                                if (matchedListReduced.Any(sp => sp.ExpansionPlays.Any(e => e.BGGID == expPlay.BGGID)))
                                {
                                    expansionIgnored++;
                                    matched = true;
                                }
                                else
                                {
                                    foreach (Play basePlay in matchedListReduced)
                                    {
                                        // A non-empty player string or location on the expansion
                                        // play has to equal the base play's, or the candidate is
                                        // skipped.
                                        if (!string.IsNullOrEmpty(expPlay.PlayerString) && !string.Equals(basePlay.PlayerString, expPlay.PlayerString))
                                        {
                                            continue;
                                        }
                                        if (!string.IsNullOrEmpty(expPlay.LocationName))
                                        {
                                            // The location is looked up in the working list when
                                            // only its ID is set.
                                            if (basePlay.Location == null && basePlay.LocationID > 0)
                                            {
                                                basePlay.Location = currentLocationsList.FirstOrDefault(l => l.ID == basePlay.LocationID);
                                            }
                                            // A base play with no location at all is not ruled out
                                            // by this check.
                                            if (basePlay.Location != null && !string.Equals(basePlay.Location.Name, expPlay.LocationName))
                                            {
                                                continue;
                                            }
                                        }
                                        // An expansion play already present locally only takes on
                                        // the remote id; a new one is attached and counted as
                                        // imported.
                                        if (basePlay.ExpansionPlays.Any(e => e.GameID == expPlay.Game.ID))
                                        {
                                            var existingExpansionPlay = basePlay.ExpansionPlays.First(e => e.GameID == expPlay.Game.ID);
                                            existingExpansionPlay.BGGID = expPlay.BGGID;
                                            existingExpansionPlay.IsDirty = true;
                                            basePlay.IsDirty = true;
                                            expansionIgnored++;
                                            matched = true;
                                            break;
                                        }
                                        else
                                        {
                                            if (basePlay.ExpansionPlays == null)
                                            {
                                                basePlay.ExpansionPlays = new List<ExpansionPlay>();
                                            }
                                            // The link carries the remote id of the expansion row,
                                            // so a later import finds it among the stored
                                            // expansion plays and skips the row.
                                            basePlay.ExpansionPlays.Add(new ExpansionPlay(expPlay.Game, expPlay.ID) { BGGID = expPlay.BGGID });
                                            basePlay.IsBGGSynced = true;
                                            basePlay.IsDirty = true;

                                            expansionImported++;
                                            matched = true;
                                            break;
                                        }
                                    }
                                }
                                if (!matched)
                                {
                                    expansionNotMatched++;
                                }
                            }
                        }
                    }

                    // Only base plays changed by the matching above have their expansion plays
                    // saved, oldest first.
                    DatabaseBase.Database.RunInTransaction(() =>
                    {
                        // Each changed base play has only SaveExpansionPlays called on it here.
                        foreach (Play p in currentPlaysList.Where(p => p.Quantity > 0 && p.IsDirty).OrderBy(p => p.DateTime).ThenBy(p => p.BGGID).ToList())
                        {
                            p.SaveExpansionPlays();
                        }
                    });
                }
            }
            
            // Quantity-0 rows are not counted as plays, so totals are taken over the remaining
            // rows. Out of 100 rows with 10 expansion rows and 30 new plays, the summary reads "30
            // new, 60 existing".
            var totalImportCount = totalPlayCount - newPlayList.Count(c => c.Quantity == 0);
            var newImportCount = newPlayList.Count(c => c.Quantity > 0);
            var results = string.Format("{0} new play(s) imported. {1} existing play(s) ignored.\n\n{2} new expansion play(s) imported and assigned. {3} existing expansion play(s) ignored. ", newImportCount, totalImportCount - newImportCount, expansionImported, expansionIgnored);
            if (expansionNotMatched > 0)
            {
                results += string.Format("{0} new expansion play(s) unable to be assigned to a play and ignored.", expansionNotMatched);
            }
            // The summary is built even after cancellation; its counts then come from the plays
            // read before it stopped.
            return results;
        }

        /// <summary>
        /// Moves a trailing "[a,b]" tag list out of the comments and into the play's tags, creating
        /// unknown tags on its game. The comments are kept with the bracket removed and spaces
        /// joined: "fun [x] ok" becomes "fun ok".
        /// </summary>
        public static void GetTagsFromComments(Play play)
        {
            // A null or empty comment, or one without both brackets, is left untouched.
            if (!string.IsNullOrEmpty(play.Comments) && play.Comments.Contains('[') && play.Comments.Contains(']'))
            {
                // The last bracket pair is used, so earlier brackets in the text stay in the
                // comments.
                var index1 = play.Comments.LastIndexOf('[');
                var index2 = play.Comments.LastIndexOf(']');
                // A ']' before the last '[' leaves the comments unchanged: "a] b [c" is kept as it
                // is.
                if (index2 > index1)
                {
                    var comments1 = play.Comments.Substring(0, index1);
                    // The text between the brackets: for "fun [x,y] ok" that is "x,y".
                    var tagString = play.Comments.Substring(index1 + 1, index2 - index1 - 1);
                    var comments2 = play.Comments.Substring(index2 + 1);

                    // An empty pair "[]" adds no tags but is still removed from the comments
                    // below.
                    if (!string.IsNullOrEmpty(tagString))
                    {
                        var tags = tagString.Split(',');
                        if (tags.Length > 0)
                        {
                            // Tags are looked up by play.GameID, so this must run after the play
                            // has its game ID.
                            var currentTags = App.Database.GetTags(play.GameID);
                            if (play.Tags == null)
                            {
                                play.Tags = new List<Tag>();
                            }
                            foreach (string t in tags)
                            {
                                // Tag names are trimmed and matched ignoring case, and tags
                                // already on the play are not added again.
                                if (!play.Tags.Any(ta => ta.Name.Equals(t.Trim(), StringComparison.OrdinalIgnoreCase)))
                                {
                                    var tag = currentTags.FirstOrDefault(ta => ta.Name.Equals(t.Trim(), StringComparison.OrdinalIgnoreCase));
                                    if (tag == null)
                                    {
                                        tag = new Tag(play.GameID, t.Trim());
                                        // A new tag is saved right away so it has an ID before the
                                        // play is linked to it.
                                        App.Database.SaveItem(tag);
                                    }
                                    play.Tags.Add(tag);
                                }
                            }
                        }
                    }

                    play.Comments = (comments1.Trim() + " " + comments2.Trim()).Trim();
                }
            }
        }

        /// <summary>
        /// Guesses the first score sheet's rules from the imported plays of this game. Any play
        /// where only some players won makes the game competitive. Winners who always had the top
        /// or bottom score decide highest or lowest wins. Points that are all zero or null mean the
        /// game has no points.
        /// </summary>
        static void SmartImport(Game game, List<Play> playList)
        {
            // Each flag starts where one contradicting play can overturn it: coop and both winner
            // flags start true, points and winners start false.
            var isMaxWinner = true;
            var isMinWinner = true;
            var hasPoints = false;
            var isCoop = true;
            var hasWinners = false;
            var includesScores = false;

            // Only plays of this game count; with none, or none with scores, includesScores stays
            // false and the sheet is left alone.
            foreach (Play r in playList.Where(p => p.GameID == game.ID))
            {
                if (!r.PlayerScores.IsNullOrEmpty())
                {
                    includesScores = true;
                    // TotalScore is nullable; Max and Min skip nulls and return null when every
                    // score is null, and a winner with a null score then equals both.
                    var max = r.PlayerScores.Max(ps => ps.TotalScore);
                    var min = r.PlayerScores.Min(ps => ps.TotalScore);

                    var winners = r.PlayerScores.Where(ps => ps.Victory);
                    // A play where every player won, or nobody did, keeps the game marked
                    // cooperative.
                    if (winners.Count() > 0 && winners.Count() < r.PlayerCount)
                    {
                        isCoop = false;
                    }
                    if (winners.Count() > 0)
                    {
                        hasWinners = true;
                    }

                    foreach (PlayerScore s in r.PlayerScores)
                    {
                        // A single winner who was below the maximum score rules out
                        // highest-score-wins for the whole game.
                        if (s.Victory && s.TotalScore != max)
                        {
                            // Example: scores 10, 8 and 5 with the 8 winning clear both winner
                            // flags, so the win condition below is left as it was.
                            isMaxWinner = false;
                        }
                        if (s.Victory && s.TotalScore != min)
                        {
                            isMinWinner = false;
                        }
                        if (s.TotalScore != null && s.TotalScore != 0)
                        {
                            hasPoints = true;
                        }
                    }
                }
            }

            if (includesScores)
            {
                // These two are overwritten whenever any play had scores, even when the sheet was
                // set by hand before.
                game.ScoreSheets[0].HasPoints = hasPoints;
                game.ScoreSheets[0].IsCoop = isCoop;

                // The win condition is set only when points exist. With neither highest nor lowest
                // proven, the current condition is left alone.
                if (hasPoints)
                {
                    if (!hasWinners)
                    {
                        // Points but no winner in any play give NoWinner.
                        game.ScoreSheets[0].WinConditionEnum = ScoreSheet.enWinCondition.NoWinner;
                    }
                    else if (isMaxWinner)
                    {
                        game.ScoreSheets[0].WinConditionEnum = ScoreSheet.enWinCondition.HighestScore;
                    }
                    else if (isMinWinner)
                    {
                        game.ScoreSheets[0].WinConditionEnum = ScoreSheet.enWinCondition.LowestScore;
                    }
                }
            }
        }

        /// <summary>
        /// Imports one page of remote plays into the working lists, then calls itself for the next
        /// page until count reaches totalPlayCount. Returns false as soon as cancellation is
        /// requested; that result is not passed up from the pages after the first.
        /// </summary>
        static public async Task<bool> ImportBGGPage(string bggUserName, IProgress<string> progress, CancellationToken ct, XDocument doc, int page, int count, int totalPlayCount)
        {
            // Any exception ends the page and, through the catch below, reaches the caller of
            // ImportBegin, which has no catch of its own.
            try
            {
                foreach (XElement xPlay in doc.Descendants("play"))
                {
                    // Checked once per play element; items read before cancellation stay in the
                    // working lists but are not saved.
                    if (ct.IsCancellationRequested)
                    {
                        return false;
                    }

                    // quantity, id, length, location, nowinstats and incomplete must all be
                    // present; a missing one throws and ends the import.
                    int quantity = int.Parse(xPlay.Attribute("quantity").Value);
                    int playId = int.Parse(xPlay.Attribute("id").Value);

                    DateTime thisDate;
                    // A date that does not parse leaves the one before it in place, so such a play
                    // takes the previous play's date.
                    if (DateTime.TryParse(xPlay.Attribute("date").Value, out thisDate))
                    {
                        playDate = thisDate;
                    }

                    // length is whole minutes; 0 gives a zero duration.
                    int length = int.Parse(xPlay.Attribute("length").Value);
                    string loc = xPlay.Attribute("location").Value;

                    var nowinstats = int.Parse(xPlay.Attribute("nowinstats").Value.ToString());
                    var incomplete = int.Parse(xPlay.Attribute("incomplete").Value.ToString()) > 0;

                    // A play with no item element is only counted; no play is made for it.
                    if (xPlay.Element("item") != null)
                    {
                        Game g = null;

                        var title = xPlay.Element("item").Attribute("name").Value;
                        var id = int.Parse(xPlay.Element("item").Attribute("objectid").Value);

                        // A game is matched by remote id first, then by title ignoring case. Only
                        // games that are new or changed go into newGameList.
                        g = currentGamesList.FirstOrDefault(g => g.BGGID == id);
                        if (g == null)
                        {
                            // A title match links a stored game to this remote id; it joins
                            // newGameList only if it is flagged dirty by then.
                            g = currentGamesList.FirstOrDefault(g => g.Title.Equals(title, StringComparison.OrdinalIgnoreCase));
                            if (g == null)
                            {
                                g = new Game(title);
                                g.IsDirty = true;
                            }
                            g.BGGID = id;
                            if (g.IsDirty)
                            {
                                newGameList.Add(g);
                                currentGamesList.Add(g);
                            }
                        }
                        // New games, which have no positive ID yet, skip LoadData.
                        if (g.ID > 0 && !LoadedGames.Contains(g.ID))
                        {
                            g.LoadData();
                            LoadedGames.Add(g.ID);
                        }

                        // A play already stored with this remote id is skipped outright, so a
                        // re-import never updates existing plays.
                        Play p = currentPlaysList.FirstOrDefault(p => p.BGGID == playId);
                        if (p == null)
                        {
                            // This id is already stored locally as an expansion play, so the
                            // remote play is skipped.
                            if (currentExpansionPlayList.FirstOrDefault(p => p.BGGID == playId) != null)
                            {
                                count++;
                                await Progress.UpdateProgress(progress, count);
                                continue;
                            }
                            p = new Play(g);
                            p.IsDirty = true;
                        }
                        else
                        {
                            count++;
                            await Progress.UpdateProgress(progress, count);
                            continue;
                        }

                        // These fields are set only on new plays, since stored ones were skipped
                        // above.
                        p.Quantity = quantity;
                        p.BGGID = playId;
                        p.DateTime = playDate;
                        // Length is in minutes, so 45 becomes a TimeSpan of 45 minutes.
                        p.DurationTimeSpan = new TimeSpan(0, length, 0);
                        p.GameTitle = g.Title;
                        if (incomplete)
                        {
                            p.IgnoreWinStats = true;
                        }

                        if (!string.IsNullOrEmpty(loc))
                        {
                            // Locations match by name ignoring case, so "Home" and "home" share
                            // one location.
                            Location l = currentLocationsList.FirstOrDefault(l => l.Name.Equals(loc, StringComparison.OrdinalIgnoreCase));
                            if (l == null)
                            {
                                l = new Location { Name = loc };
                                l.IsDirty = true;
                                currentLocationsList.Add(l);
                                // Always true for a location just created, so every new location
                                // is saved.
                                if (l.IsDirty)
                                {
                                    newLocationList.Add(l);
                                }
                            }
                            p.Location = l;
                        }
                        
                        int anonCount = 0;
                        foreach (XElement xPl in xPlay.Descendants("player"))
                        {
                            // This reuses the game-id variable for the player's user id; the game
                            // object g has already been resolved.
                            id = int.Parse(xPl.Attribute("userid").Value);

                            // userid, name and username must all be present; a missing one throws
                            // before the inner try and ends the import.
                            var name = xPl.Attribute("name").Value;
                            var userName = xPl.Attribute("username").Value;

                            Player pl = null;
                            if (id > 0)
                            {
                                // Players are matched by user id first, then by name ignoring
                                // case. A player found by name takes on the remote id and user
                                // name.
                                pl = currentPlayersList.FirstOrDefault(pl => pl.BGGID == id);
                            }
                            if (pl == null)
                            {
                                // A remote name that differs only in case reuses the stored
                                // player.
                                pl = currentPlayersList.FirstOrDefault(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                                if (pl == null)
                                {
                                    // BGGID takes the remote user id, which may be 0 for a player
                                    // without an account.
                                    pl = new Player { Name = name, BGGID = id, BGGUsername = userName };
                                    // Each anonymous player in a play becomes "Anon 1", "Anon 2",
                                    // and so on, counted within that play.
                                    if (name.Equals("Anonymous player", StringComparison.OrdinalIgnoreCase))
                                    {
                                        anonCount++;
                                        pl.Name = string.Format("Anon {0}", anonCount);
                                        pl.IsAnon = true;
                                    }
                                    currentPlayersList.Add(pl);
                                }
                                else
                                {
                                    // IsDirty is cleared before the id and user name are set, so
                                    // the player joins newPlayerList only if those setters mark it
                                    // dirty again.
                                    pl.IsDirty = false;
                                    pl.BGGID = id;
                                    pl.BGGUsername = userName;
                                }
                                // A player found by user id skips this block, so its name and user
                                // name are not refreshed and it is not added to newPlayerList.
                                if (pl.IsDirty)
                                {
                                    newPlayerList.Add(pl);
                                }
                            }
                            if (p.PlayerScores == null)
                            {
                                p.PlayerScores = new List<PlayerScore>();
                                p.IsDirty = true;
                            }
                            try
                            {
                                // Scores match players by name ignoring case; a new play starts
                                // with an empty list, so each listed player gets a fresh score on
                                // the game's first score sheet.
                                PlayerScore s = p.PlayerScores.FirstOrDefault(ps => ps.Player.Name.Equals(pl.Name, StringComparison.OrdinalIgnoreCase));
                                if (s == null)
                                {
                                    s = new PlayerScore(p, pl, g.ScoreSheets[0]);
                                    p.PlayerScores.Add(s);
                                    p.IsDirty = true;
                                }
                                else
                                {
                                    s.IsDirty = false;
                                }

                                var color = xPl.Attribute("color").Value;
                                var team = "";
                                var roleString = "";
                                // The colour field holds "team - role", a bare team containing
                                // "Team", or only roles. This is the reverse of the form LogPlay
                                // writes. Only the first two parts of a split on '-' are kept.
                                if (color.Contains('-'))
                                {
                                    // Example: "Red - Spy／Guard" gives team "Red" and role text
                                    // "Spy／Guard", which is split into two roles below.
                                    string[] roleStrings = color.Split('-');
                                    team = roleStrings[0].Trim();
                                    roleString = roleStrings[1].Trim();
                                }
                                else if (color.Contains("Team"))
                                {
                                    // The test is case-sensitive: "Team 2" is a team, while a bare
                                    // value such as "Spy" is taken as roles.
                                    team = color.Trim();
                                }
                                else
                                {
                                    roleString = color.Trim();
                                }

                                if (!string.IsNullOrEmpty(roleString))
                                {
                                    // Roles are split on the full-width slash. Unknown ones are
                                    // added to the game and mark it dirty so they are saved with
                                    // it.
                                    var roles = roleString.Split('／');
                                    foreach (string rstring in roles)
                                    {
                                        Role role = null;
                                        if (!g.Roles.Any(r => r.Name.Equals(rstring, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            role = new Role(rstring);
                                            g.Roles.Add(role);
                                            g.IsDirty = true;
                                        }
                                        else
                                        {
                                            role = g.Roles.FirstOrDefault(r => r.Name.Equals(rstring, StringComparison.OrdinalIgnoreCase));
                                        }

                                        if (role != null)
                                        {
                                            if (s.Roles == null)
                                            {
                                                s.Roles = new List<Role>();
                                            }
                                            if (!s.Roles.Any(r => r.Name.Equals(role.Name, StringComparison.OrdinalIgnoreCase)))
                                            {
                                                s.Roles.Add(role);
                                                s.IsDirty = true;
                                            }
                                        }
                                    }
                                }

                                // A blank or non-numeric score leaves the total unset instead of
                                // 0.
                                decimal? score = null;
                                if (!string.IsNullOrEmpty(xPl.Attribute("score").Value))
                                {
                                    if (decimal.TryParse(xPl.Attribute("score").Value, out decimal sc))
                                    {
                                        score = sc;
                                    }
                                }
                                // new and win arrive as "0" or "1"; anything else that is not an
                                // integer throws a FormatException, which is caught below.
                                var firstPlay = Convert.ToBoolean(int.Parse(xPl.Attribute("new").Value));
                                var victory = Convert.ToBoolean(int.Parse(xPl.Attribute("win").Value));
                                var startPosition = xPl.Attribute("startposition").Value;

                                if (score.HasValue)
                                {
                                    s.SetTotalScore(score.Value);
                                }
                                s.FirstPlay = firstPlay;
                                s.SetVictory(victory);
                                s.Team = team;
                                if (!string.IsNullOrEmpty(startPosition))
                                {
                                    // The exact text "start player", as LogPlay sends it, sets
                                    // StartPlayer; a number sets the turn order; any other text is
                                    // ignored.
                                    if (startPosition.Equals("start player"))
                                    {
                                        s.StartPlayer = true;
                                    }
                                    else
                                    {
                                        if (int.TryParse(startPosition, out int i))
                                        {
                                            s.TurnOrder = i;
                                        }
                                    }
                                }
                                // A changed score marks its play dirty instead, so the play, and
                                // not the score, is what gets saved.
                                if (s.IsDirty)
                                {
                                    s.IsDirty = false;
                                    p.IsDirty = true;
                                }
                            }
                            catch (FormatException ex)
                            {
                                // A malformed value is logged and the rest of that player's fields
                                // are skipped; the score already added stays on the play.
                                Log.WriteError(ex);
                            }
                        }
                        // Counts only anonymous players created for this play; one matched to a
                        // stored player by name is not counted.
                        p.AnonCount = anonCount;
                        p.SetStartPlayer(false);

                        if (xPlay.Element("comments") != null)
                        {
                            // Comments are kept whole; the tag list inside is split off by
                            // GetTagsFromComments when ImportBegin saves the play.
                            p.Comments = xPlay.Element("comments").Value;
                        }
                        // Always true for a new play, which was marked dirty when created.
                        if (p.IsDirty)
                        {
                            currentPlaysList.Add(p);
                            newPlayList.Add(p);
                        }
                    }
                    // Every play element counts, including those without an item, so count is the
                    // running total across pages.
                    count++;
                    await Progress.UpdateProgress(progress, count);
                }

                // Fewer plays counted than the total means there is another page. Each page adds
                // one level of recursion.
                if (count < totalPlayCount)
                {
                    // Later pages are fetched by user name and page only, without game or date
                    // filters.
                    page++;
                    doc = await GetPlayList(bggUserName, page);
                    // count carries over, so the stop test uses the running total: with 250 plays
                    // at 100 per page, pages 1 to 3 are read.
                    await ImportBGGPage(bggUserName, progress, ct, doc, page, count, totalPlayCount);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return true;
        }

        #region BG Stats

        /// <summary>
        /// Imports another tracker app's backup. Players, locations, games and tags are first
        /// mapped from the file's reference ids onto existing or new items. Plays are then rebuilt
        /// through those maps, and plays changed here may be sent to the remote log. It shows a
        /// summary alert at the end.
        /// </summary>
        public static async Task BGStatsImport(IProgress<string> progress, JContainer root)
        {
            // Reloads the same working lists as ImportBegin, replacing whatever a previous import
            // left.
            currentPlaysList = App.Database.GetPlays(false);
            currentPlaysList.ForEach(i => i.IsDirty = false);
            currentGamesList = App.Database.GetGames();
            currentGamesList.ForEach(i => i.IsDirty = false);
            currentPlayersList = App.Database.GetAllPlayers();
            currentPlayersList.ForEach(i => i.IsDirty = false);
            currentLocationsList = App.Database.GetLocations();
            currentLocationsList.ForEach(i => i.IsDirty = false);
            currentExpansionPlayList = App.Database.GetExpansionPlays();
            currentExpansionPlayList.ForEach(i => i.IsDirty = false);
            currentTagsList = App.Database.GetTags(Tag.enTagType.Game);
            currentTagsList.ForEach(i => i.IsDirty = false);

            App.Database.GetGameTags();
            // Stored anonymous players; their count sets the next "Anon N" number, and plays reuse
            // them in order.
            List<Player> anonPlayers = App.Database.GetAnonPlayers();

            // Reference id in the import file -> imported item
            var playerRefs = new Dictionary<int, Player>();
            var locationRefs = new Dictionary<int, Location>();
            var gameRefs = new Dictionary<int, Game>();
            var tagRefs = new Dictionary<int, Tag>();
            var playRefs = new List<Play>();
            // Keyed by the file's game reference id; each value lists tag reference ids to link
            // once both sides are saved.
            var gameTagRefs = new Dictionary<int, List<int>>();

            int totalImportCount = 0;
            var importCount = 0;
            // The first pass only adds up the rows of the five known sections, so the progress bar
            // has a total.
            foreach (JProperty cols in root)
            {
                // Only these five sections are counted; other sections are also skipped by the
                // switch below.
                if (cols.Name == "players" || cols.Name == "locations" || cols.Name == "games" || cols.Name == "plays" || cols.Name == "tags")
                {
                    foreach (JArray col in cols)
                    {
                        // Each section's value must be an array; the foreach casts it and throws
                        // otherwise.
                        totalImportCount += col.Count;
                    }
                }
            }
            Progress.StartProgress(progress, "Importing BG Stats Data:", totalImportCount);

            var newPlayerCount = 0;
            var newLocationCount = 0;
            var newGameCount = 0;
            var newPlays = 0;
            var newExpansionPlays = 0;
            var newRoleCount = 0;
            var newTagCount = 0;
            var updateGameCount = 0;

            // Sections are handled in file order, so "plays" must come after the others: its case
            // saves the maps built by earlier sections before reading any play.
            foreach (JProperty col in root)
            {
                switch (col.Name)
                {
                    case "tags":
                        foreach (JArray array in col)
                        {
                            foreach (JObject row in array)
                            {
                                var tag = new Tag();
                                var id = 0;
                                // use stays true unless a flag or the Player type rules the tag
                                // out.
                                var use = true;
                                foreach (KeyValuePair<string, JToken> val in row)
                                {
                                    if (val.Value is JValue cVal)
                                    {
                                        // Null and empty values are skipped, so a row with no id
                                        // leaves it 0 and the tag out of the map.
                                        string value = cVal.Value?.ToString();
                                        if (!string.IsNullOrEmpty(value))
                                        {
                                            switch (val.Key)
                                            {
                                                case "id":
                                                    int.TryParse(value, out id);
                                                    break;
                                                case "name":
                                                    // A tag already present locally, matched by name
                                                    // ignoring case, is reused instead of creating a new
                                                    // one.
                                                    if (currentTagsList.Any(t => t.Name.Equals(value, StringComparison.OrdinalIgnoreCase)))
                                                    {
                                                        // The stored tag is then given this row's spelling,
                                                        // so a case difference renames the local tag.
                                                        tag = currentTagsList.First(t => t.Name.Equals(value, StringComparison.OrdinalIgnoreCase));
                                                    }
                                                    tag.Name = value;
                                                    break;
                                                case "isHidden":
                                                case "isDefault":
                                                case "isInternal":
                                                    // Hidden, default and internal tags, and player
                                                    // tags, are left out of the reference map, so games
                                                    // that point to them get no links.
                                                    if (bool.TryParse(value, out bool flag) && flag)
                                                    {
                                                        use = false;
                                                    }
                                                    break;
                                                case "type":
                                                    if (value == "Player")
                                                    {
                                                        use = false;
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                }
                                // A duplicate id in the file makes Dictionary.Add throw, which
                                // nothing here catches, ending the import.
                                if (id > 0 && use)
                                {
                                    tag.TagType = Tag.enTagType.Game;
                                    tagRefs.Add(id, tag);
                                }

                                importCount++;
                                await Progress.UpdateProgress(progress, importCount);
                            }
                        }
                        break;
                    case "players":
                        foreach (JArray array in col)
                        {
                            foreach (JObject row in array)
                            {
                                Player player = new Player();
                                var id = 0;
                                foreach (KeyValuePair<string, JToken> val in row)
                                {
                                    if (val.Value is JValue cVal)
                                    {
                                        string value = cVal.Value?.ToString();
                                        if (!string.IsNullOrEmpty(value))
                                        {
                                            switch (val.Key)
                                            {
                                                case "id":
                                                    int.TryParse(value, out id);
                                                    break;
                                                case "name":
                                                    // The name is handled before the id in the same row.
                                                    // If "name" comes before "id", the id is still 0
                                                    // here and the player is never put in the map.
                                                    if (currentPlayersList.Any(p => p.Name.Equals(value, StringComparison.OrdinalIgnoreCase)))
                                                    {
                                                        player = currentPlayersList.First(p => p.Name.Equals(value, StringComparison.OrdinalIgnoreCase));
                                                    }
                                                    if (value.Equals("Anonymous player", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        player.IsAnon = true;
                                                    }
                                                    if (id > 0)
                                                    {
                                                        // A duplicate id throws from Dictionary.Add and ends
                                                        // the import.
                                                        playerRefs.Add(id, player);
                                                    }
                                                    // A reused local player is renamed to the file's
                                                    // spelling.
                                                    player.Name = value;
                                                    break;
                                                case "isAnonymous":
                                                    if (bool.TryParse(value, out bool anon))
                                                    {
                                                        if (anon)
                                                        {
                                                            player.IsAnon = true;
                                                        }
                                                    }
                                                    break;
                                                case "bggUsername":
                                                    player.BGGUsername = value;
                                                    break;
                                            }
                                        }
                                    }
                                }
                                // Anonymous players are renamed to the next "Anon N" after those
                                // already stored, and are never saved. Plays pick them by position
                                // instead.
                                if (player.IsAnon)
                                {
                                    // Example: with two stored anonymous players the next becomes
                                    // "Anon 3", and the one after "Anon 4".
                                    player.Name = "Anon " + (anonPlayers.Count + 1);
                                    anonPlayers.Add(player);
                                }

                                importCount++;
                                await Progress.UpdateProgress(progress, importCount);
                            }
                        }
                        break;
                    case "locations":
                        foreach (JArray array in col)
                        {
                            foreach (JObject row in array)
                            {
                                Location location = new Location();
                                var id = 0;
                                foreach (KeyValuePair<string, JToken> val in row)
                                {
                                    if (val.Value is JValue cVal)
                                    {
                                        string value = cVal.Value?.ToString();
                                        if (!string.IsNullOrEmpty(value))
                                        {
                                            switch (val.Key)
                                            {
                                                case "id":
                                                    int.TryParse(value, out id);
                                                    break;
                                                case "name":
                                                    if (currentLocationsList.Any(l => l.Name.Equals(value, StringComparison.OrdinalIgnoreCase)))
                                                    {
                                                        location = currentLocationsList.First(l => l.Name.Equals(value, StringComparison.OrdinalIgnoreCase));
                                                    }
                                                    // As with players, the map entry is made only when
                                                    // "id" came earlier in the same row.
                                                    if (id > 0)
                                                    {
                                                        locationRefs.Add(id, location);
                                                    }
                                                    location.Name = value;
                                                    break;
                                            }
                                        }
                                    }
                                }
                                importCount++;
                                await Progress.UpdateProgress(progress, importCount);
                            }
                        }
                        break;
                    case "games":
                        foreach (JArray array in col)
                        {
                            foreach (JObject row in array)
                            {
                                var bggId = 0;
                                var id = 0;
                                string name = null;
                                foreach (KeyValuePair<string, JToken> val in row)
                                {
                                    if (val.Key == "bggId")
                                    {
                                        // Values here are read with ToString on the token; text
                                        // that does not parse leaves the id at 0.
                                        int.TryParse(val.Value.ToString(), out bggId);
                                    }
                                    else if (val.Key == "id")
                                    {
                                        int.TryParse(val.Value.ToString(), out id);
                                    }
                                    else if (val.Key == "name")
                                    {
                                        name = val.Value.ToString();
                                    }
                                }

                                // Games are matched by remote id when present, otherwise by exact
                                // title. An unmatched game stays new and is saved later with the
                                // rest.
                                var game = new Game(name);
                                // Every mapped game is saved later whether or not it is dirty;
                                // this flag feeds the updated-games count.
                                game.IsDirty = false;
                                if (bggId > 0)
                                {
                                    game.BGGID = bggId;
                                    // A game with a remote id is marked collection-synced before
                                    // any of its fields are read.
                                    game.IsCollectionSynced = true;
                                    if (currentGamesList.Any(g => g.BGGID == bggId))
                                    {
                                        game = currentGamesList.First(g => g.BGGID == bggId);
                                        // LoadData runs on the stored game before any field from
                                        // the file is applied to it.
                                        game.LoadData();
                                    }
                                }
                                else if (currentGamesList.Any(g => g.Title.Equals(name)))
                                {
                                    // This title match is case-sensitive, unlike the other name
                                    // lookups in this method.
                                    game = currentGamesList.First(g => g.Title.Equals(name));
                                    game.LoadData();
                                }
                                if (id > 0)
                                {
                                    // A duplicate game id throws from Dictionary.Add.
                                    gameRefs.Add(id, game);
                                }

                                // This second pass applies the row's fields to whichever game the
                                // first pass chose.
                                foreach (KeyValuePair<string, JToken> val in row)
                                {
                                    string value = null;
                                    if (val.Value is JArray colArray)
                                    {
                                        if (val.Key.Equals("tags"))
                                        {
                                            foreach (JObject tagObject in colArray)
                                            {
                                                foreach (KeyValuePair<string, JToken> tagVal in tagObject)
                                                {
                                                    if (tagVal.Value is JValue tagJValue && tagJValue.Value != null)
                                                    {
                                                        value = tagJValue.Value.ToString();
                                                    }
                                                    if (!string.IsNullOrEmpty(value))
                                                    {
                                                        // A game's tag links are recorded only for tags that
                                                        // made it into the reference map.
                                                        if (tagVal.Key == "tagRefId" && int.TryParse(value, out int refId) && tagRefs.ContainsKey(refId))
                                                        {
                                                            // Links are keyed by the file's game id and turned
                                                            // into database IDs through gameRefs after saving.
                                                            if (!gameTagRefs.ContainsKey(id))
                                                            {
                                                                gameTagRefs.Add(id, new List<int>());
                                                            }
                                                            gameTagRefs[id].Add(refId);
                                                        }
                                                    }
                                                }
                                            }
                                            continue;
                                        }
                                        else if (val.Key.Equals("copies"))
                                        {
                                            foreach (JObject copyObject in colArray)
                                            {
                                                foreach (KeyValuePair<string, JToken> copyVal in copyObject)
                                                {
                                                    if (copyVal.Value is JValue copyJValue && copyJValue.Value != null)
                                                    {
                                                        value = copyJValue.Value.ToString();
                                                    }
                                                    if (!string.IsNullOrEmpty(value))
                                                    {
                                                        switch (copyVal.Key)
                                                        {
                                                            case "bggCollId":
                                                                if (!int.TryParse(value, out int bggCollId))
                                                                {
                                                                    continue;
                                                                }
                                                                // A failed parse moves on to the next key of the
                                                                // copy.
                                                                game.CollectionID = bggCollId;
                                                                break;
                                                            case "statusOwned":
                                                                if (!bool.TryParse(value, out bool statusOwned))
                                                                {
                                                                    continue;
                                                                }
                                                                game.IsOwned = statusOwned;
                                                                break;
                                                            case "statusWishlist":
                                                                if (!bool.TryParse(value, out bool statusWl))
                                                                {
                                                                    continue;
                                                                }
                                                                game.WishList = statusWl;
                                                                break;
                                                            case "statusWantToPlay":
                                                                if (!bool.TryParse(value, out bool statusWtP))
                                                                {
                                                                    continue;
                                                                }
                                                                game.WantToPlay = statusWtP;
                                                                break;
                                                            case "statusWantInTrade":
                                                                if (!bool.TryParse(value, out bool statusWiT))
                                                                {
                                                                    continue;
                                                                }
                                                                game.WantinTrade = statusWiT;
                                                                break;
                                                            case "statusForTrade":
                                                                if (!bool.TryParse(value, out bool statusFT))
                                                                {
                                                                    continue;
                                                                }
                                                                game.ForTrade = statusFT;
                                                                break;
                                                            case "statusPrevOwned":
                                                                if (!bool.TryParse(value, out bool statusPrevOwned))
                                                                {
                                                                    continue;
                                                                }
                                                                game.PrevOwned = statusPrevOwned;
                                                                break;
                                                            case "statusPreordered":
                                                                if (!bool.TryParse(value, out bool statusPO))
                                                                {
                                                                    continue;
                                                                }
                                                                game.Preordered = statusPO;
                                                                break;
                                                            case "statusWantToBuy":
                                                                if (!bool.TryParse(value, out bool statusWB))
                                                                {
                                                                    continue;
                                                                }
                                                                game.WantToBuy = statusWB;
                                                                break;
                                                            case "wishlistStatus":
                                                                if (int.TryParse(value, out int priority))
                                                                {
                                                                    game.WishListPriority = priority;
                                                                }
                                                                break;
                                                        }
                                                    }
                                                }
                                                // Only the first copy is imported
                                                break;
                                            }
                                            continue;
                                        }
                                        // Arrays under any other key are ignored.
                                        continue;
                                    }

                                    if (val.Value is JValue cVal && cVal.Value != null)
                                    {
                                        value = cVal.Value.ToString();
                                    }
                                    if (!string.IsNullOrEmpty(value))
                                    {
                                        switch (val.Key)
                                        {
                                            case "cooperative":
                                                if (bool.TryParse(value, out bool isCoop))
                                                {
                                                    // These three keys write to the game's first score
                                                    // sheet.
                                                    game.ScoreSheets[0].IsCoop = isCoop;
                                                }
                                                break;
                                            case "highestWins":
                                                if (bool.TryParse(value, out bool winType) && winType)
                                                {
                                                    // false leaves the condition unchanged; it does not
                                                    // switch to lowest score.
                                                    game.ScoreSheets[0].WinConditionEnum = ScoreSheet.enWinCondition.HighestScore;
                                                }
                                                break;
                                            case "noPoints":
                                                if (bool.TryParse(value, out bool hasPoints))
                                                {
                                                    // The file's flag means "no points", so its value is
                                                    // inverted here.
                                                    game.ScoreSheets[0].HasPoints = !hasPoints;
                                                }
                                                break;
                                            case "urlThumb":
                                                // Thumbnail and image from the file fill only empty
                                                // fields; a picture already stored is kept.
                                                if (string.IsNullOrEmpty(game.Thumbnail))
                                                {
                                                    game.Thumbnail = value;
                                                }
                                                break;
                                            case "urlImage":
                                                if (string.IsNullOrEmpty(game.Image))
                                                {
                                                    game.Image = value;
                                                }
                                                break;
                                            case "bggYear":
                                                if (int.TryParse(value, out int bggYear))
                                                {
                                                    game.Year = bggYear;
                                                }
                                                break;
                                            case "metaData":
                                                // The metadata is itself a JSON string, parsed again
                                                // here; text that is not valid JSON throws from
                                                // DeserializeObject and ends the import.
                                                var metaData = JsonConvert.DeserializeObject(value) as JContainer;
                                                // Of the metadata, only the game notes are kept.
                                                foreach (JProperty meta in metaData)
                                                {
                                                    if (!meta.Name.Equals("CollectionHistory"))
                                                    {
                                                        if (meta.Name.Equals("GameNotes"))
                                                        {
                                                            game.Notes = meta.Value.ToString();
                                                        }
                                                    }
                                                }
                                                break;
                                            case "minPlayerCount":
                                                if (int.TryParse(value, out int minPlayers))
                                                {
                                                    game.MinPlayers = minPlayers;
                                                }
                                                break;
                                            case "maxPlayerCount":
                                                if (int.TryParse(value, out int maxPlayers))
                                                {
                                                    game.MaxPlayers = maxPlayers;
                                                }
                                                break;
                                            case "maxPlayTime":
                                                if (int.TryParse(value, out int maxPlayTime))
                                                {
                                                    // The maximum play time is in minutes and stored in
                                                    // seconds: 60 becomes 3600.
                                                    game.PlayingTime = maxPlayTime * 60;
                                                }
                                                break;
                                        }
                                    }
                                }
                                importCount++;
                                await Progress.UpdateProgress(progress, importCount);
                            }
                        }
                        break;
                    // Only this case saves anything, so a file without a plays section changes no
                    // stored data.
                    case "plays":
                        // The counts are taken before saving, while new items still have ID 0.
                        newPlayerCount = playerRefs.Values.Count(p => p.ID == 0 && !p.IsAnon);
                        newLocationCount = locationRefs.Values.Count(l => l.ID == 0);
                        newGameCount = gameRefs.Values.Count(g => g.ID == 0);
                        // Counts stored games flagged dirty by the fields applied above.
                        updateGameCount = gameRefs.Values.Count(g => g.ID > 0 && g.IsDirty);
                        newTagCount = tagRefs.Values.Count(t => t.ID == 0);

                        // Tags, players, locations and games are saved before any play, so the
                        // reference maps hold real IDs when plays and game-tag links use them.
                        DatabaseBase.Database.RunInTransaction(() =>
                        {
                            // Every item in the maps is saved, including reused items that did not
                            // change.
                            App.Database.SaveItems(tagRefs.Values, false);
                            App.Database.SaveItems(playerRefs.Values.Where(p => p.IsAnon == false), false);

                            App.Database.SaveItems(locationRefs.Values, false);
                            foreach (Game refGame in gameRefs.Values)
                            {
                                // Each mapped game is saved, new or stored.
                                refGame.Save(null, true);
                            }
                            var gametags = new List<GameTag>();
                            foreach (KeyValuePair<int, List<int>> gt in gameTagRefs)
                            {
                                int gameId = gt.Key;
                                foreach (int tagId in gt.Value)
                                {
                                    // The IDs read here only have values after the saves above in
                                    // the same transaction.
                                    var gametag = new GameTag
                                    {
                                        GameID = gameRefs[gameId].ID,
                                        TagID = tagRefs[tagId].ID
                                    };
                                    gametags.Add(gametag);
                                }
                            }
                            App.Database.SaveItems(gametags, false);
                        });

                        // Roles and tags made while reading plays are queued here and saved in the
                        // same transaction as the plays.
                        var itemsToSave = new List<Base>();
                        // Plays to resend to the remote log after the local save.
                        var bggPlays = new List<Play>();

                        foreach (JArray array in col)
                        {
                            foreach (JObject row in array)
                            {
                                var bggId = 0;
                                var gameRefId = 0;
                                foreach (KeyValuePair<string, JToken> val in row)
                                {
                                    switch (val.Key)
                                    {
                                        case "bggId":
                                            int.TryParse(val.Value.ToString(), out bggId);
                                            break;
                                        case "gameRefId":
                                            int.TryParse(val.Value.ToString(), out gameRefId);
                                            break;
                                    }
                                }

                                // Rows whose game reference is missing or unknown are skipped but
                                // still counted for progress.
                                if (gameRefId > 0 && gameRefs.TryGetValue(gameRefId, out Game game))
                                {
                                    var play = new Play(game);
                                    if (bggId > 0)
                                    {
                                        play.BGGID = bggId;
                                        play.IsBGGSynced = true;
                                        // A play whose remote id is already stored locally is
                                        // loaded and updated, not duplicated.
                                        if (currentPlaysList.Any(p => p.BGGID == bggId))
                                        {
                                            play = currentPlaysList.First(p => p.BGGID == bggId);
                                            play.LoadData();
                                        }
                                    }
                                    // Added before its fields are read; a duplicate found at the
                                    // end of the row is removed again.
                                    playRefs.Add(play);

                                    foreach (KeyValuePair<string, JToken> val in row)
                                    {
                                        string value = null;
                                        if (val.Value is JArray rowValArray)
                                        {
                                            if (val.Key.Equals("playerScores"))
                                            {
                                                // anonCount restarts for each play, so each play's
                                                // first anonymous reference gets the first stored
                                                // anonymous player.
                                                var anonCount = 0;
                                                foreach (JObject playerScoreObject in rowValArray)
                                                {
                                                    var playerRefId = 0;
                                                    foreach (KeyValuePair<string, JToken> playerScoreVal in playerScoreObject)
                                                    {
                                                        if (playerScoreVal.Key == "playerRefId")
                                                        {
                                                            int.TryParse(playerScoreVal.Value.ToString(), out playerRefId);
                                                        }
                                                    }
                                                    if (playerRefId > 0 && playerRefs.TryGetValue(playerRefId, out Player player))
                                                    {
                                                        if (player.IsAnon)
                                                        {
                                                            // Anonymous references are given the stored
                                                            // anonymous players in order within each play, and
                                                            // new "Anon N" players are made once the stored ones
                                                            // run out.
                                                            if (anonCount < anonPlayers.Count)
                                                            {
                                                                player = anonPlayers[anonCount];
                                                            }
                                                            else
                                                            {
                                                                // Example: with one stored anonymous player, three
                                                                // anonymous references in a play become that player,
                                                                // then new "Anon 2" and "Anon 3".
                                                                player = new Player { Name = "Anon " + (anonCount + 1), IsAnon = true };
                                                            }
                                                            anonCount++;
                                                        }

                                                        // A new score is built first and swapped for an
                                                        // existing one with the same player name, so a
                                                        // re-imported play updates its scores in place.
                                                        var playerScore = new PlayerScore(play, player, play.Game.ScoreSheets[0]);
                                                        if (play.PlayerScores.Any(ps => ps.Player.Name.Equals(player.Name, StringComparison.OrdinalIgnoreCase)))
                                                        {
                                                            playerScore = play.PlayerScores.First(ps => ps.Player.Name.Equals(player.Name, StringComparison.OrdinalIgnoreCase));
                                                            if (playerScore.Roles == null)
                                                            {
                                                                playerScore.Roles = new List<Role>();
                                                            }
                                                        }
                                                        else
                                                        {
                                                            play.PlayerScores.Add(playerScore);
                                                        }

                                                        string roleString = null;
                                                        string team = null;
                                                        foreach (KeyValuePair<string, JToken> playerScoreVal in playerScoreObject)
                                                        {
                                                            if (playerScoreVal.Value is JValue playerScoreValue && playerScoreValue.Value != null)
                                                            {
                                                                value = playerScoreValue.Value.ToString();
                                                            }

                                                            if (!string.IsNullOrEmpty(value))
                                                            {
                                                                switch (playerScoreVal.Key)
                                                                {
                                                                    case "score":
                                                                        if (double.TryParse(value, out double scoreValue))
                                                                        {
                                                                            // A plain number is parsed as double and stored as
                                                                            // decimal.
                                                                            playerScore.SetTotalScore((decimal)scoreValue);
                                                                        }
                                                                        else
                                                                        {
                                                                            try
                                                                            {
                                                                                var expression = new org.mariuszgromada.math.mxparser.Expression(value);
                                                                                // A score that is not a plain number is evaluated as
                                                                                // an arithmetic expression, for example "12+7" gives
                                                                                // 19. If that also fails, the score is left unset.
                                                                                playerScore.SetTotalScore((decimal)expression.calculate());
                                                                            }
                                                                            catch { }
                                                                        }
                                                                        break;
                                                                    case "winner":
                                                                        if (bool.TryParse(value, out bool victory))
                                                                        {
                                                                            playerScore.SetVictory(victory);
                                                                        }
                                                                        break;
                                                                    case "newPlayer":
                                                                        if (bool.TryParse(value, out bool firstPlay))
                                                                        {
                                                                            playerScore.FirstPlay = firstPlay;
                                                                        }
                                                                        break;
                                                                    case "startPlayer":
                                                                        if (bool.TryParse(value, out bool startPlayer))
                                                                        {
                                                                            playerScore.StartPlayer = startPlayer;
                                                                        }
                                                                        break;
                                                                    case "role":
                                                                        roleString = value;
                                                                        break;
                                                                    case "team":
                                                                        team = value;
                                                                        break;
                                                                    // teamRole and role both fill roleString; whichever
                                                                    // comes later in the row wins.
                                                                    case "teamRole":
                                                                        roleString = value;
                                                                        break;
                                                                    case "startPosition":
                                                                        if (value == "start player")
                                                                        {
                                                                            playerScore.StartPlayer = true;
                                                                        }
                                                                        else if (int.TryParse(value, out int turnOrder))
                                                                        {
                                                                            playerScore.TurnOrder = turnOrder;
                                                                        }
                                                                        break;
                                                                }
                                                            }
                                                        }

                                                        // There are three cases: only a role, only a team
                                                        // (dropped for co-op games), or both. When both hold
                                                        // the same text, it may be a combined "team - role"
                                                        // string that is split the way the remote import
                                                        // does it.
                                                        if (!string.IsNullOrEmpty(roleString) && string.IsNullOrEmpty(team))
                                                        {
                                                            var roles = roleString.Split('／');
                                                            foreach (string roleName in roles)
                                                            {
                                                                // The full length limit applies because no team text
                                                                // shares the field.
                                                                Role role = GetRoleFromString(roleName, game, 32);
                                                                if (role != null)
                                                                {
                                                                    // Each new role is queued only once per game, even
                                                                    // when several players name it.
                                                                    if (role.ID == 0 && !itemsToSave.Any(item => (item as Role) != null && (item as Role).Name.Equals(role.Name) && (item as Role).GameID == role.GameID))
                                                                    {
                                                                        itemsToSave.Add(role);
                                                                        if (role.ID == 0)
                                                                        {
                                                                            newRoleCount++;
                                                                        }
                                                                    }
                                                                    // A new role, with ID 0, is added whenever it is
                                                                    // named; a saved role only when the score lacks its
                                                                    // ID.
                                                                    if (role.ID == 0 || !playerScore.Roles.Any(r => r.ID == role.ID))
                                                                    {
                                                                        playerScore.Roles.Add(role);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else if (string.IsNullOrEmpty(roleString) && !string.IsNullOrEmpty(team))
                                                        {
                                                            if (game.ScoreSheets[0].IsCoop)
                                                            {
                                                                team = null;
                                                            }
                                                            // A team cleared for a co-op game still clears a
                                                            // stored one, since team is null and the score had a
                                                            // team.
                                                            if (!string.IsNullOrEmpty(team) || (team == null && !string.IsNullOrEmpty(playerScore.Team)))
                                                            {
                                                                playerScore.Team = team;
                                                            }
                                                        }
                                                        else if (!string.IsNullOrEmpty(roleString) && !string.IsNullOrEmpty(team))
                                                        {
                                                            // Equal role and team text is how a combined value
                                                            // shows up in both fields.
                                                            if (roleString.Equals(team))
                                                            {
                                                                if (roleString.Contains('-'))
                                                                {
                                                                    string[] roleStrings = roleString.Split('-');
                                                                    team = roleStrings[0].Trim();
                                                                    roleString = roleStrings[1].Trim();
                                                                    var roles = roleString.Split('／');
                                                                    foreach (string roleName in roles)
                                                                    {
                                                                        // The role's length limit is reduced by the team
                                                                        // name plus the three characters of " - ", so team
                                                                        // and role together fit in 32. For the team "Red",
                                                                        // that leaves 26.
                                                                        Role role = GetRoleFromString(roleName, game, 32 - (team.Length + 3));
                                                                        if (role != null)
                                                                        {
                                                                            if (role.ID == 0 && !itemsToSave.Any(item => (item as Role) != null && (item as Role).Name.Equals(role.Name) && (item as Role).GameID == role.GameID))
                                                                            {
                                                                                itemsToSave.Add(role);
                                                                                if (role.ID == 0)
                                                                                {
                                                                                    newRoleCount++;
                                                                                }
                                                                            }
                                                                            if (role.ID == 0 || !playerScore.Roles.Any(r => r.ID == role.ID))
                                                                            {
                                                                                playerScore.Roles.Add(role);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                else if (playerScore.ID > 0 && !string.IsNullOrEmpty(playerScore.Team) && !string.Equals(playerScore.Team, team, StringComparison.OrdinalIgnoreCase))
                                                                {
                                                                    // A score that already has a different team keeps
                                                                    // that team, and the text is taken as a role.
                                                                    team = playerScore.Team;
                                                                    Role role = GetRoleFromString(roleString, game, 32);
                                                                    if (role != null)
                                                                    {
                                                                        if (role.ID == 0 && !itemsToSave.Any(item => (item as Role) != null && (item as Role).Name.Equals(role.Name) && (item as Role).GameID == role.GameID))
                                                                        {
                                                                            itemsToSave.Add(role);
                                                                            if (role.ID == 0)
                                                                            {
                                                                                newRoleCount++;
                                                                            }
                                                                        }
                                                                        if (role.ID == 0 || !playerScore.Roles.Any(r => r.ID == role.ID))
                                                                        {
                                                                            playerScore.Roles.Add(role);
                                                                        }
                                                                    }
                                                                }
                                                                else if (playerScore.Roles.Any(r => r.Name.Equals(roleString, StringComparison.OrdinalIgnoreCase)))
                                                                {
                                                                    // Text already held as a role keeps the score's
                                                                    // current team.
                                                                    team = playerScore.Team;
                                                                }
                                                                else
                                                                {
                                                                    // Otherwise the text is taken as the team name.
                                                                    team = roleString;
                                                                }
                                                                if (game.ScoreSheets[0].IsCoop)
                                                                {
                                                                    team = null;
                                                                }
                                                            }
                                                            else
                                                            {//Add new roles to game, if they don't already exist
                                                                var roles = roleString.Split('／');
                                                                foreach (string roleName in roles)
                                                                {
                                                                    Role role = GetRoleFromString(roleName, game, 32);
                                                                    if (role != null)
                                                                    {
                                                                        if (role.ID == 0 && !itemsToSave.Any(item => (item as Role) != null && (item as Role).Name.Equals(role.Name) && (item as Role).GameID == role.GameID))
                                                                        {
                                                                            itemsToSave.Add(role);
                                                                            if (role.ID == 0)
                                                                            {
                                                                                newRoleCount++;
                                                                            }
                                                                        }
                                                                        if (role.ID == 0 || !playerScore.Roles.Any(r => r.ID == role.ID))
                                                                        {
                                                                            playerScore.Roles.Add(role);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        // Applied after every branch: a non-empty team is
                                                        // written, a null team clears a stored one, and an
                                                        // empty string leaves it alone.
                                                        if (!string.IsNullOrEmpty(team) || (team == null && !string.IsNullOrEmpty(playerScore.Team)))
                                                        {
                                                            playerScore.Team = team;
                                                        }
                                                    }
                                                }
                                                // Free-text team names are renumbered "Team 1",
                                                // "Team 2" before the start player and player count
                                                // are worked out.
                                                CreateSupportedTeamNames(play);
                                                play.SetStartPlayer(false);

                                                if (!play.PlayerScores.IsNullOrEmpty())
                                                {
                                                    // PlayerCount follows the number of scores, so a
                                                    // re-imported play with an extra player grows to
                                                    // match.
                                                    play.PlayerCount = play.PlayerScores.Count;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Only plain JSON values go on; objects and null
                                            // values are skipped.
                                            if (val.Value is JValue rowVal && rowVal.Value != null)
                                            {
                                                value = rowVal.Value.ToString();
                                            }
                                            else
                                            {
                                                continue;
                                            }
                                        }

                                        if (!string.IsNullOrEmpty(value))
                                        {
                                            switch (val.Key)
                                            {
                                                case "playDate":
                                                    if (DateTime.TryParse(value, out DateTime date))
                                                    {
                                                        play.DateTime = date;
                                                    }
                                                    break;
                                                case "durationMin":
                                                    if (int.TryParse(value, out int minutes))
                                                    {
                                                        // Minutes from the file are stored in seconds: 45
                                                        // becomes 2700.
                                                        play.Duration = minutes * 60;
                                                    }
                                                    break;
                                                case "locationRefId":
                                                    // A location reference missing from the map leaves
                                                    // the play's location as it was.
                                                    if (int.TryParse(value, out int locationId) && locationRefs.TryGetValue(locationId, out Location location))
                                                    {
                                                        play.Location = location;
                                                    }
                                                    break;
                                                case "ignored":
                                                    if (bool.TryParse(value, out bool isIgnored))
                                                    {
                                                        play.IgnoreWinStats = isIgnored;
                                                    }
                                                    break;
                                                case "comments":
                                                    play.Comments = value;
                                                    break;
                                                case "board":
                                                    try
                                                    {
                                                        // The board text is matched against each mapped
                                                        // game's title or ExpansionTitle ignoring case; an
                                                        // exception from the lookup is logged below and the
                                                        // value dropped.
                                                        var expansion = gameRefs.Values.FirstOrDefault(g => g.Title.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase) || g.ExpansionTitle.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase));
                                                        if (expansion != null)
                                                        {
                                                            // A board name that matches an imported game becomes
                                                            // an expansion play. Otherwise it becomes a play
                                                            // tag, and the play is queued to resend when its
                                                            // remote log is kept in step.
                                                            if (play.ID == 0 || !play.ExpansionPlays.Any(e => e.GameID == expansion.ID && e.PlayID == play.ID))
                                                            {
                                                                play.ExpansionPlays.Add(new ExpansionPlay(expansion, play.ID));
                                                                newExpansionPlays++;
                                                                if (Preferences.Get("ExpansionLog", true) && play.BGGID > 0)
                                                                {
                                                                    play.IsBGGSynced = false;
                                                                    bggPlays.Add(play);
                                                                }
                                                            }
                                                        }
                                                        else if (play.Tags.IsNullOrEmpty() || !play.Tags.Any(t => t.Name.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase)))
                                                        {
                                                            if (play.Tags == null)
                                                            {
                                                                play.Tags = new List<Tag>();
                                                            }
                                                            // Tags are looked up on the play's game, so the same
                                                            // board name on two games gives two tags.
                                                            var tag = game.Tags.FirstOrDefault(t => t.Name.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase));
                                                            if (tag == null)
                                                            {
                                                                // game.ID is set by now because the games were saved
                                                                // at the start of this section.
                                                                tag = new Tag(game.ID, value.Trim());
                                                                itemsToSave.Add(tag);
                                                                game.Tags.Add(tag);
                                                                newTagCount++;
                                                            }

                                                            play.Tags.Add(tag);

                                                            if (Preferences.Get("TagComments", true))
                                                            {
                                                                if (play.BGGID > 0)
                                                                {
                                                                    // Only plays with a remote id are queued;
                                                                    // IsBGGSynced is cleared either way.
                                                                    bggPlays.Add(play);
                                                                }
                                                                play.IsBGGSynced = false;
                                                            }
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Log.WriteError(ex, false);
                                                    }
                                                    break;
                                            }
                                        }
                                    }

                                    // A play with no remote id that equals an existing local play
                                    // on the same game and date is dropped as a duplicate.
                                    if (bggId <= 0)
                                    {
                                        // Only plays without a remote id are checked, by game and
                                        // date text.
                                        if (currentPlaysList.Any(pl => pl.BGGID == 0 && pl.GameID == play.GameID && pl.DateString == play.DateString))
                                        {
                                            foreach (Play p in currentPlaysList.Where(pl => pl.BGGID == 0 && pl.GameID == play.GameID && pl.DateString == play.DateString))
                                            {
                                                // Extra copies made from a quantity are not taken as
                                                // the match.
                                                if (p.Equals(play, false) && !p.IsBGGExtra && playRefs.Contains(play))
                                                {
                                                    playRefs.Remove(play);
                                                }
                                            }
                                        }
                                    }
                                }

                                importCount++;
                                await Progress.UpdateProgress(progress, importCount);
                            }
                        }

                        DatabaseBase.Database.RunInTransaction(() =>
                        {
                            // Queued roles and tags are saved first so the plays saved next can
                            // refer to their IDs.
                            App.Database.SaveItems(itemsToSave, false);

                            // New plays are counted inside the transaction before saving, while
                            // they still have ID 0.
                            newPlays = playRefs.Count(p => p.ID == 0);

                            foreach (Play p in playRefs)
                            {
                                // Tags written into the comments by an earlier log are split back
                                // out before saving.
                                GetTagsFromComments(p);
                                p.Save(true, false);
                            }
                        });

                        // Starts at 1 so the first update shows one play under way as it begins.
                        var logCount = 1;
                        // Plays are sent to the remote log only after they are saved locally. The
                        // same play can be queued more than once and is then sent again.
                        if (Preferences.Get("AutoLog", true) && IsLoggedIn)
                        {
                            // AutoLog counts as on when never set; with it off, queued plays stay
                            // marked unsynced locally.
                            Progress.StartProgress(progress, "Logging to BGG:", bggPlays.Count);

                            foreach (Play p in bggPlays)
                            {
                                await Progress.UpdateProgress(progress, logCount);
                                // LogPlay handles its own errors and alerts, so one failing play
                                // does not stop the rest.
                                await LogPlay(p);
                                logCount++;
                            }
                        }
                        break;
                }
            }

            // Without a plays section every count stays 0, since they are all taken inside that
            // case.
            await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Import Complete", string.Format("{0} new players imported.\n{1} new locations imported.\n{2} new games imported.\n{3} games updated.\n{4} new roles imported.\n{5} new tags imported.\n{6} new plays imported.\n{7} new expansion plays imported.", newPlayerCount, newLocationCount, newGameCount, updateGameCount, newRoleCount, newTagCount, newPlays, newExpansionPlays), "OK");
        }

        /// <summary>
        /// Finds a game role by trimmed name ignoring case. A longer name may match a stored one
        /// that was cut to cutoffLength, and that role then gets the full name. Otherwise a new
        /// role is added to the game. The role always ends up tied to this game's ID.
        /// </summary>
        static Role GetRoleFromString(string roleString, Game game, int cutoffLength)
        {
            // Exact match first, on the trimmed name, ignoring case.
            var role = game.Roles.FirstOrDefault(r => r.Name.Equals(roleString.Trim(), StringComparison.OrdinalIgnoreCase));
            if (role == null && roleString.Length > cutoffLength)//SQL Max String Length
            {
                role = game.Roles.FirstOrDefault(r => r.Name.Trim().Substring(0, Math.Min(r.Name.Trim().Length, cutoffLength)).Equals(roleString.Trim(), StringComparison.OrdinalIgnoreCase));
                if (role != null)
                {
                    role.Name = roleString;
                }
            }
            if (role == null)
            {
                // The new role is added to the game's list here; BGStatsImport queues it for
                // saving.
                role = new Role(roleString.Trim());
                game.Roles.Add(role);
            }
            if (role != null)
            {
                role.GameID = game.ID;
            }
            return role;
        }

        /// <summary>
        /// Rewrites free-text team names in a play to "Team 1", "Team 2" and so on, in the order
        /// they first appear. A name already of the form "Team &lt;number&gt;" is left as it is;
        /// for example "Red", "Blue", "Red" become Team 1, Team 2, Team 1.
        /// </summary>
        public static void CreateSupportedTeamNames(Play play)
        {
            // Maps each original team text to its new name, so repeats within the play share a
            // number.
            var teams = new Dictionary<string, string>();
            foreach (PlayerScore c in play.PlayerScores)
            {
                if (!string.IsNullOrEmpty(c.Team))
                {
                    // The prefix test ignores case, so "team 3" is also kept as it is.
                    if (c.Team.StartsWith("team ", StringComparison.OrdinalIgnoreCase))
                    {
                        var team = c.Team.Split(' ');
                        // Matching is exact and case-sensitive on the original text, so "red" and
                        // "Red" get different numbers.
                        if (team.Length == 2 && int.TryParse(team[1].Trim(), out int test))
                        {
                            // Names such as "Team 10" are kept; "Team A" or "Team 1 extra" are
                            // renumbered like free text.
                            continue;
                        }
                    }
                    if (teams.TryGetValue(c.Team, out string altTeam))
                    {
                        c.Team = altTeam;
                    }
                    else
                    {
                        // The number counts distinct free-text names seen so far: the third
                        // distinct one becomes "Team 3".
                        altTeam = "Team " + (teams.Count + 1).ToString();
                        teams.Add(c.Team, altTeam);
                        c.Team = altTeam;
                    }
                }
            }
        }
        #endregion
    }
}
