// Part of the Solrovan content server stand-in: the JSON shapes of its replies, as SolrovanRestApiService reads them.
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolrovanStandIn
{
    public class AuthResponse
    {
        [JsonPropertyName("sessionId")]
        public string SessionId { get; set; }

        [JsonPropertyName("userInfo")]
        public UserInfo UserInfo { get; set; }
    }

    public class UserInfo
    {
        [JsonPropertyName("login")]
        public string Login { get; set; }
    }

    /// <summary>
    /// A phonogram (a PH row) as the content server answers it; names in snake_case like the
    /// request members (name, runtime_planned, file_name, category_id). Type is the MediaType number.
    /// </summary>
    public class PhonogramDto
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("type")]
        public int Type { get; set; }

        [JsonPropertyName("duration")]
        public int Duration { get; set; }

        [JsonPropertyName("runtime_planned")]
        public int RuntimePlanned { get; set; }

        [JsonPropertyName("file_name")]
        public string FileName { get; set; }

        [JsonPropertyName("modify_date")]
        public DateTime ModifyDate { get; set; }

        [JsonPropertyName("freq")]
        public int Freq { get; set; }

        [JsonPropertyName("smpl_size")]
        public int SmplSize { get; set; }

        [JsonPropertyName("ph_start")]
        public int PhStart { get; set; }

        [JsonPropertyName("ph_stop")]
        public int PhStop { get; set; }

        [JsonPropertyName("start_this")]
        public int StartThis { get; set; }

        [JsonPropertyName("start_next")]
        public int StartNext { get; set; }

        public static PhonogramDto From(PhRow ph) => new PhonogramDto
        {
            Id = ph.id, Name = ph.Name, Type = ph.Type, Duration = ph.Duration, RuntimePlanned = ph.Duration,
            FileName = ph.FileName, ModifyDate = ph.ModifyDate, Freq = ph.Freq, SmplSize = ph.SmplSize,
            PhStart = ph.Ph_Start, PhStop = ph.Ph_Stop, StartThis = ph.StartThis, StartNext = ph.StartNext
        };
    }

    public enum ActionType
    {
        None = 0,
        Move = 1,
        Copy = 2,
        Add = 3,
        Remove = 4
    }

    /// <summary>A block of a schedule slice; enums go as their numbers.</summary>
    public class SliceBlock
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("type")]
        public int Type { get; set; }

        [JsonPropertyName("startDateTime")]
        public DateTime StartDateTime { get; set; }

        [JsonPropertyName("freeTimeMs")]
        public int FreeTimeMs { get; set; }

        [JsonPropertyName("fullTimeMs")]
        public int FullTimeMs { get; set; }

        [JsonPropertyName("fixedStartTime")]
        public bool FixedStartTime { get; set; }

        [JsonPropertyName("playerMediaItems")]
        public List<SliceMediaItem> PlayerMediaItems { get; set; } = new List<SliceMediaItem>();
    }

    public class SliceMediaItem
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("type")]
        public int Type { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("duration")]
        public int Duration { get; set; }

        [JsonPropertyName("spotId")]
        public int SpotId { get; set; }

        [JsonPropertyName("mediaPlanId")]
        public int MediaPlanId { get; set; }

        [JsonPropertyName("placementMethod")]
        public int PlacementMethod { get; set; }

        [JsonPropertyName("sortPosition")]
        public int SortPosition { get; set; }
    }
}
