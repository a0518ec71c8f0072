// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace LibreMetaverse.StructuredData;

/// <summary>LLSD in its XML, binary and notation forms, read and written.</summary>
public static class OSDParser
{
    /// <summary>
    /// Reads LLSD into OSD values from binary, XML, notation text or JSON, and writes it as XML or
    /// binary. Deserialize skips leading whitespace, then picks a reader from the first bytes: the
    /// binary header means binary, a leading '&lt;' means XML, and anything else is parsed as JSON.
    /// Each reader recurses into every map and array element. The binary and notation readers share
    /// one position index passed by ref, so each helper that consumes input moves it forward and
    /// the caller carries on from where it stopped. Broken structure throws FormatException, while
    /// bad integer, real, uuid or date text in XML becomes 0, 0, Zero or the epoch.
    /// SerializeLLSDBinary always writes the header that DeserializeLLSDBinary skips, and numbers
    /// and lengths are big-endian, except dates, which are little-endian both ways.
    /// </summary>
    const string BinaryHeader = "<? llsd/binary ?>\n";

    /// <summary>
    /// LLSD in whichever form it comes: binary after its header, XML when it starts with a tag,
    /// anything else is read as JSON.
    /// </summary>
    public static OSD Deserialize(byte[] data)
    {
        int start = 0;
        while (start < data.Length && char.IsWhiteSpace((char)data[start])) start++;
        var head = Encoding.ASCII.GetString(data, start, Math.Min(data.Length - start, 18));
        if (head.StartsWith("<? llsd/binary ?>", StringComparison.OrdinalIgnoreCase) || head.StartsWith("<?llsd/binary?>", StringComparison.OrdinalIgnoreCase))
            return DeserializeLLSDBinary(data);
        if (head.StartsWith('<')) return DeserializeLLSDXml(data);
        using var json = JsonDocument.Parse(data);
        return FromJson(json.RootElement);
    }

    // ---------------------------------------------------------------- XML

