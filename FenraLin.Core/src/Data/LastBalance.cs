/*
 * Records each agent's last seen balance in a JSON file keyed by the agent uuid's string form.
 * Every call re-reads the file under Gate, with nothing cached in memory.
 */
using LibreMetaverse;

namespace FenraLin.Data;

public static class LastBalance
{
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(AppInfo.DataDir, "balances.json");

    private static Dictionary<string, int> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (System.Text.Json.JsonException) { }
        catch (IOException) { }
        // A missing, malformed or unreadable file reads as no balances.
        return new();
    }

    public static int? Of(UUID agent)
    {
        lock (Gate) return Load().TryGetValue(agent.ToString(), out var b) ? b : null;
    }

    /// <summary>Note this session's balance; return the one noted before, if any.</summary>
    public static int? Note(UUID agent, int balance)
    {
        lock (Gate)
        {
            var all = Load();
            int? previous = all.TryGetValue(agent.ToString(), out var b) ? b : null;
            // An unchanged balance skips the write. With 500 stored and 500 noted, 500 is
            // returned.
            if (previous == balance) return previous;
            all[agent.ToString()] = balance;
            try
            {
                File.WriteAllText(FilePath + ".tmp",
                    System.Text.Json.JsonSerializer.Serialize(all));
                File.Move(FilePath + ".tmp", FilePath, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // This is the value from before the update, or null on an agent's first note.
            return previous;
        }
    }
}
