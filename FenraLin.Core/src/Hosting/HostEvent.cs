using System.Text.Json.Nodes;

namespace FenraLin.Hosting;

/// <summary>
/// One thing that happened, with its sequence number, time, type and data.
/// </summary>
public sealed record HostEvent(long Seq, DateTime Time, string Type, JsonObject Data)
{
    /// <summary>One log line's object: seq, time, type, then the data's own fields.</summary>
    public JsonObject ToJson()
    {
        // Time is written in UTC, round-trip "o" format.
        var o = new JsonObject { ["seq"] = Seq, ["time"] = Time.ToUniversalTime().ToString("o"), ["type"] = Type };
        foreach ((string k, JsonNode? v) in Data)
            o[k] = v?.DeepClone();
        return o;
    }
}
