/*
 * Holds a bounds-checked index read for read-only lists and a splitter that cuts a list into
 * consecutive chunks.
 */
using System;
using System.Collections.Generic;

namespace CommonUtils.Helpers.Collections
{
    public static class ListHelpers
    {
        public static bool TryGetByIndex<TItem>( this IReadOnlyList<TItem> items, int index, out TItem value )
        {
            // Negative or too-large indexes give false and a default value instead of throwing.
            if( index < 0 || index >= items.Count )
            {
                value = default( TItem );
                return false;
            }
            value = items[ index ];
            return true;
        }

        public static IEnumerable<List<T>> ToChunk<T>( this List<T> items, int chunk_size )
        {
            // This is an iterator method, so this check runs only when enumeration begins, not at
            // the call.
            if( chunk_size <= 0 )
                throw new ArgumentException( "Must be greater than zero", nameof( chunk_size ) );

            var index = 0;
            while( index < items.Count )
            {
                // The last chunk may be shorter: 7 items in chunks of 3 give sizes 3, 3 and 1.
                var size = Math.Min( chunk_size, items.Count - index );
                // GetRange returns a new list, so each chunk is separate from the source list.
                yield return items.GetRange( index, size );
                index += chunk_size;
            }
        }


    }
}
