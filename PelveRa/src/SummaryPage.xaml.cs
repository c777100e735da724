/*
 * Shows the statistics for one player or one location as a tabbed page: a charts tab, a sortable
 * per-game grid, and edit, delete, view-plays and share actions. LoadStatsData fills the shared
 * Summary and sets isInitialised, and OnCurrentPageChanged does nothing until that flag is set.
 * After that, switching tabs builds only the visible tab, through CreateStatCharts for tab 0 or
 * SetItemSource for tab 1. The flags tab1Loaded and tab2Loaded record which tab is current, and
 * clearing them forces a rebuild. A change of date range clears both flags and reloads, while a
 * pull-to-refresh on one tab marks the other tab stale.
 */
using Plugin.InAppBilling;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using static PelveRa.TagListPage;

namespace PelveRa
{
  public partial class SummaryPage : TabbedPage
  {
    /// <summary>
    /// Checks run in a fixed order: the active-play check, then existing plays, then a
    /// confirmation. Deletion is reached only when nothing references the record, and the page pops
    /// itself afterwards because its object no longer exists.
    /// </summary>
    private async void OnDeleteClicked(object sender, EventArgs e)
    {
      try
      {
        if (Summary.Player != null)
        {
          // An active play is not counted in PlayCount, so its player scores are checked
          // separately for this player's ID.
          if (App.ActivePlay != null && !App.ActivePlay.PlayerScores.IsNullOrEmpty() && App.ActivePlay.PlayerScores.Any(ps => ps.PlayerID == Summary.Player.ID))
          {
            await DisplayAlert("Cannot Delete", "There is an active play using this player. Discard that play first before deleting this player.", "OK");
            return;
          }

          // Returning inside the player branch means a page with a player never reaches the
          // location checks below.
          if (Summary.Player.PlayCount > 0)
          {
            await DisplayAlert("Cannot Delete", "Cannot delete a player who has plays assigned to them.", "OK");
            return;
          }
          if (await DisplayAlert("Delete Player", "Are you sure you want to delete this player?", "Yes", "No"))
          {
            await Summary.Player.Delete();
            await Navigation.PopAsync(false);
          }
          return;
        }

        if (Summary.Location != null)
        {
          // A location has no play count of its own, so its usage is counted from the database
          // after the active-play check.
          if (App.ActivePlay?.Location != null && App.ActivePlay.LocationID == Summary.Location.ID)
          {
            await DisplayAlert("Cannot Delete", "There is an active play using this location. Discard that play first before deleting this location.", "OK");
            return;
          }

          if (App.Database.GetLocationUsage(Summary.Location.ID) > 0)
          {
            await DisplayAlert("Cannot Delete", "Cannot delete a location which has plays assigned to it.", "OK");
            return;
          }

          if (await DisplayAlert("Delete Location", "Are you sure you want to delete this location?", "Yes", "No"))
          {
            await Summary.Location.Delete();
            await Navigation.PopAsync(false);
          }
          return;
        }
      }
      catch (Exception ex)
      {
        Log.WriteError(ex, true);
      }
    }

    private async void OnEditClicked(object sender, EventArgs e)
    {
      try
      {
        // Players leave through the push below, so only a location reaches the rename prompt, and
        // objType then names both the table in the query and the wording of the alerts.
        string objType = "Location";
        if (Summary.Player != null)
        {
          var page = new PlayerEditPage(Summary.Player);
          await Navigation.PushAsync(page, false);
          return;
        }

        // A null result means Cancel was pressed and nothing changes. An empty or blank result is
        // rejected separately below.
        string result = await DisplayPromptAsync("Edit " + objType, "", "OK", "Cancel", objType + " Name", initialValue: Summary.ObjectName);
        if (result != null)
        {
          if (string.IsNullOrWhiteSpace(result))
          {
            await DisplayAlert("No Name", "Please enter a " + objType.ToLower() + " name.", "OK");
            return;
          }
          // The name check ignores case and excludes this record's own ID. For example, entering "
          // home " while another location is named "HOME" gives "home" on both sides and is
          // rejected, but saving this location's own name unchanged passes.
          int exists = DatabaseBase.Database.ExecuteScalar<int>("Select Count(Name) From " + objType + " Where ID <> ? and lower(Name) == ?", Summary.Object.ID, result.Trim().ToLower());
          if (exists > 0)
          {
            await DisplayAlert(objType + " Exists", "A " + objType.ToLower() + " with this name already exists.", "OK");
            return;
          }
          if (Summary.Location != null)
          {
            Summary.Location.Name = result.Trim();
            await Summary.Location.Save();
          }
          else if (Summary.Player != null)
          {
            Summary.Player.Name = result.Trim();
            await Summary.Player.Save();
          }
          // The property change refreshes bindings on ObjectName, and the tab title is copied by
          // hand because it is not bound.
          Summary.OnPropertyChanged("ObjectName");
          Title = Summary.ObjectName;
        }
      }
      catch (Exception ex)
      {
        Log.WriteError(ex, true);
      }
    }

