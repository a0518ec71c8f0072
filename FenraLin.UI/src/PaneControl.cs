using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using LibreMetaverse;
using FenraLin.Model;
using FenraLin.Ops;

namespace FenraLin.UI
{
	/// <summary>
	/// One pane of the commander: a folder's contents, a table of search results
	/// or groups of duplicates, shown as rows or as thumbnail tiles.
	///
	/// Columns: the name, the item type, then the permissions and, from 70
	/// columns on, the creation date. Result tables show the folder path
	/// instead of permissions and date, where there is room for it.
	/// </summary>
	public sealed class PaneControl : CellCanvas
	{
		/// <summary>Set when a key was already handled, so its text input is swallowed once.</summary>
		public static bool SuppressNextText;

		/// <summary>
		/// Static, so one flag is shared by every pane.
		/// </summary>
		private InventoryModel _model;
		private InvFolder _folder;
		private List<InvEntry> _results;
		private List<DupGroup> _groups;
		private string _resultsTitle = "";
		private UUID? _resultsReturnTo, _resultsSelect;

		// Remembered while you are inside a result: the table being parked, the
		// folder entered from it, and the entry the cursor was on, so that
		// stepping back up lands where you left the results - with the group
		// structure intact.
		private ResultsTrail _trail;
		private sealed record ResultsTrail(List<InvEntry> Results, List<DupGroup> Groups, string Title,
			string Kind, UUID? ReturnTo, UUID? Select,
			UUID EntryFolder, UUID CursorOn);

		private readonly List<Row> _rows = new();
		private int _cursor, _top;
		private string _resultsKind = "Find";
		private string _quick = "";
		private DateTime _quickAt;                  // typed-search timeout
		private bool _active;

		public readonly HashSet<UUID> Marked = new();
		/// <summary>
		/// Operations that have not reached the model yet: pending names, open
		/// edits and moves, projected over the folder being listed.
		/// </summary>
		public OpQueue Queue { get; set; }

		public static Func<UUID, InvEntry, IBrush> PersonColor;

		private SortMode _sort;
		public SortMode Sort
		{
			get => _sort;
			set { _sort = value; Build(Current?.Id); }
		}

		private bool _hideInventory;
		/// <summary>
		/// The inventory is hidden: only virtual folders stay reachable, and a
		/// pane showing results or standing inside the inventory goes back to
		/// the list of roots.
		/// </summary>
		public bool HideInventory
		{
			get => _hideInventory;
			set
			{
				if (_hideInventory == value)
					return;
				_hideInventory = value;
				// Hiding drops results and any real folder so the listing falls back to the roots.
				// Virtual folders stay open.
				if (value && (_results != null || _folder is { IsVirtual: false }))
				{
					_results = null;
					_groups = null;
					_folder = null;
				}
				Build();
			}
		}

		/// <summary>The attachment point an object is worn on, if known.</summary>
		public Func<UUID, int?> WornPoint { get; set; }

		/// <summary>
		/// The ids of what is worn: the wearables the model knows of, plus the
		/// worn objects as reported.
		/// </summary>
		private HashSet<UUID> WornItems()
		{
			var keys = new HashSet<UUID>();
			if (_model == null)
				return keys;

			lock (_model)
			{
				foreach (var (it, _) in Rlv.RlvShared.WornWearables(_model))
					keys.Add(it.Id);
			}
			var objects = WornObjects?.Invoke();
			if (objects != null)
				keys.UnionWith(objects);
			return keys;
		}

		/// <summary>The ids of the objects that are worn, as reported.</summary>
		public Func<System.Collections.Generic.IEnumerable<UUID>> WornObjects { get; set; }

		/// <summary>The animations in the inventory that are playing, as told.</summary>
		public Func<UUID, bool> AnimationPlaying { get; set; }

		private bool InUse(InvItem it, HashSet<UUID> worn)
		{
			// A link counts as worn when what it points at is worn, so a link is checked by its
			// AssetId.
			if (worn.Contains(it.IsLink ? it.AssetId : it.Id))
				return true;
			var target = it;
			if (it.IsLink && _model != null)
				lock (_model)
					target = _model.Items.GetValueOrDefault(it.AssetId) ?? it;
			// An animation counts as in use when its asset is reported playing. A link is resolved
			// to its target first, and an item with no asset id never counts.
			return target.Type == "animatn" && target.AssetId != UUID.Zero && (AnimationPlaying?.Invoke(target.AssetId) ?? false);
		}

		/// <summary>
		/// Where an item is worn: clothes name their layer, objects the
		/// attachment point they are worn at; title-cased.
		/// </summary>
		public static string WhereWorn(InvItem it, Func<UUID, int?> wornPoint) =>
			CultureInfo.InvariantCulture.TextInfo.ToTitleCase(WhereWornRaw(it, wornPoint));

		private static string WhereWornRaw(InvItem it, Func<UUID, int?> wornPoint)
		{
			if (it.Type is "clothing" or "bodypart")
				return Rlv.RlvCommands.LayerType.FirstOrDefault(kv => kv.Value == (int)(it.Flags & 0xFF)).Key ?? "";
			// Point 0 and any number beyond the table give no name.
			if (it.Type == "object" && wornPoint?.Invoke(it.Id) is int p and > 0 && p < Rlv.RlvCommands.Points.Length)
				return Rlv.RlvCommands.Points[p];
			return "";
		}

		/// <summary>
		/// Thumbnail tiles: a 128-pixel picture square with the name below it.
		/// </summary>
		private double TileW => 148;
		private double TileH => 128 + Lh + 12 + 4;

		private const double TilePad = 6d;
		/// <summary>
		/// One character cell of margin at each side, and tiles start below the title line. Four
		/// lines are left out in all: the title and the three lines from the footer rule down.
		/// </summary>
		private Rect TileArea => new(Cw, Lh, System.Math.Max(0, (Cols - 2) * Cw), System.Math.Max(0, (Lines - 4) * Lh));
		private int TileCols => System.Math.Max(1, (int)(TileArea.Width / TileW));
		private int TileRows => System.Math.Max(1, (int)(TileArea.Height / TileH));

