namespace FenraLin.Net;

/// <summary>Which face of a prim shows which web page — from the embedded media texture
/// entries. One row per textured face, with its current URL and its home URL.</summary>
/// <command>Media</command>
public sealed record FaceMedia(LibreMetaverse.UUID Prim, int Face, string Current, string Home);
