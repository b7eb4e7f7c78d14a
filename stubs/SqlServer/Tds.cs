// TDS wire format: packet framing, type descriptions, and reading/writing of tokens and values.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>TDS data type codes (MS-TDS 2.2.5.4).</summary>
static class T
{
    public const byte Null = 0x1F, Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, DateTim4 = 0x3A, Flt4 = 0x3B,
        Money = 0x3C, DateTime = 0x3D, Flt8 = 0x3E, Money4 = 0x7A, Int8 = 0x7F,
        Guid = 0x24, IntN = 0x26, Date = 0x28, Time = 0x29, DateTime2 = 0x2A, DateTimeOffset = 0x2B,
        BitN = 0x68, DecimalN = 0x6A, NumericN = 0x6C, FltN = 0x6D, MoneyN = 0x6E, DateTimN = 0x6F,
        Image = 0x22, Text = 0x23, NText = 0x63, BigVarBinary = 0xA5, BigVarChar = 0xA7, BigBinary = 0xAD,
        BigChar = 0xAF, NVarChar = 0xE7, NChar = 0xEF, Xml = 0xF1;
}

/// <summary>A column or parameter type as described by TYPE_INFO.</summary>
sealed class TdsType
{
    public byte Type;
    public int Len;          // length from TYPE_INFO (bytes); 0xFFFF marks a (max) type sent as PLP
    public byte Precision, Scale;
    public byte[]? Collation;

    public static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

    public bool IsPlp => Type == T.Xml || (Len == 0xFFFF && Type is T.NVarChar or T.BigVarChar or T.BigVarBinary);
    public bool IsLongText => Type is T.Text or T.NText or T.Image;

    public static TdsType IntN(int len) => new() { Type = T.IntN, Len = len };
    public static TdsType NVarChar(int chars) => new()
    { Type = T.NVarChar, Len = chars <= 4000 ? chars * 2 : 0xFFFF, Collation = DefaultCollation };

    /// <summary>The fixed-length form SQL Server uses for a NOT NULL column (INTN 4 becomes INT4, ...).</summary>
    public TdsType NotNull()
    {
        byte f = (Type, Len) switch
        {
            (T.IntN, 1) => T.Int1, (T.IntN, 2) => T.Int2, (T.IntN, 4) => T.Int4, (T.IntN, 8) => T.Int8,
            (T.BitN, _) => T.Bit, (T.FltN, 4) => T.Flt4, (T.FltN, 8) => T.Flt8,
            (T.DateTimN, 4) => T.DateTim4, (T.DateTimN, 8) => T.DateTime, _ => 0
        };
        return f == 0 ? this : new TdsType { Type = f, Len = Len };
    }

    public static int FixedLen(byte t) => t switch
    {
        T.Null => 0, T.Int1 or T.Bit => 1, T.Int2 => 2, T.Int4 or T.DateTim4 or T.Flt4 or T.Money4 => 4,
        T.Money or T.DateTime or T.Flt8 or T.Int8 => 8, _ => -1
    };
}

/// <summary>Reads and writes whole TDS messages over a socket, splitting responses into packets.</summary>
sealed class TdsIO(NetworkStream s)
{
    public const byte StatusEom = 0x01, StatusReset = 0x08, StatusResetSkipTran = 0x10;
    byte _packetId;

    /// <summary>Reads one message (all packets up to EOM); null at end of stream.</summary>
    public (byte Type, byte Status, byte[] Data)? Read()
    {
        var hdr = new byte[8];
        var data = new MemoryStream();
        byte type = 0, status = 0;
        for (bool first = true; ; first = false)
        {
            if (!Fill(hdr)) return null;
            int len = BinaryPrimitives.ReadUInt16BigEndian(hdr.AsSpan(2));
            var body = new byte[len - 8];
            if (!Fill(body)) return null;
            data.Write(body);
            if (first) { type = hdr[0]; status = hdr[1]; }
            if ((hdr[1] & StatusEom) != 0) return (type, status, data.ToArray());
        }
    }

    bool Fill(byte[] buf)
    {
        for (int got = 0; got < buf.Length;)
        {
            int n = s.Read(buf, got, buf.Length - got);
            if (n <= 0) return false;
            got += n;
        }
        return true;
    }

