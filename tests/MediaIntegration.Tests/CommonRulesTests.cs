/*
 * Pins the behavior of shared helpers. These are: list diffing by Id, comparing lists of table
 * stamps, two rounding modes, ISO week numbering, choosing the template day that applies to a
 * date, and writing flag enums as JSON arrays. Every test builds its inputs in place and uses
 * fixed dates, so none depends on the clock.
 */
using System;
using System.Collections.Generic;
using CommonUtils.Helpers.Collections;
using CommonUtils.Helpers.Json;
using CommonUtils.Models;
using DataUtils.Common.DataModels;
using MediaPlanner;
using Newtonsoft.Json;
using SelneVia.Helpers;
using SelneVia.Models;
using Xunit;

namespace MediaIntegration.Tests
{
    public class CommonRulesTests
    {
        /// <summary>
        /// Items are matched by Id; Value is the payload the equality callback compares.
        /// </summary>
        private class Item : BaseDtoModel
        {
            public string Value { get; set; }
            public Item(int id, string value) { Id = id; Value = value; }
        }

        [Fact]
        public void ModelListComparer_reports_adds_deletes_and_changes_in_one_walk()
        {
            var old_items = new List<Item> { new Item(1, "a"), new Item(2, "b"), new Item(4, "d"), new Item(6, "f") };
            var new_items = new List<Item> { new Item(2, "b"), new Item(3, "c"), new Item(4, "D"), new Item(7, "g"), new Item(8, "h") };
            var added = new List<int>(); var deleted = new List<int>(); var changed = new List<int>();

            // Ids 2 and 4 are in both lists. 2 has the same value, but 4 goes from "d" to "D", so
            // only 4 counts as changed. 3, 7 and 8 are new and 1 and 6 are gone.
            ModelListComparer.Compare(old_items, new_items, (a, b) => a.Value == b.Value,
                (a, b) => changed.Add(b.Id), i => added.Add(i.Id), i => deleted.Add(i.Id));

            Assert.Equal(new[] { 3, 7, 8 }, added);
            Assert.Equal(new[] { 1, 6 }, deleted);
            Assert.Equal(new[] { 4 }, changed);
        }

        [Fact]
        public void TableStampHelper_compares_by_position_count_and_stamp()
        {
            // Lists match only item by item, including a null at the same position. A different
            // Count, Stamp, null position or length fails, and two null lists also give false.
            var a = new List<TableStamp> { new TableStamp { Count = 1, Stamp = 10 }, null };
            Assert.True(a.IsEqualTo(new List<TableStamp> { new TableStamp { Count = 1, Stamp = 10 }, null }));
            Assert.False(a.IsEqualTo(new List<TableStamp> { new TableStamp { Count = 1, Stamp = 11 }, null }));
            Assert.False(a.IsEqualTo(new List<TableStamp> { new TableStamp { Count = 2, Stamp = 10 }, null }));
            Assert.False(a.IsEqualTo(new List<TableStamp> { null, new TableStamp { Count = 1, Stamp = 10 } }));
            Assert.False(a.IsEqualTo(new List<TableStamp> { new TableStamp { Count = 1, Stamp = 10 } }));
            Assert.False(((IList<TableStamp>)null).IsEqualTo(null));
        }

        [Fact]
        public void RoundHelper_rounds_halves_away_from_zero_or_to_even()
        {
            // 2.345 is a midpoint: MathPrecission rounds it away from zero to 2.35 and -2.35,
            // while BankingPrecission goes to the even digit, 2.34.
            Assert.Equal(2.35m, RoundHelper.Round(2.345m, 2, PrecissionType.MathPrecission));
            Assert.Equal(-2.35m, RoundHelper.Round(-2.345m, 2, PrecissionType.MathPrecission));
            Assert.Equal(2.34m, RoundHelper.Round(2.345m, 2, PrecissionType.BankingPrecission));
        }

        [Fact]
        public void WeekHelper_counts_iso_weeks_and_weeks_of_month()
        {
            // 2026-01-01 is a Thursday: week 1; 2026-03-09 is in week 11, 2026-03-01 in week 9.
            Assert.Equal(1, WeekHelper.GetWeekOfYear(new DateTime(2026, 1, 1)));
            var week = WeekHelper.GetCurrentWeek(new DateTime(2026, 3, 9));
            // Weeks 9, 10 and 11 all touch March, so week 11 is the third week of the month. Its
            // odd number makes IsEvenWeek false.
            Assert.Equal(11, week.WeekOfYear);
            Assert.Equal(3, week.WeekOfMonth);
            Assert.False(week.IsEvenWeek);
        }

