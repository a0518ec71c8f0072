using System.Net.Http;
using LibreMetaverse;
using LibreMetaverse.StructuredData;

namespace FenraLin.Net;

/// <summary>
/// Result of a login attempt.
/// </summary>
public sealed record LoginOutcome(bool Success, string Reason, string? Message, string? MfaHash)
{
    /// <summary>
    /// The login server sent a second-factor challenge; MfaHash carries what to answer with.
    /// </summary>
    public bool NeedsMfa => Reason == "mfa_challenge";
    /// <summary>
    /// Either reason means the terms of service must be accepted before logging in.
    /// </summary>
    public bool NeedsTos => Reason is "tos" or "critical";
}
