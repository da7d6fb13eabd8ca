/*
 * Week codes and the four nullable fields that CompareDay and DayHelpers read; Max sorts after
 * every real week code.
 */
namespace SelneVia.Models
{
    public enum PeriodicWeeks
    {
        WeekAny = 0,
        Week1 = 1,
        Week2 = 2,
        Week3 = 3,
        Week4 = 4,
        Week5 = 5,
        WeekOdd = 6,
        WeekEven = 7,
        Max = 8,
    }

    public interface ITemplateDay
    {
        int? WeekDay { get; set; }
        int? MonthNum { get; set; }
        int? MonthDay { get; set; }
        int? Week { get; set; }
    }
}