		/// <summary>
		/// Whether entries are shown as thumbnail tiles rather than rows.
		/// </summary>
		public bool ThumbView
		{
			get => _thumbView;
			set { _thumbView = value; _top = 0; EnsureVisible(); Changed(); }
		}
		private bool _thumbView;
		private string _owner = "";
		public string Owner { get => _owner; set { _owner = value; InvalidateVisual(); } }

		public Thumbnails ThumbSource { get; set; }

		public bool SystemFoldersFirst
		{
			get => _systemFirst;
			set { _systemFirst = value; Build(Current?.Id); }
		}

		private bool _showLibrary = true;
		/// <summary>
		/// Whether the Library's roots are listed among the inventory roots.
		/// </summary>
		public bool ShowLibrary
		{
			get => _showLibrary;
			set { _showLibrary = value; Build(Current?.Id); }
		}

		private bool _systemFirst = true;

		/// <summary>A typed line started ('/') - run it as a command.</summary>
		public event Action<string> CommandStarted;

		public bool IsActive
		{
			get => _active;
			set { _active = value; InvalidateVisual(); }
		}

		/// <summary>
		/// Lynx-style motion: Left goes up a level and Right opens what is under
		/// the cursor in place. The dispatcher sets this from the active keybind
		/// profile.
		/// </summary>
		public bool LynxMotion { get; set; }

		public event EventHandler PaneActivated;
		public event EventHandler CursorMoved;
		public event Action<InvEntry> ViewRequested;

		/// <summary>
		/// A folder was opened, or null for the list of roots.
		/// </summary>
		public event Action<InvFolder> Navigated;

		/// <summary>
		/// Offered ahead of opening the item under the cursor. Whatever it
		/// returns true for has been taken care of, and is not opened here.
		/// </summary>
		public Func<InvEntry, bool> OpenInside { get; set; }

		/// <summary>
		/// The entry the pointer is resting on.
		/// </summary>
		public InvEntry Hovered { get; private set; }
		public event EventHandler HoverChanged;

		/// <summary>Further detail about an entry, added to its tooltip.</summary>
		public Func<InvEntry, string> MoreAbout { get; set; }

		/// <summary>
		/// Where an entry's row is on the screen, or nothing when it is not on
		/// show at the moment.
		/// </summary>
		public Rect? RowBounds(InvEntry e)
		{
			int row = _rows.FindIndex(r => r.Entry?.Id == e.Id);
			return !_thumbView && row >= _top && row < _top + VisibleRows
				? new Rect(Cw, (2 + row - _top) * Lh, (Cols - 2) * Cw, Lh)
				: null;
		}

		public PaneControl()
		{
			Focusable = true;
			GotFocus += (_, _) => PaneActivated?.Invoke(this, EventArgs.Empty);
		}

		public InventoryModel Model => _model;
		public InvFolder CurrentFolder => _folder;
		public bool InResults => _results != null;

		public InvEntry Current =>
			_cursor >= 0 && _cursor < _rows.Count ? _rows[_cursor].Entry : null;
		public bool InDuplicates => _groups != null;

		public string Title => (_owner.Length > 0 ? _owner + ": " : "") + Location;

		/// <summary>
		/// What the pane is showing, as a path or as the result being followed.
		/// </summary>
		private string Location =>
			_groups != null ? "Duplicates: " + _resultsTitle :
			_results != null ? _resultsKind + ": " + _resultsTitle :
			_folder is { } f ? _model.PathOf(f) : "/";

		public void SetModel(InventoryModel model, UUID? folderId = null)
		{
			_model = model;
			Marked.Clear();
			_results = null;
			_groups = null;
			_trail = null;
			var folder = folderId is { } id ? model.FindFolder(id) : null;
			// Default to the own inventory's root rather than the Library's.
			folder ??= model.Roots.FirstOrDefault(r => r.PreferredType == "root_inv" && !r.IsLibrary)
					   ?? model.Roots.FirstOrDefault();
			Navigate(folder);
		}

		/// <summary>
		/// Catalogue content changed under an open pane: bring it up to date
		/// without closing it, keeping where it was (and the search it was
		/// showing, if any).
		/// </summary>
		public void Refresh(InventoryModel model)
		{
			var prev = Current?.Id;
			_model = model;
			// Entries that are gone are no longer marked.
			Marked.RemoveWhere(id => !model.Items.ContainsKey(id) && !model.Folders.ContainsKey(id));
			if (_groups != null)
				_groups = RefreshGroups(model);
			else if (_results != null)
				_results = _results.Where(e => model.Items.ContainsKey(e.Id) || model.Folders.ContainsKey(e.Id))
					.Select(e => model.Items.GetValueOrDefault(e.Id) as InvEntry ?? model.Folders.GetValueOrDefault(e.Id)).OfType<InvEntry>().ToList();
			else if (_folder != null)
				_folder = model.FindFolder(_folder.Id);
			// Keeps the cursor on the same entry or, if it is gone, at the same index.
			Build(prev, _cursor);
		}

		public void Navigate(InvFolder folder, UUID? selectId = null)
		{
			// Real folders cannot be entered while the inventory is hidden, and the pane goes to
			// the roots instead.
			if (_hideInventory && folder != null && !folder.IsVirtual)
				folder = null;
			_results = null;
			_groups = null;
			_folder = folder;
			// Leaving the part of the tree entered from a result table forgets
			// the way back to it.
			if (_trail != null && !Within(folder, _trail.EntryFolder))
				_trail = null;
			Build(selectId);
			Navigated?.Invoke(folder);
		}

		private bool Within(InvFolder folder, UUID ancestor)
		{
			// Walks from the folder up through its parents. Without a model only the folder itself
			// is checked.
			for (var f = folder; f != null; f = _model?.FindFolder(f.ParentId))
				if (f.Id == ancestor)
					return true;
			return false;
		}

		/// <summary>
		/// Go into a folder while looking at a table, parking the table for when
		/// the walk comes back up past where it stood.
		/// </summary>
		private void EnterFromResults(InvFolder target, UUID cursorOn, UUID? select = null)
		{
			if (target == null || _results == null) return;
			// The trail has to be taken before Navigate, because Navigate nulls _results and
			// _groups.
			var trail = new ResultsTrail(_results, _groups, _resultsTitle, _resultsKind,
				_resultsReturnTo, _resultsSelect, target.Id, cursorOn);
			Navigate(target, select);      // clears the table, since we are below it
			// The trail is set after Navigate. Navigate forgets any older trail whose entry folder
			// does not contain the target, and the new one must not be caught by that.
			_trail = trail;
		}

