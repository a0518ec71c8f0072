/*
 * Records a permission request from a scripted object, with its simulator, task and item ids,
 * names and a flag set of requested permissions. Describe turns that flag set into readable
 * phrases by scanning a fixed table.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Microsoft.Extensions.Logging;

using LibreMetaverse;

namespace FenraLin.Net
{
    public sealed record ScriptPermissionAsk(
        Simulator Simulator,
        UUID TaskId,
        UUID ItemId,
        string ObjectName,
        string OwnerName,
        ScriptPermission Questions
    )
    {
        /// <summary>
        /// Maps each permission flag to a phrase; this order sets the output order, and flags not
        /// listed here are never described.
        /// </summary>
        private static readonly (ScriptPermission P, string Word)[] Words =
        [
            (ScriptPermission.Debit,             "take Linden dollars (L$) from you"),
            (ScriptPermission.Teleport,          "teleport you"),
            (ScriptPermission.TakeControls,      "take your movement keys"),
            (ScriptPermission.RemapControls,     "remap your controls"),
            (ScriptPermission.TriggerAnimation,  "animate your avatar"),
            (ScriptPermission.Attach,            "attach to your avatar"),
            (ScriptPermission.ReleaseOwnership,  "give up its ownership (make itself public)"),
            (ScriptPermission.ChangeLinks,       "link and delink parts of itself"),
            (ScriptPermission.ChangeJoints,      "change its joints"),
            (ScriptPermission.ChangePermissions, "change its permissions"),
            (ScriptPermission.TrackCamera,       "track your camera"),
            (ScriptPermission.ControlCamera,     "control your camera"),
        ];

        public static IEnumerable<string> Describe(ScriptPermission q)
        {
            // Each entry whose bit is set in q yields its phrase, so Debit|Teleport gives the
            // first two phrases and zero gives none.
            foreach (var (p, word) in Words)
                if ((q & p) != 0)
                    yield return word;
        }
    }
}
