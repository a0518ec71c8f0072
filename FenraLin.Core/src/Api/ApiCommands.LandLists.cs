/*
 * Implements the parcel-list change command and the helpers that turn command arguments into ids
 * or records. ChangeLandList maps "list" to a target list, its opposite list and a right. It
 * resolves the target through PersonAsync or ResolveExperienceAsync and sends one change to the
 * session. After an addition it may send a second change that clears the target from the opposite
 * list. The other helpers resolve conversation keys, notice ids, nearby objects and people,
 * throwing ApiError with a readable message when nothing, or more than one thing, matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using LibreMetaverse;
using FenraLin.Hosting;
using FenraLin.Net;

namespace FenraLin.Api
{
    public static partial class ApiCommands
    {
        /// <summary>Puts someone onto, or takes them off, one of the parcel's lists: the access
        /// list, the ban list, or the allowed / blocked experiences. An addition to the access or
        /// ban list may be timed with hours, and takes them off the other list where it can.</summary>
        private static async Task<JsonObject> ChangeLandList(ApiContext ctx, ApiArgs a)
        {
            var (h, view) = await LandViewAsync(ctx, true);
            var session = h.Session;
            // Each case yields the list to change, its opposite, the right the avatar needs, and
            // the wording for messages; both experience lists share Rights.Options as their right.
            var (list, other, may, what) = a.Need("list") switch
            {
                "allowed" => (LandList.Access, LandList.Ban, view.Rights.Allowed, "the access list"),
                "banned" => (LandList.Ban, LandList.Access, view.Rights.Banned, "the ban list"),
                "allowed_experiences" => (LandList.AllowExperience, LandList.BlockExperience, view.Rights.Options, "the allowed experiences"),
                "blocked_experiences" => (LandList.BlockExperience, LandList.AllowExperience, view.Rights.Options, "the blocked experiences"),
                _ => throw new ApiError("list is allowed, banned, allowed_experiences or blocked_experiences.")
            };
            // The estate hint is added only for the access list, and only when the parcel has no
            // region access override.
            if (!may)
                throw new ApiError("The avatar may not change " + what + " on this parcel" + (list == LandList.Access && !view.Parcel.RegionAllowAccessOverride ? " (the estate decides who may enter here)." : "."));
            // Only the access and ban lists hold people, so only they get the owner check and the
            // hours expiry.
            bool people = list is LandList.Access or LandList.Ban;

            Task<(UUID, string)> Target(string who) => people ? PersonAsync(h, who) : ResolveExperienceAsync(h, who);

            var add = a.Str("add");
            var remove = a.Str("remove");
            // Exactly one of add and remove must be given; both or neither is rejected.
            if ((add == null) == (remove == null))
                throw new ApiError("Give add or remove (one at a time).");

            if (add != null)
            {
                var (id, name) = await Target(add);
                if (people && id == view.Parcel.OwnerId)
                    throw new ApiError("The land's owner can't be put on its lists.");
                // Expiry is in Unix seconds: with hours 1.5 at time T it becomes T + 5400. It
                // stays 0 when hours is missing or the list holds experiences.
                int expires = a.Num("hours") is double hours && people
                    ? (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (long)(hours * 3600))
                    : 0;
                // One entry is added and none removed; the returned lists are the parcel's state
                // after the change.
                var (changed, error) = await session.ChangeLandListAsync(list, new[] { new LandEntry(id, expires, 0u) }, Array.Empty<UUID>(), ctx.Ct);
                if (error != null)
                    throw new ApiError("Not changed: " + error + ".");
                // Picks the opposite list out of the lists the first call returned, so the second
                // call happens only if the target really is on it.
                IReadOnlyList<LandEntry>? otherList = other switch
                {
                    LandList.Access => changed?.Allowed,
                    LandList.Ban => changed?.Banned,
                    LandList.AllowExperience => changed?.AllowedExperiences,
                    _ => changed?.BlockedExperiences
                };
                bool tookOff = false;
                // The take-off is tried only when the avatar also holds the right for the opposite
                // list; for experiences that right was already checked. A failure here is not
                // thrown; it just leaves tookOff false.
                if (otherList != null && otherList.Any(e => e.Id == id)
                    && !(other == LandList.Access && !view.Rights.Allowed) && !(other == LandList.Ban && !view.Rights.Banned))
                {
                    (changed, error) = await session.ChangeLandListAsync(other, Array.Empty<LandEntry>(), new[] { id }, ctx.Ct);
                    tookOff = error == null;
                }
                // changed may hold the second call's result, so the reply shows the state after
                // both changes.
                var result = changed == null ? new JsonObject() : await LandJson(session, changed);
                result["said"] = "Added " + name + " to " + what
                    + (expires != 0 ? $" for {a.Num("hours")} hours" : "")
                    + (tookOff ? ", and took them off the other list" : "") + ".";
                return result;
            }

            // Removal touches only the named list: no owner check and no opposite-list step.
            var (removeId, removeName) = await Target(remove!);
            var (after, failed) = await session.ChangeLandListAsync(list, Array.Empty<LandEntry>(), new[] { removeId }, ctx.Ct);
            if (failed != null)
                throw new ApiError("Not changed: " + failed + ".");
            var json = after == null ? new JsonObject() : await LandJson(session, after);
            json["said"] = $"Took {removeName} off {what}.";
            return json;
        }

        /// <summary>A conversation's title from its key: "IM - name" for an "im:" key, "Group - name"
        /// for a "group:" key of a group the avatar is in; null otherwise.</summary>
        private static async Task<string?> LogNameOf(AvatarHost h, string key)
        {
            // The text after the 3-character "im:" or 6-character "group:" prefix must parse as a
            // UUID; otherwise the key falls through to null.
            if (key.StartsWith("im:", StringComparison.Ordinal) && UUID.TryParse(key.Substring(3), out var agent))
            {
                var name = await h.Session.NameAsync(agent, false);
                return name != null ? "IM - " + name : null;
            }
            if (key.StartsWith("group:", StringComparison.Ordinal) && UUID.TryParse(key.Substring(6), out var groupId))
            {
                // Only the avatar's own groups are searched; a group not found comes back as a
                // default entry and is caught by the zero-ID check.
                var group = (await h.Session.LearnGroupsAsync()).FirstOrDefault(g => g.ID == groupId);
                return group.ID != UUID.Zero ? "Group - " + group.Name : null;
            }
            return null;
        }

        /// <summary>Reads a group notice by the id group_notices gives.</summary>
        private static async Task<GroupNoticeInfo> NoticeAsync(AvatarHost h, string which, CancellationToken ct)
        {
            // A zero UUID is rejected along with text that doesn't parse.
            if (!UUID.TryParse(which.Trim(), out var id) || id == UUID.Zero)
                throw new ApiError("\"notice\" is a notice's id from group_notices.");
            return await h.Session.ReadNoticeAsync(id, ct)
                ?? throw new ApiError("The grid didn't send that notice (is it an id from group_notices?).");
        }

        /// <summary>The object near the avatar that "object" names, by UUID or by name.</summary>
        private static async Task<(AvatarHost, SlSession, NearObject)> ObjectArgAsync(ApiContext ctx, ApiArgs a)
        {
            var h = await ctx.OnlineAsync();
            var session = await FollowAsync(h, ctx.Ct);
            var what = a.Need("object").Trim();
            // A UUID is tried first, so an object whose name parses as a UUID can't be found by
            // that name.
            if (UUID.TryParse(what, out var id))
                return (h, session, session.NearObjectById(id) ?? throw new ApiError($"No object {id} near the avatar (nearby_objects lists them)."));
            // Names must match exactly and case-sensitively; a name not yet received can't match.
            var found = session.NearbyObjects(256).Where(o => o.Name == what).ToList();
            switch (found.Count)
            {
                case 0:
                    throw new ApiError("No object called \"" + what + "\" near the avatar (names come in over a few seconds; nearby_objects lists them).");
                case 1:
                    return (h, session, found[0]);
                default:
                    // Lists at most five of the matches, each with its distance rounded to whole
                    // metres.
                    throw new ApiError($"{found.Count} objects are called \"{what}\": give one's UUID. "
                        + string.Join(", ", found.Take(5).Select(o => $"{o.Id} ({o.Distance:0} m)")));
            }
        }

        /// <summary>Finds a person by UUID or by name; several or no matches are an error.</summary>
        private static async Task<(UUID Id, string Name)> PersonAsync(AvatarHost h, string who)
        {
            who = who.Trim();
            // A zero UUID falls through to the name search. The name falls back from NameAsync to
            // KnownName to the UUID text itself.
            if (UUID.TryParse(who, out var id) && id != UUID.Zero)
                return (id, await h.Session.NameAsync(id, false) ?? h.Session.KnownName(id) ?? id.ToString());
            var (match, candidates) = await h.Chat.FindPersonAsync(who);
            // A zero key means there was no single match; candidates then says whether there were
            // several or none.
            if (match.Key != UUID.Zero)
                return (match.Key, match.Value);
            // Shows at most ten candidates as name (UUID).
            throw new ApiError(candidates.Count != 0
                ? $"\"{who}\" matches several: {string.Join(", ", candidates.Take(10).Select(kv => $"{kv.Value} ({kv.Key})"))}. Use the whole name, or a UUID."
                : "Nobody found for \"" + who + "\".");
        }
    }
}
