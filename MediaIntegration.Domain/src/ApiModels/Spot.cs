using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using MediaIntegration.Domain.D2Models.Enums;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels
{
    /// <summary>
    /// DebuggerDisplay affects only how the debugger shows the object, not equality or
    /// serialization.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [DebuggerDisplay("Id={Id}, BlockId={BlockId}, MediaItemId={MediaItemId}")]
    public class Spot
    {
        /// <summary>
        /// Уникальный идентификатор ролика
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }
        /// <summary>
        /// Уникальный идентификатор плэйлиста
        /// </summary>
        [JsonProperty(PropertyName = "mediaPlanId")]
        public int MediaPlanId { get; set; }

        /// <summary>
        /// Уникальный идентификатор блока, аналогичный BlockInfo.Id
        /// </summary>
        [JsonProperty(PropertyName = "blockId")]
        [Required]
        public string BlockId { get; set; }

        /// <summary>
        /// Уникальный идентификатор материала
        /// </summary>
        [JsonProperty(PropertyName = "mediaItemId")]
        public int MediaItemId { get; set; }

        /// <summary>
        /// Стоимость ролика (за выход) по прайслисту, с учётом скидки на материал и скидки плэйлиста
        /// </summary>
        [JsonProperty(PropertyName = "cost")]
        public decimal Cost { get; set; }

        /// <summary>
        /// Способ размещения
        /// </summary>
        [JsonProperty(PropertyName = "placementMethod")]
        public PlacementMethod PlacementMethod { get; set; }

        /// <summary>
        /// Позиция в роликах, где 1 - первый ролик блока, 2 - второй...
        /// </summary>
        [JsonProperty(PropertyName = "sortPosition")]
        public int SortPosition { get; set; }

        /// <summary>
        /// Treats two spots as the same placement when the playlist, block and media item match,
        /// ignoring Id, cost, method and position. Use it to deduplicate placements.
        /// </summary>
        public static IEqualityComparer<Spot> MediaPlanIdBlockIdMediaItemIdComparer { get; } = new MediaPlanIdBlockIdMediaItemIdEqualityComparer();

        private sealed class MediaPlanIdBlockIdMediaItemIdEqualityComparer : IEqualityComparer<Spot>
        {
            public bool Equals(Spot x, Spot y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (ReferenceEquals(x, null)) return false;
                if (ReferenceEquals(y, null)) return false;
                // Spots of different runtime types are never equal, even when the keys match.
                if (x.GetType() != y.GetType()) return false;
                // BlockId compares by ordinal string value, so differing letter case gives
                // different placements.
                return x.MediaPlanId == y.MediaPlanId && x.BlockId == y.BlockId && x.MediaItemId == y.MediaItemId;
            }

            public int GetHashCode(Spot obj)
            {
                // Hashes exactly the fields Equals compares; a null BlockId hashes without
                // throwing.
                return System.HashCode.Combine(obj.MediaPlanId, obj.BlockId, obj.MediaItemId);
            }
        }
    }
}
