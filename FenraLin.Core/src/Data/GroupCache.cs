using System.Text.Json;
using LibreMetaverse;

namespace FenraLin.Data;

/// <summary>Everything about the user's groups worth remembering between
/// runs: the group list, the roster and the roles behind each group's
/// window, the notice lists, and the bodies of notices the user has
/// already opened.</summary>
public sealed class GroupCache
{
	/// <summary>Local time, so the values themselves say when they were true.</summary>
	public DateTime Saved { get; set; }
	public List<Group> Groups { get; set; } = new();
	/// <summary>
	/// Keyed by group Id as a string, matching Group.Id.
	/// </summary>
	public Dictionary<string, List<Member>> Members { get; set; } = new();
	public Dictionary<string, List<Role>> Roles { get; set; } = new();
	public Dictionary<string, List<Notice>> Notices { get; set; } = new();
	/// <summary>
	/// Keyed by notice Id, so a body opened once needn't be fetched again.
	/// </summary>
	public Dictionary<string, Body> NoticeBodies { get; set; } = new();
	public sealed class Group
	{
		public string Id { get; set; } = "";
		public string Name { get; set; } = "";
		public string Title { get; set; } = "";
		public bool Notices { get; set; }
		public bool InProfile { get; set; }
	}
	public sealed class Member
	{
		public string Id { get; set; } = "";
		public string Name { get; set; } = "";
		public string Title { get; set; } = "";
		public string Online { get; set; } = "";
		public bool Owner { get; set; }
	}
	public sealed class Role
	{
		public string Id { get; set; } = "";
		public string Name { get; set; } = "";
		public string Title { get; set; } = "";
		public string Description { get; set; } = "";
		public uint Members { get; set; }
		public ulong Powers { get; set; }
	}
	public sealed class Notice
	{
		public string Id { get; set; } = "";
		public uint Time { get; set; }
		public string From { get; set; } = "";
		public string Subject { get; set; } = "";
		public bool Attachment { get; set; }
	}
	public sealed class Body
	{
		public DateTime When { get; set; }
		public string Subject { get; set; } = "";
		public string Text { get; set; } = "";
		public string From { get; set; } = "";
		public string Attachment { get; set; } = "";
	}
	static string PathFor(UUID agent) {
		string dir = System.IO.Path.Combine(AppInfo.DataDir, "groups");
		System.IO.Directory.CreateDirectory(dir);
		// One file per agent UUID, so accounts sharing the data folder keep separate group caches.
		return System.IO.Path.Combine(dir, $"groups-{agent}.json");
	}

	public static GroupCache Load(UUID agent) {
		try {
			// A missing or unreadable file gives an empty cache, not an error.
			return JsonSerializer.Deserialize<GroupCache>(
				System.IO.File.ReadAllText(PathFor(agent)), Json) ?? new();
		} catch (Exception) { return new(); }
	}

	public void Save(UUID agent) {
		try {
			Saved = DateTime.Now;
			string p = PathFor(agent);
			// Through a temp file, so an exit while the write is going
			// through can't leave a half-written cache.
			System.IO.File.WriteAllText(p + ".tmp", JsonSerializer.Serialize(this, Json));
			System.IO.File.Move(p + ".tmp", p, true);
		} catch (System.IO.IOException) { }
	}

	static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
}
