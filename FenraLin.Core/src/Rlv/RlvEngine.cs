using System.Globalization;
using LibreMetaverse;

namespace FenraLin.Rlv;

/// <summary>
/// The RLV engine: holds the restrictions that worn objects set, answers their queries and carries out
/// the actions they force. What it can't do itself is handed to the callbacks the client sets.
/// </summary>
public sealed class RlvEngine
{
    public const string ApiVersion = "3.4.3";
    public const string ApiVersionNum = "3040300";

    private readonly object _gate = new();
    private readonly Dictionary<UUID, RlvSource> _sources = new();
    private readonly HashSet<UUID> _commanders = new();

    /// <summary>The viewer name given in the answers to <c>@version</c> and <c>@versionnew</c>.</summary>
    public string ViewerName { get; set; } = "FenraLin";

    /// <summary>Whether RLV is on; while off, nothing is handled and nothing blocks.</summary>
    public bool Enabled { get; set; }

    /// <summary>The held restrictions changed. Raised from wherever a command took effect.</summary>
    public event Action? Changed;

    /// <summary>A line for the user about what an object did or asked for.</summary>
    public event Action<string>? Report;

    public Action<int, string>? Say { get; set; }
    public Func<string, float, float, float, Task<bool>>? TeleportToRegion { get; set; }
    public Func<double, double, double, Task<bool>>? TeleportGlobal { get; set; }
    public Action<UUID>? Sit { get; set; }
    public Action? SitOnGround { get; set; }
    /// <summary>Stand up; says whether it did anything.</summary>
    public Func<bool>? Stand { get; set; }
    /// <summary>What you're sitting on (<c>getsitid</c>).</summary>
    public Func<UUID>? SittingOn { get; set; }
    public Action<float>? Turn { get; set; }
    /// <summary>The active group's name (<c>getgroup</c>).</summary>
    public Func<string>? ActiveGroup { get; set; }

    /// <summary>What you're wearing.</summary>
    public Func<IReadOnlyList<RlvAttachment>>? Attachments { get; set; }
    /// <summary>The worn attachment an object belongs to, if any.</summary>
    public Func<UUID, RlvAttachment?>? AttachmentOf { get; set; }
    /// <summary>Answers the queries the engine doesn't answer itself.</summary>
    public Func<string, string, RlvContext, string?>? InventoryQuery { get; set; }
    /// <summary>Carries out a forced command the engine doesn't handle itself; false when it couldn't.</summary>
    public Func<string, string, string, RlvAttachment?, bool>? ForceOther { get; set; }

    public IReadOnlyList<RlvSource> Sources
    {
        get
        {
            lock (_gate)
            {
                // Copies are handed out so callers never touch the sets the lock guards.
                return _sources.Values.Where(s => s.Rules.Count > 0).Select(Copy).ToList();
            }
        }
    }

    private static RlvSource Copy(RlvSource s)
    {
        var c = new RlvSource { Id = s.Id, Name = s.Name, InName = s.InName, From = s.From, Owner = s.Owner, Received = s.Received };
        c.Rules.UnionWith(s.Rules);
        c.Notify.AddRange(s.Notify);
        c.Forces.AddRange(s.Forces);
        return c;
    }

    /// <summary>How many restrictions are held; for showing.</summary>
    public int RuleCount
    {
        get { lock (_gate) { return _sources.Values.Sum(s => s.Rules.Count); } }
    }

    /// <summary>
    /// A message on the RLV channel. Returns whether it was one. A message is several commands, split on
    /// commas.
    /// </summary>
    public bool Handle(UUID source, string objectName, string text, UUID owner)
    {
        if (!Enabled || text.Length < 2 || text[0] != '@') return false;
        // The sender is remembered even when none of its commands take effect, with the owner its
        // line names, before any of its rules can be seen.
        lock (_gate) { _commanders.Add(source); if (owner != UUID.Zero) Get(source, objectName).Owner = owner; }
        foreach (var piece in text[1..].Split(','))
        {
            string command = piece.Trim();
            if (command.Length == 0) continue;
            // Each comma-separated command stands alone: one that throws is reported and the rest
            // still run.
            try { Command(source, objectName, command); }
            catch (Exception e) { Report?.Invoke($"RLV: couldn't do \"@{command}\" from {objectName} ({e.Message})"); }
        }
        return true;
    }

