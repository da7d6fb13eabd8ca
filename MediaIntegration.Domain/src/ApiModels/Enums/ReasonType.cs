/*
 * Lists the reasons a batch item can be rejected, and turns each reason into a fixed English text
 * with an optional detail appended.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace MediaIntegration.Domain.ApiModels.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ReasonType
    {
        None,
        WrongBlockId,
        WrongMediaPlanId,
        BlockIsNotExistOrNotAllowed,
        MediaItemNotFound,
        WrongPlacementDate,
        BlockNotFound,
        BlockHasNotEnoughFreeTime,
        CommitError,
        NotFound
    }

    public static class ReasonTypeExtensions
    {
        public static string FormatMessage(this ReasonType type, string message = null)
        {
            // Every defined value has its own text. An integer cast to ReasonType outside 0 to 9
            // reaches the default arm and throws ArgumentOutOfRangeException.
            var formattedMessage = type switch
            {
                ReasonType.None => "-",
                ReasonType.WrongBlockId => "Wrong Block Id",
                ReasonType.WrongMediaPlanId => "Wrong MediaPlan Id",
                ReasonType.BlockIsNotExistOrNotAllowed => "Block is not exist or not allowed",
                ReasonType.MediaItemNotFound => "MediaItem not found",
                ReasonType.WrongPlacementDate => "Wrong placement date",
                ReasonType.BlockNotFound => "Block not found",
                ReasonType.BlockHasNotEnoughFreeTime => "Block has not enough free time",
                ReasonType.CommitError => "Commit error",
                ReasonType.NotFound => "Not found",
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
            };

            // A null or empty detail leaves the text unchanged. Otherwise the detail follows a
            // period and a space, so BlockNotFound with "id 7" gives "Block not found. id 7".
            if (!string.IsNullOrEmpty(message))
                formattedMessage += $". {message}";

            return formattedMessage;
        }
    }
}
