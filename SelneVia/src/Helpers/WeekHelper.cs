using System;
using System.Globalization;

namespace SelneVia.Helpers
{
    public class WeekData
    {
        public bool IsEvenWeek { get; set; }
        public int WeekOfMonth { get; set; }
        public int WeekOfYear { get; set; }

        public WeekData(int week_of_month, int week_of_year, bool even)
        {
            this.WeekOfMonth = week_of_month;
            this.WeekOfYear = week_of_year;
            this.IsEvenWeek = even;
        }
    }
    public static class WeekHelper
    {
        /// <summary>
        /// Uses ISO-style rules: weeks start on Monday, and week 1 is the first week with at least
        /// four days in the year.
        /// </summary>
        public static int GetWeekOfYear(DateTime date)
        {
            return CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(date, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }
        public static int GetWeekOfMonth(DateTime date)
        {
            // Counts weeks from the week that holds the 1st of the month. For example, if the date
            // falls in week 10 and the 1st in week 9, the result is 2. A 1st of January that still
            // lies in week 52 or 53 of the year before counts as week 0 for the weeks after it.
            int first_week = GetWeekOfYear(new DateTime(date.Year, date.Month, 1));
            int date_week = GetWeekOfYear(date);
            return date_week - ((date_week < first_week) ? 0 : first_week) + 1;
        }
        public static WeekData GetCurrentWeek(DateTime date)
        {
            int week_of_month = GetWeekOfMonth(date);
            int week_of_year = GetWeekOfYear(date);
            // Parity of the week of the year, which WeekOdd and WeekEven templates match.
            bool even = (week_of_year % 2) == 0;

            return new WeekData(week_of_month, week_of_year, even);
        }
    }
}
