/*
 * Get-or-add helpers for a plain Dictionary. The builder runs only when the key is absent, so its
 * cost is skipped for existing keys.
 */
using System;
using System.Collections.Generic;

namespace CommonUtils.Extensions
{
	public static class DictionaryExtensions
	{
		public static TValue GetOrAdd<TKey, TValue>( this Dictionary<TKey, TValue> dictionary, TKey key, Func<TValue> value_builder )
		{
			if( !dictionary.ContainsKey( key ) )
				dictionary.Add( key, value_builder() );
			// This lookup returns either the existing value or the one just added.
			return dictionary[key];
		}

		public static TValue GetOrAdd<TKey, TValue>( this Dictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> value_builder )
		{
			if( !dictionary.ContainsKey( key ) )
				dictionary.Add( key, value_builder( key ) );
			return dictionary[key];
		}
	}
}
