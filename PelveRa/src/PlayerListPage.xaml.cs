/*
 * Shows two tabs, one listing players and one listing player groups, both loaded from App.Database
 * and bound with the page as its own BindingContext. Update reloads both lists, then on the main
 * thread raises the NotEmpty and NotEmptyGroups notifications and rebuilds each ListView's
 * ItemsSource through SetItemSource and SetGroupsItemSource. Those methods apply the search bar
 * text and, for players, the current Sort. Appearing, pull-to-refresh and player deletion go
 * through Update, while sort changes, searches and group deletion rebuild only the list they
 * affect. The two search bars share one timer, pendingSearch flag and lastSearch time, and the
 * group tab fills only when App.IsPremium is true.
 */
using Plugin.InAppBilling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlayerListPage : TabbedPage
    {
		/// <summary>
		/// Cached rows from App.Database.GetPlayers, replaced wholesale by Update; SetItemSource
		/// filters and orders this list without going back to the database.
		/// </summary>
		List<Player> players;
		/// <summary>
		/// Cached player groups from GetPlayerGroups, replaced by Update and again after a group is
		/// deleted.
		/// </summary>
		List<ObjectGroup> groups;
		/// <summary>
		/// Set by a search bar's TextChanged when the rebuild is deferred, and cleared when the
		/// deferred rebuild runs; an Elapsed tick that finds it false does nothing.
		/// </summary>
		bool pendingSearch = false;
		/// <summary>
		/// Shared by both search bars; which Elapsed handler it carries depends on the bar that
		/// created it. System.Timers.Timer raises Elapsed on a thread-pool thread, so the handlers
		/// marshal list rebuilds to the main thread.
		/// </summary>
		System.Timers.Timer searchTimer;

		/// <summary>
		/// Read-only flag for bindings; it has no setter, so Update raises its change notification
		/// by name after reloading.
		/// </summary>
		public bool NotEmpty
		{
			get { return !players.IsNullOrEmpty(); }
		}

		public bool NotEmptyGroups
		{
			get { return !groups.IsNullOrEmpty(); }
		}

		/// <summary>
		/// Reads App.IsPremium on every get, but bindings only see a change when Premium_Clicked
		/// raises the notification.
		/// </summary>
		public bool IsPremium
        {
			get { return App.IsPremium; }
        }

		/// <summary>
		/// Sort orders for the player list; each plain/Desc pair is toggled by Sort_Clicked.
		/// LastPlayDesc is 0, so an unset Sort shows the most recently played players first.
		/// </summary>
		private enum enSort
		{
			LastPlayDesc = 0,
			LastPlay = 1,
			Alpha = 2,
			AlphaDesc = 3,
			Count = 4,
			CountDesc = 5
		}

		private enSort Sort { get; set; }

		public PlayerListPage ()
		{
			InitializeComponent ();
            // Setting BindingContext to the page itself lets bindings resolve against NotEmpty,
            // NotEmptyGroups and IsPremium.
            BindingContext = this;
        }


		protected override void OnAppearing()
		{
            // When App.IsResuming is set, the flag is consumed and the page keeps its current
            // lists, skipping both base.OnAppearing and the reload; the next appearance reloads
            // normally.
            if(App.IsResuming)
            {
				App.IsResuming = false;
				return;
            }
			base.OnAppearing();


			// Update failures are logged instead of thrown, so a database error does not escape
			// the lifecycle callback.
			try
			{
				Update();
			}
			catch (Exception ex)
			{
				Log.WriteError(ex);
			}
		}


		void playerList_Refreshing(object sender, EventArgs e)
		{
			Update();

			// Update queues its UI work on the main thread, so the refresh indicator can clear
			// before the rebuilt list is applied.
			ListView view = sender as ListView;
			view.IsRefreshing = false;
		}

		private DateTime lastSearch = DateTime.Now;

		void SetItemSource()
		{
			// With no players loaded, the current ItemsSource is left as it was.
			if (!NotEmpty)
			{
				return;
			}

			// Each sort branch applies the same filter: an empty search shows every player, a
			// one-character search matches the start of the name and a longer one matches
			// anywhere, both ordinal and case-insensitive. For example, "s" keeps "Sam" but not
			// "Jess", while "es" keeps "Jess". The result is a deferred LINQ query, so the search
			// text is read when the ListView enumerates it.
			if (Sort == enSort.LastPlayDesc)
			{
				if (!String.IsNullOrEmpty(searchBarPlayers.Text))
				{
					if(searchBarPlayers.Text.Length == 1)
                    {
						listViewPlayers.ItemsSource = players.Where(p=>p.Name.StartsWith(searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p=>p.LastPlayDateTime);
					}
					else
					{
						listViewPlayers.ItemsSource = players.Where(p => p.Name.Contains(searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.LastPlayDateTime);
					}
				}
				else
				{
					listViewPlayers.ItemsSource = players.OrderByDescending(p => p.LastPlayDateTime);
				}
			}
			else if (Sort == enSort.LastPlay)
			{
				if (!String.IsNullOrEmpty(searchBarPlayers.Text))
				{
					if (searchBarPlayers.Text.Length == 1)
					{
						listViewPlayers.ItemsSource = players.Where(p => p.Name.StartsWith(searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.LastPlayDateTime);
					}
					else
					{
						listViewPlayers.ItemsSource = players.Where(p => p.Name.Contains(searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.LastPlayDateTime);
					}
				}
				else
				{
					listViewPlayers.ItemsSource = players.OrderBy(p => p.LastPlayDateTime);
				}
			}
            else if (Sort == enSort.AlphaDesc)
            {
				if (!String.IsNullOrEmpty(searchBarPlayers.Text))
				{
					if (searchBarPlayers.Text.Length == 1)
					{
						listViewPlayers.ItemsSource = players.Where(p => p.Name.StartsWith(searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.Name);
					}
					else
					{
						listViewPlayers.ItemsSource = players.Where(p => p.Name.Contains(searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.Name);
					}
				}
				else
				{
					listViewPlayers.ItemsSource = players.OrderByDescending(p => p.Name);
				}
			}
			else if (Sort == enSort.Alpha)
			{
				if (!String.IsNullOrEmpty(searchBarPlayers.Text))
				{
					if (searchBarPlayers.Text.Length == 1)
					{
						listViewPlayers.ItemsSource = players.Where(p => p.Name.StartsWith(searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Name);
					}
					else
					{
						listViewPlayers.ItemsSource = players.Where(p => p.Name.Contains(searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Name);
					}
				}
				else
				{
					listViewPlayers.ItemsSource = players.OrderBy(p => p.Name);
				}
			}
			else if (Sort == enSort.CountDesc)
			{
				if (!String.IsNullOrEmpty(searchBarPlayers.Text))
				{
					if (searchBarPlayers.Text.Length == 1)
					{
						listViewPlayers.ItemsSource = players.Where(p => p.Name.StartsWith(searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.PlayCount);
					}
					else
					{
						listViewPlayers.ItemsSource = players.Where(p => p.Name.Contains(searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.PlayCount);
					}
				}
				else
				{
					listViewPlayers.ItemsSource = players.OrderByDescending(p => p.PlayCount);
				}
			}
			else if (Sort == enSort.Count)
			{ 
				if (!String.IsNullOrEmpty(searchBarPlayers.Text))
				{
					if (searchBarPlayers.Text.Length == 1)
					{
						listViewPlayers.ItemsSource = players.Where(p => p.Name.StartsWith(searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.PlayCount);
					}
					else
					{
						listViewPlayers.ItemsSource = players.Where(p => p.Name.Contains(searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.PlayCount);
					}
				}
				else
				{
					listViewPlayers.ItemsSource = players.OrderBy(p => p.PlayCount);
				}
			}
		}

		void Update()
		{
			// Reloads both lists from the database on the calling thread; only the notifications
			// and ItemsSource assignments are queued to the main thread.
			players = App.Database.GetPlayers();
			groups = App.Database.GetPlayerGroups();

			// Clears Selected on each loaded player before the lists are shown.
			foreach(Player p in players)
            {
				p.Selected = false;
            }
			Device.BeginInvokeOnMainThread(() =>
			{
				OnPropertyChanged("NotEmpty");
				OnPropertyChanged("NotEmptyGroups");
				SetItemSource();
				SetGroupsItemSource();
			});
		}

		async void OnPlayerAdded(object sender, EventArgs e)
		{
			try
			{
				// A new Player object is handed to PlayerEditPage; this page's OnAppearing reloads
				// the lists when it is shown again.
				await Navigation.PushAsync(new PlayerEditPage(new Player()), false);
			}
			catch (Exception ex)
			{
				Log.WriteError(ex);
			}
		}

		async void listViewPlayers_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			try
			{
				// Only a Player item opens a SummaryPage; anything else is ignored.
				var player = e.Item as Player;
				if (player != null)
				{
					await Navigation.PushAsync(new SummaryPage(player), false);
				}
			}
			catch (Exception ex)
			{
				Log.WriteError(ex);
			}
		}

		protected override bool OnBackButtonPressed()
		{
			// Opens the root page's menu instead of navigating back; returning true marks the
			// press as handled so Xamarin.Forms skips its default back behaviour.
			App.RootPage.IsPresented = true;

			return true;
		}

		private void SearchBarPlayers_TextChanged(object sender, TextChangedEventArgs e)
		{
			// While this test holds, the rebuild is deferred: the first keystroke starts a 550 ms
			// timer wired to the player handler and later ones only set pendingSearch, so the list
			// is rebuilt 550 ms after the first keystroke of a burst, using the text at that
			// moment.
			if ((lastSearch - DateTime.Now).TotalMilliseconds < 500)
			{
				if (searchTimer == null)
				{
					searchTimer = new System.Timers.Timer(550);
					searchTimer.Elapsed += SearchTimerPlayer_Elapsed;
					searchTimer.Start();
				}

				pendingSearch = true;
				return;
			}

			searchTimer.Stop();
			searchTimer.Elapsed -= SearchTimerPlayer_Elapsed;
			searchTimer = null;

			pendingSearch = false;
			lastSearch = DateTime.Now;
			SetItemSource();
		}

		private void SearchTimerPlayer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (pendingSearch)
			{
				// Stopping, unhooking and nulling the timer lets the next keystroke start a fresh
				// one.
				searchTimer.Stop();
				searchTimer.Elapsed -= SearchTimerPlayer_Elapsed;
				searchTimer = null;

				pendingSearch = false;

				// Elapsed runs off the UI thread, so the rebuild, which reads the search bar and
				// sets ItemsSource, is marshalled to the main thread.
				Device.BeginInvokeOnMainThread(() =>
				{
					SetItemSource();
				});
			}
		}

		private async void DeletePlayer(object sender, EventArgs e)
		{
			try
			{
				Xamarin.Forms.MenuItem item = sender as Xamarin.Forms.MenuItem;
				if (item != null)
				{
					Player player = item.CommandParameter as Player;

					if(player != null)
					{
						// Players with any plays are refused outright, so deletion only reaches
						// players whose PlayCount is zero.
						if(player.PlayCount > 0)
						{
							await DisplayAlert("Cannot Delete", "Cannot delete a player who has plays assigned to them.", "OK");
						}
                        else
						{
							if(await DisplayAlert("Delete Player", "Are you sure you want to delete this player?", "Yes", "No"))
                            {
								await player.Delete();
								// Reloads both lists so the deleted player disappears and the
								// empty flags are re-evaluated.
								Update();
							}
						}
                    }
				}
			}
			catch(Exception ex)
			{
				Log.WriteError(ex);
			}
		}

		/// <summary>
		/// Last ScrollY seen by the player list, compared with each new event to tell scroll
		/// direction.
		/// </summary>
		double prevY = 0.0;
		/// <summary>
		/// True while the add button is slid aside, so each animation runs once per direction
		/// change rather than on every scroll event.
		/// </summary>
		bool lastDirectionWasUp = false;
		private async void listViewPlayers_Scrolled(object sender, ScrolledEventArgs e)
		{
			if (e.ScrollY > prevY)
			{
				// Scrolling down by more than 10 units hides the button: it switches to plus.png,
				// slides 55 units right and its label fades out. For example, ScrollY 100 then 115
				// gives 15 > 10 and hides it.
				if (Math.Abs(e.ScrollY - prevY) > 10)
				{
					if (!lastDirectionWasUp)
					{
						addButton.Source = "plus.png";
						await addButton.TranslateTo(55, 0, 250, Easing.Linear);
						await addButtonText.FadeTo(0, 10, Easing.Linear);
					}

					lastDirectionWasUp = true;
				}
			}
			else if (e.ScrollY < prevY)
			{
				// Scrolling up needs more than 20 units to restore it, so going from 115 back to
				// 100 (a change of 15) leaves it hidden.
				if (Math.Abs(e.ScrollY - prevY) > 20)
				{
					if (lastDirectionWasUp)
					{
						await addButton.TranslateTo(0, 0, 250, Easing.Linear);
						addButton.Source = "addBlank.png";

						await addButtonText.FadeTo(1, 500, Easing.Linear);
					}

					lastDirectionWasUp = false;
				}
			}
			prevY = e.ScrollY;
		}

		private async void Sort_Clicked(object sender, EventArgs e)
		{
			// Labels for the action sheet; the current sort's label gets ▼ for descending or ▲ for
			// ascending.
			string lastPlayDesc = "Last Play";
			string alphaDesc = "Alphabetical";
			string countDesc = "Play Count";

			switch (Sort)
			{
				case enSort.LastPlayDesc:
					lastPlayDesc = lastPlayDesc + " ▼";
					break;
				case enSort.LastPlay:
					lastPlayDesc = lastPlayDesc + " ▲";
					break;
				case enSort.AlphaDesc:
					alphaDesc = alphaDesc + " ▼";
					break;
				case enSort.Alpha:
					alphaDesc = alphaDesc + " ▲";
					break;
				case enSort.CountDesc:
					countDesc = countDesc + " ▼";
					break;
				case enSort.Count:
					countDesc = countDesc + " ▲";
					break;
			}


			var action = await DisplayActionSheet("Sort By", "Cancel", null, lastPlayDesc, alphaDesc, countDesc);
			// A cancelled or dismissed sheet leaves Sort and the list untouched.
			if (action != null && action != "Cancel")
			{
				// Labels are matched by prefix because the current one carries an arrow. Choosing
				// the active category flips its direction; choosing another starts at newest first
				// for Last Play, A to Z for Alphabetical and highest first for Play Count.
				if (action.StartsWith("Last Play"))
				{
					if (Sort == enSort.LastPlayDesc)
					{
						Sort = enSort.LastPlay;
					}
                    else
					{
						Sort = enSort.LastPlayDesc;
                    }
				}
                else if(action.StartsWith("Alphabetical"))
                {
					if(Sort == enSort.Alpha)
                    {
						Sort = enSort.AlphaDesc;
                    }
                    else
					{
						Sort = enSort.Alpha;
                    }
				}
				else if(action.StartsWith("Play Count"))
                {
					if(Sort == enSort.CountDesc)
                    {
						Sort = enSort.Count;
                    }
                    else
					{
						Sort = enSort.CountDesc;
                    }
                }

				SetItemSource();
			}
		}


		private async void OnGroupAdded(object sender, EventArgs e)
        {
			// Creates an empty group of the Player type for PlayerGroupEditPage; OnAppearing
			// reloads the groups when this page is shown again.
			PlayerGroupEditPage page = new PlayerGroupEditPage(new ObjectGroup(ObjectGroup.enGroupType.Player));
			await Navigation.PushAsync(page, false);
		}

		private async void listViewGroups_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			try
			{
				var group = e.Item as ObjectGroup;
				if (group != null)
				{
					await Navigation.PushAsync(new GroupStatsPage(group), false);
				}
			}
			catch (Exception ex)
			{
				Log.WriteError(ex);
			}
		}

		private void SetGroupsItemSource()
		{
			// Groups are listed only for premium users; otherwise, or with no groups, the current
			// ItemsSource is left unchanged.
			if (!NotEmptyGroups || !IsPremium)
			{
				return;
			}

			if (!String.IsNullOrEmpty(searchBarGroups.Text))
			{
				// A group matches if its name contains the search text (ordinal, case-insensitive)
				// or its ObjectString contains it after both are lower-cased; && binds tighter
				// than ||, so the two tests are alternatives and a null or empty value never
				// matches.
				listViewGroups.ItemsSource = groups.Where(g => !String.IsNullOrEmpty(g.Name) && g.Name.Contains(searchBarGroups.Text, StringComparison.OrdinalIgnoreCase) || (!String.IsNullOrEmpty(g.ObjectString) && g.ObjectString.ToLower().Contains(searchBarGroups.Text.ToLower())));
			}
			else
			{
				listViewGroups.ItemsSource = groups;
			}
		}

		private void SearchBarGroups_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Same deferral as the player search, sharing its timer, pendingSearch and lastSearch,
			// but the timer is wired to the group handler.
			if ((lastSearch - DateTime.Now).TotalMilliseconds < 500)
			{
				if (searchTimer == null)
				{
					searchTimer = new System.Timers.Timer(550);
					searchTimer.Elapsed += SearchTimerGroups_Elapsed;
					searchTimer.Start();
				}

				pendingSearch = true;
				return;
			}

			searchTimer.Stop();
			searchTimer.Elapsed -= SearchTimerGroups_Elapsed;
			searchTimer = null;

			pendingSearch = false;
			lastSearch = DateTime.Now;
			SetGroupsItemSource();
		}

		private void SearchTimerGroups_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (pendingSearch)
			{
				// Mirrors the player handler: the timer is dropped and the group rebuild runs on
				// the main thread.
				searchTimer.Stop();
				searchTimer.Elapsed -= SearchTimerGroups_Elapsed;
				searchTimer = null;

				pendingSearch = false;

				Device.BeginInvokeOnMainThread(() =>
				{
					SetGroupsItemSource();
				});
			}
		}

		/// <summary>
		/// Same show and hide thresholds as listViewPlayers_Scrolled, using prevY2,
		/// lastDirectionWasUp2 and the second add button and label.
		/// </summary>
		private async void listViewGroups_Scrolled(object sender, ScrolledEventArgs e)
		{
			if (e.ScrollY > prevY2)
			{
				if (Math.Abs(e.ScrollY - prevY2) > 10)
				{
					if (!lastDirectionWasUp2)
					{
						addButton2.Source = "plus.png";
						await addButton2.TranslateTo(55, 0, 250, Easing.Linear);
						await addButtonText2.FadeTo(0, 10, Easing.Linear);
					}

					lastDirectionWasUp2 = true;
				}
			}
			else if (e.ScrollY < prevY2)
			{
				if (Math.Abs(e.ScrollY - prevY2) > 20)
				{
					if (lastDirectionWasUp2)
					{
						await addButton2.TranslateTo(0, 0, 250, Easing.Linear);
						addButton2.Source = "addBlank.png";

						await addButtonText2.FadeTo(1, 500, Easing.Linear);
					}

					lastDirectionWasUp2 = false;
				}
			}
			prevY2 = e.ScrollY;
		}

		private async void DeleteGroup(object sender, EventArgs e)
		{
			try
			{
				Xamarin.Forms.MenuItem item = sender as Xamarin.Forms.MenuItem;
				if (item != null)
				{
					ObjectGroup group = item.CommandParameter as ObjectGroup;

					if (group != null)
					{
						if (await DisplayAlert("Delete Player Group", "Are you sure you want to delete this player group?", "Yes", "No"))
						{
							// Fetches the player-type rows sharing the tapped group's GroupID and
							// deletes each of them. This local groups shadows the field, hence
							// this.groups below.
							var groups = App.Database.GetObjectGroups(group.GroupID, ObjectGroup.enGroupType.Player);

							foreach(ObjectGroup g in groups)
                            {
								await App.Database.DeleteItemAsync(g);
							}

							// Only the group list is reloaded; the player list is left as it is.
							this.groups = App.Database.GetPlayerGroups();
							OnPropertyChanged("NotEmptyGroups");
							SetGroupsItemSource();
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.WriteError(ex);
			}
		}

		/// <summary>
		/// Scroll state for the groups tab, kept separate from the players tab's prevY and
		/// lastDirectionWasUp.
		/// </summary>
		double prevY2 = 0.0;
		bool lastDirectionWasUp2 = false;

		private async void Premium_Clicked(object sender, EventArgs e)
		{
			string msg = "";

			// While the purchase state is unknown, pending, in progress or deferred, it is
			// re-checked through App.CheckPremiumPurchase; in any other state a new purchase is
			// started with the "GroupList" argument.
			if (App.PremiumState == PurchaseState.PaymentPending || App.PremiumState == PurchaseState.Unknown || App.PremiumState == PurchaseState.Purchasing || App.PremiumState == PurchaseState.Deferred)
			{
				msg = await App.CheckPremiumPurchase();
			}
			else
			{
				msg = await App.MakePurchase("GroupList");
			}

			// Only a non-empty message is shown, as a purchase failure.
			if (!String.IsNullOrEmpty(msg))
			{
				await DisplayAlert("Purchase Failed", msg, "OK");
			}

			// Raised in every case so bindings re-read App.IsPremium; the group list itself is not
			// rebuilt here.
			OnPropertyChanged("IsPremium");
		}
	}
}
