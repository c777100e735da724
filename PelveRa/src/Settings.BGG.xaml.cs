/*
 * Runs the BoardGameGeek import and the login popup for the settings page. The import handler asks
 * for a username, prefilled from the stored cookie, and fetches the first page of plays. It reads
 * the total count from that page's root, then passes the same reply and total to the bulk import,
 * whose progress reports are written to the progress label. ImportInProgress stays set for the
 * whole attempt and is cleared in finally. After a successful import it checks achievements and
 * sends refresh messages for games and plays.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using PelveRa.Data;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PelveRa
{
    public partial class Settings : ContentPage
    {
        private void UpdateProgress(string percent)
        {
            this.lblProgress.Text = percent;
        }

        private async void btnImportBGG_Clicked(object sender, EventArgs e)
        {
            BGGCookie bgg = new BGGCookie();
            bgg.Load();
            string oldName = bgg.Name;
            var result = await DisplayPromptAsync("BoardGameGeek Import", "Enter the BGG username to import from.", "Begin Import", "Cancel", "username", -1, null, bgg.Name);
            // A null or empty reply, or the literal text "Cancel", ends the handler without
            // importing.
            if (!String.IsNullOrEmpty(result) && result != "Cancel")
            {
                // Progress<T> captures the current synchronization context when it is created, so
                // building it here on the UI thread lets report callbacks update the label safely.
                var progress = new Progress<string>(percent => { lblProgress.Text = percent; });
                try
                {
                    ImportInProgress = true;
                    XDocument reply = await BGG.GetPlayList(result, 1);
                    if (reply != null)
                    {
                        int total;
                        if (reply.Root.Attribute("total") != null && int.TryParse(reply.Root.Attribute("total").Value, out total))
                        {
                            // The entered username is saved only when no name was stored before,
                            // so an existing saved name is never overwritten.
                            if (string.IsNullOrEmpty(oldName))
                            {
                                bgg.Name = result;
                                bgg.Save();
                            }
                            this.lblProgress.LineBreakMode = LineBreakMode.NoWrap;
                            string text = await BGG.ImportBegin(result, progress, cancelationToken.Token, reply, total);
                            await DisplayAlert("Import Complete", text, "OK");
                            Achievement.Check(true);
                            lblProgress.Text = " Done!";
                            MessagingCenter.Send(App.RootPage, "RefreshGames");
                            MessagingCenter.Send(App.RootPage, "RefreshPlays");
                        }
                        else if (reply != null && reply.Root?.Value != null)
                        {
                            await DisplayAlert("Import Failed", reply.Root.Value, "OK");
                        }
                    }
                }
                catch (System.Net.Http.HttpRequestException)
                {
                    // HttpRequestException, SocketException and TaskCanceledException all show the
                    // same connection alert, while any other exception is only logged.
                    await DisplayAlert("Cannot Import", "Connection error trying to import from BGG.", "OK");
                }
                catch (System.Net.Sockets.SocketException)
                {
                    await DisplayAlert("Cannot Import", "Connection error trying to import from BGG.", "OK");
                }
                catch (TaskCanceledException)
                {
                    await DisplayAlert("Cannot Import", "Connection error trying to import from BGG.", "OK");
                }
                catch (Exception ex)
                {
                    Log.WriteError(ex, true);
                }
                finally
                {
                    ImportInProgress = false;
                }
            }
        }
        private async void btnLogin_Clicked(object sender, EventArgs e)
        {
            var result = await this.Navigation.ShowPopupAsync(new Popups.Login());
            // The popup returns an object, and only a boxed true raises change notifications so
            // bindings to IsLoggedIn and UserName refresh.
            if (result is bool && (bool)result == true)
            {
                this.OnPropertyChanged("IsLoggedIn");
                this.OnPropertyChanged("UserName");
            }
        }
    }
}
