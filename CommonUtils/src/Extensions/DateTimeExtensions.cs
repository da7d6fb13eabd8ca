using System;

namespace CommonUtils.Extensions
{
	public static class DateTimeExtensions
	{
		/// <summary>
		/// Keeps the date and the hour and drops minutes and smaller parts: 14:35:10 gives 14:00.
		/// </summary>
		public static DateTime DateWithHour( this DateTime date )
		{
			return date.Date.AddHours( date.Hour );
		}
	}
}
