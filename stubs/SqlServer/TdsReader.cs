// Stand-in for SQL Server (see Program.cs): reads the body of a client message (MS-TDS 2.2.6): ALL_HEADERS, the RPC
// request with its typed parameters (TYPE_INFO, MS-TDS 2.2.5.4-2.2.5.6) and the transaction manager request.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    internal class TdsReader
    {
        private readonly byte[] _data;
        private int _pos;

        public TdsReader(byte[] data) { _data = data; }

        public int Position { get => _pos; set => _pos = value; }
        public bool AtEnd => _pos >= _data.Length;

        public byte Byte() { if (_pos >= _data.Length) throw new EndOfStreamException("TDS message too short"); return _data[_pos++]; }
        public ushort UShort() { int lo = Byte(); return (ushort)(lo | (Byte() << 8)); }
        public int Int() { int lo = UShort(); return lo | (UShort() << 16); }
        public long Long() { long lo = (uint)Int(); return lo | ((long)Int() << 32); }
        public byte[] Bytes(int count)
        {
            if (count < 0 || _pos + count > _data.Length) throw new EndOfStreamException("TDS message too short");
            var result = new byte[count]; Array.Copy(_data, _pos, result, 0, count); _pos += count; return result;
        }
        public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(2 * chars));
        public string BVarChar() => Unicode(Byte());
        public string UsVarChar() => Unicode(UShort());
        private ulong UIntN(int count) { ulong v = 0; for (int i = 0; i < count; i++) v |= (ulong)Byte() << (8 * i); return v; }

        /// <summary>Skips ALL_HEADERS (TDS 7.2+: a total length that counts itself).</summary>
        public void SkipAllHeaders()
        {
            if (_data.Length < 4) return;
            int total = BitConverter.ToInt32(_data, _pos);
            if (total >= 4 && total <= _data.Length - _pos) _pos += total;
        }

        /// <summary>One RPC parameter: name, status, TYPE_INFO and value.</summary>
        public SqlParam Param()
        {
            string name = BVarChar();
            // The status byte is skipped, so a parameter marked for output gets no value back,
            // whereas SQL Server returns it in a RETURNVALUE token.
            Byte();  // status flags (by-ref, default): no output parameters are used
            var param = new SqlParam { Name = name.Length == 0 || name[0] == '@' ? name : "@" + name };
            byte type = Byte();
            // fixed-length types carry no length in TYPE_INFO nor before the value
            int fixed_len = type switch { 0x30 => 1, 0x32 => 1, 0x34 => 2, 0x38 => 4, 0x7F => 8, 0x3B => 4, 0x3E => 8, 0x3A => 4, 0x3D => 8, 0x7A => 4, 0x3C => 8, 0x1F => 0, _ => -1 };
            if (fixed_len >= 0)
            {
                byte ntype = type switch { 0x32 => 0x68, 0x3B or 0x3E => 0x6D, 0x3A or 0x3D => 0x6F, 0x7A or 0x3C => 0x6E, _ => 0x26 };
                if (type == 0x1F) { param.Type = SqlType.NVarChar; return param; }
                FixedValue(param, ntype, fixed_len, fixed_len);
                return param;
            }
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:
                {
                    int max = Byte(); int len = Byte();
                    FixedValue(param, type, max, len);
                    return param;
                }
                case 0x6A: case 0x6C:  // DECIMALN, NUMERICN
                {
                    Byte(); Byte(); byte scale = Byte(); int len = Byte();
                    param.Type = SqlType.Decimal;
                    if (len == 0) return param;
                    bool positive = Byte() == 1;
                    byte[] mag = Bytes(len - 1);
                    var ints = new int[4];
                    for (int i = 0; i < mag.Length && i < 12; i++) ints[i / 4] |= mag[i] << (8 * (i % 4));
                    param.Value = new decimal(ints[0], ints[1], ints[2], !positive, scale);
                    return param;
                }
                case 0x28:  // DATEN
                {
                    param.Type = SqlType.Date;
                    int len = Byte();
                    if (len > 0) param.Value = new DateTime((long)UIntN(3) * TimeSpan.TicksPerDay);
                    return param;
                }
                case 0x29: case 0x2A:  // TIMEN, DATETIME2N
                {
                    byte scale = Byte(); int len = Byte();
                    param.Type = type == 0x29 ? SqlType.Time : SqlType.DateTime2;
                    if (len == 0) return param;
                    var time = new TimeSpan((long)UIntN(TdsWriter.TimeLength(scale)) * (long)Math.Pow(10, 7 - scale));
                    param.Value = type == 0x29 ? time : new DateTime((long)UIntN(3) * TimeSpan.TicksPerDay).Add(time);
                    return param;
                }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:  // NVARCHAR, NCHAR, BIGVARCHAR, BIGCHAR
                {
                    int max = UShort(); Bytes(5);  // collation
                    param.Type = SqlType.NVarChar;
                    byte[] data = VarData(max);
                    // Non-Unicode text is decoded as Latin-1 whatever the five collation bytes
                    // say, whereas SQL Server uses the code page of that collation.
                    if (data != null) param.Value = type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                    return param;
                }
                case 0x63: case 0x23: case 0x22:  // NTEXT, TEXT, IMAGE (SqlClient sends a long @stmt as NTEXT): 4-byte lengths
                {
                    Int();
                    if (type != 0x22) Bytes(5);  // collation
                    param.Type = type == 0x22 ? SqlType.VarBinary : SqlType.NVarChar;
                    int len = Int();
                    if (len == -1) return param;
                    byte[] data = Bytes(len);
                    param.Value = type == 0x63 ? Encoding.Unicode.GetString(data) : type == 0x23 ? Encoding.Latin1.GetString(data) : data;
                    return param;
                }
                case 0xA5: case 0xAD:  // BIGVARBINARY, BIGBINARY
                {
                    int max = UShort();
                    param.Type = type == 0xA5 ? SqlType.VarBinary : SqlType.Binary;
                    param.Value = VarData(max);
                    return param;
                }
            }
            // Types with no case here, such as xml, sql_variant, user-defined types or
            // table-valued parameters, fail with error 8016, although SQL Server accepts them.
            throw new SqlServerException(8016, $"The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter \"{name}\": data type 0x{type:X2} is not supported by the stand-in.");
        }

        /// <summary>A value of a length-prefixed type whose data length is at most 16 bytes.</summary>
        private void FixedValue(SqlParam param, byte type, int max, int len)
        {
            param.Type = type switch
            {
                0x26 => max == 1 ? SqlType.TinyInt : max == 2 ? SqlType.SmallInt : max == 8 ? SqlType.BigInt : SqlType.Int,
                0x68 => SqlType.Bit, 0x6D => SqlType.Float, 0x6F => SqlType.DateTime, 0x6E => SqlType.Money, _ => SqlType.NVarChar
            };
            if (len == 0) return;
            switch (type)
            {
                case 0x26: param.Value = len == 1 ? Byte() : len == 2 ? (short)UShort() : len == 4 ? Int() : (object)Long(); break;
                case 0x68: param.Value = Byte() != 0; break;
                case 0x6D: param.Value = len == 4 ? BitConverter.Int32BitsToSingle(Int()) : BitConverter.Int64BitsToDouble(Long()); break;
                case 0x6F:
                    param.Value = len == 4 ? new DateTime(1900, 1, 1).AddDays(UShort()).AddMinutes(UShort())
                        : new SqlDateTime(Int(), Int()).Value;
                    break;
                case 0x6E:
                    long money = len == 4 ? Int() : ((long)Int() << 32) | (uint)Int();
                    param.Value = money / 10000m;
                    break;
                default: param.Value = new Guid(Bytes(len)).ToString(); break;
            }
        }

        /// <summary>The data of a variable-length type: 2-byte length (0xFFFF null), or PLP chunks when max is 0xFFFF.</summary>
        private byte[] VarData(int max)
        {
            if (max != 0xFFFF)
            {
                int len = UShort();
                return len == 0xFFFF ? null : Bytes(len);
            }
            long total = Long();
            if (total == -1) return null;
            var ms = new MemoryStream(total > 0 ? (int)Math.Min(total, int.MaxValue / 2) : 0);
            for (int chunk = Int(); chunk != 0; chunk = Int())
            {
                byte[] part = Bytes(chunk); ms.Write(part, 0, part.Length);
            }
            return ms.ToArray();
        }
    }
}
