// Stand-in for the Xamarin.CommunityToolkit package: the toast, written to standard output.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Extensions
{
    /// <summary>Stand-in for the toolkit's toast extension.</summary>
    public static class VisualElementExtensions
    {
        /// <summary>Writes "Toast: &lt;message&gt;" to standard output and completes at once
        /// (there is no screen to show it on for the duration).</summary>
        public static Task DisplayToastAsync(this VisualElement element, string message, int durationMilliseconds = 3000)
        {
            Console.Out.WriteLine("Toast: " + message);
            return Task.CompletedTask;
        }
    }
}
