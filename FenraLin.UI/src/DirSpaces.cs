using FenraLin.Net;
using LibreMetaverse;

namespace FenraLin.UI;

/// <summary>
/// The question behind a grid search's results: which kind of directory search was asked.
/// </summary>
public sealed record GridAskTag(DirKind Kind);

/// <summary>One result of a grid search.</summary>
public sealed record GridHitTag(DirHit Hit);
