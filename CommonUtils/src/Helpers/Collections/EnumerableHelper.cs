/*
 * Builds a ConcurrentDictionary from a sequence, keyed by key_provider.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CommonUtils.Helpers.Collections
{
	public static class EnumerableHelper
	{
		public static ConcurrentDictionary<TKey, TValue> ToConcurrentDictionary<TKey, TValue>(
			this IEnumerable<TValue> items,
			System.Func<TValue, TKey> key_provider )
		{
			var dic = new ConcurrentDictionary<TKey, TValue>();
			foreach( var item in items )
				dic.AddOrUpdate( key_provider( item ), item, ( key, value ) => item );
			return dic;
		}
	}
}
