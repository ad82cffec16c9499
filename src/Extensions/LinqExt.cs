/*
 * Adds a lazy DistinctBy that keeps only the first element for each key.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Zenlanor.Extensions
{
    internal static class LinqExt
    {
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, System.Func<TSource, TKey> keySelector)
        {
            HashSet<TKey> seenKeys = new HashSet<TKey>();
            foreach (TSource element in source)
            {
                // Add returns false for a key already seen, so keys a, b, a yield only the first
                // two elements.
                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }
    }
}
