/*
 * A flags set of media plan statuses, with bits starting at 2 and doubling up to 128. Its
 * converter writes a value as a JSON array of flag names. It reads back either such an array or a
 * plain number. The Description attributes play no part in either direction.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.ComponentModel;
using System.Linq;

namespace MediaIntegration.Domain.ApiModels.Enums
{
    [Flags]
    [JsonConverter(typeof(MediaPlanPermissionFlagConverter))]
    public enum MediaPlanPermission : int
    {
        [Description("-")]
        None = 0,

        [Description("New")]
        New = 2,

        [Description("Agreed")]
        Agreed = 4,

        [Description("Reserved")]
        Reserved = 8,

        [Description("Approved")]
        Approved = 16,

        [Description("OnAir")]
        OnAir = 32,

        [Description("Blocked")]
        Blocked = 64,

        [Description("Closed")]
        Closed = 128,
    }

    public class MediaPlanPermissionFlagConverter : JsonConverter<MediaPlanPermission>
    {
        public override void WriteJson(JsonWriter writer, MediaPlanPermission value, JsonSerializer serializer)
        {
            // Enum.ToString on a flags value joins names with ", ", so New | Agreed becomes
            // ["New", "Agreed"]. None becomes ["None"]. A value with bits outside the defined
            // flags prints as a number, which is then quoted.
            var flag_names = value.ToString()
                .Split(new [] { ", "}, StringSplitOptions.RemoveEmptyEntries)
                .Select(f => $"\"{f}\"");

            writer.WriteRawValue($"[{string.Join(", ", flag_names)}]");
        }

        public override MediaPlanPermission ReadJson(JsonReader reader, Type objectType, MediaPlanPermission existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.StartArray)
            {
                // A null array counts as empty and gives None. Each name is parsed
                // case-sensitively and OR-ed into the result, and an unknown name makes Enum.Parse
                // throw ArgumentException.
                var flags = serializer.Deserialize<string[]>(reader) ?? new string[0];
                return flags.Aggregate(MediaPlanPermission.None,
                    (result, f) => result | (MediaPlanPermission) Enum.Parse(typeof(MediaPlanPermission), f));
            }

            // Any non-array token is converted by numeric value, so 6 reads as New | Agreed.
            return (MediaPlanPermission) Enum.ToObject(typeof(MediaPlanPermission), reader.Value);
        }
    }
}
