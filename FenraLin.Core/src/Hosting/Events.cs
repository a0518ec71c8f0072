using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace FenraLin.Hosting;

/// <summary>
/// The per-avatar inbox an external driver polls. A bounded sequenced buffer:
/// After(seq) returns every entry after that number, or — through WaitAfterAsync —
/// holds the request until one arrives or the wait runs out.
/// A lost poller loses nothing that is still buffered: the next call resumes from
/// the last delivered seq. Once more than Max entries exist the oldest are dropped.
/// </summary>
public sealed class EventLog
{
    /// <summary>
    /// Once past Max, the oldest entries are gone; a poller whose seq is older than what remains
    /// simply receives the oldest entry still kept.
    /// </summary>
    public const int Max = 1000;

    /// <summary>The application run instance, shared by all avatar logs of this
    /// process: UTC start time plus process id. Not a uniqueness guarantee — the
    /// pid can repeat.</summary>
    public static readonly string Run = $"{System.DateTime.UtcNow:yyyyMMdd'T'HHmmss}-{System.Environment.ProcessId}";

    private static readonly Dictionary<string, EventLog> _byAvatar = new();

    /// <summary>
    /// The buffer for this avatar, keyed by the canonical form of its name
    /// (see <see cref="Key"/>), so different spellings of one name share one log.
    /// </summary>
    public static EventLog For(string avatar)
    {
        string key = Key(avatar);
        // Lookup and creation happen under one lock, so two callers with the same key always share
        // a single log.
        lock (_byAvatar) { if (!_byAvatar.TryGetValue(key, out var log)) _byAvatar[key] = log = new EventLog(); return log; }
    }

    /// <summary>The canonical form of a name argument: dots become spaces, the
    /// implicit last name "Resident" is dropped, and the rest is lower-cased.</summary>
    public static string Key(string avatar) => string.Join(' ',
        avatar.Replace('.', ' ').Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
              .Where(w => !w.Equals("resident", System.StringComparison.OrdinalIgnoreCase)))
        .ToLowerInvariant();

    private readonly LinkedList<HostEvent> _events = new();
    private readonly object _lock = new();
    private System.Threading.Tasks.TaskCompletionSource _arrived = NewSignal();

    private static System.Threading.Tasks.TaskCompletionSource NewSignal() =>
        new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>This avatar log's latest sequence number.</summary>
    public long Last { get { lock (_lock) return _last; } }
    private long _last;                 // assigned under _lock in Add()

    /// <summary>The chat flood guard of this log. PerMinute 0 disables it.</summary>
    public FloodGuard Flood { get; } = new FloodGuard();

    /// <summary>Chat through the flood guard. Exempt sources bypass it and are
    /// not counted against anyone.
    ///
    /// When a sender's first line is held, a "flood" entry with ended=false and the
    /// per-minute limit is added; when lines pass again after being held, a "flood"
    /// entry with ended=true and the held count comes first.</summary>
    public void AddChat(System.Text.Json.Nodes.JsonObject data, string sender, string senderName,
                        string conversation, bool local, bool exempt)
    {
        Hosting.SelfUpdate.Touch();
        if (exempt) { Add("chat", data); return; }

        var (forwardNow, first, ended) = Flood.Check(sender, local, out int held);

        // The "ended" entry is added before the chat line it accompanies, so a reader sees the
        // held count before the first line that passed again.
        if (ended)
            Add("flood", new JsonObject { ["from_id"] = sender, ["from_name"] = senderName,
                ["conversation"] = conversation, ["ended"] = true, ["held"] = held });

        if (forwardNow) Add("chat", data);
        else if (first)
            Add("flood", new JsonObject { ["from_id"] = sender, ["from_name"] = senderName,
                ["conversation"] = conversation, ["ended"] = false,
                ["per_minute"] = local ? Flood.LocalPerMinute : Flood.PerMinute });
    }

    public HostEvent Add(string type, JsonObject data)
    {
        if (type == "offer" || type == "menu" || type == "permission") SelfUpdate.Touch();
        TaskCompletionSource trip;              // set outside the lock: never run continuations
        HostEvent entry;                        // while holding it
        lock (_lock)
        {
            // Seq starts at 1 and rises by one per entry, so After(0) returns everything that is
            // still buffered.
            entry = new HostEvent(++_last, System.DateTime.Now, type, data);
            _events.AddLast(entry);
            while (_events.Count > Max) _events.RemoveFirst();
            // Completing the old signal wakes every waiter that took it, and each rereads the
            // buffer; a waiter arriving later takes the fresh signal, so one completion can never
            // be seen twice.
            trip = _arrived; _arrived = NewSignal();        // and swap in the next await's signal
        }
        trip.TrySetResult();
        return entry;
    }

