/*
 * Holds a player filter for plays: a match mode plus a set of selected players, with change
 * notification for bound views. The selection is reduced to one comma-separated ID string, so two
 * selections can be compared as text. Save takes a snapshot of that string and the mode.
 * HasChanged rebuilds the string and compares both values against the snapshot. Before any Save
 * the saved string is null while the rebuilt one is at least empty, so HasChanged reports true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;

using Xamarin.Forms;
using OxyPlot;
using System.ComponentModel;
using Newtonsoft.Json;
using Xamarin.CommunityToolkit.Extensions;

#nullable enable
namespace PelveRa
{
    public class PlayerFilter : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// When no name is given, the caller's member name is used.
        /// </summary>
        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string property = "")
        {
            //  need the try catch because sometimes ObjectDisposedException gets thrown - because the object is accessed after disposal - for example from an ongoing sync of the database
            try
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
            }
            catch (ObjectDisposedException)
            { }
        }
        public event PropertyChangedEventHandler? PropertyChanged;

        public enum enType { Any, All, Exact, Only }
        /// <summary>
        /// typeSaved is the snapshot that Save writes and HasChanged reads.
        /// </summary>
        enType typeSaved, type;
        public enType Type
        {
            get { return type; }
            set
            {
                if (type != value)
                {
                    type = value;
                    OnPropertyChanged("Type");
                    // The Info text depends on Type, so anything bound to Info is refreshed too.
                    OnPropertyChanged("Info");
                }
            }
        }

        bool isGroup;
        public bool IsGroup
        {
            get { return isGroup; }
            set
            {
                if (isGroup != value)
                {
                    isGroup = value;
                    OnPropertyChanged("IsGroup");
                }
            }
        }

        public string Info
        {
            get
            {
                switch (Type)
                {
                    case enType.All:
                        return "Show all plays which contain all of the selected players (can contain other players).";
                    case enType.Any:
                        return "Show all plays which contain any of the selected players (can contain other players).";
                    case enType.Exact:
                        return "Show all plays which contains all the selected players and no one else.";
                    case enType.Only:
                        return "Show all plays which contain only the selected players, but not necessarily all the selected players.";
                    default:
                        return "";
                }
            }
        }

        public List<Player>? SelectedPlayers { get; set; }
        public string? SortedPlayerIDs { get; set; }
        string? sortedPlayerIDsSaved;
        public void SetSortedPlayerIDs()
        {
            // The string is rebuilt from scratch on each call; a null or empty SelectedPlayers
            // gives an empty string, not null.
            SortedPlayerIDs = "";
            if (!SelectedPlayers.IsNullOrEmpty())
            {
                // Ordering by ID makes the result independent of selection order: players 7 and 3,
                // picked in either order, both give "3,7".
                foreach (Player player in SelectedPlayers.OrderBy(p => p.ID))
                {
                    if (!string.IsNullOrEmpty(SortedPlayerIDs))
                        SortedPlayerIDs += ",";
                    SortedPlayerIDs += player.ID.ToString();
                }
            }
        }
        public void Save()
        {
            SetSortedPlayerIDs();
            sortedPlayerIDsSaved = SortedPlayerIDs;
            typeSaved = type;
        }
        public bool HasChanged()
        {
            SetSortedPlayerIDs();
            // IsGroup is not compared, so changing only IsGroup does not count as a change.
            return (!string.Equals(SortedPlayerIDs, sortedPlayerIDsSaved) || (type != typeSaved));
        }
    }
}
