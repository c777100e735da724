/*
 * Tests whether a collection or sequence is null or has no items.
 */
using System.Collections;
using System.Linq;

namespace PelveRa
{
    public static partial class TaskExtensions
    {
        public static bool IsNullOrEmpty( this ICollection list )
        {
            return list == null || list.Count == 0;
        }

        public static bool IsNullOrEmpty( this IEnumerable list )
        {
            // Any stops at the first element, so at most one item of the sequence is enumerated.
            return list == null || !list.Cast<object>().Any();
        }
    }
}