    /// <summary>Whether there's been a message from this object.</summary>
    public bool HasCommanded(UUID source) { lock (_gate) return Enabled && _commanders.Contains(source); }

    private void Command(UUID source, string objectName, string cmd)
    {
        // The first '=' splits the parameter off and the first ':' in what precedes it splits the
        // option off, so "sendchannel:5=n" gives behaviour "sendchannel", option "5" and param
        // "n". Only the behaviour is lower-cased; options keep their case, and with it the keys
        // built from them.
        int i = cmd.IndexOf('=');
        string part = i < 0 ? cmd : cmd[..i];
        string param = i < 0 ? "" : cmd[(i + 1)..].Trim();
        int c = part.IndexOf(':');
        string behaviour = (c < 0 ? part : part[..c]).Trim().ToLowerInvariant();
        string option = c < 0 ? "" : part[(c + 1)..].Trim();

        // Clear takes its filter from the parameter or, failing that, the option, so
        // "@clear=sendchat" and "@clear:sendchat" do the same thing.
        if (behaviour == "clear") { Clear(source, param.Length > 0 ? param : option); return; }
        // The parameter decides the kind: n/add holds a rule, y/rem lifts it, force acts, and a
        // number asks a question answered on that channel. Anything else is dropped silently.
        switch (param.ToLowerInvariant())
        {
            case "n": case "add": Add(source, objectName, behaviour, option); return;
            case "y": case "rem": Remove(source, behaviour, option); return;
            case "force":
                lock (_gate) Get(source, objectName).Forces.Add(Key(behaviour, option));
                Force(source, objectName, behaviour, option);
                return;
        }
        if (int.TryParse(param, NumberStyles.Integer, CultureInfo.InvariantCulture, out int channel))
            Query(source, behaviour, option, channel);
    }

    private static string Key(string behaviour, string option) => option.Length > 0 ? behaviour + ":" + option : behaviour;

    private void Add(UUID source, string name, string behaviour, string option)
    {
        if (behaviour == "notify")
        {
            var parts = option.Split(';', 2);
            if (!int.TryParse(parts[0], out int ch)) return;
            lock (_gate)
            {
                var s = Get(source, name);
                // A source keeps at most one filter per channel.
                s.Notify.RemoveAll(n => n.Channel == ch);       // re-sending a channel replaces its filter
                s.Notify.Add((ch, parts.Length > 1 ? parts[1] : ""));
            }
            return;
        }
        bool fresh;
        // Rules is a set, so a repeated @x=n is a no-op here and sends no second notice or
        // Changed.
        lock (_gate) fresh = Get(source, name).Rules.Add(Key(behaviour, option));
        // An unknown behaviour is still held, so queries and getstatus show it even though nothing
        // here acts on it.
        if (!fresh) return;                                    // already held
        if (RlvCommands.Find(behaviour) == null)
            Report?.Invoke($"RLV: {name} set \"{Key(behaviour, option)}\", which MC doesn't know; it's held anyway.");
        Notify(Key(behaviour, option) + "=n");
        Changed?.Invoke();
    }

    private void Remove(UUID source, string behaviour, string option)
    {
        if (behaviour == "notify")
        {
            if (int.TryParse(option.Split(';', 2)[0], out int ch))
                lock (_gate)
                    if (_sources.TryGetValue(source, out var s)) s.Notify.RemoveAll(n => n.Channel == ch);
            return;
        }
        bool had;
        lock (_gate) had = _sources.TryGetValue(source, out var s) && s.Rules.Remove(Key(behaviour, option));
        if (!had) return;
        Notify(Key(behaviour, option) + "=y");
        Changed?.Invoke();
    }

