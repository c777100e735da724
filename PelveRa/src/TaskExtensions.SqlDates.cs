/*
 * Formats dates as SQL-style text, either date only or date with minutes.
 */
using System;

namespace PelveRa
{
    public static partial class TaskExtensions
    {
        public static string ToShortSQL( this DateTime date )
        {
            return date.ToString( "yyyy-MM-dd" );
        }

        public static string ToSQL( this DateTime date )
        {
            // HH gives 24-hour time, and seconds are dropped.
            return date.ToString( "yyyy-MM-dd HH:mm" );
        }
    }
}
