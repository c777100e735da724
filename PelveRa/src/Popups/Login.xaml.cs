/*
 * A login popup for BGG: the login button checks that both fields are filled, shows a spinner
 * while BGG.Login runs, and closes the popup with true on success. Cancel and tapping outside both
 * close it with false, so code awaiting the popup's result gets a yes/no answer.
 */
using System;
using PelveRa.Data;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PelveRa.Popups
{
	public partial class Login : Popup
	{
		public Login ()
		{
			InitializeComponent ();
		}

		async void Login_Clicked (object sender, EventArgs e)
		{
			try 
			{
				// Set by the catch blocks for connection failures, so the alert is awaited after
				// the inner try has exited.
				int check = 0;
				try
				{
					if (string.IsNullOrEmpty(txtUsername.Text))
					{
						await App.RootPage.DisplayAlert("No Username", "Please enter a username", "OK");
						return;
					}

					if (string.IsNullOrEmpty(txtPassword.Text))
					{
						await App.RootPage.DisplayAlert("No Password", "Please enter a password", "OK");
						return;
					}

					loginLoader.IsRunning = true;
					
					if (!await BGG.Login(txtUsername.Text, txtPassword.Text))
					{
						await App.RootPage.DisplayAlert("Unable to Login", "There was a problem logging you into BGG. Check your connection and credentials and try again.", "OK");
						return;
					}

					Dismiss(true);
				}
				catch (System.Net.Http.HttpRequestException) 
				{
					check = 1;
				}
				catch (System.Net.Sockets.SocketException)
				{
					check = 2;
				}
				catch (System.Threading.Tasks.TaskCanceledException)
				{
					check = 3;
				}
				catch (Exception ex) 
				{
					// Unexpected errors are logged and end the popup with false instead of showing
					// an alert.
					Log.WriteError(ex, true);
					Dismiss(false);
					return;
				}

				switch (check) 
				{
					case 1:
						await App.RootPage.DisplayAlert("Cannot Login", "Connection error trying to login to BGG.", "OK");
						return;
					case 2:
						await App.RootPage.DisplayAlert("Cannot Login", "Connection error trying to login to BGG.", "OK");
						return;
					case 3:
						await App.RootPage.DisplayAlert("Cannot Login", "Connection error trying to login to BGG.", "OK");
						return;
				}
			}
			finally
			{
				// Runs on every exit, including failed logins and connection errors, so the
				// spinner stops.
				loginLoader.IsRunning = false;
			}
		}

		void LoginCancel_Clicked(object sender, EventArgs e)
        {
			Dismiss(false);
		}

		protected override object GetLightDismissResult()
        {
			return false;
        }
	}
}
