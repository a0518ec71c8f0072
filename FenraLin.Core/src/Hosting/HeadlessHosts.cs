using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;
using FenraLin.Rlv;
using System.Diagnostics;

namespace FenraLin.Hosting;

/// <summary>
/// The avatar sessions MC runs without a window, on one host thread (<see cref="HostLoop"/>): logs an avatar in
/// with the password it has kept (CredentialStore), keeps the ones it was asked to keep online logged in and
/// logs them back in when they drop, logs them out when told, syncs the inventory at login and saves the local
/// cache after each change, and applies the programs' changes through the avatar's OpQueue.
/// </summary>
public sealed class HeadlessHosts : IAvatarHosts
{
	private readonly HostLoop _loop;
	private readonly Dictionary<UUID, Av> _avatars = new();
	private readonly SemaphoreSlim _loginGate = new(1);
	private bool _stopping;

	public HeadlessHosts(HostLoop loop, AppSettings settings)
	{
		_loop = loop;
		Settings = settings;
	}

	public AppSettings Settings { get; set; }
	private Preferences Prefs => Settings.Prefs;

	/// <summary>Everything the running is said, where a window would show it.</summary>
	public event Action<string>? Said;
	/// <summary>What he says, so the terminal MC was started from can hear it.</summary>
	public void Show(string text) => Said?.Invoke(text);

	public IHostThread Thread => _loop;

	public AvatarHost? Find(string avatarKey) =>
		_avatars.Values.FirstOrDefault(a => a.Host is { } h && a.Session == h.Session && a.Online
			&& EventLog.Key(h.Name) == avatarKey)?.Host;

	public List<string> OnlineNames() =>
		_avatars.Values.Where(a => a.Online).Select(a => a.Session!.AvatarName).ToList();

	/// <summary>Keep an avatar logged in, and log it back in if it drops: now, and when it next drops.</summary>
	public async Task KeepOnlineAsync(string user)
	{
		_named.Add(user);
		_keep.Add(user);
		var why = await LoginAsync(user, "last", false);
		if (why is null) return;
		Show($"{user}: not logged in: {why}.");
		if (KeepTrying(why)) ScheduleRelogin(user, 0);
		else _keep.Remove(user);
	}

