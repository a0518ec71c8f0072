using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FenraLin.Data;

/// <summary>The saved sign-in, kept in the OS's own secret store --
/// Windows Credential Manager, the macOS Keychain, or, on Linux, the
/// session's Secret Service (gnome-keyring, KWallet) through
/// 'secret-tool'. A plain file in the data folder is the fallback.
/// Best-effort throughout: if the store can't be reached, running
/// without a saved sign-in still works.</summary>
public static class CredentialStore
{
	const string Service = "FenraLin";

	/// <summary>What gets kept is exactly what the viewer sends to the
	/// grid: the login hash, "$1$" + the hex of the password's MD5
	/// hash. So neither the store nor a plain file under MC's data
	/// folder (0600 on Unix) ever holds the password itself. A value
	/// that's already a hash passes through untouched.</summary>
	public static string LoginHash(string password) {
		// Thirty-five characters is "$1$" plus the 32 hex digits of a 16-byte MD5, so a stored
		// hash passed back in is kept as is rather than hashed a second time.
		if (password.Length == 35 && password.StartsWith("$1$")) { return password; }
		byte[] md5 = MD5.HashData(Encoding.UTF8.GetBytes(password));
		// Lower-case hex, because Convert.ToHexString gives upper case; a 16-byte hash becomes 32
		// characters, 35 with the prefix.
		return "$1$" + Convert.ToHexString(md5).ToLowerInvariant();
	}

	/// <summary>Store and store-file keys: the username, trimmed and
	/// lower-cased.</summary>
	static string Account(string username) => username.Trim().ToLowerInvariant();

