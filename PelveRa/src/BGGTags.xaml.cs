/*
 * Lists tags fetched through BGG for one game, or for every game in the database, and lets the
 * user select some and assign them. Update reads games and existing game-tag links from
 * App.Database, passes them to BGG.RetrieveGameTags with a progress reporter, and binds the
 * sorted, optionally filtered result. The full result stays in list, and both selection handlers
 * work on it. Assigning creates Tag records for new names, then builds GameTag links and skips
 * pairs already in existingGameTags. For a single game the links are only added to that game's
 * GameTags in memory; otherwise they are saved and a summary is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Timers;
using PelveRa.Data;

namespace PelveRa
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class BGGTags : ContentPage
	{
		List<BGGTag> list = new List<BGGTag>();
		List<Game> games;
		Game game;
		List<GameTag> existingGameTags;
		/// <summary>
		/// Bound through ImgSource, so every change is followed by OnPropertyChanged("ImgSource").
		/// </summary>
		bool allSelected = false;
        bool pendingSearch = false;

        /// <summary>
        /// lastSearch, searchTimer and pendingSearch together delay searching while the user is
        /// typing.
        /// </summary>
        DateTime lastSearch = DateTime.Now;
        Timer searchTimer;

        public string ImgSource => allSelected ? "Icon_m.png" : "silhouette.png";

		public BGGTags()
		{
			InitializeComponent();

			BindingContext = this;
		}

		public BGGTags (Game game) : this ()
		{
			this.game = game;
			// With a game given, games is already set, so Update does not load every game.
			games = new List<Game> { game };
		}

		protected override async void OnAppearing()
		{
			if (App.IsResuming) //This is to handle the iOS bug where the internet permission dialog appears on top of the content
            {
				App.IsResuming = false;
				return;
			}

			base.OnAppearing();

			try
			{
				await Update();
			}
			catch (Exception ex)
			{
				lblProgress.IsVisible = false;
				loader.IsRunning = false;
				ex.WriteError(true);
			}
		}

		async ValueTask Update()
		{
			// Progress<T> captures the UI context here, so label updates raised during retrieval
			// run on the main thread.
			var progress = new Progress<string>(percent =>
			{
				lblProgress.Text = percent;
			});

			loader.IsRunning = true;
            lblProgress.IsVisible = true;

			if (games == null)
			{
				games = App.Database.GetGames();
			}

			if (game != null)
			{
				existingGameTags = App.Database.GetGameTags(game.ID);
			}
			else
			{
				existingGameTags = App.Database.GetGameTags();
			}

			list = await BGG.RetrieveGameTags(progress, games, existingGameTags);

			if (list.IsNullOrEmpty())
			{
				listView.IsVisible = false;
				lblProgress.IsVisible = false;
				loader.IsRunning = false;
				return;
			}

			listView.IsVisible = true;

			if (!string.IsNullOrEmpty(searchBar.Text))
            {
				// Existing tags come first, then higher Count, then name. For example, A (exists,
				// 2), B (new, 5) and C (new, 5) give A, B, C. The filter only changes the view;
				// list keeps every tag.
				listView.ItemsSource = list.Where(p => p.Name.Contains(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(r => r.AlreadyExists).ThenByDescending(p => p.Count).ThenBy(p => p.Name);
			}
			else
			{
				listView.ItemsSource = list.OrderByDescending(r => r.AlreadyExists).ThenByDescending(p => p.Count).ThenBy(r => r.Name);
			}

			lblProgress.IsVisible = false;
			loader.IsRunning = false;
		}

        void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
			if (e.Item is BGGTag tag)
            {
				tag.Selected = !tag.Selected;

				// Deselecting any tag clears the select-all state, but selecting the last
				// unselected tag does not set it.
				if (!tag.Selected)
                {
					allSelected = false;
					OnPropertyChanged("ImgSource");
				}
			}
        }

        async void AssignSelected_Clicked(object sender, EventArgs e)
		{
			try
			{
				// Selection is read from list, so tags hidden by the search filter are included if
				// they were selected.
				var selected = list.Where(t => t.Selected).ToList();

				if (selected.Count == 0)
				{
					return;
				}

				((Button)sender).IsEnabled = false;
				lblProgress.Text = "Creating Tags";

                lblProgress.IsVisible = true;
                loader.IsRunning = true;

                var tags = new List<Tag>();

				int counter = 0;

				foreach (var tag in selected)
                {
					// Tags that already exist keep their current Tag; only new names get a Tag
					// created and saved here.
					if (!tag.AlreadyExists)
                    {
						var newTag = new Tag(tag.Name);

						tags.Add(newTag);

						tag.Tag = newTag;
					}

					counter++;
					lblProgress.Text = $"Creating Tags {counter}/{selected.Count}";
				}

				App.Database.SaveItems(tags, true);

				var gameTags = new List<GameTag>();

				counter = 0;
                var totalGames = new HashSet<int>();

                foreach (var tag in selected)
				{
                    foreach (int id in tag.GameIDs)
                    {
						// Links already in the database are skipped, so the same game and tag pair
						// is not saved twice.
						if (!existingGameTags.Any(gt => gt.GameID == id && gt.TagID == tag.Tag.ID))
						{
							gameTags.Add(new GameTag
							{
								GameID = id,
								TagID = tag.Tag.ID
							});

                            if (game != null)
                            {
								if (game.GameTags == null)
                                {
									game.GameTags = new List<Tag>();
								}

								game.GameTags.Add(tag.Tag);
                            }

                            // Counts distinct games: tag X on games 1 and 2 plus tag Y on game 2
                            // gives 2 games.
                            if (!totalGames.Contains(id))
							{
								totalGames.Add(id);
							}
						}
					}

					counter++;
					lblProgress.Text = $"Assigning Tags {counter}/{selected.Count}";
				}

				// For a single game nothing is saved here; the page only updates that game's
				// in-memory GameTags.
				if (game == null)
				{
					App.Database.SaveItems(gameTags, true);

					await DisplayAlert("Game Tags Assigned", $"{selected.Count} game tags have been assigned to {totalGames.Count} games.", "OK");
				}

				await Navigation.PopAsync(false);
			}
			catch (Exception ex)
			{
				ex.WriteError(true);
			}
			finally
			{
				// This also runs after the early return for an empty selection.
				loader.IsRunning = false;
				((Button)sender).IsEnabled = true;
			}
			
		}

		void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if ((lastSearch - DateTime.Now).TotalMilliseconds < 500) //User is typing fast let's wait before processing search.
            {
                if (searchTimer == null)
                {
                    // The first quick keystroke starts a 550 ms timer. Later keystrokes only set
                    // pendingSearch, so a single Update runs when the timer fires.
                    searchTimer = new Timer(550);
                    searchTimer.Elapsed += SearchTimer_Elapsed;
                    searchTimer.Start();
                }

                pendingSearch = true;
                return;
            }

            searchTimer.Stop();
            searchTimer.Elapsed -= SearchTimer_Elapsed;
            searchTimer = null;
            pendingSearch = false;

            lastSearch = DateTime.Now;

            Update();
        }

        private void SearchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (pendingSearch)
            {
                searchTimer.Stop();
                searchTimer.Elapsed -= SearchTimer_Elapsed;
                searchTimer = null;
                pendingSearch = false;

                // System.Timers raises Elapsed on a pool thread, so Update is moved to the main
                // thread, where it touches controls.
                Device.BeginInvokeOnMainThread(() => Update());
            }
        }

        void ToggleAll_Tapped(object sender, EventArgs e)
        {
			if (!allSelected)
            {
				// This changes every tag in list, including tags hidden by the current search
				// filter.
				list.ForEach(t => t.Selected = true);
				allSelected = true;
				OnPropertyChanged("ImgSource");
            }
            else
            {
				list.ForEach(t => t.Selected = false);
				allSelected = false;
				OnPropertyChanged("ImgSource");
			}
			
		}
    }
}
