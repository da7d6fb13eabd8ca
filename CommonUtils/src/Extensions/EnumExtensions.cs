/*
 * Converts strings or ints to enum values and falls back to the given default instead of throwing
 * on bad input. A T that is not an enum throws ArgumentException.
 */
using System;

namespace CommonUtils.Extensions
{
	public static class EnumExtensions
	{
		public static T ToEnum<T>( this string value, T defaultValue ) where T : struct
		{
			if( !typeof( T ).IsEnum )
				throw new ArgumentException( "T must be an enumerated type" );
			if( string.IsNullOrEmpty( value ) )
				return defaultValue;
			// The match ignores case, so "red" matches Red.
			if( !Enum.TryParse( value, true, out T result ) )
				return defaultValue;
			return result;
		}

		public static T ToEnum<T>( this int value, T defaultValue = default ) where T : struct
		{
			if( !typeof( T ).IsEnum )
				throw new ArgumentException( "T must be an enumerated type" );

			// Only named members pass, so an int with no matching member returns the default.
			if( !Enum.IsDefined( typeof( T ), value ) )
				return defaultValue;
			return (T)(object)value;
		}
	}
}
