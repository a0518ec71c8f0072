using System.Collections.Generic;

namespace FenraLin.Net;

/// <summary>What saving a script produced: whether it saved, a message, and any errors</summary>
public sealed record ScriptResult(bool Saved, string Message, IReadOnlyList<string> Errors);
