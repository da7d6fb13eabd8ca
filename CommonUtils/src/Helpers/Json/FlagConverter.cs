/*
 * Writes a value as a JSON array of strings by splitting its ToString on ", ", so a flags enum
 * printing "A, B" becomes ["A", "B"]. Reading always yields null.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace CommonUtils.Helpers.Json
{
	public class FlagConverter : JsonConverter
	{
		public override object ReadJson( JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer )
		{
			return null;
		}

		public override void WriteJson( JsonWriter writer, object value, JsonSerializer serializer )
		{
			var quoted_flags = value.ToString().Split( new[]{ ", " }, StringSplitOptions.RemoveEmptyEntries ).Select( f => "\"" + f + "\"" );
			var js = "[" + string.Join( ", ", quoted_flags ) + "]";
			writer.WriteRawValue( js );
		}

		public override bool CanConvert( Type objectType )
		{
			return true;
		}
	}
}