    /// <summary>Lift an object's rules, all of them or those containing the filter, with their <c>=y</c>
    /// notices; without a filter its notify channels go too.</summary>
    private void Clear(UUID source, string filter)
    {
        List<string> lifted;
        lock (_gate)
        {
            if (!_sources.TryGetValue(source, out var s)) return;
            lifted = s.Rules.Where(r => filter.Length == 0 || r.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var r in lifted) s.Rules.Remove(r);
            if (filter.Length == 0) s.Notify.Clear();
        }
        // Notices and events are sent outside the lock, so a Say or Changed handler that calls
        // back into the engine doesn't run while it is held.
        foreach (var r in lifted) Notify(r + "=y");
        if (lifted.Count > 0) Changed?.Invoke();
    }

    /// <summary>Drop everything an object holds.</summary>
    public void Release(UUID source)
    {
        lock (_gate) _sources.Remove(source);
        Changed?.Invoke();
    }

    /// <summary>An object came off; what it was holding goes with it.</summary>
    public void Detached(IEnumerable<UUID> prims, string objectName)
    {
        List<RlvSource> gone;
        lock (_gate)
        {
            // Only sources that held a rule or a notify channel count; a source with neither stays
            // in the dictionary and draws no report.
            gone = prims.Where(_sources.ContainsKey).Select(p => _sources[p]).Where(s => s.Rules.Count > 0 || s.Notify.Count > 0).ToList();
            foreach (var s in gone) _sources.Remove(s.Id);
        }
        if (gone.Count == 0) return;
        // The removed sources are out of _sources already, so their own notify channels hear
        // nothing of the lifting; only those of the objects still worn do.
        foreach (var s in gone) foreach (var r in s.Rules) Notify(r + "=y");
        Report?.Invoke($"RLV: {(gone[0].Name.Length > 0 ? gone[0].Name : objectName)} was taken off; its restrictions are gone.");
        Changed?.Invoke();
    }

    /// <summary>Drop everything.</summary>
    public void Reset()
    {
        lock (_gate) _sources.Clear();
        Changed?.Invoke();
    }

    private RlvSource Get(UUID id, string name)
    {
        // The entry is made on first use and kept after its rules are gone, so Sources filters out
        // the empty ones.
        if (!_sources.TryGetValue(id, out var s)) _sources[id] = s = new RlvSource { Id = id };
        if (name.Length > 0) s.Name = name;
        return s;
    }

    /// <summary>Tell every notify channel whose filter matches.</summary>
    private void Notify(string what)
    {
        List<(int Channel, string Filter)> lines;
        // The filter is a plain, case-sensitive substring of the notice; an empty one matches
        // every notice. A channel held by two sources, or matched twice, is told twice.
        lock (_gate) lines = _sources.Values.SelectMany(s => s.Notify).Where(n => n.Filter.Length == 0 || what.Contains(n.Filter)).ToList();
        foreach (int channel in lines.Select(l => l.Channel))
            Say?.Invoke(channel, "/" + what);
    }

    private void Query(UUID source, string behaviour, string option, int channel)
    {
        string? answer = behaviour switch
        {
            "version" => $"RestrainedLife viewer v{ApiVersion} ({ViewerName})",
            "versionnew" => $"RestrainedLove viewer v{ApiVersion} ({ViewerName})",
            "versionnum" => ApiVersionNum,
            "versionnumbl" => ApiVersionNum,
            "getblacklist" => "",
            "getcommand" => GetCommand(option),
            "getstatusall" or "getstatus" => GetStatus(source, behaviour == "getstatusall", option),
            "getsitid" => (SittingOn?.Invoke() ?? UUID.Zero).ToString(),
            "getgroup" => ActiveGroup?.Invoke() ?? "none",
            // settings have no table here: each is answered with its default
            _ when behaviour.StartsWith("getdebug_", StringComparison.Ordinal) => DebugDefault(behaviour[9..]),
            _ when behaviour.StartsWith("getenv_", StringComparison.Ordinal) => "0",
            _ when behaviour.StartsWith("getcam_", StringComparison.Ordinal) => CamDefault(behaviour[7..]),
            _ => null
        };
        // A null from the switch means the engine has no answer of its own, which is different
        // from "", the answer to getblacklist.
        if (answer == null)
        {
            // the rest are answered from what's worn
            var ctx = new RlvContext(Attachments?.Invoke() ?? Array.Empty<RlvAttachment>(), AttachmentOf?.Invoke(source));
            // Without a callback, or when it returns null, the object still gets an empty answer
            // on its channel.
            answer = InventoryQuery?.Invoke(behaviour, option, ctx) ?? "";
        }
        Say?.Invoke(channel, answer);
    }

