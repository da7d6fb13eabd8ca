/*
 * Date helpers and an ordering for template days: IsWorkDay and GetDayOfWeek turn a DateTime into
 * the codes that templates use, and CompareDay ranks templates from most to least specific, which
 * GetPriorityDay in DayHelpers relies on when it sorts before searching.
 */
using SelneVia.Models;
using System;

namespace SelneVia.Extensions
{
    public static class DayExtensions
    {
        public static bool IsWorkDay(this DateTime date)
        {
            return (date.DayOfWeek != DayOfWeek.Sunday) && (date.DayOfWeek != DayOfWeek.Saturday);
        }
        /// <summary>
        /// Numbers days from Monday as 1 to Sunday as 7, moving Sunday from the framework's 0 to
        /// the end.
        /// </summary>
        public static int GetDayOfWeek(this DateTime date)
        {
            if (date.DayOfWeek == DayOfWeek.Sunday)
                return 7;

            return (int)date.DayOfWeek;

        }
        /// <summary>
        /// Dated templates come first, ordered by month and then by day; the rest are ordered by
        /// week code and then by week day.
        /// </summary>
        public static int CompareDay(this ITemplateDay day, ITemplateDay other)
        {
            //Simple case: Day by month/day_number
            bool self_has_date = ((day.WeekDay == null) && (day.MonthDay != null) && (day.MonthNum != null));
            bool other_has_date = ((other.WeekDay == null) && (other.MonthDay != null) && (other.MonthNum != null));

            if (self_has_date != other_has_date)
            {
                // A template with a full month and day always sorts before one without.
                return self_has_date ? -1 : 1;
            }

            //If both has day_by month, compare it
            if (self_has_date)
            {
                if (day.MonthNum != other.MonthNum)
                {
                    return (day.MonthNum < other.MonthNum) ? -1 : 1;
                }

                if (day.MonthDay != other.MonthDay)
                {
                    return (day.MonthDay < other.MonthDay) ? -1 : 1;
                }

                return 0;
            }

            //Compare by week, any week have lower priority

            PeriodicWeeks self_week = (PeriodicWeeks)(day.Week ?? (int)PeriodicWeeks.WeekAny);
            if (self_week == PeriodicWeeks.WeekAny)
            {
                // Null or WeekAny becomes Max, which is 8, so it sorts after Week1 to Week5 and
                // after WeekOdd and WeekEven.
                self_week = PeriodicWeeks.Max;
            }

            PeriodicWeeks other_week = (PeriodicWeeks)(other.Week ?? (int)PeriodicWeeks.WeekAny);
            if (other_week == PeriodicWeeks.WeekAny)
            {
                other_week = PeriodicWeeks.Max;
            }

            if (self_week != other_week)
            {
                return (self_week < other_week) ? -1 : 1;
            }

            //Identical week, compare week day
            int self_day = day.WeekDay ?? 0;
            if (self_day == 0)
            {
                // Null or 0 becomes 10, so any-day templates sort after days 1 to 7 and after the
                // codes 8 and 9.
                self_day = 10;
            }

            int other_day = other.WeekDay ?? 0;
            if (other_day == 0)
            {
                other_day = 10;
            }

            if (self_day != other_day)
            {
                return (self_day < other_day) ? -1 : 1;
            }


            return 0;
        }
    }
}
