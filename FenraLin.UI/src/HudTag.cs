using FenraLin.Data;
using FenraLin.Net;

namespace FenraLin.UI;

/// <summary>
/// What one Hud folder's children carry: which tab's HUD (kept, not keyed, so a forgotten one
/// can say what it was), which part, and a Spot for the parts the Body panel builds.
/// <see cref="Contents"/> marks the lister of an object's own inventory.
/// </summary>
internal sealed record HudTag(
    OpenHud Open,
    HudPart Part,
    HudSpot? Spot,
    bool Contents = false);