    /// <summary>
    /// What's held, as "filter;separator": only the rules containing the filter, each after the separator
    /// ("/" by default); this object's rules for <c>@getstatus</c>, every object's for <c>@getstatusall</c>.
    /// Nothing, when nothing matches.
    /// </summary>
    private string GetStatus(UUID source, bool all, string option)
    {
        var parts = option.Split(';', 2);
        string filter = parts[0];
        string separator = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : "/";
        List<string> rules;
        lock (_gate)
            rules = (all ? _sources.Values : _sources.Values.Where(s => s.Id == source))
                .SelectMany(s => s.Rules).Where(r => filter.Length == 0 || r.Contains(filter)).Distinct().ToList();
        // Every rule comes after the separator, the first included: rules a and b with "/" give
        // "/a/b".
        return rules.Count == 0 ? "" : separator + string.Join(separator, rules);
    }

    /// <summary>
    /// Which commands there are, as "filter;kind;separator": the names containing the filter, of the kind
    /// asked for (any when none), sorted and each after the separator ("/" by default).
    /// </summary>
    private static string GetCommand(string option)
    {
        // Splitting on every ';' means a separator can't contain one; a fourth part is ignored.
        var parts = option.Split(';');
        string filter = parts.Length > 0 ? parts[0] : "";
        string type = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";
        string separator = parts.Length > 2 && parts[2].Length > 0 ? parts[2] : "/";
        var want = type switch
        {
            "restriction" or "behaviour" => RlvKind.Restriction,
            "force" or "action" => RlvKind.Force,
            "query" or "reply" => RlvKind.Query,
            "exception" => RlvKind.Exception,
            _ => (RlvKind)0
        };
        var names = RlvCommands.All.Values
            .Where(c => (filter.Length == 0 || c.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                        && (want == 0 || c.Kind.HasFlag(want)))
            .Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal);
        // Unlike GetStatus, an empty match still returns the lone separator.
        return separator + string.Join(separator, names);
    }

    /// <summary>The answer to a <c>getdebug_</c> query: the setting's default.</summary>
    private static string DebugDefault(string setting) => setting.ToLowerInvariant() switch
    {
        "renderresolutiondivisor" => "1",
        "restrainedloveforbidgivetorlv" => "0",
        "restrainedlovenosetenv" => "1",
        "windlightuseatmosshaders" => "1",
        _ => "0"
    };

    /// <summary>The answer to a <c>getcam_</c> query: fixed camera values.</summary>
    private static string CamDefault(string what) => what.ToLowerInvariant() switch
    {
        "avdistmax" or "zoommax" => "100",
        "fovmax" => "3.14159",
        "fovmin" => "0.1",
        "fov" => "1.0472",
        "textures" => UUID.Zero.ToString(),
        _ => "0"
    };

