/*
 * Carries the outcome of a batch update as JSON. Accepted items go into UpdatedItems, and refused
 * items go into RejectedItems, each paired with a reason type and a readable message. Both
 * collections start empty, so a result with nothing rejected still has an empty list rather than
 * null.
 */
using MediaIntegration.Domain.ApiModels.Enums;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace MediaIntegration.Domain.ApiModels.Common
{
    [JsonObject(MemberSerialization.OptIn)]
    public class RejectedItem<TGroupItem>
    {
        [JsonProperty(PropertyName = "item")] public TGroupItem Item { get; set; }

        [JsonProperty(PropertyName = "reason")]
        public string Reason { get; set; }

        [JsonProperty(PropertyName = "reasonType")]
        public ReasonType ReasonType { get; set; }

        /// <summary>
        /// Reason is built from the fixed text for reason_type, with the optional message appended.
        /// For example, CommitError with "timeout" gives "Commit error. timeout".
        /// </summary>
        public RejectedItem(TGroupItem item, ReasonType reason_type, string message = null)
        {
            Item = item;
            ReasonType = reason_type;
            Reason = reason_type.FormatMessage(message);
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class GroupUpdateResult<TGroupItem>
    {
        [JsonProperty(PropertyName = "updatedItems")]
        public ObservableCollection<TGroupItem> UpdatedItems { get; set; } = new ObservableCollection<TGroupItem>();

        [JsonProperty(PropertyName = "rejectedItems")]
        public ObservableCollection<RejectedItem<TGroupItem>> RejectedItems { get; set; }
            = new ObservableCollection<RejectedItem<TGroupItem>>();
    }
}