    /// <summary>Sends a message in packets of at most packetSize bytes.</summary>
    public void Send(byte type, byte[] payload, int packetSize)
    {
        int max = packetSize - 8, off = 0;
        do
        {
            int n = Math.Min(max, payload.Length - off);
            var pkt = new byte[n + 8];
            pkt[0] = type;
            pkt[1] = (byte)(off + n >= payload.Length ? StatusEom : 0);
            BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(2), (ushort)(n + 8));
            // Every packet carries session id 51 in its low byte, whatever the connection. SQL
            // Server puts the connection's own SPID here.
            pkt[5] = 51; // SPID
            pkt[6] = ++_packetId;
            Buffer.BlockCopy(payload, off, pkt, 8, n);
            s.Write(pkt);
            off += n;
        } while (off < payload.Length);
    }
}

/// <summary>Reads little-endian TDS data (requests, RPC parameters, bulk rows) from one message.</summary>
sealed class TdsReader(byte[] b)
{
    public int Pos;
    public bool End => Pos >= b.Length;
    public byte Peek() => b[Pos];
    public byte U8() => b[Pos++];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(Pos)); Pos += 2; return v; }
    public int I32() { var v = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(Pos)); Pos += 4; return v; }
    public uint U32() => (uint)I32();
    public long I64() { var v = BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var v = b.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
    public string Chars(int n) { var v = Encoding.Unicode.GetString(b, Pos, n * 2); Pos += n * 2; return v; }
    public string BVarChar() => Chars(U8());
    public string Rest() => Encoding.Unicode.GetString(b, Pos, b.Length - Pos);

    /// <summary>Skips the ALL_HEADERS block at the start of SQLBatch and RPC requests.</summary>
    public void SkipAllHeaders()
    {
        if (b.Length - Pos < 4) return;
        int total = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(Pos));
        if (total >= 4 && total <= b.Length - Pos) Pos += total;
    }

    /// <summary>Reads TYPE_INFO; in COLMETADATA, text/ntext/image also carry a table name.</summary>
    public TdsType TypeInfo(bool colMetadata)
    {
        var t = new TdsType { Type = U8() };
        switch (t.Type)
        {
            case T.IntN or T.BitN or T.FltN or T.MoneyN or T.DateTimN or T.Guid:
                t.Len = U8(); break;
            case T.DecimalN or T.NumericN:
                t.Len = U8(); t.Precision = U8(); t.Scale = U8(); break;
            case T.Date: t.Len = 3; break;
            case T.Time or T.DateTime2 or T.DateTimeOffset: t.Scale = U8(); break;
            case T.NVarChar or T.NChar or T.BigVarChar or T.BigChar:
                t.Len = U16(); t.Collation = Bytes(5); break;
            case T.BigVarBinary or T.BigBinary: t.Len = U16(); break;
            case T.Text or T.NText or T.Image:
                t.Len = I32();
                if (t.Type != T.Image) t.Collation = Bytes(5);
                if (colMetadata) { int parts = U8(); for (int i = 0; i < parts; i++) Chars(U16()); }
                break;
            case T.Xml:
                if (U8() != 0) { BVarChar(); BVarChar(); Chars(U16()); }
                t.Len = 0xFFFF; break;
            default:
                t.Len = TdsType.FixedLen(t.Type);
                if (t.Len < 0) throw new NotSupportedException($"TDS type 0x{t.Type:X2} is not supported");
                break;
        }
        return t;
    }

    /// <summary>Reads one value of type t; bulk rows put a text pointer before text/ntext/image data.</summary>
    public object? Value(TdsType t, bool bulkRow = false)
    {
        int len;
        if (TdsType.FixedLen(t.Type) >= 0) len = TdsType.FixedLen(t.Type);
        else if (t.IsPlp) return Plp(t);
        else if (t.IsLongText)
        {
            if (bulkRow) { int ptr = U8(); if (ptr == 0) return null; Pos += ptr + 8; }
            len = I32(); if (len < 0) return null;
        }
        else if (t.Type is T.NVarChar or T.NChar or T.BigVarChar or T.BigChar or T.BigVarBinary or T.BigBinary)
        { len = U16(); if (len == 0xFFFF) return null; }
        else { len = U8(); if (len == 0) return null; }
        return Decode(t, len);
    }

    object? Plp(TdsType t)
    {
        ulong total = (ulong)I64();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (int chunk; (chunk = I32()) != 0;) ms.Write(Bytes(chunk));
        var data = ms.ToArray();
        return t.Type == T.BigVarBinary ? data : DecodeText(t, data);
    }

    /// <summary>
    /// Char, varchar and text are always read as code page 1252 here, whatever collation came with
    /// the type. SQL Server uses the collation's code page.
    /// </summary>
    static string DecodeText(TdsType t, byte[] data) =>
        t.Type is T.BigVarChar or T.BigChar or T.Text ? Encoding.GetEncoding(1252).GetString(data) : Encoding.Unicode.GetString(data);

    object? Decode(TdsType t, int len)
    {
        int p = Pos;
        Pos += len;
        var s = b.AsSpan(p, len);
        switch (t.Type)
        {
            case T.Null: return null;
            case T.Int1 or T.Int2 or T.Int4 or T.Int8 or T.IntN:
                return len switch { 1 => (object)s[0], 2 => BinaryPrimitives.ReadInt16LittleEndian(s), 4 => BinaryPrimitives.ReadInt32LittleEndian(s), _ => BinaryPrimitives.ReadInt64LittleEndian(s) };
            case T.Bit or T.BitN: return s[0] != 0;
            case T.Flt4 or T.Flt8 or T.FltN:
                return len == 4 ? BinaryPrimitives.ReadSingleLittleEndian(s) : BinaryPrimitives.ReadDoubleLittleEndian(s);
            case T.Money or T.Money4 or T.MoneyN:
                long m = len == 4 ? BinaryPrimitives.ReadInt32LittleEndian(s)
                    : ((long)BinaryPrimitives.ReadInt32LittleEndian(s) << 32) | BinaryPrimitives.ReadUInt32LittleEndian(s[4..]);
                return m / 10000m;
            case T.DateTime or T.DateTim4 or T.DateTimN:
                if (len == 4)
                    return Dates.Base1900.AddDays(BinaryPrimitives.ReadUInt16LittleEndian(s)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(s[2..]));
                int ticks300 = BinaryPrimitives.ReadInt32LittleEndian(s[4..]);
                return Dates.Base1900.AddDays(BinaryPrimitives.ReadInt32LittleEndian(s)).AddMilliseconds((int)(ticks300 / 0.3 + 0.5));
            case T.DecimalN or T.NumericN:
                return Decimals.FromTds(s[0] == 1, new BigInteger(s[1..], isUnsigned: true), t.Scale);
            case T.Guid: return new Guid(s);
            case T.Date: return DateOnly.FromDayNumber(Dates.Int24(s));
            case T.Time: return new TimeSpan(Dates.TimeTicks(s, t.Scale));
            case T.DateTime2:
                return new DateTime(Dates.Int24(s[(len - 3)..]) * TimeSpan.TicksPerDay + Dates.TimeTicks(s[..(len - 3)], t.Scale));
            case T.DateTimeOffset:
                var utc = new DateTime(Dates.Int24(s[(len - 5)..]) * TimeSpan.TicksPerDay + Dates.TimeTicks(s[..(len - 5)], t.Scale));
                var off = TimeSpan.FromMinutes(BinaryPrimitives.ReadInt16LittleEndian(s[(len - 2)..]));
                return new DateTimeOffset(utc + off, off);
            case T.BigVarBinary or T.BigBinary or T.Image: return s.ToArray();
            default: return DecodeText(t, s.ToArray());
        }
    }
}

