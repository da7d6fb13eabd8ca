/*
 * Parses XML attribute text into numbers, time spans and dates. A missing attribute or unparsable
 * text returns the caller's default instead of throwing. The numeric parsers turn commas into dots
 * and parse with the invariant culture, so "1,5" and "1.5" both give 1.5. TimeSpan and DateTime
 * text is used unchanged, with the given culture or provider, or the invariant one.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace CommonUtils.Extensions
{
	public static class XAttributeParseExtensions
	{
		public static double ToDouble( this XAttribute a, double def )
		{
			// The null-conditional read makes a missing attribute (a == null) return the default.
			if( a?.Value == null )
				return def;
			// A comma is always read as a decimal point here, never as a thousands separator:
			// "1,234" becomes "1.234" and parses as 1.234, not 1234.
			if( !double.TryParse( a.Value.Replace( ',', '.' ), NumberStyles.Number, CultureInfo.InvariantCulture, out double result ) )
				return def;
			return result;
		}

		public static double? ToDoubleNullable( this XAttribute a, double? def )
		{
			if( a?.Value == null )
				return def;
			if( !double.TryParse( a.Value.Replace( ',', '.' ), NumberStyles.Number, CultureInfo.InvariantCulture, out double result ) )
				return def;
			return result;
		}

		public static int ToInt( this XAttribute a, int def = default )
		{
			if( a?.Value == null )
				return def;
			// NumberStyles.Number allows a decimal point, so int parsing accepts only zero
			// fractions: "5,0" gives 5, while "5,5" fails and returns the default.
			if( !int.TryParse( a.Value.Replace( ',', '.' ), NumberStyles.Number, CultureInfo.InvariantCulture, out int result ) )
				return def;
			return result;
		}

		public static int? ToIntNullable( this XAttribute a, int? def = null )
		{
			if( a?.Value == null )
				return def;
			if( !int.TryParse( a.Value.Replace( ',', '.' ), NumberStyles.Number, CultureInfo.InvariantCulture, out int result ) )
				return def;
			return result;
		}

		public static short ToShort( this XAttribute a, short def = default )
		{
			if( a?.Value == null )
				return def;
			// Values outside -32768..32767 fail to parse, so "40000" returns the default.
			if( !short.TryParse( a.Value.Replace( ',', '.' ), NumberStyles.Number, CultureInfo.InvariantCulture, out short result ) )
				return def;
			return result;
		}

		public static short? ToShortNullable( this XAttribute a, short? def )
		{
			if( a?.Value == null )
				return def;
			if( !short.TryParse( a.Value.Replace( ',', '.' ), NumberStyles.Number, CultureInfo.InvariantCulture, out short result ) )
				return def;
			return result;
		}

		public static TimeSpan ToTimeSpan( this XAttribute a, TimeSpan def, CultureInfo culture_info = null )
		{
			if( a?.Value == null )
				return def;
			// No comma replacement here; the text must match TimeSpan format for the culture in
			// use, e.g. "01:30:00".
			if( !TimeSpan.TryParse( a.Value, culture_info ?? CultureInfo.InvariantCulture, out TimeSpan result ) )
				return def;
			return result;
		}

		public static TimeSpan? ToTimeSpanNullable( this XAttribute a, TimeSpan? def = null, CultureInfo culture_info = null )
		{
			if( a?.Value == null )
				return def;
			if( !TimeSpan.TryParse( a.Value, culture_info ?? CultureInfo.InvariantCulture, out TimeSpan result ) )
				return def;
			return result;
		}

		public static DateTime ToDateTime( this XAttribute a, DateTime def = default, IFormatProvider format_provider = null, DateTimeStyles date_time_styles =  DateTimeStyles.None )
		{
			if( a?.Value == null )
				return def;
			// The styles decide how a missing zone or date part is treated; with None, text
			// without a zone gives an unspecified Kind.
			if( !DateTime.TryParse( a.Value, ( format_provider ) ?? CultureInfo.InvariantCulture, date_time_styles, out DateTime result ) )
				return def;
			return result;
		}

		public static DateTime? ToDateTimeNullable( this XAttribute a, DateTime? def, IFormatProvider format_provider = null, DateTimeStyles date_time_styles =  DateTimeStyles.None )
		{
			if( a?.Value == null )
				return def;
			if( !DateTime.TryParse( a.Value, ( format_provider ) ?? CultureInfo.InvariantCulture, date_time_styles, out DateTime result ) )
				return def;
			return result;
		}
	}
}
