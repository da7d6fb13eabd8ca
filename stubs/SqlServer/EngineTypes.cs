// Part of the SQL Server stand-in (SQL engine side): the type catalogue and the conversions between the values that
// SQL Server's types carry and the forms SQLite stores them in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>A SQL Server type as the stand-in keeps it for a column, a variable or an expression.</summary>
    public class ColType
    {
        public SqlType Type { get; set; }
        public int Length { get; set; }
        public byte Precision { get; set; }
        public byte Scale { get; set; }
        public bool RowVersion { get; set; }

        public static ColType Of(SqlType type, int length = 0, byte precision = 0, byte scale = 0)
            => new ColType { Type = type, Length = length, Precision = precision, Scale = scale };

        public bool IsString => Type == SqlType.NVarChar;
        public bool IsDate => Type == SqlType.DateTime || Type == SqlType.DateTime2 || Type == SqlType.Date;
        public bool IsTime => Type == SqlType.Time;
        public bool IsBinary => Type == SqlType.VarBinary || Type == SqlType.Binary;
        public bool IsInteger => Type == SqlType.Int || Type == SqlType.SmallInt || Type == SqlType.TinyInt || Type == SqlType.BigInt || Type == SqlType.Bit;
        public bool IsNumeric => IsInteger || Type == SqlType.Decimal || Type == SqlType.Money || Type == SqlType.Float;

        /// <summary>The SQLite column type (affinity) that stores this type.</summary>
        public string SqliteType => RowVersion || IsInteger ? "INTEGER" : IsNumeric ? "REAL" : IsBinary ? "BLOB" : "TEXT";

        public SqlColumn ToColumn(string name) => new SqlColumn
        {
            Name = name ?? "", Type = Type, Length = Length, Precision = Precision, Scale = Scale
        };

        /// <summary>The type that a T-SQL type name stands for (as written in DDL, DECLARE, CAST or XML value()).</summary>
        public static ColType FromDataType(DataTypeReference data_type, int default_length)
        {
            if (data_type is XmlDataTypeReference)
                return Of(SqlType.NVarChar, -1);
            if (data_type is SqlDataTypeReference sql_type)
            {
                var parameters = sql_type.Parameters;
                int length = parameters.Count == 0 ? default_length
                    : parameters[0] is MaxLiteral ? -1 : int.Parse(parameters[0].Value, CultureInfo.InvariantCulture);
                byte second = parameters.Count > 1 ? byte.Parse(parameters[1].Value, CultureInfo.InvariantCulture) : (byte)0;
                switch (sql_type.SqlDataTypeOption)
                {
                    case SqlDataTypeOption.Int: return Of(SqlType.Int, 4);
                    case SqlDataTypeOption.SmallInt: return Of(SqlType.SmallInt, 2);
                    case SqlDataTypeOption.TinyInt: return Of(SqlType.TinyInt, 1);
                    case SqlDataTypeOption.BigInt: return Of(SqlType.BigInt, 8);
                    case SqlDataTypeOption.Bit: return Of(SqlType.Bit, 1);
                    case SqlDataTypeOption.Decimal:
                    case SqlDataTypeOption.Numeric:
                        return Of(SqlType.Decimal, 17, (byte)(parameters.Count > 0 ? length : 18), second);
                    case SqlDataTypeOption.Money:
                    // Smallmoney takes money's precision of 19 here, while SQL Server's smallmoney
                    // has a precision of 10.
                    case SqlDataTypeOption.SmallMoney: return Of(SqlType.Money, 8, 19, 4);
                    case SqlDataTypeOption.Float:
                    // Real is kept as the 8-byte float here, while SQL Server's real is a 4-byte
                    // single-precision type.
                    case SqlDataTypeOption.Real: return Of(SqlType.Float, 8);
                    case SqlDataTypeOption.DateTime:
                    case SqlDataTypeOption.SmallDateTime: return Of(SqlType.DateTime, 8);
                    case SqlDataTypeOption.DateTime2:
                    // Datetimeoffset becomes datetime2 here, so the value's offset is not kept.
                    case SqlDataTypeOption.DateTimeOffset:
                        return Of(SqlType.DateTime2, 8, 0, (byte)(parameters.Count > 0 ? length : 7));
                    case SqlDataTypeOption.Date: return Of(SqlType.Date, 3);
                    case SqlDataTypeOption.Time: return Of(SqlType.Time, 5, 0, (byte)(parameters.Count > 0 ? length : 7));
                    case SqlDataTypeOption.NText:
                    case SqlDataTypeOption.Text: return Of(SqlType.NVarChar, -1);
                    // Uniqueidentifier is kept as 36-character text, so it compares and sorts as
                    // text rather than in SQL Server's order for GUIDs.
                    case SqlDataTypeOption.UniqueIdentifier: return Of(SqlType.NVarChar, 36);
                    case SqlDataTypeOption.Image: return Of(SqlType.VarBinary, -1);
                    case SqlDataTypeOption.VarBinary: return Of(SqlType.VarBinary, length);
                    case SqlDataTypeOption.Binary: return Of(SqlType.Binary, length);
                    case SqlDataTypeOption.Rowversion:
                    case SqlDataTypeOption.Timestamp: return new ColType { Type = SqlType.Binary, Length = 8, RowVersion = true };
                    default: return Of(SqlType.NVarChar, length); // nvarchar, varchar, nchar, char, sysname...
                }
            }
            // A type name the switch does not know, other than sysname, becomes nvarchar(max)
            // here, where SQL Server would report that it cannot find the data type.
            return Of(SqlType.NVarChar, data_type?.Name?.BaseIdentifier?.Value?.ToLowerInvariant() == "sysname" ? 128 : -1);
        }

        /// <summary>A type given as text, as in xml value(path, 'datetime').</summary>
        public static ColType Parse(string type_text)
        {
            var fragment = new TSql160Parser(false).ParseScalarDataType(new System.IO.StringReader(type_text), out var errors);
            // Type text that does not parse gives nvarchar(max) instead of an error.
            return errors.Count == 0 ? FromDataType(fragment, 30) : Of(SqlType.NVarChar, -1);
        }

        /// <summary>The type of the same kind of value that SQL Server would give for a parameter of this SqlType.</summary>
        public static ColType ForParameter(SqlType type)
        {
            switch (type)
            {
                case SqlType.Decimal: return Of(type, 17, 38, 6);
                case SqlType.NVarChar: return Of(type, -1);
                case SqlType.VarBinary: return Of(type, -1);
                default: return Of(type, 8, 0, 7);
            }
        }

    }

    public class ColumnInfo
    {
        public string Name { get; set; }
        public ColType Type { get; set; }
        public bool Identity { get; set; }
    }

    /// <summary>A table of the catalogue: its columns in order, with their declared SQL Server types.</summary>
    public class TableInfo
    {
        public string Name { get; set; }            // as SQLite knows it (temp tables and table variables included)
        public List<ColumnInfo> Columns { get; set; } = new List<ColumnInfo>();
        public ColumnInfo RowVersion => Columns.FirstOrDefault(c => c.Type.RowVersion);
        public ColumnInfo Find(string name) => Columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Conversions between .NET values, SQLite's stored forms and SQL Server's types.
    /// Stored forms: date and time types as canonical text (sortable), bit as 0/1, rowversion as an integer.</summary>
    public static class SqlValues
    {
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fffffff";
        public const string TimeFormat = @"hh\:mm\:ss\.fffffff";
        static readonly DateTime SqlZeroDate = new DateTime(1900, 1, 1);
        static readonly string[] DateFormats =
        {
            DateTimeFormat, "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd", "yyyyMMdd",
            "yyyyMMdd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy-MM-dd HH:mm"
        };

        public static string FormatDateTime(DateTime value) => value.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
        public static string FormatTime(TimeSpan value) => value.ToString(TimeFormat, CultureInfo.InvariantCulture);

        public static DateTime ParseDateTime(object value)
        {
            switch (value)
            {
                case DateTime dt: return dt;
                case TimeSpan ts: return SqlZeroDate + ts;
                case long l: return SqlZeroDate.AddDays(l);
                case double d: return SqlZeroDate.AddDays(d);
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            if (text.Length == 0)
                return SqlZeroDate;
            if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var result))
                return result.Kind == DateTimeKind.Utc ? result.ToLocalTime() : result;
            if (TimeSpan.TryParseExact(text, TimeFormat, CultureInfo.InvariantCulture, out var time))
                return SqlZeroDate + time;
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out result))
                return result;
            throw new SqlServerException(241, "Conversion failed when converting date and/or time from character string.");
        }

        public static TimeSpan ParseTime(object value)
        {
            if (value is TimeSpan ts)
                return ts;
            if (value is string text && TimeSpan.TryParse(text.Trim(), CultureInfo.InvariantCulture, out ts) && ts.Days == 0)
                return ts;
            return ParseDateTime(value).TimeOfDay;
        }

        /// <summary>A parameter value as SQLite binds it, with no column type known.</summary>
        public static object ToBind(object value)
        {
            switch (value)
            {
                case null: return DBNull.Value;
                case bool b: return b ? 1L : 0L;
                case byte or short or int or long: return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case decimal or float: return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case DateTime dt: return FormatDateTime(dt);
                case TimeSpan ts: return FormatTime(ts);
                default: return value;
            }
        }

        /// <summary>A value (.NET or SQLite) converted to type t and put in its stored form.</summary>
        public static object ToStorage(object value, ColType t)
        {
            if (value == null || value is DBNull)
                return DBNull.Value;
            if (t == null)
                return ToBind(value);
            if (t.RowVersion || t.IsInteger)
            {
                switch (value)
                {
                    case byte[] bytes: return BigEndian(bytes);
                    case bool b: return b ? 1L : 0L;
                    case string s:
                        s = s.Trim();
                        if (t.Type == SqlType.Bit && bool.TryParse(s, out var flag))
                            return flag ? 1L : 0L;
                        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l))
                            return t.Type == SqlType.Bit ? (l != 0 ? 1L : 0L) : l;
                        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var sd))
                            return t.Type == SqlType.Bit ? (sd != 0 ? 1L : 0L) : (long)Math.Truncate(sd);
                        throw new SqlServerException(245, $"Conversion failed when converting the nvarchar value '{s}' to data type {t.Type.ToString().ToLowerInvariant()}.");
                    case double or decimal or float:
                        double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                        return t.Type == SqlType.Bit ? (d != 0 ? 1L : 0L) : (long)Math.Truncate(d);
                    default:
                        long n = Convert.ToInt64(value is DateTime or TimeSpan ? ToBind(value) : value, CultureInfo.InvariantCulture);
                        return t.Type == SqlType.Bit ? (n != 0 ? 1L : 0L) : n;
                }
            }
            // Decimal and money values are kept as double here, so they carry about 15 to 17
            // significant digits rather than SQL Server's exact decimal.
            if (t.IsNumeric)
                return value is string str ? double.Parse(str.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)
                    : Convert.ToDouble(value is bool b2 ? (b2 ? 1 : 0) : value, CultureInfo.InvariantCulture);
            if (t.IsDate)
            {
                DateTime dt = ParseDateTime(value);
                return FormatDateTime(t.Type == SqlType.Date ? dt.Date : dt);
            }
            if (t.IsTime)
                return FormatTime(ParseTime(value));
            if (t.IsBinary)
                return value is byte[] ? value : value is long l2 ? BigEndian(l2) : value is string s2 ? System.Text.Encoding.Unicode.GetBytes(s2) : value;
            // character types
            switch (value)
            {
                // Text longer than the column is cut without error here, while SQL Server raises a
                // truncation error when such a value is inserted into a column.
                case string s3: return t.Length > 0 && s3.Length > t.Length ? s3.Substring(0, t.Length) : s3;
                case DateTime dt2: return FormatDateTime(dt2);
                case TimeSpan ts2: return FormatTime(ts2);
                case bool b3: return b3 ? "1" : "0";
                case double d3: return d3.ToString("R", CultureInfo.InvariantCulture);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>A stored value (as SQLite gives it) as the .NET value of SQL Server type t.</summary>
        public static object FromStorage(object value, ColType t)
        {
            if (value == null || value is DBNull)
                return null;
            switch (t.Type)
            {
                case SqlType.Int: return checked((int)ToLong(value));
                case SqlType.SmallInt: return checked((short)ToLong(value));
                case SqlType.TinyInt: return checked((byte)ToLong(value));
                case SqlType.BigInt: return ToLong(value);
                case SqlType.Bit: return ToLong(value) != 0;
                case SqlType.Decimal:
                case SqlType.Money:
                    decimal m = value is string ms ? decimal.Parse(ms, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    // Math.Round on a decimal rounds halves to even, so 2.345 at scale 2 gives
                    // 2.34, while SQL Server rounds halves away from zero.
                    return Math.Round(m, t.Scale);
                case SqlType.Float: return value is string fs ? double.Parse(fs, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case SqlType.DateTime:
                case SqlType.DateTime2: return ParseDateTime(value);
                case SqlType.Date: return ParseDateTime(value).Date;
                case SqlType.Time: return ParseTime(value);
                case SqlType.VarBinary:
                case SqlType.Binary:
                    return value is long l ? BigEndian(l) : value is string s ? System.Text.Encoding.Unicode.GetBytes(s)
                        : value is double d ? BigEndian((long)d) : value;
                default:
                    return value is string ? value : value is double dv ? dv.ToString("R", CultureInfo.InvariantCulture)
                        : value is byte[] bytes ? System.Text.Encoding.Unicode.GetString(bytes) : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        static long ToLong(object value)
        {
            switch (value)
            {
                case long l: return l;
                case double d: return (long)Math.Truncate(d);
                case byte[] bytes: return BigEndian(bytes);
                case string s: return (long)ToStorage(s, ColType.Of(SqlType.BigInt));
                default: return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
        }

        public static byte[] BigEndian(long value)
        {
            var bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }

        public static long BigEndian(byte[] bytes)
        {
            long result = 0;
            foreach (byte b in bytes.Length > 8 ? bytes.Skip(bytes.Length - 8) : bytes)
                result = (result << 8) | b;
            return result;
        }

        /// <summary>The type of a result column whose type the translation could not tell, from its values.</summary>
        public static ColType FromValues(IEnumerable<object> values)
        {
            object sample = values.FirstOrDefault(v => v != null && !(v is DBNull));
            switch (sample)
            {
                case long:
                    return values.All(v => !(v is long l) || (l >= int.MinValue && l <= int.MaxValue)) ? ColType.Of(SqlType.Int, 4) : ColType.Of(SqlType.BigInt, 8);
                case double: return ColType.Of(SqlType.Float, 8);
                case byte[]: return ColType.Of(SqlType.VarBinary, -1);
                case null: return ColType.Of(SqlType.Int, 4);
                default: return ColType.Of(SqlType.NVarChar, -1);
            }
        }
    }
}
