using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.Hosting;

/// <summary>
/// Keeps the contact book's second copy: one notecard in its own folder. A
/// change is sent there a little later, with one shared delay so a burst of
/// changes is one notecard. In the beginning the newer of the two wins: the
/// copy is brought in when it is newer, and the book here is sent when it is
/// newer or there is no copy yet and the book has something in it.
/// </summary>
public sealed class ContactSync : IDisposable
{
    public const string FolderName = "FenraLin";
    public const string NoteName = "Contact sets";

    private readonly SlSession _s;
    private readonly InventoryModel _m;
    private readonly Action<string> _say;
    private DateTime _inStep;
    private CancellationTokenSource? _pending;

    public ContactSync(SlSession session, InventoryModel model, Action<string> say)
    {
        _s = session;
        _m = model;
        _say = say;
        ContactBook.BookChanged += OnChanged;
        // A dropped connection ends syncing; StartAsync has to be run again by a new instance.
        session.Disconnected += _ => Dispose();
    }

    public void Dispose()
    {
        ContactBook.BookChanged -= OnChanged;
        _pending?.Cancel();
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        try
        {
            ContactBook book = ContactBook.For(_s.AgentId);
            ContactBook? there = null;
            InvItem? note = FindNote();
            // Item1 is the text; a note that can't be read counts as no copy.
            if (note != null && (await _s.ReadTextAsync(note, ct)).Item1 is { } json)
                there = ContactBook.FromJson(json);
            // Equal times fall through to the last branch: already in step, nothing is sent.
            if (there != null && there.Changed > book.Changed)
            {
                // Set before Save so the BookChanged that Save may raise is seen as our own and
                // isn't sent back.
                _inStep = there.Changed;
                book.TakeFrom(there);     // the newer copy, when there's one, is what both should be
                book.Save(_s.AgentId, there.Changed);
                _say($"Contact sets: brought in the newer copy from {_s.AvatarName}'s inventory ({there.Sets.Count} set(s)).");
            }
            else if (there == null ? book.Sets.Count > 0 || book.Nicknames.Count > 0 : book.Changed > there.Changed)
                await SendAsync(book, ct);
            else
                _inStep = book.Changed;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _say("Contact sets: couldn't compare with the copy in the inventory (" + ex.Message + "); this computer's are in use.");
        }
    }

    private void OnChanged(UUID agent, ContactBook book)
    {
        // Skips other agents, the change we just brought in or sent, and changes made while
        // offline.
        if (agent != _s.AgentId || book.Changed == _inStep || !_s.Online)
            return;
        // Each change restarts the 10 second wait, so a burst of changes uploads once, after the
        // last.
        _pending?.Cancel();
        var cts = _pending = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(10), cts.Token);
                await SendAsync(book, cts.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _say("Contact sets: the notecard didn't save (" + ex.Message + ").");
            }
        });
    }

    private async Task SendAsync(ContactBook book, CancellationToken ct)
    {
        if (!_s.Online)
            return;
        // Read before the upload, so a change made during it keeps a different time and is sent
        // again.
        DateTime changed = book.Changed;          // what was saved; a later change is a later change
        InvItem? note = FindNote();
        if (note == null)
            if ((note = await MakeNoteAsync(ct)) == null)
            {
                _say("Contact sets: couldn't make their notecard in the inventory; they're kept on this computer.");
                return;
            }
        (bool ok, string? err, _) = await _s.UploadNotecardAsync(note.Id, book.ToJson(), ct);
        if (ok)
            _inStep = changed;
        else
            _say("Contact sets: the notecard didn't save (" + err + ").");
    }

    /// <summary>The folder the notecard sits in: the one called
    /// <see cref="FolderName"/> directly under My Inventory.</summary>
    private InvFolder? Folder()
    {
        // The model is shared, so every read of it is under its lock.
        lock (_m)
            return _m.Folders.Values.FirstOrDefault(f =>
                !f.IsLibrary && f.Name == FolderName
                && _m.Folders.TryGetValue(f.ParentId, out InvFolder? p) && p.PreferredType == "root_inv");
    }

    private InvItem? FindNote()
    {
        InvFolder? folder = Folder();
        if (folder == null)
            return null;
        lock (_m)
            return folder.Items.FirstOrDefault(i => i.Name == NoteName && i.Type == "notecard");
    }

    private async Task<InvItem?> MakeNoteAsync(CancellationToken ct)
    {
        InvFolder? folder = Folder();
        UUID folderId;
        if (folder != null)
            folderId = folder.Id;
        else
        {
            InvFolder? root;
            lock (_m)
                root = _m.Folders.Values.FirstOrDefault(f => f.PreferredType == "root_inv" && !f.IsLibrary);
            if (root == null)
                return null;
            // The id is picked here so the item can be made in the folder before the server
            // confirms it.
            folderId = UUID.Random();
            _s.SendCreateFolder(folderId, root.Id, FolderName);
            await Task.Delay(2000, ct);     // give the folder time to be made first
        }
        UUID id = await _s.CreateItemAsync(folderId, NoteName, AssetType.Notecard, InventoryType.Notecard, ct);
        if (id == UUID.Zero)
            return null;
        lock (_m)
        {
            // Adds the new folder locally so Folder() and FindNote() can find it before the
            // refresh.
            if (folder == null)
                if (_m.Folders.Values.FirstOrDefault(f => f.PreferredType == "root_inv" && !f.IsLibrary) is InvFolder root)
                    _m.Folders[folderId] = new InvFolder { Id = folderId, ParentId = root.Id, Name = FolderName };
            _m.Link();
        }
        await new OpRunner(_s).RefreshTreeAsync(_m, folderId, ct);
        lock (_m)
            _m.Link();
        // Null if the refresh didn't bring the note in; the caller then says it couldn't be made.
        return FindNote();
    }
}
