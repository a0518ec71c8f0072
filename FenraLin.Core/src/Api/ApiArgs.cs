namespace FenraLin.Api;

using System.Text.Json;
using System.Text.Json.Nodes;


/// <summary>The arguments an AI named.</summary>
public sealed class ApiArgs
{
    public ApiArgs(JsonObject args) => Raw = args;
 
    public JsonObject Raw { get; }
 
    /// <summary>Whether the argument was given at all, whatever its value.</summary>
    public bool Has(string name) => Raw.ContainsKey(name);
 
    public string? Str(string name) =>
        Raw[name] is JsonValue v ? (v.TryGetValue(out string? s) ? s : v.ToJsonString()) : null;
 
    /// <summary>
    /// Empty strings count as absent.
    /// </summary>
    public string Need(string name) => Str(name) is { Length: > 0 } ? Str(name)! : throw new ApiError($"\"{name}\" is needed.");
 
    /// <summary>A "how much to bring back" number: dflt when it isn't there, cap at most whatever reason the command has to be careful.</summary>
    public int Max(int dflt, int cap) => Int("max") switch
    {
        null => dflt,
        < 1 => throw new ApiError("\"max\" is at least 1."),
        { } m => (int)Math.Min(m, cap),
    };
 
    public long? Int(string name)
    {
        if (Raw[name] is not JsonValue v) return null;
        if (v.TryGetValue(out long l)) return l;
        // Accepts floats with no fraction, so 3.0 gives 3 but 3.5 throws; very large doubles may
        // not convert exactly.
        if (v.TryGetValue(out double d) && d == Math.Floor(d)) return (long)d;
        // Also accepts a numeric string, such as "12".
        if (v.TryGetValue(out string? s) && long.TryParse(s, out l)) return l;
        throw new ApiError($"\"{name}\" should be a whole number.");
    }
 
    public double? Num(string name)
    {
        if (Raw[name] is not JsonValue v) return null;
        if (v.TryGetValue(out double d)) return d;
        // Invariant culture, so "1.5" parses the same whatever the machine's locale.
        if (v.TryGetValue(out string? s) && double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out d)) return d;
        throw new ApiError($"\"{name}\" should be a number.");
    }
 
    public bool? Bool(string name)
    {
        if (Raw[name] is not JsonValue v) return null;
        if (v.TryGetValue(out bool b)) return b;
        // bool.TryParse ignores case, so "True" and "false" both work.
        if (v.TryGetValue(out string? s) && bool.TryParse(s, out b)) return b;
        throw new ApiError($"\"{name}\" should be true or false.");
    }
}
