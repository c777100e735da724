/*
 * Builds the settings screen. The page binds to itself, and most options read and write
 * Xamarin.Essentials Preferences directly. Its handlers run the long maintenance jobs: JSON backup
 * and restore, BGG collection import, imports from other apps' backup files, database deletion,
 * premium purchase and a feedback email. Each long job sets ImportInProgress to true, reports
 * through a Progress<string> into its own label, and clears the flag in finally. Jobs that change
 * data send "RefreshGames" and "RefreshPlays" through MessagingCenter to App.RootPage. The lazily
 * built static JsonSerializer is shared by backup writing and restore reading, so both sides use
 * the same settings.
 */
using PelveRa.Data;
using PelveRa.ScorePal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Settings : ContentPage
	{
		/// <summary>
		/// Stays null until JsonSerializer is first read. After that, one instance is shared by
		/// every Settings page.
		/// </summary>
		static JsonSerializer jsonSerializer = null;

		public Settings()
		{
			InitializeComponent();
			// The XAML binds straight to the properties below. Most of them raise no change
			// notification, so the page raises it by name wherever a shown value can change.
			BindingContext = this;
			// The constructor hides these three buttons, and no handler in this class shows them
			// again.
			btnDeleteDB.IsVisible = false;
			btnSendDB.IsVisible = false;
			btnSendLog.IsVisible = false;
		}

		public static JsonSerializer JsonSerializer
		{
			get
			{
				// Nulls and default values are left out on write and filled back in on read.
				// TypeNameHandling.Auto writes a type name only where the runtime type differs
				// from the declared one, so a derived object inside a Backup reads back as the
				// same type.
				if (jsonSerializer == null)
				{
					// init serializer
					jsonSerializer = new JsonSerializer()
					{
						ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
						PreserveReferencesHandling = PreserveReferencesHandling.None,
						NullValueHandling = NullValueHandling.Ignore,
						DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate,
						TypeNameHandling = TypeNameHandling.Auto,
						Formatting = Formatting.None,
						ObjectCreationHandling = ObjectCreationHandling.Replace,
						MissingMemberHandling = MissingMemberHandling.Ignore,
						ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
						DateTimeZoneHandling = DateTimeZoneHandling.Unspecified
					};
				}
				return jsonSerializer;
			}
		}

		public bool ForceDarkMode
		{
			get
			{
				// Reads false when the key has never been stored.
				return Preferences.Get("ForceDark", false);
			}
			set
			{
				try
				{
					// The stored value is compared first, so a binding that echoes the same value
					// neither re-saves it nor reapplies the theme.
					if (value != ForceDarkMode)
					{
						Preferences.Set("ForceDark", value);
						var force = DependencyService.Get<IForceTheme>() as IForceTheme;

						// With no platform service registered, only the preference is saved.
						if (force != null)
						{
							force.ForceDark(value);
						}
					}
				}
				catch (Exception ex)
				{
					// A failing preference write or theme call is logged here and never reaches
					// the binding.
					Log.WriteError(ex);
				}
			}
		}

		public bool CustomScoresheetFont
		{
			get
			{
				// Defaults to true, unlike the other display toggles.
				return Preferences.Get("CustomScoresheetFont", true);
			}
			set
			{
				if (value != CustomScoresheetFont)
				{
					Preferences.Set("CustomScoresheetFont", value);
				}
			}
		}

		public bool AutoStartPlayTimer
		{
			get
			{
				return Preferences.Get("AutoStartPlayTimer", false);
			}
			set
			{
				if (value != AutoStartPlayTimer)
				{
					Preferences.Set("AutoStartPlayTimer", value);
				}
			}
		}

		public string IgnoredArticles
		{
			get
			{
				// The default is App.IgnoredArticles joined with commas, so a list of "The" and
				// "A" reads as "The,A".
				return Preferences.Get("IgnoredArticles", string.Join(",", App.IgnoredArticles));
			}
			set
			{
				// A cancelled prompt in Articles_Tapped assigns null, so the null check keeps the
				// stored list.
				if (value != null && value != IgnoredArticles)
				{
					Preferences.Set("IgnoredArticles", value);
					// The text is split on commas without trimming, so "The, A" yields "The" and "
					// A" with a leading space.
					App.IgnoredArticles = value.Split(",").ToList();
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// This setter and the next three write on every assignment and raise no notification. Only
		/// their defaults, all true, set them apart from the other toggles.
		/// </summary>
		public bool AutoLog
		{
			get
			{
				return Preferences.Get("AutoLog", true);
			}
			set
			{
				Preferences.Set("AutoLog", value);
			}
		}

		public bool ExpansionLog
		{
			get
			{
				return Preferences.Get("ExpansionLog", true);
			}
			set
			{
				Preferences.Set("ExpansionLog", value);
			}
		}

		public bool ExpansionImport
		{
			get
			{
				return Preferences.Get("ExpansionImport", true);
			}
			set
			{
				Preferences.Set("ExpansionImport", value);
			}
		}

		public bool TagComments
		{
			get
			{
				return Preferences.Get("TagComments", true);
			}
			set
			{
				Preferences.Set("TagComments", value);
			}
		}

		public bool BGGSync
		{
			get
			{
				return Preferences.Get("BGGSync", false);
			}
			set
			{
				Preferences.Set("BGGSync", value);
				// IsLoggedIn and UserName are also notified, so bindings read them again from BGG
				// when sync is toggled.
				OnPropertyChanged();
				OnPropertyChanged("IsLoggedIn");
				OnPropertyChanged("UserName");
			}
		}

		CancellationTokenSource cancelationToken = new CancellationTokenSource();

		/// <summary>
		/// Each long job sets this true first and clears it in finally, so it resets even when the
		/// job throws.
		/// </summary>
		bool importInProgress = false;

		public bool ImportInProgress
		{
			get
			{
				return importInProgress;
			}
			set
			{
				if (value != importInProgress)
				{
					importInProgress = value;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// IsLoggedIn and IsPremium only pass values through and never notify on their own. Other
		/// members raise their names when the values may have moved.
		/// </summary>
		public bool IsLoggedIn
		{
			get
			{
				return BGG.IsLoggedIn;
			}
		}

		public bool IsPremium
		{
			get
			{
				return App.IsPremium;
			}
		}

		public string LastBackedUp
		{
			get
			{
				// Backup_Clicked stores the date as a short date string. With no backup yet, this
				// reads "Last backup: Never".
				return "Last backup: " + Preferences.Get("Backup", "Never");
			}
		}

		public string PremiumButtonText
		{
			get
			{
				// PaymentPending gives "Confirm Payment"; Unknown, Purchasing and Deferred give
				// "Refresh Status". Every other state, Purchased included, gives "Get Premium".
				// Premium_Clicked tests this same set of states to choose between checking and
				// buying.
				if (App.PremiumState == Plugin.InAppBilling.PurchaseState.PaymentPending)
				{
					return "Confirm Payment";
				}
				else if (new[] { Plugin.InAppBilling.PurchaseState.Unknown, Plugin.InAppBilling.PurchaseState.Purchasing, Plugin.InAppBilling.PurchaseState.Deferred }.Contains(App.PremiumState))
				{
					return "Refresh Status";
				}
				return "Get Premium";
			}
		}

		public string PremiumInfo
		{
			get
			{
				// Purchasing, Deferred and Unknown fall through to one shared message. Any state
				// not listed gives "Premium Inactive.".
				switch (App.PremiumState)
				{
					case Plugin.InAppBilling.PurchaseState.Purchased: return "Premium Active.\nOrder Id: " + App.PremiumId;
					case Plugin.InAppBilling.PurchaseState.Canceled: return "Premium Cancelled. Active until expiry.\nOrder Id: " + App.PremiumId;
					case Plugin.InAppBilling.PurchaseState.FreeTrial: return "Free Trial Active.";
					case Plugin.InAppBilling.PurchaseState.Failed: return "Purchase Failed. Please try again.";
					case Plugin.InAppBilling.PurchaseState.PaymentPending: return "Payment Pending.\nOnce payment has been made click the Confirm Payment button.";
					case Plugin.InAppBilling.PurchaseState.Purchasing:
					case Plugin.InAppBilling.PurchaseState.Deferred:
					case Plugin.InAppBilling.PurchaseState.Unknown: return "Premium Pending";
					default: return "Premium Inactive.";
				}
			}
		}

		public string UserName
		{
			get
			{
				// Returns an empty string when logged out, so the bound label shows nothing.
				if (IsLoggedIn)
				{
					return "Logged in as " + BGG.BGGLogin.Name;
				}
				return "";

			}
		}

		protected override void OnAppearing()
		{
			// The first appearance after a resume is used up and the flag is cleared. Returning
			// early skips base.OnAppearing and all the label resets below, so progress text is
			// kept.
			if (App.IsResuming)
			{
				App.IsResuming = false;
				return;
			}

			base.OnAppearing();
			lblBGStatsProgress.Text = "";
			lblBackupProgress.Text = "";
			lblScorePalProgress.Text = "";
			lblProgress.LineBreakMode = LineBreakMode.WordWrap;
			lblProgress.Text = "Import plays from BGG. Exsiting plays will be ignored.";
			// Premium state may have changed while the page was hidden, so the three computed
			// premium properties are raised again.
			OnPropertyChanged("IsPremium");
			OnPropertyChanged("PremiumInfo");
			OnPropertyChanged("PremiumButtonText");
		}

		async void Articles_Tapped(object sender, EventArgs e)
		{
			// The current list is the prompt's starting text. Cancel returns null, which the
			// setter ignores.
			IgnoredArticles = await DisplayPromptAsync("Ignored Articles", "These words will be ignored if at the start of game titles when sorting alphabetically.", "OK", "Cancel", null, -1, null, IgnoredArticles);
		}

		async void Backup_Clicked(object sender, EventArgs e)
		{
			// Progress<T> captures the synchronization context when it is created, so reports from
			// backup.Create update the label on the UI thread.
			var progress = new Progress<string>(percent =>
			{
				lblBackupProgress.Text = percent;
			});
			ImportInProgress = true;
			try
			{
				var backup = new Backup();

				// Every table is sorted by ID before it goes into the backup, so the order in the
				// file stays stable.
				var players = App.Database.GetAllPlayers().OrderBy(b => b.ID).ToList();
				var locations = App.Database.GetLocations().OrderBy(b => b.ID).ToList();
				var games = App.Database.GetGames().OrderBy(b => b.ID).ToList();
				var plays = App.Database.GetPlays(false).OrderBy(b => b.ID).ToList();
				var objectGroups = App.Database.GetObjectGroups().OrderBy(b => b.ID).ToList();
				var tags = App.Database.GetTags(Tag.enTagType.Game).OrderBy(b => b.ID).ToList();

				await backup.Create(progress, players, locations, games, plays, objectGroups, tags);

				// File.CreateText overwrites any earlier file at Constants.JSONPath. The using
				// block closes the file before it is shared, so the shared copy is complete.
				using (var sw = File.CreateText(Constants.JSONPath))
				{
					JsonSerializer.Serialize(sw, backup, backup.GetType());
				}

				await Share.RequestAsync(new ShareFileRequest()
				{
					Title = "Create Backup",
					File = new ShareFile(Constants.JSONPath),
				});

				// The date is stored only when sharing returns without an exception. A
				// PermissionException skips both this line and the "Backup Saved!" text.
				Preferences.Set("Backup", DateTime.Now.ToShortDateString());
				lblBackupProgress.Text = "Backup Saved!";
				OnPropertyChanged("LastBackedUp");
			}
			catch (PermissionException ex)
			{
				await App.RootPage.DisplayAlert("Permission Denied", "Backup file cannot be saved because permission was denied.\n" + ex.Message, "OK");
			}
			catch (Exception ex)
			{
				Log.WriteError(ex);
			}
			finally
			{
				ImportInProgress = false;
			}
		}

		async void BackupLoad_Clicked(object sender, EventArgs e)
		{
			var progress = new Progress<string>(percent =>
			{
				lblBackupProgress.Text = percent;
			});
			ImportInProgress = true;
			try
			{
				// Only the current platform gets an entry, so on any other platform the dictionary
				// stays empty.
				Dictionary<DevicePlatform, IEnumerable<string>> fileTypes = new Dictionary<DevicePlatform, IEnumerable<string>>();

				if (Device.RuntimePlatform == Device.iOS)
				{
					fileTypes.Add(DevicePlatform.iOS, new[] { "public.json" });               // or general UTType values
				}
				else if (Device.RuntimePlatform == Device.Android)
				{
					fileTypes.Add(DevicePlatform.Android, new[] { "application/json" });
				}

				PickOptions options = new PickOptions
				{
					PickerTitle = "Please select a PelveRa backup file",
					FileTypes = new FilePickerFileType(fileTypes)
				};

				var result = await FilePicker.PickAsync(options);
				if (result != null)
				{
					var fileStream = await result.OpenReadAsync();
					using (var reader = new StreamReader(fileStream))
					{
						// The user confirms after the file is open but before any data is touched.
						// Answering No just disposes the reader.
						if (await DisplayAlert("Restore from Backup?", "This will clear all data and replace it with the backed up data, are you sure you want to continue?", "Yes", "No"))
						{
							Achievement.Reset();

							// Deserialization runs before DeleteDatabase. A malformed file, or one
							// that gives null, throws before the existing data is deleted.
							var backup = (Backup)JsonSerializer.Deserialize(reader, typeof(Backup));
							if (backup == null)
							{
								throw new JsonReaderException("Backup file contains no data.");
							}
							App.Database.DeleteDatabase();
							await backup.Restore(progress);
							// The other pages are told to reload only after Restore has finished.
							MessagingCenter.Send(App.RootPage, "RefreshGames");
							MessagingCenter.Send(App.RootPage, "RefreshPlays");
							lblBackupProgress.Text = "Backup Imported!";
							await DisplayAlert("Restore Complete", "Restore Complete", "OK");
						}
					}
				}
			}
			catch (PermissionException ex)
			{
				await DisplayAlert("Permission Denied", "Backup file cannot be accessed because permission was denied.\n" + ex.Message, "OK");
			}
			catch (JsonReaderException)
			{
				// Malformed JSON and the null check above both land here.
				await App.RootPage.DisplayAlert("Invalid File", "The selected file is not a valid PelveRa JSON backup file.", "OK");
			}
			catch (Exception ex)
			{
				await DisplayAlert("Error Importing", "Could not import this file. Make sure you selected a valid PelveRa backup file.", "OK");
				Log.WriteError(ex, false);
			}
			finally
			{
				ImportInProgress = false;
			}
		}

		async void CollectionImport_Clicked(object sender, EventArgs e)
		{
			var cookie = new BGGCookie();
			cookie.Load();

			// The old name is kept so a new one is saved only when none was stored. With a stored
			// name A, importing for name B leaves A in the cookie.
			string currentName = cookie.Name;
			var response = await DisplayPromptAsync("BoardGameGeek Collection Import", "Enter the BGG username to import from.", "Begin Import", "Cancel", "username", -1, null, cookie.Name);
			// Null from Cancel, an empty entry, or the literal text "Cancel" all stop before any
			// work starts.
			if (string.IsNullOrEmpty(response) || response == "Cancel") return;
			if (string.IsNullOrEmpty(currentName))
			{
				cookie.Name = response;
				cookie.Save();
			}

			var progress = new Progress<string>(percent =>
			{
				lblProgress.Text = percent;
			});
			try
			{
				ImportInProgress = true;

				// Progress lines are kept to one line during the import. OnAppearing turns word
				// wrap back on.
				lblProgress.LineBreakMode = LineBreakMode.NoWrap;
				var games = App.Database.GetGames();
				// Every game starts clean, so afterwards only games marked by UpdateCollection or
				// by the linking loop below are saved.
				games.ForEach(g => g.IsDirty = false);
				var newGames = await BGG.UpdateCollection(response, progress, games, false, true);

				//now update any expansions that were imported
				foreach (var game in games)
				{
					if (!game.ExpansionIDs.IsNullOrEmpty())
					{
						foreach (var id in game.ExpansionIDs)
						{
							if (games.FirstOrDefault(q => q.BGGID == id) != null)
							{
								if (game.Expansions.IsNullOrEmpty())
								{
									game.Expansions = App.Database.GetExpansions(game.ID);
								}

								var exp = games.FirstOrDefault(q => q.BGGID == id);
								if (exp != null && !game.Expansions.Any(m => m.ID == exp.ID))
								{
									game.Expansions.Add(exp);
									game.IsDirty = true;
								}
							}
						}
					}
				}

				// All dirty games are saved in one transaction, so the saves commit together.
				DatabaseBase.Database.RunInTransaction(() =>
				{
					foreach (var game in games)
					{
						if (game.IsDirty)
						{
							game.Save(null, false);
						}
					}
				});

				// A null or empty result shows "Update Complete" instead of a list of titles.
				if (!newGames.IsNullOrEmpty())
				{
					var message = "";

					foreach (var game in newGames)
					{
						message += $"\n{game.Title}";
					}
					await DisplayAlert("New Games Added", message, "OK");
				}
				else
				{
					await DisplayAlert("Update Complete", "Done!", "OK");
				}
				lblProgress.Text = " Done!";
				MessagingCenter.Send(App.RootPage, "RefreshGames");
				MessagingCenter.Send(App.RootPage, "RefreshPlays");
			}
			catch (HttpRequestException)
			{
				await DisplayAlert("Cannot Update", "Connection error trying to update collection from BGG.", "OK");
			}
			catch (SocketException)
			{
				await DisplayAlert("Cannot Update", "Connection error trying to update collection from BGG.", "OK");
			}
			catch (TaskCanceledException)
			{
				await DisplayAlert("Cannot Update", "Connection error trying to update collection from BGG.", "OK");
			}
			catch (Exception ex)
			{
				Log.WriteError(ex);
			}
			finally
			{
				ImportInProgress = false;
			}
		}

		async void DeleteDatabase_Clicked(object sender, EventArgs e)
		{
			// The flag is set before the confirmation, so it stays set while the dialog is open.
			ImportInProgress = true;
			try
			{
				if (await DisplayAlert("Delete Database?", "This will clear all data, are you sure you want to continue?", "Yes", "No"))
				{
					// Here the database is deleted before achievements are reset. Restore resets
					// achievements first.
					App.Database.DeleteDatabase();
					Achievement.Reset();
					await DisplayAlert("Delete Complete", "Delete Complete", "OK");
				}
			}
			catch (Exception ex)
			{
				Log.WriteError(ex);
			}
			finally
			{
				ImportInProgress = false;
			}
		}

		async void RetrieveGameTags_Clicked(object sender, EventArgs e)
		{
			await Navigation.PushAsync(new BGGTags(), false);
		}

		void Logout_Clicked(object sender, EventArgs e)
		{
			BGG.Logout();
			// Both values come from BGG, so after logout the bindings have to read them again.
			OnPropertyChanged("IsLoggedIn");
			OnPropertyChanged("UserName");
		}

		async void Premium_Clicked(object sender, EventArgs e)
		{
			var result = "";

			// A purchase still in progress is re-checked, and any other state starts a new
			// purchase. A non-empty result is the error text to show.
			if (new[] { Plugin.InAppBilling.PurchaseState.PaymentPending, Plugin.InAppBilling.PurchaseState.Unknown, Plugin.InAppBilling.PurchaseState.Purchasing, Plugin.InAppBilling.PurchaseState.Deferred }.Contains(App.PremiumState))
			{
				result = await App.CheckPremiumPurchase();
			}
			else
			{
				result = await App.MakePurchase("Settings");
			}
			if (!string.IsNullOrEmpty(result))
			{
				await DisplayAlert("Purchase Failed", result, "OK");
			}
			OnPropertyChanged("IsPremium");
			OnPropertyChanged("PremiumInfo");
			OnPropertyChanged("PremiumButtonText");
		}

		/// <summary>
		/// Returns Granted at once. On iOS a Denied status is returned without asking, because the
		/// system won't show the request again. Otherwise it asks, and the answer may still be
		/// Denied.
		/// </summary>
		public async Task<PermissionStatus> CheckAndRequestPermission(Permissions.BasePlatformPermission permission)
		{
			var status = await permission.CheckStatusAsync();
			if (status == PermissionStatus.Granted)
				return status;

			if (status == PermissionStatus.Denied && DeviceInfo.Platform == DevicePlatform.iOS)
			{
				// Prompt the user to turn on in settings
				// On iOS once a permission has been denied it may not be requested again from the application
				return status;
			}

			status = await permission.RequestAsync();
			return status;
		}

		async void BGStats_Clicked(object sender, EventArgs e)
		{
			var progress = new Progress<string>(percent =>
			{
				lblBGStatsProgress.Text = percent;
			});
			ImportInProgress = true;
			try
			{
				Dictionary<DevicePlatform, IEnumerable<string>> fileTypes = new Dictionary<DevicePlatform, IEnumerable<string>>();

				if (Device.RuntimePlatform == Device.iOS)
				{
					fileTypes.Add(DevicePlatform.iOS, new[] { "public.json" });               // or general UTType values
				}
				else if (Device.RuntimePlatform == Device.Android)
				{
					fileTypes.Add(DevicePlatform.Android, new[] { "application/json" });
				}

				PickOptions options = new PickOptions
				{
					PickerTitle = "Please select a BG Stats backup file",
					FileTypes = new FilePickerFileType(fileTypes)
				};
				var result = await FilePicker.PickAsync(options);
				if (result != null)
				{
					var fileStream = await result.OpenReadAsync();
					using (var reader = new StreamReader(fileStream))
					{
						// The whole file is read into memory. A top-level primitive value is not a
						// JContainer, so the cast gives null and null is passed on.
						var text = await reader.ReadToEndAsync();

						var json = JsonConvert.DeserializeObject(text) as JContainer;

						await BGG.BGStatsImport(progress, json);
						// Achievements are checked again because the import added plays and games.
						Achievement.Check(true);
						MessagingCenter.Send(App.RootPage, "RefreshGames");
						MessagingCenter.Send(App.RootPage, "RefreshPlays");
						lblBGStatsProgress.Text = " Done!";
					}
				}
			}
			catch (PermissionException ex)
			{
				await DisplayAlert("Permission Denied", "BG Stats file cannot be accessed because permission was denied.\n" + ex.Message, "OK");
			}
			catch (JsonReaderException)
			{
				await DisplayAlert("Invalid File", "The selected file is not a valid BG Stats JSON backup file.", "OK");
			}
			catch (Exception ex)
			{
				Log.WriteError(ex);
			}
			finally
			{
				ImportInProgress = false;
			}
		}

		async void ScorePal_Clicked(object sender, EventArgs e)
		{
			var progress = new Progress<string>(percent =>
			{
				lblScorePalProgress.Text = percent;
			});
			ImportInProgress = true;
			try
			{
				Dictionary<DevicePlatform, IEnumerable<string>> fileTypes = new Dictionary<DevicePlatform, IEnumerable<string>>();

				// Only Android gets a filter, and only a generic binary type, so on iOS the
				// dictionary stays empty.
				if (Device.RuntimePlatform == Device.Android)
				{
					fileTypes.Add(DevicePlatform.Android, new[] { "application/octet-stream" });
				}

				PickOptions options = new PickOptions
				{
					PickerTitle = "Please select a ScorePal backup file",
					FileTypes = new FilePickerFileType(fileTypes)
				};
				var result = await FilePicker.PickAsync(options);
				if (result != null)
				{
					// The picker cannot tell a .realm file by type, so the file name's extension
					// is checked here instead.
					if (result.FileName.EndsWith("realm", StringComparison.OrdinalIgnoreCase))
					{
						// The importer gets a file path rather than a stream. Its permission
						// denial is caught on its own below.
						await ScorePal.ScorePal.Import(progress, result.FullPath);
						Achievement.Check(true);
						MessagingCenter.Send(App.RootPage, "RefreshGames");
						MessagingCenter.Send(App.RootPage, "RefreshPlays");
						lblScorePalProgress.Text = " Done!";
					}
					else
					{
						await DisplayAlert("Invalid File", "The selected file is not a valid ScorePal .realm backup file.", "OK");
					}
				}
			}
			catch (Realms.Exceptions.RealmPermissionDeniedException ex)
			{
				await DisplayAlert("Permission Denied", "ScorePal file cannot be accessed because permission was denied.\n" + ex.Message, "OK");
			}
			catch (PermissionException ex)
			{
				await DisplayAlert("Permission Denied", "ScorePal file cannot be accessed because permission was denied.\n" + ex.Message, "OK");
			}
			catch (Exception ex)
			{
				Log.WriteError(ex);
			}
			finally
			{
				ImportInProgress = false;
			}
		}

		async void Email_Clicked(object sender, EventArgs e)
		{
			try
			{
				// Devices with no email support raise FeatureNotSupportedException. Any other
				// failure is shown and then logged.
				await Email.ComposeAsync(new EmailMessage
				{
					Subject = "PelveRa Issue",
					Body = "Please submit any bugs, issues, suggestions or feature requests. If anything is not working, or doesn't feel clear or intuitive to use, let me know.",
					To = new List<string> { "feedback@support.example" },
					BodyFormat = EmailBodyFormat.PlainText
				});
			}
			catch (FeatureNotSupportedException)
			{
				await DisplayAlert("Email Failed", "Email is not supported on this device.", "OK");
			}
			catch (Exception ex)
			{
				await DisplayAlert("Email Failed", "There was an unexpected error.", "OK");
				Log.WriteError(ex, false);
			}
		}
	}
}
