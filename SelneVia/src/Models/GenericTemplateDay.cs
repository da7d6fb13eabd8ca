/*
 * A template day that carries a list of items of any type, which stays empty until filled.
 */
using System.Collections.Generic;

namespace SelneVia.Models
{
    public class GenericTemplateDay<TDayItem> : ITemplateDay
    {
        public int? WeekDay { get; set; }
        public int? MonthNum { get; set; }
        public int? MonthDay { get; set; }
        public int? Week { get; set; }
        public List<TDayItem> Items { get; set; } = new List<TDayItem>();
    }
}