    public static OSD DeserializeLLSDXml(byte[] xmlData)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using var reader = XmlReader.Create(new MemoryStream(xmlData), settings);
        var root = XDocument.Load(reader).Root;
        if (root is null || root.Name.LocalName != "llsd") throw new FormatException("Can't read LLSD XML: no llsd element.");
        return root.Elements().FirstOrDefault() is { } first ? FromXml(first) : new OSD();
    }

    static OSD FromXml(XElement e)
    {
        string text = e.Value;
        switch (e.Name.LocalName)
        {
            case "boolean":
                var b = text.Trim();
                return new OSDBoolean(b == "1" || b.Equals("true", StringComparison.OrdinalIgnoreCase));
            case "integer":
                return new OSDInteger(int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0);
            case "real":
                return new OSDReal(ParseReal(text.Trim()));
            case "uuid":
                return new OSDUUID(UUID.TryParse(text.Trim(), out var u) ? u : UUID.Zero);
            case "string":
                return new OSDString(text);
            case "date":
                return new OSDDate(ParseDate(text.Trim()));
            case "uri":
                return new OSDUri(text.Trim());
            case "binary":
                var encoding = (string?)e.Attribute("encoding") ?? "base64";
                var digits = string.Concat(text.Where(c => !char.IsWhiteSpace(c)));
                return new OSDBinary(encoding == "base16" ? Convert.FromHexString(digits) : Convert.FromBase64String(digits));
            case "map":
                var map = new OSDMap();
                string? key = null;
                foreach (var child in e.Elements())
                {
                    // Each key element names the value element after it.
                    if (child.Name.LocalName == "key") { key = child.Value; continue; }
                    if (key is null) throw new FormatException("Can't read LLSD XML: a map value has no key.");
                    map[key] = FromXml(child);
                    key = null;
                }
                return map;
            case "array":
                var array = new OSDArray();
                foreach (var child in e.Elements()) array.Add(FromXml(child));
                return array;
            default:
                return new OSD();
        }
    }

    public static string SerializeLLSDXmlString(OSD data)
    {
        var sb = new StringBuilder();
        using (var w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
        {
            w.WriteStartElement("llsd");
            ToXml(w, data);
            w.WriteEndElement();
        }
        return sb.ToString();
    }

    public static byte[] SerializeLLSDXmlBytes(OSD data) => Encoding.UTF8.GetBytes(SerializeLLSDXmlString(data));

    static void ToXml(XmlWriter w, OSD o)
    {
        switch (o)
        {
            case OSDMap map:
                w.WriteStartElement("map");
                foreach (var kv in map)
                {
                    w.WriteElementString("key", kv.Key);
                    ToXml(w, kv.Value);
                }
                w.WriteEndElement();
                return;
            case OSDArray array:
                w.WriteStartElement("array");
                foreach (var v in array) ToXml(w, v);
                w.WriteEndElement();
                return;
            case OSDBinary:
                w.WriteStartElement("binary");
                w.WriteAttributeString("encoding", "base64");
                w.WriteString(o.AsString());
                w.WriteEndElement();
                return;
        }
        var name = o.Type switch
        {
            OSDType.Boolean => "boolean", OSDType.Integer => "integer", OSDType.Real => "real", OSDType.String => "string",
            OSDType.UUID => "uuid", OSDType.Date => "date", OSDType.URI => "uri", _ => "undef",
        };
        if (name == "undef") w.WriteElementString("undef", null);
        else w.WriteElementString(name, o.AsString());
    }

    // ---------------------------------------------------------------- binary

    public static OSD DeserializeLLSDBinary(byte[] binaryData)
    {
        int pos = 0;
        // The header, when there is one, ends at "?>" and an optional newline.
        if (binaryData.Length > 1 && binaryData[0] == '<' && binaryData[1] == '?')
        {
            int end = binaryData.AsSpan().IndexOf("?>"u8);
            if (end < 0) throw new FormatException("Can't read binary LLSD: the header isn't closed.");
            pos = end + 2;
            if (pos < binaryData.Length && binaryData[pos] == '\n') pos++;
        }
        return FromBinary(binaryData, ref pos);
    }

    static OSD FromBinary(byte[] d, ref int pos)
    {
        if (pos >= d.Length) throw new FormatException("Can't read binary LLSD: it ends too soon.");
        char marker = (char)d[pos++];
        switch (marker)
        {
            case '!': return new OSD();
            case '1': return new OSDBoolean(true);
            case '0': return new OSDBoolean(false);
            case 'i': return new OSDInteger(BinaryPrimitives.ReadInt32BigEndian(Take(d, ref pos, 4)));
            case 'r': return new OSDReal(BinaryPrimitives.ReadDoubleBigEndian(Take(d, ref pos, 8)));
            case 'u': return new OSDUUID(new UUID(Take(d, ref pos, 16).ToArray(), 0));
            case 'b': return new OSDBinary(Take(d, ref pos, Length(d, ref pos)).ToArray());
            case 's': return new OSDString(Encoding.UTF8.GetString(Take(d, ref pos, Length(d, ref pos))));
            case 'l': return new OSDUri(Encoding.UTF8.GetString(Take(d, ref pos, Length(d, ref pos))));
            // Dates alone are little-endian, as the grid writes them.
            case 'd': return new OSDDate(Utils.Epoch.AddSeconds(BinaryPrimitives.ReadDoubleLittleEndian(Take(d, ref pos, 8))));
            case '[':
            {
                int count = Length(d, ref pos);
                var array = new OSDArray();
                for (int n = 0; n < count; n++) array.Add(FromBinary(d, ref pos));
                Expect(d, ref pos, ']');
                return array;
            }
            case '{':
            {
                int count = Length(d, ref pos);
                var map = new OSDMap();
                for (int n = 0; n < count; n++)
                {
                    Expect(d, ref pos, 'k');
                    var key = Encoding.UTF8.GetString(Take(d, ref pos, Length(d, ref pos)));
                    map[key] = FromBinary(d, ref pos);
                }
                Expect(d, ref pos, '}');
                return map;
            }
            default: throw new FormatException($"Can't read binary LLSD: unknown marker '{marker}'.");
        }
    }

    static ReadOnlySpan<byte> Take(byte[] d, ref int pos, int n)
    {
        if (n < 0 || pos + n > d.Length) throw new FormatException("Can't read binary LLSD: it ends too soon.");
        var span = d.AsSpan(pos, n);
        pos += n;
        return span;
    }

    static int Length(byte[] d, ref int pos) => BinaryPrimitives.ReadInt32BigEndian(Take(d, ref pos, 4));

    static void Expect(byte[] d, ref int pos, char c)
    {
        if (pos >= d.Length || d[pos] != c) throw new FormatException($"Can't read binary LLSD: '{c}' expected.");
        pos++;
    }

    public static byte[] SerializeLLSDBinary(OSD data)
    {
        var s = new MemoryStream();
        s.Write(Encoding.ASCII.GetBytes(BinaryHeader));
        ToBinary(s, data);
        return s.ToArray();
    }

    static void ToBinary(MemoryStream s, OSD o)
    {
        Span<byte> n = stackalloc byte[8];
        switch (o)
        {
            case OSDMap map:
                s.WriteByte((byte)'{');
                WriteLength(s, map.Count);
                foreach (var kv in map)
                {
                    s.WriteByte((byte)'k');
                    WriteBytes(s, Encoding.UTF8.GetBytes(kv.Key));
                    ToBinary(s, kv.Value);
                }
                s.WriteByte((byte)'}');
                return;
            case OSDArray array:
                s.WriteByte((byte)'[');
                WriteLength(s, array.Count);
                foreach (var v in array) ToBinary(s, v);
                s.WriteByte((byte)']');
                return;
        }
        switch (o.Type)
        {
            case OSDType.Boolean: s.WriteByte(o.AsBoolean() ? (byte)'1' : (byte)'0'); break;
            case OSDType.Integer: s.WriteByte((byte)'i'); WriteLength(s, o.AsInteger()); break;
            case OSDType.Real: s.WriteByte((byte)'r'); BinaryPrimitives.WriteDoubleBigEndian(n, o.AsReal()); s.Write(n); break;
            case OSDType.UUID: s.WriteByte((byte)'u'); s.Write(o.AsUUID().GetBytes()); break;
            case OSDType.Binary: s.WriteByte((byte)'b'); WriteBytes(s, o.AsBinary()); break;
            case OSDType.String: s.WriteByte((byte)'s'); WriteBytes(s, Encoding.UTF8.GetBytes(o.AsString())); break;
            case OSDType.URI: s.WriteByte((byte)'l'); WriteBytes(s, Encoding.UTF8.GetBytes(o.AsString())); break;
            case OSDType.Date: s.WriteByte((byte)'d'); BinaryPrimitives.WriteDoubleLittleEndian(n, o.AsReal()); s.Write(n); break;
            default: s.WriteByte((byte)'!'); break;
        }
    }

    static void WriteLength(MemoryStream s, int value)
    {
        Span<byte> n = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(n, value);
        s.Write(n);
    }

    static void WriteBytes(MemoryStream s, byte[] bytes)
    {
        WriteLength(s, bytes.Length);
        s.Write(bytes);
    }

    // ---------------------------------------------------------------- notation

    public static OSD DeserializeLLSDNotation(string notationData)
    {
        int pos = 0;
        return FromNotation(notationData, ref pos);
    }

    static OSD FromNotation(string t, ref int pos)
    {
        SkipSpace(t, ref pos);
        if (pos >= t.Length) throw new FormatException("Can't read LLSD notation: it ends too soon.");
        char c = t[pos];
        switch (c)
        {
            case '!': pos++; return new OSD();
            case '1': pos++; return new OSDBoolean(true);
            case '0': pos++; return new OSDBoolean(false);
            case 't' or 'T': pos += Word(t, pos, "true") ? 4 : 1; return new OSDBoolean(true);
            case 'f' or 'F': pos += Word(t, pos, "false") ? 5 : 1; return new OSDBoolean(false);
            case 'i': pos++; return new OSDInteger(int.Parse(Number(t, ref pos), NumberStyles.Integer, CultureInfo.InvariantCulture));
            case 'r': pos++; return new OSDReal(ParseReal(Number(t, ref pos)));
            case 'u':
                pos++;
                if (pos + 36 > t.Length) throw new FormatException("Can't read LLSD notation: a uuid is cut short.");
                var id = UUID.Parse(t.Substring(pos, 36));
                pos += 36;
                return new OSDUUID(id);
            case '\'' or '"': return new OSDString(Quoted(t, ref pos));
            case 's': return new OSDString(Sized(t, ref pos));
            case 'l': pos++; return new OSDUri(Quoted(t, ref pos));
            case 'd': pos++; return new OSDDate(ParseDate(Quoted(t, ref pos)));
            case 'b':
                if (string.CompareOrdinal(t, pos, "b64", 0, 3) == 0) { pos += 3; return new OSDBinary(Convert.FromBase64String(Quoted(t, ref pos))); }
                if (string.CompareOrdinal(t, pos, "b16", 0, 3) == 0) { pos += 3; return new OSDBinary(Convert.FromHexString(Quoted(t, ref pos))); }
                return new OSDBinary(Encoding.Latin1.GetBytes(Sized(t, ref pos)));
            case '[':
            {
                pos++;
                var array = new OSDArray();
                SkipSpace(t, ref pos);
                while (pos < t.Length && t[pos] != ']')
                {
                    array.Add(FromNotation(t, ref pos));
                    SkipSpace(t, ref pos);
                    if (pos < t.Length && t[pos] == ',') { pos++; SkipSpace(t, ref pos); }
                }
                Close(t, ref pos, ']');
                return array;
            }
            case '{':
            {
                pos++;
                var map = new OSDMap();
                SkipSpace(t, ref pos);
                while (pos < t.Length && t[pos] != '}')
                {
                    var key = t[pos] == 's' ? Sized(t, ref pos) : Quoted(t, ref pos);
                    SkipSpace(t, ref pos);
                    Close(t, ref pos, ':');
                    map[key] = FromNotation(t, ref pos);
                    SkipSpace(t, ref pos);
                    if (pos < t.Length && t[pos] == ',') { pos++; SkipSpace(t, ref pos); }
                }
                Close(t, ref pos, '}');
                return map;
            }
            default: throw new FormatException($"Can't read LLSD notation: unexpected '{c}'.");
        }
    }

    static void SkipSpace(string t, ref int pos) { while (pos < t.Length && char.IsWhiteSpace(t[pos])) pos++; }

    static bool Word(string t, int pos, string word) => string.Compare(t, pos, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) == 0;

    static void Close(string t, ref int pos, char c)
    {
        if (pos >= t.Length || t[pos] != c) throw new FormatException($"Can't read LLSD notation: '{c}' expected.");
        pos++;
    }

    static string Number(string t, ref int pos)
    {
        int start = pos;
        while (pos < t.Length && (char.IsLetterOrDigit(t[pos]) || t[pos] is '-' or '+' or '.')) pos++;
        return t[start..pos];
    }

    /// <summary>a string in single or double quotes, with its backslash escapes undone</summary>
    static string Quoted(string t, ref int pos)
    {
        if (pos >= t.Length || t[pos] is not ('\'' or '"')) throw new FormatException("Can't read LLSD notation: a quoted string expected.");
        char q = t[pos++];
        var sb = new StringBuilder();
        while (pos < t.Length && t[pos] != q)
        {
            char c = t[pos++];
            if (c != '\\' || pos >= t.Length) { sb.Append(c); continue; }
            c = t[pos++];
            switch (c)
            {
                case 'n': sb.Append('\n'); break;
                case 't': sb.Append('\t'); break;
                case 'r': sb.Append('\r'); break;
                case 'a': sb.Append('\a'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'v': sb.Append('\v'); break;
                case 'x' when pos + 2 <= t.Length:
                    sb.Append((char)Convert.ToByte(t.Substring(pos, 2), 16));
                    pos += 2;
                    break;
                default: sb.Append(c); break;
            }
        }
        Close(t, ref pos, q);
        return sb.ToString();
    }

    /// <summary>s(N)"…" or b(N)"…": N characters taken as they stand</summary>
    static string Sized(string t, ref int pos)
    {
        pos++;
        Close(t, ref pos, '(');
        int close = t.IndexOf(')', pos);
        if (close < 0) throw new FormatException("Can't read LLSD notation: a length isn't closed.");
        int n = int.Parse(t.AsSpan(pos, close - pos), CultureInfo.InvariantCulture);
        pos = close + 1;
        if (pos >= t.Length || t[pos] is not ('\'' or '"') || pos + 1 + n >= t.Length) throw new FormatException("Can't read LLSD notation: a sized string is cut short.");
        var s = t.Substring(pos + 1, n);
        pos += n + 2;
        return s;
    }

    // ---------------------------------------------------------------- JSON and shared

    static OSD FromJson(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => e.EnumerateObject().Aggregate(new OSDMap(), (m, p) => { m[p.Name] = FromJson(p.Value); return m; }),
        JsonValueKind.Array => e.EnumerateArray().Aggregate(new OSDArray(), (a, v) => { a.Add(FromJson(v)); return a; }),
        JsonValueKind.String => new OSDString(e.GetString()!),
        JsonValueKind.Number => e.TryGetInt32(out var i) ? new OSDInteger(i) : new OSDReal(e.GetDouble()),
        JsonValueKind.True => new OSDBoolean(true),
        JsonValueKind.False => new OSDBoolean(false),
        _ => new OSD(),
    };

    static double ParseReal(string s)
        => s.Equals("nan", StringComparison.OrdinalIgnoreCase) ? double.NaN
         : double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0d;

    static DateTime ParseDate(string s)
        => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            ? t : Utils.Epoch;
}
