/*
 * Refreshes the summary page each time it appears. OnAppearing starts InitialisePage without
 * waiting for it. InitialisePage shows the share button only for a player, keeps the title in step
 * with the summary's subject, and leaves the page if that player has been removed. It stops early
 * when the app is resuming. Otherwise it rebuilds the dates and tabs if needed, writes the filter
 * counts into both tabs' labels, and refreshes the visible tab only when a filter changed.
 */
using System;
using System.Linq;
using PelveRa.Popups;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PelveRa;

public partial class SummaryPage
{
	/// <summary>
	/// Only a player's summary can export its plays, so the share button shows there alone.
	/// </summary>
	void SetAccess()
	{
		btnShare.IsVisible = Summary.Player != null;
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		// InitialisePage is async void, so this returns before its awaits finish, and its errors
		// can only be caught and logged inside it.
		InitialisePage();
	}

	async void InitialisePage()
	{
		try

		{
			SetAccess();

			// A player takes precedence over a location, and the ObjectName notification fires
			// only when the title actually changes.
			if (Summary.Player != null && Title != Summary.Player.Name)
			{
				Title = Summary.Player.Name;
				Summary.OnPropertyChanged("ObjectName");
			}
			else if (Summary.Location != null && Title != Summary.Location.Name)
			{
				Title = Summary.Location.Name;
				Summary.OnPropertyChanged("ObjectName");
			}

			if (Summary.Player != null && Summary.Player.Deleted && App.Database.GetPlayer(Summary.Player.ID) is null)
			{
				await Navigation.PopAsync(false); //nagivate back to previous page
			}

			// The resume flag is consumed here, and the filters and data are left as they were.
			if (App.IsResuming)
			{
				App.IsResuming = false;
				return;
			}

			if (needsUpdating)
			{
				isInitialised = false;
				await SetDates();
				// Clearing both loaded flags before OnCurrentPageChanged makes each tab reload
				// when it is next shown.
				tab1Loaded = false;
				tab2Loaded = false;
				OnCurrentPageChanged();
			}

			// The placeholder stays on any filter that has nothing selected.
			txtTagFilter.Text = "...";
			txtTagFilter1.Text = "...";
			txtPlayerFilter.Text = "...";
			txtPlayerFilter1.Text = "...";
			txtPlayerCountFilter.Text = "...";
			txtPlayerCountFilter1.Text = "...";

			bool filterChanged = false;
			int selectedCount;
			string strCount;

			if (Summary.PlayerFilter != null)
			{
				selectedCount = Summary.PlayerFilter.SelectedPlayers.Count;

				if (selectedCount > 0)
				{
					// For example, one selected player gives "1 player" and three give "3
					// players".
					strCount = Summary.PlayerFilter.SelectedPlayers.Count + " player";

					if (selectedCount > 1)
						strCount += "s";

					txtPlayerFilter.Text = strCount;
					txtPlayerFilter1.Text = strCount;
				}

				if (Summary.PlayerFilter.HasChanged())
				{
					Summary.PlayerFilter.Save();
					filterChanged = true;
				}
			}

			if (tagListPage != null)
			{
				selectedCount = Summary.FilteredTags.Count;

				if (selectedCount > 0)
				{
					strCount = Summary.FilteredTags.Count + " tag";

					if (selectedCount > 1)
						strCount += "s";

					txtTagFilter.Text = strCount;
					txtTagFilter1.Text = strCount;
				}

				if (tagListPage.IsChanged())
					filterChanged = true;
			}

			if (playerCountFilterScreen != null && Summary.FilterPlayerCounts != null)
			{
				selectedCount = Summary.FilterPlayerCounts.Where(f => f.IsSelected).Count();

				if (selectedCount > 0)
				{
					strCount = selectedCount + " player count";

					if (selectedCount > 1)
						strCount += "s";

					txtPlayerCountFilter.Text = strCount;
					txtPlayerCountFilter1.Text = strCount;
				}

				if (playerCountFilterScreen.IsChanged())
					filterChanged = true;
			}

			if (filterChanged)
			{
				// Index 0 rebuilds the summary and index 1 the trend; any other tab refreshes
				// nothing.
				int index = Children.IndexOf(CurrentPage);

				if (index == 0) //summary page
					await RefreshSummary();
				else if (index == 1) //trend page
					await RefreshHIndex();
			}

			if (checkAchievements && Summary.Object == null)//if it's the general summary
			{
				// Clearing the flag first makes this run once per page instance, and only for the
				// general summary, where Summary.Object is null.
				checkAchievements = false;

				//this code checks the "experimenter" achievements to ensure they are automtically gained by existing users. 
				if (VersionTracking.IsFirstLaunchForCurrentVersion && !VersionTracking.IsFirstLaunchEver && !String.IsNullOrEmpty(VersionTracking.PreviousBuild) && int.Parse(VersionTracking.PreviousBuild) <= 85)
					Achievement.Check(true);

				// The menu score is the sum of Score over completed achievements.
				int totalScore = Achievement.Achievements.Where(a => a.IsComplete).Sum(a => a.Score);
				App.MenuPage.lblScore.Text = totalScore.ToString();
			}
		}
		catch (Exception exc)
		{
			Log.WriteError(exc, true);
		}
	}
}
