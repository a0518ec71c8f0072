using LibreMetaverse;
using LibreMetaverse.Assets;
using FenraLin.Model;

namespace FenraLin.Net;

/// <summary>
/// Plays gestures, describes them, matches their triggers in chat, and resolves animations by name
/// or UUID, built-in or from the inventory.
///
/// A gesture is played step by step: each animation step starts an animation or stops one, a sound
/// step triggers its sound, a chat step speaks, and a wait step pauses for a time and/or waits for the
/// animations it started to end (up to <see cref="MaxAnimationWait"/>).
/// </summary>
public static class Gestures
{
    /// <summary>How long a wait step waits for a waited-for animation to end at most, in case the
    /// simulator says an animation is still playing when it has ended.</summary>
    public static readonly TimeSpan MaxAnimationWait = TimeSpan.FromSeconds(30);

    /// <summary>The gesture whose trigger is the first matching word in the chat text, and the text
    /// with that word replaced by what the gesture replaces it with, or the text unchanged. Triggers
    /// are matched case-insensitively, and at most one per message; gestures without a trigger do not
    /// match.</summary>
    public static (GestureInfo? Gesture, string Text) Match(string text, IEnumerable<GestureInfo> active)
    {
        // Gestures with an empty trigger are left out, so an empty word can never match one.
        var gestures = active.Where(g => g.Trigger.Length > 0).ToList();
        if (gestures.Count == 0 || text.Length == 0)
            return (null, text);

        // Only single spaces separate words; a run of spaces yields empty words, which are skipped
        // here and dropped from the result.
        var words = text.Split(' ');
        for (var i = 0; i < words.Length; i++)
        {
            if (words[i].Length == 0)
                continue;
            // When two active gestures share a trigger, the first in the given order wins.
            var gesture = gestures.FirstOrDefault(g => string.Equals(g.Trigger, words[i], StringComparison.OrdinalIgnoreCase));
            if (gesture is null)
                continue;

            // The trigger word becomes the replacement, and empty words are dropped, so an empty
            // replacement leaves no double space: "hi wave there" with an empty replacement gives
            // "hi there".
            var rest = words.Take(i).Append(gesture.ReplaceWith).Concat(words.Skip(i + 1)).Where(w => w.Length > 0);
            return (gesture, string.Join(' ', rest).Trim());
        }
        return (null, text);
    }