        [Fact]
        public void WeekHelper_counts_january_weeks_when_the_1st_is_in_the_last_week_of_the_year_before()
        {
            // 2021-01-01 is a Friday in week 53 of 2020; Monday 2021-01-04 starts week 1.
            Assert.Equal(1, WeekHelper.GetWeekOfMonth(new DateTime(2021, 1, 3)));
            Assert.Equal(2, WeekHelper.GetWeekOfMonth(new DateTime(2021, 1, 4)));
        }

        [Fact]
        public void DayHelpers_pick_fixed_date_then_specific_week_day_then_any_day()
        {
            // WeekDay 0 matches any day, 6 matches Saturday and 9 matches the weekend, as the
            // picks below show.
            var any = new GenericTemplateDay<int> { WeekDay = 0 };
            var weekend = new GenericTemplateDay<int> { WeekDay = 9 };
            var saturday = new GenericTemplateDay<int> { WeekDay = 6 };
            var new_year = new GenericTemplateDay<int> { MonthNum = 1, MonthDay = 1 };
            var days = new List<ITemplateDay> { any, weekend, saturday, new_year };

            // 2026-01-01 is a Thursday and matches the fixed date, so the fixed date wins over the
            // day that matches any date. Saturday the 3rd takes the specific weekday over the
            // weekend. Sunday the 4th gets the weekend and Monday the 5th gets any. With no
            // matching day the result is null.
            Assert.Same(new_year, DayHelpers.GetPriorityDay(days, new DateTime(2026, 1, 1)));
            Assert.Same(saturday, DayHelpers.GetPriorityDay(days, new DateTime(2026, 1, 3)));
            Assert.Same(weekend, DayHelpers.GetPriorityDay(days, new DateTime(2026, 1, 4)));
            Assert.Same(any, DayHelpers.GetPriorityDay(days, new DateTime(2026, 1, 5)));
            Assert.Null(DayHelpers.GetPriorityDay(new List<ITemplateDay> { new_year }, new DateTime(2026, 1, 2)));
            // A fixed date fails in another month, and the weekend day matches a Sunday.
            Assert.False(new_year.CheckDayForDate(new DateTime(2026, 2, 1)));
            Assert.True(weekend.CheckDayForDate(new DateTime(2026, 1, 4)));
        }

        [Fact]
        public void DayHelpers_match_odd_and_even_weeks_by_parity()
        {
            var odd = new GenericTemplateDay<int> { Week = (int)PeriodicWeeks.WeekOdd };
            var even = new GenericTemplateDay<int> { Week = (int)PeriodicWeeks.WeekEven };
            var days = new List<ITemplateDay> { odd, even };

            // Weeks 11, 12 and 14 of 2026; 2026-03-30 is also the sixth week of March.
            Assert.Same(odd, DayHelpers.GetPriorityDay(days, new DateTime(2026, 3, 9)));
            // Week 12 is even and week 11 odd, so each day picks the entry whose parity matches.
            Assert.Same(even, DayHelpers.GetPriorityDay(days, new DateTime(2026, 3, 16)));
            Assert.Same(even, DayHelpers.GetPriorityDay(days, new DateTime(2026, 3, 30)));
            Assert.True(odd.CheckDayForDate(new DateTime(2026, 3, 9)));
            Assert.False(odd.CheckDayForDate(new DateTime(2026, 3, 16)));
        }

        [Flags]
        private enum Access { None = 0, Read = 1, Write = 2 }

        private class FlagHolder
        {
            /// <summary>
            /// The converter is applied to the property alone, not to the enum type.
            /// </summary>
            [JsonConverter(typeof(FlagConverter))]
            public Access Access { get; set; }
        }

        [Fact]
        public void FlagConverter_writes_flags_as_array_of_names()
        {
            var json = JsonConvert.SerializeObject(new FlagHolder { Access = Access.Read | Access.Write });
            // The expected text has a space after the comma inside the array and none elsewhere,
            // so it pins the converter's exact formatting.
            Assert.Equal("{\"Access\":[\"Read\", \"Write\"]}", json);
        }
    }
}
