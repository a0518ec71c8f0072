/*
 * Holds one land parcel's land, media, access and prim-count state, parsed from a ParcelProperties
 * event map and turned back into an update map. FromEvent takes the first entry of each block
 * array through First and decodes flag values with U32. SetOptions, SetAccess and SetSound change
 * Flags through Set, plus a few boolean properties. ToUpdate then writes the editable fields, with
 * flags as four big-endian bytes from Bytes. LandingBearing turns UserLookAt into degrees: look-at
 * (0,1,0) gives 0 and (1,0,0) gives 90.
 */
using System;
using System.Text.Json;
using LibreMetaverse;
using StructuredData = LibreMetaverse.StructuredData;

namespace FenraLin.Net
{
    /// <summary>
    /// A land parcel and its ACL/media/prim state.
    /// </summary>
    public sealed class LandParcel
    {
        /// <summary>
        /// Raw integer copied from ParcelData; ToUpdate does not send it back.
        /// </summary>
        public int RequestResult { get; init; }

        // --- land data ---
        public int SequenceId { get; init; }
        /// <summary>
        /// The one init-only land field that ToUpdate writes, as local_id.
        /// </summary>
        public int LocalId { get; init; }
        public int Area { get; init; }
        /// <summary>
        /// Compared with UUID.Zero by IsPublic.
        /// </summary>
        public UUID OwnerId { get; init; }
        public bool IsGroupOwned { get; init; }
        /// <summary>
        /// Settable, unlike OwnerId, and written back as group_id.
        /// </summary>
        public UUID GroupId { get; set; }
        public int Status { get; init; }
        /// <summary>
        /// Bit set of ParcelFlags values, decoded by U32 from ParcelData's ParcelFlags. Has, Set
        /// and the three Set* methods read and change it, and ToUpdate encodes it with Bytes.
        /// </summary>
        public uint Flags { get; set; }
        public int SalePrice { get; set; }
        public UUID AuthBuyerId { get; set; }
        public int ClaimDate { get; init; }
        public int AuctionId { get; init; }
        public int Category { get; set; }
        public UUID SnapshotId { get; set; }
        public Vector3 UserLocation { get; set; }
        public Vector3 UserLookAt { get; set; }
        public int LandingType { get; set; }
        public string Name { get; set; } = "";
        public string Desc { get; set; } = "";

        // --- media data ---
        public int MediaWidth { get; set; }
        public int MediaHeight { get; set; }
        public bool MediaAutoScale { get; set; }
        public bool MediaLoop { get; set; }
        public UUID MediaId { get; set; }
        /// <summary>
        /// Read from ParcelData, not from the MediaData block.
        /// </summary>
        public string MusicUrl { get; set; } = "";
        public string MediaUrl { get; set; } = "";
        /// <summary>
        /// Comes from the MediaLinkSharing block; it stays empty when that block is absent.
        /// </summary>
        public string MediaCurrentUrl { get; set; } = "";
        public bool MediaAllowNavigate { get; set; }
        public bool MediaPreventCameraZoom { get; set; }
        public float MediaUrlTimeout { get; set; }
        /// <summary>
        /// FromEvent sets this when the ParcelExtendedFlags block has a nonzero Flags value;
        /// SetSound overwrites it.
        /// </summary>
        public bool ObscureMoap { get; set; }
        public string MediaDesc { get; set; } = "";
        public string MediaType { get; set; } = "";

        // --- pass data ---
        public int PassPrice { get; set; }
        /// <summary>
        /// Read as a real and narrowed to float, then sent back as a real.
        /// </summary>
        public float PassHours { get; set; }

        /// <summary>Default true: FromEvent keeps true when the new-style limit data is absent.</summary>
        public bool SeeAvs { get; set; } = true;
        /// <summary>
        /// Defaults to true, as SeeAvs does, for events without the new limit data.
        /// </summary>
        public bool AnyAvSounds { get; set; } = true;
        /// <summary>
        /// SetSound forces this true whenever AnyAvSounds is true.
        /// </summary>
        public bool GroupAvSounds { get; set; } = true;

        // --- land limit data ---
        public bool HaveNewLimitData { get; init; }
        public int MaxPrims { get; init; }
        public int TotalPrims { get; init; }
        public int OwnerPrims { get; init; }
        public int GroupPrims { get; init; }
        public int OtherPrims { get; init; }
        public int SelectedPrims { get; init; }
        public int SimWideMaxPrims { get; init; }
        public int SimWideTotalPrims { get; init; }
        /// <summary>
        /// 1 when ParcelData has no ParcelPrimBonus key, so a missing bonus leaves prim counts
        /// unscaled.
        /// </summary>
        public float PrimBonus { get; init; } = 1f;
        public int OtherCleanTime { get; set; }

