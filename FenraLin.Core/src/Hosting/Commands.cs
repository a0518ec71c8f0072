using LibreMetaverse;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.Hosting;

/// <summary>
/// One spelling of a command: the line the user types, and what it does with
/// what's after it.
/// </summary>
public sealed class Command
{
    /// <summary>The name Help lists it under: "/scripts".</summary>
    public required string Name { get; init; }
    /// <summary>Other spellings ("/s"). Help mentions them, and Tab offers
    /// them too.</summary>
    public string[] Aliases { get; init; } = [];
    /// <summary>"[3]", or "folder [library]" — what comes after the name in Help.</summary>
    public string Usage { get; init; } = "";
    /// <summary>One line, ending with a full stop.</summary>
    public required string Help { get; init; }
    public required string Subject { get; init; }
    /// <summary>Works without a connection.</summary>
    public bool Offline { get; init; }
    /// <summary>What it does, with what's on the command line after it. Null
    /// for a command that <see cref="CommandList.Find(string)"/> leaves out.</summary>
    public Func<CommandCall, Task<string>>? Run { get; init; }
    /// <summary>Everything it's called, the name first.</summary>
    public IEnumerable<string> Words => Aliases.Prepend(Name);
    /// <summary>What Help shows: the name, then the usage: "/folder [library]",
    /// "/scripts".</summary>
    public string Shown => Usage.Length > 0 ? Name + " " + Usage : Name;
}

/// <summary>
/// The commands of one area, with Help and Tab completion assembled from them.
/// </summary>
public sealed class CommandList
{
    /// <summary>Help's sections, in Help's order; any other subject comes
    /// after them.</summary>
    public static readonly string[] Subjects = ["Chat", "People", "Places", "Inventory", "Panels", "Windows", "FenraLin"];

    private readonly List<Command> _all = [];

    public IReadOnlyList<Command> All => _all;

    public CommandList Add(Command c)
    {
        foreach (string w in c.Words)
        {
            // Each word must start with "/", be lower case and hold no space; Find and Matching
            // lower-case what is typed, so a word with a capital could never be found.
            if (!w.StartsWith('/') || w != w.ToLowerInvariant() || w.Contains(' '))
                throw new ArgumentException($"Not a command word: {w}");
            // Checked against every word of every earlier command, alias or name, so one typed
            // word always means one command in this list.
            if (_all.Any(o => o.Words.Contains(w)))
                throw new ArgumentException($"Two commands called {w}");
        }
        // Added only after every word passed, so a rejected command leaves nothing behind.
        _all.Add(c);
        return this;
    }

    /// <summary>Which command a typed word is, among those that have something
    /// to run.</summary>
    public Command? Find(string word)
    {
        word = word.ToLowerInvariant();
        return _all.FirstOrDefault(c => c.Run != null && c.Words.Contains(word));
    }

    /// <summary>Across several lists: the first list that has the command wins.</summary>
    public static Command? Find(string word, params CommandList[] lists)
    {
        // OfType drops null lists; the order of the lists decides which command wins when two
        // lists share a word.
        return lists.OfType<CommandList>().Select(l => l.Find(word)).FirstOrDefault(c => c != null);
    }

    public static List<string> Matching(string typed, params CommandList[] lists)
    {
        // Words are all lower case (Add insists), so the ordinal comparison below ignores how the
        // user capitalised.
        typed = typed.ToLowerInvariant();
        return lists
            .OfType<CommandList>()
            .SelectMany(l => l.All)
            .SelectMany(c => c.Words)
            .Where(w => w.StartsWith(typed, StringComparison.Ordinal))
            .Distinct()
            .OrderBy(w => w, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Tab: the name of a command, back with a space if it's the one;
    /// else every command it could be, and how much of their names they share;
    /// else nothing (a name with a space, or a word that isn't a command).</summary>
    public static (string Typed, List<string> Doable)? Complete(string typed, params CommandList[] lists)
    {
        // Once there's a space the name is finished and the rest is arguments, so there is nothing
        // to complete.
        if (!typed.StartsWith('/') || typed.Contains(' '))
            return null;
        List<string> doable = Matching(typed, lists);
        if (doable.Count == 0)
            return null;
        if (doable.Count == 1)
            return (doable[0] + " ", doable);
        // Longest common prefix of the candidates: "/sc" with "/scripts" and "/scene" shrinks to
        // "/sc".
        string shared = doable[0];
        foreach (string d in doable.Skip(1))
        {
            int n = 0;
            while (n < shared.Length && n < d.Length && shared[n] == d[n])
                n++;
            shared = shared[..n];
        }
        // The typed text is never shortened; it only grows when the candidates share more than was
        // typed.
        return ((shared.Length > typed.Length ? shared : typed), doable);
    }

    /// <summary>The commands grouped the way Help groups them.</summary>
    public static List<(string Subject, List<Command> Commands)> BySubject(params CommandList[] lists)
    {
        return lists
            .OfType<CommandList>()
            .SelectMany(l => l.All)
            .GroupBy(c => c.Subject)
            .OrderBy(g => SubjectRank(g.Key))
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => (g.Key, g.OrderBy(c => c.Name, StringComparer.Ordinal).ToList()))
            .ToList();
    }

    public const string Footer = "Type them on the command line (/ in a panel). /help name tells more about one (/help sort); Tab finishes a command's name. The chat window is for chat: /me, /shout, /whisper, /5 and gesture triggers.";

    /// <summary>Help's lines ("name  what it does"), padded into columns, with
    /// the subjects between them — assembled from the commands themselves, so
    /// Help and the commands can't disagree.</summary>
    public static List<string> HelpLines(params CommandList[] lists)
    {
        var lines = new List<string>();
        foreach ((string subject, List<Command> cs) in BySubject(lists))
        {
            lines.Add(subject + ":");
            foreach (Command c in cs)
                lines.Add($"  {c.Shown,-26} {c.Help}");
        }
        lines.Add(Footer);
        return lines;
    }

    /// <summary>What "/help /name" answers with ("/scripts (also /s): What the
    /// command is for."), or null when it isn't a command.</summary>
    public static string? HelpFor(string word, params CommandList[] lists)
    {
        // "/help sort" and "/help /sort" both work.
        if (!word.StartsWith('/'))
            word = "/" + word;
        word = word.ToLowerInvariant();
        // Unlike Find, a command with no Run still gets its help.
        Command? c = lists.OfType<CommandList>().SelectMany(l => l.All).FirstOrDefault(x => x.Words.Contains(word));
        if (c == null)
            return null;
        string aliases = c.Aliases.Length > 0 ? " (also " + string.Join(", ", c.Aliases) + ")" : "";
        return $"{c.Shown}{aliases}: {c.Help}";
    }

    /// <summary>Where a subject comes in Help: its place in <see cref="Subjects"/>,
    /// or after all of them.</summary>
    internal static int SubjectRank(string s)
    {
        int i = Array.IndexOf(Subjects, s);
        // Unknown subjects share one rank past the end, so ThenBy orders them by name.
        return i < 0 ? Subjects.Length : i;
    }
}
