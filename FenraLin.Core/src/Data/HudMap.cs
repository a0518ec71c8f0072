using LibreMetaverse;
using FenraLin.Net;

namespace FenraLin.Data;

/// <summary>A spot on a HUD: a label, the name of the prim it sits on
/// and that prim's offset.</summary>
public sealed class HudSpot
{
	public string Label { get; set; } = "";
	public string Part { get; set; } = "";
	/// <summary>
	/// Three floats: x, y, z. Find reads all three, so a shorter array makes it throw.
	/// </summary>
	public float[] Offset { get; set; } = new float[3];

	/// <summary>The tapped face's index and the tap's position within it,
	/// 0-1 each way: where on this prim the button sits. -1 where
	/// unknown.</summary>
	public int Face { get; set; } = -1;
	public float S { get; set; } = -1f;
	public float T { get; set; } = -1f;

	/// <summary>The part of the HUD this spot stands for, or null if it
	/// can't be told.</summary>
	public HudPart? Find(HudOf hud) {
		var at = new Vector3(Offset[0], Offset[1], Offset[2]);
		// Within 0.002 counts as the same position, allowing for float rounding of stored offsets.
		var here = hud.Parts.Where(p => Vector3.Distance(p.Offset, at) < 0.002f).ToList();
		// The prim at the spot's offset with the spot's name first; then
		// the only prim anywhere with that name; then the only prim at
		// the offset.
		var named = here.FirstOrDefault(p => p.Name == Part);
		if (named is not null) { return named; }
		// An empty name can't identify a prim, so it never matches by name alone.
		var byName = hud.Parts.Where(p => p.Name.Length > 0 && p.Name == Part).ToList();
		if (byName.Count == 1) { return byName[0]; }
		// Several prims at the offset and none with the name is ambiguous, so the result is null
		// rather than a guess.
		return here.Count == 1 ? here[0] : null;
	}

	/// <summary>No face and tap position known: the whole prim is meant.</summary>
	public bool Whole => Face < 0 || S < 0 || T < 0;
}

/// <summary>A remembered control panel: its name and its spots.</summary>
public sealed class HudMap
{
	public string Name { get; set; } = "";

	public List<HudSpot> Spots { get; set; } = new();
}
