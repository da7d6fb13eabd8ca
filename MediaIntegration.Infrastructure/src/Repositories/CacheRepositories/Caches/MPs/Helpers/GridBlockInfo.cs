/*
 * Holds the timing, ids and type of one grid block, and can render part of it as a BlockInfo XML
 * element.
 */
using System;
using System.Xml.Linq;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs.Helpers
{
public class GridBlockInfo
	{
		public DateTime DateWithHour { get; set; }
		public int ReservedTime { get; set; }
		public int BlockDuration { get; set; }
		public int GridBlockId { get; set; }
		public TimeSpan BlockTime { get; set; }
		public int ClockId { get; set; }
		public int BlockType { get; set; }
		public int BlockTypePosition { get; set; }
		/// <summary>
		/// Only DateWithHour, BlockType and BlockTypePosition become attributes. XAttribute writes
		/// the DateTime in XML round-trip form.
		/// </summary>
		public XElement ToBlockInfoElement()
		{
			return new XElement("BlockInfo",
						 new XAttribute("DateWithHour", DateWithHour),
						 new XAttribute("BlockType", BlockType),
						 new XAttribute("BlockTypePosition", BlockTypePosition)
						 );
		}
	}
}
