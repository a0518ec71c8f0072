using LibreMetaverse;

namespace FenraLin.Hosting;

/// <summary>
/// Who's typing, per place.
///
/// ▪ THEIRS: a list per place. Each name lapses on its own <see cref="TheirsLast"/> after it
///   was last seen, and every report refreshes it.
/// ▪ OURS: typing we announce in local chat and IMs. It is said again every
///   <see cref="Resend"/> while it lasts. It stops once its time runs out: <see cref="IdleStop"/>
///   after a keystroke, or a requested length.
/// </summary>
public sealed class TypingTracker
{
    /// <summary>
    /// A name whose last report is this old drops out of TypingIn at once and is removed on the
    /// next Tick.
    /// </summary>
    public static readonly TimeSpan TheirsLast = TimeSpan.FromSeconds(15);

    // How often typing that's still on is said again.
    public static readonly TimeSpan Resend = TimeSpan.FromSeconds(5);
    /// <summary>
    /// A keystroke moves the end to now plus this, so typing lapses six seconds after the last
    /// speech line.
    /// </summary>
    public static readonly TimeSpan IdleStop = TimeSpan.FromSeconds(6);
    public static readonly TimeSpan ProgramDefault = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan ProgramMost = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Per place, each typist's id maps to a name and the time that entry stops counting; "Last" is
    /// that end time, not when it was seen.
    /// </summary>
    private readonly Dictionary<string, Dictionary<UUID, (string Name, DateTime Last)>> _theirs = new();
    /// <summary>
    /// Per place, "Until" is when our typing ends and "Since" is when it was last said, which Tick
    /// uses to time the next resend.
    /// </summary>
    private readonly Dictionary<string, (DateTime Until, DateTime Since)> _mine = new();

    /// <summary>Places that carry typing at all: <c>local</c> and <c>im:</c> conversations.</summary>
    public static bool HasTyping(string key) =>
        key == "local" || key.StartsWith("im:", StringComparison.Ordinal);

    /// <summary>Records or drops someone else's typing. Returns true when a new name was added
    /// or a listed one removed.</summary>
    public bool Theirs(string key, UUID who, string name, bool on, DateTime now)
    {
        // Turning off reuses Forget, so the result is true only when a listed name was actually
        // removed.
        if (!on) return Forget(key, who);
        if (!_theirs.TryGetValue(key, out var dict))
        {
            dict = new();
            _theirs[key] = dict;
        }
        bool fresh = !dict.ContainsKey(who);
        // A repeat report keeps the entry and pushes its end out again, so only the first report
        // returns true.
        dict[who] = (name, now + TheirsLast);
        return fresh;
    }

    /// <summary>A line from them means they've stopped typing there. False when they weren't
    /// on the list anyway.</summary>
    public bool LineFrom(string key, UUID who) => Forget(key, who);

    private bool Forget(string key, UUID who)
    {
        if (_theirs.TryGetValue(key, out var dict) && dict.Remove(who))
        {
            // An emptied place is dropped, so ClearTheirs and Tick never list a place with nobody
            // in it.
            if (dict.Count == 0) _theirs.Remove(key);
            return true;
        }
        return false;
    }

    /// <summary>
    /// An entry past its end is left out here even before Tick removes it; an unknown place gives
    /// an empty list.
    /// </summary>
    public List<(UUID Who, string Name)> TypingIn(string key, DateTime now)
    {
        if (!_theirs.TryGetValue(key, out var dict)) return new();
        return dict.Where(kv => kv.Value.Last > now).Select(kv => (kv.Key, kv.Value.Name)).ToList();
    }

    /// <summary>Drops all of theirs and returns the places that had an entry.</summary>
    public List<string> ClearTheirs()
    {
        var places = _theirs.Keys.ToList();
        _theirs.Clear();
        return places;
    }

