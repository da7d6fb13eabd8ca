// Part of the SQL Server stand-in (SQL engine side): T-SQL built-in functions that SQLite lacks, registered on every
// connection, and the case-insensitive collation that stands for SQL Server's default one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class EngineFunctions
    {
        public const string Collation = "TSQL_CI";

        public static void Register(SqliteConnection connection, Func<long> next_rowversion)
        {
            connection.CreateCollation(Collation, (a, b) => string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), CultureInfo.InvariantCulture, CompareOptions.IgnoreCase));
            connection.CreateFunction("rv_next", () => next_rowversion(), false);
            // GETDATE here keeps all seven fractional digits of the clock, while SQL Server's
            // datetime result is rounded to steps of about 3 ms.
            connection.CreateFunction("tsql_getdate", () => SqlValues.FormatDateTime(DateTime.Now), false);
            connection.CreateFunction("tsql_getutcdate", () => SqlValues.FormatDateTime(DateTime.UtcNow), false);
            connection.CreateFunction("tsql_dateadd", (string part, object number, object date) => DateAdd(part, number, date), true);
            connection.CreateFunction("tsql_datediff", (string part, object start, object end) => DateDiff(part, start, end), true);
            connection.CreateFunction("tsql_datepart", (string part, object date) => DatePart(part, date), true);
            connection.CreateFunction("tsql_dt", (object value) => Convert(value, ColType.Of(SqlType.DateTime)), true);
            connection.CreateFunction("tsql_date", (object value) => Convert(value, ColType.Of(SqlType.Date)), true);
            connection.CreateFunction("tsql_time", (object value) => Convert(value, ColType.Of(SqlType.Time)), true);
            connection.CreateFunction("tsql_bit", (object value) => Convert(value, ColType.Of(SqlType.Bit)), true);
            connection.CreateFunction("tsql_str", (object value, object style) => ToText(value, style), true);
            connection.CreateFunction("tsql_len", (object value) => value == null ? null : (object)(long)System.Convert.ToString(value, CultureInfo.InvariantCulture).TrimEnd(' ').Length, true);
            connection.CreateFunction("tsql_charindex", (string find, string text, object start) => CharIndex(find, text, start), true);
            connection.CreateFunction("tsql_xml_nodes", (string xml, string path) => XmlNodes(xml, path), true);
            connection.CreateFunction("tsql_xml_value", (string xml, string path, string type) => XmlValue(xml, path, type), true);
        }

        static object Convert(object value, ColType type)
        {
            object result = SqlValues.ToStorage(value, type);
            return result is DBNull ? null : result;
        }

        static string Part(string part)
        {
            switch (part.ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return "year";
                case "quarter": case "qq": case "q": return "quarter";
                case "month": case "mm": case "m": return "month";
                case "dayofyear": case "dy": case "y": return "dayofyear";
                case "day": case "dd": case "d": return "day";
                case "week": case "wk": case "ww": return "week";
                case "weekday": case "dw": case "w": return "weekday";
                case "hour": case "hh": return "hour";
                case "minute": case "mi": case "n": return "minute";
                case "second": case "ss": case "s": return "second";
                case "millisecond": case "ms": return "millisecond";
                case "microsecond": case "mcs": return "microsecond";
                case "nanosecond": case "ns": return "nanosecond";
                default: throw new SqlServerException(155, $"'{part}' is not a recognized datepart option.");
            }
        }

        static bool IsTimeOnly(object value) => value is string s && s.Length >= 8 && s[2] == ':';

        static object DateAdd(string part, object number, object date)
        {
            if (number == null || date == null)
                return null;
            bool time_only = IsTimeOnly(date);
            DateTime d = SqlValues.ParseDateTime(date);
            double n = System.Convert.ToDouble(number, CultureInfo.InvariantCulture);
            int whole = (int)Math.Truncate(n);
            switch (Part(part))
            {
                case "year": d = d.AddYears(whole); break;
                case "quarter": d = d.AddMonths(3 * whole); break;
                case "month": d = d.AddMonths(whole); break;
                case "dayofyear": case "day": case "weekday": d = d.AddDays(whole); break;
                case "week": d = d.AddDays(7 * whole); break;
                case "hour": d = d.AddHours(whole); break;
                case "minute": d = d.AddMinutes(whole); break;
                case "second": d = d.AddSeconds(whole); break;
                case "millisecond": d = d.AddMilliseconds(whole); break;
                // Microsecond, and nanosecond below, are added to any value here, while SQL Server
                // rejects these dateparts when the argument is a datetime.
                case "microsecond": d = d.AddTicks(whole * 10L); break;
                case "nanosecond": d = d.AddTicks(whole / 100); break;
            }
            // Only time-only text keeps its form; any other argument comes back as full datetime
            // text, while SQL Server's DATEADD returns the type of its date argument.
            return time_only ? SqlValues.FormatTime(d.TimeOfDay) : SqlValues.FormatDateTime(d);
        }

        /// <summary>DATEDIFF counts the boundaries of the datepart crossed between the two dates.</summary>
        static object DateDiff(string part, object start, object end)
        {
            if (start == null || end == null)
                return null;
            DateTime a = SqlValues.ParseDateTime(start), b = SqlValues.ParseDateTime(end);
            // Results are returned as 64-bit values, while SQL Server's DATEDIFF returns int and
            // raises an overflow error when a result is out of that range.
            switch (Part(part))
            {
                case "year": return (long)(b.Year - a.Year);
                case "quarter": return (long)(b.Year * 4 + (b.Month - 1) / 3 - a.Year * 4 - (a.Month - 1) / 3);
                case "month": return (long)(b.Year * 12 + b.Month - a.Year * 12 - a.Month);
                case "dayofyear": case "day": case "weekday": return (long)(b.Date - a.Date).TotalDays;
                case "week": return (long)(b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7;
                case "hour": return b.Ticks / TimeSpan.TicksPerHour - a.Ticks / TimeSpan.TicksPerHour;
                case "minute": return b.Ticks / TimeSpan.TicksPerMinute - a.Ticks / TimeSpan.TicksPerMinute;
                case "second": return b.Ticks / TimeSpan.TicksPerSecond - a.Ticks / TimeSpan.TicksPerSecond;
                case "millisecond": return b.Ticks / TimeSpan.TicksPerMillisecond - a.Ticks / TimeSpan.TicksPerMillisecond;
                case "microsecond": return b.Ticks / 10 - a.Ticks / 10;
                default: return (b.Ticks - a.Ticks) * 100;
            }
        }

        static object DatePart(string part, object date)
        {
            if (date == null)
                return null;
            DateTime d = SqlValues.ParseDateTime(date);
            switch (Part(part))
            {
                case "year": return (long)d.Year;
                case "quarter": return (long)((d.Month - 1) / 3 + 1);
                case "month": return (long)d.Month;
                case "dayofyear": return (long)d.DayOfYear;
                case "day": return (long)d.Day;
                // Week here, and weekday below, always count from Sunday, while SQL Server's
                // DATEPART follows the SET DATEFIRST setting.
                case "week": return (long)((d.DayOfYear + (int)new DateTime(d.Year, 1, 1).DayOfWeek - 1) / 7 + 1);
                case "weekday": return (long)d.DayOfWeek + 1;
                case "hour": return (long)d.Hour;
                case "minute": return (long)d.Minute;
                case "second": return (long)d.Second;
                case "millisecond": return (long)d.Millisecond;
                case "microsecond": return d.Ticks % TimeSpan.TicksPerSecond / 10;
                default: return d.Ticks % TimeSpan.TicksPerSecond * 100;
            }
        }

        /// <summary>CONVERT(NVARCHAR, value[, style]) of a date: style 0/100 is 'Mon dd yyyy hh:miAM'.</summary>
        static object ToText(object value, object style)
        {
            if (value == null)
                return null;
            if (IsTimeOnly(value))
                return value;
            DateTime d = SqlValues.ParseDateTime(value);
            int s = style == null ? 0 : System.Convert.ToInt32(style, CultureInfo.InvariantCulture);
            var inv = CultureInfo.InvariantCulture;
            switch (s)
            {
                case 23: return d.ToString("yyyy-MM-dd", inv);
                case 101: return d.ToString("MM/dd/yyyy", inv);
                case 103: return d.ToString("dd/MM/yyyy", inv);
                case 104: return d.ToString("dd.MM.yyyy", inv);
                case 108: return d.ToString("HH:mm:ss", inv);
                case 112: return d.ToString("yyyyMMdd", inv);
                case 120: return d.ToString("yyyy-MM-dd HH:mm:ss", inv);
                case 121: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", inv);
                case 126:
                case 127: return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", inv);
                // Styles not listed fall back to the style 0/100 layout, while SQL Server has
                // further styles of its own and rejects style numbers it does not know.
                default:
                    int hour = d.Hour % 12 == 0 ? 12 : d.Hour % 12;
                    return $"{d.ToString("MMM", inv)} {d.Day,2} {d.Year} {hour,2}:{d.Minute:00}{(d.Hour < 12 ? "AM" : "PM")}";
            }
        }

        static object CharIndex(string find, string text, object start)
        {
            if (find == null || text == null)
                return null;
            int from = Math.Max(1, start == null ? 1 : System.Convert.ToInt32(start, CultureInfo.InvariantCulture));
            if (from > text.Length)
                return 0L;
            return (long)(text.IndexOf(find, from - 1, StringComparison.OrdinalIgnoreCase) + 1);
        }

        /// <summary>xml.nodes(path): the matching elements, each as its own XML text, in a JSON array for json_each.</summary>
        static string XmlNodes(string xml, string path)
        {
            if (xml == null)
                return "[]";
            var document = XDocument.Parse(xml);
            var nodes = ((IEnumerable<object>)document.XPathEvaluate(path)).OfType<XElement>()
                .Select(e => e.ToString(SaveOptions.DisableFormatting));
            return JsonSerializer.Serialize(nodes.ToList());
        }

        /// <summary>xml.value(path, type): the first item the path selects, converted to the SQL type.</summary>
        static object XmlValue(string xml, string path, string type)
        {
            if (xml == null)
                return null;
            object result = XDocument.Parse(xml).Root.XPathEvaluate(path);
            if (result is IEnumerable<object> items)
            {
                // The first item is taken even when the path selects several, while SQL Server's
                // value() requires a path that yields a single item and fails otherwise.
                object first = items.FirstOrDefault();
                result = first switch
                {
                    XAttribute attribute => attribute.Value,
                    XElement element => element.Value,
                    XText text => text.Value,
                    _ => null
                };
            }
            return result == null ? null : Convert(result is string ? result : System.Convert.ToString(result, CultureInfo.InvariantCulture), ColType.Parse(type));
        }
    }
}