static class Dates
{
    public static readonly DateTime Base1900 = new(1900, 1, 1);
    public static int Int24(ReadOnlySpan<byte> s) => s[0] | s[1] << 8 | s[2] << 16;
    static long Pow10(int n) { long r = 1; while (n-- > 0) r *= 10; return r; }

    /// <summary>Time of day in 100ns ticks from a TIME value with the given scale.</summary>
    public static long TimeTicks(ReadOnlySpan<byte> s, int scale)
    {
        long v = 0;
        for (int i = s.Length - 1; i >= 0; i--) v = v << 8 | s[i];
        return v * Pow10(7 - scale);
    }

    public static int TimeLen(int scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
    public static long TimeUnits(TimeSpan t, int scale) => t.Ticks / Pow10(7 - scale);
}

static class Decimals
{
    /// <summary>A decimal if it fits, else the exact value as text.</summary>
    public static object FromTds(bool positive, BigInteger mantissa, int scale)
    {
        if (mantissa.GetBitLength() <= 96 && scale <= 28)
        {
            var bytes = new byte[12];
            mantissa.TryWriteBytes(bytes, out _, isUnsigned: true);
            return new decimal(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4), BitConverter.ToInt32(bytes, 8), !positive, (byte)scale);
        }
        var digits = mantissa.ToString().PadLeft(scale + 1, '0');
        return (positive ? "" : "-") + (scale == 0 ? digits : digits[..^scale] + "." + digits[^scale..]);
    }