    /// <summary>
    /// What one line in the input box says about our typing in that place. Returns null when
    /// the place carries no typing or nothing changed.
    /// Speech starts or extends typing. Only `/me` counts as speech among slash commands.
    /// Anything else, including an empty box, stops it.
    /// Returns true when typing wasn't on and now is, and false when it was on and now isn't.
    /// </summary>
    public bool? Typed(string key, string text, DateTime now)
    {
        if (!HasTyping(key)) return null;
        var body = text.TrimStart();
        // Leading spaces are ignored, so "  /me waves" counts as speech; "/me'" is compared
        // case-sensitively and "/me " is not.
        bool speech = body.Length > 0 && (!body.StartsWith('/')
            || body.StartsWith("/me ", StringComparison.OrdinalIgnoreCase)
            || body.StartsWith("/me'", StringComparison.Ordinal));
        return speech ? Start(key, now + IdleStop, now) : Done(key);
    }

    /// <summary>Starts typing on request. With null seconds it runs for <see cref="ProgramDefault"/>.
    /// Otherwise the length is clamped between one second and <see cref="ProgramMost"/>.
    /// Returns true when typing wasn't on here already.</summary>
    public bool? Program(string key, double? seconds, DateTime now)
    {
        if (!HasTyping(key)) return null;
        // Seconds are clamped to 1–120, so 0.2 runs for one second and 500 for two minutes.
        var length = seconds == null ? ProgramDefault : TimeSpan.FromSeconds(Math.Clamp(seconds.Value, 1, ProgramMost.TotalSeconds));
        return Start(key, now + length, now);
    }

    private bool? Start(string key, DateTime until, DateTime now)
    {
        if (_mine.TryGetValue(key, out var mine))
        {
            // A start while already on only extends: an earlier end never shortens it, and "Since"
            // is kept so resends keep their rhythm.
            _mine[key] = (until > mine.Until ? until : mine.Until, mine.Since);
            // Null means no change to announce, since typing was already on here.
            return null;
        }
        _mine[key] = (until, now);
        return true;
    }

    /// <summary>
    /// False only when typing was on and is now removed; null when there was nothing to stop.
    /// </summary>
    public bool? Done(string key) => _mine.Remove(key) ? false : null;

    public bool Typing(string key) => _mine.ContainsKey(key);

    /// <summary>Ends all of our typing and returns the places it was on in.</summary>
    public List<string> StopAll()
    {
        var places = _mine.Keys.ToList();
        _mine.Clear();
        return places;
    }

    /// <summary>One sweep. Mine lists places where our typing is due to be said again
    /// (Say true) or has run out (Say false). TheirsChanged lists places where some of theirs
    /// went quiet.</summary>
    public (List<(string Key, bool Say)> Mine, List<string> TheirsChanged) Tick(DateTime now)
    {
        var mine = new List<(string, bool)>();
        // The snapshot lets entries be removed or rewritten while looping.
        foreach (var (key, (until, said)) in _mine.ToList())
        {
            // Running out wins over a due resend, so a place is reported at most once per sweep.
            if (now >= until)
            {
                _mine.Remove(key);
                mine.Add((key, false));
            }
            else if (now - said >= Resend)
            {
                // Resetting "Since" to now starts the next resend interval; with a 5 s resend, a
                // sweep at 5.3 s next fires at 10.3 s or later.
                _mine[key] = (until, now);
                mine.Add((key, true));
            }
        }

        var theirsChanged = new List<string>();
        foreach (var (key, dict) in _theirs.ToList())
        {
            // An entry ending exactly now counts as quiet, matching TypingIn, which shows only
            // ends later than now.
            var quiet = dict.Where(kv => kv.Value.Last <= now).Select(kv => kv.Key).ToList();
            if (quiet.Count == 0) continue;
            foreach (var who in quiet) dict.Remove(who);
            if (dict.Count == 0) _theirs.Remove(key);
            theirsChanged.Add(key);
        }

        return (mine, theirsChanged);
    }

    /// <summary>Gives "Fred is typing…" or "A, B and C are typing…", and a count past three.
    /// Returns null when nobody is typing.</summary>
    public static string? Describe(IReadOnlyList<string> names) => names.Count switch
    {
        0 => null,
        1 => $"{names[0]} is typing…",
        2 => $"{names[0]} and {names[1]} are typing…",
        3 => $"{names[0]}, {names[1]} and {names[2]} are typing…",
        var n => $"{n} people are typing…",
    };
}
