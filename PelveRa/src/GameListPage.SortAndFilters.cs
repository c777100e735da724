/*
 * Drives the game list page's debounced search, sort selection, select-all toggle, play list
 * saving and filter navigation. A search timer, once elapsed with a search pending, is torn down
 * and then `Update` is run on the main thread; sort changes are saved to preferences before
 * `Update`. The game type and BGG status filter lists are created only while null and passed to a
 * new filter page with a save callback. The tag filter page is rebuilt on each open but carries
 * over the previous page's any/all choice and the same `filteredTags` list.
 */
namespace PelveRa;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Xamarin.Essentials;
using Xamarin.Forms;

public partial class GameListPage : ContentPage
{
    #region Search

    /// <summary>
    /// System.Timers raises Elapsed off the UI thread, so the handler only clears timer state here
    /// and marshals the refresh.
    /// </summary>
    private void SearchTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (pendingSearch)
        {
            // The timer is stopped, unhooked and dropped so that this instance cannot trigger
            // another `Update`.
            searchTimer.Stop();
            searchTimer.Elapsed -= SearchTimer_Elapsed;
            searchTimer = null;
            pendingSearch = false;

            Device.BeginInvokeOnMainThread(() =>
            {
                Update();
            });
        }

        return;
    }

    #endregion

    #region Sort

    private async void Sort_Clicked(object sender, EventArgs e)
    {
        string plast = "Last Play";
        string palpha = "Alphabetical";
        string pcount = "Play Count";

        // Appends ▲ to the label of the current ascending sort or ▼ to the current descending one,
        // so the sheet shows the active choice.
        switch (Sort)
        {
            case enSort.LastPlay:
                plast += " ▲";
                break;
            case enSort.LastPlayDesc:
                plast += " ▼";
                break;
            case enSort.Alpha:
                palpha += " ▲";
                break;
            case enSort.AlphaDesc:
                palpha += " ▼";
                break;
            case enSort.Count:
                pcount += " ▲";
                break;
            case enSort.CountDesc:
                pcount += " ▼";
                break;
        }

        string s = await DisplayActionSheet("Sort By", "Cancel", null, new string[] { plast, palpha, pcount });
        // Labels may carry an arrow suffix, so options are matched with StartsWith rather than
        // equality.
        if (s != null && s != "Cancel")
        {
            if (s.StartsWith("Last Play"))
            {
                // Last Play and Play Count start descending and switch to ascending only when
                // already descending; Alphabetical starts ascending. For example, from Alpha
                // picking Alphabetical gives AlphaDesc, while from LastPlay picking Last Play
                // gives LastPlayDesc.
                if (Sort == enSort.LastPlayDesc)
                {
                    Sort = enSort.LastPlay;
                }
                else
                {
                    Sort = enSort.LastPlayDesc;
                }
            }
            else if (s.StartsWith("Alphabetical"))
            {
                if (Sort == enSort.Alpha)
                {
                    Sort = enSort.AlphaDesc;
                }
                else
                {
                    Sort = enSort.Alpha;
                }
            }
            else if (s.StartsWith("Play Count"))
            {
                if (Sort == enSort.CountDesc)
                {
                    Sort = enSort.Count;
                }
                else
                {
                    Sort = enSort.CountDesc;
                }
            }

            // Stored as the enum member name under the "GameListSort" key.
            Preferences.Set("GameListSort", Sort.ToString());

            Update();
        }
        return;
    }

    private enSort Sort { get; set; }

    #endregion

    #region Select

    private void ToggleAll_Tapped(object sender, EventArgs e)
    {
        // Selects everything if any game is unselected; only when all are selected does a tap
        // clear them. With an empty list `Any` is false, so the clear branch runs and
        // `allSelected` becomes false.
        if (games.Any(g => g.Selected == false))
        {
            games.ForEach(g => g.Selected = true);
            allSelected = true;
            // Notifies bindings on "ImgSource" so the toggle image can refresh.
            OnPropertyChanged("ImgSource");
        }
        else
        {
            games.ForEach(g => g.Selected = false);
            allSelected = false;
            OnPropertyChanged("ImgSource");
        }

        return;
    }

    #endregion

    #region Play Lists

    private async void SavePlayList_Clicked(object sender, EventArgs e)
    {
        // Whether a list is already loaded decides both the prompt text and the prefilled name.
        string message = (savedList == null ? "Give this play list a name." : "Update the existing play list or change the name to save to a new one.");
        string initial = (savedList == null ? null : savedList.Name);

        // A null result means the prompt was cancelled, and nothing is saved.
        string name = await DisplayPromptAsync("Save Play List", message, "Save", "Cancel", null, -1, null, initial);
        if (name != null)
        {
            if (string.IsNullOrEmpty(name))
            {
                await DisplayAlert("No Name", "Please enter a name.", "OK");
                return;
            }

            // Trimmed, lower-cased comparison, so "Cancel" or " CANCEL " is rejected too.
            if (name.Trim().ToLower() == "cancel")
            {
                await DisplayAlert("Invalid Name", "Play list cannot be named 'cancel'.", "OK");
                return;
            }

            // Only an exact, case-sensitive match overwrites the loaded list; "Weekend" versus
            // "weekend" creates a new play list instead.
            if (savedList != null && string.Equals(savedList.Name, name))
            {
                List<Base> list = new();
                foreach (Game g in SelectedGames)
                {
                    list.Add(g);
                }

                savedList.Save(list);
            }
            else
            {
                ObjectGroup obj = new(ObjectGroup.enGroupType.PlayList)
                {
                    Name = name
                };
                List<Base> list = new();
                foreach (Game g in SelectedGames)
                {
                    list.Add(g);
                }

                obj.Save(list);
            }
        }
    }
    #endregion

    private void Entry_Focused(object sender, FocusEventArgs e)
    {
        Entry entry = sender as Entry;

        if (entry != null)
        {
            // Queued on the dispatcher rather than set inline, so the selection is applied after
            // the focus event returns; a null Text selects zero characters.
            this.Dispatcher.BeginInvokeOnMainThread(() =>
            {
                entry.CursorPosition = 0;
                entry.SelectionLength = (entry.Text != null ? entry.Text.Length : 0);
            });
        }
    }

    private void CreateGameTypeFilters()
    {
        // Built only once, so later openings reuse the same filter objects and any state they
        // hold.
        if (TypeFilters == null)
        {
            TypeFilters = new()
            {
                new ("NotSet") { DisplayName = "Not Set" },
                new ("Base") { Image = "gameTypeBase.png" },
                new ("Expansion") { Image = "gameTypeExpansion.png" },
                new ("Both") { Image = "gameTypeBoth.png" }
            };
        }
    }

    private void GameTypeFilter_Clicked(object sender, EventArgs e)
    {
        CreateGameTypeFilters();

        // A fresh filter page is created per click, and the selection result goes through
        // `SaveTypes`.
        typeFilterScreen = new(TypeFilters, false, SaveTypes);
        Navigation.PushAsync(typeFilterScreen, true);
    }

    private void CreateBGGStatusFilters()
    {
        if (BGGFilters == null)
        {
            BGGFilters = new()
            {
                new (Game.enBGGStatus.IsOwned, "Owned"),
                new (Game.enBGGStatus.NotOwned, "Not Owned"),
                new (Game.enBGGStatus.PrevOwned, "Previously Owned"),
                new (Game.enBGGStatus.ForTrade, "For Trade"),
                new (Game.enBGGStatus.WantinTrade, "Want In Trade"),
                new (Game.enBGGStatus.WantToPlay, "Want To Play"),
                new (Game.enBGGStatus.WantToBuy, "Want To Buy"),
                new (Game.enBGGStatus.Preordered, "Preordered"),
                new (Game.enBGGStatus.WishList, "Wishlist")
            };
        }
    }

    private void BGGStatusFilter_Clicked(object sender, EventArgs e)
    {
        CreateBGGStatusFilters();

        // Shares the `typeFilterScreen` field with the game type filter but reports back through
        // `SaveStatus`.
        typeFilterScreen = new(BGGFilters, false, SaveStatus);
        Navigation.PushAsync(typeFilterScreen, true);
    }

    private void Filter_Clicked(object sender, EventArgs e)
    {
        // Toggles the filter panel and swaps the expand/collapse icon to match.
        pnlFilters.IsVisible = !pnlFilters.IsVisible;

        if (pnlFilters.IsVisible)
        {
            expandImg.Source = "collapse.png";
        }
        else
        {
            expandImg.Source = "expand.png";
        }
    }

    private async void TagFilter_Clicked(object sender, EventArgs e)
    {
        // The same tag list instance is handed to every new tag page, so selections persist
        // between openings.
        if (filteredTags == null)
        {
            filteredTags = new();
        }

        // Any is the default for the first opening; after that the previous page's setting is
        // copied.
        TagListPage.enAnyAll anyAll = TagListPage.enAnyAll.Any;

        if (tagListPage != null)
        {
            anyAll = tagListPage.AnyAll;
        }

        tagListPage = new(filteredTags);
        tagListPage.AnyAll = anyAll;

        await Navigation.PushAsync(tagListPage, false);
    }
}