    /// <summary>
    /// Pull-to-refresh on the game grid: it reloads with a forced update and rebuilds the grid. It
    /// then clears tab1Loaded so the charts tab redraws from the new data the next time it is
    /// shown.
    /// </summary>
    private async Task RefreshHIndex()
    {
      await LoadStatsData(true);
      SetItemSource();
      tab1Loaded = false;
      gridPlays.IsRefreshing = false;
    }

    /// <summary>
    /// Pull-to-refresh on the charts tab, the counterpart of RefreshHIndex: it redraws the charts
    /// and marks the game grid stale.
    /// </summary>
    private async Task RefreshSummary()
    {
      await LoadStatsData(true);
      CreateStatCharts();
      tab2Loaded = false;
      pnlSummaryRefresh.IsRefreshing = false;
    }

    /// <summary>
    /// Rebuilds the list of date options and keeps the user's previous choice when it is still
    /// offered, otherwise falls back to the first entry. When the list comes back empty, the
    /// selection is left as it was.
    /// </summary>
    private async Task SetDates()
    {
      needsUpdating = false;
      string sel = Summary.SelectedDateOption;

      await Summary.GetDateRange();

      if (!Summary.DateList.IsNullOrEmpty())
      {
        if (sel != null && Summary.DateList.Contains(sel))
          Summary.SelectedDateOption = sel;
        else
          Summary.SelectedDateOption = Summary.DateList[0];
      }
    }

