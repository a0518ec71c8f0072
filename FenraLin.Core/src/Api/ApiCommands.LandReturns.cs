/*
 * Three command handlers each take the call context and an argument bag and answer with a JSON
 * object whose "said" text reports the outcome. Returning land objects works in one of two modes:
 * a whole category (the parcel owner's, the group's or everyone else's), or a single owner found
 * by UUID or by name among the owners the region lists. Picks are either made fresh or re-saved
 * from one the avatar already has, with every missing field falling back to that pick and then to
 * where the avatar stands. Gestures are found by name, path or UUID and switched only when their
 * active state differs from the one asked for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using LibreMetaverse;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;

namespace FenraLin.Api;

/// <summary>
/// Commands that return objects from land, make or save picks and turn gestures
/// on and off.
/// </summary>
public static partial class ApiCommands
{
    /// <summary>Returns a land parcel's objects, or one owner's, by kind of owner.</summary>
    public static async Task<JsonObject> ReturnLandObjectsAsync(ApiContext ctx,ApiArgs a)
    {
        var (av,land)=await LandViewAsync(ctx,false);
        SlSession s=av.Session;
        LandParcel p=land.Parcel;
        string whose=a.Str("whose"),ownerWho=a.Str("owner");
        // The comparison is true when both arguments are given or both are missing, so exactly one
        // of them must be set.
        if ((whose is null)==(ownerWho is null))
            throw new ApiError("Give whose (owner, group or others), or owner.");
        if (whose is not null)
        {
            // Each category brings its return kind, the permission that guards it, the wording for
            // messages and the parcel's prim count for that category.
            var (kind,allowed,who,count)=whose switch
            {
                "owner"=>(ObjectReturnType.Owner,land.Rights.ReturnOwner,"the land owner's",p.OwnerPrims),
                "group"=>(ObjectReturnType.Group,land.Rights.ReturnGroup,"the group's",p.GroupPrims),
                "others"=>(ObjectReturnType.Other,land.Rights.ReturnOther,"everyone else's",p.OtherPrims),
                _=>throw new ApiError("whose is owner, group or others.")
            };
            if (!allowed)
                throw new ApiError("The avatar may not return "+who
                                   +" objects on this parcel.");
            // With a count of zero, no return request is sent to the region.
            if (count==0)return new JsonObject{["said"]=
                $"There are none of {who} objects on {p.Name} to return."};
            // No owner list is passed, because the return kind alone picks the objects.
            s.ReturnLandObjects(p.LocalId,kind,null);
            return new JsonObject{["said"]=
                $"Returned {who} objects on {p.Name} ({count} prims) to their owners."};
        }
        List<LandObjectOwner> owners=await s.LandObjectOwnersAsync(ctx.Ct)
            ?? throw new ApiError("The region didn't list who has objects here.");
        LandObjectOwner? one;
        // ownerWho is non-null here because of the check at the top; text that doesn't parse as a
        // UUID is matched against owner names.
        if (!UUID.TryParse(ownerWho.Trim(),out UUID oid))
        {
            List<(LandObjectOwner Owner,string Name)> named=[];
            foreach (LandObjectOwner o in owners)
                named.Add((o,await s.NameAsync(o.Id,o.IsGroup)??""));
            List<(LandObjectOwner Owner,string Name)> match
                =[.. named.Where(m=>Matches(m.Name,ownerWho))];
            // Only if no name matches is the UUID's text tried, so a name match always wins.
            if (match.Count==0)match=[.. named.Where(m=>Matches(m.Owner.Id.ToString(),ownerWho))];
            if (match.Count>1)
                throw new ApiError("Several owners match: "
                                   +string.Join(", ",match.Select(m=>m.Name))+".");
            // With no match at all this leaves null, which the check below turns into an error.
            one=match.Count==1 ? match[0].Owner : null;
        }
        else one=owners.FirstOrDefault(o=>o.Id==oid);
        if (one is null)
            throw new ApiError("Nobody by that has objects on this parcel"
                               +" (land with owners lists them).");
        // The owner check comes first: an owner equal to the parcel owner needs the owner right; a
        // group equal to the parcel group needs the group right; anyone else needs the others
        // right.
        if (!(one.Id==p.OwnerId ? land.Rights.ReturnOwner
              : one.IsGroup && one.Id==p.GroupId ? land.Rights.ReturnGroup
              : land.Rights.ReturnOther))
            throw new ApiError("The avatar may not return that owner's objects on this parcel.");
        s.ReturnLandObjects(p.LocalId,ObjectReturnType.List,[one.Id]);
        // Falls back to the UUID text when no name comes back.
        string who1=await s.NameAsync(one.Id,one.IsGroup)??one.Id.ToString();
        return new JsonObject{["said"]=
            $"Returned {who1}'s objects on {p.Name} ({one.Count} prims) to them."};
    }

    /// <summary>Makes a pick of where the avatar is, or saves one of its own.</summary>
    public static async Task<JsonObject> SetLandPickAsync(ApiContext ctx,ApiArgs a)
    {
        AvatarHost av=await ctx.OnlineAsync();
        SlSession s=av.Session;
        PickInfo? placed=null;
        string raw=a.Str("pick")!;
        // An empty or missing pick argument means a new pick rather than one being re-saved.
        if (raw is not null && raw.Length>0)
        {
            (UUID id,string _)=await OwnPickAsync(av,raw);
            PickInfo moved=await s.PickAsync(s.AgentId,id,ctx.Ct)
                       ?? throw new ApiError("The grid didn't send that pick.");
            placed=moved;
        }
        // The name falls back from the argument to the existing pick's name, then to the parcel
        // name, and to the region name when the parcel name is empty or missing.
        string name=a.Str("name")??placed?.Name
                    ??(string.IsNullOrEmpty(s.CurrentParcel?.Name)?
                       s.RegionName:s.CurrentParcel.Name);
        string desc=a.Str("description")??placed?.Description??"";
        UUID shot=PictureArg(av,a,"snapshot")??placed?.Snapshot??UUID.Zero;
        // A null placed pick is passed through, which is how a new pick is told apart from a
        // re-save; a non-null result is an error text.
        string? error=await s.SavePickAsync(placed,name,desc,shot,ctx.Ct);
        if (error is not null)throw new ApiError("Pick: "+error+".");
        return new JsonObject{["said"]=placed is not null
            ?$"Saved the pick \"{name}\"."
            :$"Made the pick \"{name}\" here."};
    }

    /// <summary>Turns a gesture on or off by name, by path or by UUID.</summary>
    public static async Task<JsonObject> GestureAsync(ApiContext ctx,ApiArgs a)
    {
        var (av,m,_)=await InventoryAsync(ctx);
        SlSession s=av.Session;
        bool on=a.Bool("on") ?? throw new ApiError("\"on\" is needed: true or false.");
        string what=a.Need("gesture").Trim();
        List<InvItem> found;
        // Text with a slash or a valid UUID skips the name search, leaving the list empty so
        // ItemAt resolves it; the lock guards enumeration of the shared item map.
        lock(m)found=what.Contains('/') || UUID.TryParse(what,out _) ? [] :
            [.. m.Items.Values.Where(i=>i.Type=="gesture" && Matches(i.Name,what))];
        if (found.Count>1)
        {
            List<InvItem> worn=[.. found.Where(i=>s.IsGestureActive(i.Id))];
            // Turning off with two gestures called "wave", where only one is active, resolves to
            // the active one; turning on stays ambiguous.
            if (!on && worn.Count==1)found=worn;
            else throw new ApiError(found.Count+" gestures are called \""+what
                                    +"\": use the path or UUID.");
        }
        InvItem it=found.Count==1 ? found[0] : ItemAt(m,what);
        if (it.Type!="gesture")
            throw new ApiError("\""+it.Name+"\" isn't a gesture.");
        // A gesture already in the wanted state returns early without a request.
        if (s.IsGestureActive(it.Id)==on)
            return new JsonObject{["said"]=it.Name+" is already "+(on?"on":"off")+"."};
        await s.SetGestureActiveAsync(it.Id,it.AssetId,on);
        // The trigger is looked up only when turning on, and stays null if the gesture's asset
        // isn't known.
        string? trigger=on ? s.KnownGesture(it.AssetId)?.Trigger?.Trim() : null;
        return new JsonObject{["said"]=it.Name+": "+(on?"on":"off")+"."
            +(string.IsNullOrEmpty(trigger)?"":" Saying "+trigger+" in local chat runs it."),
            ["trigger"]=string.IsNullOrEmpty(trigger)?(JsonNode?)null:trigger};
    }
}
