using LibreMetaverse;

namespace FenraLin.Net;

public sealed partial class SlSession : IDisposable
{
    // ---------------- Wear an outfit plan (additive) -----------------
    /// <summary>
    /// Additive: takes off first, then attaches objects (with the plan's
    /// Replace flag) and links every worn item into Current Outfit. A rebake
    /// starts when any non-object item changed.
    /// </summary>
    public async Task<string> ApplyWearAsync(
        FenraLin.Rlv.WearPlan plan,
        FenraLin.Model.InventoryModel model, CancellationToken ct = default)
    {
        FenraLin.Model.InvFolder? cof;
        Dictionary<UUID, List<UUID>> linkItem;
        // Snapshot under the model lock, so the wear steps never touch model collections unlocked.
        // Links are keyed by the asset they point to, so an item's id finds every link to it.
        lock (model)
        {
            cof = model.Folders.Values.FirstOrDefault(
                f => f.PreferredType == "current" && !f.IsLibrary);
            linkItem = cof?.Items.Where(i => i.IsLink)
                .GroupBy(i => i.AssetId)
                .ToDictionary(g => g.Key, g => g.Select(i => i.Id).ToList())
                ?? new Dictionary<UUID, List<UUID>>();
        }
        // Nothing is detached or attached when there is no Current Outfit folder.
        if (cof == null) return "no Current Outfit folder";

        // Only what the region confirms of this wear is counted in the answer.
        Interlocked.Exchange(ref _wornAcks, 0);
        Interlocked.Exchange(ref _offAcks, 0);
        var unlink = new List<UUID>();
        var slow = new List<string>();
        bool needRebake = false;
        int on = 0, off = 0;

        // Off first.
        foreach (var c in plan.Changes.Where(c => !c.On))
        {
            if (c.Item.Type == "object") Client.Appearance.Detach(c.Item.Id);
            else needRebake = true;
            // An item may have several links or none; none adds nothing.
            unlink.AddRange(linkItem.GetValueOrDefault(c.Item.Id) ?? new());
            off++;
        }
        if (unlink.Count > 0)
        {
            // Removals run before any attach, so a replaced item's link is gone before the new
            // links arrive. CancellationToken.None means ct cannot cut this step short.
            await TimedAsync(() => Client.Inventory.RemoveItemsAsync(
                            unlink, CancellationToken.None),
                        "unlinking").ConfigureAwait(false);
        }
        foreach (var c in plan.Changes.Where(c => c.On))
        {
            var i = c.Item;
            if (i.Type == "object")
            {
                var perms = new Permissions(i.BaseMask, i.EveryoneMask,
                    i.GroupMask, i.NextOwnerMask, i.OwnerMask);
                Client.Appearance.Attach(i.Id, AgentId, i.Name, i.Desc,
                    perms, i.Flags, (AttachmentPoint)(byte)c.Point, c.Replace);
            }
            else
            {
                needRebake = true;
            }
            // Every worn item, objects included, gets a link, which is why "on" counts toward the
            // expected version.
            await TimedAsync(() => Client.Inventory.CreateLinkAsync(
                cof.Id, ToLibre(i), CancellationToken.None),
                "linking").ConfigureAwait(false);
            on++;
        }
        if (needRebake)
        {
            int v;
            lock (model) v = cof.Version;
            // The expected version counts one bump per removed link and one per added link, so
            // version 10 with 2 links removed and 3 items worn gives 15; an unknown version of -1
            // gives 0.
            StartRebake(model, cof,
                v == -1 ? 0 : v + unlink.Count + on);
        }
        return $"{on} on{WearAckSuffix(true)}, {off} off{WearAckSuffix(false)}" +
               (needRebake ? ", rebaking" : "") +
               (slow.Count > 0 ? $" (slow: {string.Join(", ", slow)})" : "");
    }

