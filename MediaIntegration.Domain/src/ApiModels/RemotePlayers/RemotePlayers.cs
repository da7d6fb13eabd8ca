/*
 * JSON shapes exchanged about remote players: the players, their profiles, the media items and
 * media plans sent to them, and their play history. All classes here except PlayerPlayHistoryItem
 * are marked MemberSerialization.OptIn, so only members tagged JsonProperty take part. Several
 * types extend MediaPlan, MediaPlanInfo, PlayHistoryItem, BlockInfo or PagingParams with
 * player-specific fields. Enum fields such as media type, placement method and block type
 * serialize by name through their enums' converters.
 */
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.Configs;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Domain.D2Models.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace MediaIntegration.Domain.ApiModels.RemotePlayers
{
    /// <summary>
    /// Every field is nullable, unlike the matching fields on Player, so a request can leave any of
    /// them out and it deserializes as null.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PlayerGroupParams
    {
        [JsonProperty(PropertyName = "scheduleId")]
        public int? ScheduleId { get; set; }

        [JsonProperty(PropertyName = "syncEnabled")]
        public bool? SyncEnabled { get; set; }

        [JsonProperty(PropertyName = "playbackEnabled")]
        public bool? PlaybackEnabled { get; set; }
    }

    /// <summary>
    /// Name carries the data-annotation Required attribute, which Newtonsoft does not check. A
    /// payload without a name still deserializes, leaving Name null until a validator runs.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Player
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        [Required]
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "scheduleId")]
        public int? ScheduleId { get; set; }

        [JsonProperty(PropertyName = "syncEnabled")]
        public bool SyncEnabled { get; set; }

        [JsonProperty(PropertyName = "playbackEnabled")]
        public bool PlaybackEnabled { get; set; }

        [JsonProperty(PropertyName = "syncPeriod")]
        public int SyncPeriod { get; set; }
    }

    /// <summary>
    /// Adds a network address, computer name and two timestamps to Player. Both timestamps are
    /// nullable, so an absent value stays null.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PlayerInfo : Player
    {
        [JsonProperty(PropertyName = "ipAddress")]
        public string IpAddress { get; set; }

        [JsonProperty(PropertyName = "computerName")]
        public string ComputerName { get; set; }

        [JsonProperty(PropertyName = "lastSync")]
        public DateTime? LastSync { get; set; }

        [JsonProperty(PropertyName = "fullLogUploadTime")]
        public DateTime? FullLogUploadTime { get; set; }
    }

    /// <summary>
    /// Ties a media item to the spot and media plan it belongs to, with its placement method and
    /// its sort position.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PlayerMediaItem
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        [JsonProperty(PropertyName = "type")]
        public MediaType Type { get; set; }

        [Required]
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "duration")]
        public int Duration { get; set; }

        [JsonProperty(PropertyName = "spotId")]
        public int SpotId { get; set; }

        [JsonProperty(PropertyName = "mediaPlanId")]
        public int MediaPlanId { get; set; }

        [JsonProperty(PropertyName = "placementMethod")]
        public PlacementMethod PlacementMethod { get; set; }

        [JsonProperty(PropertyName = "sortPosition")]
        public int SortPosition { get; set; }
    }

    /// <summary>
    /// Lists the players and player profiles a media plan is attached to. Either list is null when
    /// the JSON omits it.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MediaPlanToPlayerAndProfiles
    {
        [JsonProperty(PropertyName = "mediaPlanId")]
        public int MediaPlanId { get; set; }

        [JsonProperty(PropertyName = "playerIds")]
        public List<int> PlayerIds { get; set; }

        [JsonProperty(PropertyName = "playerProfileIds")]
        public List<int> PlayerProfileIds { get; set; }
    }

    /// <summary>
    /// Adds no members. It reuses MediaPlan's members under a player-specific type.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PlayerMediaPlan : MediaPlan
    {
    }

    /// <summary>
    /// Adds no members. It reuses MediaPlanInfo's members under a player-specific type.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PlayerMediaPlanInfo : MediaPlanInfo
    {
    }

    /// <summary>
    /// Unlike PlayerMediaPlanFullInfo, this carries the plan's status alongside its spots and
    /// attachments.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PlayerMediaPlanFull
    {
        [JsonProperty(PropertyName = "mediaPlan")]
        public PlayerMediaPlan MediaPlan { get; set; }

        [JsonProperty(PropertyName = "status")]
        public MediaPlanStatus Status { get; set; }

        [JsonProperty(PropertyName = "spots")]
        public List<Spot> Spots { get; set; }

        [JsonProperty(PropertyName = "mediaPlanToPlayerAndProfiles")]
        public MediaPlanToPlayerAndProfiles MediaPlanToPlayerAndProfiles { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class PlayerMediaPlanFullInfo
    {
        [JsonProperty(PropertyName = "mediaPlan")]
        public PlayerMediaPlanInfo MediaPlan { get; set; }

        [JsonProperty(PropertyName = "spots")]
        public List<Spot> Spots { get; set; }

        [JsonProperty(PropertyName = "mediaPlanToPlayerAndProfiles")]
        public MediaPlanToPlayerAndProfiles MediaPlanToPlayerAndProfiles { get; set; }
    }

    /// <summary>
    /// Mirrors PlayerMediaPlanFullInfo but replaces the spot list with a GroupUpdateResult. Each
    /// spot is therefore reported as either updated or rejected with a reason, under the JSON key
    /// "spotUpdateResults".
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PlayerMediaPlanFullResult
    {
        [JsonProperty(PropertyName = "mediaPlan")]
        public PlayerMediaPlanInfo MediaPlan { get; set; }

        [JsonProperty(PropertyName = "spotUpdateResults")]
        public GroupUpdateResult<Spot> Spots { get; set; }

        [JsonProperty(PropertyName = "mediaPlanToPlayerAndProfiles")]
        public MediaPlanToPlayerAndProfiles MediaPlanToPlayerAndProfiles { get; set; }
    }

    /// <summary>
    /// Adds a media plan id and the block's type and name to a play history entry.
    /// </summary>
    public class PlayerPlayHistoryItem : PlayHistoryItem
    {
        [JsonProperty(PropertyName = "mediaplanId")]
        public int MediaPlanId { get; set; }

        [JsonProperty(PropertyName = "blockType")]
        public BlockMediaType BlockType { get; set; }

        [JsonProperty(PropertyName = "blockName")]
        public string BlockName { get; set; }
    }

    /// <summary>
    /// Inherits page and perPage from PagingParams, so a filtered list of profiles can be cut to
    /// one page with PagingResultFactory.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PlayerProfileFilterParams : PagingParams
    {
        [JsonProperty(PropertyName = "IdsIncludeIn")]
        public List<int> IdsIncludeIn { get; set; }

        [JsonProperty(PropertyName = "nameStartWith")]
        public string NameStartWith { get; set; }

        [JsonProperty(PropertyName = "addressStartWith")]
        public string AddressStartWith { get; set; }

        [JsonProperty(PropertyName = "pathToRootIdStartWith")]
        public string PathToRootIdStartWith { get; set; }
    }

    /// <summary>
    /// Holds a profile's fields without its id. PlayerProfile adds only Id on top.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class BasePlayerProfile
    {
        [Required]
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// IntegrationApiConfig defines '/' as the delimiter for this path.
        /// </summary>
        [JsonProperty(PropertyName = "pathToRootId")]
        public string PathToRootId { get; set; }

        [JsonProperty(PropertyName = "address")]
        public string Address { get; set; }

        [JsonProperty(PropertyName = "playerIds")]
        public List<int> PlayerIds { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class PlayerProfile : BasePlayerProfile
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }
    }

    /// <summary>
    /// Adds the player media items of a block to BlockInfo.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class RemotePlayerBlockInfo : BlockInfo
    {
        [JsonProperty(PropertyName = "playerMediaItems")]
        public List<PlayerMediaItem> PlayerMediaItems { get; set; }
    }
}