	public static bool IsAvailable {
		get {
			if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()) { return true; }
			// Linux: reachable only with the tool installed.
			return FindOnPath("secret-tool") is not null;
		}
	}

	/// <summary>Why saving isn't offered -- shown where the
	/// remember-password box would be.</summary>
	public static string UnavailableReason =>
		OperatingSystem.IsLinux()
			? "Saving passwords needs the Secret Service tool 'secret-tool' (package libsecret / libsecret-tools)."
			: "Saving passwords isn't supported on this system.";

	public static string? Load(string username) {
		try {
			// The secret store first -- the file is just the fallback.
			string? fromStore = OperatingSystem.IsWindows() ? WinCred.Read(Target(username))
				: OperatingSystem.IsMacOS() ? MacKeychain.Read(Service, Account(username))
				: IsAvailable ? SecretTool.Lookup(Account(username))
				: null;
			// A store that answers but has no entry gives null, so a sign-in kept only in the file
			// is still found.
			return fromStore ?? LoginFile.Read(Account(username));
		} catch (Exception ex) when (ex is not OutOfMemoryException) {
			// Any failure of the store falls back to the file, so a broken keyring never costs a
			// sign-in that the file still holds.
			return LoginFile.Read(Account(username));
		}
	}

	/// <summary>Keeps the login hash in the data folder, for when the
	/// store isn't reachable. True if a sign-in was kept.</summary>
	public static bool SaveToFile(string username, string password) =>
		LoginFile.Write(Account(username), LoginHash(password));

	/// <summary>Whether a sign-in is kept in the data folder.</summary>
	public static bool InFile(string username) => LoginFile.Read(Account(username)) is not null;

	/// <summary>
	/// The hash is worked out before the try, so every store gets the same value whatever the
	/// platform.
	/// </summary>
	public static bool Save(string username, string password) {
		string secret = LoginHash(password);
		try {
			if (OperatingSystem.IsWindows())
				{ return WinCred.Write(Target(username), Account(username), secret); }
			if (OperatingSystem.IsMacOS())
				{ return MacKeychain.Write(Service, Account(username), secret); }
			// Linux reaches here without checking IsAvailable; a missing secret-tool makes Start
			// throw, and the catch turns that into false.
			return SecretTool.Store(Account(username), secret);
		} catch (Exception ex) when (ex is not OutOfMemoryException) { return false; }
	}

	public static void Forget(string username) {
		try {
			if (OperatingSystem.IsWindows()) { WinCred.Delete(Target(username)); }
			else if (OperatingSystem.IsMacOS()) { MacKeychain.Delete(Service, Account(username)); }
			else if (IsAvailable) { SecretTool.Clear(Account(username)); }
		} catch (Exception ex) when (ex is not OutOfMemoryException) { }
		// The file is deleted outside the try, so a store that fails still leaves no file copy
		// behind.
		LoginFile.Delete(Account(username));
	}

	/// <summary>The Credential Manager entry for a saved login -- one
	/// per grid account, keyed by username.</summary>
	static string Target(string username) => $"{Service}:{Account(username)}";

	/// <summary>
	/// Only checks that a file by that name exists in a PATH directory; an empty PATH yields a
	/// check of the bare name in the current directory.
	/// </summary>
	static string? FindOnPath(string exe) =>
		(Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
		.Select(d => Path.Combine(d, exe)).FirstOrDefault(File.Exists);

	/// <summary>Where there's no secret store to use: the login hash in the
	/// data folder, in its own "private" directory, the file 0600 (the
	/// Unix directory 0700).</summary>
	static class LoginFile
	{
		/// <summary>
		/// Any character other than a letter, a digit, '-', '.' or '_' becomes '_', so no username
		/// can climb out of "private" through separators or "..".
		/// </summary>
		static string PathOf(string account) =>
			Path.Combine(AppInfo.DataDir, "private",
				"login-" + new string(account.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray()));

		public static string? Read(string account) {
			try {
				string f = PathOf(account);
				if (!File.Exists(f)) { return null; }
				string text = File.ReadAllText(f).Trim();
				// Anything that isn't shaped like a login hash reads as no sign-in, so a
				// hand-edited or truncated file is ignored rather than sent.
				return text.Length == 35 && text.StartsWith("$1$", StringComparison.Ordinal) ? text : null;
			} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
		}

		public static bool Write(string account, string hash) {
			try {
				string f = PathOf(account);
				string dir = Path.GetDirectoryName(f)!;
				Directory.CreateDirectory(dir);
				if (!OperatingSystem.IsWindows()) {
					// The directory is narrowed on every write, not only when it's created, so a
					// directory made earlier with wider rights is tightened too.
					File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
					// Open at 0600 from the start, never world-readable in between.
					using (new FileStream(f, new FileStreamOptions {
						Mode = FileMode.Create, Access = FileAccess.Write,
						UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
					})) { }
					// UnixCreateMode only applies when the file is new; this also narrows a file
					// that already existed with wider rights.
					File.SetUnixFileMode(f, UnixFileMode.UserRead | UnixFileMode.UserWrite);
				}
				// Written only after the mode is set, so the hash never lands in a file others can
				// read.
				File.WriteAllText(f, hash);
				return true;
			} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
		}

		public static void Delete(string account) {
			try { File.Delete(PathOf(account)); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		}
	}

	static class WinCred
	{
		const int CredTypeGeneric = 1;     // CRED_TYPE_GENERIC
		const int PersistLocalMachine = 2; // CRED_PERSIST_LOCAL_MACHINE

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct Credential {
			public int Flags;
			public int Type;
			public string? TargetName;
			public string? Comment;
			public long LastWritten;
			public int CredentialBlobSize;
			public nint CredentialBlob;
			public int Persist;
			public int AttributeCount;
			public nint Attributes;
			public string? TargetAlias;
			public string? UserName;
		}

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredWriteW")]
		static extern bool CredWrite(ref Credential credential, int flags);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredReadW")]
		static extern bool CredRead(string target, int type, int flags, out nint credential);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredDeleteW")]
		static extern bool CredDelete(string target, int type, int flags);

		[DllImport("advapi32.dll", EntryPoint = "CredFree")]
		static extern void CredFree(nint buffer);

		public static bool Write(string target, string user, string secret) {
			byte[] bytes = Encoding.Unicode.GetBytes(secret);
			nint blob = Marshal.AllocHGlobal(bytes.Length);
			try {
				Marshal.Copy(bytes, 0, blob, bytes.Length);
				Credential cred = new() {
					Type = CredTypeGeneric,
					TargetName = target,
					UserName = user,
					Comment = "Second Life login (hash)",
					CredentialBlob = blob,
					CredentialBlobSize = bytes.Length,
					Persist = PersistLocalMachine,
				};
				// Passing flags as 0 and reusing the same TargetName overwrites any earlier entry
				// for the account.
				return CredWrite(ref cred, 0);
			} finally {
				// Don't leave the secret sitting in our heap.
				Marshal.Copy(new byte[bytes.Length], 0, blob, bytes.Length);
				Marshal.FreeHGlobal(blob);
			}
		}

		public static string? Read(string target) {
			if (!CredRead(target, CredTypeGeneric, 0, out nint ptr)) { return null; }
			try {
				var cred = Marshal.PtrToStructure<Credential>(ptr);
				// The blob holds UTF-16, so the byte count is halved to get characters: a
				// 35-character hash is 70 bytes.
				return cred.CredentialBlobSize == 0
					? null
					: Marshal.PtrToStringUni(cred.CredentialBlob, cred.CredentialBlobSize / 2);
			} finally { CredFree(ptr); }
		}

		public static void Delete(string target) => CredDelete(target, CredTypeGeneric, 0);
	}

	/// <summary>The macOS Keychain, through the Security framework's C API.</summary>
	static class MacKeychain
	{
		const string Sec = "/System/Library/Frameworks/Security.framework/Security";
		const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

		[DllImport(Sec)]
		static extern int SecKeychainAddGenericPassword(nint keychain,
			uint serviceLen, byte[] service, uint accountLen, byte[] account,
			uint passwordLen, byte[] password, out nint item);

		[DllImport(Sec)]
		static extern int SecKeychainFindGenericPassword(nint keychain,
			uint serviceLen, byte[] service, uint accountLen, byte[] account,
			out uint passwordLen, out nint password, out nint item);

		[DllImport(Sec)]
		static extern int SecKeychainItemModifyAttributesAndData(nint item,
			nint attrList, uint length, byte[] data);

		[DllImport(Sec)]
		static extern int SecKeychainItemFreeContent(nint attrList, nint data);

		[DllImport(Sec)]
		static extern int SecKeychainItemDelete(nint item);

		[DllImport(CF)]
		static extern void CFRelease(nint cf);

		const int ItemNotFound = -25300;

		static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

		public static string? Read(string service, string account) {
			byte[] svc = B(service), acc = B(account);
			int status = SecKeychainFindGenericPassword(nint.Zero,
				(uint)svc.Length, svc, (uint)acc.Length, acc,
				out uint len, out nint pw, out nint item);
			// Any non-zero status, not-found included, reads as no saved sign-in.
			if (status != 0) { return null; }
			try { return Marshal.PtrToStringUTF8(pw, (int)len); }
			finally { SecKeychainItemFreeContent(nint.Zero, pw); if (item != 0) { CFRelease(item); } }
		}

		public static bool Write(string service, string account, string secret) {
			byte[] svc = B(service), acc = B(account), pw = B(secret);
			int status = SecKeychainFindGenericPassword(nint.Zero,
				(uint)svc.Length, svc, (uint)acc.Length, acc,
				out uint _, out nint data, out nint item);
			if (status == 0) {
				// Existing item: replace its data in place. The old data
				// isn't needed, so it's freed first.
				SecKeychainItemFreeContent(nint.Zero, data);
				try {
					return SecKeychainItemModifyAttributesAndData(item, 0, (uint)pw.Length, pw) == 0;
				} finally { CFRelease(item); }
			}
			// Only a real "not found" goes on to add a new item; any other error gives up without
			// writing a duplicate.
			if (status != ItemNotFound) { return false; }
			status = SecKeychainAddGenericPassword(nint.Zero,
				(uint)svc.Length, svc, (uint)acc.Length, acc,
				(uint)pw.Length, pw, out nint created);
			// The new item reference isn't used, so it's released whatever the add status was.
			if (created != 0) { CFRelease(created); }
			return status == 0;
		}

		public static void Delete(string service, string account) {
			byte[] svc = B(service), acc = B(account);
			if (SecKeychainFindGenericPassword(nint.Zero,
					(uint)svc.Length, svc, (uint)acc.Length, acc,
					out uint _, out nint data, out nint item) != 0) { return; }
			SecKeychainItemFreeContent(nint.Zero, data);
			// Data is freed and the reference released whether or not the delete succeeded.
			SecKeychainItemDelete(item);
			CFRelease(item);
		}
	}

	/// <summary>Linux's Secret Service, through 'secret-tool' (gnome-keyring's or
	/// KWallet's libsecret client): the hash rides in the session's
	/// keyring, keyed by service + account attributes, and only on the
	/// helper's stdin and stdout. One process per call.</summary>
	static class SecretTool
	{
		static readonly string[] Attrs = { "service", Service, "account" };

		static Process Start(params string[] args) {
			var p = new ProcessStartInfo("secret-tool") {
				RedirectStandardInput = true, RedirectStandardOutput = true,
				RedirectStandardError = true, UseShellExecute = false
			};
			foreach (string a in args) { p.ArgumentList.Add(a); }
			return Process.Start(p) ?? throw new InvalidOperationException("secret-tool did not start");
		}

		public static bool Store(string account, string secret) {
			// Attrs ends with "account", so the account string that follows becomes that
			// attribute's value; the secret goes in on stdin, never as an argument.
			using var p = Start(["store", $"--label={Service}: {account}", .. Attrs, account]);
			p.StandardInput.Write(secret);
			// Closing stdin marks the end of the secret; without that, secret-tool keeps waiting
			// for more input.
			p.StandardInput.Close();
			// After 15 seconds this gives up, and the unread ExitCode is never touched.
			return p.WaitForExit(15000) && p.ExitCode == 0;
		}

		public static string? Lookup(string account) {
			using var p = Start(["lookup", .. Attrs, account]);
			p.StandardInput.Close();
			// stdout is read in full before the wait, so a full pipe can't stall the helper.
			string secret = p.StandardOutput.ReadToEnd();
			return p.WaitForExit(15000) && p.ExitCode == 0 && secret.Length > 0
				? secret.TrimEnd('\n') : null;
		}

		public static void Clear(string account) {
			using var p = Start(["clear", .. Attrs, account]);
			p.StandardInput.Close();
			p.WaitForExit(15000);
		}
	}
}