		// Restore the parked table, brought up to date, with the cursor on the
		// entry it was left from.
		private void BackToResults(ResultsTrail t)
		{
			_trail = null;
			_results = t.Results;
			_groups = t.Groups;
			_resultsTitle = t.Title;
			_resultsKind = t.Kind;
			_resultsReturnTo = t.ReturnTo;
			_resultsSelect = t.Select;
			if (_model != null)
				if (_groups != null)
					_groups = RefreshGroups(_model);
				else
					_results = _results.Where(e => _model.Items.ContainsKey(e.Id) || _model.Folders.ContainsKey(e.Id))
						.Select(e => _model.Items.GetValueOrDefault(e.Id) as InvEntry ?? _model.Folders.GetValueOrDefault(e.Id)).OfType<InvEntry>().ToList();
			Build(t.CursorOn, null);
		}

		public void GoUp()
		{
			// A table opened with no folder to return to goes back to the list of roots.
			if (_results != null)
				// A result table goes back to the folder it was opened from.
				Navigate(_resultsReturnTo is { } r ? _model?.FindFolder(r) : null, _resultsSelect);
			else if (_folder != null)
			{
				var trail = _trail;
				// Going up from the folder entered from a table restores that table instead of
				// going to the parent.
				if (trail != null && _folder.Id == trail.EntryFolder) { BackToResults(trail); return; }
				var id = _folder.Id;
				Navigate(_model.FindFolder(_folder.ParentId), id);
			}
		}

		public void ShowResults(string title, List<InvEntry> entries, string kind = "Find", InvFolder returnTo = null, UUID? select = null)
		{
			_resultsKind = kind;
			_trail = null;
			// Results shown over results keep the way back of the first ones.
			if (_results == null)
			{
				_resultsReturnTo = returnTo != null ? returnTo.Id : _folder?.Id;
				_resultsSelect = select ?? Current?.Id;
			}
			_results = entries;
			_groups = null;
			_resultsTitle = title;
			Build();
		}

		/// <summary>
		/// Duplicate groups as a result table: each group's members under a
		/// heading, with the given entries marked.
		/// </summary>
		public void ShowDuplicates(string title, List<DupGroup> groups, IEnumerable<UUID> mark)
		{
			// ShowResults clears _groups, so the groups must be set after it, and the rows built
			// again with headings.
			ShowResults(title, groups.SelectMany(g => g.Members).ToList());
			_groups = groups;
			// Any earlier marks are replaced by the proposed ones.
			Marked.Clear();
			Marked.UnionWith(mark);
			Build();
		}

		/// <summary>
		/// Brings duplicate groups up to date: members that are gone, trashed or
		/// about to be trashed drop out, and the keeper stays if it is still
		/// there, else the first member left takes its place.
		/// </summary>
		private List<DupGroup> RefreshGroups(InventoryModel model)
		{
			var next = new List<DupGroup>();
			foreach (var g in _groups)
			{
				// Members are re-read from the model so renames show. Anything gone, in the trash,
				// or queued to move there is dropped.
				var members = g.Members.Select(e => model.Items.GetValueOrDefault(e.Id) as InvEntry ?? model.Folders.GetValueOrDefault(e.Id))
					.OfType<InvEntry>().Where(e => model.SystemAncestor(e, "trash") == null && Queue?.MovesToTrash(e.Id) != true).ToList();
				// A single member is no longer a duplicate.
				if (members.Count < 2)
					continue;
				// The keeper is looked up by id among the fresh members, so the record carries the
				// current entry object.
				var keeper = members.FirstOrDefault(e => e.Id == g.Keeper.Id) ?? members[0];
				next.Add(g with { Members = members, Keeper = keeper });
			}
			// This also rewrites _results as the flat member list. Refresh and BackToResults rely
			// on it to keep the two in step.
			_results = next.SelectMany(g => g.Members).ToList();
			return next;
		}

		public void Reveal(InvEntry e)
		{
			if (_model == null) return;
			Navigate(_model.FindFolder(e.ParentId), e.Id);
		}

		private void Build(UUID? selectId = null, int? fallbackIndex = null)
		{
			if (_model != null)
				lock (_model)
					BuildRows(selectId, fallbackIndex);
			else
				BuildRows(selectId, fallbackIndex);
		}

		private void BuildRows(UUID? selectId, int? fallbackIndex)
		{
			_rows.Clear();
			// Folder dates depend on the listing's contents, so the cache is emptied with each
			// rebuild.
			_folderDates.Clear();
			// Thumbnails waited for by the old listing are cancelled. The tiles that asked for
			// them may no longer exist.
			ThumbSource?.CancelWaiting();
			// A rebuild ends any typed search, so its prefix is not matched against new rows.
			_quick = "";
			if (_model != null)
			{
				if (_groups != null)
				{
					_rows.Add(new Row(null));
					foreach (var g in _groups)
					{
						_rows.Add(new Row(null, $"{g.Members.Count}× {g.Label}"));
						_rows.AddRange(g.Members.Select(e => new Row(e)));
					}
				}
				else if (_results != null)
				{
					_rows.Add(new Row(null));
					_rows.AddRange(_results.Select(e => new Row(e)));
				}
				else if (_folder == null)
				{
					_rows.AddRange((_model.VirtualRoots?.Invoke() ?? Array.Empty<InvFolder>()).Select(r => new Row(r)));
					if (_hideInventory)
						_rows.Add(new Row(null, "Your inventory is hidden by RLV"));
					else
						_rows.AddRange(_model.Roots.Where(r => _showLibrary || !r.IsLibrary).Select(r => new Row(r)));
				}
				else
				{
					_rows.Add(new Row(null));
					// With operations pending, the folder is listed as it will be
					// once they have gone through.
					var (folders, items) = Queue == null
						? (_folder.Folders.ToList(), _folder.Items.ToList())
						: Queue.Project(_model, _folder);
					_rows.AddRange(SortFolders(folders).Select(f => new Row(f)));
					// A live folder whose items carry no dates keeps its own order.
					IEnumerable<InvItem> sorted =
						_folder.IsVirtual && items.All(i => i.CreatedAt == 0) ? items
						: _sort switch
						{
							SortMode.Type => items.OrderBy(i => TypeNames.Label(i.Type)).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase),
							SortMode.Date => items.OrderByDescending(i => i.CreatedAt).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase),
							// Live folders keep their own order by name sort too.
							_ => _folder.IsVirtual ? (IEnumerable<InvItem>)items : items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
						};
					_rows.AddRange(sorted.Select(i => new Row(i)));
				}
			}
			_cursor = 0;
			// Row 0 is ".." and row 1 is the first group's heading, so with no selection the
			// cursor starts on the first member.
			if (selectId == null && _groups != null && _rows.Count > 2)
				_cursor = 2;        // first group's header is not a stopping place
			if (selectId is { } sid)
			{
				var i = _rows.FindIndex(r => r.Entry?.Id == sid);
				if (i >= 0)
					_cursor = i;
				else if (fallbackIndex is { } f && _rows.Count > 0)
					_cursor = System.Math.Clamp(f, 0, _rows.Count - 1);
			}

