/*
 * Forces the app into dark mode or returns it to following the system setting by changing the
 * local night mode on MainActivity's AppCompat delegate.
 */
using Android.App;
using Android.Content.Res;
using Xamarin.Forms;

namespace PelveRa
{
    public class Theme : IForceTheme
    {
        public void ForceDark(bool force)
        {
            if (force)
            {
                MainActivity.AppDelegate.SetLocalNightMode(AndroidX.AppCompat.App.AppCompatDelegate.ModeNightYes);
            }
            else
            {
                MainActivity.AppDelegate.SetLocalNightMode(AndroidX.AppCompat.App.AppCompatDelegate.ModeNightFollowSystem);
            }
        }
    }
}
