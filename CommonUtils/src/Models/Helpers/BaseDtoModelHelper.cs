/*
 * Compares trackable models by Id and stamp value. Lists are equal when they have the same count
 * and match pair by pair in order. Dictionaries are sorted by key and then compared as lists.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CommonUtils.Models.Helpers
{
    public static class BaseDtoModelHelper
    {
        public static bool DtoIsEqualTo<T>( this T a, T b )
            where T : BaseTrackableDtoModel
        {
            return a.Id == b.Id && a.StampLong == b.StampLong;
        }

        public static bool DtoListAreEqualTo<T>( this IList<T> a, IList<T> b )
            where T : BaseTrackableDtoModel
        {
            // The count check comes first, so b[i] is never read past its end.
            return a.Count == b.Count && !a.Where( ( t, i ) => !t.DtoIsEqualTo( b[ i ] ) ).Any();
        }

        public static bool DtoListAreEqualTo<T>( this ConcurrentDictionary<int, T> a, ConcurrentDictionary<int, T> b )
            where T : BaseTrackableDtoModel
        {
            // The keys themselves are not compared; they only set the order of the values.
            var ao = a.OrderBy( x => x.Key ).Select( x => x.Value ).ToList();
            var bo = b.OrderBy( x => x.Key ).Select( x => x.Value ).ToList();
            return ao.DtoListAreEqualTo( bo );
        }
    }
}
