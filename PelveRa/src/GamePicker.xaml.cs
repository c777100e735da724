/*
 * Narrows the game collection by duration, player count, play type, game type, ownership and tags,
 * then picks one remaining game at random and shows it on a wheel picker, weighted by each game's
 * PickerVote. Most filter setters call UpdateSpinner when their value changes; it rebuilds Games
 * from a copy of fullList and ends by calling Spin. Spin draws a number in hundredths of the total
 * vote, and SetSpinnerIndex maps that number back to a game. Pages for tags, a hand-edited list or
 * a saved list are kept in fields while open, and OnAppearing reads their results when the user
 * returns, then clears those references. The chosen game can start a new play, with a prompt first
 * if another play is already active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.InAppBilling;
using Vapolia.WheelPickerCore;
using Vapolia.WheelPickerForms;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class GamePicker : ContentPage
  {
    /// <summary>
    /// Kept only while the child page is open so OnAppearing can read its SelectedGames on return;
    /// OnAppearing then clears it.
    /// </summary>
    private GameListPage gameSelect;
    private SavedPlayListPage savedPlayListPage;
    private TagListPage tagListPage;
    /// <summary>
    /// Set when the tag page is pushed, so OnAppearing refilters only if that page reports a
    /// change.
    /// </summary>
    private bool tagsOpened;
    /// <summary>
    /// Stays null until the tags button is first pressed; the same list instance is then handed to
    /// each new TagListPage.
    /// </summary>
    private List<Tag> filteredTags;

    /// <summary>
    /// Group taken from a saved list and passed on to GameListPage; UpdateSpinner drops it whenever
    /// the filters rebuild the wheel.
    /// </summary>
    private ObjectGroup loadedList;
    /// <summary>
    /// Set by the RefreshGames message; the reload waits until the next OnAppearing.
    /// </summary>
    private bool needsUpdating;

    private Game chosenGame;
    private int duration;
    private int minDuration;
    private int maxDuration;
    private int? players;
    private bool exactPlayCount;
    private int playType;
    private int gameType;
    private bool singleGame;
    private bool excludeUnowned;
    /// <summary>
    /// All games from the database, with ScoreSheets cleared after loading; UpdateSpinner fills
    /// ScoreSheets on demand and caches them on these objects.
    /// </summary>
    private List<Game> fullList;

    public Game ChosenGame
    {
      get { return chosenGame; }
      set { if (value != chosenGame) { chosenGame = value; OnPropertyChanged(); } }
    }
    public System.Collections.ObjectModel.ObservableCollection<object> Games { get; set; }
    public int Duration
    {
      get { return duration; }
      // Also raises DurationEnum, because that property is derived from this value.
      set { if (value != duration) { duration = value; OnPropertyChanged(); OnPropertyChanged(nameof(DurationEnum)); UpdateSpinner(); } }
    }
    public enDuration DurationEnum
    {
      // Enum.Parse accepts the numeric string, so a Duration of 3 becomes "3" and then Medium.
      get { return (enDuration)Enum.Parse(typeof(enDuration), Duration.ToString(), true); }
      set { Duration = (int)value; }
    }
    public int MinDuration
    {
      get { return minDuration; }
      set { if (value != minDuration) { minDuration = value; OnPropertyChanged(); UpdateSpinner(); } }
    }
    public int MaxDuration
    {
      get { return maxDuration; }
      set { if (value != maxDuration) { maxDuration = value; OnPropertyChanged(); UpdateSpinner(); } }
    }
    public int? Players
    {
      get { return players; }
      set { if (value != players) { players = value; OnPropertyChanged(); UpdateSpinner(); } }
    }
    public bool ExactPlayCount
    {
      get { return exactPlayCount; }
      set { if (value != exactPlayCount) { exactPlayCount = value; OnPropertyChanged(); UpdateSpinner(); } }
    }
    public int PlayType
    {
      get { return playType; }
      set { if (value != playType) { playType = value; OnPropertyChanged(); UpdateSpinner(); } }
    }
    public enType PlayTypeEnum
    {
      get { return (enType)Enum.Parse(typeof(enType), playType.ToString(), true); }
      // Writes the backing field directly, so this setter raises no notification and does not
      // refilter.
      set { playType = (int)value; }
    }
    public int GameType
    {
      get { return gameType; }
      set { if (value != gameType) { gameType = value; OnPropertyChanged(); UpdateSpinner(); } }
    }
    public enGameType GameTypeEnum
    {
      get { return (enGameType)Enum.Parse(typeof(enGameType), gameType.ToString(), true); }
      // Like PlayTypeEnum, this bypasses the GameType setter and so triggers no refilter.
      set { gameType = (int)value; }
    }
    public bool SingleGame
    {
      get { return singleGame; }
      // Only the layout bindings are refreshed here; UpdateSpinner itself sets this value, so the
      // setter does not refilter.
      set { if (value != singleGame) { singleGame = value; OnPropertyChanged(); OnPropertyChanged(nameof(SpinnerHeight)); OnPropertyChanged(nameof(ShowSpinner)); } }
    }
    public bool ExcludeUnowned
    {
      get { return excludeUnowned; }
      set { if (value != excludeUnowned) { excludeUnowned = value; OnPropertyChanged(); UpdateSpinner(); } }
    }
    /// <summary>
    /// Rows are 35 high. A single game uses one row, up to six games scale with the count (4 games
    /// give 140, none give 0), and seven or more are capped at 230.
    /// </summary>
    public double SpinnerHeight
    {
      get
      {
        if (SingleGame)
          return 35;

        if (Games.Count <= 6)
          return 35 * Games.Count;

        return 230;
      }
    }
    public bool ShowSpinner
    {
      get
      {
        if (!SingleGame && !Games.IsNullOrEmpty())
          return true;

        return false;
      }
    }
    public bool IsPremium
    {
      get { return App.IsPremium; }
    }

    /// <summary>
    /// Games must exist before UpdateSpinner runs, because SpinnerHeight and ShowSpinner read it.
    /// </summary>
    public GamePicker()
    {
      InitializeComponent();

      if (App.IsASmallDevice)
      {
        btnCustom.WidthRequest = 160;
      }

      fullList = App.Database.GetGamesWithPlayDetails();
      fullList.ForEach(g => g.ScoreSheets = null);
      Games = new System.Collections.ObjectModel.ObservableCollection<object>();

      BindingContext = this;
      spinner.BindingContext = this;

      UpdateSpinner();

      OnPropertyChanged(nameof(SpinnerHeight));
      OnPropertyChanged(nameof(ShowSpinner));

      // Only marks the cached list as stale; the page does not reload while it is hidden.
      MessagingCenter.Subscribe<MainPage>(this, "RefreshGames", (sender) =>
      {
        needsUpdating = true;
      });
    }

    /// <summary>
    /// Shared by every instance of the page.
    /// </summary>
    private static Random r = new Random();
    /// <summary>
    /// Exceptions are swallowed, so a failed spin leaves the previous choice and wheel position in
    /// place.
    /// </summary>
    private void Spin()
    {
      try
      {
        if (Games.IsNullOrEmpty())
          return;

        if (SingleGame)
        {
          SetSpinnerIndex(0);
        }
        else
        {
          double totalVotes = 0;
          foreach (Game g in Games)
          {
            totalVotes += g.PickerVote;
          }

          // Draws an integer in hundredths of a vote, with the upper bound excluded. Votes of 1
          // and 2 give r.Next(0, 300): 0–99 picks the first game and 100–299 the second. If all
          // votes are zero, the draw is 0 and SetSpinnerIndex finds no game.
          int spinnerIndex = r.Next(0, (int)(totalVotes * 100));
          SetSpinnerIndex(spinnerIndex);

          // The two platforms get different spin counts for the wheel animation; the weighted pick
          // is already made by this point.
          if (Device.RuntimePlatform == Device.iOS)
            spinner.Spin(Games.Count, 0);
          else
            spinner.Spin(Games.Count * 10, 0);
        }
      }
      catch
      {
      }

    }

    /// <summary>
    /// Walks Games, adding each game's vote in hundredths to a running total, and chooses the first
    /// game whose total exceeds index. If none does, ChosenGame keeps its current value. IndexOf
    /// then returns -1 for a null choice.
    /// </summary>
    private void SetSpinnerIndex(int index)
    {
      try
      {
        int total = 0;
        foreach (Game g in Games)
        {
          total += (int)(g.PickerVote * 100);
          if (index < total)
          {
            ChosenGame = g;
            break;
          }
        }

        List<int> selected = new List<int> { Games.IndexOf(ChosenGame) };
        spinner.SelectedItemsIndex = new IntegerList(selected);
      }
      catch
      {

      }
    }

    /// <summary>
    /// Resets the choice and any loaded list, filters a copy of fullList (tags first, then the
    /// per-game criteria), publishes the result as Games, and spins. Errors are logged rather than
    /// thrown.
    /// </summary>
    private void UpdateSpinner()
    {
      try
      {
        ChosenGame = null;
        loadedList = null;

        List<Game> useList = new List<Game>(fullList);

        int tagsFiltered = 0;

        // Tag filtering applies only after the tag page has supplied tags.
        if (!filteredTags.IsNullOrEmpty())
        {
          if (filteredTags.Any(t => t.Selection == Tag.enSelection.Show))
          {
            // Runs backwards so that RemoveAt does not shift games that have not yet been checked.
            for (var i = useList.Count - 1; i >= 0; i--)
            {
              var game = useList[i];

              // While any Show tag exists, untagged games are always removed.
              if (game.GameTagIDs.IsNullOrEmpty())
              {
                useList.RemoveAt(i);
                continue;
              }

              bool matched = false;
              foreach (var tag in filteredTags.Where(t => t.TagType == Tag.enTagType.Game && t.Selection == Tag.enSelection.Show))
              {
                // In All mode, a single missing shown tag removes the game. matched stays false
                // here, but the Any-only check below keeps the game from being removed twice.
                if (tagListPage != null && tagListPage.AnyAll == TagListPage.enAnyAll.All)
                {
                  if (game.GameTagIDs.Contains(tag.ID))
                    continue;

                  useList.RemoveAt(i);
                  break;
                }

                if (game.GameTagIDs.Contains(tag.ID))
                {
                  matched = true;
                  break;
                }
              }

              // In Any mode, a game is kept only if at least one shown tag matched.
              if (!matched && tagListPage != null && tagListPage.AnyAll == TagListPage.enAnyAll.Any)
                useList.RemoveAt(i);
            }
          }

          if (filteredTags.Any(t => t.Selection == Tag.enSelection.Hide))
          {
            for (var i = useList.Count - 1; i >= 0; i--)
            {
              var game = useList[i];

              // Untagged games can never carry a hidden tag, so they are kept.
              if (game.GameTagIDs.IsNullOrEmpty())
                continue;

              bool allMatched = true;
              foreach (var tag in filteredTags.Where(t => t.TagType == Tag.enTagType.Game && t.Selection == Tag.enSelection.Hide))
              {
                // With hidden tags A and B, a game tagged only A is removed in Any mode but kept
                // in All mode, where it must carry every hidden tag.
                if (tagListPage != null && tagListPage.AnyAll == TagListPage.enAnyAll.Any)
                {
                  if (!game.GameTagIDs.Contains(tag.ID))
                    continue;

                  useList.RemoveAt(i);
                  break;
                }

                if (!game.GameTagIDs.Contains(tag.ID))
                {
                  allMatched = false;
                  break;
                }
              }

              if (allMatched && tagListPage != null && tagListPage.AnyAll == TagListPage.enAnyAll.All)
                useList.RemoveAt(i);
            }
          }
        }

        // Iterates fullList while removing from useList, which avoids changing the collection
        // being enumerated. Each continue skips the remaining checks for a game already removed.
        foreach (Game g in fullList)
        {
          if (useList.Contains(g))
          {
            if (DurationEnum != enDuration.Any)
            {
              // Integer division truncates, so an AverageDuration of 1799 gives 29 (Short) and
              // 3600 gives 60 (Medium, not Long).
              int playDuration = g.AverageDuration / 60;
              switch (DurationEnum)
              {
                case enDuration.Quick:
                  if (playDuration >= 15)
                  { useList.Remove(g); continue; }
                  break;
                case enDuration.Short:
                  if (playDuration < 15 || playDuration >= 30)
                  { useList.Remove(g); continue; }
                  break;
                case enDuration.Medium:
                  if (playDuration < 30 || playDuration > 60)
                  { useList.Remove(g); continue; }
                  break;
                case enDuration.Long:
                  if (playDuration <= 60)
                  { useList.Remove(g); continue; }
                  break;
                case enDuration.Custom:
                  // A zero bound means no limit. An inverted range, such as Min 45 and Max 30,
                  // turns off duration filtering entirely.
                  if (MaxDuration > 0 && MaxDuration < MinDuration)
                    break;

                  if (MaxDuration > 0 && playDuration > MaxDuration)
                  { useList.Remove(g); continue; }
                  if (MinDuration > 0 && playDuration < MinDuration)
                  { useList.Remove(g); continue; }

                  break;
              }
            }

            if (Players.HasValue)
            {
              // For 4 players, a game for 2–5 passes the range test but fails the exact test,
              // which needs both bounds to equal 4.
              if (ExactPlayCount)
              {
                if (g.MinPlayers != Players.Value || g.MaxPlayers != Players.Value)
                { useList.Remove(g); continue; }
              }
              else
              {
                if (g.MinPlayers > Players.Value || g.MaxPlayers < Players.Value)
                { useList.Remove(g); continue; }
              }
            }

            if (PlayTypeEnum != enType.Any)
            {
              // Score sheets are loaded once per game and then cached on the fullList object until
              // fullList is reloaded.
              if (g.ScoreSheets.IsNullOrEmpty())
                g.ScoreSheets = App.Database.GetScoreSheets(new List<int> { g.ID });

              switch (PlayTypeEnum)
              {
                case enType.Coop:
                  // A game with both coop and competitive sheets passes either play type.
                  if (!g.ScoreSheets.Any(ss => ss.IsCoop))
                  { useList.Remove(g); continue; }
                  break;
                case enType.Comp:
                  if (!g.ScoreSheets.Any(ss => !ss.IsCoop))
                  { useList.Remove(g); continue; }
                  break;
              }
            }

            if (GameType != 0)
            {
              // Matching is exact, so Both keeps only games whose own type is Both, not base games
              // and expansions.
              switch (GameTypeEnum)
              {
                case enGameType.Base:
                  if (g.GameTypeEnum != Game.enGameType.Base)
                  { useList.Remove(g); continue; }
                  break;
                case enGameType.Expansion:
                  if (g.GameTypeEnum != Game.enGameType.Expansion)
                  { useList.Remove(g); continue; }
                  break;
                case enGameType.Both:
                  if (g.GameTypeEnum != Game.enGameType.Both)
                  { useList.Remove(g); continue; }
                  break;
              }
            }

            if (!g.IsOwned && ExcludeUnowned)
            {
              useList.Remove(g);
              tagsFiltered++;
            }
          }
        }

        txtSingleGame.Text = "";

        // One match skips the wheel and selects that game directly.
        SingleGame = useList.Count == 1;
        if (SingleGame)
        {
          ChosenGame = useList[0];
          txtSingleGame.Text = "Only a single game matches this filter criteria";
        }
        if (useList.Count == 0)
          txtSingleGame.Text = "No games match this filter criteria";

        // Replaces the collection instead of changing it, so the Games notification is needed for
        // the wheel to rebind.
        Games = new System.Collections.ObjectModel.ObservableCollection<object>(useList);
        OnPropertyChanged(nameof(Games));
        OnPropertyChanged(nameof(SpinnerHeight));
        OnPropertyChanged(nameof(ShowSpinner));

        Spin();
      }
      catch(Exception ex)
      {
        Log.WriteError(ex, false);
      }
    }

    protected override void OnAppearing()
    {
      // A resume consumes the flag and skips the whole refresh, including base.OnAppearing.
      if (App.IsResuming)
      {
        App.IsResuming = false;
        return;
      }

      base.OnAppearing();

      if (needsUpdating)
      {
        fullList = App.Database.GetGamesWithPlayDetails();
        fullList.ForEach(g => g.ScoreSheets = null);
        needsUpdating = false;
      }

      // A list returned from the list editor or a saved list replaces Games as-is, without the
      // filters. If the returned selection is empty, the current Games is kept but still re-spun.
      if (gameSelect != null || savedPlayListPage != null)
      {
        if (gameSelect != null && !gameSelect.SelectedGames.IsNullOrEmpty())
          Games = new System.Collections.ObjectModel.ObservableCollection<object>(gameSelect.SelectedGames);
        else if (savedPlayListPage != null && !savedPlayListPage.SelectedGames.IsNullOrEmpty())
        {
          loadedList = savedPlayListPage.SelectedGroup;
          Games = new System.Collections.ObjectModel.ObservableCollection<object>(savedPlayListPage.SelectedGames);
        }

        txtSingleGame.Text = "";

        SingleGame = Games.Count == 1;
        if (SingleGame)
        {
          ChosenGame = Games[0] as Game;
          txtSingleGame.Text = "Only a single game matches this filter criteria";
        }
        if (Games.Count == 0)
          txtSingleGame.Text = "No games match this filter criteria";

        OnPropertyChanged(nameof(Games));
        OnPropertyChanged(nameof(SpinnerHeight));
        OnPropertyChanged(nameof(ShowSpinner));

        Spin();
      }
      else if (tagsOpened && tagListPage != null && tagListPage.IsChanged())
      {
        UpdateSpinner();
      }

      // Page references and the tag page flag are cleared so that a later appearance does not
      // reapply the same selection.
      tagsOpened = false;
      gameSelect = null;
      savedPlayListPage = null;
    }

    /// <summary>
    /// Set only by the spin button. On iOS it makes the next index-changed event be ignored, so the
    /// wheel's position does not overwrite the weighted choice. On other platforms it is never
    /// cleared.
    /// </summary>
    bool dontUpdateIndex;
    private void buttonSpin_Clicked(object sender, EventArgs e)
    {
      dontUpdateIndex = true;
      Spin();
    }
    private void WheelPicker_SelectedItemIndexChanged(object sender, WheelChangedEventArgs e)
    {
      if (Xamarin.Forms.Device.RuntimePlatform == "iOS" && dontUpdateIndex)
      {
        dontUpdateIndex = false;
        return;
      }

      //iOS seems to sometimes crash here with an IndexOutOfRange error.
      if (e.SelectedItemIndex >= Games.Count)
        ChosenGame = Games[0] as Game;
      else
        ChosenGame = Games[e.SelectedItemIndex] as Game;
    }

    /// <summary>
    /// Does nothing without a chosen game. Popup results other than Discard and GoTo leave the
    /// active play untouched.
    /// </summary>
    private async void NewPlayClicked(object sender, EventArgs e)
    {
      if (ChosenGame == null)
        return;

      try
      {
        if (App.ActivePlay != null)
        {
          var result = await Navigation.ShowPopupAsync(new Popups.ActivePlay(false));

          if (result is Popups.ActivePlay.enActivePlayResult)
          {
            switch ((Popups.ActivePlay.enActivePlayResult)result)
            {
              // Discard throws away the active play and starts a new one for the chosen game. GoTo
              // returns to the existing play instead.
              case Popups.ActivePlay.enActivePlayResult.Discard:
                {
                  // The active play is deleted from the database before the new play page is
                  // built.
                  App.Database.DeleteItem(App.ActivePlay);
                  App.ActivePlay = null;
                  PlayPage newPgp = new PlayPage(ChosenGame);
                  await newPgp.InitialiseAsync(true, true);
                  App.RootPage.NavigateToPlayPage(newPgp);
                  break;
                }
              case Popups.ActivePlay.enActivePlayResult.GoTo:
                {
                  App.MenuPage.ActivePlayClicked(false, true);
                  break;
                }
            }
          }
        }
        else
        {
          PlayPage newPp = new PlayPage(ChosenGame);
          await newPp.InitialiseAsync(true, true);
          App.RootPage.NavigateToPlayPage(newPp);
        }
      }
      catch (Exception ex)
      {
        Log.WriteError(ex, true);
      }
    }

    /// <summary>
    /// Casts each Games item to Game. The page is stored so OnAppearing can take its selection, and
    /// loadedList is passed so the editor knows which saved group is in use.
    /// </summary>
    private async void buttonEditList_Clicked(object sender, EventArgs e)
    {
      List<Game> selectedGames = new List<Game>();
      foreach (Game g in Games)
        selectedGames.Add(g);

      gameSelect = new GameListPage(selectedGames, loadedList);
      await Navigation.PushAsync(gameSelect, false);
    }
    /// <summary>
    /// Only an empty entry is handled here: clearing the text removes the player filter and
    /// triggers a refilter.
    /// </summary>
    private void PlayerCount_TextChanged(object sender, TextChangedEventArgs e)
    {
      if (string.IsNullOrEmpty(e.NewTextValue))
        Players = null;
    }
    private async void Premium_Clicked(object sender, EventArgs e)
    {
      string error = "";

      // Pending purchase states are re-checked instead of starting a second purchase.
      if (App.PremiumState == PurchaseState.PaymentPending ||
        App.PremiumState == PurchaseState.PendingPurchase ||
        App.PremiumState == PurchaseState.Purchasing ||
        App.PremiumState == PurchaseState.Deferred
        )
        error = await App.CheckPremiumPurchase();
      else
        error = await App.MakePurchase("GamePicker");

      if (!string.IsNullOrEmpty(error))
        await DisplayAlert("Purchase Failed", error, "OK");

      // Raised whatever the outcome, since App.IsPremium may have changed either way.
      OnPropertyChanged(nameof(IsPremium));
    }

    private async void HelpCustomList_Clicked(object sender, EventArgs e)
    {
      await DisplayAlert("Custom Game List", "Manually add or remove games from the spinner.\n\n" +
        "Players can also vote on which games to play. Games with more votes " +
        "will have a higher weighting in the spinner.", "OK");
    }

    private async void Load_Click(object sender, EventArgs e)
    {
      // Stored so OnAppearing can load the saved group and its games on return.
      savedPlayListPage = new SavedPlayListPage();
      await Navigation.PushAsync(savedPlayListPage, false);
    }

    private async void btnTags_Clicked(object sender, EventArgs e)
    {
      if (filteredTags == null)
        filteredTags = new List<Tag>();

      // Carries the Any/All choice over from the previous tag page; the first time, it defaults to
      // Any.
      TagListPage.enAnyAll anyAll = TagListPage.enAnyAll.Any;
      if (tagListPage != null)
        anyAll = tagListPage.AnyAll;

      tagListPage = new TagListPage(filteredTags);
      tagListPage.AnyAll = anyAll;
      tagsOpened = true;
      await Navigation.PushAsync(tagListPage, false);
    }

    /// <summary>
    /// Stored in int properties and parsed back by number, so these numeric values must stay in
    /// step with Duration.
    /// </summary>
    public enum enDuration
    {
      Any = 0,
      Quick = 1,
      Short = 2,
      Medium = 3,
      Long = 4,
      Custom = 5,
    }

    /// <summary>
    /// Any is 0, which is why UpdateSpinner skips game-type filtering when GameType is 0.
    /// </summary>
    public enum enGameType
    {
      Any = 0,
      Base = 1,
      Expansion = 2,
      Both = 3,
    }

    public enum enType
    {
      Any = 0,
      Coop = 1,
      Comp = 2,
    }
  }
}