    /// <summary>The unscaled integer of |d| at the given scale (rounded if d has more digits).</summary>
    public static BigInteger Mantissa(decimal d, int scale)
    {
        int[] bits = decimal.GetBits(d);
        var m = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
        int e = (bits[3] >> 16) & 0xFF;
        if (e < scale) return m * BigInteger.Pow(10, scale - e);
        if (e > scale) return BigInteger.Divide(m + BigInteger.Pow(10, e - scale) / 2, BigInteger.Pow(10, e - scale));
        return m;
    }
}

/// <summary>Builds a tabular-result token stream.</summary>
sealed class TokenWriter
{
    public const byte ColMetadata = 0x81, TabName = 0xA4, ColInfo = 0xA5, Row = 0xD1, ReturnStatus = 0x79, ReturnValue = 0xAC,
        Error = 0xAA, Info = 0xAB, LoginAck = 0xAD, EnvChange = 0xE3, Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    public const ushort DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10, DoneAttn = 0x20;
    public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5;

    readonly MemoryStream _m = new();
    int _lastDone = -1;  // offset of the last DONE token's status, so the final one can drop DONE_MORE

    public long Length => _m.Length;
    public byte[] ToArray() => _m.ToArray();
    public void Truncate(long len) { _m.SetLength(len); if (_lastDone >= len) _lastDone = -1; }
    public bool HasDone => _lastDone >= 0;