    /// <summary>
    /// Sorts Summary.GamesList by the current orderBy and binds it to the grid. An empty list hides
    /// the grid and returns before tab2Loaded is set, so each later visit to the tab tries again.
    /// </summary>
    private void SetItemSource()
    {
      if (Summary.GamesList.IsNullOrEmpty())
      {
        gridPlays.IsVisible = false;
        return;
      }
      else
      {
        gridPlays.IsVisible = true;
      }

      // Every order after title breaks ties by SortTitle so equal values keep a stable
      // alphabetical order.
      switch (Summary.orderBy)
      {
        // Title orders have no tie-breaker, because SortTitle is already the key.
        case Summary.enOrderBy.Title:
          Summary.GamesList = Summary.GamesList.OrderBy(g => g.SortTitle).ToList();
          break;
        case Summary.enOrderBy.TitleDesc:
          Summary.GamesList = Summary.GamesList.OrderByDescending(g => g.SortTitle).ToList();
          break;

        case Summary.enOrderBy.PlayerCount:
          Summary.GamesList = Summary.GamesList.OrderBy(g => g.PlayerCount).ThenBy(g => g.SortTitle).ToList();
          break;
        case Summary.enOrderBy.PlayerCountDesc:
          Summary.GamesList = Summary.GamesList.OrderByDescending(g => g.PlayerCount).ThenBy(g => g.SortTitle).ToList();
          break;

        case Summary.enOrderBy.PlayCount:
          Summary.GamesList = Summary.GamesList.OrderBy(g => g.PlayCount).ThenBy(g => g.SortTitle).ToList();
          break;
        case Summary.enOrderBy.PlayCountDesc:
          Summary.GamesList = Summary.GamesList.OrderByDescending(g => g.PlayCount).ThenBy(g => g.SortTitle).ToList();
          break;

        case Summary.enOrderBy.LocationCount:
          Summary.GamesList = Summary.GamesList.OrderBy(g => g.LocationCount).ThenBy(g => g.SortTitle).ToList();
          break;
        case Summary.enOrderBy.LocationCountDesc:
          Summary.GamesList = Summary.GamesList.OrderByDescending(g => g.LocationCount).ThenBy(g => g.SortTitle).ToList();
          break;

        case Summary.enOrderBy.WinCount:
          Summary.GamesList = Summary.GamesList.OrderBy(g => g.WinCount).ThenBy(g => g.SortTitle).ToList();
          break;
        case Summary.enOrderBy.WinCountDesc:
          Summary.GamesList = Summary.GamesList.OrderByDescending(g => g.WinCount).ThenBy(g => g.SortTitle).ToList();
          break;

        case Summary.enOrderBy.WinPct:
          Summary.GamesList = Summary.GamesList.OrderBy(g => g.WinPct).ThenBy(g => g.SortTitle).ToList();
          break;
        case Summary.enOrderBy.WinPctDesc:
          Summary.GamesList = Summary.GamesList.OrderByDescending(g => g.WinPct).ThenBy(g => g.SortTitle).ToList();
          break;

        case Summary.enOrderBy.Duration:
          // With DurationStringToggle on, the sort key is total time played rather than the
          // average. A game averaging 30 with 4 plays plus 2 expansion plays scores 30 × 6 = 180
          // and sorts above one averaging 60 over 2 plays, which scores 120.
          if (Summary.DurationStringToggle)
            Summary.GamesList = Summary.GamesList.OrderBy(g => g.AverageDuration * (g.PlayCount + g.ExpansionPlayCount)).ThenBy(g => g.SortTitle).ToList();
          else
            Summary.GamesList = Summary.GamesList.OrderBy(g => g.AverageDuration).ThenBy(g => g.SortTitle).ToList();
          break;
        case Summary.enOrderBy.DurationDesc:
          if (Summary.DurationStringToggle)
            Summary.GamesList = Summary.GamesList.OrderByDescending(g => g.AverageDuration * (g.PlayCount + g.ExpansionPlayCount)).ThenBy(g => g.SortTitle).ToList();
          else
            Summary.GamesList = Summary.GamesList.OrderByDescending(g => g.AverageDuration).ThenBy(g => g.SortTitle).ToList();
          break;

        case Summary.enOrderBy.AvgScore:
          Summary.GamesList = Summary.GamesList.OrderBy(g => g.AverageScore).ThenBy(g => g.SortTitle).ToList();
          break;
        case Summary.enOrderBy.AvgScoreDesc:
          Summary.GamesList = Summary.GamesList.OrderByDescending(g => g.AverageScore).ThenBy(g => g.SortTitle).ToList();
          break;

        case Summary.enOrderBy.HighScore:
          Summary.GamesList = Summary.GamesList.OrderBy(g => g.HighScore).ThenBy(g => g.SortTitle).ToList();
          break;
        case Summary.enOrderBy.HighScoreDesc:
          Summary.GamesList = Summary.GamesList.OrderByDescending(g => g.HighScore).ThenBy(g => g.SortTitle).ToList();
          break;
      }

      // The h-index line is drawn only in the play-count-descending order, the one order in which
      // row position can be compared with play count.
      Summary.GamesList.ForEach(g => g.ShowHIndexLine = Summary.orderBy == Summary.enOrderBy.PlayCountDesc);

      gridPlays.ItemsSource = Summary.GamesList;
      tab2Loaded = true;
    }

    private void SetTapGestures()
    {
      pnlSummaryRefresh.Command = new Command(async () => await RefreshSummary());
      gridPlays.RefreshCommand = new Command(async () => await RefreshHIndex());
      // Each row template receives the grid and this page through parentValues.
      gridPlays.ItemTemplate = new DataTemplate(new GameRowTemplate { parentValues = new object[] { gridPlays, this } }.LoadDataTemplate);
    }

    /// <summary>
    /// Tints the h-index legend labels with App.colors, using a stronger alpha on a dark theme: 0.4
    /// instead of 0.2.
    /// </summary>
    private void SetHIndexLabels()
    {
      double abs = .2;
      if (Application.Current.RequestedTheme == OSAppTheme.Dark)
        abs = .4;

      lbl5.BackgroundColor = App.colors[0].MultiplyAlpha(abs);
      lbl10.BackgroundColor = App.colors[1].MultiplyAlpha(abs);
      lbl25.BackgroundColor = App.colors[2].MultiplyAlpha(abs);
      lbl50.BackgroundColor = App.colors[5].MultiplyAlpha(abs);
      lbl100.BackgroundColor = App.colors[6].MultiplyAlpha(abs);
    }

    /// <summary>
    /// Each header toggles between the two directions of its column. Coming from any other column,
    /// the first click sorts descending.
    /// </summary>
    private void LocationCountHeaderClicked(object sender, EventArgs e)
    {
      if (Summary.orderBy == Summary.enOrderBy.LocationCountDesc)
        Summary.orderBy = Summary.enOrderBy.LocationCount;
      else
        Summary.orderBy = Summary.enOrderBy.LocationCountDesc;
      SetItemSource();
    }

