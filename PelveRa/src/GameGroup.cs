/*
 * Models a grouped, selectable game list: GameGroup is a named list of SelectableGame items, and
 * each item pairs a Game with a selection flag that raises change notifications.
 */
using Realms;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
	public class GameGroup : List<SelectableGame>
	{
		public string GroupName { get; set; }

		public GameGroup(string name)
		{
			GroupName = name;
		}
	}

	public class SelectableGame : INotifyPropertyChanged
	{
		bool selected;

		public Game Game { get; set; }

		public bool IsInGroup { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;

		public bool Selected
		{
			get { return selected; }
			set
			{
				selected = value;
				// The event is raised on every assignment, even one that leaves the value
				// unchanged, because the setter makes no equality check.
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
			}
		}

		public override string ToString()
        {
			return Game.ToString();
        }
	}
}
