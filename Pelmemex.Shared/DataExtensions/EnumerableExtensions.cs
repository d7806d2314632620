/*
 * Sequence helpers: wrapping one item as a one-element sequence, and running an action on each
 * item of a sequence in order.
 */
using System;
using System.Collections.Generic;

namespace Pelmemex.Shared.DataExtensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// A sequence holding only this item.
        /// </summary>
        public static IEnumerable<T> AsEnumerable<T>(this T item)
        {
            yield return item;
        }

        /// <summary>
        /// Unlike LINQ operators, this enumerates at once; an exception from action stops the loop
        /// at that item.
        /// </summary>
        public static void DoForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }
}