    /// <summary>
    /// Title is the exception: coming from another column, the first click sorts A to Z, and only a
    /// second click reverses it.
    /// </summary>
    private void GameHeaderClicked(object sender, EventArgs e)
    {
      if (Summary.orderBy == Summary.enOrderBy.Title)
        Summary.orderBy = Summary.enOrderBy.TitleDesc;
      else
        Summary.orderBy = Summary.enOrderBy.Title;
      SetItemSource();
    }

    private void PlayCountHeaderClicked(object sender, EventArgs e)
    {
      if (Summary.orderBy == Summary.enOrderBy.PlayCountDesc)
        Summary.orderBy = Summary.enOrderBy.PlayCount;
      else
        Summary.orderBy = Summary.enOrderBy.PlayCountDesc;
      SetItemSource();
    }

    private void PlayerCountHeaderClicked(object sender, EventArgs e)
    {
      if (Summary.orderBy == Summary.enOrderBy.PlayerCountDesc)
        Summary.orderBy = Summary.enOrderBy.PlayerCount;
      else
        Summary.orderBy = Summary.enOrderBy.PlayerCountDesc;
      SetItemSource();
    }

    private void WinPctHeaderClicked(object sender, EventArgs e)
    {
      if (Summary.orderBy == Summary.enOrderBy.WinPctDesc)
        Summary.orderBy = Summary.enOrderBy.WinPct;
      else
        Summary.orderBy = Summary.enOrderBy.WinPctDesc;
      SetItemSource();
    }

    private void WinCountHeaderClicked(object sender, EventArgs e)
    {
      if (Summary.orderBy == Summary.enOrderBy.WinCountDesc)
        Summary.orderBy = Summary.enOrderBy.WinCount;
      else
        Summary.orderBy = Summary.enOrderBy.WinCountDesc;
      SetItemSource();
    }

    private void AverageScoreHeaderClicked(object sender, EventArgs e)
    {
      if (Summary.orderBy == Summary.enOrderBy.AvgScoreDesc)
        Summary.orderBy = Summary.enOrderBy.AvgScore;
      else
        Summary.orderBy = Summary.enOrderBy.AvgScoreDesc;
      SetItemSource();
    }

    private void HighScoreHeaderClicked(object sender, EventArgs e)
    {
      if (Summary.orderBy == Summary.enOrderBy.HighScoreDesc)
        Summary.orderBy = Summary.enOrderBy.HighScore;
      else
        Summary.orderBy = Summary.enOrderBy.HighScoreDesc;
      SetItemSource();
    }

    private void DurationCountHeaderClicked(object sender, EventArgs e)
    {
      if (Summary.orderBy == Summary.enOrderBy.DurationDesc)
        Summary.orderBy = Summary.enOrderBy.Duration;
      else
        Summary.orderBy = Summary.enOrderBy.DurationDesc;
      SetItemSource();
    }

    private async void Summary_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Choosing "Custom" opens the range popup first; the reload below runs only after the popup
      // returns a range, from the DateDisplay change that setting SelectedDateTo raises.
      if (e.PropertyName.Equals("SelectedDateOption") && Summary.SelectedDateOption == "Custom")
      {
        var result = await Navigation.ShowPopupAsync(new Popups.CustomDateRange(Summary.SelectedDate, Summary.SelectedDateTo, Summary.EarliestDate.Year)) as Popups.DateRange;
        if (result != null)
        {
          // A blank start falls back to the earliest date with data, and a blank end falls back to
          // now. An end on or before the start is pushed to one day after the start, so the range
          // always spans at least one day.
          if (result.StartDate == DateTime.MinValue)
            result.StartDate = Summary.EarliestDate;
          Summary.SelectedDate = result.StartDate;
          if (result.EndDate == DateTime.MinValue)
            result.EndDate = DateTime.Now;
          if (result.EndDate <= result.StartDate)
            result.EndDate = result.StartDate.AddDays(1);
          Summary.SelectedDateTo = result.EndDate;
        }
        else
        {
          // Cancelling the popup reverts to "All". That assignment raises SelectedDateOption again
          // with a value other than "Custom", so the popup does not reopen.
          Summary.SelectedDateOption = "All";
          return;
        }
      }

      if (e.PropertyName.Equals("DateDisplay"))
      {
        if (Summary.SelectedDateOption != null)
        {
          // Both tabs are marked stale before the reload, so OnCurrentPageChanged rebuilds the
          // visible tab now and the other tab when it is next shown.
          tab1Loaded = false;
          tab2Loaded = false;
          await LoadStatsData(false);
          OnCurrentPageChanged();
        }
      }
    }

