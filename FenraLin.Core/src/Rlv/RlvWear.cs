/*
 * Turns RLV wear and detach commands, and picks in the inventory, into a WearPlan of changes and
 * refusals, working only on copies of what is worn. Plan and PlanPicked each build a fresh
 * Planner, which copies the current attachments and worn wearables and precomputes which #RLV
 * folder paths the attachthis, attachallthis, detachthis and detachallthis restrictions lock, plus
 * their _except paths. Run and Picked then go through the wear and take-off helpers, which check
 * the locks before recording a change. Each helper updates the copied lists, so later steps in the
 * same plan see earlier ones. Every blocked item or folder adds a readable reason to Refused.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Text.RegularExpressions;
using LibreMetaverse;
using FenraLin.Model;

namespace FenraLin.Rlv;

public static class RlvWear{
    /// <summary>
    /// Each name listed here has a case in Planner.Run; any other behaviour reaching Run falls
    /// through the switch and yields an empty plan.
    /// </summary>
    public static bool IsWearingCommand(string behaviour)=>behaviour is "attach" or "detach" or "attachover" or "attachthis" or "detachthis" or
        "attachoverorreplace" or "attachall" or "detachall" or "remattach" or "remoutfit" or "attachallover" or "attachallthis" or
        "detachallthis" or "attachalloverorreplace" or "attachthisover" or "attachallthisover" or "detachme";
    /// <summary>The worn-item equivalent of a server "@command:option=force" name.</summary>
    public static WearPlan Plan(InventoryModel m,RlvEngine rlv,RlvContext ctx,string behaviour,string option){
        // A Planner is used once: it changes its own copies of the worn lists while planning, so
        // each call gets a new one.
        var p=new Planner(m,rlv,ctx);return p.Run(behaviour,option);
    }
    /// <summary>The same for what's picked in the inventory, carried out as the given action (to the given
    /// attach point, if any).</summary>
    public static WearPlan PlanPicked(InventoryModel m,RlvEngine rlv,RlvContext ctx,IEnumerable<InvEntry> picked,WearAction action,int point=0){
        var p=new Planner(m,rlv,ctx);return p.Picked(picked,action,point);
    }

    sealed class Planner{
        /// <summary>
        /// _attached and _wearables start as copies of the current state and are edited as changes
        /// are planned, so a later step sees an earlier step's attach or take-off.
        /// </summary>
        readonly InventoryModel _m;readonly RlvEngine _rlv;readonly RlvContext _ctx;
        readonly List<RlvAttachment> _attached;
        /// <summary>
        /// Each entry pairs a worn item with its layer type, the low byte of the item's Flags.
        /// </summary>
        readonly List<(InvItem,int)> _wearables;
        readonly InvFolder? _root;
        readonly WearPlan _plan=new();

        /// <summary>
        /// These sets hold folder paths relative to #RLV, as PathOf builds them; "" stands for #RLV
        /// itself.
        /// </summary>
        readonly HashSet<string> _attachThis=new(),_attachAll=new(),_detachThis=new(),_detachAll=new(),_except=new(),_exceptDetach=new();

        public Planner(InventoryModel m,RlvEngine rlv,RlvContext ctx){
            _m=m;_rlv=rlv;_ctx=ctx;
            _attached=ctx.Attachments.ToList();
            _wearables=RlvShared.WornWearables(m);
            _root=RlvShared.Root(m);
            // Locked folders come from each restriction's option values and from every source
            // holding it: an empty option resolves to the folder holding that source's own
            // attachment.
            foreach(var (set,bev)in new[]{(_attachThis,"attachthis"),(_attachAll,"attachallthis"),(_detachThis,"detachthis"),(_detachAll,"detachallthis")}){
                foreach(var o in rlv.OptionsOf(bev))foreach(var f in ThisFolders(o,null))set.Add(PathOf(f));
                foreach(var s in rlv.SourcesWith(bev)){var a=rlv.AttachmentOf?.Invoke(s);if(a!=null)foreach(var f in ThisFolders("",a))set.Add(PathOf(f));}
            }
            foreach(var k in new[]{"attachthis_except","attachallthis_except","detachthis_except","detachallthis_except"})
                foreach(var o in rlv.OptionsOf(k))(k.StartsWith("attach",StringComparison.Ordinal)?_except:_exceptDetach).Add(o.Trim('/'));
        }

        public WearPlan Run(string behaviour,string option){
            switch(behaviour){
                // The flags come from the name: "attachallover" gives all=true and over=true,
                // while "attachoverorreplace" ends in "replace", so over is false and it replaces
                // like plain attach.
                case "attach" or "attachoverorreplace" or "attachover" or "attachall" or "attachallover" or "attachalloverorreplace":
                    var found=RlvShared.Find(_m,option);
                    // A missing #RLV root refuses the command even when a folder was found.
                    if(found==null||_root==null)_plan.Refused.Add($"no #RLV folder \"{option}\"");
                    else WearFolder(found,behaviour.StartsWith("attachall",StringComparison.Ordinal),behaviour.EndsWith("over",StringComparison.Ordinal));
                    break;
                case "attachthis" or "attachallthis" or "attachthisover" or "attachallthisover":
                    foreach(var f in ThisFolders(option,_ctx.Caller))WearFolder(f,behaviour.StartsWith("attachall",StringComparison.Ordinal),behaviour.EndsWith("over",StringComparison.Ordinal));
                    break;
                case "detachme":
                    // With no calling attachment, detachme plans nothing.
                    if(_ctx.Caller!=null)TakeOffAttachment(_ctx.Caller);
                    break;
                case "detach" or "remattach":
                    // Each loop snapshots its list with ToList, because TakeOffAttachment removes
                    // entries from _attached while the loop runs.
                    if(option.Length==0){foreach(var a in _attached.ToList())TakeOffAttachment(a);}
                    else{
                        // The option is tried as an attach point, then as an object UUID, and only
                        // then as a folder name; the folder fallback applies to detach and not to
                        // remattach.
                        var p=RlvCommands.PointNumber(option);
                        if(p>0){foreach(var a in _attached.Where(a=>a.Point==p).ToList())TakeOffAttachment(a);}
                        else if(UUID.TryParse(option,out var obj)){foreach(var a in _attached.Where(a=>a.Object==obj).ToList())TakeOffAttachment(a);}
                        else if(behaviour=="detach"&&RlvShared.Find(_m,option)is{}named){TakeOffFolder(named,false);}
                        else _plan.Refused.Add($"nothing called \"{option}\"");
                    }
                    break;
                case "detachall":
                    if(RlvShared.Find(_m,option)is{}target)TakeOffFolder(target,true);
                    else _plan.Refused.Add($"no #RLV folder \"{option}\"");
                    break;
                case "detachthis" or "detachallthis":
                    foreach(var fd in ThisFolders(option,_ctx.Caller))TakeOffFolder(fd,behaviour=="detachallthis");
                    break;
                case "remoutfit":
                    // Without an option only clothing is taken off; body parts are reached only
                    // through a layer name, and WhyNotOff then refuses them.
                    IEnumerable<(InvItem,int)> todo=option.Length!=0?_wearables:_wearables.Where(w=>w.Item1.Type=="clothing");
                    if(option.Length>0){
                        // An unknown layer refuses the command, and the break returns the plan
                        // with only that refusal.
                        if(!RlvCommands.LayerType.TryGetValue(option.ToLowerInvariant(),out var t)){_plan.Refused.Add($"no layer \"{option}\"");break;}
                        todo=todo.Where(w=>w.Item2==t);
                    }
                    foreach(var(i,t)in todo.ToList())TakeOffWearable(i,t);
                    break;
            }
            return _plan;
        }

        /// <summary>What's picked in the inventory list, carried out as the given action.</summary>
        public WearPlan Picked(IEnumerable<InvEntry> picked,WearAction action,int point=0){
            // What's picked: items, or — for a folder — the things inside it, links followed.
            var items=new List<InvItem>();
            // Links are resolved to their targets, and a picked folder contributes the items of
            // its whole subtree, skipping subfolders whose names start with '.'.
            foreach(var e in picked){
                if(e is InvItem item){var o=Resolve(item);if(o!=null)items.Add(o);}
                else if(e is InvFolder f)
                foreach(var(folder,_)in Walk(f,true,false))foreach(var i in folder.Items){var o=Resolve(i);if(o!=null)items.Add(o);}
            }
            // Only clothing, body parts and objects are kept, once each by id.
            items=items.Where(i=>IsWearable(i)||IsAttachable(i)).DistinctBy(i=>i.Id).ToList();
            if(action==WearAction.TakeOff){
                // The current outfit folder is the first non-library folder whose preferred type
                // is "current".
                var current=_m.Folders.Values.FirstOrDefault(f=>f.PreferredType=="current"&&!f.IsLibrary);
                foreach(var i in items){
                    var w=_wearables.FirstOrDefault(w=>w.Item1.Id==i.Id);
                    if(w.Item1!=null)TakeOffWearable(w.Item1,w.Item2);
                    var on=_attached.Where(a=>a.Item==i.Id).ToList();
                    foreach(var a in on)TakeOffAttachment(a);
                    // an object linked in the current outfit but not seen attached is taken off all the same:
                    if(on.Count==0&&i.Type=="object"&&current!=null&&current.Items.Any(l=>l.IsLink&&l.AssetId==i.Id))
                        TakeOffAttachment(new RlvAttachment(UUID.Zero,i.Id,0));
                }
                return _plan;
            }
            if(action==WearAction.ReplaceOutfit){
                var keep=items.Select(i=>i.Id).ToHashSet();
                // Body parts stay on here, since only clothing is removed.
                foreach(var(i,t)in _wearables.Where(w=>w.Item1.Type=="clothing"&&!keep.Contains(w.Item1.Id)).ToList())TakeOffWearable(i,t);
                var bringing=items.Where(IsAttachable).Select(i=>i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // What comes off: everything not being brought, except HUDs — unless something of the same name
                // is being brought to replace it.
                foreach(var a in _attached.Where(a=>!keep.Contains(a.Item)&&(!IsHudPoint(a.Point)||_m.Items.TryGetValue(a.Item,out var o)&&bringing.Contains(o.Name))).ToList())
                    TakeOffAttachment(a);
            }
            bool add=action==WearAction.Add;
            // used tracks which layers (types ≥ 0) and points (stored as -point) have had their
            // first item: with any action other than Add, the first item for a slot replaces and
            // the rest add. Two shirts picked give replace, then add.
            var used=new HashSet<int>();
            foreach(var i in items){
                // Body parts always replace.
                if(IsWearable(i))WearWearable(i,i.Type=="bodypart"||!add&&used.Add((int)i.Flags&0xff));
                else if(point>0)Attach(i,point,!add&&used.Add(-point));
                else Attach(i,0,false);
            }
            return _plan;
        }

        /// <summary>
        /// The option names worn things whose parent folders are returned: empty means the caller's
        /// item, then an object UUID, an attach point or a layer name is tried in turn. A folder
        /// name returns that folder directly, without the #RLV filter applied below.
        /// </summary>
        List<InvFolder>ThisFolders(string option,RlvAttachment? caller){
            var objs=new List<UUID>();
            if(option.Length==0){if(caller!=null)objs.Add(caller.Item);}
            else if(UUID.TryParse(option,out var obj))objs.AddRange(_attached.Where(a=>a.Object==obj).Select(a=>a.Item));
            else if(RlvCommands.PointNumber(option)is>0 and int p)objs.AddRange(_attached.Where(a=>a.Point==p).Select(a=>a.Item));
            else if(RlvCommands.LayerType.TryGetValue(option.ToLowerInvariant(),out var t))objs.AddRange(_wearables.Where(w=>w.Item2==t).Select(w=>w.Item1.Id));
            else if(RlvShared.Find(_m,option)is{}folder)return new(){folder};
            // Items missing from the inventory and parent folders outside #RLV are dropped, and a
            // folder holding several matches appears once.
            return objs.Select(i=>_m.Items.TryGetValue(i,out var it)?_m.FindFolder(it.ParentId):null)
                .OfType<InvFolder>().Where(InRlv).Distinct().ToList();
        }

        /// <summary>
        /// With no #RLV root the loop never finds a match, so no folder counts as inside #RLV.
        /// </summary>
        bool InRlv(InvFolder f){for(var c=(InvFolder?)f;c!=null;c=_m.FindFolder(c.ParentId))if(c==_root)return true;return false;}

        /// <summary>
        /// The path stops below the root: #RLV/Outfits/Red gives "Outfits/Red", and #RLV itself
        /// gives "".
        /// </summary>
        string PathOf(InvFolder f){
            var parts=new List<string>();
            for(var c=f;c!=null&&c!=_root;c=_m.FindFolder(c.ParentId))parts.Add(c.Name);
            parts.Reverse();return string.Join('/',parts);
        }
        /// <summary>
        /// Yields the folder first, then, when all is set, each subfolder depth-first, skipping
        /// names starting with '.'. A '+' name switches over on for that subtree, so its contents
        /// are added rather than replacing.
        /// </summary>
        static IEnumerable<(InvFolder,bool)>Walk(InvFolder folder,bool all,bool over){
            yield return(folder,over);
            if(!all)yield break;
            foreach(var c in folder.Folders.Where(f=>!f.Name.StartsWith('.')))foreach(var w in Walk(c,true,over||c.Name.StartsWith('+')))yield return w;
        }

        /// <summary>
        /// A link whose target isn't in the loaded inventory resolves to null, and callers skip it.
        /// </summary>
        InvItem?Resolve(InvItem i)=>i.IsLink?_m.Items.GetValueOrDefault(i.AssetId):i;
        static bool IsWearable(InvItem i)=>i.Type is "clothing" or "bodypart";
        static bool IsAttachable(InvItem i)=>i.Type=="object";
        static readonly Regex PointInName=new(@"\(([^()]+)\)",RegexOptions.Compiled);
        /// <summary>
        /// The first parenthesised part of the name that RlvCommands.PointNumber maps to a positive
        /// number wins; 0 means no point named.
        /// </summary>
        static int PointFrom(string name){foreach(Match m in PointInName.Matches(name)){var p=RlvCommands.PointNumber(m.Groups[1].Value);if(p>0)return p;}return 0;}
        /// <summary>
        /// Reverse lookup of a layer name by type, or "?" when no name maps to that type.
        /// </summary>
        static string LayerName(int type)=>RlvCommands.LayerType.FirstOrDefault(kv=>kv.Value==type).Key??"?";

        /// <summary>
        /// A locked folder is skipped, but Walk still yields its subfolders, and each of them is
        /// checked on its own.
        /// </summary>
        void WearFolder(InvFolder folder,bool all,bool over){
            foreach(var(f,ov)in Walk(folder,all,over)){
                var lock_=FolderLocked(f,true);
                if(lock_!=null){_plan.Refused.Add($"{PathOf(f)}: {lock_}");continue;}
                // An object's own name point takes precedence, and the folder's name point is the
                // fallback.
                int folderPoint=PointFrom(f.Name);
                foreach(var fi in f.Items){
                    var i=Resolve(fi);if(i==null)continue;
                    // "...over" adds rather than replaces; body parts replace anyway
                    if(IsWearable(i))WearWearable(i,!ov||i.Type=="bodypart");
                    else if(IsAttachable(i)){var p=PointFrom(i.Name);Attach(i,p>0?p:folderPoint,!ov);}
                }
            }
        }

        void WearWearable(InvItem item,bool replace){
            int type=(int)item.Flags&0xff;
            var lname=LayerName(type);
            // Already-worn items are left as they are, with no change or refusal.
            if(_wearables.Any(w=>w.Item1.Id==item.Id))return;
            if(_rlv.Has("addoutfit")||_rlv.HasRule("addoutfit:"+lname)){_plan.Refused.Add($"{item.Name}: wearing {lname} is locked");return;}
            var lock_=SharedLock(item,true);
            if(lock_!=null){_plan.Refused.Add($"{item.Name}: {lock_}");return;}
            // Replacing is all-or-nothing: if any item worn on that layer can't come off, the new
            // item is refused and nothing is removed.
            if(replace){
                var old=_wearables.Where(w=>w.Item2==type).ToList();
                foreach(var(i,_)in old){
                    var why=WhyNotOff(i,type,item.Type=="bodypart");
                    if(why!=null){_plan.Refused.Add($"{item.Name}: can't replace {i.Name} ({why})");return;}
                }
                foreach(var(i,t)in old){_plan.Changes.Add(new(i,false,0,false));_wearables.Remove((i,t));}
            }
            // The new item joins _wearables, so a later item of the same layer in this plan
            // replaces or skips it.
            _plan.Changes.Add(new(item,true,0,replace));_wearables.Add((item,type));
        }

        void Attach(InvItem item,int point,bool replace){
            if(_attached.Any(a=>a.Item==item.Id))return;
            // RlvCommands.Points is indexed directly here, so a positive point is expected to be
            // within its range.
            var pname=point>0?RlvCommands.Points[point]:"";
            if(_rlv.Has("addattach")||(point>0&&_rlv.HasRule("addattach:"+pname))){_plan.Refused.Add($"{item.Name}: attaching"+(point>0?" to "+pname:"")+" is locked");return;}
            if(point==0&&_rlv.Has("defaultwear")){_plan.Refused.Add($"{item.Name}: attaching without a point is locked");return;}
            // A detach lock on the point also blocks attaching to it.
            if(point>0&&_rlv.HasRule("detach:"+pname)){_plan.Refused.Add($"{item.Name}: {pname} is locked");return;}
            var lock_=SharedLock(item,true);
            if(lock_!=null){_plan.Refused.Add($"{item.Name}: {lock_}");return;}
            // Only an explicit point replaces; point 0 always adds.
            if(replace&&point>0){
                var old=_attached.Where(a=>a.Point==point).ToList();
                foreach(var a in old){var why=WhyNotDetach(a);if(why!=null){_plan.Refused.Add($"{item.Name}: can't replace what's on {pname} ({why})");return;}}
                foreach(var a in old){
                    if(_m.Items.TryGetValue(a.Item,out var oldItem))_plan.Changes.Add(new(oldItem,false,a.Point,false));
                    _attached.Remove(a);
                }
            }
            _plan.Changes.Add(new(item,true,point,replace));
            // The planned attachment is recorded with a zero object id, so later checks in this
            // plan find it; WhyNotDetach's object lock never applies to it.
            _attached.Add(new(UUID.Zero,item.Id,point));
        }

        /// <summary>
        /// Anything from the folders that is worn, as a wearable or as an attachment, is taken off;
        /// a locked folder is refused while Walk continues into its subfolders.
        /// </summary>
        void TakeOffFolder(InvFolder folder,bool all){
            foreach(var(f,_)in Walk(folder,all,false)){
                var lock_=FolderLocked(f,false);
                if(lock_!=null){_plan.Refused.Add($"{PathOf(f)}: {lock_}");continue;}
                foreach(var fi in f.Items){
                    var item=Resolve(fi);if(item==null)continue;
                    var w=_wearables.FirstOrDefault(w=>w.Item1.Id==item.Id);
                    if(w.Item1!=null)TakeOffWearable(w.Item1,w.Item2);
                    foreach(var a in _attached.Where(a=>a.Item==item.Id).ToList())TakeOffAttachment(a);
                }
            }
        }

        void TakeOffAttachment(RlvAttachment a){
            // An attachment whose item isn't in the inventory is refused under its object id,
            // since no name is known.
            if(!_m.Items.TryGetValue(a.Item,out var item)){_plan.Refused.Add($"{a.Object}: not in your inventory here");return;}
            var why=WhyNotDetach(a);
            if(why!=null){_plan.Refused.Add($"{item.Name}: {why}");return;}
            _plan.Changes.Add(new(item,false,a.Point,false));_attached.Remove(a);
        }

        void TakeOffWearable(InvItem item,int type){
            var why=WhyNotOff(item,type);
            if(why!=null){_plan.Refused.Add($"{item.Name}: {why}");return;}
            _plan.Changes.Add(new(item,false,0,false));
            _wearables.RemoveAll(w=>w.Item1.Id==item.Id);
        }

        // Why a worn thing can't be taken off — null if it can.
        string? WhyNotDetach(RlvAttachment a){
            // Out-of-range points get an empty name, which skips the point-specific rules.
            var pname=a.Point>0&&a.Point<RlvCommands.Points.Length?RlvCommands.Points[a.Point]:"";
            if(a.Object!=UUID.Zero&&_rlv.ObjectLocked(a.Object))return "it's locked on (@detach)";
            if(_rlv.Has("remattach")||(pname.Length>0&&(_rlv.HasRule("remattach:"+pname)||_rlv.HasRule("detach:"+pname))))return (pname.Length>0?pname:"detaching")+" is locked";
            if(_m.Items.TryGetValue(a.Item,out var item)){
                var lock_=SharedLock(item,false);if(lock_!=null)return lock_;
                if(_m.FindFolder(item.ParentId)is{}f){lock_=FolderLocked(f,false);if(lock_!=null)return lock_;}
            }
            return null;
        }

        /// <summary>
        /// replacing is true only when WearWearable swaps one body part for another, the one case
        /// where a body part may come off.
        /// </summary>
        string? WhyNotOff(InvItem item,int type,bool replacing=false){
            if(item.Type=="bodypart"&&!replacing)return "body parts can only be replaced";
            var label=LayerName(type);
            if(_rlv.Has("remoutfit")||_rlv.HasRule("remoutfit:"+label))return $"taking off {label} is locked";
            var lock_=SharedLock(item,false);if(lock_!=null)return lock_;
            if(_m.FindFolder(item.ParentId)is{}f){lock_=FolderLocked(f,false);if(lock_!=null)return lock_;}
            return null;
        }

        /// <summary>
        /// Items in a folder under #RLV are governed by sharedwear or sharedunwear, and all others
        /// by unsharedwear or unsharedunwear.
        /// </summary>
        string? SharedLock(InvItem item,bool wear){
            bool inside=_m.FindFolder(item.ParentId) is {} f && InRlv(f);
            var bev=(inside?"shared":"unshared")+(wear?"wear":"unwear");
            return _rlv.Has(bev)?((wear?"wearing":"taking off")+" things "+(inside?"in":"outside")+" #RLV is locked"):null;
        }

        /// <summary>
        /// An exception on the folder's exact path wins first; then a "this" lock must name the
        /// folder itself. An "all" lock on the folder or any ancestor up to #RLV also applies:
        /// detachallthis on "Outfits" locks "Outfits/Red" unless "Outfits/Red" is a detach
        /// exception.
        /// </summary>
        string? FolderLocked(InvFolder f,bool attach){
            if(!InRlv(f))return null;
            var path=PathOf(f);
            if((attach?_except:_exceptDetach).Contains(path))return null;
            var (this_,all)=attach?(_attachThis,_attachAll):(_detachThis,_detachAll);
            if(this_.Contains(path))return $"the folder {(path.Length>0?path:"#RLV")} is locked";
            for(var fd=f;fd!=null&&InRlv(fd);fd=_m.FindFolder(fd.ParentId)){
                var p=PathOf(fd);if(all.Contains(p))return $"the folder {(p.Length>0?p:"#RLV")} is locked";
            }
            return null;
        }
    }

    /// <summary>
    /// Points 31 to 38 count as HUD points; ReplaceOutfit leaves attachments there on unless one is
    /// being replaced by name.
    /// </summary>
    public static bool IsHudPoint(int point)=>point is >= 31 and <= 38;
}
