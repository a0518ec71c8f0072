using System;
using System.Collections.Generic;
using System.Linq;
using LibreMetaverse;
using FenraLin.Model;

namespace FenraLin.UI;

/// <summary>The Searches folder in the inventory tree: one virtual folder holding a
/// virtual folder per saved search, sorted by name. It is rebuilt whenever the saved
/// searches change.</summary>
internal sealed class SearchesSpace
{
	private static List<SavedSearch>? _all;
	/// <summary>
	/// Changed bumps this. Each instance compares it with its own _built and rebuilds lazily the
	/// next time Folder is read.
	/// </summary>
	private static int _version;

	public static List<SavedSearch> All => _all ??= SavedSearches.Load();

	private readonly InvFolder _folder;
	/// <summary>
	/// -1 never equals _version, which starts at 0 and only goes up, so the first read always
	/// builds.
	/// </summary>
	private int _built = -1;

	public SearchesSpace(UUID agent)
	{
		// Mixing in the agent id gives each agent its own fixed id for this folder.
		_folder = new InvFolder { Id = GroupsSpace.Mix(agent, 92, 0), ParentId = UUID.Zero,
			Name = "Searches", PreferredType = "virtual", IsVirtual = true };
	}

	public InvFolder Folder
	{
		get { if (_built != _version) Rebuild(); return _folder; }
	}

	private void Rebuild()
	{
		_built = _version;
		_folder.Folders.Clear();
		foreach (var s in All.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
			_folder.Folders.Add(new InvFolder
			{
				Id = GroupsSpace.Mix(new UUID(s.Id), 93, 0),
				ParentId = _folder.Id, Name = s.Name, PreferredType = "virtual", IsVirtual = true,
				Tag = s,
			});
		// The count goes in the name, e.g. three searches give "Searches (3)".
		_folder.Name = All.Count > 0 ? $"Searches ({All.Count})" : "Searches";
	}

	public static SavedSearch? SearchOf(InvEntry e) => e.Tag as SavedSearch;

	public static void Changed()
	{
		// The list is saved before the version bump, so a rebuild reads what was just stored.
		SavedSearches.Save(All);
		_version++;
	}
}