    /// <summary>Everything after <paramref name="after"/>, oldest first, bounded.
    /// A pure buffer read.</summary>
    public List<HostEvent> After(long after, int max = 200)
    {
        // Entries sit in seq order, so Take keeps the oldest max entries; a caller resumes from
        // the last Seq it received.
        lock (_lock) return _events.Where(e => e.Seq > after).Take(max).ToList();
    }

    /// <summary>The long poll. Returns at once if entries after
    /// <paramref name="after"/> exist; otherwise waits on the arrival signal until
    /// an entry arrives or <paramref name="wait"/> runs out, in which case the
    /// result is empty.</summary>
    public async System.Threading.Tasks.Task<List<HostEvent>> WaitAfterAsync(
        long after, TimeSpan wait, int max, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + wait;
        // Loops because a completed signal only means something was added; the recheck under the
        // lock decides what is returned, and the deadline keeps the total wait to the one span.
        while (true)
        {
            Task signal;
            lock (_lock)
            {
                var now = _events.Where(e => e.Seq > after).Take(max).ToList();
                if (now.Count > 0) return now;          // something already arrived
                // Reading the buffer and taking the signal under one lock means an Add between the
                // empty read and the await still completes this very signal.
                signal = _arrived.Task;                 // taken under the lock: no arrival slips between
            }

            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) return new List<HostEvent>();
            // Cancellation through ct throws out of here rather than returning an empty list; only
            // the timeout is turned into an empty result.
            try { await signal.WaitAsync(remaining, ct).ConfigureAwait(false); }
            catch (System.TimeoutException) { return new List<HostEvent>(); }
        }
    }
}

/// <summary>Chat flood guard. Each sender (separately for local and other chat)
/// may pass a number of lines per minute; lines beyond that are counted and held.
/// Entries older than a minute are retired on each check.</summary>
public sealed class FloodGuard
{
    public int PerMinute { get; set; } = 6;
    public int LocalPerMinute { get; set; } = 10;   // public (say/shout) chat arrives in bursts

    private readonly System.Func<System.DateTime> _now;

    private readonly System.Collections.Generic.Dictionary<(string who, bool local), Sender> _senders = new();
    private sealed class Sender { public readonly System.Collections.Generic.Queue<System.DateTime> Passed = new(); public int Held; }

    public FloodGuard(System.Func<System.DateTime> now = null) => _now = now ?? (() => System.DateTime.UtcNow);

    /// <summary>Run one arrived line through the limit.
    /// forwardNow — deliver it; FirstOfBurst — it is the first held line; ended — it
    /// passed after lines had been held; held — the held count.</summary>
    public (bool forwardNow, bool FirstOfBurst, bool ended) Check(string who, bool local, out int held)
    {
        held = 0;
        int cap = local ? LocalPerMinute : PerMinute;
        // A cap of zero or below passes everything and keeps no state.
        if (cap <= 0) return (true, false, false);

        var now = _now();
        lock (_senders)
        {
            if (!_senders.TryGetValue((who, local), out var s)) _senders[(who, local)] = s = new Sender();

            // Retire entries older than a minute, one by one from the front.
            while (s.Passed.Count > 0 && now - s.Passed.Peek() > System.TimeSpan.FromMinutes(1)) s.Passed.Dequeue();

            if (s.Passed.Count < cap)
            {
                s.Passed.Enqueue(now);
                // Held is reported and reset on the first line that passes again. Example: cap 6,
                // eight lines in a minute give two held, and the next line that passes reports
                // held=2 with ended=true.
                held = s.Held; s.Held = 0;
                bool ended = held > 0;
                return (true, false, ended);
            }

            s.Held++;
            held = s.Held;              // the running total is the backlog

            // This pruning runs only when a line is held, and it can never remove the current
            // sender, since its Held is at least 1 here.
            if (_senders.Count > 500)
            {
                // Cap the table: drop senders that hold nothing and passed nothing in the last minute.
                var stale = _senders
                    .Where(kv => kv.Value.Held == 0 && kv.Value.Passed.All(t => now - t > System.TimeSpan.FromMinutes(1)))
                    .Select(kv => kv.Key)
                    .ToList();
                foreach (var key in stale) _senders.Remove(key);
            }

            // Held equals 1 only on the first held line after a pass reset it, which makes that
            // line the first of its burst.
            return (false, s.Held == 1, false);
        }
    }
}
