/*
 * Carries out four API commands for an online avatar: changing the current parcel's settings,
 * teleporting, touching an object and sending a report. Each command reads its ApiArgs, throws
 * ApiError with a readable message when something is refused or fails, and returns a JsonObject
 * whose "said" entry reports the outcome. UpdateLand checks every requested setting against the
 * parcel's LandRights before anything is sent. It then sends one parcel edit through
 * UpdateLandAsync and, separately, an auto-return change. TeleportCmd decides whether the target
 * is home, a place id, a landmark or a SLURL, and checks RlvBlocks with the matching restriction
 * name before each kind of teleport.
 */
using System.Text.Json.Nodes;
using LibreMetaverse;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.Api;

/// <summary>The land, teleport, touch and report commands.</summary>
public static partial class ApiCommands
{
    public static async Task<JsonObject> UpdateLand(ApiContext ctx, ApiArgs a)
    {
        (AvatarHost host, LandView land) = await LandViewAsync(ctx, false);
        SlSession session = host.Session;
        LandRights rights = land.Rights;
        // Every refused topic is collected here, so one error can name all of them instead of
        // stopping at the first.
        List<string> refused = [];
        // True when the caller supplied at least one of the keys, whatever its value, so giving a
        // key with a false value still counts as asking to change it.
        bool Given(params string[] keys) => keys.Any(k => a.Has(k));
        void Check(bool allowed, string topic, string why)
        {
            if (!allowed) refused.Add($"{topic} ({why})");
        }

        // Each Check passes when the avatar holds the right or none of that topic's keys were
        // given; for example, giving "name" without the Identity right adds "name, description,
        // snapshot or mature (needs the right to change the land's identity)".
        Check(rights.Identity || !Given("name", "description", "snapshot", "mature"),
              "name, description, snapshot or mature", "needs the right to change the land's identity");
        Check(rights.SetGroup || !Given("group"), "group", "only on the avatar's own land");
        Check(rights.Search || !Given("show_in_search", "category"),
              "show in search or category", "needs the right to list the land in search, and a region that allows it");
        Check(rights.Landing || !Given("landing", "landing_point"), "landing", "needs the right to set the landing point");
        Check(rights.Options || !Given("build", "group_build", "object_entry", "group_object_entry", "safe", "fly", "scripts", "group_scripts", "no_push", "see_avatars", "avatar_sounds"),
              "options", "needs the right to change the land's options");
        Check(rights.Media || !Given("music_url", "sounds_local", "voice", "voice_local", "obscure_moap", "media_url", "media_type", "media_description", "media_texture", "media_width", "media_height", "media_auto_scale", "media_loop"),
              "media or sound", "needs the right to change the land's media");
        // The reason text depends on RegionAllowAccessOverride: when it is false, the estate
        // decides who may enter the parcel.
        Check(rights.Allowed || !Given("everyone", "group_access", "payment_info", "age_verified", "passes", "pass_price", "pass_hours"),
              "access", land.Parcel.RegionAllowAccessOverride ? "needs the right to say who may enter" : "the estate decides who may enter here");
        Check(rights.AnyReturn || !Given("auto_return"), "auto-return", "needs the right to return objects here");
        // Thrown before anything is sent, so a request with any refused topic changes nothing on
        // the parcel.
        if (refused.Count > 0)
            throw new ApiError("Not allowed on this parcel: " + string.Join("; ", refused) + ".");

        // Only applies when turning listing on for a parcel that is not yet listed; if
        // ShowDirectory is already set, the money permission is not needed.
        if (a.Bool("show_in_search") == true && !land.Parcel.Has(PF.ShowDirectory) && !ctx.Grant.Allows("money"))
            throw new ApiError("Showing the land in search costs L$30 a week, so it also needs the L$ permission (Preferences → API).");

        LandParcel parcel = land.Parcel;
        // Without HaveNewLimitData the parcel offers no fields for these two settings, so asking
        // for either one is rejected up front.
        if (!parcel.HaveNewLimitData && Given("see_avatars", "avatar_sounds"))
            throw new ApiError("This region doesn't take see_avatars or avatar_sounds.");
        // Only refuses turning scripts off when they are currently on and the region allows
        // damage; asking for false when the flag is already clear passes.
        if ((a.Bool("scripts") == false && parcel.Has(PF.AllowOtherScripts) && land.Region.AllowsDamage)
             || (a.Bool("group_scripts") == false && parcel.Has(PF.AllowGroupScripts) && land.Region.AllowsDamage))
            throw new ApiError("Damage is allowed in this region, so scripts can't be turned off here (the region keeps them running).");

        UUID? group = null;
        string? groupName = a.Str("group");
        // A missing or empty name leaves group null, so the parcel's group stays as it is.
        if (!string.IsNullOrEmpty(groupName))
            (group, _) = await GroupAsync(host, groupName);

        UUID? snapshot = Uuid(a, "snapshot"), texture = Uuid(a, "media_texture");
        int? category = null;
        string? cat = a.Str("category");
        if (cat != null)
        {
            // Null entries in LandCategories.Names are skipped, and the match ignores case. The
            // index found becomes the numeric Category, so a match on the third name sends 2.
            int index = Array.FindIndex(LandCategories.Names, c => c is not null
                && string.Equals(c, cat, StringComparison.OrdinalIgnoreCase));
            if (index < 0) throw new ApiError($"\"{cat}\" isn't a category: {string.Join(", ", LandCategories.Names)}.");
            category = index;
        }
        // Maps the word to LandingType: blocked 0, point 1, anywhere 2; a missing key leaves the
        // landing type unchanged.
        int? landing = a.Str("landing") switch
        {
            null => null, "blocked" => 0, "point" => 1, "anywhere" => 2,
            _ => throw new ApiError($"landing is blocked, point or anywhere, not \"{a.Str("landing")}\".")
        };
        string? point = a.Str("landing_point");
        if (point is not (null or "here" or "clear")) throw new ApiError("landing_point is \"here\" or \"clear\".");
        string? avatarSounds = a.Str("avatar_sounds");
        if (avatarSounds is not (null or "everyone" or "group" or "none"))
            throw new ApiError("avatar_sounds is everyone, group or none.");
        (Vector3 hereAt, Vector3 hereLook) = session.LandingHere();

        // Any given key other than auto_return, including one this method never reads, triggers
        // the parcel edit; a request with only auto_return skips it.
        bool describeChanged = a.Raw.Select(kv => kv.Key).Any(k => k != "auto_return");
        // Starts as the parcel already known, so a later auto-return reply that comes back null
        // still leaves a parcel to report.
        LandParcel? after = land.Parcel;
        if (describeChanged)
        {
            (LandParcel? changed, string? failure) = await session.UpdateLandAsync(p =>
            {
                // What isn't given stays as the parcel has it; the flags go through the parcel's own
                // setters, as About Land's pages send them.
                if (a.Str("name") is { } name) p.Name = name;
                if (a.Str("description") is { } description) p.Desc = description;
                if (snapshot is { } shot) p.SnapshotId = shot;
                if (group.HasValue) p.GroupId = group.Value;
                if (a.Bool("show_in_search") is { } listed) p.Set(PF.ShowDirectory, listed);
                if (a.Bool("mature") is { } mature) p.Set(PF.MaturePublish, mature);
                if (category != null) p.Category = category.Value;
                if (landing != null) p.LandingType = landing.Value;
                if (point != null)
                {
                    // "here" uses the session's current landing position and look direction;
                    // "clear" sets both vectors to zero.
                    p.UserLocation = point == "here" ? hereAt : Vector3.Zero;
                    p.UserLookAt = point == "here" ? hereLook : Vector3.Zero;
                }
                // SetOptions takes all nine flags at once, so each one not given is refilled from
                // the parcel's current flag. Note that safe is the inverse of AllowDamage.
                if (Given("build", "group_build", "object_entry", "group_object_entry", "safe", "fly", "scripts", "group_scripts", "no_push"))
                    p.SetOptions(a.Bool("build") ?? p.Has(PF.CreateObjects), a.Bool("group_build") ?? p.Has(PF.CreateGroupObjects),
                        a.Bool("object_entry") ?? p.Has(PF.AllowAllObjectEntry), a.Bool("group_object_entry") ?? p.Has(PF.AllowGroupObjectEntry),
                        a.Bool("safe") ?? !p.Has(PF.AllowDamage), a.Bool("fly") ?? p.Has(PF.AllowFly),
                        a.Bool("scripts") ?? p.Has(PF.AllowOtherScripts), a.Bool("group_scripts") ?? p.Has(PF.AllowGroupScripts),
                        a.Bool("no_push") ?? p.Has(PF.RestrictPushObject));
                if (a.Bool("see_avatars") is { } see) p.SeeAvs = see;
                if (a.Str("music_url") is { } music) p.MusicUrl = music.Trim();
                // For avatar_sounds, "everyone" sends any true and group true, "group" sends any
                // false and group true, and "none" sends both false. voice_local is the inverse of
                // UseEstateVoiceChan.
                if (Given("sounds_local", "voice", "voice_local", "avatar_sounds", "obscure_moap"))
                    p.SetSound(a.Bool("sounds_local") ?? p.Has(PF.SoundLocal), a.Bool("voice") ?? p.Has(PF.AllowVoiceChat),
                        a.Bool("voice_local") ?? !p.Has(PF.UseEstateVoiceChan),
                        avatarSounds == null ? p.AnyAvSounds : avatarSounds == "everyone",
                        avatarSounds == null ? p.GroupAvSounds : avatarSounds != "none",
                        a.Bool("obscure_moap") ?? p.ObscureMoap);
                if (a.Str("media_url") is { } mediaUrl) p.MediaUrl = mediaUrl.Trim();
                if (a.Str("media_type") is { } mediaType) p.MediaType = mediaType;
                if (a.Str("media_description") is { } mediaDesc) p.MediaDesc = mediaDesc;
                if (texture is { } mediaTexture) p.MediaId = mediaTexture;
                if (a.Int("media_width") is { } width) p.MediaWidth = (int)width;
                if (a.Int("media_height") is { } height) p.MediaHeight = (int)height;
                if (a.Bool("media_auto_scale") is { } scale) p.MediaAutoScale = scale;
                if (a.Bool("media_loop") is { } loop) p.MediaLoop = loop;
                // SetAccess also takes every flag at once. "everyone" is the inverse of
                // UseAccessList, so true clears the access list flag.
                if (Given("everyone", "group_access", "payment_info", "age_verified", "passes"))
                    p.SetAccess(a.Bool("everyone") ?? !p.Has(PF.UseAccessList), a.Bool("group_access") ?? p.Has(PF.UseAccessGroup),
                        a.Bool("payment_info") ?? p.Has(PF.DenyAnonymous), a.Bool("age_verified") ?? p.Has(PF.DenyAgeUnverified),
                        a.Bool("passes") ?? p.Has(PF.UsePassList));
                if (a.Int("pass_price") is { } passPrice) p.PassPrice = (int)passPrice;
                if (a.Num("pass_hours") is { } passHours) p.PassHours = (float)passHours;
                if (a.Int("sale_price") is { } salePrice) p.SalePrice = (int)salePrice;
            }, ctx.Ct);
            // A reported failure stops the command before auto-return is tried.
            if (failure != null) throw new ApiError($"Not changed: {failure}.");
            // UpdateLandAsync may return no parcel even without a failure; that null reaches the
            // check below unless auto-return supplies one.
            after = changed;
        }
        // Negative seconds are clamped to 0. A null reply keeps the parcel from the edit step, or
        // the original one.
        if (a.Int("auto_return") is { } sec)
            after = await session.SetLandAutoReturnAsync((int)Math.Max(0, sec), ctx.Ct) ?? after;

        if (after == null)
            return new JsonObject { ["said"] = "Sent; the region didn't tell the parcel back, so look again with land." };
        // Prefers the session's current land view. Without one, it reuses the earlier view with
        // only the parcel swapped for the returned one.
        LandView next = session.LandViewNow() ?? land with { Parcel = after };
        JsonObject evidence = await LandJson(session, next);
        evidence["said"] = $"Changed {after.Name}; above is the parcel as the region tells it now (it keeps what it doesn't allow as it was).";
        return evidence;
    }

