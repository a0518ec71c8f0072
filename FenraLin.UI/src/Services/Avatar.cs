using System;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;

namespace FenraLin.UI;

/// A logged-in account: its own connection, inventory, queue, and its own copies of the
/// spaces. One per tab.
internal sealed class Avatar
{
    /// Set whenever the Nearby mirror changes.
    public volatile bool NearDirty;
    public int NearTicks;

    public ContentsSpace Contents { get; } = new();
    public HudSpace Huds { get; } = new();
    public string Source { get; set; } = "";

    public Avatar(InventoryModel model)
    {
        Model = model;
        Queue = OpQueue.Load(model.AgentId);
        Inbox = new Inbox(model.AgentId);
        Places = new Places(model.AgentId);
        Groups = new GroupsSpace(model.AgentId);
        Friends = new FriendsSpace(model.AgentId);
        Outbox = new OutboxSpace(model.AgentId);
        Reports = new ReportsSpace(model.AgentId);
        Searches = new SearchesSpace(model.AgentId);
        Rlv = new RlvSpace(model.AgentId);
        Wearing = new WearingSpace(model.AgentId);
        Blocked = new BlockedSpace(model.AgentId);
        GridSearch = new GridSearchSpace(model.AgentId);
        Gestures = new GesturesSpace(model.AgentId);
        Cleanup = new CleanupSpace(model.AgentId);
        Nearby = new NearbySpace(model.AgentId);
        // The flag is only set here; the reader clears it.
        Nearby.Changed += () => NearDirty = true;
        Attach();
    }

    public Inbox Inbox { get; }
    public Places Places { get; }
    public GroupsSpace Groups { get; }
    public FriendsSpace Friends { get; }
    public OutboxSpace Outbox { get; }
    public ReportsSpace Reports { get; }
    public SearchesSpace Searches { get; }
    public RlvSpace Rlv { get; }
    public WearingSpace Wearing { get; }
    public BlockedSpace Blocked { get; }
    public GridSearchSpace GridSearch { get; }
    public GesturesSpace Gestures { get; }
    public CleanupSpace Cleanup { get; }
    public NearbySpace Nearby { get; }

    public IDisposable? NearFollow { get; set; }
    public SlSession? NearFollowOf { get; set; }

    /// The chat's /follow.
    public IDisposable? CmdFollow { get; set; }
    public SlSession? CmdFollowOf { get; set; }
    public DateTime CmdFollowUntil { get; set; }

    /// The chat mirror, and the host serving RLV commands for it.
    public ChatHub? Chat { get; set; }
    public AvatarHost? Host { get; set; }
    public UUID AgentId => Model.AgentId;

    public InventoryModel Model { get; private set; }
    public OpQueue Queue { get; }
    public SlSession? Session { get; set; }
    public CacheFile? Cache { get; set; }
    public bool Online => Session?.Online == true;

    /// <summary>
    /// Replace must re-run Attach, or the new model has no virtual folder hooks.
    /// </summary>
    public void Replace(InventoryModel model)
    {
        Model = model;
        Attach();
    }

    /// Wire the model's hooks to THIS avatar's spaces. Run again after Replace().
    private void Attach()
    {
        // The queue is captured once; Replace keeps the same queue, so the lambdas stay valid
        // across a model swap.
        var q = Queue;
        // Cleanup is rebuilt against the current model each time Attach runs; entries whose items
        // are gone are dropped only while online.
        Cleanup.Set(Model, Online);

        // Virtual folders come from the queue first; what the server owns is only asked
        // when there is a server.
        Model.VirtualFolders = id =>
        {
            // A folder the queue knows wins over the server spaces, even when online.
            if (q.VirtualFolder(id) is { } f) return f;
            // Offline, Contents and Huds are never consulted and an unknown id gives null.
            return !Online ? null : Contents.Find(id) ?? Huds.Find(id);
        };
        // Offline only what the cache can answer for is shown.
        Model.VirtualRoots = () =>
        {
            // Offline the list holds only spaces with cached or local data; Reports and Searches
            // are always shown.
            if (!Online)
            {
                var offline = new System.Collections.Generic.List<InvFolder>();
                if (Outbox.Count > 0) offline.Add(Outbox.Folder);
                if (Friends.HasCache) offline.Add(Friends.Folder);
                if (Groups.HasCache) offline.Add(Groups.Folder);
                if (Wearing.Folder.Items.Count > 0) offline.Add(Wearing.Folder);
                if (Cleanup.Count > 0) offline.Add(Cleanup.Folder);
                offline.Add(Reports.Folder);
                offline.Add(Searches.Folder);
                return offline;
            }
            // Session is non-null here because Online was true; if the session drops between the
            // two reads this dereference can throw.
            var rlv = Session!.Rlv;
            var roots = new System.Collections.Generic.List<InvFolder>
                { Inbox.Folder, Wearing.Folder, Gestures.Folder };
            if (Outbox.Count > 0) roots.Add(Outbox.Folder);
            roots.Add(Friends.Folder);
            roots.Add(Groups.Folder);
            roots.Add(Blocked.Folder);
            // Places is hidden while RLV hides location, and Rlv only appears when RLV is enabled.
            if (!rlv.HidesLocation) roots.Add(Places.Folder);
            roots.Add(Nearby.Folder);
            roots.Add(GridSearch.Folder);
            if (rlv.Enabled) roots.Add(Rlv.Folder);
            if (Cleanup.Count > 0) roots.Add(Cleanup.Folder);
            roots.Add(Reports.Folder);
            roots.Add(Searches.Folder);
            return roots;
        };
    }

}