    public void U8(int v) => _m.WriteByte((byte)v);
    public void U16(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); _m.Write(s); }
    public void I32(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); _m.Write(s); }
    public void I64(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); _m.Write(s); }
    public void Bytes(ReadOnlySpan<byte> b) => _m.Write(b);
    public void Ucs2(string s) => _m.Write(Encoding.Unicode.GetBytes(s));
    public void BVarChar(string s) { U8(s.Length); Ucs2(s); }
    public void UsVarChar(string s) { U16(s.Length); Ucs2(s); }

    /// <summary>Writes a token with a USHORT length filled in afterwards.</summary>
    public void Sized(byte token, Action body)
    {
        U8(token);
        long at = _m.Length;
        U16(0);
        body();
        long end = _m.Length;
        _m.Position = at; U16((int)(end - at - 2)); _m.Position = end;
    }

    public void DoneToken(byte token, ushort status, ushort cmd = 0, long count = 0)
    {
        U8(token);
        _lastDone = (int)_m.Length;
        U16(status); U16(cmd); I64(count);
    }

    /// <summary>Clears DONE_MORE on the last DONE written, making it the final one.</summary>
    public void FinishDone()
    {
        if (_lastDone < 0) return;
        var buf = _m.GetBuffer();
        buf[_lastDone] &= unchecked((byte)~DoneMore);
    }

    public void Message(byte token, int number, byte cls, string text, string proc = "") => Sized(token, () =>
    {
        I32(number); U8(1); U8(cls);
        UsVarChar(text.Length > 30000 ? text[..30000] : text);
        // The server name is always empty and the line number always 1. SQL Server sends its own
        // name and the line the message came from.
        BVarChar(""); BVarChar(proc.Length > 128 ? proc[..128] : proc); I32(1);
    });

    public void EnvString(byte type, string newValue, string oldValue) =>
        Sized(EnvChange, () => { U8(type); BVarChar(newValue); BVarChar(oldValue); });

    public void EnvBytes(byte type, byte[] newValue, byte[] oldValue) =>
        Sized(EnvChange, () => { U8(type); U8(newValue.Length); Bytes(newValue); U8(oldValue.Length); Bytes(oldValue); });

    public void TypeInfo(TdsType t)
    {
        U8(t.Type);
        switch (t.Type)
        {
            case T.IntN or T.BitN or T.FltN or T.MoneyN or T.DateTimN or T.Guid: U8(t.Len); break;
            // Decimal and numeric are always described with length 17, whatever the precision. SQL
            // Server gives 5, 9, 13 or 17 bytes according to precision.
            case T.DecimalN or T.NumericN: U8(17); U8(t.Precision); U8(t.Scale); break;
            case T.Time or T.DateTime2 or T.DateTimeOffset: U8(t.Scale); break;
            case T.NVarChar or T.NChar or T.BigVarChar or T.BigChar:
                U16(t.Len); Bytes(t.Collation ?? TdsType.DefaultCollation); break;
            case T.BigVarBinary or T.BigBinary: U16(t.Len); break;
            case T.Text or T.NText or T.Image: // only ever echoed back for output parameters
                I32(t.Len); if (t.Type != T.Image) Bytes(t.Collation ?? TdsType.DefaultCollation); break;
        }
    }

    /// <summary>Writes v (converted as needed) in the encoding of type t.</summary>
    public void Value(TdsType t, object? v)
    {
        if (v is null or DBNull)
        {
            if (t.IsPlp) I64(-1);
            else if (t.IsLongText) I32(-1);
            else if (t.Type is T.NVarChar or T.NChar or T.BigVarChar or T.BigChar or T.BigVarBinary or T.BigBinary) U16(0xFFFF);
            else if (TdsType.FixedLen(t.Type) < 0) U8(0);
            else throw new InvalidOperationException("NULL in a NOT NULL column");
            return;
        }
        bool lenByte = TdsType.FixedLen(t.Type) < 0; // nullable fixed types carry a length byte
        Span<byte> s = stackalloc byte[17];
        switch (t.Type)
        {
            case T.Int1 or T.Int2 or T.Int4 or T.Int8 or T.IntN:
                int n = t.Type switch { T.Int1 => 1, T.Int2 => 2, T.Int4 => 4, T.Int8 => 8, _ => t.Len };
                long l = Conv.ToLong(v);
                if (lenByte) U8(n);
                BinaryPrimitives.WriteInt64LittleEndian(s, l); Bytes(s[..n]); break;
            case T.Bit or T.BitN:
                if (lenByte) U8(1);
                U8(Conv.ToBool(v) ? 1 : 0); break;
            case T.Flt4 or T.Flt8 or T.FltN:
                bool four = t.Type == T.Flt4 || (t.Type == T.FltN && t.Len == 4);
                if (lenByte) U8(four ? 4 : 8);
                if (four) { BinaryPrimitives.WriteSingleLittleEndian(s, Convert.ToSingle(v, CultureInfo.InvariantCulture)); Bytes(s[..4]); }
                else { BinaryPrimitives.WriteDoubleLittleEndian(s, Convert.ToDouble(v, CultureInfo.InvariantCulture)); Bytes(s[..8]); }
                break;
            case T.DecimalN or T.NumericN:
                decimal d = Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                // Each value is likewise 17 bytes: the sign byte, then the 16-byte mantissa.
                U8(17); U8(d < 0 ? 0 : 1);
                s.Clear(); Decimals.Mantissa(d, t.Scale).TryWriteBytes(s, out _, isUnsigned: true); Bytes(s[..16]); break;
            case T.MoneyN:
                long cents = (long)decimal.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture) * 10000m);
                if (t.Len == 4) { U8(4); I32((int)cents); } else { U8(8); I32((int)(cents >> 32)); I32((int)cents); }
                break;
            case T.DateTime or T.DateTim4 or T.DateTimN:
                var dt = Conv.ToDateTime(v);
                bool small = t.Type == T.DateTim4 || (t.Type == T.DateTimN && t.Len == 4);
                if (lenByte) U8(small ? 4 : 8);
                int days = (dt.Date - Dates.Base1900).Days;
                if (small) { U16(days); U16((int)dt.TimeOfDay.TotalMinutes); break; }
                long t300 = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                if (t300 >= 300L * 86400) { days++; t300 = 0; }
                I32(days); I32((int)t300); break;
            case T.Date:
                U8(3); Int24(Conv.ToDateTime(v).Date.Ticks / TimeSpan.TicksPerDay); break;
            case T.Time:
                U8(Dates.TimeLen(t.Scale)); TimeBytes(Conv.ToTimeSpan(v), t.Scale); break;
            case T.DateTime2:
                var d2 = Conv.ToDateTime(v);
                U8(Dates.TimeLen(t.Scale) + 3); TimeBytes(d2.TimeOfDay, t.Scale); Int24(d2.Date.Ticks / TimeSpan.TicksPerDay); break;
            case T.DateTimeOffset:
                var dto = v is DateTimeOffset o ? o : new DateTimeOffset(Conv.ToDateTime(v));
                var u = dto.UtcDateTime;
                U8(Dates.TimeLen(t.Scale) + 5); TimeBytes(u.TimeOfDay, t.Scale); Int24(u.Date.Ticks / TimeSpan.TicksPerDay);
                U16((int)dto.Offset.TotalMinutes); break;
            case T.Guid:
                U8(16); Bytes((v is Guid g ? g : Guid.Parse(Conv.ToText(v))).ToByteArray()); break;
            case T.BigVarBinary or T.BigBinary or T.Image:
                var bin = v as byte[] ?? Encoding.UTF8.GetBytes(Conv.ToText(v));
                if (t.IsPlp) Plp(bin); else if (t.IsLongText) { I32(bin.Length); Bytes(bin); } else { U16(bin.Length); Bytes(bin); }
                break;
            default: // character types
                string text = Conv.ToText(v);
                // As in DecodeText, this is 1252 whatever the collation, unlike SQL Server.
                var enc = t.Type is T.BigVarChar or T.BigChar or T.Text ? Encoding.GetEncoding(1252) : Encoding.Unicode;
                var bytes = enc.GetBytes(text);
                if (!t.IsPlp && !t.IsLongText && bytes.Length > t.Len) bytes = bytes[..t.Len]; // as SQL Server truncates to the declared size
                if (t.IsPlp) Plp(bytes); else if (t.IsLongText) { I32(bytes.Length); Bytes(bytes); } else { U16(bytes.Length); Bytes(bytes); }
                break;
        }
    }

    void Plp(byte[] data)
    {
        I64(data.Length);
        if (data.Length > 0) { I32(data.Length); Bytes(data); }
        I32(0);
    }

    void Int24(long v) { U8((int)v); U8((int)(v >> 8)); U8((int)(v >> 16)); }

    void TimeBytes(TimeSpan t, int scale)
    {
        long units = Dates.TimeUnits(t, scale);
        for (int i = 0; i < Dates.TimeLen(scale); i++) U8((int)(units >> (8 * i)));
    }
}

