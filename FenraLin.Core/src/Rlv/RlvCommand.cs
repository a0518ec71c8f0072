namespace FenraLin.Rlv;

/// <summary>One RLV behaviour: a chat command with <c>@</c> in front.</summary>
/// <param name="Kind">Whether the command does something or answers a question about it.</param>
public sealed record RlvCommand(string Name, RlvKind Kind, RlvSupport Support, string About);
