// Stand-in for the Xamarin.CommunityToolkit package: showing popups, listed for the host until dismissed.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Extensions
{
    /// <summary>Stand-in for the toolkit's popup extensions on INavigation.</summary>
    public static class NavigationExtensions
    {
        static readonly List<Popup> open = new List<Popup>();

        /// <summary>Host hook: the popups now shown, topmost last. A dismissed popup leaves it.
        /// Read it on the UI thread (the app shows and dismisses popups there).</summary>
        public static IReadOnlyList<Popup> OpenPopups { get; } = new ReadOnlyCollection<Popup>(open);

        /// <summary>Shows the popup; the task completes when it is dismissed, with the value given
        /// to <see cref="Popup.Dismiss"/> or, on a light dismiss, the popup's light-dismiss result.</summary>
        public static Task<object> ShowPopupAsync(this INavigation navigation, Popup popup)
        {
            if (popup == null)
                throw new System.ArgumentNullException(nameof(popup));
            var task = popup.Open(out bool opened);
            if (opened)
            {
                // Parent it to the application (unless the app gave it a parent) so that
                // application resources and dynamic resources resolve for its content.
                if (popup.Parent == null && Application.Current != null)
                    popup.Parent = Application.Current;
                lock (open)
                    open.Add(popup);
            }
            return task;
        }

        /// <summary>Shows the popup without waiting for its result.</summary>
        public static void ShowPopup(this INavigation navigation, Popup popup)
        {
            _ = ShowPopupAsync(navigation, popup);
        }

        internal static void Remove(Popup popup)
        {
            lock (open)
                open.Remove(popup);
        }
    }
}