    private void Force(UUID source, string objectName, string behaviour, string option)
    {
        switch (behaviour)
        {
            case "tpto":
                // The teleport isn't awaited, so later commands in the same message run before it
                // ends; its failures come back only as reports.
                _ = TeleportAsync(objectName, option);
                break;
            case "sit":
                if (!UUID.TryParse(option, out UUID target)) break;
                if (Blocks("sit")) { Report?.Invoke("RLV: " + objectName + " asked to sit you down, but sitting is blocked."); break; }
                Report?.Invoke($"RLV: {objectName} sits you on {target}.");
                Sit?.Invoke(target);
                break;
            case "unsit":
                // Has counts both unsit and unsit_sec; unlike sit, no exception by UUID applies.
                if (!Has("unsit")) { Report?.Invoke("RLV: " + objectName + " makes you stand up."); Stand?.Invoke(); break; }
                Report?.Invoke("RLV: " + objectName + " asked you to stand, but standing is blocked.");
                break;
            case "sitground":
                if (!Blocks("sit")) { Report?.Invoke($"RLV: {objectName} sits you on the ground."); SitOnGround?.Invoke(); }
                else Report?.Invoke("RLV: " + objectName + " asked you to sit on the ground, but sitting is blocked.");
                break;
            case "setrot":
                // An option that doesn't parse is dropped without a report.
                if (!float.TryParse(option, NumberStyles.Float, CultureInfo.InvariantCulture, out float bearing)) break;
                Report?.Invoke($"RLV: {objectName} turns you.");
                Turn?.Invoke(bearing);
                break;
            default:
                // one that's only noted has nothing to change here; the rest go to the client
                if (RlvCommands.Find(behaviour) is { Support: RlvSupport.Noted }) { Report?.Invoke($"RLV: {objectName} asked for \"{behaviour}\". Noted: MC has no 3D world for it to change."); break; }
                // The attachment is looked up here so the client knows which worn item sent the
                // command; a null return counts as failure.
                if (ForceOther?.Invoke(behaviour, option, objectName, AttachmentOf?.Invoke(source)) != true)
                    Report?.Invoke($"RLV: {objectName} asked for \"@{Key(behaviour, option)}=force\", which MC can't do (yet).");
                break;
        }
    }

    /// <summary>
    /// <c>@tpto</c>'s two forms: a region's name and coordinates in it ("region/x/y/z"), or three global
    /// coordinates.
    /// </summary>
    private async Task TeleportAsync(string objectName, string option)
    {
        var g = option.Split('/');
        bool ok;
        // The region form needs a fourth part, so "a/1/2/3" is a region named "a" at (1, 2, 3),
        // while exactly three numbers fall through to the global form. A region name may itself
        // hold slashes: the last three parts are the coordinates and everything before them is
        // rejoined with '/'.
        if (g.Length >= 3 && TryParseNumber(g[^3], out double rx) && TryParseNumber(g[^2], out double ry) && TryParseNumber(g[^1], out double rz) && g.Length > 3)
        {
            string region = string.Join('/', g[..^3]);
            Report?.Invoke($"RLV: {objectName} teleports you to {region} ({rx:0}, {ry:0}, {rz:0}).");
            ok = TeleportToRegion != null && await TeleportToRegion(region, (float)rx, (float)ry, (float)rz).ConfigureAwait(false);
        }
        else if (g.Length == 3 && TryParseNumber(g[0], out double x) && TryParseNumber(g[1], out double y) && TryParseNumber(g[2], out double z))
        {
            Report?.Invoke($"RLV: {objectName} teleports you (global {x:0}, {y:0}, {z:0}).");
            ok = TeleportGlobal != null && await TeleportGlobal(x, y, z).ConfigureAwait(false);
        }
        else { Report?.Invoke($"RLV: {objectName} sent a teleport MC couldn't read ({option}).");
            return;
        }
        if (!ok) Report?.Invoke("RLV: that teleport didn't work.");
    }

    internal static bool TryParseNumber(string s, out double value) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>Whether some object holds exactly this rule.</summary>
    public bool HasRule(string rule)
    {
        if (!Enabled) return false;
        lock (_gate) return _sources.Values.Any(s => s.Rules.Contains(rule));
    }

    /// <summary>
    /// The _sec form blocks in the same way here, since no exception is checked.
    /// </summary>
    public bool Has(string behaviour) => HasRule(behaviour) || HasRule(behaviour + "_sec");

    public bool Blocks(string behaviour, UUID who = default)
    {
        if (!Enabled) return false;
        // UUID.Zero, the default, means no resident is named, so no exception can apply.
        string? exception = who != UUID.Zero ? $"{behaviour}:{who}" : null;
        lock (_gate)
        {
            bool permissive = _sources.Values.Any(s => s.Rules.Contains("permissive"));
            bool excepted = exception != null && _sources.Values.Any(s => s.Rules.Contains(exception));
            foreach (var s in _sources.Values)
            {
                if (s.Rules.Contains(behaviour))
                {
                    if (exception == null) return true;
                    // With permissive, an exception held by any object lifts this object's bare
                    // restriction; without it, only an exception held by this same object does.
                    // The _sec form below always wants the exception from the same object.
                    if (permissive ? !s.Rules.Contains(exception) : !excepted) return true;
                }
                if (s.Rules.Contains(behaviour + "_sec")
                    && (exception == null || !s.Rules.Contains(exception))) return true;
            }
        }
        return false;
    }

