/*
 * Selects an Entry's whole text when it gains focus, ignoring repeat focus events for the entry
 * already recorded as focused.
 */
using Xamarin.Forms;

namespace PelveRa
{
	public partial class GamePage : ContentPage
	{
		#region Entry Events

		private void Entry_Focused(object sender, FocusEventArgs e)
		{
			
			if (sender is Entry ent)
			{
				if (currentlyFocused == ent)
					return;

				currentlyFocused = ent;
				// Queued on the main thread rather than set inline; null text gives an empty
				// selection.
				Dispatcher.BeginInvokeOnMainThread(() =>
				{
					ent.CursorPosition = 0;
					ent.SelectionLength = ent.Text?.Length ?? 0;
				});
			}

		}

		#endregion
	}
}