        // --- region info ---
        public bool RegionPushOverride { get; init; }
        public bool RegionDenyAnonymous { get; init; }
        public bool RegionDenyAgeUnverified { get; init; }
        /// <summary>
        /// Defaults to true, matching FromEvent's fallback when RegionAllowAccessBlock is absent.
        /// </summary>
        public bool RegionAllowAccessOverride { get; init; } = true;

        /// <summary>
        /// True if any bit of flag is set, so a mask with several bits passes when one of them is
        /// on; with Flags 0b0110, Has(0b0010) is true.
        /// </summary>
        public bool Has(uint flag) => (Flags & flag) != 0;
        /// <summary>
        /// Sets or clears every bit of flag and leaves the others alone; with Flags 0b0101,
        /// Set(0b0100, false) gives 0b0001.
        /// </summary>
        public void Set(uint flag, bool on) => Flags = on ? Flags | flag : Flags & ~flag;

        /// <summary>
        /// A parcel counts as public only when its owner is the zero UUID.
        /// </summary>
        public bool IsPublic => OwnerId == UUID.Zero;
        public bool ForSale => Has((uint)ParcelFlags.ForSale);

        /// <summary>
        /// Every field is a value type or a string, so the member-wise clone can be edited without
        /// touching the original.
        /// </summary>
        public LandParcel Copy() => (LandParcel)MemberwiseClone();

        /// <summary>Parse a ParcelProperties event; null when the required ParcelData block is absent.</summary>
        public static LandParcel? FromEvent(StructuredData.OSDMap body)
        {
            // ParcelData holds nearly every field, so without it there is nothing to build.
            var pd = First(body, "ParcelData");
            if (pd == null) return null;
            var media = First(body, "MediaData");
            // Optional blocks can be null; the initializer below then falls back to per-field
            // defaults.
            var mediaLink = First(body, "MediaLinkSharing");
            var age = First(body, "AgeVerificationBlock");
            var access = First(body, "RegionAllowAccessBlock");
            var xflags = First(body, "ParcelExtendedFlags");

            // All three keys must be present. If any is missing, all three avatar flags come out
            // true, whatever values the present keys hold.
            bool newData = pd.ContainsKey("SeeAVs") && pd.ContainsKey("AnyAVSounds") && pd.ContainsKey("GroupAVSounds");

            // The media block's fallbacks are not uniform: MediaLoop defaults to true while width,
            // height and strings default to 0 or empty.
            return new LandParcel
            {
                RequestResult = pd["RequestResult"].AsInteger(),
                SequenceId = pd["SequenceID"].AsInteger(),
                LocalId = pd["LocalID"].AsInteger(),
                Name = pd["Name"].AsString(),
                Desc = pd["Desc"].AsString(),
                Area = pd["Area"].AsInteger(),
                OwnerId = pd["OwnerID"].AsUUID(),
                IsGroupOwned = pd["IsGroupOwned"].AsBoolean(),
                GroupId = pd["GroupID"].AsUUID(),
                Status = pd["Status"].AsInteger(),
                Flags = U32(pd["ParcelFlags"]),
                SalePrice = pd["SalePrice"].AsInteger(),
                AuthBuyerId = pd["AuthBuyerID"].AsUUID(),
                ClaimDate = pd["ClaimDate"].AsInteger(),
                AuctionId = pd["AuctionID"].AsInteger(),
                Category = pd["Category"].AsInteger(),
                SnapshotId = pd["SnapshotID"].AsUUID(),
                UserLocation = pd["UserLocation"].AsVector3(),
                UserLookAt = pd["UserLookAt"].AsVector3(),
                LandingType = pd["LandingType"].AsInteger(),
                MusicUrl = pd["MusicURL"].AsString(),
                MediaUrl = pd["MediaURL"].AsString(),
                MediaId = pd["MediaID"].AsUUID(),
                MediaAutoScale = pd["MediaAutoScale"].AsBoolean(),

                MediaDesc = media?["MediaDesc"].AsString() ?? "",
                MediaType = media?["MediaType"].AsString() ?? "",
                MediaWidth = media?["MediaWidth"].AsInteger() ?? 0,
                MediaHeight = media?["MediaHeight"].AsInteger() ?? 0,
                MediaLoop = media?["MediaLoop"].AsBoolean() ?? true,

                MediaCurrentUrl = mediaLink?["MediaCurrentURL"].AsString() ?? "",
                MediaAllowNavigate = mediaLink?["MediaAllowNavigate"].AsBoolean() ?? false,
                MediaPreventCameraZoom = mediaLink?["MediaPreventCameraZoom"].AsBoolean() ?? false,
                MediaUrlTimeout = (float)(mediaLink?["MediaURLTimeout"].AsReal() ?? 0),

                ObscureMoap = xflags != null && U32(xflags["Flags"]) != 0,

                PassPrice = pd["PassPrice"].AsInteger(),
                PassHours = (float)pd["PassHours"].AsReal(),

                SeeAvs = !newData || pd["SeeAVs"].AsBoolean(),
                AnyAvSounds = !newData || pd["AnyAVSounds"].AsBoolean(),
                GroupAvSounds = !newData || pd["GroupAVSounds"].AsBoolean(),

                HaveNewLimitData = newData,
                MaxPrims = pd["MaxPrims"].AsInteger(),
                TotalPrims = pd["TotalPrims"].AsInteger(),
                OwnerPrims = pd["OwnerPrims"].AsInteger(),
                GroupPrims = pd["GroupPrims"].AsInteger(),
                OtherPrims = pd["OtherPrims"].AsInteger(),
                SelectedPrims = pd["SelectedPrims"].AsInteger(),
                SimWideMaxPrims = pd["SimWideMaxPrims"].AsInteger(),
                SimWideTotalPrims = pd["SimWideTotalPrims"].AsInteger(),
                PrimBonus = pd.ContainsKey("ParcelPrimBonus") ? (float)pd["ParcelPrimBonus"].AsReal() : 1f,
                OtherCleanTime = pd["OtherCleanTime"].AsInteger(),

                RegionPushOverride = pd["RegionPushOverride"].AsBoolean(),
                RegionDenyAnonymous = pd["RegionDenyAnonymous"].AsBoolean(),
                RegionDenyAgeUnverified = age?["RegionDenyAgeUnverified"].AsBoolean() ?? false,
                RegionAllowAccessOverride = access?["RegionAllowAccessOverride"].AsBoolean() ?? true,
            };
        }

