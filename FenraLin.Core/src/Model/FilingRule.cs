using LibreMetaverse;

namespace FenraLin.Model;

/// <summary>Whether a filing rule looks at items, folders, or both.</summary>
public enum FileWhat { Items, Folders, Both }

/// <summary>
/// One filing rule: anything in the source whose name matches the pattern — and, if set, was
/// made by that creator, is that type, or has that text in its description — is put in the
/// destination, optionally in a subfolder there.
/// </summary>
public sealed class FilingRule
{
	/// <summary>What the rule looks at: items, folders, or both.</summary>
	public FileWhat Applies { get; set; } = FileWhat.Items;

	/// <summary>A copy of this rule, enabled.</summary>
	public FilingRule RunAlone() => new()
	{
		Name = Name, Enabled = true, Source = Source, SourcePath = SourcePath,
		IncludeSubfolders = IncludeSubfolders, Applies = Applies, NamePattern = NamePattern,
		Creator = Creator, Type = Type, DescContains = DescContains,
		Dest = Dest, DestPath = DestPath, Subfolder = Subfolder
	};

	/// <summary>The source by its catalogued id, when one was saved.</summary>
	public UUID SourceId => UUID.TryParse(Source, out UUID u) ? u : UUID.Zero;

	/// <summary>The destination by its catalogued id, when one was saved.</summary>
	public UUID DestId => UUID.TryParse(Dest, out UUID u) ? u : UUID.Zero;

	/// <summary>The rule as one line — what will move, and where to.</summary>
	public string Summary()
	{
		string kind = Applies switch { FileWhat.Folders => "folders", FileWhat.Both => "items and folders", _ => "items" };
		var what = new List<string>();
		// Each filter appears only when set, so a rule with none reads just as its kind, source
		// and destination.
		if (NamePattern.Length > 0) what.Add("named " + NamePattern);
		if (Creator.Length > 0) what.Add("by " + Creator);
		if (Type.Length > 0) what.Add(TypeNames.Label(Type));
		if (DescContains.Length > 0) what.Add("description has \"" + DescContains + "\"");
		// Example: items named hat in Clothes (and below) → Archive/Hats.
		string from = SourcePath + (IncludeSubfolders ? " (and below)" : "");
		string to = DestPath + (Subfolder.Length > 0 ? "/" + Subfolder : "");
		return $"{kind}{(what.Count > 0 ? " " + string.Join(", ", what) : "")} in {from} → {to}";
	}

	/// <summary>A caption for the rule.</summary>
	public string Name { get; set; } = "New rule";

	/// <summary>Whether the rule is in use.</summary>
	public bool Enabled { get; set; } = true;

	/// <summary>The catalogued id of the source folder.</summary>
	public string Source { get; set; } = "";

	/// <summary>The source folder as a folder-name path.</summary>
	public string SourcePath { get; set; } = "";

	/// <summary>Whether folders below the source also count.</summary>
	public bool IncludeSubfolders { get; set; } = true;

	/// <summary>What the name must match, or empty for all names.</summary>
	public string NamePattern { get; set; } = "";

	/// <summary>Whose creator must match, or empty for any creator.</summary>
	public string Creator { get; set; } = "";

	/// <summary>What type must match, or empty for any type.</summary>
	public string Type { get; set; } = "";

	/// <summary>What the description must contain, or empty for any description.</summary>
	public string DescContains { get; set; } = "";

	/// <summary>The catalogued id of the destination folder, or empty.</summary>
	public string Dest { get; set; } = "";

	/// <summary>The destination as a folder-name path.</summary>
	public string DestPath { get; set; } = "";

	/// <summary>An optional subfolder inside the destination, or empty.</summary>
	public string Subfolder { get; set; } = "";
}

/// <summary>One planned filing move.</summary>
public sealed record FilingMove(
	InvEntry Entry,
	FilingRule Rule,
	InvFolder Dest,
	string Subfolder);
