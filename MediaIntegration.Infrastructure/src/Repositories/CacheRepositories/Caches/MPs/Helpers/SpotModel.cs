/*
 * Wraps an API spot with the block date-hour, media type and number parsed from its block id. It
 * also carries settable status, reserved-time change, grid block and error fields.
 */
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Enums;
using System;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs.Helpers
{
	public class SpotModel
	{
		public Spot Spot { get; private set; }
		public DateTime DateWithHour { get; private set; }
		public MediaIntegration.Domain.D2Models.Enums.BlockMediaType BlockType { get; private set; }
		public short BlockNumber { get; private set; }
		public short PositionInBlock { get; private set; }
		public int BlockReservedTimeChangeMs { get; set; }
		public MediaItemStatus Status { get; set; }
		public GridBlockInfo BlockInfo { get; set; }
		public ReasonType ErrorType { get; set; }
		/// <summary>
		/// Any ErrorType other than None counts as an error, whether the constructor set it or a
		/// caller did through the setter.
		/// </summary>
		public bool HasError => ErrorType != ReasonType.None;
		public string ErrorMessage { get; set; }
		/// <summary>
		/// When the block id cannot be parsed, DateWithHour, BlockType and BlockNumber keep their
		/// defaults and ErrorType becomes WrongBlockId, so HasError is true.
		/// </summary>
		public SpotModel(Spot spot, short position_in_block)
		{
			Spot = spot;
			PositionInBlock = position_in_block;

			if (BlockInfoHelper.DeconstructBlockId(spot.BlockId, out DateTime date, out int hour, out var blockType, out var blockNumber))
			{
				// Drops any time of day on the parsed date and adds the hour alone, so a date
				// carrying 10:35 with hour 14 yields that day at 14:00:00.
				DateWithHour = date.Date + new TimeSpan(hour, 0, 0);
				BlockType = blockType;
				BlockNumber = blockNumber;
			}
			else
			{
				ErrorType = ReasonType.WrongBlockId;
			}
		}
	}
}