    public static async Task<JsonObject> TeleportCmd(ApiContext ctx, ApiArgs a)
    {
        // Each branch below sets both moved and failure, and the result is checked once at the
        // end.
        AvatarHost host = await ctx.OnlineAsync();
        SlSession session = host.Session;
        string to = a.Need("to").Trim();
        bool moved;
        string? failure;
        // "home" is matched without regard to case, so a landmark or region called Home can't be
        // reached by that bare name.
        if (to.Equals("home", StringComparison.OrdinalIgnoreCase))
        {
            string? blocked = RlvBlocks(session, "tploc", "Teleporting home");
            if (blocked != null) throw new ApiError(blocked);
            (moved, failure) = await session.GoHomeAsync();
        }
        else if (UUID.TryParse(to, out UUID place) && place != UUID.Zero)
        {
            string? blocked = RlvBlocks(session, "tploc", "Teleporting to a location");
            if (blocked != null) throw new ApiError(blocked);
            // A non-zero id is resolved to a parcel's location first. If the grid has no answer
            // for it, the command stops here.
            ParcelInfo? info = await session.PlaceInfoAsync(place, ctx.Ct)
                ?? throw new ApiError("The grid didn't say where that place is (is it a place's id from find_place?).");
            // A target in the avatar's current region must also pass the "tplocal" restriction,
            // besides "tploc".
            if (string.Equals(SlSession.SlurlOf(info.Value).Region, session.RegionName, StringComparison.OrdinalIgnoreCase)
                && RlvBlocks(session, "tplocal", "Teleporting within the region") is { } local)
                throw new ApiError(local);
            (moved, failure) = await session.TeleportAsync(SlSession.SlurlOf(info.Value), SlSession.RegionHandleOf(info.Value));
        }
        else
        {
            Slurl? slurl = Slurl.TryParse(to);
            // A string that parses as a SLURL and contains a slash or space is never looked up as
            // a landmark. A single word is tried as a landmark even if it also parses, and the
            // landmark wins below.
            InvItem? landmark = slurl != null && (to.Contains('/') || to.Contains(' ')) ? null : LandmarkNamed(host, to);
            if (slurl == null && landmark == null)
                throw new ApiError($"\"{to}\" isn't a SLURL, region or landmark name.");
            if (landmark != null)
            {
                string? blocked = RlvBlocks(session, "tplm", "Teleporting to landmarks");
                if (blocked != null) throw new ApiError(blocked);
                (moved, failure) = await session.TeleportToLandmarkAsync(landmark.AssetId, landmark.Name);
            }
            else
            {
                string? blocked = RlvBlocks(session, "tploc", "Teleporting to a location");
                if (blocked != null) throw new ApiError(blocked);
                if (string.Equals(slurl!.Region, session.RegionName, StringComparison.OrdinalIgnoreCase))
                {
                    string? local = RlvBlocks(session, "tplocal", "Teleporting within the region");
                    if (local != null) throw new ApiError(local);
                }
                (moved, failure) = await session.TeleportAsync(slurl!, 0);
            }
        }
        // Covers every branch; failure is whatever text the session returned with the unsuccessful
        // result.
        if (!moved) throw new ApiError($"Teleport failed: {failure}.");
        return new JsonObject { ["said"] = $"Arrived in {session.RegionName}.", ["region"] = session.RegionName };
    }