        /// <summary>event["block"][0] for a block array, null when absent.</summary>
        private static StructuredData.OSDMap? First(StructuredData.OSDMap body, string block)
            => body.TryGetValue(block, out var v) && v is StructuredData.OSDArray { Count: > 0 } a
               && a[0] is StructuredData.OSDMap m ? m : null;

        /// <summary>
        /// Example: a binary of bytes 00 00 01 02 gives 258. A binary of any other length goes
        /// through AsUInteger like a non-binary value.
        /// </summary>
        internal static uint U32(StructuredData.OSD v)
            // Flags may arrive as a 4-byte big-endian binary
            => v is StructuredData.OSDBinary o && o.AsBinary() is { Length: 4 } b
               ? (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3]
               : v.AsUInteger();

        /// <summary>
        /// The inverse of U32's binary path; 258 becomes 00 00 01 02, most significant byte first.
        /// </summary>
        private static StructuredData.OSD Bytes(uint v) => StructuredData.OSD.FromBinary(
            [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v]);

        /// <summary>
        /// Encodes a vector as an array of three reals in X, Y, Z order.
        /// </summary>
        private static StructuredData.OSD Vector(Vector3 v) => new StructuredData.OSDArray { StructuredData.OSD.FromReal(v.X), StructuredData.OSD.FromReal(v.Y), StructuredData.OSD.FromReal(v.Z) };

        /// <summary>
        /// Declare every field this object holds, to cancel changes by other users.
        /// </summary>
        public StructuredData.OSDMap ToUpdate() => new StructuredData.OSDMap
        {
            ["flags"] = Bytes(1u),
            ["local_id"] = StructuredData.OSD.FromInteger(LocalId),
            ["parcel_flags"] = Bytes(Flags),
            ["sale_price"] = StructuredData.OSD.FromInteger(SalePrice),
            ["name"] = StructuredData.OSD.FromString(Name),
            ["description"] = StructuredData.OSD.FromString(Desc),
            ["music_url"] = StructuredData.OSD.FromString(MusicUrl),
            ["media_url"] = StructuredData.OSD.FromString(MediaUrl),
            ["media_desc"] = StructuredData.OSD.FromString(MediaDesc),
            ["media_type"] = StructuredData.OSD.FromString(MediaType),
            ["media_width"] = StructuredData.OSD.FromInteger(MediaWidth),
            ["media_height"] = StructuredData.OSD.FromInteger(MediaHeight),
            ["auto_scale"] = StructuredData.OSD.FromInteger(MediaAutoScale ? 1 : 0),
            ["media_loop"] = StructuredData.OSD.FromInteger(MediaLoop ? 1 : 0),
            ["media_current_url"] = StructuredData.OSD.FromString(MediaCurrentUrl),
            ["obscure_media"] = StructuredData.OSD.FromBoolean(false),
            ["obscure_music"] = StructuredData.OSD.FromBoolean(false),
            ["media_id"] = StructuredData.OSD.FromUUID(MediaId),
            ["media_allow_navigate"] = StructuredData.OSD.FromInteger(MediaAllowNavigate ? 1 : 0),
            ["media_prevent_camera_zoom"] = StructuredData.OSD.FromInteger(MediaPreventCameraZoom ? 1 : 0),
            ["media_url_timeout"] = StructuredData.OSD.FromReal(MediaUrlTimeout),
            ["group_id"] = StructuredData.OSD.FromUUID(GroupId),
            ["pass_price"] = StructuredData.OSD.FromInteger(PassPrice),
            ["pass_hours"] = StructuredData.OSD.FromReal(PassHours),
            ["category"] = StructuredData.OSD.FromInteger(Category),
            ["auth_buyer_id"] = StructuredData.OSD.FromUUID(AuthBuyerId),
            ["snapshot_id"] = StructuredData.OSD.FromUUID(SnapshotId),
            ["user_location"] = Vector(UserLocation),
            ["user_look_at"] = Vector(UserLookAt),
            ["landing_type"] = StructuredData.OSD.FromInteger(LandingType),
            ["see_avs"] = StructuredData.OSD.FromBoolean(SeeAvs),
            ["group_av_sounds"] = StructuredData.OSD.FromBoolean(GroupAvSounds),
            ["any_av_sounds"] = StructuredData.OSD.FromBoolean(AnyAvSounds),
            ["obscure_moap"] = StructuredData.OSD.FromBoolean(ObscureMoap),
        };