    private async void ViewPlays_Clicked(object sender, EventArgs e)
    {
      try
      {
        // The play list receives the summarised object and the full set of play IDs behind these
        // stats.
        var page = new PlayListPage(Summary.Object, Summary.FullPlayIDs);
        await Navigation.PushAsync(page, false);
      }
      catch (Exception ex)
      {
        Log.WriteError(ex, true);
      }
    }

    private async Task LoadStatsData(bool forceUpdate)
    {
      try
      {
        // Every loader spins here. Only the grid loader is stopped in this method; the chart
        // loaders stay on until CreateStatCharts builds the charts or finds no data.
        chartDaysOfWeekLoader.IsRunning = true;
        chartLocationsLoader.IsRunning = true;
        gridPlaysLoader.IsRunning = true;
        chartLastMonthLoader.IsRunning = true;
        chartDaysBetweenLoader.IsRunning = true;
        chartPlayersLoader.IsRunning = true;

        var token = cancellationToken.Token;
        // Cancelling the previous source signals any earlier load still holding its token. This
        // load gets the token of the new source, so a rapid second reload supersedes the first.
        cancellationToken.Cancel();
        cancellationToken = new CancellationTokenSource();

        // With no tag list page open, tag filtering defaults to Any.
        TagListPage.enAnyAll tagStatus = TagListPage.enAnyAll.Any;

        if (tagListPage != null)
        {
          tagStatus = tagListPage.AnyAll;
        }

        await Summary.LoadStats(forceUpdate, cancellationToken.Token, tagStatus);

        if (Summary.PlayerCount == 0)
        {
          // With no player count to show, the location label and value move into columns 0 and 1
          // instead of 2 and 3.
          Grid.SetColumn(lblLocation, 0);
          Grid.SetColumn(imgLocation, 0);
          Grid.SetColumn(lblLocationVal, 1);
        }
        else
        {
          Grid.SetColumn(lblLocation, 2);
          Grid.SetColumn(imgLocation, 2);
          Grid.SetColumn(lblLocationVal, 3);
        }
        gridPlaysLoader.IsRunning = false;
      }
      catch (Exception ex)
      {
        Log.WriteError(ex, true);
      }
      finally
      {
        // Set in finally so that tab switching is enabled even when the load fails.
        isInitialised = true;
      }
    }

    public void CreateStatCharts()
    {
      try
      {
        // Without data, no charts are built and tab1Loaded stays false. The spinners are stopped
        // by hand, because chart creation would otherwise have stopped them.
        if (Summary.HasData)
        {
          CreateLastMonthPlaysChart();
          CreateDaysOfWeekPieChart();
          CreateLocationsPieChart();
          CreatePlayersChart();
          CreatePlayerCountPieChart();
          CreateDaysBetweenChart();
          tab1Loaded = true;
        }
        else
        {
          chartDaysOfWeekLoader.IsRunning = false;
          chartLocationsLoader.IsRunning = false;
          gridPlaysLoader.IsRunning = false;
          chartLastMonthLoader.IsRunning = false;
          chartDaysBetweenLoader.IsRunning = false;
          chartPlayersLoader.IsRunning = false;
          chartDaysBetween.IsVisible = false;
        }
      }
      catch (Exception ex)
      {
        Log.WriteError(ex, true);
      }
    }

    protected override void OnCurrentPageChanged()
    {
      // Before the first stats load finishes, the base handler is skipped as well, so no tab
      // builds from an empty Summary.
      if (!isInitialised)
        return;

      base.OnCurrentPageChanged();
      int index = this.Children.IndexOf(this.CurrentPage);

      switch (index)
      {
        // Tab 0 holds the charts and tab 1 the game grid. Any other tab needs no lazy build.
        case 0: // Stats
          if (!tab1Loaded)
            CreateStatCharts();
          break;
        case 1:
          if (!tab2Loaded)
            SetItemSource();
          break;
      }
    }

    private async void ShareClicked(object sender, EventArgs e)
    {
      // The share button is hidden while ShareFile runs, so it cannot be pressed again until the
      // share completes.
      shareIndicator.IsRunning = shareIndicator.IsVisible = true;
      btnShare.IsVisible = false;
      await ShareFile();
      shareIndicator.IsRunning = shareIndicator.IsVisible = false;
      btnShare.IsVisible = true;
    }
  }
}
