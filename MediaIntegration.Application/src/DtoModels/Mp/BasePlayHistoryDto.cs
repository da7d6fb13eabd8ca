/*
 * Records one play of a media item: which item, when it played, and its size.
 */
using System;
namespace MediaIntegration.Application.DtoModels.Mp
{
    public class BasePlayHistoryDto
    {
        public int MediaItemId { get; set; }

        public DateTime PlayTime { get; set; }

        public int PlaySize { get; set; }
    }
}
