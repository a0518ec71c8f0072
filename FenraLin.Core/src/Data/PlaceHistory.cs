using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using LibreMetaverse;

namespace FenraLin.Data;

/// <summary>Somewhere the avatar has been, and when.</summary>
public sealed class VisitedPlace
{
    public string Region { get; set; } = "";
    public string Parcel { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public DateTime When { get; set; } = DateTime.Now;
    /// <summary>
    /// Label is computed from the other fields, so it is not saved. For example, Parcel "Dock",
    /// Region "Bay" at (12.4, 5.6, 30) gives "Dock, Bay (12, 6, 30)". An empty Parcel leaves just
    /// the region.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Label =>
        (Parcel.Length > 0 ? Parcel + ", " + Region : Region) + $" ({X:0}, {Y:0}, {Z:0})";
}

/// <summary>
/// The places the avatar has been - a list kept per avatar, most recent first.
/// </summary>
public static class PlaceHistory
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Each list holds at most this many places. Add trims to it, and Save writes no more than
    /// this.
    /// </summary>
    const int Max = 200;

    static string PathFor(UUID agent)
    {
        string dir = Path.Combine(AppInfo.DataDir, "places");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"places-{agent}.json");
    }

    public static List<VisitedPlace> Load(UUID agent)
    {
        try
        {
            string file = PathFor(agent);
            if (File.Exists(file))
                return JsonSerializer.Deserialize<List<VisitedPlace>>(File.ReadAllText(file), Json) ?? [];
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            // Unreadable isn't fatal - the list starts empty.
        }
        return [];
    }

    public static void Save(UUID agent, List<VisitedPlace> places)
    {
        try
        {
            string file = PathFor(agent);
            // The list is written to a side file and then moved over the real one, so a write that
            // fails partway leaves the previous file intact.
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(places.Take(Max).ToList(), Json));
            File.Move(file + ".tmp", file, overwrite: true);
        }
        catch (IOException)
        {
            // The list still serves for the session.
        }
    }

    /// <summary>Raised when this avatar's list has changed.</summary>
    public static event Action<UUID>? Changed;

    /// <summary>
    /// The live list for each avatar - its one loaded copy, so every caller works one list.
    /// </summary>
    static readonly Dictionary<UUID, List<VisitedPlace>> Shared = [];

    static List<VisitedPlace> SharedFor(UUID agent)
    {
        // This is called under the lock on Shared. The file is read once per avatar, and later
        // calls get that same list.
        if (!Shared.TryGetValue(agent, out var places))
            Shared[agent] = places = Load(agent);
        return places;
    }

    public static List<VisitedPlace> Of(UUID agent)
    {
        // This returns a copy, so callers can enumerate it while other threads change the shared
        // list. The entries themselves are the shared objects.
        lock (Shared) return [.. SharedFor(agent)];
    }

    /// <summary>
    /// Where the avatar has just arrived. Nearly where it last was, within a minute, is the same
    /// visit and writes nothing; later, it updates that one's clock; anywhere else is added and saved.
    /// </summary>
    public static bool Arrived(UUID agent, VisitedPlace v)
    {
        lock (Shared)
        {
            var places = SharedFor(agent);
            var last = places.FirstOrDefault();
            if (last is not null && last.Region == v.Region && last.Parcel == v.Parcel && Near(last, v))
            {
                // A repeat within a minute changes nothing and raises no event.
                if (v.When - last.When < TimeSpan.FromMinutes(1)) return false;
                last.When = v.When;
                Save(agent, places);
                Changed?.Invoke(agent);
                return true;
            }
            // Add drops every entry near the new place, not only the newest, so one spot never
            // appears twice.
            Add(places, v);
            Save(agent, places);
        }
        Changed?.Invoke(agent);
        return true;
    }

    /// <summary>
    /// Forget the given places.
    /// </summary>
    public static void Forget(UUID agent, IEnumerable<VisitedPlace> places)
    {
        // VisitedPlace does not override equality, so the set matches by reference. Only entries
        // taken from Of, or from the shared list itself, are removed.
        var labelled = places.ToHashSet();
        lock (Shared)
        {
            var all = SharedFor(agent);
            all.RemoveAll(labelled.Contains);
            Save(agent, all);
        }
        Changed?.Invoke(agent);
    }

    /// <summary>
    /// Each axis must differ by less than 20. For example, (100, 100, 20) and (119, 80.5, 39) are
    /// near, but (120, 100, 20) is not.
    /// </summary>
    static bool Near(VisitedPlace a, VisitedPlace b) =>
        a.Region.Equals(b.Region, StringComparison.OrdinalIgnoreCase)
        && Math.Abs(a.X - b.X) < 20 && Math.Abs(a.Y - b.Y) < 20 && Math.Abs(a.Z - b.Z) < 20;

    public static void Add(List<VisitedPlace> places, VisitedPlace v)
    {
        places.RemoveAll(p => Near(p, v));
        places.Insert(0, v);
        // The newest entry is at index 0, so the oldest are cut first.
        if (places.Count > Max) places.RemoveRange(Max, places.Count - Max);
    }
}
