// Stand-in for SQL Server (see Program.cs): writes the TDS tokens of a reply (MS-TDS 2.2.7) and the values of the
// SqlServerStandIn types (MS-TDS 2.2.5.5).
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    internal class TdsWriter
    {
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
        public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        /// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 0x409, ignore case, kana and width; sort id 52.</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        public const string ServerName = "STANDIN";

        private readonly MemoryStream _ms = new MemoryStream();

        public long Length => _ms.Length;
        public byte[] ToArray() => _ms.ToArray();
        public void Truncate(long length) { _ms.SetLength(length); _ms.Position = length; }

        public void Byte(byte value) => _ms.WriteByte(value);
        public void Bytes(byte[] value) => _ms.Write(value, 0, value.Length);
        public void UShort(int value) { Byte((byte)value); Byte((byte)(value >> 8)); }
        public void Int(int value) { UShort(value); UShort(value >> 16); }
        public void Long(long value) { Int((int)value); Int((int)(value >> 32)); }
        public void BVarChar(string value) { Byte((byte)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }
        public void UsVarChar(string value) { UShort(value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }
        public void BVarByte(byte[] value) { Byte((byte)value.Length); Bytes(value); }

        private void UIntN(ulong value, int count) { for (int i = 0; i < count; i++) Byte((byte)(value >> (8 * i))); }

        // ---- tokens ----

        public void EnvChange(byte type, string new_value, string old_value)
        {
            Byte(0xE3); UShort(3 + 2 * (new_value.Length + old_value.Length)); Byte(type); BVarChar(new_value); BVarChar(old_value);
        }

        public void EnvChange(byte type, byte[] new_value, byte[] old_value)
        {
            Byte(0xE3); UShort(3 + new_value.Length + old_value.Length); Byte(type); BVarByte(new_value); BVarByte(old_value);
        }

        public void LoginAck()
        {
            const string prog_name = "Microsoft SQL Server";
            Byte(0xAD); UShort(1 + 4 + 1 + 2 * prog_name.Length + 4);
            Byte(1);                                  // SQL_TSQL
            Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });  // TDS 7.4
            BVarChar(prog_name);
            Bytes(new byte[] { 16, 0, 0x0F, 0xA0 });  // 16.0.4000
        }

        public void DoneToken(byte token, ushort status, ushort cur_cmd, long count)
        {
            Byte(token); UShort(status); UShort(cur_cmd); Long(count);
        }

        public void Error(int number, byte state, byte severity, string message, int line)
        {
            if (message.Length > 4000) message = message.Substring(0, 4000);
            Byte(0xAA); UShort(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * ServerName.Length + 1 + 4);
            // Here the procedure name is always empty and the server name is always ServerName. A
            // real server names the procedure an error was raised in, and its own instance.
            Int(number); Byte(state); Byte(severity); UsVarChar(message); BVarChar(ServerName); BVarChar(""); Int(line);
        }

        public void ReturnStatus(int value) { Byte(0x79); Int(value); }

        // ---- result sets ----

        /// <summary>A column as it goes on the wire: nvarchar/varbinary longer than the declared length go as max.</summary>
        public class WireColumn
        {
            public SqlType Type;
            public bool Plp;
            public int MaxBytes;
            public byte Precision, Scale;
        }

        public static List<WireColumn> Plan(List<SqlColumn> columns, List<object[]> rows)
        {
            var result = new List<WireColumn>();
            for (int c = 0; c < columns.Count; c++)
            {
                var col = columns[c];
                var wire = new WireColumn { Type = col.Type, Precision = col.Precision, Scale = col.Scale };
                if (wire.Type == SqlType.Decimal)
                {
                    if (wire.Precision == 0 || wire.Precision > 38) wire.Precision = 38;
                    if (wire.Scale > wire.Precision) wire.Scale = wire.Precision;
                }
                if ((wire.Type == SqlType.Time || wire.Type == SqlType.DateTime2) && (wire.Scale == 0 || wire.Scale > 7)) wire.Scale = 7;
                if (wire.Type == SqlType.NVarChar || wire.Type == SqlType.VarBinary || wire.Type == SqlType.Binary)
                {
                    int max_bytes = col.Length <= 0 ? -1 : wire.Type == SqlType.NVarChar ? col.Length * 2 : col.Length;
                    foreach (var row in rows)
                    {
                        object v = row[c];
                        int len = v is byte[] b ? b.Length : v == null || v is DBNull ? 0 : wire.Type == SqlType.NVarChar ? 2 * Text(v).Length : 8001;
                        if (len > max_bytes && max_bytes >= 0) max_bytes = wire.Type == SqlType.Binary ? Math.Min(len, 8000) : -1;
                    }
                    if (wire.Type == SqlType.Binary && (max_bytes < 0 || max_bytes > 8000)) wire.Type = SqlType.VarBinary;
                    wire.Plp = max_bytes < 0 || max_bytes > 8000;
                    wire.MaxBytes = wire.Plp ? 0xFFFF : Math.Max(max_bytes, 1);
                }
                result.Add(wire);
            }
            return result;
        }

        public void ColMetadata(List<SqlColumn> columns, List<WireColumn> wires)
        {
            Byte(0x81); UShort(columns.Count);
            for (int c = 0; c < columns.Count; c++)
            {
                var w = wires[c];
                Int(0);          // UserType
                UShort(0x0009);  // nullable, updateable unknown
                switch (w.Type)
                {
                    case SqlType.TinyInt: Byte(0x26); Byte(1); break;
                    case SqlType.SmallInt: Byte(0x26); Byte(2); break;
                    case SqlType.Int: Byte(0x26); Byte(4); break;
                    case SqlType.BigInt: Byte(0x26); Byte(8); break;
                    case SqlType.Bit: Byte(0x68); Byte(1); break;
                    // The decimal length is always the 17-byte maximum here, whatever the
                    // precision. A real server sends 5, 9, 13 or 17 bytes by precision.
                    case SqlType.Decimal: Byte(0x6A); Byte(17); Byte(w.Precision); Byte(w.Scale); break;
                    case SqlType.Money: Byte(0x6E); Byte(8); break;
                    case SqlType.Float: Byte(0x6D); Byte(8); break;
                    case SqlType.DateTime: Byte(0x6F); Byte(8); break;
                    case SqlType.DateTime2: Byte(0x2A); Byte(w.Scale); break;
                    case SqlType.Date: Byte(0x28); break;
                    case SqlType.Time: Byte(0x29); Byte(w.Scale); break;
                    case SqlType.NVarChar: Byte(0xE7); UShort(w.MaxBytes); Bytes(Collation); break;
                    case SqlType.VarBinary: Byte(0xA5); UShort(w.MaxBytes); break;
                    case SqlType.Binary: Byte(0xAD); UShort(w.MaxBytes); break;
                }
                BVarChar(columns[c].Name ?? "");
            }
        }

        public void Row(List<WireColumn> wires, object[] row)
        {
            Byte(0xD1);
            for (int c = 0; c < wires.Count; c++) Value(wires[c], row[c]);
        }

        private static string Text(object v) => v is string s ? s : Convert.ToString(v, CultureInfo.InvariantCulture);

        private void Value(WireColumn w, object v)
        {
            bool is_null = v == null || v is DBNull;
            var inv = CultureInfo.InvariantCulture;
            switch (w.Type)
            {
                case SqlType.TinyInt: if (is_null) Byte(0); else { Byte(1); Byte(Convert.ToByte(v, inv)); } break;
                case SqlType.SmallInt: if (is_null) Byte(0); else { Byte(2); UShort(Convert.ToInt16(v, inv)); } break;
                case SqlType.Int: if (is_null) Byte(0); else { Byte(4); Int(Convert.ToInt32(v, inv)); } break;
                case SqlType.BigInt: if (is_null) Byte(0); else { Byte(8); Long(Convert.ToInt64(v, inv)); } break;
                case SqlType.Bit: if (is_null) Byte(0); else { Byte(1); Byte(Convert.ToBoolean(v, inv) ? (byte)1 : (byte)0); } break;
                case SqlType.Float: if (is_null) Byte(0); else { Byte(8); Long(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, inv))); } break;
                case SqlType.Money:
                    if (is_null) { Byte(0); break; }
                    long money = (long)decimal.Round(Convert.ToDecimal(v, inv) * 10000m, MidpointRounding.AwayFromZero);
                    Byte(8); Int((int)(money >> 32)); Int((int)money);
                    break;
                case SqlType.Decimal:
                    if (is_null) { Byte(0); break; }
                    decimal d = decimal.Round(Convert.ToDecimal(v, inv), Math.Min((int)w.Scale, 28), MidpointRounding.AwayFromZero);
                    int[] bits = decimal.GetBits(d);
                    var mantissa = ((new BigInteger((uint)bits[2]) << 64) | (new BigInteger((uint)bits[1]) << 32) | (uint)bits[0])
                        * BigInteger.Pow(10, w.Scale - ((bits[3] >> 16) & 0xFF));
                    Byte(17); Byte(d < 0 ? (byte)0 : (byte)1);
                    var bytes = mantissa.ToByteArray(true);
                    for (int i = 0; i < 16; i++) Byte(i < bytes.Length ? bytes[i] : (byte)0);
                    break;
                case SqlType.DateTime:
                    if (is_null) { Byte(0); break; }
                    var sql_dt = new SqlDateTime(ToDateTime(v));
                    Byte(8); Int(sql_dt.DayTicks); Int(sql_dt.TimeTicks);
                    break;
                case SqlType.DateTime2:
                    if (is_null) { Byte(0); break; }
                    var dt2 = ToDateTime(v);
                    Byte((byte)(TimeLength(w.Scale) + 3)); Time(dt2.TimeOfDay, w.Scale); UIntN((ulong)(dt2.Ticks / TimeSpan.TicksPerDay), 3);
                    break;
                case SqlType.Date:
                    if (is_null) { Byte(0); break; }
                    Byte(3); UIntN((ulong)(ToDateTime(v).Ticks / TimeSpan.TicksPerDay), 3);
                    break;
                case SqlType.Time:
                    if (is_null) { Byte(0); break; }
                    TimeSpan ts = v is TimeSpan t ? t : v is DateTime dtt ? dtt.TimeOfDay : TimeSpan.Parse(Text(v), inv);
                    Byte((byte)TimeLength(w.Scale)); Time(ts, w.Scale);
                    break;
                case SqlType.NVarChar:
                    VarData(w, is_null ? null : Encoding.Unicode.GetBytes(Text(v)));
                    break;
                default:
                    VarData(w, is_null ? null : (byte[])v);
                    break;
            }
        }

        private static DateTime ToDateTime(object v) => v is DateTime dt ? dt : Convert.ToDateTime(v, CultureInfo.InvariantCulture);

        public static int TimeLength(byte scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;

        private void Time(TimeSpan value, byte scale)
        {
            UIntN((ulong)(value.Ticks / (long)Math.Pow(10, 7 - scale)), TimeLength(scale));
        }

        private void VarData(WireColumn w, byte[] data)
        {
            if (!w.Plp)
            {
                if (data == null) UShort(0xFFFF); else { UShort(data.Length); Bytes(data); }
                return;
            }
            if (data == null) { Long(-1); return; }
            Long(data.Length);
            if (data.Length > 0) { Int(data.Length); Bytes(data); }
            Int(0);
        }
    }
}