        /// <summary>
        /// Each group flag is forced on when its everyone flag is on. Terraform and publish are
        /// always cleared, landmarks always allowed, and damage is the inverse of safe.
        /// </summary>
        public void SetOptions(bool build, bool groupBuild, bool objectEntry, bool groupObjectEntry, bool safe, bool fly,
            bool scripts, bool groupScripts, bool pushRestricted)
        {
            // Only Flags changes here; nothing is sent until ToUpdate is built and delivered.
            Set((uint)ParcelFlags.CreateObjects, build);
            Set((uint)ParcelFlags.CreateGroupObjects, groupBuild || build);
            Set((uint)ParcelFlags.AllowAPrimitiveEntry, objectEntry);
            Set((uint)ParcelFlags.AllowGroupObjectEntry, groupObjectEntry || objectEntry);
            Set((uint)ParcelFlags.AllowTerraform, false);
            Set((uint)ParcelFlags.AllowDamage, !safe);
            Set((uint)ParcelFlags.AllowFly, fly);
            Set((uint)ParcelFlags.AllowLandmark, true);
            Set((uint)ParcelFlags.AllowGroupScripts, groupScripts || scripts);
            Set((uint)ParcelFlags.AllowOtherScripts, scripts);
            Set((uint)ParcelFlags.AllowPublish, false);
            Set((uint)ParcelFlags.RestrictPushObject, pushRestricted);
        }

        /// <summary>
        /// The access list is used only when entry is not open to everyone, and the pass list only
        /// in that case and when passes is true. The payment-info and age deny flags apply only
        /// when everyone is true. The ban list is always on.
        /// </summary>
        public void SetAccess(bool everyone, bool group, bool paymentInfo, bool ageVerified, bool passes)
        {
            Set((uint)ParcelFlags.UseAccessGroup, group);
            Set((uint)ParcelFlags.UseAccessList, !everyone);
            Set((uint)ParcelFlags.UsePassList, !everyone && passes);
            Set((uint)ParcelFlags.UseBanList, true);
            Set((uint)ParcelFlags.DenyAnonymous, everyone && paymentInfo);
            Set((uint)ParcelFlags.DenyAgeUnverified, everyone && ageVerified);
        }

        /// <summary>
        /// The estate voice channel flag is the inverse of voiceLocal. GroupAvSounds is the OR of
        /// both sound arguments, so allowing everyone implies allowing the group.
        /// </summary>
        public void SetSound(bool soundsLocal, bool voice, bool voiceLocal, bool anyAvSounds, bool groupAvSounds, bool obscureMoap)
        {
            Set((uint)ParcelFlags.AllowVoiceChat, voice);
            Set((uint)ParcelFlags.UseEstateVoiceChan, !voiceLocal);
            Set((uint)ParcelFlags.SoundLocal, soundsLocal);
            AnyAvSounds = anyAvSounds;
            GroupAvSounds = anyAvSounds | groupAvSounds;
            ObscureMoap = obscureMoap;
        }

        /// <summary>
        /// Bearing of the landing look-at direction in whole degrees, 0-359.
        /// </summary>
        public int LandingBearing
            => (int)(((uint)((Math.Atan2(UserLookAt.Y, -UserLookAt.X) + Math.Tau) * 180
                 / Math.PI + 0.5) - 90u) % 360u);
    }
}
