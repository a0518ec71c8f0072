using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using FenraLin.Data;

namespace FenraLin.UI;

/// <summary>Plays notification sounds. On Windows through WINMM straight from memory;
/// elsewhere the sound is written to a file and handed to a command-line player.</summary>
internal static class SoundPlayer
{
	private const uint SND_ASYNC = 0x0001;
	private const uint SND_NODEFAULT = 0x0002;
	private const uint SND_MEMORY = 0x0004;

	[DllImport("winmm.dll", EntryPoint = "PlaySound")]
	private static extern bool PlaySound(nint sound, nint module, uint flags);

	/// <summary>Plays the sound set for an event, unless notifications are quiet or the
	/// event has no sound.</summary>
	public static void Notify(Preferences p, string agentId, SoundEvent e)
	{
		if (p.Notifications == "quiet") return;
		var set = Sounds.For(p, agentId);
		var reference = Sounds.Resolve(set, e);
		if (reference is null) return;
		// Two seconds coalesce an arrival of several things at once into one sound.
		lock (Gate)
		{
			// The key is agent and event. A null agent is counted as "".
			if (LastPlayed.TryGetValue((agentId ?? "", e), out var when)
				&& DateTime.UtcNow - when < TimeSpan.FromSeconds(2)) return;
			LastPlayed[(agentId ?? "", e)] = DateTime.UtcNow;
		}
		Play(reference, set.Volume);
	}

	// Plays a sound reference at a volume. SND_NODEFAULT stops a missing sound from
	// turning into the system beep.
	public static void Play(string reference, int volume)
	{
		// Off the calling thread: the WAV is loaded and brought to the volume here.
		_ = Task.Run(() =>
		{
			try
			{
				var wav = Load(reference);
				// A volume of 0 or less plays nothing.
				if (wav is null || volume <= 0) return;
				// The level-adjusted copy is what gets played, so the same sound at two
				// levels isn't the same file.
				var sound = SoundFiles.AtVolume(wav, volume);
				if (OperatingSystem.IsWindows())
				{
					PlayWindows(sound);
					return;
				}

				PlayWithCommand(reference, volume, sound);
			}
			catch (Exception)
			{
				// No sound device, or nothing to play it with: the event happened, hearing
				// it isn't what it's worth breaking anything over.
			}
		});
	}

	// What a sound reference is worth in bytes of WAV: a built-in sound from the app's
	// resources, a sound from a user's own theme, or "file:" and a single file.
	private static readonly Dictionary<string, byte[]> Loaded = new();

	public static byte[]? Load(string reference)
	{
		// Only built-in sounds are ever put in this cache. File and user-theme sounds are read
		// from disk each time.
		lock (Gate) if (Loaded.TryGetValue(reference, out var b)) return b;
		byte[]? wav = null;
		// A sound of its own by itself, not a theme: the whole file, nothing cut from it.
		if (reference.StartsWith("file:", StringComparison.Ordinal))
		{
			// Only the file-name part of the reference is used, and it is looked up in CustomDir.
			var file = Path.Combine(Sounds.CustomDir, Path.GetFileName(reference["file:".Length..]));
			if (File.Exists(file)) wav = File.ReadAllBytes(file);
			return wav;
		}
		var parts = Sounds.Split(reference);
		if (parts is null) return null;
		var (theme, name) = parts.Value;
		// One of your own: a file in the themes folder, found by the theme's name and the
		// event's name. It is cut to ten seconds.
		if (theme.StartsWith("user/", StringComparison.Ordinal))
		{
			var path = Sounds.UserThemeFile(Sounds.ThemesDir, theme, name);
			// Missing from the user's theme: fall back to the built-in sound for the event.
			if (path is null) return Load(Sounds.BuiltIn("norton", name));
			var pcm = SoundFiles.Decode(path);
			// At 44100 Hz stereo this keeps 10 × 44100 × 2 = 882000 samples.
			if (pcm.Seconds > 10) pcm = pcm with { Samples = pcm.Samples[..((int)(10 * pcm.Rate) * pcm.Channels)] };
			return SoundFiles.Encode(pcm, 1);
		}
		using var s = typeof(SoundPlayer).Assembly.GetManifestResourceStream($"FenraLin.Assets.Sounds.{theme}.{name}.wav");
		if (s is null) return null;
		using var ms = new MemoryStream();
		s.CopyTo(ms);
		wav = ms.ToArray();
		lock (Gate) Loaded[reference] = wav;
		return wav;
	}

	/// <summary>Windows: hand the sound to WINMM from memory, so nothing on disk.
	/// Everywhere else this doesn't run at all and a file goes to a command instead.</summary>
	private static void PlayWindows(byte[] wav)
	{
		var mem = Marshal.AllocHGlobal(wav.Length);
		Marshal.Copy(wav, 0, mem, wav.Length);
		lock (Gate)
		{
			// Starting the new sound and freeing the previous buffer happen under one lock, so two
			// threads don't free the same block.
			PlaySound(mem, IntPtr.Zero, SND_ASYNC | SND_MEMORY | SND_NODEFAULT);
			// Async and from memory: the memory has to stay put until the sound is over,
			// and the next sound is the one that says so.
			if (_playing != IntPtr.Zero) Marshal.FreeHGlobal(_playing);
			_playing = mem;
		}
	}

	private static readonly object Gate = new();
	private static nint _playing;
	private static string? _command;  // the one that worked, found once rather than per sound

	// When each agent last heard each event, so a burst of the same event plays once.
	private static readonly Dictionary<(string, SoundEvent), DateTime> LastPlayed = new();

	private static void PlayWithCommand(string reference, int volume, byte[] wav)
	{
		var dir = Path.Combine(AppInfo.UserTemp, "sounds");
		// Named by a hash of the reference, the volume and the length: the same sound at
		// two levels is two files, and a file that's already written isn't written again.
		Directory.CreateDirectory(dir);
		// The name is the first 16 hex characters of the hash, then "-{volume}-{length}.wav", e.g.
		// "…-80-12345.wav".
		var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(reference))).Substring(0, 16)
			+ $"-{volume}-{wav.Length}.wav";
		var path = Path.Combine(dir, name);
		if (!File.Exists(path)) File.WriteAllBytes(path, wav);
		if (OperatingSystem.IsMacOS()) { Start("afplay", path); return; }
		// Elsewhere the first of these players that is installed.
		foreach (var cmd in _command is null ? new[] { "paplay", "pw-play", "aplay" } : new[] { _command })
		{
			try
			{
				// The path is quoted here, so Start is told not to quote again. aplay also gets -q
				// to keep it quiet.
				Start(cmd, cmd == "aplay" ? "-q " + Quote(path) : Quote(path), quoted: true);
				// The first player that starts is remembered for later sounds.
				_command = cmd;
				break;
			}
			catch (System.ComponentModel.Win32Exception)
			{
				// Not there: try the next one. If one that was working isn't now, look
				// again next time.
				if (_command is not null) _command = null;
			}
		}
	}

	/// <summary>
	/// Wraps the string in double quotes and escapes any quotes inside it with a backslash.
	/// </summary>
	private static string Quote(string s) => "\"" + s.Replace("\"", "\\\"") + "\"";

	private static void Start(string cmd, string args, bool quoted = false)
	{
		var info = new System.Diagnostics.ProcessStartInfo(cmd, quoted ? args : Quote(args))
		{
			UseShellExecute = false, CreateNoWindow = true,
		};
		// The process isn't waited on. Only its handle is released.
		System.Diagnostics.Process.Start(info)?.Dispose();
	}
}
