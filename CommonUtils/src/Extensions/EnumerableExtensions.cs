/*
 * Builds a HashSet from any sequence, which drops duplicates under the default equality comparer.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using CommonUtils;

namespace CommonUtils.Extensions
{
    public static class EnumerableExtensions
    {
        public static HashSet<T> ToHashSet<T>( this IEnumerable<T> enumerable )
            => new HashSet<T>( enumerable );
    }
}