/// <summary>Value conversions between .NET values, PostgreSQL text and TDS types.</summary>
static class Conv
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static long ToLong(object v) => v switch
    {
        bool b => b ? 1 : 0,
        string s => long.Parse(s.Trim(), Inv),
        _ => Convert.ToInt64(v, Inv)
    };

    public static bool ToBool(object v) => v switch
    {
        bool b => b,
        string s => s.Trim().ToLowerInvariant() is "1" or "t" or "true" or "y" or "yes" or "on",
        _ => Convert.ToInt64(v, Inv) != 0
    };

    public static DateTime ToDateTime(object v) => v switch
    {
        DateTime d => d,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        DateTimeOffset o => o.DateTime,
        string s => DateTime.Parse(s, Inv),
        _ => Convert.ToDateTime(v, Inv)
    };

    public static TimeSpan ToTimeSpan(object v) => v switch
    {
        TimeSpan t => t,
        TimeOnly t => t.ToTimeSpan(),
        DateTime d => d.TimeOfDay,
        _ => TimeSpan.Parse(Conv.ToText(v), Inv)
    };

    /// <summary>Text of a value as PostgreSQL reads it (also used for strings sent to the client).</summary>
    public static string ToText(object v) => v switch
    {
        string s => s,
        bool b => b ? "1" : "0",
        DateTime d => d.ToString(d.Ticks % TimeSpan.TicksPerMillisecond == 0 ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss.fffffff", Inv),
        DateOnly d => d.ToString("yyyy-MM-dd", Inv),
        DateTimeOffset o => o.ToString("yyyy-MM-dd HH:mm:ss.fffffffzzz", Inv),
        TimeSpan t => t.ToString("c", Inv),
        double f => f.ToString("R", Inv),
        float f => f.ToString("R", Inv),
        byte[] b => "\\x" + Convert.ToHexString(b),
        Array a => "{" + string.Join(",", a.Cast<object?>().Select(x => x is null ? "NULL" : ToText(x))) + "}",
        IFormattable f => f.ToString(null, Inv),
        _ => v.ToString() ?? ""
    };
}
