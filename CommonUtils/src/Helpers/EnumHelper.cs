/*
 * Converts an int to TEnum when it is a defined member, otherwise it returns the given default.
 */
using System;

namespace CommonUtils.Helpers
{
	public static class EnumHelper
	{
		public static TEnum ParseEnum<TEnum>( this int value, TEnum defaultResult = default( TEnum ) )
		{
			var enum_type = typeof( TEnum );
			if( !Enum.IsDefined( enum_type, value ) )
				return defaultResult;

			// Enum.ToObject handles any underlying enum type.
			return (TEnum)Enum.ToObject( enum_type, value );
		}
	}
}
