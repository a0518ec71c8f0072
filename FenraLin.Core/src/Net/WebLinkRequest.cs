/*
 * Immutable record of an object's request to open a web link, with message and URL.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;

using LibreMetaverse;
using LibreMetaverse.StructuredData;

namespace FenraLin.Net
{
    public sealed record WebLinkRequest(
        string ObjectName,
        UUID ObjectId,
        UUID OwnerId,
        bool OwnerIsGroup,
        string Message,
        string Url
    );
}
