using System.Text.Json;
using LibreMetaverse;

namespace FenraLin.Data;

/// <summary>
/// An instant message held until the agent is online to send it.
/// </summary>
public sealed class OutgoingIm
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string To { get; set; } = "";
    public string ToName { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTime Written { get; set; } = DateTime.Now;
}

/// <summary>
/// The instant messages queued for each agent to send when it next logs on: one file per agent,
/// held in memory once read.
/// </summary>
public static class Outbox
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Also the lock object for every list it holds.
    /// </summary>
    private static readonly Dictionary<UUID, List<OutgoingIm>> Shared = [];

    /// <summary>Fired, on the thread making the change, when a message is added, edited or removed - so an open Messages tab can show it.</summary>
    public static event Action<UUID>? Changed;

    /// <summary>The canonical list for <paramref name="agent"/> - mutate it only under the <see cref="Shared"/> lock.</summary>
    private static List<OutgoingIm> SharedFor(UUID agent)
    {
        // A first read that fails or finds no file gives an empty list, and the next change saves
        // over the file.
        if (!Shared.TryGetValue(agent, out var list)) Shared[agent] = list = Load(agent);
        return list;
    }

    /// <summary>A snapshot of the messages waiting for <paramref name="agent"/>.</summary>
    public static List<OutgoingIm> Of(UUID agent) { lock (Shared) return SharedFor(agent).ToList(); }

    /// <summary>Hold one of <paramref name="agent"/>s own messages until they are online to send it.</summary>
    public static OutgoingIm Add(UUID agent, UUID to, string toName, string text)
    {
        var im = new OutgoingIm { To = to.ToString(), ToName = toName, Text = text };
        // The message is returned whether or not the save succeeded.
        Change(agent, list => list.Add(im));
        return im;
    }

    /// <summary>Replace a held message's text.</summary>
    public static void Edit(UUID agent, OutgoingIm im, string text) => Change(agent, _ => im.Text = text);

    /// <summary>Drop messages not wanted sent.</summary>
    public static void Remove(UUID agent, IEnumerable<OutgoingIm> ims)
    {
        var gone = ims.ToHashSet();
        // Matched by reference, so only instances that came out of this list are removed.
        Change(agent, list => list.RemoveAll(gone.Contains));
    }

    private static void Change(UUID agent, Action<List<OutgoingIm>> change)
    {
        lock (Shared)
        {
            var list = SharedFor(agent);
            change(list);
            Save(agent, list);
        }
        // Raised outside the lock, so handlers can call Of without deadlocking.
        Changed?.Invoke(agent);
    }

    /// <summary>The messages held for <paramref name="agent"/>; none if the file isn't there or can't be read.</summary>
    public static List<OutgoingIm> Load(UUID agent)
    {
        // Any failure, such as a missing file or bad JSON, reads as no messages.
        try { return JsonSerializer.Deserialize<List<OutgoingIm>>(File.ReadAllText(PathFor(agent)), Json) ?? new(); }
        catch (Exception) { return new(); }
    }

    private static string PathFor(UUID agent)
    {
        var dir = Path.Combine(AppInfo.DataDir, "outbox");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"outbox-{agent}.json");
    }

    /// <summary>Write <paramref name="agent"/>s messages back out (deleting the file when it's empty).</summary>
    public static void Save(UUID agent, List<OutgoingIm> list)
    {
        var p = PathFor(agent);
        try
        {
            // Only IOException is caught; other failures reach Change and then its caller.
            if (list.Count == 0) { File.Delete(p); return; }
            File.WriteAllText(p + ".tmp", JsonSerializer.Serialize(list, Json));
            File.Move(p + ".tmp", p, true);
        }
        catch (IOException) { }
    }
}
