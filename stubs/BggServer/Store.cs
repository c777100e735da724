// Stands in for the board-game website's endpoints: the site's records (games, users with their
// collections and logged plays), seeded from bgg-data.json and kept in memory while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BggServer
{
    public class Store
    {
        public int PlaysPerPage { get; set; } = 100;
        public List<GameRecord> Games { get; set; } = new List<GameRecord>();
        public List<UserRecord> Users { get; set; } = new List<UserRecord>();

        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public static Store Load(string path) => JsonSerializer.Deserialize<Store>(File.ReadAllText(path), Options);

        public GameRecord Game(int id) => Games.FirstOrDefault(g => g.Id == id);

        public UserRecord User(string name) => Users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));

        public int NextPlayId() => Users.SelectMany(u => u.Plays).Select(p => p.Id).DefaultIfEmpty(1000).Max() + 1;

        public int NextCollId() => Users.SelectMany(u => u.Collection).Select(c => c.CollId).DefaultIfEmpty(1000).Max() + 1;
    }

    public class GameRecord
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Year { get; set; }
        public int MinPlayers { get; set; }
        public int MaxPlayers { get; set; }
        /// <summary>Minutes.</summary>
        public int PlayingTime { get; set; }
        /// <summary>A path on this server ("/images/13.png") or a full address.</summary>
        public string Thumbnail { get; set; }
        public List<string> Categories { get; set; } = new List<string>();
        public List<string> Mechanics { get; set; } = new List<string>();
        /// <summary>Ids of this game's expansions.</summary>
        public List<int> Expansions { get; set; } = new List<int>();
        /// <summary>Ids of the games this one expands.</summary>
        public List<int> ExpansionOf { get; set; } = new List<int>();
    }

    public class UserRecord
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public List<CollectionRecord> Collection { get; set; } = new List<CollectionRecord>();
        public List<PlayRecord> Plays { get; set; } = new List<PlayRecord>();

        /// <summary>The value of the bggpassword cookie the login sets: not the password itself.</summary>
        public string Token => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Name.ToLowerInvariant() + ":" + Password))).Substring(0, 32).ToLowerInvariant();
    }

    public class CollectionRecord
    {
        public int CollId { get; set; }
        public int ObjectId { get; set; }
        public bool Own { get; set; }
        public bool PrevOwned { get; set; }
        public bool ForTrade { get; set; }
        public bool Want { get; set; }
        public bool WantToPlay { get; set; }
        public bool WantToBuy { get; set; }
        public bool Wishlist { get; set; }
        public bool Preordered { get; set; }
        public int WishlistPriority { get; set; }
    }

    public class PlayRecord
    {
        public int Id { get; set; }
        /// <summary>yyyy-MM-dd.</summary>
        public string Date { get; set; }
        public int ObjectId { get; set; }
        public int Quantity { get; set; } = 1;
        /// <summary>Minutes.</summary>
        public int Length { get; set; }
        public bool Incomplete { get; set; }
        public bool NoWinStats { get; set; }
        public string Location { get; set; } = "";
        public string Comments { get; set; } = "";
        public List<PlayerRecord> Players { get; set; } = new List<PlayerRecord>();
    }

    public class PlayerRecord
    {
        public string Username { get; set; } = "";
        public int UserId { get; set; }
        public string Name { get; set; } = "";
        /// <summary>"start player", a turn number, or empty.</summary>
        public string StartPosition { get; set; } = "";
        /// <summary>Team and roles as the app writes them ("Red - Spy／Guard").</summary>
        public string Color { get; set; } = "";
        public string Score { get; set; } = "";
        public bool New { get; set; }
        public bool Win { get; set; }
    }
}