    /// <summary>Plays the steps of the definition: animations, sounds and chat, and, for a wait step,
    /// waits; the caller has decoded the asset. Stops when <paramref name="ct"/> is cancelled. Acts
    /// through <paramref name="target"/>.</summary>
    public static async Task RunAsync(AssetGesture gesture, IGestureTarget target, CancellationToken ct = default)
    {
        var started = new List<UUID>();
        // A gesture with no sequence plays nothing.
        foreach (var step in gesture.Sequence ?? new List<GestureStep>())
        {
            // Cancellation is checked between steps; a running delay also ends early through the
            // same token.
            ct.ThrowIfCancellationRequested();
            switch (step)
            {
                // Steps without an ID are skipped, like chat steps with no text.
                case GestureStepAnimation { ID: var animation } anim when animation != UUID.Zero:
                    if (anim.AnimationStart)
                    {
                        // Wait until the start is done, so a wait-for-animation that follows can see it.
                        await target.StartAnimationAsync(animation).ConfigureAwait(false);
                        // The list keeps one entry per start, so an animation started twice stays
                        // waited for after one stop.
                        started.Add(animation);
                    }
                    else
                    {
                        target.StopAnimation(animation);
                        // Only the first entry is removed per stop.
                        started.Remove(animation);
                    }
                    break;
                case GestureStepSound { ID: var sound } when sound != UUID.Zero:
                    target.TriggerSound(sound);
                    break;
                case GestureStepChat { Text: { } speak } when !string.IsNullOrWhiteSpace(speak):
                    await target.SayAsync(speak.Trim()).ConfigureAwait(false);
                    break;
                case GestureStepWait wait:
                    if (wait.WaitForTime && wait.WaitTime > 0)
                        await Task.Delay(TimeSpan.FromSeconds(Math.Min(wait.WaitTime, 3600)), ct).ConfigureAwait(false);
                    if (wait.WaitForAnimation && started.Count > 0)
                    {
                        // Give the simulator a moment to register the animations before waiting for
                        // them to end.
                        await Task.Delay(300, ct).ConfigureAwait(false);
                        var until = DateTime.UtcNow + MaxAnimationWait;
                        // Waits while any started animation still plays, but no longer than
                        // MaxAnimationWait past the 300 ms pause.
                        while (started.Any(target.IsPlaying) && DateTime.UtcNow < until)
                            await Task.Delay(100, ct).ConfigureAwait(false);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// The definition of a gesture in words, one line per step: its trigger and what it replaces it
    /// with, and what each step does (animations and sounds by the name the asset gives them, else by
    /// <paramref name="nameOf"/>, else by the start of their ID; chat; and waits).
    /// </summary>
    public static IEnumerable<string> Describe(AssetGesture gesture, Func<UUID, string?> nameOf)
    {
        if (!string.IsNullOrWhiteSpace(gesture.Trigger))
            yield return $"Trigger: {gesture.Trigger.Trim()}" + (string.IsNullOrEmpty(gesture.ReplaceWith) ? "" : $" (replaced by \"{gesture.ReplaceWith}\")");
        foreach (var step in gesture.Sequence ?? new List<GestureStep>())
            yield return step switch
            {
                GestureStepAnimation { ID: var id, Name: var name, AnimationStart: var start } => $"{(start ? "Start" : "Stop")} animation {NameOr(name, id, nameOf)} ({Short(id)})",
                GestureStepSound { ID: var id, Name: var name } => $"Sound {NameOr(name, id, nameOf)} ({Short(id)}, heard in-world)",
                GestureStepChat { Text: var text } => $"Say \"{text?.Trim()}\"",
                GestureStepWait { WaitForAnimation: var anim, WaitForTime: var time, WaitTime: var seconds } => anim && time ? $"Wait {seconds:0.#} s, then until the animations end"
                                  : anim ? $"Wait until the animations end"
                                  : $"Wait {seconds:0.#} s",
                _ => step.GestureStepType.ToString()
            };
    }

    /// <summary>
    /// The first 8 characters of the UUID's text form, the group before the first hyphen.
    /// </summary>
    private static string Short(UUID id)
        => id == UUID.Zero ? "no ID" : id.ToString()[..8];

    /// <summary>
    /// A name from the asset wins over the lookup, and a null lookup falls back to the short ID.
    /// </summary>
    private static string NameOr(string? name, UUID id, Func<UUID, string?> nameOf)
        => !string.IsNullOrWhiteSpace(name) ? name.Trim() : nameOf(id) ?? id.ToString()[..8];

    /// <summary>LibreMetaverse's built-in animations by value, each named after the first of its
    /// fields, in lower case with underscores as spaces.</summary>
    private static readonly Lazy<Dictionary<UUID, string>> BuiltIns = new(() =>
        typeof(Animations).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(f => f.FieldType == typeof(UUID))
            .GroupBy(f => (UUID)f.GetValue(null)!)
            .ToDictionary(g => g.Key, g => g.First().Name.ToLowerInvariant().Replace('_', ' ')));

    /// <summary>The names of the built-in animations that are the avatar's movement motions.</summary>
    private static readonly HashSet<string> MotionNames = new()
    {
        "stand", "stand 1", "stand 2", "stand 3", "stand 4", "standup",
        "walk", "female walk", "stride", "run",
        "crouch", "crouchwalk", "fly", "flyslow", "hover", "hover up", "hover down",
        "land", "medium land", "pre jump", "jump", "falldown", "turnleft", "turnright",
        "sit", "sit generic", "sit female", "sit ground", "sit ground staticrained", "sit to stand",
        "type", "talk", "away", "busy", "customize", "customize done"
    };

    /// <summary>Whether an animation is one of the avatar's movement motions.</summary>
    public static bool IsMotion(UUID id)
    {
        // Only built-in animations can be motions; inventory animations always give false here.
        var name = BuiltInName(id);
        return name != null && MotionNames.Contains(name);
    }

    /// <summary>The name of a built-in animation, by its ID, or null when the ID is none of them.</summary>
    public static string? BuiltInName(UUID id)
        => BuiltIns.Value.TryGetValue(id, out var name) ? name : null;

    /// <summary>
    /// A command's animation argument resolved: a built-in animation by name, a UUID (of an
    /// inventory animation item or of an animation asset), or an animation in the user's inventory by
    /// name. Name is the text to show; Error is why it could not be resolved.
    /// </summary>
    public static (UUID ID, string Name, string? Error) Animation(string which, InventoryModel? model)
    {
        which = which.Trim();
        // Built-in names are tried first, so an inventory animation with a built-in's name is
        // never reached by name.
        if (BuiltIn(which) is var builtIn && builtIn != null)
            return (builtIn.Value, BuiltInName(builtIn.Value) ?? which, null);
        if (UUID.TryParse(which, out var id))
        {
            if (id == UUID.Zero)
                return (UUID.Zero, "", "The null UUID (all zeros) isn't an animation.");
            // The UUID of an animation item in the inventory stands for its asset.
            if (model != null)
                lock (model)
                    if (model.Items.TryGetValue(id, out var item) && item.Type == "animatn")
                        return (item.AssetId, item.Name, null);
            // Any other UUID is taken as an animation asset as it stands.
            return (id, BuiltInName(id) ?? id.ToString(), null);
        }
        if (model != null)
            lock (model)
            {
                var matches = model.Items.Values
                    .Where(i => i.Type == "animatn" && !i.IsLink && i.Name.Equals(which, StringComparison.OrdinalIgnoreCase)
                         && model.SystemAncestor(i, "trash") == null)
                    .ToList();
                // Several animations can share a name; the same asset under several names is still one.
                if (matches.Count > 1 && matches.Select(i => i.AssetId).Distinct().Count() > 1)
                    return (UUID.Zero, "", $"{matches.Count} animations are called \"{which}\": {string.Join("; ", matches.Take(5).Select(model.PathOf))}.");
                // A match with an empty asset ID is treated as not found.
                if (matches.Count > 0 && matches[0].AssetId != UUID.Zero)
                    return (matches[0].AssetId, matches[0].Name, null);
            }
        return (UUID.Zero, "", $"No built-in animation or animation in the inventory called \"{which}\".");
    }

    /// <summary>A built-in animation by its name (with or without spaces or underscores), or null.</summary>
    public static UUID? BuiltIn(string name)
    {
        var key = name.Replace(" ", "").Replace("_", "").ToLowerInvariant();
        // Stored names have underscores already turned into spaces, so dropping spaces on both
        // sides makes "sit_ground", "sit ground" and "sitground" the same key.
        return BuiltIns.Value.FirstOrDefault(kv => kv.Value.Replace(" ", "") == key).Key is var id && id != UUID.Zero ? id : null;
    }

    /// <summary>
    /// Reads an animation header: a version of 1, then a length in seconds, a NUL-terminated string
    /// and a flag. Null for anything not of that layout or with a length outside 0 to 3600 seconds.
    /// </summary>
    public static (double Seconds, bool AnimationStart)? ReadAnimationHeader(byte[] data)
    {
        try
        {
            using var r = new System.IO.BinaryReader(new System.IO.MemoryStream(data));
            // The version field must be 1; a short buffer ends in EndOfStreamException and gives
            // null.
            if (r.ReadUInt16() != 1) return null;
            r.ReadUInt16();
            r.ReadInt32();
            var seconds = r.ReadSingle();
            // Skips the NUL-terminated string without keeping it.
            while (r.ReadByte() != 0) { }
            r.ReadSingle();
            r.ReadSingle();
            var start = r.ReadInt32() != 0;
            // NaN and infinite lengths are rejected along with negative ones and an hour or more.
            return float.IsFinite(seconds) && seconds >= 0 && seconds < 3600 ? (seconds, start) : null;
        }
        catch (EndOfStreamException) { return null; }
    }
}
