using System;
using LibreMetaverse;
using FenraLin.Net;

namespace FenraLin.Model;

/// What the face offers to unblock.
public sealed record BlockedTag(UUID Id, string Name, MuteType Type, string Label,
    UUID? ChatOf = null);
