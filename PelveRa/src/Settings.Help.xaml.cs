/*
 * Shows help text for each settings option and lets the user share the log file, share the
 * database file or open the change log, as part of the Settings page class. Each help handler only
 * displays a fixed message in an alert with a single OK button and changes no state. Both send
 * handlers set ImportInProgress for the length of a share request and clear it in a finally block,
 * so the flag is reset whether sharing succeeds or throws. Exceptions from sharing go to
 * Log.WriteError and do not escape the async void handlers.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.InAppBilling;
using System.Net.Http;
using Newtonsoft.Json;
using System.IO;
using Xamarin.Essentials;

namespace PelveRa
{
	public partial class Settings : ContentPage
	{
		/// <summary>
		/// Help handlers are async void because they are UI event handlers; each awaits
		/// DisplayAlert, so the handler finishes only after the user dismisses the alert.
		/// </summary>
		async void HelpAutoLog_Clicked(object sender, EventArgs e) { var message = "If this option is checked then Plays will be automatically logged to BGG upon save assuming BGG sync is enabled, you are logged in and the game has a BGG ID. If this option in unchecked Plays can still be manually synced from the Play Page."; await DisplayAlert("Auto Log Plays", message, "OK"); }
		async void HelpCollection_Clicked(object sender, EventArgs e) { await DisplayAlert("Update Collection", "Updates the BGG collection status of your board games. Will not import any plays. Owned games without any plays will be added to your PelveRa collection.", "OK"); }
		async void HelpLogin_Clicked(object sender, EventArgs e) { await DisplayAlert("Login", "Login with your BGG credentials. They are not saved to either your device or to any remote server. They are used only to generate a BGG session cookie which is required for logging plays.", "OK"); }
		/// <summary>
		/// Longer messages are built in a local first; each \n\n pair puts a blank line between
		/// paragraphs in the alert body.
		/// </summary>
		async void HelpImport_Clicked(object sender, EventArgs e) { var message = "Imports your Collection and Plays from BoardGameGeek. Existing plays will be ignored (if you have made changes to any plays on BGG these changes will need to be made manually in PelveRa).\n\nAfter importing plays, the BGG Collection Status and details of your board games will be updated. PelveRa will also automatically assign expansions to the Game Group of the base game.\n\nBoard Record will also attempt to set the scoresheet details of each board game based on the BGG play details. Eg, games which have every player either win or lose in every game will be set as a co-op game.\n\nPlays with a quantity > 1 will be imported as separate plays with only the first one linked to BGG."; await DisplayAlert("Import", message, "OK"); }
		async void HelpPremium_Clicked(object sender, EventArgs e) { await DisplayAlert("PelveRa Premium", "Remove Ads\nMore Game Picker filters\nUnlock additional stat filters\nPlayer groups", "OK"); }
		async void HelpBackup_Clicked(object sender, EventArgs e) { await DisplayAlert("Backup", "Create a Json file of all PelveRa data. This file can then be saved to your device or cloud storage of choice. Importing this backup will restore PelveRa back to it was at that point, clearing any existing data.", "OK"); }
		async void HelpExpansionImport_Clicked(object sender, EventArgs e) { await DisplayAlert("Expansion Import", "If checked, PelveRa will attempt to assign 0 quantity Plays on BGG as expansion plays to a Base Game Play by matching timestamp and play details. If it cannot match a Base Play it will be ignored.", "OK"); }
		async void HelpExpansionLog_Clicked(object sender, EventArgs e) { await DisplayAlert("Backup", "If checked, when a Play is logged, PelveRa will also create a duplicate BGG play of all expansions with the quantity set to zero. This way, the play will be logged in BGG, but your play count wont be inflated.", "OK"); }
		async void HelpTagComments_Clicked(object sender, EventArgs e) { await DisplayAlert("Append Tags to Comment", "If checked, when a Play is logged, PelveRa will append all tags for the play to the end of the comment between square brackets []. PelveRa will set these as tags on import and not display it as the comment.", "OK"); }
		async void HelpBGStats_Clicked(object sender, EventArgs e) { var message = "Import from a BGStats JSON file.\n\nBoard Record will match up any existing games and plays which share a BGG ID to fill in some extra data which BGStats may contain.\n\nBoard game variants will try to match to expansions and if found will be added as an expansion play, otherwise they will be added as tags.\n\nIf BGG auto-logging is enabled and Logging Expansion Play as 0 Qty is enabled expansion plays will be logged to BGG. Additionally if Append Tags to Comment is enabled, any plays synced to BGG which have newly created tags will also log the update to BGG."; await DisplayAlert("BGStats Import", message, "OK"); }
		async void HelpScorePal_Clicked(object sender, EventArgs e) { var message = "Import from a ScorePal .realm file.\n\nBoard Record will import games, plays and scoresheets from ScorePal. Any plays it determines to be a match which does not already contain a detailed scoresheet will be updated, otherwise it will be ignored."; await DisplayAlert("ScorePal Import", message, "OK"); }
		async void HelpRetrieveGameTags_Clicked(object sender, EventArgs e) { await DisplayAlert("Retrieve Game Tags", "Will retrieve all game mechanic and categories for your games from BGG. From the next screen you can then choose which of these values you would like to use to create and assign new game tags.", "OK"); }

		/// <summary>
		/// Hands the app's log file to the platform share sheet through Xamarin.Essentials.
		/// </summary>
		async void SendLog_Clicked(object sender, EventArgs e)
		{
			// The flag is raised before the try so that the finally below always lowers it, even
			// when building or sending the request fails.
			ImportInProgress = true;
			try
			{
				// The log is read from the local application data folder, and Path.Combine joins
				// that folder with log.txt; for example, a folder of /data/files gives
				// /data/files/log.txt.
				var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
				// Any exception from creating or sending the share request is caught below and
				// logged rather than shown as a crash.
				await Share.RequestAsync(new ShareFileRequest("Send Log", new ShareFile(Path.Combine(path, "log.txt"))));
			}
			catch (Exception ex) { Log.WriteError(ex, true); }
			finally { ImportInProgress = false; }
		}

		/// <summary>
		/// Hands the database file at Constants.DatabasePath to the platform share sheet, using the
		/// same flag and error handling as the log handler.
		/// </summary>
		async void SendDatabase_Clicked(object sender, EventArgs e)
		{
			ImportInProgress = true;
			try
			{
				// The database is closed first so the shared file is not still in use by the open
				// connection; nothing in this method reopens it afterward.
				DatabaseBase.Database.Close();
				// If Close throws, this share is skipped and the error is logged, and
				// ImportInProgress is still cleared by the finally block.
				await Share.RequestAsync(new ShareFileRequest("Send Database", new ShareFile(Constants.DatabasePath)));
			}
			catch (Exception ex) { Log.WriteError(ex, true); }
			finally { ImportInProgress = false; }
		}

		async void ChangeLog_Clicked(object sender, EventArgs e)
		{
			// Pushes a new ChangeLog view onto this page's navigation stack, so going back returns
			// to Settings.
			await Navigation.PushAsync(new Views.ChangeLog());
		}
	}
}
