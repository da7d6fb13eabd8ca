/*
 * Finds the base costs that apply on a date and hour. FindBaseCost calls GetCostsOnDate, which
 * first uses GroupByDay to split the costs into template days (any day, workday, weekend, single
 * weekdays) and specific calendar dates. It then passes these days with the date to
 * DayHelpers.GetPriorityDay and returns the Items of the day that comes back. FindBaseCost then
 * takes the first of those entries whose Hour matches. The BASE_COST_* constants are the Day codes
 * stored on BaseCostDto, and GetTariffScaleType turns the raw TariffType into the TariffScaleType
 * enum.
 */
using CommonUtils.Extensions;
using SelneVia.Helpers;
using SelneVia.Models;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.D2Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public static partial class BaseCostDtoExtensions
    {
        #region private methods

        /// <summary>
        /// Groups only entries that have a Day value; an entry whose Day is outside 0 to 10 matches
        /// no case and is dropped from the result.
        /// </summary>
        private static List<GenericTemplateDay<BaseCostDto>> GroupByDay(this IEnumerable<BaseCostDto> base_costs)
        {
            var template_days_and_specific_days = new List<GenericTemplateDay<BaseCostDto>>();
            foreach (var items_for_day in base_costs.Where(x => x.Day.HasValue).GroupBy(x => x.Day))
            {
                var day = items_for_day.Key;
                // Guards the nullable group key before day.Value is read in the switch.
                if (day == null)
                {
                    continue;
                }

                switch (day.Value)
                {
                    case BaseCostDtoExtensions.BASE_COST_WORKDAY:
                    case BaseCostDtoExtensions.BASE_COST_WEEKEND:
                    case BaseCostDtoExtensions.BASE_COST_MONDAY:
                    case BaseCostDtoExtensions.BASE_COST_TUESDAY:
                    case BaseCostDtoExtensions.BASE_COST_WEDNESDAY:
                    case BaseCostDtoExtensions.BASE_COST_THURSDAY:
                    case BaseCostDtoExtensions.BASE_COST_FRIDAY:
                    case BaseCostDtoExtensions.BASE_COST_SATURDAY:
                    case BaseCostDtoExtensions.BASE_COST_SUNDAY:
                    case BaseCostDtoExtensions.BASE_COST_ANY_DAY:
                    {
                        // Maps the code to WeekDay as follows: any day gives 0, workday gives 8
                        // and weekend gives 9. A single weekday subtracts one, so Monday (2) gives
                        // 1 and Sunday (8) gives 7.
                        var weekday_num = items_for_day.Key switch
                        {
                            BaseCostDtoExtensions.BASE_COST_ANY_DAY => 0,
                            BaseCostDtoExtensions.BASE_COST_WORKDAY => 8,
                            BaseCostDtoExtensions.BASE_COST_WEEKEND => 9,
                            _ => items_for_day.Key.Value - 1
                        };
                        template_days_and_specific_days.Add(new GenericTemplateDay<BaseCostDto>
                        {
                            WeekDay = weekday_num,
                            Items = items_for_day.ToList()
                        });
                    }
                        break;

                    case BaseCostDtoExtensions.BASE_COST_SPECIFIC_DAY:
                    {
                        // Regroups specific-day entries by calendar date and drops those with no
                        // Date. Grouping uses the full date, but only the month and day are kept,
                        // so entries on the same month and day in two different years yield two
                        // days with equal MonthNum and MonthDay.
                        var specific_days = items_for_day
                            .Where(x => x.Date.HasValue)
                            .GroupBy(x => x.Date.Value.Date)
                            .Select(x => new GenericTemplateDay<BaseCostDto>
                            {
                                MonthNum = x.Key.Month,
                                MonthDay = x.Key.Day,
                                Items = x.ToList()
                            });

                        template_days_and_specific_days.AddRange(specific_days);
                    }
                        break;
                }
            }

            return template_days_and_specific_days;
        }
        #endregion private methods
    }
}

namespace MediaIntegration.Application.DtoModels.Mp
{
    public static partial class BaseCostDtoExtensions
    {
        #region constants

        /// <summary>
        /// These are the codes held in BaseCostDto.Day. Codes 0 and 1 are the workday and weekend
        /// templates, 2 to 8 run from Monday to Sunday, 9 ties the entry to its Date, and 10
        /// applies on any day.
        /// </summary>
        public const int BASE_COST_WORKDAY = 0;
        public const int BASE_COST_WEEKEND = 1;
        public const int BASE_COST_MONDAY = 2;
        public const int BASE_COST_TUESDAY = 3;
        public const int BASE_COST_WEDNESDAY = 4;
        public const int BASE_COST_THURSDAY = 5;
        public const int BASE_COST_FRIDAY = 6;
        public const int BASE_COST_SATURDAY = 7;
        public const int BASE_COST_SUNDAY = 8;
        public const int BASE_COST_SPECIFIC_DAY = 9;
        public const int BASE_COST_ANY_DAY = 10;

        #endregion constants

        /// <summary>
        /// Returns the first cost in the chosen day whose Hour equals the hour of date_with_hour,
        /// so 14:30 looks for Hour 14. Entries with no Hour never match, and the result is null
        /// when nothing matches.
        /// </summary>
        public static BaseCostDto FindBaseCost(this IEnumerable<BaseCostDto> base_costs, System.DateTime date_with_hour)
        {
            var day_base_costs = base_costs.GetCostsOnDate(date_with_hour.Date);
            var hour = date_with_hour.Hour;
            var base_cost = day_base_costs.FirstOrDefault(x => x.Hour.HasValue && x.Hour.Value == hour);
            return base_cost;
        }

        /// <summary>
        /// Regroups the whole input on every call. When GetPriorityDay returns null or anything
        /// other than a GenericTemplateDay&lt;BaseCostDto&gt;, this returns an empty list, never
        /// null.
        /// </summary>
        public static IEnumerable<BaseCostDto> GetCostsOnDate(this IEnumerable<BaseCostDto> base_costs, System.DateTime date)
        {
            var all_days = base_costs.GroupByDay();

            var day = DayHelpers.GetPriorityDay(all_days, date);
            if (day is GenericTemplateDay<BaseCostDto> template_day)
            {
                return template_day.Items;
            }
            else
            {
                return new List<BaseCostDto>();
            }
        }

        public static TariffScaleType GetTariffScaleType(this BaseCostDto base_cost_dto)
        {
            // A null TariffType gives TariffScaleType.None; otherwise the value is parsed by
            // EnumHelper.ParseEnum, with None passed as the default.
            return base_cost_dto.TariffType.HasValue ? CommonUtils.Helpers.EnumHelper.ParseEnum(base_cost_dto.TariffType.Value, TariffScaleType.None) : TariffScaleType.None;
        }
    }
}