    public string Holder(string behaviour)
    {
        lock (_gate)
        {
            // Also matches rules with an option (e.g. "recvim:<uuid>"), so an exception-holding
            // object may be the one named.
            string? name = _sources.Values.FirstOrDefault(s => s.Rules.Contains(behaviour) || s.Rules.Contains(behaviour + "_sec")
                || s.Rules.Any(r => r.StartsWith(behaviour + ":", StringComparison.Ordinal)))?.Name;
            return !string.IsNullOrEmpty(name) ? name : "an attachment";
        }
    }

    /// <summary>The options set for a behaviour that takes one ("recvchatfrom", ...). Empty when nobody
    /// has set any.</summary>
    public List<string> OptionsOf(string behaviour) => Enabled ? Options(behaviour) : [];

    /// <summary>The objects holding a rule.</summary>
    public List<UUID> SourcesWith(string rule) { if (!Enabled) return []; lock (_gate) return _sources.Values.Where(s => s.Rules.Contains(rule)).Select(s => s.Id).ToList(); }

    /// <summary>Whether an object holding <c>@detach</c> is this attachment or belongs to it.</summary>
    public bool ObjectLocked(UUID attachmentRoot) => SourcesWith("detach")
        .Any(id => id == attachmentRoot || AttachmentOf?.Invoke(id)?.Object == attachmentRoot);

    private List<string> Options(string behaviour)
    {
        string prefix = behaviour + ":";
        lock (_gate)
            return _sources.Values.SelectMany(s => s.Rules)
                .Where(r => r.StartsWith(prefix, StringComparison.Ordinal)).Select(r => r[prefix.Length..]).Distinct().ToList();
    }

    /// <summary>
    /// Check, for restrictions on what you say; <c>null</c> allows it (possibly on a different channel than
    /// the one asked for, a shortened <c>/me</c> or another chat type), anything else is why it isn't,
    /// naming whoever is doing it.
    /// </summary>
    public string? CheckLocal(ref int channel, ref string text, ref ChatType type)
    {
        if (!Enabled) return null;
        bool emote = text.StartsWith("/me ", StringComparison.Ordinal) || text.StartsWith("/me'", StringComparison.Ordinal);
        // redirchat and rediremote send nearby chat to another channel
        if (channel == 0)
        {
            // Options that don't parse, and 0, are skipped; the first channel left wins, so which
            // of several redirections applies follows dictionary order.
            int h = Options(emote ? "rediremote" : "redirchat").Select(o => int.TryParse(o, out int v) ? v : 0).FirstOrDefault(c => c != 0);
            if (h != 0) channel = h;
        }
        if (channel != 0)
        {
            // sendchannel_except:<n> blocks that one channel outright, whatever else is held.
            if (HasRule($"sendchannel_except:{channel}")) return $"chatting on channel {channel} is blocked by {Holder("sendchannel_except")}";
            if (Blocks("sendchannel") && !HasSendChannelException(channel)) return "chatting on channels is blocked by " + Holder("sendchannel");
            return null;
        }
        if (emote)
        {
            // Under sendchat an emote is cut to 30 characters rather than refused, unless an emote
            // rule allows it whole.
            if (Has("sendchat") && !HasRule("emote") && text.Length > 30) text = text[..30];
            return null;
        }
        // Only channel 0 reaches here; chat redirected to another channel has already been checked
        // and let through above.
        if (Has("sendchat")) return "chatting is blocked by " + Holder("sendchat");
        // a blocked shout becomes normal talk, blocked normal talk a whisper, and a blocked whisper normal talk
        if (type == ChatType.Shout && Has("chatshout")) type = ChatType.Normal;
        if (type == ChatType.Normal && Has("chatnormal")) type = ChatType.Whisper;
        if (type == ChatType.Whisper && Has("chatwhisper")) type = ChatType.Normal;
        return null;
    }

