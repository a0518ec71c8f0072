using System.Text.Json;
using LibreMetaverse;

namespace FenraLin.Data;

/// <summary>Who MC's friends are, and the rights each friendship grants,
/// kept between runs, together with the friends who have since dropped
/// off the list and when MC noticed.</summary>
public sealed class FriendCache
{
	public sealed class Friend
	{
		public string Id { get; set; } = "";
		public string Name { get; set; } = "";
		public bool SeesMeOnline { get; set; }
		public bool FindsMeOnMap { get; set; }
		public bool EditsMyObjects { get; set; }
		/// <summary>Local time this friend was last seen online.</summary>
		public DateTime? LastOnline { get; set; }
	}

	/// <summary>A friendship that ended, and when MC found out.</summary>
	public sealed class Ended
	{
		public string Id { get; set; } = "";
		public string Name { get; set; } = "";
		public DateTime Noticed { get; set; }
		/// <summary>MC saw the friendship end while it was running.</summary>
		public bool WhileOnline { get; set; }
	}

	/// <summary>Local time, so the values themselves say when they were true.</summary>
	public DateTime Saved { get; set; }
	public List<Friend> Friends { get; set; } = new();
	public List<Ended> Former { get; set; } = new();

	static string PathFor(UUID agent) {
		string dir = System.IO.Path.Combine(AppInfo.DataDir, "friends");
		System.IO.Directory.CreateDirectory(dir);
		// One file per agent UUID, so several accounts on one data folder keep separate lists.
		return System.IO.Path.Combine(dir, $"friends-{agent}.json");
	}

	public static FriendCache Load(UUID agent) {
		try {
			// Any failure, a missing file or bad JSON alike, gives an empty cache rather than an
			// error.
			return JsonSerializer.Deserialize<FriendCache>(System.IO.File.ReadAllText(PathFor(agent)), Json) ?? new();
		} catch (Exception) { return new(); }
	}

	public void Save(UUID agent) {
		try {
			Saved = DateTime.Now;
			string p = PathFor(agent);
			// Written to a temp file and moved over, so a crash during the write leaves the old
			// cache whole.
			System.IO.File.WriteAllText(p + ".tmp", JsonSerializer.Serialize(this, Json));
			System.IO.File.Move(p + ".tmp", p, true);
		} catch (System.IO.IOException) { }
	}

	/// <summary>Makes now the standing list, returning who's newly become
	/// a former friend (only at login). Names missing from the new list
	/// are kept from the old one, as is the last-online time of friends
	/// not online now. Former friends back on the list are dropped from
	/// the former list; the newly gone are put first.</summary>
	public List<Ended> Update(IReadOnlyList<(UUID Id, string Name, bool Online,
			bool SeesMeOnline, bool FindsMeOnMap, bool EditsMyObjects)> now, bool atLogin) {
		List<Ended> newlyGone = new();
		// An empty list where friends were known: keep the stored list
		// rather than ending every friendship for it.
		if (now.Count == 0 && Friends.Count > 0) { return newlyGone; }
		// The saved list is keyed by Id; duplicate Ids in it would make ToDictionary throw.
		var before = Friends.ToDictionary(f => f.Id);
		var next = new List<Friend>();
		foreach (var f in now) {
			before.TryGetValue(f.Id.ToString(), out var old);
			// A blank name in the new list keeps the old name, or "" when the friend is new.
			next.Add(new Friend { Id = f.Id.ToString(), Name = f.Name.Length > 0 ? f.Name : old?.Name ?? "",
				SeesMeOnline = f.SeesMeOnline, FindsMeOnMap = f.FindsMeOnMap, EditsMyObjects = f.EditsMyObjects,
				LastOnline = f.Online ? DateTime.Now : old?.LastOnline });
			// Whatever remains in before afterwards is friends who have left the list.
			before.Remove(f.Id.ToString());
		}
		// Gone from the list since we last wrote it, without MC having seen
		// the relationship end live: it had ended while MC wasn't watching.
		if (atLogin) {
			foreach (var gone in before.Values) {
				newlyGone.Add(new Ended { Id = gone.Id, Name = gone.Name, Noticed = DateTime.Now });
			}
		}
		Friends = next;
		var ids = next.Select(f => f.Id).ToHashSet();
		// Someone back on the friend list is no longer a former friend.
		Former.RemoveAll(e => ids.Contains(e.Id));
		Former.InsertRange(0, newlyGone);
		return newlyGone;
	}

	/// <summary>MC caught this relationship ending while running: the
	/// friend is noted in the former-friends list, with the name from
	/// the friend list while it was still there.</summary>
	public Ended EndedNow(UUID id, string name) {
		string key = id.ToString();
		// The name is read before the friend is removed, since the friend list is its only other
		// source.
		string cached = Friends.FirstOrDefault(f => f.Id == key)?.Name ?? "";
		Friends.RemoveAll(f => f.Id == key);
		var e = new Ended { Id = key, Name = name.Length > 0 ? name : cached, Noticed = DateTime.Now,
			WhileOnline = true };
		// Removed before inserting, so a friend who ends twice appears once, with the latest time,
		// at the front.
		Former.RemoveAll(f => f.Id == key);
		Former.Insert(0, e);
		return e;
	}

	static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
}
