using System;
using System.Net.NetworkInformation;
using LibreMetaverse;
namespace FenraLin.Net{public sealed record LandRegion(string Name,string Type,SimAccess Rating,RegionFlags Flags,UUID OwnerId,bool EstateManager){public bool BlocksResale=>(Flags&RegionFlags.BlockLandResell)!=0;public bool AllowsParcelChanges=>(Flags&RegionFlags.AllowParcelChanges)!=0;public bool BlocksSearch=>(Flags&RegionFlags.BlockParcelSearch)!=0;public bool AllowsDamage=>(Flags&RegionFlags.AllowDamage)!=0;}}