			_top = 0;
			EnsureVisible();
			Changed();
		}

		/// <summary>
		/// Folders in the chosen order, with the inventory's own system folders
		/// at the top when asked for.
		/// </summary>
		private IEnumerable<InvFolder> SortFolders(List<InvFolder> folders)
		{
			var win = StringComparer.OrdinalIgnoreCase;
			var basic = _systemFirst
				? folders.OrderBy(f => f.IsSystem ? 0 : 1)
				: folders.OrderBy(_ => 0);
			return _sort switch
			{
				// System folders by their preferred type; ordinary folders after them.
				SortMode.Type => basic.ThenBy(f => f.IsSystem ? f.PreferredType : "~").ThenBy(f => f.Name, win),
				SortMode.Date => basic.ThenByDescending(FolderDate).ThenBy(f => f.Name, win),
				_ => basic.ThenBy(f => f.Name, win)
			};
		}

		// A folder's date is the newest date of anything in it, cached per listing.
		private readonly Dictionary<UUID, int> _folderDates = new();
		private int FolderDate(InvFolder f)
		{
			if (_folderDates.TryGetValue(f.Id, out var d))
				return d;
			if (_model == null)
				return 0;
			lock (_model)
				return InventoryModel.NewestDate(f, _folderDates);
		}

		private void Changed()
		{
			InvalidateVisual();
			CursorMoved?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>What the operations apply to: marked entries, else the current one.</summary>
		public IReadOnlyList<InvEntry> MarkedOrCurrent()
		{
			var marked = _rows.Where(r => r.Entry != null && Marked.Contains(r.Entry.Id)).Select(r => r.Entry).ToList();
			if (marked.Count > 0)
				return marked;
			return Current is { } current ? new[] { current } : Array.Empty<InvEntry>();
		}

		private void ToggleMark()
		{
			if (Current is { } e && !Marked.Remove(e.Id))
				Marked.Add(e.Id);
			// Marking moves the cursor down, so repeated presses mark a run of entries.
			MoveCursor(1);
		}

		/// <summary>
		/// Marks or unmarks every entry whose name matches a wildcard pattern,
		/// or a regular expression written between slashes.
		/// </summary>
		public void MarkByPattern(string pattern, bool mark)
		{
			var match = NameMatcher.Guarded(WildcardToRegex(pattern));
			foreach (var r in _rows)
				if (r.Entry is { } e && match(e.Name))
				{
					if (mark)
						Marked.Add(e.Id);
					else
						Marked.Remove(e.Id);
				}
			Changed();
		}

		/// <summary>Marks what was unmarked and unmarks what was marked.</summary>
		public void InvertMarks()
		{
			foreach (var r in _rows)
				if (r.Entry is { } e && !Marked.Remove(e.Id))
					Marked.Add(e.Id);
			Changed();
		}

		/// <summary>
		/// A pattern as a regular expression: "/.../" is taken as a regex as it
		/// stands, anything else as a wildcard mask with * and ?, matching the
		/// whole name. Both ignore case and run with the matcher's timeout.
		/// </summary>
		public static Regex WildcardToRegex(string pattern) =>
			pattern.Length > 2 && pattern.StartsWith('/') && pattern.EndsWith('/')
				? new Regex(pattern[1..^1], RegexOptions.IgnoreCase, NameMatcher.Timeout)
				: new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$",
					RegexOptions.IgnoreCase | RegexOptions.Singleline, NameMatcher.Timeout);

		/// <summary>The marked entries and how many items they cover in all.</summary>
		public (int marked, int total) MarkedStats()
		{
			if (_model == null)
				return CountMarked();
			lock (_model)
				return CountMarked();
		}

		private (int, int) CountMarked()
		{
			int marked = 0, total = 0;
			foreach (var r in _rows)
				if (r.Entry is { } e && Marked.Contains(e.Id))
				{
					marked++;
					// A folder counts the items in it, and an item counts one.
					total += e is InvFolder f ? _model.CountItems(f) : 1;
				}
			return (marked, total);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
			// PageUp moves the cursor by one screenful, and does so in both modes:
			// in thumbnail view a screenful is a screen of tiles rather than of rows.
			int page = _thumbView ? TileCols * TileRows : Math.Max(1, VisibleRows - 1);
			int step = _thumbView ? TileCols : 1;
			switch (e.Key)
			{
				case Key.Up: MoveCursor(-step); break;
				case Key.Down: MoveCursor(step); break;
				// In thumbnail view Left and Right move one tile at a time.
				case Key.Left when _thumbView: MoveCursor(-1); break;
				case Key.Right when _thumbView: MoveCursor(1); break;
				// Lynx: Left goes up a level, Right opens what is under the cursor.
				case Key.Left when LynxMotion: GoUp(); break;
				case Key.Right when LynxMotion:
					if (!TryOpenInside())
						OpenFolderUnderCursor();
					break;
				case Key.PageUp when ctrl: GoUp(); break;
				case Key.PageUp: MoveCursor(-page); break;
				case Key.PageDown when ctrl:
					if (TryOpenInside()) break;
					OpenCurrent(); break;
				case Key.PageDown: MoveCursor(page); break;
				case Key.Home: MoveCursor(-_rows.Count); break;
				case Key.End: MoveCursor(_rows.Count); break;

				case Key.Enter: OpenCurrent(); break;
				case Key.Back: GoUp(); break;
				// Space continues a typed search while one is going, and marks otherwise.
				case Key.Space when Finding: FindTyped(" "); break;
				case Key.Space:
				case Key.Insert: ToggleMark(); break;
				case Key.A when ctrl:
					// CTRL+A marks every entry.
					MarkByPattern("*", true);
					break;
				// CTRL+\ goes back to the list of roots.
				case Key.OemPipe when ctrl:
				case Key.OemBackslash when ctrl:
					Navigate(null);
					break;
				// Escape clears a typed search.
				case Key.Escape when _quick.Length > 0: _quick = ""; InvalidateVisual(); break;
				default: base.OnKeyDown(e); return;
			}
			e.Handled = true;
		}

		// A typed search is in progress: letters typed within the last 1.2 seconds.
		private bool Finding => _quick.Length > 0 && (DateTime.Now - _quickAt).TotalSeconds <= 1.2;

		protected override void OnTextInput(TextInputEventArgs e)
		{
			// A key already handled elsewhere may come through again as text;
			// swallow it once.
			if (PaneControl.SuppressNextText)
			{
				PaneControl.SuppressNextText = false;
				e.Handled = true;
				return;
			}
			var text = e.Text;
			// A space arrives through OnKeyDown, so it is ignored here to avoid adding it twice.
			if (string.IsNullOrEmpty(text) || text == " " || text.Any(char.IsControl))
				return;
			// Commands can be typed in the panes: '/' starts a line for the
			// command window instead of a search, unless a search is being typed.
			if (text.StartsWith('/') && CommandStarted != null &&
				(_quick.Length == 0 || (DateTime.Now - _quickAt).TotalSeconds > 1.2))
			{
				_quick = "";
				CommandStarted(text);
				e.Handled = true;
				return;
			}
			FindTyped(text);
			e.Handled = true;
		}

		private void FindTyped(string text)
		{
			// After 1.2 seconds of no typing the search starts over with this text.
			if ((DateTime.Now - _quickAt).TotalSeconds > 1.2)
				_quick = "";
			_quickAt = DateTime.Now;
			_quick += text;
			// The ".." row and the headings have no entry and never match.
			int i = _rows.FindIndex(r => r.Entry?.Name.StartsWith(_quick, StringComparison.OrdinalIgnoreCase) ?? false);
			// Failing that, ignore the punctuation that leads a name.
			if (i < 0)
				i = _rows.FindIndex(r => r.Entry?.Name.TrimStart(' ', '.', '!', '*', '[', '(', '#', ':', '-', '~', '+')
					.StartsWith(_quick, StringComparison.OrdinalIgnoreCase) ?? false);
			if (i >= 0)
			{
				_cursor = i;
				EnsureVisible();
			}
			Changed();
		}

		private void OpenCurrent()
		{
			var row = _cursor < _rows.Count ? _rows[_cursor] : null;
			// Headings do nothing, and ".." goes up.
			if (row is null || row.Heading is not null)
				return;
			if (row.Entry is null)
			{
				GoUp();
				return;
			}
			// In a table of results, an item opens the folder it is in with the
			// cursor on it, and a folder is gone into; either way the table is
			// parked for stepping back up to.
			if (InResults && row.Entry is InvItem)
			{
				// An item in a table opens its folder with the cursor on it. The table is parked
				// so Up returns to it.
				EnterFromResults(_model?.FindFolder(row.Entry.ParentId), row.Entry.Id, row.Entry.Id);
				return;
			}
			switch (row.Entry)
			{
				case InvFolder f when InResults:
					EnterFromResults(f, f.Id);
					break;
				case InvFolder f:
					Navigate(f);
					break;
				default:
					ViewRequested?.Invoke(row.Entry);
					break;
			}
		}

		private bool TryOpenInside()
		{
			// Only items are offered to OpenInside. A folder, heading or ".." always returns
			// false.
			if (_cursor < _rows.Count &&
				_rows[_cursor] is { Heading: null, Entry: InvItem it } && (OpenInside?.Invoke(it) ?? false))
				return true;
			return false;
		}

		// Open the folder under the cursor in this pane; items are left alone.
		private void OpenFolderUnderCursor()
		{
			var row = _cursor < _rows.Count ? _rows[_cursor] : null;
			if (row is null || row.Heading is not null)
				return;
			if (row.Entry is null)
			{
				GoUp();
				return;
			}
			if (row.Entry is InvFolder f)
			{
				if (InResults)
					EnterFromResults(f, f.Id);
				else
					Navigate(f);
			}
		}

		private void MoveCursor(int delta)
		{
			if (_rows.Count == 0) return;
			_cursor = Math.Clamp(_cursor + delta, 0, _rows.Count - 1);
			EnsureVisible();
			Changed();
		}

		protected override void OnPointerPressed(PointerPressedEventArgs e)
		{
			Focus();
			PaneActivated?.Invoke(this, EventArgs.Empty);
			int row = HitTest(e.GetPosition(this));
			if (row < 0) return;
			var pt = e.GetCurrentPoint(this).Properties;
			_cursor = row;
			// A right click moves the cursor and toggles the mark. It does not open anything.
			if (pt.IsRightButtonPressed)
				if (_rows[row].Entry is { } re && !Marked.Remove(re.Id))
					Marked.Add(re.Id);
			Changed();
			if (pt.IsLeftButtonPressed && e.ClickCount == 2)
				OpenCurrent();
			e.Handled = true;
		}

		private readonly Dictionary<int, List<string>> _cut = new();
		/// <summary>The title the pane's own line cut short, if it did: for the tip.</summary>
		private string _cutTitle = "";
		/// <summary>
		/// -2 is never a row, so the first ShowTip call always sets a tip. -1 means the title line
		/// and -3 means nothing.
		/// </summary>
		private int _tipRow = -2;

		/// <summary>Remembers the full text of something a row had to cut short.</summary>
		private void Cut(int row, string full)
		{
			if (!_cut.TryGetValue(row, out var list))
				_cut[row] = list = new();
			list.Add(full);
		}

		private void ShowTip(int row)
		{
			if (row == _tipRow)
				return;
			_tipRow = row;
			string tip = null;
			// The title line's own text, or what a row cut short.
			if (row == -1)
				tip = _cutTitle.Length > 0 ? _cutTitle : null;
			else if (row is >= 0 and var r && r < _rows.Count && _cut.TryGetValue(r, out var list))
				tip = string.Join("\n", list);
			// Plus whatever more there is to say about the entry.
			if (row is >= 0 && row < _rows.Count && _rows[row].Entry is { } e && MoreAbout?.Invoke(e) is { Length: > 0 } more)
				tip = tip is { Length: > 0 } t ? t + "\n" + more : more;
			// The open tip is closed before the new text is set, so the new text is not shown in a
			// stale bubble.
			ToolTip.SetIsOpen(this, false);
			ToolTip.SetTip(this, tip);
		}

		private void SetHovered(InvEntry e)
		{
			if (e?.Id == Hovered?.Id)
				return;
			Hovered = e;
			HoverChanged?.Invoke(this, EventArgs.Empty);
		}

		protected override void OnPointerMoved(PointerEventArgs e)
		{
			base.OnPointerMoved(e);
			var pt = e.GetPosition(this);
			int row = HitTest(pt);
			SetHovered(row >= 0 ? _rows[row].Entry : null);
			ShowTip(row >= 0 ? row
				: !ThumbView && (int)(pt.Y / Lh) == 0 ? -1              // the pane's own line
				: -3);                                                  // nothing to name
		}

		protected override void OnPointerExited(PointerEventArgs e)
		{
			base.OnPointerExited(e);
			SetHovered(null);
			ShowTip(-3);
		}

		protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
		{
			if (ThumbView)
			{
				int cols = TileCols;
				int page = cols * TileRows;
				// Never scrolled past showing the last tile at the bottom.
				int maxTop = Math.Max(0, (_rows.Count - 1) / cols - TileRows + 1) * cols;
				_top = Math.Clamp(_top - Math.Sign(e.Delta.Y) * cols, 0, maxTop);
				// The cursor is pulled into the tiles now on screen. The upper bound never falls
				// below _top, so Clamp stays valid when the screen holds fewer tiles than a page.
				_cursor = Math.Clamp(_cursor, _top, Math.Max(_top, Math.Min(_rows.Count - 1, _top + page - 1)));
			}
			else
			{
				// One wheel notch moves three rows whatever the delta's size, since only its sign
				// is used. The top never goes past the point where the last row is on the bottom
				// line.
				_top = Math.Clamp(_top - Math.Sign(e.Delta.Y) * 3, 0, Math.Max(0, _rows.Count - VisibleRows));
				// As with tiles, the cursor is kept on a visible row. The Max guards Clamp when
				// the rows don't fill the screen.
				_cursor = Math.Clamp(_cursor, _top, Math.Max(_top, Math.Min(_rows.Count - 1, _top + VisibleRows - 1)));
			}
			Changed();
			e.Handled = true;
		}

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (change.Property == BoundsProperty)
				EnsureVisible();
		}

		private int HitTest(Point p)
		{
			if (!_thumbView)
				return RowAt(p.Y);
			var area = TileArea;
			int col = (int)((p.X - area.X) / TileW), row = (int)((p.Y - area.Y) / TileH);
			if (p.X < area.X || p.Y < area.Y || col >= TileCols || row >= TileRows)
				return -1;
			int i = _top + row * TileCols + col;
			return i < _rows.Count ? i : -1;
		}

		private int RowAt(double y)
		{
			// Rows start below the title line and the column header.
			int i = (int)(y / Lh) - 2;          // below the title and header lines
			return i < 0 || i >= VisibleRows || _top + i >= _rows.Count ? -1 : _top + i;
		}

		private int VisibleRows => Lines - 5;   // title, header, separator, info line, status line

		private void EnsureVisible()
		{
			// With five lines or fewer there are no rows to show, and VisibleRows would be zero or
			// negative, so scrolling is left alone.
			if (Lines <= 5) return;
			if (ThumbView)
			{
				int cols = TileCols;
				// In tile view _top is always a multiple of the column count, so scrolling works
				// in whole tile rows. A change in the column count (a resize) is snapped back to a
				// row start here.
				int cursorRow = _cursor / cols, topRow = _top / cols;
				if (cursorRow < topRow) topRow = cursorRow;
				if (cursorRow >= topRow + TileRows) topRow = cursorRow - TileRows + 1;
				_top = Math.Max(0, topRow) * cols;
				return;
			}
			if (_cursor < _top) _top = _cursor;
			if (_cursor >= _top + VisibleRows) _top = _cursor - VisibleRows + 1;
			_top = Math.Clamp(_top, 0, Math.Max(0, _rows.Count - VisibleRows));
		}

		public override void Render(DrawingContext g)
		{
			if (_model != null)
				lock (_model)
					RenderPanel(g);
			else
				RenderPanel(g);
		}

		private void RenderPanel(DrawingContext g)
		{
			g.FillRectangle(Nc.Back, new Rect(Bounds.Size));
			int cols = Cols, lines = Lines, inner = cols - 2;
			bool results = _results != null;
			const int typeW = 9, permW = 3;
			int dateW = cols >= 70 ? 10 : 0;
			// Results show the folder path instead of permissions and date, when there is room.
			int pathW = results ? Math.Max(0, inner - 1 - typeW - 1 - Math.Max(18, inner / 2)) : 0;
			// Folder listings at 80 columns give the name 78 - 1 - 9 - 1 - 3 - 11 = 53. The date
			// and its separator drop out below 70 columns.
			int nameW = results
				? inner - 1 - typeW - (pathW > 0 ? pathW + 1 : 0)
				: inner - 1 - typeW - 1 - permW - (dateW > 0 ? dateW + 1 : 0);
			var separators = new List<int> { 1 + nameW };
			if (results)
			{
				if (pathW > 0)
					separators.Add(1 + nameW + 1 + typeW);
			}
			else
			{
				separators.Add(1 + nameW + 1 + typeW);
				if (dateW > 0)
					separators.Add(1 + nameW + 1 + typeW + 1 + permW);
			}
			int footer = lines - 3;

			if (_thumbView)
			{
				RenderTiles(g);
				separators.Clear();
			}
			else
			{
				int x = 1;
				Col(g, ref x, 1, Center("Name", nameW), Nc.Header, true);
				Col(g, ref x, 1, Center("Type", typeW), Nc.Header, !results || pathW > 0);
				if (results)
				{
					if (pathW > 0)
						Col(g, ref x, 1, Center("Folder", pathW), Nc.Header, false);
				}
				else
				{
					Col(g, ref x, 1, "Prm", Nc.Header, dateW > 0);
					if (dateW > 0)
						Col(g, ref x, 1, Center("Date", dateW), Nc.Header, false);
				}

				var pending = Queue?.PendingIds();
				var worn = WornItems();
				_cut.Clear();
				for (int i = 0; i < VisibleRows; i++)
				{
					int y = 2 + i, index = _top + i;
					bool onCursor = index == _cursor && _active;
					if (onCursor)
						Fill(g, 1, y, inner, Nc.CursorBack);
					string name = "", type = "", perms = "", date = "", path = "";
					IBrush fg = Nc.Text;
					bool noCopy = false, isMarked = false;
					if (index < _rows.Count)
					{
						var entry = _rows[index].Entry;
						var heading = _rows[index].Heading;
						if (heading != null)
						{
							// A heading fills the line and has no columns.
							Text(g, 1, y, Nc.Fit("── " + heading + " ", inner), onCursor ? Nc.CursorText : Nc.Header, null);
							continue;
						}
						if (entry == null)
						{
							name = "..";
							type = "◄UP";
							fg = Nc.Folder;
						}
						else if (entry is InvFolder folder)
						{
							name = folder.Name;
							type = folder.IsVirtual ? "►LIVE" : folder.IsSystem ? "►SYS" : "►FOLDER";
							fg = folder.IsVirtual ? Nc.Header : Nc.Folder;
							if (!results)
							{
								int created = FolderDate(folder);
								if (created > 0)
									date = DateTimeOffset.FromUnixTimeSeconds(created).LocalDateTime.ToString("yyyy-MM-dd");
							}
							if (results)
								path = _model.PathOf(folder);
						}
						else if (entry is InvItem item)
						{
							name = item.IsLink ? "→" + item.Name : item.Name;
							if (InUse(item, worn))
								name = "•" + name;
							type = TypeNames.Label(item.Type);
							// A virtual item with an empty owner mask shows no permissions.
							perms = item.IsVirtual && item.OwnerMask == 0 ? "" : item.Perms;
							noCopy = !item.CanCopy && !item.IsLink && !item.IsVirtual;
							date = item.CreatedAt <= 0 ? "" : item.Created.ToString("yyyy-MM-dd");
							if (results)
								path = _model.PathOf(item);
							fg = item.IsLink ? Nc.Dim : Nc.Text;
							if (item.IsVirtual && _model != null && PersonColor?.Invoke(_model.AgentId, item) is { } color)
								fg = color;
						}
						// Colour precedence: pending is overridden by marked, and both by the
						// cursor unless the entry is marked.
						if (entry != null && pending != null && pending.Contains(entry.Id))
						{
							if (Queue.PendingNameFor(entry.Id) is { } pendingName)
								name = (entry is InvItem { IsLink: true } ? "→" : "") + pendingName;
							fg = Nc.Pending;
						}
						isMarked = entry != null && Marked.Contains(entry.Id);
						if (isMarked)
							fg = Nc.Marked;
					}
					if (onCursor && !isMarked)
						fg = Nc.CursorText;

					x = 1;
					if (name.Length > nameW)
						Cut(index, name.TrimStart('•', '→'));
					if (results && path.Length > pathW)
						Cut(index, path);
					Col(g, ref x, y, Nc.Fit(name, nameW), fg, true);
					Col(g, ref x, y, Nc.Fit(type, typeW), fg, !results || pathW > 0);
					if (results)
					{
						if (pathW > 0)
							Col(g, ref x, y, Nc.FitLeft(path, pathW), fg, false);
					}
					else
					{
						Col(g, ref x, y, Nc.Fit(perms, permW), noCopy && !onCursor ? Nc.NoCopy : fg, dateW > 0);
						if (dateW > 0)
							Col(g, ref x, y, Nc.Fit(date, dateW), fg, false);
					}
				}
			}

			// A double frame, the line above the footer and the column separators.
			var pen = new Pen(Nc.Border, 1);
			double halfW = Cw / 2, halfH = Lh / 2;
			double left = halfW, right = (cols - 1) * Cw + halfW;
			double top = halfH, bottom = (lines - 1) * Lh + halfH;
			g.DrawRectangle(null, pen, new Rect(left - 1.5, top - 1.5, right - left + 3, bottom - top + 3));
			g.DrawRectangle(null, pen, new Rect(left + 1.5, top + 1.5, right - left - 3, bottom - top - 3));
			double footerY = footer * Lh + halfH;
			g.DrawLine(pen, new Point(left + 1.5, footerY), new Point(right - 1.5, footerY));
			foreach (int sep in separators)
			{
				double sx = sep * Cw + halfW;
				g.DrawLine(pen, new Point(sx, Lh), new Point(sx, footerY));
			}

			// The title is kept six columns short of the width, which leaves room for its padding
			// spaces and the frame corners. _cutTitle keeps the full text for the tooltip only
			// when it was shortened.
			var title = " " + Nc.Fit(Title, Math.Min(Title.Length, cols - 6)).TrimEnd() + " ";
			_cutTitle = Title.Length > cols - 6 ? Title : "";
			Text(g, Math.Max(1, (cols - title.Length) / 2), 0, title, _active ? Nc.CursorText : Nc.Border, _active ? Nc.CursorBack : Nc.Back);
			Text(g, 1, footer + 1, Nc.Fit(InfoLine(), inner), Nc.Text, null);

			var (markedCount, total) = MarkedStats();
			// Counts entries only, leaving out ".." and the headings.
			int entries = _rows.Count(r => r.Entry != null);
			var status = markedCount <= 0
				? $" {entries:N0} {(entries == 1 ? "entry" : "entries")} "
				: $" {markedCount:N0} marked ({total:N0} {(total == 1 ? "item" : "items")}) ";
			Text(g, Math.Max(1, (cols - status.Length) / 2), footer + 2, status, markedCount > 0 ? Nc.Marked : Nc.Border, Nc.Back);
			if (_quick.Length > 0)
				Text(g, 2, footer + 2, " find: " + _quick + " ", Nc.Header, Nc.Back);
		}

		private static IBrush TileBack => Nc.Screen;

		private void RenderTiles(DrawingContext g)
		{
			var area = TileArea;
			int cols = TileCols, count = cols * TileRows;
			double tileW = TileW, tileH = TileH;
			const double thumb = 128;
			// The caption gets as many character cells as fit inside the tile, less 6 pixels, and
			// never fewer than 4.
			int nameChars = Math.Max(4, (int)((tileW - 6) / Cw));
			var pending = Queue?.PendingIds();
			var worn = WornItems();
			for (int i = 0; i < count; i++)
			{
				int index = _top + i;
				if (index >= _rows.Count)
					break;
				var row = _rows[index];
				var entry = row.Entry;
				double x = area.X + i % cols * tileW;
				double y = area.Y + i / cols * tileH;
				var tile = new Rect(x + 2, y + 2, tileW - 4, tileH - 4);
				bool onCursor = index == _cursor && _active;
				bool isMarked = entry != null && Marked.Contains(entry.Id);
				g.FillRectangle(onCursor ? Nc.CursorBack : TileBack, tile);
				var picture = new Rect(x + (tileW - thumb) / 2, y + 6, thumb, thumb);

				string name;
				string glyph = "";
				IBrush fg = Nc.Text;
				Bitmap image = null;
				if (row.Heading != null)
				{
					name = row.Heading;
					fg = Nc.Header;
					glyph = "══";
				}
				else if (entry == null)
				{
					name = "..";
					fg = Nc.Folder;
					glyph = "◄ UP";
				}
				else if (entry is InvFolder folder)
				{
					name = folder.Name;
					fg = Nc.Folder;
					glyph = folder.IsSystem ? "► SYS" : "►";
				}
				else
				{
					var item = (InvItem)entry;
					name = item.IsLink ? "→" + item.Name : item.Name;
					if (InUse(item, worn))
						name = "•" + name;
					fg = item.IsLink ? Nc.Dim : Nc.Text;
					// A link shows what it points at.
					var target = item.IsLink && _model.Items.TryGetValue(item.AssetId, out var linked) ? linked : item;
					if (target.IsPicture)
						image = ThumbSource?.Get(target.AssetId);
					glyph = target.IsPicture ? "…" : TypeNames.Label(target.Type);
				}
				if (entry != null && pending != null && pending.Contains(entry.Id))
				{
					if (Queue.PendingNameFor(entry.Id) is { } pendingName)
						name = pendingName;
					fg = Nc.Pending;
				}
				if (isMarked)
					fg = Nc.Marked;
				if (onCursor && !isMarked)
					fg = Nc.CursorText;

				if (image != null)
				{
					double w = image.PixelSize.Width, h = image.PixelSize.Height;
					// Fitted into the square; small pictures are enlarged at most four times.
					double scale = Math.Min(Math.Min(thumb / w, thumb / h), 4);
					var dest = new Rect(picture.X + (thumb - w * scale) / 2, picture.Y + (thumb - h * scale) / 2, w * scale, h * scale);
					g.FillRectangle(Brushes.Black, dest);
					using (g.PushRenderOptions(new RenderOptions
					{
						BitmapInterpolationMode = scale > 1 ? BitmapInterpolationMode.None : BitmapInterpolationMode.HighQuality
					}))
						g.DrawImage(image, dest);
				}
				else
				{
					var label = Make(glyph, fg);
					g.DrawText(label, new Point(picture.X + (thumb - label.Width) / 2, picture.Y + (thumb - label.Height) / 2));
				}
				var caption = Make(Nc.Fit(name, nameChars).TrimEnd(), fg);
				g.DrawText(caption, new Point(x + (tileW - caption.Width) / 2, picture.Bottom + 2));
				if (isMarked)
					g.DrawRectangle(null, new Pen(Nc.Marked, 2), tile);
			}
		}

		private string InfoLine()
		{
			var current = Current;
			if (_model == null)
				return "No inventory loaded";
			// On a heading row, the info line shows the heading.
			if (current == null && _cursor < _rows.Count && _rows[_cursor].Heading is { } heading)
				return heading;
			if (current == null)
			{
				if (_results != null)
					return "Enter = back to folder view";
				return _trail != null && _folder?.Id == _trail.EntryFolder ? "Up: back to the results" : "Up one level";
			}
			var editing = Queue?.HasOpen(current.Id) ?? false ? "  · edit pending" : "";
			if (SearchesSpace.SearchOf(current) is { } search)
				return current.Name + "  · " + search.Describe() + " · Enter runs it, F4 changes it";
			if (current is InvFolder folder)
			{
				int count;
				lock (_model)
					count = _model.CountItems(folder);
				return $"{folder.Name}  ({count:N0} {(count == 1 ? "item" : "items")}){editing}";
			}
			var item = (InvItem)current;
			if (item.IsVirtual)
				return item.Desc.Length <= 0
					? item.Name + "  · F3 or Enter to answer"
					: item.Name + "  · " + item.Desc;
			var where = WhereWorn(item, WornPoint);
			var wornAt = where is { Length: > 0 } ? " · " + where : "";
			return $"{item.Name}{wornAt}  · {_model.CreatorName(item)}{editing}";
		}

		/// <summary>
		/// Pads to centre, with any odd space going to the right. "Name" in 10 becomes PadLeft(7)
		/// and then PadRight(10), so three spaces, the word, three spaces. Text as wide as the
		/// column or wider is cut to the width.
		/// </summary>
		private static string Center(string s, int w) =>
			s.Length < w ? s.PadLeft((w + s.Length) / 2).PadRight(w) : s.Substring(0, w);

		private void Col(DrawingContext g, ref int x, int y, string text, IBrush fg, bool sep)
		{
			Text(g, x, y, text, fg, null);
			x += text.Length + (sep ? 1 : 0);
		}

		private sealed record Row(InvEntry Entry, string Heading = null);
	}

	/// <summary>How a pane orders a folder's contents: by name, by type, or newest first.</summary>
	public enum SortMode { Name, Type, Date }
}
