using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.UI;

public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
    /// ---- F2: the logged-in avatars, all shown at once ----

    /// <summary>Lists the logged-in avatars; the chosen one's chat is shown, it is put into the active pane, or it is logged out.</summary>
    public async Task AvatarsAsync()
    {
        List<Avatar> logged = _avatars.Where(a => a.Online).ToList();
        if (logged.Count == 0) { SetStatus("No avatar is logged in. F2 logs one in."); return; }   // F2 is about the logged-in ones

        List<string> names = logged.Select(AvatarLine).ToList();
        // IndexOf gives -1 when the current avatar is not among the logged-in ones.
        int at = Cur != null ? logged.IndexOf(Cur) : 0;
        var picker = new AvatarsDialog(names, at);
        await picker.ShowAsync(this);
        ((InputElement)_active).Focus();
        // An index outside the list means nothing was chosen, so nothing happens.
        if (picker.Index < 0 || picker.Index >= logged.Count) return;
        Avatar a = logged[picker.Index];
        switch (picker.Choice)
        {
            case "chat":
                if (a.Chat is { } h) h.Show();          // does not switch panes
                break;
            case "show":
                if (_paneAvatar.GetValueOrDefault(_active) != a) { PutPane(_active, a); Prune(); UpdateTitle(); }
                UpdateStatus();
                break;
            case "logout":
                await LogoutAsync(a, true);
                break;
        }
    }

    /// ---- copying out of an object ----

    /// <summary>Copies the marked contents of an object into the inventory folder the other pane shows. No-copy contents are moved
    /// out instead, which is always asked first; copies are asked only when the preferences say so.</summary>
    private async Task ContentCopyOutAsync(Avatar av, List<ContentTag> tags)
    {
        if (!NearOnline(av, out SlSession s)) return;
        InvFolder dest = Other.CurrentFolder;
        // The destination must be a real folder of this same avatar's own inventory, shown in the
        // other pane and outside the trash.
        if (dest == null || dest.IsVirtual || dest.IsLibrary || Other.InResults || _paneAvatar.GetValueOrDefault(Other) != av
            || av.Model.SystemAncestor(dest, "trash") != null)
        { SetStatus("Open a folder of your inventory in the other panel first: things copied out of an object go there."); return; }

        // tags must not be empty; the box is taken from the first tag.
        OpenBox box = tags[0].Box;
        var ok = new List<ContentTag>();
        int moved = 0;
        string why = "";
        bool noCopy = false;
        foreach (ContentTag t in tags)
        {
            // noCopy is filled as an out; an item counts as moved when it is true after the call.
            string? no = s.WhyNoCopyOut(t.Box.Object, t.Content, out noCopy);
            // Only the last reason is kept, and it is shown for all refused items.
            if (no != null) why = no;
            else
            {
                ok.Add(t);
                if (noCopy) moved++;
            }
        }
        if (ok.Count == 0) { SetStatus("Nothing there can be copied out: " + why + "."); return; }

        string what = ok.Count != 1 ? $"{ok.Count} things" : ok[0].Content.Item.Name;
        string question = $"Copy {what} out of {box.Object.Name} into {av.Model.PathOf(dest)}?";
        if (moved > 0)
            question += $"\n\n{(moved == 1 && ok.Count == 1 ? "It's" : $"{moved} of them are")} no copy: moved to your inventory, not copied, so {(moved == 1 ? "it leaves" : "they leave")} the object."
                + (box.Object.Scripted ? " The object is scripted and may not work without them." : "");
        if (tags.Count > ok.Count)
            question += $"\n\n{tags.Count - ok.Count} of those marked can't be copied out and stay ({why}).";

        // A move is always confirmed first; a plain copy only when Prefs.ConfirmCopy is set.
        if ((moved > 0 || Prefs.ConfirmCopy) && !await MessageDialog.Confirm(this, moved > 0 ? "Move out" : "Copy out", question))
        {
            ((InputElement)_active).Focus();
            return;
        }
        ((InputElement)_active).Focus();
        // Marks are cleared only once the user has gone ahead, so cancelling keeps them.
        _active.Marked.Clear();

        string? error = null;
        foreach (ContentTag t in ok)
        {
            // After the first refusal no further copy is sent, but items copied before it stay
            // copied; error then holds that first refusal.
            if (error == null) error = s.CopyOutOfObject(t.Box.Object, t.Content, dest.Id);   // the first refusal stops the rest
        }
        SetStatus(error == null
            ? $"{(moved == ok.Count ? "Moving" : "Copying")} {what} into {av.Model.PathOf(dest)}."
            : "Not copied: " + error + ".");
        // Only a move changes the object's contents, so only then are they reloaded.
        if (moved > 0) ReloadContentsSoon(box);
    }
}
