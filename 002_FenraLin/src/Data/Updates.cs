using System.IO.Compression;

namespace FenraLin.Data;

/// <summary>What an update put in place: the program, and optionally the staged app, the bundle and the target files.</summary>
public sealed record Installed(string Program, string? StagedApp = null, string? Bundle = null, IReadOnlyList<string>? Targets = null);

/// <summary>Progress for a long-running update step. <paramref name="Fraction"/> 0–1, or null when the length isn't known. <paramref name="CanCancel"/> whether the window may offer Cancel.</summary>
public sealed record UpdateStep(string Text, double? Fraction, bool CanCancel);