    public static async Task<JsonObject> Touch(ApiContext ctx, ApiArgs a)
    {
        // Only fetched early when the target parses as an id, since the worn-object lookup needs a
        // session.
        SlSession? session = null;
        string target = a.Need("object").Trim();

        // A worn attachment is taken by its id, anywhere. Anything else by what can be seen.
        bool wornAttach = UUID.TryParse(target, out UUID id);
        if (wornAttach)
            session = (await ctx.OnlineAsync()).Session;
        // An id that matches no worn object falls through to the ordinary object lookup below.
        if (wornAttach && session!.WornObject(id) is { } worn)
        {
            (UUID avatar, WornThing thing) = worn;
            string? touchNote = session.TouchWorn(avatar, thing);
            if (touchNote != null) throw new ApiError($"Not touched: {touchNote}.");
            // Falls back to the raw avatar id when the session knows no name for the wearer.
            return new JsonObject { ["said"] = $"Touched {thing.Name}, worn by {session.Shown(avatar, session.KnownName(avatar) ?? avatar.ToString())}." };
        }

        // Finding objects by what can be seen is left to ObjectArgAsync, which also supplies the
        // session the touch is sent through.
        var (_, letSession, near) = await ObjectArgAsync(ctx, a);
        session = letSession;
        string? touchFailure = session.TouchObject(near);
        if (touchFailure != null) throw new ApiError($"Not touched: {touchFailure}.");
        return new JsonObject { ["said"] = $"Touched {near.Name}." };
    }

    public static async Task<JsonObject> Report(ApiContext ctx, ApiArgs a)
    {
        string text = a.Need("text");
        // Defaults to "Bug" when no category is given; the check is case sensitive, so "bug" is
        // rejected.
        string category = a.Str("category") ?? "Bug";
        if (category is not ("Bug" or "Complaint" or "Abuse" or "Feedback"))
            throw new ApiError("category is Bug, Complaint, Abuse or Feedback.");
        (bool sent, string? failure) = await (await ctx.OnlineAsync()).Session.ReportAsync(category, text);
        if (!sent) throw new ApiError($"The report wasn't sent: {failure}.");
        return new JsonObject { ["said"] = "Sent to the grid's abuse desk; it may take a while to look at." };
    }
}
