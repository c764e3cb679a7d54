// SQL Server stand-in: the TDS data types it reads from parameters and writes into rows and
// output parameters (TYPE_INFO and values).
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A TDS TYPE_INFO, with the reading and writing of its values.</summary>
sealed class TdsType
{
    public const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, DateTimeN = 0x6F, DecimalN = 0x6A, NumericN = 0x6C,
        NVarChar = 0xE7, NChar = 0xEF, VarChar = 0xA7, Char = 0xAF, VarBinary = 0xA5, Binary = 0xAD, Xml = 0xF1, Guid = 0x24;

    /// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 0x0409 with its flags, sort id 52.</summary>
    public static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
    static readonly Encoding Ansi;

    static TdsType()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Ansi = Encoding.GetEncoding(1252);
    }

    public byte Code;
    public int MaxLength;
    public byte Precision, Scale;
    public byte[] Collation;

    bool ShortLength => Code is NVarChar or NChar or VarChar or Char or VarBinary or Binary;
    bool Plp => Code == Xml || (ShortLength && MaxLength == 0xFFFF);

    public static TdsType Read(TdsReader r)
    {
        TdsType t = new TdsType { Code = r.Byte() };
        if (t.Code == Xml)
        {
            if (r.Byte() != 0) throw new NotSupportedException("XML schema collections");
        }
        else if (t.ShortLength)
        {
            t.MaxLength = r.UShort();
            if (t.Code is NVarChar or NChar or VarChar or Char) t.Collation = r.Bytes(5);
        }
        else
        {
            t.MaxLength = r.Byte();
            if (t.Code is DecimalN or NumericN) { t.Precision = r.Byte(); t.Scale = r.Byte(); }
            else if (t.Code is not (IntN or BitN or FltN or DateTimeN or Guid)) throw new NotSupportedException("TDS type 0x" + t.Code.ToString("X2"));
        }
        return t;
    }

    public void WriteInfo(TdsWriter w)
    {
        w.Byte(Code);
        if (Code == Xml) { w.Byte(0); return; }
        if (ShortLength)
        {
            w.UShort(MaxLength);
            if (Collation != null) w.Bytes(Collation);
            return;
        }
        w.Byte((byte)MaxLength);
        if (Code is DecimalN or NumericN) { w.Byte(Precision); w.Byte(Scale); }
    }

    /// <summary>The type of a MariaDB result column.</summary>
    public static TdsType ForColumn(Type type, string dataTypeName, int? columnSize, int? scale)
    {
        if (type == typeof(bool) || (type == typeof(ulong) && dataTypeName == "BIT" && columnSize == 1))
            return new TdsType { Code = BitN, MaxLength = 1 };
        if (type == typeof(byte)) return new TdsType { Code = IntN, MaxLength = 1 };
        if (type == typeof(sbyte) || type == typeof(short)) return new TdsType { Code = IntN, MaxLength = 2 };
        if (type == typeof(ushort) || type == typeof(int)) return new TdsType { Code = IntN, MaxLength = 4 };
        if (type == typeof(uint) || type == typeof(long) || type == typeof(ulong)) return new TdsType { Code = IntN, MaxLength = 8 };
        // Single-precision columns are also described as 8-byte float, where SQL Server describes
        // a real column as a 4-byte float.
        if (type == typeof(float) || type == typeof(double)) return new TdsType { Code = FltN, MaxLength = 8 };
        // Decimal columns are always described with precision 38 in 17 bytes, where SQL Server
        // gives each column its declared precision.
        if (type == typeof(decimal)) return new TdsType { Code = DecimalN, MaxLength = 17, Precision = 38, Scale = (byte)(scale ?? 0) };
        if (type == typeof(DateTime)) return new TdsType { Code = DateTimeN, MaxLength = 8 };
        // Any other column type, binary and Guid columns included, goes out as nvarchar text,
        // where SQL Server would describe it by its own type, such as varbinary or
        // uniqueidentifier.
        return new TdsType { Code = NVarChar, MaxLength = columnSize is > 0 and <= 4000 ? 8000 : 0xFFFF, Collation = DefaultCollation };
    }

    public object ReadValue(TdsReader r)
    {
        byte[] data;
        if (Plp) data = r.Plp();
        else if (ShortLength) { int n = r.UShort(); data = n == 0xFFFF ? null : r.Bytes(n); }
        else { int n = r.Byte(); data = n == 0 ? null : r.Bytes(n); }
        return data == null ? DBNull.Value : Decode(data);
    }

    object Decode(byte[] b)
    {
        switch (Code)
        {
            case IntN:
                return b.Length switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => (object)BitConverter.ToInt64(b) };
            case BitN: return b[0] != 0;
            case FltN: return b.Length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
            case DateTimeN:
                if (b.Length == 4) return BaseDate.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                return BaseDate.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0));
            case DecimalN:
            case NumericN:
                byte[] m = new byte[12];
                Array.Copy(b, 1, m, 0, Math.Min(12, b.Length - 1));
                return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), b[0] == 0, Scale);
            case NVarChar:
            case NChar:
            case Xml:
                return Encoding.Unicode.GetString(b).TrimStart('\uFEFF');
            case VarChar:
            case Char:
                return Ansi.GetString(b);
            case Guid: return new Guid(b);
            default: return b;
        }
    }

    public void WriteValue(TdsWriter w, object value)
    {
        byte[] data = value == null || value == DBNull.Value ? null : Encode(value);
        if (Plp)
        {
            if (data == null) { w.Long(-1); return; }
            w.Long(data.Length);
            if (data.Length > 0) { w.Int(data.Length); w.Bytes(data); }
            w.Int(0);
        }
        else if (ShortLength)
        {
            if (data == null) w.UShort(0xFFFF);
            else { w.UShort(data.Length); w.Bytes(data); }
        }
        else
        {
            w.Byte((byte)(data?.Length ?? 0));
            if (data != null) w.Bytes(data);
        }
    }

    byte[] Encode(object v)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        switch (Code)
        {
            case IntN: return BitConverter.GetBytes(Convert.ToInt64(v, inv))[..MaxLength];
            case BitN: return new[] { (byte)(Convert.ToBoolean(v, inv) ? 1 : 0) };
            case FltN: return MaxLength == 4 ? BitConverter.GetBytes(Convert.ToSingle(v, inv)) : BitConverter.GetBytes(Convert.ToDouble(v, inv));
            case DateTimeN:
                DateTime d = Convert.ToDateTime(v, inv);
                if (MaxLength == 4)
                    return [.. BitConverter.GetBytes((ushort)(d.Date - BaseDate).Days), .. BitConverter.GetBytes((ushort)d.TimeOfDay.TotalMinutes)];
                return [.. BitConverter.GetBytes((d.Date - BaseDate).Days), .. BitConverter.GetBytes((uint)Math.Round(d.TimeOfDay.Ticks / 10000 * 0.3))];
            case DecimalN:
            case NumericN:
                decimal dec = Math.Round(Convert.ToDecimal(v, inv), Scale);
                for (int i = 0; i < Scale; i++) dec *= 10;
                int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(dec)));
                byte[] result = new byte[MaxLength];
                result[0] = (byte)(dec < 0 ? 0 : 1);
                byte[] magnitude = [.. BitConverter.GetBytes(bits[0]), .. BitConverter.GetBytes(bits[1]), .. BitConverter.GetBytes(bits[2])];
                Array.Copy(magnitude, 0, result, 1, Math.Min(12, MaxLength - 1));
                return result;
            case NVarChar:
            case NChar:
            case Xml:
                return Encoding.Unicode.GetBytes(Text(v));
            case VarChar:
            case Char:
                return Ansi.GetBytes(Text(v));
            case Guid: return (v is Guid g ? g : System.Guid.Parse(Text(v))).ToByteArray();
            default: return v as byte[] ?? Encoding.UTF8.GetBytes(Text(v));
        }
    }

    static string Text(object v) => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
}
