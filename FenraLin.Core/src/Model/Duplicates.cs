using LibreMetaverse;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FenraLin.Model;
/// <summary>How to judge that two items are the same thing. <c>Name</c> and <c>SimilarName</c>:
/// same type, same creator and the same base name once a trailing “(copy N)”, “(N)” or “N” is
/// dropped. <c>SameFolder</c>: same name and type, same folder. <c>Asset</c>: literally the same
/// data. <c>Folders</c>: folders whose contents are identical.</summary>
public static class Duplicates
{
	/// <summary>The duplicate groups over the loaded model, ready for the inspector.</summary>
	public static List<DupGroup> Find(InventoryModel m, DupMode mode, Func<InvEntry, bool> include,
		string typeName, Func<InvEntry, bool> isProtected,
		LeaveOut? leaveOut = null)
	{
		HashSet<UUID> skip = leaveOut?.FoldersIn(m) ?? new HashSet<UUID>();
		// A folder is scoped by its own id, an item by the folder it sits in, so leaving out a
		// folder drops the folder itself and everything directly inside it.
		Func<InvEntry, bool> scope = e => include(e) && !skip.Contains(e is InvFolder f ? f.Id : e.ParentId);
		IEnumerable<List<InvEntry>> raw = mode == DupMode.Folders ? FolderGroups(m, scope)
			: ItemGroups(m, mode, scope, typeName);
		var groups = new List<DupGroup>();
		foreach (List<InvEntry> members in raw)
		{
			members.Sort((a, b) => string.Compare(m.PathOf(a), m.PathOf(b), StringComparison.OrdinalIgnoreCase));
			// The keeper is a protected copy first, then the shallowest, then the earliest
			// created; items with no creation time and all folders tie on that last key and fall
			// back to path order from the sort above.
			InvEntry keeper = members
				.OrderBy(e => isProtected(e) ? 0 : 1)
				.ThenBy(e => m.Ancestors(e).Count())
				.ThenBy(e => e is InvItem it && it.CreatedAt > 0 ? it.CreatedAt : int.MaxValue)
				.First();
			groups.Add(new DupGroup(Label(m, mode, members), members, keeper, IsClear(mode, members)));
		}
		// Biggest first; the rest by name
		return groups.OrderByDescending(g => (g.Members.Count - 1) * (g.Keeper is InvFolder k ? Math.Max(1, m.CountItems(k)) : 1))
			.ThenBy(g => g.Label, StringComparer.OrdinalIgnoreCase).ToList();
	}

	/// <summary>Items grouped by what they are and what Normalise reduces them to — or, in
	/// <see cref="DupMode.Asset"/> mode, by type and asset id.</summary>
	static IEnumerable<List<InvEntry>> ItemGroups(InventoryModel m, DupMode mode, Func<InvEntry, bool> include, string typeName)
	{
		var map = new Dictionary<string, List<InvEntry>>();
		foreach (InvItem it in m.Items.Values)
		{
			if (it.IsLink || !include(it)) continue;
			// Keep to one type when a type filter is set
			if (typeName is not null && it.Type != typeName) continue;
			string key = mode switch
			{
				DupMode.Asset => it.AssetId == UUID.Zero ? "" : $"{it.Type}|{it.AssetId}",
				DupMode.SameFolder => $"{it.ParentId}|{it.Type}|{it.Name.Trim().ToLowerInvariant()}",
				_ => $"{it.Type}|{it.CreatorId}|{Normalise(it.Name)}"
			};
			if (key.Length == 0) continue;
			if (!map.TryGetValue(key, out List<InvEntry>? list)) map[key] = list = new();
			list.Add(it);
		}
		// A key with one member is no duplicate.
		return map.Values.Where(g => g.Count >= 2);
	}

