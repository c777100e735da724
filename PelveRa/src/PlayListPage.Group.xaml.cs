/*
 * Nested list of Play items that also carries a settable name string.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.CommunityToolkit.Extensions;

namespace PelveRa
{
    public partial class PlayListPage : ContentPage
    {
        public class Group : List<Play>
        {
            public string GroupName { get; set; }

            /// <summary>
            /// Only the name is set here; the list starts empty.
            /// </summary>
            public Group(string name)
            {
                GroupName = name;
            }
        }
    }
}
