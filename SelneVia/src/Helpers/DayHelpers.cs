/*
 * Picks the template that applies to a date, and tests one template against a date. Both reduce
 * the date to the same values: month, day of month, week day 1 to 7, code 8 on workdays or 9 on
 * weekends, and the week of the month and week parity from WeekHelper.
 */
using SelneVia.Extensions;
using SelneVia.Models;
using System;
using System.Collections.Generic;

namespace SelneVia.Helpers
{
    public static class DayHelpers
    {
        public static ITemplateDay GetPriorityDay(IEnumerable<ITemplateDay> days, DateTime date)
        {
            int month = date.Month;
            int day = date.Day;
            int day_of_week = date.GetDayOfWeek();
            // For example, a Saturday gives day_of_week 6 and code 9, so templates with WeekDay 6,
            // 9, 0 or null pass the week day test.
            int checked_week_day = date.IsWorkDay() ? 8 : 9;
            WeekData week = WeekHelper.GetCurrentWeek(date);

            // Sorting a copy leaves the caller's sequence untouched. After sorting by CompareDay,
            // the first template that passes every test is the most specific one.
            List<ITemplateDay> sorted_days = new List<ITemplateDay>(days);

            sorted_days.Sort((ITemplateDay a, ITemplateDay b) =>
            {
                return a.CompareDay(b);
            });
            
            foreach (ITemplateDay d in sorted_days)
            {
                if ((d.WeekDay == null) && ((d.MonthNum == month) && (d.MonthDay == day)))
                {
                    return d;
                    
                }

                // A dated template for another date is skipped. A template with WeekDay set is
                // judged only on Week and WeekDay, so its MonthNum and MonthDay are not checked.
                if ((d.WeekDay == null) && ((d.MonthNum != null) && (d.MonthDay != null)))
                {
                    continue;
                }

                // A Week of null or WeekAny matches every week. Week1 to Week5 must equal the week
                // of the month; WeekOdd and WeekEven must match the parity of the week of the year.
                if (((d.Week ?? (int)PeriodicWeeks.WeekAny) != (int)PeriodicWeeks.WeekAny) && (d.Week != ((d.Week < (int)PeriodicWeeks.WeekOdd) ? week.WeekOfMonth : (week.IsEvenWeek ? (int)PeriodicWeeks.WeekEven : (int)PeriodicWeeks.WeekOdd))))
                {
                    continue;
                }
               
                if ((d.WeekDay != day_of_week) && (d.WeekDay != checked_week_day) && ((d.WeekDay != null) && (d.WeekDay != 0)))
                {
                    continue;
                }


                return d;
            }

            // Null when no template matches, which includes an empty sequence.
            return null;
        }
        /// <summary>
        /// Runs the same tests as the loop in GetPriorityDay on a single template, without any
        /// ranking.
        /// </summary>
        public static bool CheckDayForDate(this ITemplateDay day, DateTime date)
        {
            int month = date.Month;
            int month_day = date.Day;
            int day_of_week = date.GetDayOfWeek();
            int checked_week_day = date.IsWorkDay() ? 8 : 9;
            WeekData week = WeekHelper.GetCurrentWeek(date);

            if ((day.WeekDay == null) && ((day.MonthNum == month) && (day.MonthDay == month_day)))
            {
                return true;

            }

            if ((day.WeekDay == null) && ((day.MonthNum != null) && (day.MonthDay != null)))
            {
                return false;
            }

            if (((day.Week ?? (int)PeriodicWeeks.WeekAny) != (int)PeriodicWeeks.WeekAny) && (day.Week != ((day.Week < (int)PeriodicWeeks.WeekOdd) ? week.WeekOfMonth : (week.IsEvenWeek ? (int)PeriodicWeeks.WeekEven : (int)PeriodicWeeks.WeekOdd))))
            {
                return false;
            }

            if ((day.WeekDay != day_of_week) && (day.WeekDay != checked_week_day) && ((day.WeekDay != null) && (day.WeekDay != 0)))
            {
                return false;
            }

            return true;
        }
    }
}
