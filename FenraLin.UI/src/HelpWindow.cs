/*
 * Shows the key cheat sheet: a static table of key and description pairs is passed with the title
 * "Keys" to the LinesDialog base constructor, and the constructor's only other step relabels the
 * OK button.
 */
namespace FenraLin.UI;

/// <summary>F1: the keys, as a cheat sheet. Typing / in a panel starts the command line, where /help
/// lists the commands.</summary>
internal sealed class HelpWindow : LinesDialog
{
    /// <summary>
    /// One shared table serves every instance and is passed in this order, with related keys kept
    /// together. A Key may name several comma-separated keys, modifier variants sit in parentheses
    /// in the description, and the last row describes the key bar rather than a key.
    /// </summary>
    static readonly (string Key, string What)[] Keys =
    {
        ("F1", "this list"), ("F2", "user menu: log in and out, pending changes, other caches"),
        ("F3", "view (Ctrl+F3 details)"), ("F4", "edit (Ctrl+F4 properties, Shift+F4 new item)"),
        ("F5", "copy to the other panel"), ("F6", "rename or move (Ctrl+F6 bulk rename, Alt+F6 link)"),
        ("F7", "new folder (Alt+F7 find)"), ("F8", "delete to Trash"), ("F9", "menu bar"), ("F10, Alt+X", "quit"),
        ("Alt+F1, Alt+F2", "an avatar's saved cache in the left or right panel"),
        ("Tab", "the other panel"), ("Enter, Backspace", "open, go up"),
        ("Ins, grey + - *", "mark, mark by pattern, unmark by pattern, invert marks"),
        ("Ctrl+U", "swap the panels"), ("Ctrl+R", "sync again"), ("Ctrl+T", "thumbnails"),
        ("Ctrl+Z", "undo history"), ("Ctrl+D", "duplicates"), ("Ctrl+K", "cleanup list"),
        ("Ctrl+Shift+F", "filing rules"), ("Ctrl+W", "wear or take off"),
        ("Ctrl+O", "chat"), ("Ctrl+M", "messages and notices"), ("Ctrl+F", "grid search"),
        ("Ctrl+B", "block"), ("Ctrl+Shift+S", "add to a contact set"), ("Ctrl+Shift+N", "nickname"),
        ("Ctrl+Shift+A", "avatars logged in"), ("Ctrl+G", "go to a place"), ("Ctrl+H", "home"),
        ("Ctrl+L", "landmark here"), ("Ctrl+I", "where am I"), ("Ctrl+Shift+L", "about land"),
        ("Ctrl+P", "parcel music on or off"), ("Ctrl+Shift+P", "music window"), ("Ctrl+,", "preferences"),
        ("/", "command line (/help lists the commands)"),
        ("Key bar", "what F1 to F10 do where the cursor is"),
    };

    /// <summary>
    /// Ok belongs to the base dialog, so it can only be relabelled after the base constructor has
    /// run.
    /// </summary>
    public HelpWindow() : base("Keys", Keys) => Ok.Content = "Close";
}
