/*
 * Declares two enums nested in the game list page: its screen modes and its list sort orders.
 */
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    public partial class GameListPage : ContentPage
    {
        public enum enscreenType
        {
            List,
            SingleSelect,
            MultiSelect,
            GameChange
        }
        /// <summary>
        /// 描画用ソート種別
        /// </summary>
        enum enSort
        {
            /// <summary>
            /// Each of the three keys has an ascending and a descending member; only last play puts
            /// its descending member first.
            /// </summary>
            LastPlayDesc,
            LastPlay,
            Alpha,
            AlphaDesc,
            Count,
            CountDesc
        }
    }
}
