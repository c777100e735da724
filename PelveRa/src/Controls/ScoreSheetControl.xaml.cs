/*
 * Builds a game score sheet on screen from a Play object, either as a simple list with one row per
 * player or as a grid with one column per player and one row per round. Callers run Initialise
 * first. It stores the play and its flags, loads the sheet data and the game's roles, then picks
 * InitialiseNoRounds or InitialiseRounds. InitialiseRounds calls AddPlayerRounds once for each
 * player, in turn order or team order. The builders share the addedTeams list, so a team's header
 * and shared score cells are created only for its first member. Editable entries are bound two-way
 * to PlayerScore and RoundScore, and the focus handlers select their text and turn cleared text
 * into null scores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace PelveRa.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScoreSheetControl : ContentView
    {
        /// <summary>
        /// The play being shown. Initialise sets it, and every builder and computed property reads
        /// it, so none of them should run before Initialise has stored a play.
        /// </summary>
        private Play play;
        /// <summary>
        /// Roles defined for the play's game, loaded in Initialise. A non-empty list is the only
        /// thing that adds role rows, role labels and role buttons to either layout.
        /// </summary>
        private List<Role> Roles { get; set; }
        /// <summary>
        /// Set by Initialise. It chooses labels, start and first-play markers, and badges when
        /// true, and chooses entries, role buttons and victory tap toggles when false.
        /// </summary>
        private bool readOnly;
        /// <summary>
        /// Used only when ordering players who have teams. Turn order is applied first, with team
        /// as the tie-breaker, only if this is true and every player has a positive TurnOrder.
        /// </summary>
        private bool teamTurnOrder;

        /// <summary>
        /// True only when a play with a score sheet exists and that sheet has rounds. Initialise
        /// uses it to pick between the round grid and the simple list.
        /// </summary>
        public bool ShowRounds
        {
            get { return play != null && play.ScoreSheet != null && play.ScoreSheet.HasRounds; }
        }

        /// <summary>
        /// Recomputed on every read by scanning the player scores. It is true as soon as one player
        /// has a non-empty Team, so one named player turns the whole sheet into team layout.
        /// </summary>
        public bool HasTeams
        {
            get
            {
                if (play != null && play.PlayerScores != null)
                {
                    foreach (PlayerScore pScore in play.PlayerScores)
                    {
                        if (!(String.IsNullOrEmpty(pScore.Team)))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Reads the "CustomScoresheetFont" preference, which defaults to true. When it is true the
        /// family taken from the app resources is returned. Otherwise an empty string is returned.
        /// </summary>
        private string Font
        {
            get
            {
                if (Preferences.Get("CustomScoresheetFont", true))
                {
                    return FONT_FAMILY;
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Bound by the target score label or entry. With no play it reads as 0, and setting it
        /// does nothing.
        /// </summary>
        public decimal TargetScore
        {
            get
            {
                if (play != null)
                {
                    return play.TargetScore;
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                // The value is written only when it differs from the stored one, so setting the
                // same target again raises no change notification and no recalculation.
                if (play != null && play.TargetScore != value)
                {
                    play.TargetScore = value;
                    OnPropertyChanged("TargetScore");
                    // The check guards the [0] index. CalculateVictor is called on the first
                    // player score only, not once for each player.
                    if (!play.PlayerScores.IsNullOrEmpty())
                    {
                        play.PlayerScores[0].CalculateVictor();
                    }
                }
            }
        }

        /// <summary>
        /// True only when the sheet's win condition is TargetScore. It decides whether the target
        /// score input or label is added to the target panel.
        /// </summary>
        public bool ShowTargetScore
        {
            get
            {
                if (play != null && play.ScoreSheet != null && play.ScoreSheet.WinConditionEnum == ScoreSheet.enWinCondition.TargetScore)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Default sizes in device units. The constructor lowers them on small devices, before any
        /// layout is built.
        /// </summary>
        int SCORE_FONT_SIZE = 16;
        int HEADER_FONT_SIZE = 18;
        int ROW_HEIGHT = 30;
        int NOTE_IMG_SIZE = 12;
        int BADGE_IMG_SIZE = 20;
        /// <summary>
        /// Read from the application resources when the control is created. The Font property
        /// returns it only when the custom font preference is on.
        /// </summary>
        string FONT_FAMILY = Application.Current.Resources["fontScoreSheet"].ToString();
        /// <summary>
        /// Zero-height row definitions shared by the header grid and the score grid. In read-only
        /// round layout the first column adds them both, and they are raised to ROW_HEIGHT once any
        /// player earns a badge. Because the same objects sit in both grids, the badge row grows in
        /// both at once.
        /// </summary>
        RowDefinition badgeHeader = new RowDefinition() { Height = 0 };
        RowDefinition badgeRow = new RowDefinition() { Height = 0 };

        /// <summary>
        /// Teams whose header and shared cells are already placed in the current pass. Each layout
        /// pass starts it again as an empty list, and a team is added only after its first member's
        /// controls are built.
        /// </summary>
        List<string> addedTeams = new List<string>();
        public ScoreSheetControl()
        {
            InitializeComponent();

            // Bindings that name no source of their own resolve against this control. That
            // includes the target score entries bound to "TargetScore" and the XAML bindings to
            // ShowRounds and ShowTargetScore.
            BindingContext = this;

            // Small devices get fonts two points smaller, and smaller rows and icons. For example,
            // the header font drops from 18 to 16 and rows drop from 30 to 25.
            if (App.IsASmallDevice)
            {
                SCORE_FONT_SIZE = 14;
                HEADER_FONT_SIZE = 16;
                ROW_HEIGHT = 25;
                NOTE_IMG_SIZE = 10;
                BADGE_IMG_SIZE = 18;
            }
        }

        /// <summary>
        /// Removes the children of the list grid, the header grid and the score grid. Row and
        /// column definitions, the target panels and the stored play are left as they are.
        /// </summary>
        public void Clear()
        {
            grdNoRounds.Children.Clear();

            grdHeaders.Children.Clear();
            grdScoreSheet.Children.Clear();
        }

        /// <summary>
        /// Entry point before any layout. It stores the play and the two flags, makes sure a score
        /// sheet exists, loads the sheet data and the game roles, refreshes the bound properties,
        /// and then builds the matching layout.
        /// </summary>
        public void Initialise(Play play, bool readOnly, bool teamTurnOrder)
        {
            try
            {
                this.play = play;
                this.readOnly = readOnly;
                this.teamTurnOrder = teamTurnOrder;

                // The flags are already stored at this point, but with no play an alert is shown
                // and nothing is built. The alert is not awaited.
                if (play == null)
                {
                    App.RootPage.DisplayAlert("No Play", "The play for this scoresheet seems to no longer exist.", "OK");
                    return;
                }

                // A play with no sheet gets an empty one tied to the same game. This lets LoadData
                // and every later use of play.ScoreSheet go ahead without null checks.
                if (play.ScoreSheet == null)
                {
                    this.play.ScoreSheet = new ScoreSheet { GameID = this.play.GameID };
                }

                // Runs before ShowRounds and the other sheet flags are read below, so the choice
                // of layout is made on the loaded sheet.
                this.play.ScoreSheet.LoadData();

                Roles = App.Database.GetRoles(this.play.GameID);

                // Raised because the play changed under these computed properties. Without these
                // calls, XAML bindings would keep values from before Initialise.
                OnPropertyChanged("ShowRounds");
                OnPropertyChanged("ShowTargetScore");
                OnPropertyChanged("TargetScore");

                // Only one layout is built for each call. The other layout's grids are not cleared
                // here.
                if (ShowRounds)
                {
                    InitialiseRounds();
                }
                else
                {
                    InitialiseNoRounds();

                }
            }
            catch (System.Exception ex)
            {
                // Any failure while loading or building is logged rather than thrown to the
                // caller, so the layout may stay partly built.
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Builds the list layout on grdNoRounds, with one grid row per player. Column 0 holds
        /// winner or loser icons or a team header, column 1 the name and roles, column 2 the total
        /// score, and column 3 the personal and group best badges. Column widths are reset each
        /// time and then widened or collapsed by what gets added.
        /// </summary>
        private void InitialiseNoRounds()
        {
            // The target panel starts with one child. An input is added only while the count is
            // still 1, so calling Initialise again does not stack a second label or entry.
            if (ShowTargetScore && pnlTargetNoRounds.Children.Count == 1)
            {
                if (readOnly)
                {
                    Label lbl = new Label()
                    {
                        HorizontalTextAlignment = TextAlignment.Center,
                        TextColor = Color.Black,
                        FontFamily = Font,
                        FontSize = SCORE_FONT_SIZE
                    };

                    // No BindingContext is set, so the binding resolves through the inherited
                    // context to this control's TargetScore.
                    lbl.SetBinding(Label.TextProperty, "TargetScore", BindingMode.OneWay);

                    pnlTargetNoRounds.Children.Add(lbl);
                }
                else
                {
                    Entry entry = new Entry
                    {
                        Keyboard = Keyboard.Numeric,
                        HorizontalTextAlignment = TextAlignment.Center,
                        WidthRequest = 50,
                        TextColor = Color.Black,
                        BackgroundColor = Color.Transparent,
                        FontFamily = Font,
                        FontSize = SCORE_FONT_SIZE
                    };

                    // This two-way binding goes through the TargetScore setter. Each edit that
                    // changes the value recalculates the victor.
                    entry.SetBinding(Entry.TextProperty, "TargetScore", BindingMode.TwoWay);

                    pnlTargetNoRounds.Children.Add(entry);
                }
            }

            // Earlier children are removed and the widths are reset before rebuilding. The icon
            // column is later widened to 120 for team headers or collapsed for co-op games, and
            // the badge column grows only when badges are added.
            grdNoRounds.Children.Clear();

            colIcon.Width = 30;
            colScore.Width = 80;
            colBadge.Width = 0;

            var rowDef = 0;

            // A missing list is replaced with an empty one that stays stored on the play. An empty
            // list builds no rows.
            if (play.PlayerScores == null)
            {
                play.PlayerScores = new List<PlayerScore>();
            }

            // A copy of the list in its stored order, used when no ordering rule applies. Without
            // teams, a single TurnOrder of 0 keeps the stored order. For example, turn orders 2,
            // 1, 0 leave the players as stored, while 2, 1, 3 sort them to 1, 2, 3.
            List<PlayerScore> scores = play.PlayerScores.ToList();

            // Order by Team, or TurnOrder if there are no teams set
            if (HasTeams)
            {
                if (scores.All(p => p.TurnOrder > 0) && teamTurnOrder)
                {

                    scores = play.PlayerScores.OrderBy(p => p.TurnOrder).ThenBy(p => p.Team).ToList();
                }
                else
                {
                    scores = play.PlayerScores.OrderBy(p => p.Team).ToList();
                }
            }
            else
            {
                if (scores.All(p => p.TurnOrder > 0))
                {
                    scores = play.PlayerScores.OrderBy(p => p.TurnOrder).ToList();
                }
            }

            // Reset so that every team's first member in this pass draws the team header and the
            // shared score entry.
            addedTeams = new List<string>();
            bool isFirst = true;
            foreach (var playerScore in scores)
            {
                // Counts the play's players with the same Team as this one. The team header and
                // the vertical separator span this many rows from the first member's row. For
                // example, a team of three starting at row 2 covers rows 2 to 4.
                int nextPlayerIndex = play.PlayerScores.Count(p => p.Team == playerScore.Team);
                // Co-op sheets get no winner or loser icons and no team icon column.
                if (!play.ScoreSheet.IsCoop)
                {
                    Image imgWinner = new Image()
                    {
                        Source = "win.png",
                        HeightRequest = 24,
                        Margin = 0
                    };

                    Image imgLoser = new Image()
                    {
                        Source = "silhouette.png",
                        HeightRequest = 24,
                        Margin = 0
                    };
                    // The winner icon shows when Victory is true and the loser icon shows when it
                    // is false, so exactly one of the pair is visible. With no winner condition
                    // both stay unbound and are not placed in the grid.
                    if (play.ScoreSheet.WinConditionEnum != ScoreSheet.enWinCondition.NoWinner)
                    {
                        imgWinner.SetBinding(Image.IsVisibleProperty, "Victory", BindingMode.TwoWay);
                        imgWinner.BindingContext = playerScore;

                        if (!readOnly)
                        {
                            // Each tap flips Victory on this player score. The bindings then swap
                            // which icon is visible.
                            imgWinner.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => playerScore.Victory = !playerScore.Victory) });
                        }

                        imgLoser.SetBinding(Image.IsVisibleProperty, "Victory", BindingMode.OneWay, converter: new InverseBooleanConverter());
                        imgLoser.BindingContext = playerScore;

                        if (!readOnly)
                        {
                            imgLoser.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => playerScore.Victory = !playerScore.Victory) });
                        }
                    }
                    /// Use teams if the game set it up that way
                    if (HasTeams && !(addedTeams.Contains(playerScore.Team)))
                    {
                        // Only the first member of each team in this pass gets a team header.
                        // Later members fall through and get no icons of their own.
                        Label lblTeam = new Label()
                        {
                            Text = playerScore.Team,
                            VerticalTextAlignment = TextAlignment.Center,
                            HorizontalTextAlignment = TextAlignment.Center,
                            HorizontalOptions = LayoutOptions.Start,
                            FontAttributes = FontAttributes.Bold,
                            FontFamily = Font,
                            FontSize = HEADER_FONT_SIZE,
                            TextColor = Color.Black,
                            Margin = 0,
                        };

                        StackLayout teamLayout = new StackLayout()
                        {
                            Margin = new Thickness(0, -3, -5, 3),
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand
                        };

                        // With no winner condition the header holds only the team name. Otherwise
                        // the winner and loser icons come before the name, and the whole header
                        // becomes a tap target below.
                        if (play.ScoreSheet.WinConditionEnum == ScoreSheet.enWinCondition.NoWinner)
                        {
                            teamLayout.Children.Add(lblTeam);
                        }
                        else
                        {
                            teamLayout.Children.Add(imgWinner);
                            teamLayout.Children.Add(imgLoser);
                            teamLayout.Children.Add(lblTeam);
                        }

                        // Mark the starting team
                        if (readOnly && String.Equals(play.StartPlayer, playerScore.Team))
                        {
                            // In read-only mode the start marker goes on the team header when the
                            // play's StartPlayer matches the team name.
                            Image imgStartPlayer = new Image()
                            {
                                Source = "SP.png",
                                WidthRequest = NOTE_IMG_SIZE,
                                HeightRequest = NOTE_IMG_SIZE,
                                Margin = 0,
                                HorizontalOptions = LayoutOptions.Start,
                                VerticalOptions = LayoutOptions.Center,
                            };

                            teamLayout.Children.Add(imgStartPlayer);
                        }

                        // Placed in column 0 at the first member's row and spanning every member's
                        // row, so the team name sits beside all of its players.
                        Grid.SetRowSpan(teamLayout, nextPlayerIndex);
                        Grid.SetRow(teamLayout, rowDef);
                        grdNoRounds.Children.Add(teamLayout);

                        if (!(readOnly) && play.ScoreSheet.WinConditionEnum != ScoreSheet.enWinCondition.NoWinner)
                        {
                            teamLayout.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => playerScore.Victory = !playerScore.Victory) });
                        }
                        // Widened so the team name fits. It stays this wide for the rest of the
                        // pass.
                        colIcon.Width = 120;

                        BoxView lineSeparator = new BoxView()
                        {
                            HeightRequest = 1,
                            BackgroundColor = Color.DimGray,
                            VerticalOptions = LayoutOptions.Start
                        };

                        // A horizontal line at the top of the team's first row, spanning four
                        // columns, which marks where each team begins.
                        Grid.SetColumnSpan(lineSeparator, 4);
                        Grid.SetRow(lineSeparator, rowDef);
                        grdNoRounds.Children.Add(lineSeparator);

                        BoxView lineSeparator2 = new BoxView()
                        {
                            WidthRequest = 1,
                            BackgroundColor = Color.DimGray,
                            HorizontalOptions = LayoutOptions.End,
                        };

                        // A vertical line on the right edge of the team header, spanning the
                        // team's rows.
                        Grid.SetRowSpan(lineSeparator2, nextPlayerIndex);
                        Grid.SetRow(lineSeparator2, rowDef);
                        grdNoRounds.Children.Add(lineSeparator2);

                    }
                    // if we are not using teams and this is not a no winner score sheet add the winner/loser icon
                    else if (!(HasTeams) && play.ScoreSheet.WinConditionEnum != ScoreSheet.enWinCondition.NoWinner)
                    {
                        // Without teams, each player's winner and loser icons go in column 0 of
                        // that player's own row.
                        Grid.SetRow(imgLoser, rowDef);
                        Grid.SetRow(imgWinner, rowDef);

                        grdNoRounds.Children.Add(imgLoser);
                        grdNoRounds.Children.Add(imgWinner);
                    }
                }
                else
                {
                    // Co-op sheets collapse the icon column completely.
                    colIcon.Width = 0;
                }

                // Every player gets a name row, whether or not teams are used. Player must be
                // non-null here because its Name is read directly.
                Label playerName = new Label()
                {
                    Text = playerScore.Player.Name,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Start,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.End,
                    FontAttributes = FontAttributes.Bold,
                    FontFamily = Font,
                    Margin = new Thickness(3, 8, 5, 0),
                    FontSize = HEADER_FONT_SIZE,
                    TextColor = Color.Black,
                };

                // Stacked vertically: a horizontal line of the name and its markers, then the role
                // label or the role button under it.
                StackLayout nameLayout = new StackLayout()
                {
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(3)
                };

                StackLayout nameLayout2 = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(0)
                };


                nameLayout2.Children.Add(playerName);
                // The start marker shows when StartPlayer matches the player's own name, and the
                // first-play marker shows when FirstPlay is set. Both appear in read-only mode
                // only.
                if (readOnly)
                {
                    if (String.Equals(play.StartPlayer, playerScore.Player.Name))
                    {
                        Image imgStarter = new Image()
                        {
                            Source = "SP.png",
                            WidthRequest = NOTE_IMG_SIZE,
                            HeightRequest = NOTE_IMG_SIZE,
                            Margin = new Thickness(0, 5, 0, 0),
                            HorizontalOptions = LayoutOptions.Start,
                            VerticalOptions = LayoutOptions.Center,
                        };

                        nameLayout2.Children.Add(imgStarter);
                    }

                    if (playerScore.FirstPlay)
                    {
                        Image imgFirstPlay = new Image()
                        {
                            Source = "firstPlay.png",
                            WidthRequest = NOTE_IMG_SIZE,
                            HeightRequest = NOTE_IMG_SIZE,
                            Margin = new Thickness(0, 5, 0, 0),
                            HorizontalOptions = LayoutOptions.Start,
                            VerticalOptions = LayoutOptions.Center,
                        };

                        nameLayout2.Children.Add(imgFirstPlay);
                    }
                }

                nameLayout.Children.Add(nameLayout2);

                if (readOnly)
                {
                    Label lblRole = new Label
                    {
                        Margin = new Thickness(0, -5),
                        FontSize = SCORE_FONT_SIZE,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        FontFamily = Font,
                        TextColor = Color.Black,
                        LineBreakMode = LineBreakMode.TailTruncation
                    };

                    // Role names are joined with ", ". For example, roles named Spy and Medic
                    // produce "Spy, Medic". With no roles the label text stays unset.
                    if (!playerScore.Roles.IsNullOrEmpty())
                    {
                        string roles = "";
                        foreach (var role in playerScore.Roles)
                        {
                            if (!String.IsNullOrEmpty(roles))
                            {
                                roles += ", ";
                            }

                            roles += role.Name;
                        }

                        lblRole.Text = roles;
                    }

                    // The label is added only when the game defines roles and this player has at
                    // least one.
                    if (!Roles.IsNullOrEmpty() && !String.IsNullOrEmpty(lblRole.Text))
                    {
                        nameLayout.Children.Add(lblRole);
                    }
                }
                else
                {
                    Label lblRole = new Label()
                    {
                        Text = "Role:",
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.Start,
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Center,
                        Margin = new Thickness(0, -5),
                        WidthRequest = 35,
                        LineBreakMode = LineBreakMode.NoWrap,
                        FontFamily = Font,
                        FontSize = SCORE_FONT_SIZE,
                        TextColor = Color.Black
                    };

                    // The caption is bound to RoleDisplayString, so it changes as soon as roles
                    // are changed on the pushed page.
                    Button btnRole = new Button
                    {
                        Margin = new Thickness(0, -5),
                        FontSize = SCORE_FONT_SIZE,
                        FontFamily = Font,
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        TextColor = Color.Black,
                        BackgroundColor = Color.Transparent
                    };

                    btnRole.SetBinding(Button.TextProperty, "RoleDisplayString", BindingMode.OneWay);

                    btnRole.BindingContext = playerScore;
                    // Opens the role list for this player score without a page animation. The role
                    // page works on the same PlayerScore object that the button is bound to.
                    btnRole.Clicked += async (s, ev) =>
                    {
                        RoleListPage p = new RoleListPage(playerScore);
                        await Navigation.PushAsync(p, false);
                    };

                    StackLayout roleLayout = new StackLayout()
                    {
                        Margin = new Thickness(0, -5),
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        Orientation = StackOrientation.Horizontal,
                    };
                    roleLayout.Children.Add(lblRole);
                    roleLayout.Children.Add(btnRole);

                    // When the game has no roles, no role label or button is added, even in edit
                    // mode.
                    if (!Roles.IsNullOrEmpty())
                    {
                        nameLayout.Children.Add(roleLayout);
                    }

                }
                Grid.SetRow(nameLayout, rowDef);
                Grid.SetColumn(nameLayout, 1);

                grdNoRounds.Children.Add(nameLayout);

                // Sheets without points get no score cell, and their score column is collapsed to
                // zero width.
                if (play.ScoreSheet.HasPoints)
                {
                    if (readOnly)
                    {
                        // The text is the total at build time and is not bound, so it changes only
                        // when the layout is rebuilt.
                        Label lblScore = new Label
                        {
                            Margin = new Thickness(-2),
                            VerticalTextAlignment = TextAlignment.Center,
                            HorizontalTextAlignment = TextAlignment.Center,
                            WidthRequest = 70,
                            HorizontalOptions = LayoutOptions.EndAndExpand,
                            FontFamily = Font,
                            FontSize = SCORE_FONT_SIZE,
                            Text = playerScore.TotalScore.ToString(),
                            TextColor = Color.Black
                        };

                        // Add badges
                        StackLayout badgeLayout = new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                        };

                        // Personal best badge: shown when an overall stat is named after this
                        // player and its Best equals this player's total.
                        if (!play.PlayOverallStats.IsNullOrEmpty() &&
                            play.PlayOverallStats.FirstOrDefault(p => p.StatName.Equals(playerScore.Player.Name) &&
                                    p.Best == playerScore.TotalScore) != null)
                        {
                            Image imgBadge = new Image()
                            {
                                Source = "PB.png",
                                WidthRequest = BADGE_IMG_SIZE,
                                HeightRequest = BADGE_IMG_SIZE,
                                Margin = 0
                            };

                            badgeLayout.Children.Add(imgBadge);
                        }

                        // Group best badge: it compares against the lowest Best among the group
                        // stats when the sheet is won by lowest score, and against the highest
                        // Best otherwise.
                        if (!play.PlayGroupStats.IsNullOrEmpty())
                        {
                            decimal? minScore = null;

                            if (play.ScoreSheet.WinConditionEnum == ScoreSheet.enWinCondition.LowestScore)
                            {
                                // For example, group Bests of 12, 30 and 25 give 12 under
                                // LowestScore and 30 under any other condition, and a player whose
                                // total equals that value gets the badge.
                                minScore = (from p in play.PlayGroupStats
                                            select p.Best).Min();
                            }
                            else
                            {
                                minScore = (from p in play.PlayGroupStats
                                            select p.Best).Max();
                            }

                            if (minScore.HasValue && playerScore.TotalScore == minScore.Value)
                            {
                                Image imgBadge = new Image()
                                {
                                    Source = "GB.png",
                                    WidthRequest = BADGE_IMG_SIZE,
                                    HeightRequest = BADGE_IMG_SIZE,
                                    Margin = 0
                                };

                                badgeLayout.Children.Add(imgBadge);
                            }
                        }

                        // The badge column is 25 units for each badge and never shrinks below an
                        // earlier player's need. For example, one badge gives 25, and a later
                        // player with two badges widens it to 50.
                        if (badgeLayout.Children.Count > 0)
                        {
                            colBadge.Width = Math.Max(colBadge.Width.Value, 25 * badgeLayout.Children.Count);

                            Grid.SetRow(badgeLayout, rowDef);
                            Grid.SetColumn(badgeLayout, 3);

                            grdNoRounds.Children.Add(badgeLayout);
                        }

                        Grid.SetRow(lblScore, rowDef);
                        Grid.SetColumn(lblScore, 2);

                        grdNoRounds.Children.Add(lblScore);
                    }
                    else
                    {
                        // An editable total bound two-way to TotalScore, with a numeric keyboard
                        // and a Next return key.
                        Entry entry = new Entry
                        {
                            Margin = new Thickness(0, -6),
                            HorizontalTextAlignment = TextAlignment.Center,
                            Placeholder = "Score",
                            WidthRequest = 70,
                            HorizontalOptions = LayoutOptions.EndAndExpand,
                            Keyboard = Keyboard.Numeric,
                            FontFamily = Font,
                            FontSize = SCORE_FONT_SIZE,
                            ReturnType = ReturnType.Next,
                            TextColor = Color.Black,
                            BackgroundColor = Color.Transparent
                        };

                        // Focusing an entry selects its text, and leaving it empty stores a null
                        // total.
                        entry.Focused += Entry_Focused;
                        entry.Unfocused += Entry_Unfocused;

                        entry.SetBinding(Entry.TextProperty, "TotalScore", BindingMode.TwoWay);
                        entry.BindingContext = playerScore;

                        Grid.SetRow(entry, rowDef);
                        Grid.SetColumn(entry, 2);

                        // A single-score sheet has one shared entry. Only the first player in
                        // order gets it, centered vertically and spanning all player rows. For
                        // example, with four players it spans rows 0 to 3.
                        if (play.ScoreSheet.SingleScore)
                        {
                            // show a single score entry at the start row
                            if (isFirst)
                            {
                                entry.VerticalOptions = LayoutOptions.Center;
                                Grid.SetRowSpan(entry, scores.Count);
                                grdNoRounds.Children.Add(entry);
                            }
                        }
                        else if (HasTeams && !(addedTeams.Contains(playerScore.Team)))
                        {
                            // With teams, only the team's first member gets an entry. Its column
                            // span is the size of the team.
                            Grid.SetColumnSpan(entry, nextPlayerIndex);

                            grdNoRounds.Children.Add(entry);
                        }
                        else if (!HasTeams)
                        {
                            grdNoRounds.Children.Add(entry);
                        }
                    }
                }
                else
                {
                    // Sheets without points collapse the score column.
                    colScore.Width = 0;
                }

                // One grid row per player, in the sorted order.
                rowDef++;

                // The team is recorded only after the player's controls are built. That way every
                // "first of team" check above still sees the team as not yet added.
                if (HasTeams)
                {
                    addedTeams.Add(playerScore.Team);
                }

                isFirst = false;
            }
            // The list grid is shown only after it has been filled.
            grdNoRounds.IsVisible = true;
        }

        /// <summary>
        /// Builds the round layout. grdHeaders holds the left column of row titles and
        /// grdScoreSheet holds one column per player. Both grids get the same row definitions in
        /// the same order so their rows line up. Rows run: an optional team row, the player name
        /// row, an optional role row, one row per round, a totals row, and in read-only mode a
        /// badge row.
        /// </summary>
        private void InitialiseRounds()
        {
            // Uses the same one-child check as the list layout, but on the round layout's own
            // target panel.
            if (ShowTargetScore && pnlTargetRounds.Children.Count == 1)
            {
                if (readOnly)
                {
                    Label lbl = new Label()
                    {
                        HorizontalTextAlignment = TextAlignment.Center,
                        TextColor = Color.Black,
                        FontFamily = Font,
                        FontSize = SCORE_FONT_SIZE
                    };

                    lbl.SetBinding(Label.TextProperty, "TargetScore", BindingMode.OneWay);

                    pnlTargetRounds.Children.Add(lbl);
                }
                else
                {
                    Entry entry = new Entry
                    {
                        Keyboard = Keyboard.Numeric,
                        HorizontalTextAlignment = TextAlignment.Center,
                        FontSize = SCORE_FONT_SIZE,
                        WidthRequest = 50,
                        TextColor = Color.Black,
                        BackgroundColor = Color.Transparent,
                        FontFamily = Font
                    };

                    entry.SetBinding(Entry.TextProperty, "TargetScore", BindingMode.TwoWay);

                    pnlTargetRounds.Children.Add(entry);
                }
            }

            // Children and definitions are replaced before rebuilding. AddPlayerRounds counts the
            // existing columns to find its own, so it needs the column list to start empty.
            grdHeaders.Children.Clear();
            grdHeaders.RowDefinitions = new RowDefinitionCollection();

            grdScoreSheet.Children.Clear();
            grdScoreSheet.ColumnDefinitions = new ColumnDefinitionCollection();
            grdScoreSheet.RowDefinitions = new RowDefinitionCollection();

            var rowDef = 0;

            // With teams, an extra top row holds the team headers.
            if (HasTeams)
            {
                grdScoreSheet.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });
                grdHeaders.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });
            }

            // The player name row, present in every round layout.
            grdScoreSheet.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });
            grdHeaders.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });

            // An empty spacer in the header column, across from the name row and, with teams, the
            // team row.
            Label lblBlank = new Label()
            {
                Text = "",
                Margin = new Thickness(0, 0, -1, -5),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontFamily = Font,
                FontSize = HEADER_FONT_SIZE,
                VerticalOptions = LayoutOptions.FillAndExpand,
                TextColor = Color.Black
            };

            Grid.SetRow(lblBlank, rowDef);
            rowDef++;

            // With teams the spacer covers both top rows, and the header row counter moves past
            // both.
            if (HasTeams)
            {
                Grid.SetRowSpan(lblBlank, 2);
                rowDef++;
            }

            Grid.SetColumn(lblBlank, 0);
            grdHeaders.Children.Add(lblBlank);

            // Next free header row, counting from below the team and name rows. For example, with
            // teams, roles and three rounds: roles go in row 2, rounds in rows 3 to 5 and totals
            // in row 6.
            var rowDefCount = rowDef;

            // The role row appears only when the game defines roles. AddPlayerRounds fills that
            // row for each player.
            if (!Roles.IsNullOrEmpty())
            {
                grdScoreSheet.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });
                grdHeaders.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });

                Label roleNames = new Label()
                {
                    Text = "Role",
                    Margin = new Thickness(0, -3, -5, -3),
                    Padding = new Thickness(5, 0, 5, 0),
                    FontFamily = Font,
                    FontSize = HEADER_FONT_SIZE,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Start,
                    TextColor = Color.Black
                };

                Grid.SetRow(roleNames, rowDefCount);
                rowDefCount++;

                Grid.SetColumn(roleNames, 0);
                grdHeaders.Children.Add(roleNames);
            }

            // One row for each round in sheet order, titled with the round name and tinted with
            // the round's color. The same color is used behind that round's score cells.
            foreach (var round in play.ScoreSheet.Rounds)
            {
                grdScoreSheet.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });
                grdHeaders.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });

                Label roundName = new Label()
                {
                    Text = round.Name,
                    Margin = new Thickness(0, -3, -5, -3),
                    Padding = new Thickness(5, 0, 5, 0),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontFamily = Font,
                    FontSize = HEADER_FONT_SIZE,
                    TextColor = Color.Black,
                    LineBreakMode = LineBreakMode.NoWrap
                };

                // Long names get a smaller font so they fit without wrapping. At the default 18, a
                // 15-character name uses 14 and a 22-character name uses 12.
                if (round.Name.Length >= 14)
                {
                    roundName.FontSize -= 4;
                }

                if (round.Name.Length >= 20)
                {
                    roundName.FontSize -= 2;
                }

                Grid.SetRow(roundName, rowDefCount);
                Grid.SetColumn(roundName, 0);

                // The round color is copied onto the title background, so a round reads as one
                // tinted band across both grids.
                Color backgroundColor = round.Color;
                roundName.BackgroundColor = backgroundColor;

                grdHeaders.Children.Add(roundName);

                rowDefCount++;
            }

            // Totals name column
            grdScoreSheet.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT });
            // The header grid's totals row is 3 units shorter than the score grid's totals row.
            grdHeaders.RowDefinitions.Add(new RowDefinition { Height = ROW_HEIGHT - 3 });

            Label lblTotals = new Label()
            {
                Text = "Totals",
                Margin = new Thickness(0, -3, -5, -3),
                Padding = new Thickness(5, 0, 5, 0),
                FontAttributes = FontAttributes.Bold,
                FontFamily = Font,
                FontSize = HEADER_FONT_SIZE,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Black
            };

            Grid.SetRow(lblTotals, rowDefCount);
            Grid.SetColumn(lblTotals, 0);

            grdHeaders.Children.Add(lblTotals);

            // Totals separator
            BoxView totalsColumn = new BoxView()
            {
                HeightRequest = 1,
                BackgroundColor = Color.DimGray,
                VerticalOptions = LayoutOptions.Start
            };

            // A thin line at the top of the Totals title, in the header column.
            Grid.SetColumn(totalsColumn, 0);
            Grid.SetRow(totalsColumn, rowDefCount);
            grdHeaders.Children.Add(totalsColumn);

            // Uses the same ordering rules as the list layout. This order becomes the order of the
            // score grid's columns from left to right.
            var playerScores = play.PlayerScores.ToList();
            // Order by Team, or TurnOrder if there are no teams set
            if (HasTeams)
            {
                if (playerScores.All(p => p.TurnOrder > 0) && teamTurnOrder)
                {

                    playerScores = play.PlayerScores.OrderBy(p => p.TurnOrder).ThenBy(p => p.Team).ToList();
                }
                else
                {
                    playerScores = play.PlayerScores.OrderBy(p => p.Team).ToList();
                }
            }
            else
            {
                if (playerScores.All(p => p.TurnOrder > 0))
                {
                    playerScores = play.PlayerScores.OrderBy(p => p.TurnOrder).ToList();
                }
            }

            // Reset here because AddPlayerRounds checks and adds to this list to decide which
            // column starts each team.
            addedTeams = new List<string>();
            var playerColumn = 0;
            foreach (var playerScore in playerScores)
            {
                // Only the first call draws the horizontal separators and the shared single-score
                // cells. Every call is given the total number of players so shared cells can span
                // them all.
                AddPlayerRounds(play, playerScore, playerScore.Player, playerColumn == 0, playerScores.Count);

                playerColumn++;
            }

            grdHeaders.IsVisible = true;
            grdScoreSheet.IsVisible = true;
        }

        /// <summary>
        /// Appends one column for a player and fills it from the top row down: the team header for
        /// a team's first member, then the name, roles, one cell per round, the total and, in
        /// read-only mode, badges. Positions come from the running rowDef, which must follow the
        /// row order set up by InitialiseRounds. It uses both the play parameter and the stored
        /// play; InitialiseRounds passes the stored play itself.
        /// </summary>
        public void AddPlayerRounds(Play play, PlayerScore playerScore, Player player, bool isFirst, int playerCount)
        {
            var rowDef = 0;
            // The next column index is the current number of columns, since a column is added
            // right after. For example, the third player called lands in column 2.
            int colDef = grdScoreSheet.ColumnDefinitions.Count;
            // Number of players sharing this player's Team. It is the column span for the team
            // header, the team's round cells and the team total.
            int nextPlayerIndex = this.play.PlayerScores.Count(p => p.Team == playerScore.Team);

            // Rows this column covers: the rounds plus the name and totals rows, plus the role row
            // when roles exist, plus the team row for a team's first member. Four rounds with
            // roles give 4 + 2 + 1 = 7, or 8 for a team's first member.
            int reqRowCount = play.ScoreSheet.Rounds.Count + 2;

            if (!Roles.IsNullOrEmpty())
            {
                reqRowCount++;
            }

            grdScoreSheet.ColumnDefinitions.Add(new ColumnDefinition());

            Image imgWinner = new Image()
            {
                Source = "win.png",
                HeightRequest = 24
            };

            Image imgLoser = new Image()
            {
                Source = "silhouette.png",
                HeightRequest = 24
            };

            // The icons are bound only when there is a winner and the game is not co-op. Otherwise
            // they are created but left unbound.
            if (play.ScoreSheet.WinConditionEnum != ScoreSheet.enWinCondition.NoWinner && !play.ScoreSheet.IsCoop)
            {
                imgWinner.SetBinding(Image.IsVisibleProperty, "Victory", BindingMode.OneWay);
                imgWinner.BindingContext = playerScore;
                imgLoser.SetBinding(Image.IsVisibleProperty, "Victory", BindingMode.OneWay, converter: new InverseBooleanConverter());
                imgLoser.BindingContext = playerScore;
            }

            // The first member of each team draws a header across all of the team's columns in row
            // 0.
            if (HasTeams && !(addedTeams.Contains(playerScore.Team)))
            {
                // The team row counts toward this column's height.
                reqRowCount++;
                Label lblTeam = new Label()
                {
                    Text = playerScore.Team,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    FontAttributes = FontAttributes.Bold,
                    FontFamily = Font,
                    FontSize = HEADER_FONT_SIZE,
                    TextColor = Color.Black
                };

                StackLayout teamLayout = new StackLayout()
                {
                    Margin = new Thickness(0, -3, -5, -1),
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Fill
                };

                // With no winner, or in co-op, the header shows only the team name. Otherwise the
                // winner and loser icons come before it.
                if (play.ScoreSheet.WinConditionEnum == ScoreSheet.enWinCondition.NoWinner ||
                    play.ScoreSheet.IsCoop)
                {
                    teamLayout.Children.Add(lblTeam);
                }
                else
                {
                    teamLayout.Children.Add(imgWinner);
                    teamLayout.Children.Add(imgLoser);
                    teamLayout.Children.Add(lblTeam);
                }

                Grid.SetColumn(teamLayout, colDef);
                // The header spans the team's column count, starting at this member's column.
                Grid.SetColumnSpan(teamLayout, nextPlayerIndex);
                grdScoreSheet.Children.Add(teamLayout);

                Grid.SetRow(teamLayout, rowDef);

                // The vertical line before the team runs two rows past reqRowCount. It is skipped
                // for a team's first member on an editable single-score sheet, except in the first
                // column.
                if (!(this.play.ScoreSheet.SingleScore) || isFirst || readOnly)
                {
                    BoxView lineSeparator2 = new BoxView()
                    {
                        WidthRequest = 1,
                        BackgroundColor = Color.DimGray,
                        HorizontalOptions = LayoutOptions.Start,
                    };

                    Grid.SetColumn(lineSeparator2, colDef);
                    Grid.SetRow(lineSeparator2, rowDef);
                    Grid.SetRowSpan(lineSeparator2, reqRowCount + 2);
                    grdScoreSheet.Children.Add(lineSeparator2);
                }

                // Only the first column adds the line under the team row. It spans as many columns
                // as there are players.
                if (isFirst)
                {
                    BoxView lineSeparator = new BoxView()
                    {
                        HeightRequest = 1,
                        BackgroundColor = Color.DimGray,
                        VerticalOptions = LayoutOptions.End
                    };

                    Grid.SetColumn(lineSeparator, 0);
                    Grid.SetRow(lineSeparator, rowDef);
                    Grid.SetColumnSpan(lineSeparator, play.PlayerScores.Count);
                    grdScoreSheet.Children.Add(lineSeparator);
                }

                rowDef++;

                if (!(readOnly) && play.ScoreSheet.WinConditionEnum != ScoreSheet.enWinCondition.NoWinner)
                {
                    teamLayout.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => playerScore.Victory = !playerScore.Victory) });
                }
            }
            else if (HasTeams)
            {
                // Later team members skip the team row, so their names still land in row 1 under
                // their team's header.
                rowDef++;
            }

            Label playerLabel = new Label()
            {
                Text = player.Name,
                Padding = new Thickness(3, 0, 3, 0),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold,
                FontFamily = Font,
                FontSize = HEADER_FONT_SIZE,
                TextColor = Color.Black
            };

            StackLayout playerLayout = new StackLayout()
            {
                Margin = new Thickness(0, -3, -5, -1),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Fill
            };

            Image imgStartPlayer = new Image()
            {
                Source = "SP.png",
                WidthRequest = NOTE_IMG_SIZE,
                HeightRequest = NOTE_IMG_SIZE,
                Margin = 0,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
            };

            // With teams, no per-player icons are shown here because the team header carries them.
            // The start marker shows when StartPlayer matches the team name.
            if (HasTeams)
            {
                playerLayout.Children.Add(playerLabel);
                if (readOnly && String.Equals(this.play.StartPlayer, playerScore.Team))
                {
                    playerLayout.Children.Add(imgStartPlayer);
                }
            }
            else
            {
                // Without teams, the icons come before the player's name when there is a winner
                // and no co-op. The start marker shows when StartPlayer matches the player's name.
                if (play.ScoreSheet.WinConditionEnum != ScoreSheet.enWinCondition.NoWinner && !play.ScoreSheet.IsCoop)
                {
                    playerLayout.Children.Add(imgLoser);
                    playerLayout.Children.Add(imgWinner);
                }
                playerLayout.Children.Add(playerLabel);
                if (readOnly && String.Equals(this.play.StartPlayer, player.Name))
                {
                    playerLayout.Children.Add(imgStartPlayer);
                }
            }

            // The first-play marker goes after the name in read-only mode, whether or not teams
            // are used.
            if (readOnly && playerScore.FirstPlay)
            {
                Image imgFirstPlay = new Image()
                {
                    Source = "firstPlay.png",
                    WidthRequest = NOTE_IMG_SIZE,
                    HeightRequest = NOTE_IMG_SIZE,
                    Margin = 0,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                };

                playerLayout.Children.Add(imgFirstPlay);
            }

            grdScoreSheet.Children.Add(playerLayout);

            // Tapping the name flips Victory in edit mode whenever there is a winner condition.
            if (!(readOnly) && play.ScoreSheet.WinConditionEnum != ScoreSheet.enWinCondition.NoWinner)
            {
                playerLayout.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => playerScore.Victory = !playerScore.Victory) });
            }

            Grid.SetRow(playerLayout, rowDef);

            // A vertical line on the left edge of this player's column, starting at the name row.
            BoxView lineSeparator3 = new BoxView()
            {
                WidthRequest = 1,
                BackgroundColor = Color.DimGray,
                HorizontalOptions = LayoutOptions.Start,
            };

            Grid.SetColumn(lineSeparator3, colDef);
            Grid.SetRow(lineSeparator3, rowDef);

            grdScoreSheet.Children.Add(lineSeparator3);

            // Span rule: without teams, in read-only mode or on a sheet without a single score, it
            // runs the full reqRowCount + 2. Otherwise it covers the name row, plus the role row
            // when roles exist. For example, a team member's line with roles spans 2 rows.
            if (!HasTeams && (readOnly || !this.play.ScoreSheet.SingleScore))
            {
                Grid.SetRowSpan(lineSeparator3, reqRowCount + 2);
            }
            else if (!Roles.IsNullOrEmpty())
            {
                Grid.SetRowSpan(lineSeparator3, 2);
            }
            else
            {
                Grid.SetRowSpan(lineSeparator3, 1);
            }

            // Only the first column adds the line under the name row. It spans every player's
            // column.
            if (isFirst)
            {
                BoxView lineSeparator = new BoxView()
                {
                    HeightRequest = 1,
                    BackgroundColor = Color.DimGray,
                    VerticalOptions = LayoutOptions.End
                };

                Grid.SetColumn(lineSeparator, 0);
                Grid.SetColumnSpan(lineSeparator, play.PlayerScores.Count());
                Grid.SetRow(lineSeparator, rowDef);

                grdScoreSheet.Children.Add(lineSeparator);
            }

            rowDef++;

            // The column is set after the name block was added to the grid. Its row was set just
            // above.
            Grid.SetColumn(playerLayout, colDef);

            // When roles exist, every player gets a role cell in the role row. It is a label in
            // read-only mode and a button that opens the role list otherwise.
            if (!Roles.IsNullOrEmpty())
            {
                if (readOnly)
                {
                    Label rolesLabel = new Label()
                    {
                        Margin = new Thickness(0, -3, -5, -1),
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.Center,
                        FontFamily = Font,
                        FontSize = SCORE_FONT_SIZE,
                        TextColor = Color.Black,
                        LineBreakMode = LineBreakMode.TailTruncation
                    };

                    if (!(playerScore.Roles.IsNullOrEmpty()))
                    {
                        rolesLabel.Text = playerScore.RoleDisplayString;
                    }

                    Grid.SetRow(rolesLabel, rowDef);
                    rowDef++;

                    Grid.SetColumn(rolesLabel, colDef);
                    grdScoreSheet.Children.Add(rolesLabel);
                }
                else
                {
                    Button btnRole = new Button
                    {
                        Margin = new Thickness(0, -5, -5, -3),
                        FontSize = SCORE_FONT_SIZE,
                        FontFamily = Font,
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        TextColor = Color.Black,
                        BackgroundColor = Color.Transparent
                    };

                    btnRole.SetBinding(Button.TextProperty, "RoleDisplayString", BindingMode.OneWay);

                    btnRole.BindingContext = playerScore;
                    btnRole.Clicked += async (s, ev) =>
                    {
                        RoleListPage p = new RoleListPage(playerScore);
                        await Navigation.PushAsync(p, false);
                    };

                    Grid.SetRow(btnRole, rowDef);
                    rowDef++;

                    Grid.SetColumn(btnRole, colDef);
                    grdScoreSheet.Children.Add(btnRole);
                }
            }

            var scoreIndex = 0;
            // Scores with no round ID are given IDs by position, so the score at index i takes
            // round i's ID. For example, rounds 7, 8 and 9 give three unassigned scores those IDs.
            // Scores past the round count stay at 0. This must run before the lookup by RoundID
            // below.
            if (playerScore.RoundScores != null)
            {
                foreach (var rs in playerScore.RoundScores)
                {
                    if (rs.RoundID == 0 && scoreIndex < play.ScoreSheet.Rounds.Count)
                    {
                        rs.RoundID = play.ScoreSheet.Rounds[scoreIndex].ID;
                    }

                    scoreIndex++;
                }
            }

            // scoreRowDef walks down one row per round. entryColDef starts at this column and sets
            // the entries' TabIndex.
            int scoreRowDef = rowDef;
            int entryColDef = colDef;
            foreach (var round in play.ScoreSheet.Rounds)
            {
                if (playerScore.RoundScores == null)
                {
                    playerScore.RoundScores = new List<RoundScore>();
                }

                // Each round gets the score with its ID, or a new empty score that is added to the
                // player's list. Every round therefore has exactly one bound object even when no
                // data was saved.
                RoundScore thisRoundScore = playerScore.RoundScores.FirstOrDefault(rs => rs.RoundID == round.ID);

                if (thisRoundScore == null)
                {
                    thisRoundScore = new RoundScore();

                    playerScore.RoundScores.Add(thisRoundScore);
                }

                // The round ID and the links back to the player score and the play are set on
                // every build, including on scores found by the lookup.
                thisRoundScore.RoundID = round.ID;
                thisRoundScore.PlayerScore = playerScore;
                thisRoundScore.PlayerScore.Play = play;

                Color backgroundColor = round.Color;

                if (readOnly)
                {
                    Label lblRound = new Label()
                    {
                        Margin = new Thickness(0, -3, -5, -3),
                        VerticalTextAlignment = TextAlignment.Center,
                        FontFamily = Font,
                        FontSize = SCORE_FONT_SIZE,
                        HorizontalTextAlignment = TextAlignment.Center,
                        TextColor = Color.Black
                    };

                    // A missing score leaves the cell blank rather than showing zero.
                    if (thisRoundScore.Score != null)
                    {
                        lblRound.Text = thisRoundScore.Score.ToString();
                    }

                    lblRound.BackgroundColor = backgroundColor;
                    Grid.SetRow(lblRound, scoreRowDef);
                    Grid.SetColumn(lblRound, colDef);

                    grdScoreSheet.Children.Add(lblRound);
                }
                else
                {
                    // An editable round score. TabIndex is this column plus the player count for
                    // each earlier round, so Tab moves across players in a round before the next
                    // round. With three players, column 1 gets tab indexes 1, 4 and 7.
                    Entry entry = new Entry
                    {
                        Margin = new Thickness(0, -3, -5, -3),
                        Keyboard = Keyboard.Numeric,
                        HorizontalTextAlignment = TextAlignment.Center,
                        Placeholder = "Score",
                        VerticalOptions = LayoutOptions.End,
                        WidthRequest = 75,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        FontFamily = Font,
                        FontSize = SCORE_FONT_SIZE,
                        ReturnType = ReturnType.Next,
                        TextColor = Color.Black,
                        BackgroundColor = Color.Transparent,
                        TabIndex = entryColDef
                    };

                    // Focusing an entry selects its text, and a field left empty stores a null
                    // score.
                    entry.Focused += Entry_Focused;
                    entry.Unfocused += Entry_Unfocused;

                    entry.SetBinding(Entry.TextProperty, "Score", BindingMode.TwoWay);
                    entry.BindingContext = thisRoundScore;

                    StackLayout scoreLayout = new StackLayout()
                    {
                        Margin = new Thickness(0, -3, -5, -3),
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.Fill,
                        BackgroundColor = backgroundColor
                    };

                    scoreLayout.Children.Add(entry);

                    Grid.SetRow(scoreLayout, scoreRowDef);
                    Grid.SetColumn(scoreLayout, colDef);

                    // On a single-score sheet only the first column adds each round's entry,
                    // spanning all players. The other players' round cells are built and bound but
                    // never added to the grid.
                    if (this.play.ScoreSheet.SingleScore)
                    {
                        if (isFirst)
                        {
                            Grid.SetColumnSpan(scoreLayout, playerCount);
                            grdScoreSheet.Children.Add(scoreLayout);
                        }
                    }
                    else if (HasTeams && !(addedTeams.Contains(playerScore.Team)))
                    {
                        Grid.SetColumnSpan(scoreLayout, nextPlayerIndex);
                        grdScoreSheet.Children.Add(scoreLayout);
                    }
                    else if (!HasTeams)
                    {
                        grdScoreSheet.Children.Add(scoreLayout);
                    }
                }

                // Both counters advance for every round, even when no cell was added, so later
                // rows and tab indexes stay in step.
                entryColDef += playerCount;
                scoreRowDef++;
            }

            // rowDef now points at the totals row, just below the last round.
            rowDef = scoreRowDef;

            // The first column draws the line above the totals. Every other column sets its left
            // separator's span again with the same rules used above.
            if (isFirst)
            {
                BoxView lineSeparator = new BoxView()
                {
                    HeightRequest = 1,
                    BackgroundColor = Color.DimGray,
                    VerticalOptions = LayoutOptions.Start
                };

                Grid.SetColumn(lineSeparator, 0);
                Grid.SetRow(lineSeparator, rowDef);
                Grid.SetColumnSpan(lineSeparator, this.play.PlayerScores.Count);

                grdScoreSheet.Children.Add(lineSeparator);
            }
            else if (!HasTeams && (readOnly || !this.play.ScoreSheet.SingleScore))
            {
                Grid.SetRowSpan(lineSeparator3, reqRowCount + 2);
            }
            else if (!Roles.IsNullOrEmpty())
            {
                Grid.SetRowSpan(lineSeparator3, 2);
            }
            else
            {
                Grid.SetRowSpan(lineSeparator3, 1);
            }

            // A read-only total is a label bound to TotalScore. With teams it spans the team's
            // columns and is added only for the team's first member.
            if (readOnly)
            {
                Label lblTotalScore = new Label()
                {
                    Margin = new Thickness(0, -3, -5, -3),
                    Padding = new Thickness(5, 0, 5, 0),
                    FontAttributes = FontAttributes.Bold,
                    FontSize = HEADER_FONT_SIZE,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontFamily = Font,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Color.Black
                };

                lblTotalScore.SetBinding(Label.TextProperty, "TotalScore", BindingMode.TwoWay);
                lblTotalScore.BindingContext = playerScore;

                Grid.SetRow(lblTotalScore, rowDef);
                Grid.SetColumn(lblTotalScore, colDef);

                if (HasTeams && !(addedTeams.Contains(playerScore.Team)))
                {
                    Grid.SetColumnSpan(lblTotalScore, nextPlayerIndex);
                    grdScoreSheet.Children.Add(lblTotalScore);
                }
                else if (!HasTeams)
                {
                    grdScoreSheet.Children.Add(lblTotalScore);
                }
            }
            else
            {
                // An editable total with a bold, larger font. IsTabStop is false, so tabbing
                // through round scores skips it.
                Entry entry = new Entry
                {
                    Margin = new Thickness(0, 3, -5, -15),
                    Keyboard = Keyboard.Numeric,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    WidthRequest = 75,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    FontFamily = Font,
                    FontSize = HEADER_FONT_SIZE,
                    FontAttributes = FontAttributes.Bold,
                    ReturnType = ReturnType.Next,
                    TextColor = Color.Black,
                    BackgroundColor = Color.Transparent,
                    IsTabStop = false
                };

                entry.SetBinding(Entry.TextProperty, "TotalScore", BindingMode.TwoWay);
                entry.BindingContext = playerScore;

                entry.Focused += Entry_Focused;
                entry.Unfocused += Entry_Unfocused;

                Grid.SetRow(entry, rowDef);
                Grid.SetColumn(entry, colDef);

                // Placement follows the round cells: one shared entry on single-score sheets, one
                // per team, or one per player.
                if (this.play.ScoreSheet.SingleScore)
                {
                    if (isFirst)
                    {
                        Grid.SetColumnSpan(entry, playerCount);
                        grdScoreSheet.Children.Add(entry);
                    }
                }
                else if (HasTeams && !(addedTeams.Contains(playerScore.Team)))
                {
                    Grid.SetColumnSpan(entry, nextPlayerIndex);
                    grdScoreSheet.Children.Add(entry);
                }
                else if (!HasTeams)
                {
                    grdScoreSheet.Children.Add(entry);
                }
            }

            // The team is recorded only here, after every "first of team" check in this call.
            // Adding it earlier would drop the team's round cells and total.
            if (HasTeams && !(addedTeams.Contains(playerScore.Team)))
            {
                addedTeams.Add(playerScore.Team);
            }

            // Moves to the badge row below the totals.
            rowDef++;

            StackLayout badgeLayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            // Badges are built only in read-only mode. The first column adds the shared
            // zero-height badge row to both grids and a line above it.
            if (readOnly)
            {
                if (isFirst)
                {
                    grdScoreSheet.RowDefinitions.Add(badgeRow);
                    grdHeaders.RowDefinitions.Add(badgeHeader);

                    BoxView lineSeparator = new BoxView()
                    {
                        HeightRequest = 1,
                        BackgroundColor = Color.DimGray,
                        VerticalOptions = LayoutOptions.Start
                    };

                    Grid.SetColumn(lineSeparator, 0);
                    Grid.SetRow(lineSeparator, rowDef);
                    Grid.SetColumnSpan(lineSeparator, this.play.PlayerScores.Count);
                    grdScoreSheet.Children.Add(lineSeparator);
                }

                if (this.play.PlayOverallStats != null)
                {
                    // Rounds scored as BestOf get no badges. The personal and group best checks
                    // match the list layout's.
                    if (!(this.play.ScoreSheet.HasRounds && this.play.ScoreSheet.RoundScoreEnum == ScoreSheet.enRoundScore.BestOf))
                    {
                        if (this.play.PlayOverallStats.FirstOrDefault(p => p.StatName.Equals(playerScore.Player.Name) &&
                                    p.Best == playerScore.TotalScore) != null)
                        {
                            Image imgBadge = new Image()
                            {
                                Source = "PB.png",
                                WidthRequest = BADGE_IMG_SIZE,
                                HeightRequest = BADGE_IMG_SIZE,
                                Margin = 0,
                                HorizontalOptions = LayoutOptions.Center
                            };

                            badgeLayout.Children.Add(imgBadge);
                        }
                    }
                }

                if (!this.play.PlayGroupStats.IsNullOrEmpty())
                {
                    if (!(this.play.ScoreSheet.HasRounds && this.play.ScoreSheet.RoundScoreEnum == ScoreSheet.enRoundScore.BestOf))
                    {
                        decimal? minScore = null;

                        // The lowest group Best is used for LowestScore sheets and the highest
                        // otherwise. A total equal to it earns the group badge.
                        if (this.play.ScoreSheet.WinConditionEnum == ScoreSheet.enWinCondition.LowestScore)
                        {
                            minScore = (from p in this.play.PlayGroupStats
                                        select p.Best).Min();
                        }
                        else
                        {
                            minScore = (from p in this.play.PlayGroupStats
                                        select p.Best).Max();
                        }

                        if (minScore.HasValue && playerScore.TotalScore == minScore.Value)
                        {
                            Image imgBadge = new Image()
                            {
                                Source = "GB.png",
                                WidthRequest = BADGE_IMG_SIZE,
                                HeightRequest = BADGE_IMG_SIZE,
                                Margin = 0,
                                HorizontalOptions = LayoutOptions.Center
                            };

                            badgeLayout.Children.Add(imgBadge);
                        }
                    }
                }

                // With teams, each column gets its own left separator in the badge row, because
                // the team separators above stop before it.
                if (HasTeams)
                {
                    BoxView lineSeparator2 = new BoxView()
                    {
                        WidthRequest = 1,
                        BackgroundColor = Color.DimGray,
                        HorizontalOptions = LayoutOptions.Start,
                    };

                    Grid.SetColumn(lineSeparator2, colDef);
                    Grid.SetRow(lineSeparator2, rowDef);
                    grdScoreSheet.Children.Add(lineSeparator2);
                }

                if (badgeLayout.Children.Count > 0)
                {
                    // Raising the height of the shared definitions opens the badge row in both
                    // grids at once. The badge column width is set from this player's badge count,
                    // 25 for each badge.
                    badgeHeader.Height = ROW_HEIGHT;
                    badgeRow.Height = ROW_HEIGHT;
                    colBadge.Width = 25 * badgeLayout.Children.Count;

                    Grid.SetRow(badgeLayout, rowDef);
                    Grid.SetColumn(badgeLayout, colDef);

                    grdScoreSheet.Children.Add(badgeLayout);
                }
            }
        }

        /// <summary>
        /// When an entry is left with empty text, the bound value is set to null explicitly, so a
        /// cleared field records no score. A RoundScore context is checked first, then a
        /// PlayerScore total.
        /// </summary>
        private void Entry_Unfocused(object sender, FocusEventArgs e)
        {
            var c = sender as Entry;

            if (c != null && String.IsNullOrEmpty(c.Text))
            {
                // Round entries are bound to RoundScore and total entries to PlayerScore. Any
                // other context is left as it is.
                var rs = c.BindingContext as RoundScore;

                if (rs != null)
                {
                    rs.Score = null;
                }
                else
                {
                    var ps = c.BindingContext as PlayerScore;

                    if (ps != null)
                    {
                        ps.TotalScore = null;
                    }
                }
            }
        }

        /// <summary>
        /// Selects the whole text when an entry gains focus, so typing replaces the old score. For
        /// text "12" the cursor goes to 0 and the selection length is 2. Null text gives a
        /// selection length of 0.
        /// </summary>
        private void Entry_Focused(object sender, FocusEventArgs e)
        {
            var c = sender as Entry;
            if (c != null)
            {
                // Queued on the main thread so the selection is applied after the focus handling,
                // not during it.
                Dispatcher.BeginInvokeOnMainThread(() =>
                           {
                               c.CursorPosition = 0;
                               c.SelectionLength = c.Text != null ? c.Text.Length : 0;
                           });
            }
        }
    }
}