    /// <summary>
    /// Whether a <c>sendchannel:&lt;channel&gt;</c> exception lets this channel through every
    /// <c>sendchannel</c> restriction held: with permissive, one held by any object counts for the bare
    /// restriction; otherwise, and for <c>_sec</c>, it must be held by the same object.
    /// </summary>
    private bool HasSendChannelException(int channel)
    {
        string exempt = $"sendchannel:{channel}";
        lock (_gate)
        {
            bool permissive = _sources.Values.Any(s => s.Rules.Contains("permissive"));
            bool excepted = _sources.Values.Any(s => s.Rules.Contains(exempt));
            foreach (var s in _sources.Values)
            {
                if (s.Rules.Contains("sendchannel")
                    && !(permissive ? s.Rules.Contains(exempt) : excepted)) return false;
                if (s.Rules.Contains("sendchannel_sec") && !s.Rules.Contains(exempt)) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Check before an IM (<paramref name="startingNew"/> when it starts a conversation); <c>null</c>
    /// allows it, anything else is why it isn't.
    /// </summary>
    public string? CheckIm(UUID to, bool startingNew = false)
    {
        if (!Enabled) return null;
        // The message always names the sendim holder, even when a sendimto rule is what blocked.
        if (Blocks("sendim", to) || HasRule($"sendimto:{to}")) return "sending IMs is blocked by " + Holder("sendim");
        if (startingNew && (Blocks("startim", to) || HasRule($"startimto:{to}"))) return "starting IMs is blocked by " + Holder("startim");
        return null;
    }

    /// <summary>Check before offering inventory to this resident, null to allow it.</summary>
    public string? CheckGive(UUID to) =>
        Enabled && Blocks("share", to) ? "giving inventory is blocked by " + Holder("share") : null;

    /// <summary>Check before paying, null to allow it.</summary>
    public string? CheckPay(UUID to) =>
        Enabled && Blocks("pay", to) ? "paying is blocked by " + Holder("pay") : null;

    /// <summary>Check before changing your group tag, null to allow it.</summary>
    public string? CheckSetGroup() =>
        Enabled && Has("setgroup") ? "changing your group tag is blocked by " + Holder("setgroup") : null;

    /// <summary>Whether an IM from this resident is to be kept from you (<c>recvim</c>/<c>recvimfrom</c>).</summary>
    public bool HidesImFrom(UUID from) => Blocks("recvim", from) || HasRule($"recvimfrom:{from}");
    /// <summary>Whether a chat line from this resident is to be kept from you (<c>recvchat</c>/<c>recvchatfrom</c>).</summary>
    public bool HidesChatFrom(UUID from) => Blocks("recvchat", from) || HasRule($"recvchatfrom:{from}");
    /// <summary>Whether an emote is to be kept from you (<c>recvemote</c>/<c>recvemotefrom</c>).</summary>
    public bool HidesEmoteFrom(UUID from) => Blocks("recvemote", from) || HasRule($"recvemotefrom:{from}");
    /// <summary>Whether names are to be hidden (<c>shownames</c> or <c>shownametags</c>).</summary>
    public bool HidesNames => Has("shownames") || Has("shownametags");
    /// <summary>Whether the people around you are to be hidden.</summary>
    public bool HidesNearby => Has("shownearby");
    /// <summary>Whether your location is to be hidden.</summary>
    public bool HidesLocation => Has("showloc");
    /// <summary>Whether your inventory is to be hidden.</summary>
    public bool HidesInventory => Has("showinv");
    /// <summary>Whether an incoming teleport from this resident is accepted without asking (<c>accepttp</c>).</summary>
    public bool AutoAcceptTeleport(UUID from) => HasRule("accepttp") || HasRule($"accepttp:{from}");
    /// <summary>Whether a teleport request from this resident is accepted without asking (<c>accepttprequest</c>).</summary>
    public bool AutoAcceptTeleportRequest(UUID from) => HasRule("accepttprequest") || HasRule($"accepttprequest:{from}");
}