	/// <summary>
	/// Log an avatar in with the password MC has kept for it and sync its inventory.
	/// <paramref name="start"/> is where the avatar goes: last, home, or a region name.
	/// Null when it came up; otherwise why it didn't, in words.
	/// </summary>
	public async Task<string?> LoginAsync(string avatar, string start, bool force)
	{
		// One login at a time: the checks for an online session and another viewer, and the
		// session setup, must not interleave with a second login of the same avatar.
		await _loginGate.WaitAsync();
		try
		{
			if (_stopping) return "MC is stopping";
			// Already online here counts as logged in, so a second KeepOnline or program login
			// returns success instead of starting a parallel session.
			if (_avatars.Values.Any(a => a.Online && OtherViewers.SameAvatar(a.Session!.AvatarName, avatar))) return null;

			var all = AppSettings.Load();
			// Logins saved on disk are searched before the ones in memory, so a login saved by
			// another MC process after this one started is still found.
			var user = all.SavedLogins.Concat(Settings.SavedLogins).FirstOrDefault(u => OtherViewers.SameAvatar(u, avatar));
			var password = user is null ? null : CredentialStore.Load(user);
			if (user is null || password is null)
				return $"{avatar} has no saved login in MC: save one with FenraLin --save-login \"{avatar}\" "
					+ "(or log in once in MC's window with \"Remember password\" ticked)";
			// Logging in the same avatar again would end the other viewer's session, so without
			// force this refuses rather than take it over.
			if (!force && OtherViewers.Find().FirstOrDefault(o => o.Avatar is not null && OtherViewers.SameAvatar(o.Avatar, user)) is { } viewer)
				return $"{viewer.Avatar} is online in {viewer.Viewer} on this computer; logging in here would log that out (force: true does it anyway)";

			// The start becomes the login location: "last", "home", or "uri:Region&x&y&z" with
			// whole-number coordinates from the parsed SLurl. Anything else becomes empty and is
			// refused below.
			var start_loginstr = start.Trim().ToLowerInvariant() switch
			{
				"" or "last" => "last",
				"home" => "home",
				var _ when Slurl.TryParse(start) is { } sl => $"uri:{sl.Region}&{(int)sl.X}&{(int)sl.Y}&{(int)sl.Z}",
				var _ => ""
			};
			if (start_loginstr.Length == 0)
				return $"\"{start}\" isn't a place to start: last, home, or a region name";

			Show($"Logging {user} in…");
			var session = new SlSession { SendAppearance = Prefs.ShowDressed };
			// The stored two-factor hash is looked up by lower-cased name, from disk first, then
			// memory; an empty hash means none is kept.
			var mfaHash = all.MfaHashes.GetValueOrDefault(user.ToLowerInvariant(),
				Settings.MfaHashes.GetValueOrDefault(user.ToLowerInvariant(), ""));
			Av? av = null;
			try
			{
				var outcome = await session.LoginAsync(user, password, start_loginstr, "", mfaHash, false, CancellationToken.None);
				if (!outcome.Success)
				{
					if (outcome.NeedsMfa)
						return "the account asks for a two-factor code: run FenraLin --save-login \""
							+ user + "\" in a terminal to give it (MC then remembers this computer for a while)";
					return outcome.NeedsTos
						? "Linden Lab's terms (or an important message) must be accepted first: run FenraLin --save-login \"" + user + "\" in a terminal, or log in once with a viewer"
						: outcome.Message.Length > 0 ? outcome.Message : outcome.Reason;
				}

				if (!session.Online) return "the login didn't stay up";
				// The saved two-factor hash is replaced only when the grid sent a new one.
				UpdateSettings(s =>
				{
					s.AvatarNames[session.AgentId.ToString()] = session.AvatarName;
					if (outcome.MfaHash.Length > 0) s.MfaHashes[user.ToLowerInvariant()] = outcome.MfaHash;
				});
				// The session is handed over only when AfterLoginAsync returns; until then av
				// stays null and the finally disposes it, so a failed or thrown login leaves no
				// open session behind.
				av = await AfterLoginAsync(session, user);
				// A later login of an avatar once asked to be kept online puts it back on the keep
				// list, even after a refusal took it off.
				if (_named.Contains(user)) _keep.Add(user);
				return null;
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
			finally
			{
				if (av is null) session.Dispose();
			}
		}
		finally
		{
			_loginGate.Release();
		}
	}

	private async Task<Av> AfterLoginAsync(SlSession session, string user)
	{
		var agent = session.AgentId;
		// The Av, with its model and queue, outlives sessions, so a relogin reuses the inventory
		// already in memory and only the first login reads a viewer cache from disk.
		if (!_avatars.TryGetValue(agent, out var av))
		{
			InventoryModel? local = null;
			foreach (var candidate in ViewerCache.Find(Settings.ExtraCacheDirs).Where(x => x.AgentId == agent && !x.IsLibrary))
			{
				// A cache that won't load is skipped; if none loads, the avatar starts from an
				// empty model and the sync fills it.
				try { local = await Task.Run(() => ViewerCache.Load(candidate, true)); break; } catch { /* try the next */ }
			}
			_avatars[agent] = av = new Av(local ?? new InventoryModel { AgentId = agent });
		}

		av.User = user;
		// Changes serializes sync and program changes on one model: ApplyAsync holds it too, so a
		// batch never runs against a half-synced inventory.
		await av.Changes.WaitAsync(); // wait for the in-flight SyncAsync to finish *before* we kick off a new one
		try
		{
			av.Session = session;
			av.LoggingOut = false;
			// Synced stays false until the sync ends, which stops SaveLocalAsync from writing a
			// partial model over the cache.
			av.Synced = false;
			TellOnlineHere();
			Wire(av, session);

			var watch = Stopwatch.StartNew();
			var model = av.Model;
			try
			{
				var sync = await Task.Run(() => session.SyncAsync(model, new Progress<string>(_ => { })));
				av.Synced = true;
				await SaveLocalAsync(av);
				Show($"{session.AvatarName} is online in {session.RegionName}; inventory synced in {watch.Elapsed.TotalSeconds:0.0}s: {sync}");

				new ContactSync(session, model, Show).StartAsync();
			}
			catch (Exception ex) when (ex is not OutOfMemoryException)
			{
				Show($"{session.AvatarName} is online in {session.RegionName}, but the inventory didn't sync ({ex.Message}); "
					+ "programs see it as last saved until the next login.");
			}
		}
		finally { av.Changes.Release(); }

		// Groups and offline messages are fetched after Changes is released, so they don't hold up
		// program changes.
		try { av.Groups = await session.LearnGroupsAsync(); }
		catch { }
		try { await session.FetchOfflineMessagesAsync(); }
		catch { /* the offline IMs sit on the grid for next time */ }

		return av;
	}

	public async Task<string?> LogoutAsync(string avatarKey)
	{
		var av = _avatars.Values.FirstOrDefault(a => a.Online && EventLog.Key(a.Session!.AvatarName) == avatarKey);
		if (av is null) return null; // no session: nothing to do
		// Logging out on purpose takes the avatar off the keep list first, so the disconnect that
		// follows schedules no relogin.
		_keep.Remove(av.User);
		await LogOutAsync(av);
		return null;
	}

	private async Task LogOutAsync(Av av)
	{
		var s = av.Session; if (s == null) return;
		var name = s.AvatarName;
		Show($"Logging {name} out…");
		// LoggingOut is set before the logout so the Disconnected handler sees it and skips the
		// relogin path.
		av.LoggingOut = true;
		await SaveLocalAsync(av);
		await s.LogoutAsync();
		s.Dispose();
		EndSession(av, s);
		Show($"{name} logged out.");
	}

	public async Task StopAsync()
	{
		// Set first so a pending relogin or a login waiting on the gate gives up instead of
		// starting a session during shutdown.
		_stopping = true;
		await Task.WhenAll(_avatars.Values.Where(a => a.Online).ToList().Select(async av =>
		{
			try
			{
				await LogOutAsync(av);
			}
			catch (Exception ex)
			{
				Show($"Logging {av.Session?.AvatarName} out: {ex.Message}");
			}
		}));
		OnlineHere.Set(Array.Empty<string>());
	}

	private void EndSession(Av av, SlSession s)
	{
		// Only the session being ended is cleared; a newer session on the same Av is left as it
		// is.
		if (av.Session == s) av.Session = null;
		av.Host?.Prompts.Clear();
		av.Host = null;
		TellOnlineHere();
	}

	private void TellOnlineHere() => OnlineHere.Set(OnlineNames());

	// Avatars kept online during this run of MC: logged back in when they drop, until logged out on purpose.
	private readonly HashSet<string> _keep = new(SameAvatar.Instance);
	// Avatars asked to be kept online; a later login of one of them keeps it online again.
	private readonly HashSet<string> _named = new(SameAvatar.Instance);
	public static readonly TimeSpan[] Retry =
	[
		TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2),
		TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10)
	];

	/// <summary>Firstname.Lastname and Firstname Lastname are one avatar from the user's side.</summary>
	private sealed class SameAvatar : IEqualityComparer<string>
	{
		public static readonly SameAvatar Instance = new();
		public bool Equals(string? a, string? b) => EventLog.Key(a ?? "") == EventLog.Key(b ?? "");
		public int GetHashCode(string s) => EventLog.Key(s).GetHashCode();
	}

	/// <summary>Is what the grid said a thing to try again about (an open viewer) rather than to stop over (a wrong password)?</summary>
	public static bool KeepTrying(string why)
	{
		// "on this computer" is checked first because the own-viewer refusal also contains "logged
		// in", which is in the stop list.
		var w = why.ToLowerInvariant();
		if (w.Contains("on this computer")) return true;
		string[] stop = ["another viewer", "logged in", "elsewhere", "another location", "no saved login", "password", "two-factor", "terms", "suspended", "banned"];
		// Any reason not in the stop list, such as a timeout or a network error, is retried.
		return !stop.Any(w.Contains);
	}

	private void ScheduleRelogin(string user, int attempt)
	{
		// The wait grows per attempt and then stays at the last step: attempt 0 waits 30s, 3 waits
		// 5 min, 7 still waits 10 min.
		var wait = Retry[Math.Min(attempt, Retry.Length - 1)];
		Show($"{user}: trying to log in again in "
			+ (wait.TotalMinutes >= 1 ? $"{wait.TotalMinutes:0} min" : $"{wait.TotalSeconds:0}s") + ".");
		// The delay runs off the host thread; the retry itself is posted back to the loop, where
		// _keep and _avatars are read.
		Task.Delay(wait).ContinueWith(_ => _loop.Post(async () =>
		{
			// Checked after the wait, so a logout or shutdown during it cancels the retry.
			if (_stopping || !_keep.Contains(user)) return;
			if (_avatars.Values.Any(a => a.Online && OtherViewers.SameAvatar(a.Session!.AvatarName, user))) return;
			if (OtherViewers.Find().FirstOrDefault(o => o.Avatar is not null
					&& OtherViewers.SameAvatar(o.Avatar, user)) is { } viewer)
			{
				Show($"{user} is online in {viewer.Viewer} here; not logging it in over that.");
				ScheduleRelogin(user, attempt + 1);
				return;
			}
			var why = await LoginAsync(user, "last", false);
			if (why is null) return;
			Show($"{user}: not logged in: {why}.");
			if (KeepTrying(why)) ScheduleRelogin(user, attempt + 1);
			else
			{
				_keep.Remove(user); // a wrong password doesn't come right by trying again
				Show($"{user}: not trying again (log it in with a program, or restart MC).");
			}
		}));
	}

	private void Wire(Av av, SlSession s)
	{
		var host = new AvatarHost(s, _loop, EventLog.For(s.AvatarName))
		{
			Model = () => av.Model,
			Queue = () => av.Queue,
			Prefs = () => Prefs
		};
		av.Host = host;
		host.Note += Show;
		host.Changed += async () =>
		{
			try { if (s.Online) av.Groups = await s.LearnGroupsAsync(); }
			catch { }
			await SaveLocalAsync(av);
		};
		host.OfferAccepted += (offer, folder) => _ = ReadBackAsync(av, s, folder);

		var hub = host.Chat;
		hub.Level = Prefs.Notifications;
		hub.ShowTyping = () => Prefs.ShowsTyping(av.Model.AgentId);
		hub.SendTyping = () => Prefs.SendsTyping(av.Model.AgentId);

		s.Status += Show;
		s.ChatReceived += line =>
		{
			ChatLog.Write(s.AvatarName, line);
			hub.Post(line);
		};
		s.FriendPresence += (id, legacy, online) => _loop.Post(async () =>
		{
			// Presence from a session this Av has since replaced is dropped.
			if (av.Session != s) return;
			var notices = ContactBook.For(s.AgentId).NoticeMode(id, Prefs.FriendNotices);
			if (notices != "both" && notices != "chat") return;
			// With no name given, it is looked up, and failing that the first 8 characters of the
			// key are shown.
			legacy = legacy.Length > 0 ? legacy : await s.NameAsync(id) ?? id.ToString()[..8];
			var line = new ChatLine(DateTime.Now, "Local chat", UUID.Zero, id, legacy, online ? "is online." : "is offline.",
				false, false, ChatVolume.Normal, true, UUID.Zero);
			ChatLog.Write(s.AvatarName, line);
			hub.Post(line);
		});
		s.FriendshipEnded += (id, name) => _loop.Post(() =>
		{
			var cache = FriendCache.Load(s.AgentId);
			name = cache.EndedNow(id, name.Length > 0 ? name : s.KnownName(id) ?? "").Name;
			cache.Save(s.AgentId);
			Show($"{s.AvatarName}: {(name.Length > 0 ? name : "someone")} ended your friendship.");
		});
		// The friend list is kept as the window keeps it, so the Outbox finds friends by name while
		// logged out. Only the first non-empty list counts as the login's snapshot.
		bool snapshot = false;
		void KeepFriends() => _loop.Post(() =>
		{
			if (av.Session != s) return;
			var friends = s.Friends.ToList();
			var cache = FriendCache.Load(s.AgentId);
			cache.Update(friends.Select(f => (f.UUID, f.Name.Length > 0 ? f.Name : s.KnownName(f.UUID) ?? "", f.IsOnline,
				f.CanSeeMeOnline, f.CanSeeMeOnMap, f.CanModifyMyObjects)).ToList(), !snapshot && friends.Count > 0);
			snapshot |= friends.Count > 0;
			cache.Save(s.AgentId);
		});
		s.FriendsChanged += KeepFriends;
		KeepFriends();

		s.SetRlv(Prefs.RlvAvatars.Contains(av.Model.AgentId.ToString()));
		host.SendOutboxAsync(); // finish anything a local command queued while offline
		if (Settings.AvatarNames.GetValueOrDefault(s.AgentId.ToString()) != s.AvatarName)
		{
			Settings.AvatarNames[s.AgentId.ToString()] = s.AvatarName;
			Settings.Save();
		}

		s.Rlv.InventoryQuery = (behaviour, option, ctx) =>
		{
			// The model is shared with sync and change threads; RLV queries read it under its
			// lock.
			lock (av.Model) return RlvShared.Answer(av.Model, behaviour, option, ctx);
		};
		s.Rlv.ForceOther = (behaviour, option, objectName, caller) => RlvForce(av, s, behaviour, option, objectName, caller);
		s.Rlv.Report += text => Show($"{s.AvatarName}: {text}");
		s.MoneyMoved += t =>
		{
			MoneyLog.Write(s.AvatarName, t);
			var from = t.OtherName.Length > 0 ? t.OtherName : "someone";
			if (t.Amount > 0) Show($"{s.AvatarName} received {MoneyText.Format(t.Amount)} from {from} ({t.Kind}).");
			else if (t.Amount < 0) Show($"{s.AvatarName}: {MoneyText.Format(t.Amount)} to {from} ({t.Kind}). Balance {MoneyText.Format(t.BalanceAfter)}.");
		};
		s.RequestBalance();
		s.GridAlert += text => Show($"{s.AvatarName}: {text}");
		s.TeleportEnded += arrived => Show(arrived ? $"{s.AvatarName} is in {s.RegionName}." : $"{s.AvatarName}: the teleport didn't go through.");
		s.Rebaked += (ok, took, said) => Show(ok ? $"{s.AvatarName}: rebaked ({took.TotalSeconds:0}s)." : $"{s.AvatarName}: the rebake didn't go through ({said}).");
		s.AttachmentGone += item => _loop.Post(() => _ = DropCurrentOutfitLinkAsync(av, s, item));
		s.LoadGestures();
		s.Disconnected += reason => _loop.Post(async () =>
		{
			hub.Ended(reason);
			// After an on-purpose logout, or when a newer session has taken over, this one must
			// not end the session or relogin.
			if (av.Session != s || av.LoggingOut) return; // logged out on purpose, or a newer session
			// Session is cleared before the save, so Online is false and only justDisconnected
			// lets the save go through.
			av.Session = null; s.Abandon();
			try { await SaveLocalAsync(av, justDisconnected: true); } catch { }
			EndSession(av, s);
			var why = reason.Length == 0 ? "logged out" : reason.Trim().TrimEnd('.');
			Show($"{s.AvatarName} disconnected: {why}.");
			if (_stopping || !_keep.Contains(av.User)) return; // not kept online: left offline
			if (KeepTrying(why)) ScheduleRelogin(av.User, 0);
			else
			{
				_keep.Remove(av.User);
				Show($"{av.User}: not logging it back in: it may be in use elsewhere.");
			}
		});
		s.RequestParcel();
	}

	private bool RlvForce(Av av, SlSession s, string behaviour, string option, string objectName, RlvAttachment caller)
	{
		if (behaviour == "setgroup")
		{
			var id = UUID.Zero;
			var name = option;
			if (!option.Equals("none", StringComparison.OrdinalIgnoreCase) && !UUID.TryParse(option, out id))
			{
				// a group name: from the groups the avatar is in
				var g = av.Groups.FirstOrDefault(x => x.Name.Equals(option, StringComparison.OrdinalIgnoreCase));
				// Group is compared against a default value: a name matching no group the avatar
				// is in makes the command unknown.
				if (g.ID == UUID.Zero) return false;
				id = g.ID;
				name = g.Name;
			}
			else if (id != UUID.Zero)
			{
				var g = av.Groups.FirstOrDefault(x => x.ID == id);
				if (g.ID != UUID.Zero) name = g.Name;
			}
			s.ActivateGroup(id);
			Show($"RLV: {objectName} changed {s.AvatarName}'s group tag to {(id == UUID.Zero ? "none" : name)}.");
			return true;
		}
		if (RlvWear.IsWearingCommand(behaviour))
		{
			if (!Prefs.RlvWearing.Contains(av.Model.AgentId.ToString()))
			{
				Show($"RLV: {objectName} asked to change what {s.AvatarName} wears; wearing is off for this avatar (Preferences → RLV).");
				// Returning false would report the command as unknown; true marks it handled,
				// though refused.
				return true; // refused, not unknown
			}
			_loop.Post(() => _ = RlvWearAsync(av, s, behaviour, option, objectName, caller));
			return true;
		}
		return false;
	}

	private async Task RlvWearAsync(Av av, SlSession s, string behaviour, string option, string objectName, RlvAttachment caller)
	{
		var gate = AvatarHost.WearGate(av.Model.AgentId); // one outfit change at a time per avatar
		await gate.WaitAsync();
		try
		{
			// Checked after the gate, since the session may have ended or been replaced while
			// waiting.
			if (av.Session != s || !s.Online) return;
			var ctx = new RlvContext(s.Rlv.Attachments?.Invoke() ?? [], caller);
			WearPlan plan;
			lock (av.Model)
				plan = RlvWear.Plan(av.Model, s.Rlv, ctx, behaviour, option);
			var done = plan.IsEmpty ? "nothing to change" : await s.ApplyWearAsync(plan, av.Model);
			if (!plan.IsEmpty)
			{
				await Task.Delay(1500); // let the server settle, then see what the inventory now is
				await new OpRunner(s).RefreshTreeAsync(av.Model, SlSession.CofOf(av.Model));
			}
			var refused = plan.Refused.Count > 0
				? " Held back: " + string.Join("; ", plan.Refused.Take(3)) + (plan.Refused.Count > 3 ? "…" : "") + "."
				: "";
			Show($"RLV: {objectName} @{behaviour}{(option.Length > 0 ? ":" + option : "")} on {s.AvatarName}: {done}.{refused}");
		}
		catch (Exception ex)
		{
			Show("RLV wearing failed: " + ex.Message);
		}
		finally { gate.Release(); }
	}

	private async Task DropCurrentOutfitLinkAsync(Av av, SlSession s, UUID item)
	{
		if (av.Session != s) return;
		List<UUID> links;
		lock (av.Model)
		{
			// links in the Current Outfit folder (not the library's) to the item just taken off
			var cof = av.Model.Folders.Values.FirstOrDefault(f => f.PreferredType == "current" && !f.IsLibrary);
			links = cof?.Items.Where(i => i.IsLink && i.AssetId == item).Select(i => i.Id).ToList() ?? [];
		}
		if (links.Count == 0) return;
		try
		{
			await s.UnlinkAsync(links);
			await new OpRunner(s).RefreshTreeAsync(av.Model, SlSession.CofOf(av.Model));
		}
		catch { }
	}

	private async Task ReadBackAsync(Av av, SlSession s, UUID folder)
	{
		await Task.Delay(1500); // let the server settle before asking it
		if (av.Session != s) return;
		try
		{
			await new OpRunner(s).RefreshTreeAsync(av.Model, folder);
			lock (av.Model) av.Model.Link();
			await SaveLocalAsync(av);
		}
		catch { /* the next attach picks it up */ }
	}

	/// <summary>
	/// Program commands, run the same way the window runs them. Unless <paramref name="queued"/>, they are
	/// added to the avatar's queue first, so they are listed there with the rest.
	/// </summary>
	public async Task<string?> ApplyAsync(AvatarHost host, IReadOnlyList<InvOp> ops, bool queued = false)
	{
		var av = _avatars.Values.FirstOrDefault(a => a.Host == host && a.Online);
		if (av == null) return "offline";
		await av.Changes.WaitAsync();
		try
		{
			try
			{
				// Checked again after waiting on Changes: the avatar may have dropped or relogged
				// with a new host meanwhile.
				if (!av.Online || av.Host != host) return "offline";
				if (!queued)
				{
					// a change already waiting in the queue for the same target goes first
					var open = ops.FirstOrDefault(o => av.Queue.HasOpen(o.TargetId));
					// Refusing stops a program change from running around a pending one for the
					// same target, which would apply them out of order.
					if (open != null) return $"\"{open.TargetName}\" has a change waiting in MC's queue (Commands → Pending changes in MC's window); apply or discard that first";
				}
				if (!queued)
				{
					foreach (var op in ops) op.By = "program";
					av.Queue.AddRange(ops);
				}
				var runner = new OpRunner(av.Session)
				{
					// another avatar logged in here
					Peers = id => _avatars.Values.FirstOrDefault(a => a.Model.AgentId == id && a.Online) is { } peer
						? (peer.Session!, peer.Model) : null
				};
				// Run off the host thread so the runner's awaits can't deadlock on calls that need
				// this thread.
				await Task.Run(() => runner.RunAsync(av.Queue, av.Model, null, ops)); // off this thread: no calls to block on
				if (!queued)
				{
					// take this batch's open ones off the queue again
					var done = ops.Where(o => o.IsOpen).ToList();
					// Only this batch's ops still open are removed; ops queued by others stay.
					if (done?.Count > 0) av.Queue.Remove(done);
				}
				await SaveLocalAsync(av);
				return null;
			}
			catch (Exception ex)
			{
				if (!queued)
				{
					var open = ops.Where(o => o.IsOpen).ToList();
					if (open?.Count > 0) av.Queue.Remove(open);
				}
				return ex.Message;
			}
		}
		finally { av.Changes.Release(); }
	}

	/// <summary>Writes the avatar's synced inventory to the local cache (off the command thread): while it is
	/// online, or right after it disconnected.</summary>
	private async Task SaveLocalAsync(Av av, bool justDisconnected = false)
	{
		// Reads as !Synced || (!Online && !justDisconnected): an unsynced model is never saved,
		// and an offline one only right after a drop.
		if (!av.Synced || !av.Online && !justDisconnected) return;
		var model = av.Model;
		try
		{
			await Task.Run(() =>
			{
				lock (model) LocalCache.Save(model);
			});
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Show("Couldn't save the local cache: " + ex.Message);
		}
	}

	/// <summary>Read the current settings from disk (or take the ones in memory), change them, save them and keep them.</summary>
	public void UpdateSettings(Action<AppSettings> change)
	{
		// Changes are made to the on-disk copy when it loads, so settings another process saved
		// aren't overwritten with stale ones from memory.
		var loaded = AppSettings.TryLoad(out var saved);
		var s = loaded ? saved : Settings;
		change(s);
		s.Save();
		Settings = s;
	}

	private sealed class Av(InventoryModel model)
	{
		public InventoryModel Model { get; set; } = model;
		/// <summary>
		/// The queue is loaded once per Av from the agent's own store and kept across sessions.
		/// </summary>
		public OpQueue Queue { get; } = OpQueue.Load(model.AgentId);
		public SlSession? Session { get; set; }
		public AvatarHost? Host { get; set; }
		public string User { get; set; } = "";
		public List<Group> Groups { get; set; } = [];
		public SemaphoreSlim Changes { get; } = new(1);
		public bool LoggingOut { get; set; }
		public bool Synced { get; set; }
		public bool Online => Session?.Online == true;
	}
}