    // ---------------- Buy-and-deliver (additive core) -----------------
    /// <summary>
    /// Buys the object, then waits up to 20 seconds for either a delivery
    /// or a grid alert that explains a refusal. With no reply in time the
    /// folder the goods would land in (the root folder for a contents sale,
    /// the objects folder otherwise) goes to Delivered, and the result
    /// carries no reason.
    /// </summary>
    public async Task<(bool ok, string reason)> BuyObjectAsync(
        NearObject o, UUID objectsFolder, UUID rootFolder, CancellationToken ct = default)
    {
        if (WhyNoBuy() is { } why) return (false, why);

        // Continuations run asynchronously, so the event thread does not run the rest of this
        // method.
        var done = new TaskCompletionSource<(bool, string)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Any delivery completes the wait, not only one from this object.
        Action<IReadOnlyCollection<UUID>> onGave = _ =>
            done.TrySetResult((true, ""));
        Action<string> onAlert = m =>
        {
            if (NoTransactionReason(m) is { } why) done.TrySetResult((false, why));
        };
        // Subscribe before sending the purchase so a quick delivery or alert is not missed.
        InventoryDelivered += onGave;
        GridAlert += onAlert;
        try
        {
            var err = BuyObject(o, objectsFolder, rootFolder);
            if (err != null) return (false, err);
            // Cancelling ct ends the delay early, which takes the no-reply path below.
            var winner = await Task.WhenAny(done.Task,
                Task.Delay(TimeSpan.FromSeconds(20), ct)).ConfigureAwait(false);
            // Reading Result cannot block here because this task has finished.
            if (winner == done.Task) return done.Task.Result;
            Delivered(new[] { (o.Facts?.SaleType == SaleType.Contents)
                ? rootFolder : objectsFolder });
            // A null reason marks "no reply in time", unlike a refusal, which has text.
            return (false, null!);
        }
        finally { InventoryDelivered -= onGave; GridAlert -= onAlert; }
    }

    // ---------------- Folder version -----------------------------------
    /// <summary>
    /// Fetches a folder's contents and reads its version from the inventory
    /// store; null when the folder is unknown, has no version yet, or the
    /// fetch failed without being cancelled.
    /// </summary>
    public async Task<int?> FreshFolderVersionAsync(UUID folder, CancellationToken ct)
    {
        try
        {
            await Client.Inventory.RequestFolderContentsAsync(folder, AgentId, true, true,
                InventorySortOrder.ByDate, ct).ConfigureAwait(false);
            // A negative version means none is known yet, so it reads as null.
            return Client.Inventory.Store is { } store
                && store.TryGetValue(folder, out var item)
                && item is InventoryFolder f && f.Version >= 0 ? f.Version : null;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    // ---------------- Group titles -------------------------------------
    /// <summary>
    /// The group's titles; empty when no answer came within 15 seconds.
    /// </summary>
    public async Task<List<GroupTitle>> GroupTitlesFallbackAsync(UUID group, CancellationToken ct)
    {
        var titles = await Ask<GroupTitlesReplyEventArgs, Dictionary<UUID, GroupTitle>>(
            h => Client.Groups.GroupTitlesReply += h,
            h => Client.Groups.GroupTitlesReply -= h,
            () => Client.Groups.RequestGroupTitles(group),
            e => e.GroupID == group ? e.Titles : null,
            15, ct).ConfigureAwait(false);
        // No answer in time gives an empty list, never null.
        return titles?.Values.ToList() ?? new List<GroupTitle>();
    }

    // ---------------- Pay price probe ----------------------------------
    /// <summary>
    /// Asks the simulator for an object's pay price: the default price and
    /// the button prices. Null with no region or no reply within 5 seconds.
    /// </summary>
    public async Task<(int def, int[] buttons)?> PayPricesAsync(UUID id, CancellationToken ct = default)
    {
        var sim = Client.Network.CurrentSim;
        if (sim == null) return null;
        var got = new TaskCompletionSource<(int, int[])>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        void h(object? _, PayPriceReplyEventArgs e)
        { if (e.ObjectID == id) got.TrySetResult((e.DefaultPrice, e.ButtonPrices)); }
        // Hook the handler before the request so the reply cannot arrive first.
        Client.Objects.PayPriceReply += h;
        try
        {
            Client.Objects.RequestPayPrice(sim, id);
            // Cancelling ct ends the delay early, which returns null like a timeout.
            var first = await Task.WhenAny(got.Task, Task.Delay(5000, ct)).ConfigureAwait(false);
            if (first != got.Task) return null;
            return await got.Task.ConfigureAwait(false);
        }
        finally { Client.Objects.PayPriceReply -= h; }
    }
}
