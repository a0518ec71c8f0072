namespace FenraLin.Net;

/// <summary>
/// What a walk came back with: whether it arrived, the distance left,
/// the distance walked, and why it ended.
/// </summary>
public sealed record WalkResult(bool Arrived, double Left, double Walked, string Why);
