namespace FenraLin.Data;
 
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;
using LibreMetaverse;

 
/// <summary>Just enough of the LLSD binary format to cover what we send and what we're sent.</summary>
internal sealed class LlsdBinaryReader
{
    /// <summary>
    /// Not copied: positions index the caller's array, so it must stay unchanged while reading.
    /// </summary>
    private readonly byte[] _buf;
    private int _pos;
    private readonly Dictionary<string, string> _keys = new();  // keys recur by the hundred: intern them
 
    public LlsdBinaryReader(byte[] buf, int pos) { _buf = buf; _pos = pos; }
 
    private void Need(int n)
    {
        // Written as a subtraction so a huge n can't overflow _pos + n; a negative length from a
        // corrupt count fails here too.
        if (n < 0 || n > _buf.Length - _pos)
            throw new InvalidDataException($"LLSD data runs short: {n} bytes wanted at {_pos}");
    }
 
    private int ReadInt()
    {
        Need(4);
        int v = BinaryPrimitives.ReadInt32BigEndian(_buf.AsSpan(_pos));
        _pos += 4;
        return v;
    }
 
    private string ReadString(int len)
    {
        Need(len);
        string s = Encoding.UTF8.GetString(_buf, _pos, len);
        _pos += len;
        return s;
    }
 
    /// <summary>The next element. Maps and arrays come back as Dictionary&lt;string, object&gt; and List&lt;object&gt;;
    /// everything else as string (URIs too), UUID, int, double (dates as seconds), bool, null or byte[].</summary>
    public object? Read()
    {
        // Nesting is driven by the data, so a deeply nested input throws
        // InsufficientExecutionStackException instead of overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        Need(1);
        char tag = (char)_buf[_pos++];
        switch (tag)
        {
            case '{':
            {
                int n = ReadInt();
                // Caps the capacity by the bytes left, so a forged count of two billion throws
                // before allocating.
                Need(n);  // every entry takes at least a byte
                var dict = new Dictionary<string, object?>(n);
                for (int i = 0; i < n; i++)
                {
                    // The key tag is skipped unchecked, as is the closing brace below; neither is
                    // verified.
                    _pos++;  // 'k'
                    string key = ReadString(ReadInt());
                    // A duplicate key keeps the last value. Interning makes repeated keys across
                    // maps share one string instance.
                    dict[_keys.TryGetValue(key, out string? shared) ? shared : _keys[key] = key] = Read();
                }
                _pos++;  // '}'
                return dict;
            }
 
            case '[':
            {
                int n = ReadInt();
                // Same bound as for maps: a count can't exceed the remaining bytes.
                Need(n);  // every element takes at least a byte
                var list = new List<object?>(n);
                for (int i = 0; i < n; i++) list.Add(Read());
                _pos++;  // ']'
                return list;
            }
 
            case 'l':
            case 's':
                return ReadString(ReadInt());
 
            case 'u':
                Need(16);
                var uuid = new UUID(_buf, _pos);
                _pos += 16;
                return uuid;
 
            case 'i':
                return ReadInt();
 
            case 'r':
                Need(8);
                double real = BinaryPrimitives.ReadDoubleBigEndian(_buf.AsSpan(_pos));
                _pos += 8;
                return real;
 
            case 'd':
                Need(8);
                // Dates are little-endian, unlike reals, which are big-endian.
                double date = BinaryPrimitives.ReadDoubleLittleEndian(_buf.AsSpan(_pos));
                _pos += 8;
                return date;
 
            case 'b':
            {
                int n = ReadInt();
                Need(n);
                var bytes = _buf.AsSpan(_pos, n).ToArray();
                _pos += n;
                return bytes;
            }
 
            // Booleans and undefined carry no payload, only the tag byte.
            case '1': return true;
            case '0': return false;
            case '!': return null;
 
            default:
                throw new InvalidDataException($"Unknown LLSD tag '{tag}' at {_pos - 1}");
        }
    }
}