	/// <summary>Folders grouped by the contents of their subtree: type, name and data id of
	/// every item that is not a link, plus the name and signature of every subfolder,
	/// recursive. Folders with fewer than <paramref name="minItems"/> items are left out.</summary>
	static IEnumerable<List<InvEntry>> FolderGroups(InventoryModel m, Func<InvEntry, bool> include, int minItems = 2)
	{
		var sig = new Dictionary<UUID, Guid>();
		var count = new Dictionary<UUID, int>();
		// Every folder, deepest last, so each folder's signature is ready when we reach it
		var all = new List<InvFolder>();
		var stack = new Stack<InvFolder>(m.Roots);
		while (stack.Count > 0)
		{
			InvFolder f = stack.Pop();
			all.Add(f);
			foreach (InvFolder c in f.Folders) stack.Push(c);
		}
		var sb = new StringBuilder();
		// The stack walk puts every child after its parent, so going backwards computes each
		// child's signature before its parent reads it from sig.
		for (int i = all.Count - 1; i >= 0; i--)
		{
			InvFolder f = all[i];
			sb.Clear();
			int n = 0;
			// Contents are sorted before hashing so that the same items in a different order still
			// give the same signature.
			foreach (string s in f.Items
				.Where(it => !it.IsLink)
				.Select(it => $"{it.Type}\t{it.Name.Trim().ToLowerInvariant()}\t{(it.AssetId == UUID.Zero ? "" : it.AssetId.ToString())}")
				.OrderBy(s => s, StringComparer.Ordinal)) { sb.Append('I').Append(s).Append('\n'); n++; }
			foreach (string s in f.Folders
				.Select(c => $"{c.Name.Trim().ToLowerInvariant()}\t{sig[c.Id]}")
				.OrderBy(s => s, StringComparer.Ordinal)) sb.Append('F').Append(s).Append('\n');
			// MD5 yields sixteen bytes, exactly what a Guid takes, giving a compact dictionary
			// key.
			sig[f.Id] = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
			// Counts are recursive: a folder holding one item and a subfolder with two counts
			// three.
			count[f.Id] = n + f.Folders.Sum(c => count[c.Id]);
		}
		var map = new Dictionary<Guid, List<InvEntry>>();
		foreach (InvFolder f in all)
			if (!f.IsSystem && !f.IsLibrary && count[f.Id] >= minItems && include(f))
			{
				if (!map.TryGetValue(sig[f.Id], out List<InvEntry>? list)) map[sig[f.Id]] = list = new();
				list.Add(f);
			}
		var matched = map.Values.Where(g => g.Count >= 2).ToList();
		// A match inside a match is the same thing; keep only the outer, complete one
		HashSet<UUID> inGroup = matched.SelectMany(g => g).Select(f => f.Id).ToHashSet();
		// A group is dropped only when every member sits inside another matched folder; a group
		// with even one outside member stays.
		return matched.Where(g => !g.All(f => inGroup.Contains(f.ParentId)));
	}

	/// <summary>What a group is called: its first member's name, how many other names the rest
	/// have, how many items it holds for a folder group, and what it is for an item group —
	/// with the creator in <see cref="DupMode.SimilarName"/> mode.</summary>
	static string Label(InventoryModel m, DupMode mode, List<InvEntry> members)
	{
		// Members were sorted by path before this call, so this is the first by path, not by age.
		InvEntry oldest = members[0];
		int distinctNames = members.Select(e => e.Name).Distinct().Count();
		string name = distinctNames == 1 ? oldest.Name : $"{oldest.Name} (+{distinctNames - 1} other names)";
		return oldest switch
		{
			InvFolder f => $"{name} [{m.CountItems(f):N0} items]",
			InvItem i when mode == DupMode.SimilarName => $"{name} [{TypeNames.Label(i.Type)}] by {m.CreatorName(i)}",
			InvItem i => $"{name} [{TypeNames.Label(i.Type)}]",
			_ => name
		};
	}

	/// <summary>A group is clear when its members share one name — in folder mode a long
	/// enough one, in asset mode within one folder.</summary>
	static bool IsClear(DupMode mode, List<InvEntry> members) => mode switch
	{
		DupMode.Folders => members.Select(e => Normalise(e.Name)).Distinct().Count() == 1
				&& Normalise(members[0].Name).Trim(' ', '.', '!', '-', '_', '*', '#').Length >= 10,
		DupMode.Asset => members.Select(e => e.ParentId).Distinct().Count() == 1
				&& members.Select(e => Normalise(e.Name)).Distinct().Count() == 1,
		_ => false
	};

	static readonly Regex CopySuffix = new(@"(\s*\((?:copy|\d+)\)|\s+copy|\s*#\d+|\s+\d+)$",
		RegexOptions.IgnoreCase);

	/// <summary>A name as it would be matched: lower-cased, single-spaced, with any trailing
	/// “copy”, “(N)” or “N” removed so “Crate”, “Crate copy” and “Crate (1)” count as one —
	/// repeatedly, so “Crate copy (2)” does too.</summary>
	public static string Normalise(string name)
	{
		// Splitting on spaces with empty entries removed collapses runs of spaces and trims both
		// ends.
		string n = string.Join(' ', name.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
		// Three passes at most; each strips one suffix, so "crate copy (2)" becomes "crate copy"
		// then "crate".
		for (int guard = 0; guard < 3; guard++)
		{
			string stripped = CopySuffix.Replace(n, "");
			if (stripped == n) break;
			n = stripped;
		}
		return n;
	}
}
