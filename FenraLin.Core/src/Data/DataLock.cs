namespace FenraLin.Data;

/// <summary>Whose data folder this is, so the two MCs never share the one:
/// Window keeps its lock open for its whole life; headless takes its own
/// lock exclusively, and holds off while Window has the folder.</summary>
public static class DataLock
{
	static string WindowFile => System.IO.Path.Combine(AppInfo.DataDir, "window.lock");
	static string HeadlessFile => System.IO.Path.Combine(AppInfo.DataDir, "headless.lock");

	/// <summary>Window's claim on the data folder, held for the life of
	/// the program. headlessRunning says whether a headless MC had the
	/// folder at the time.</summary>
	public static System.IO.FileStream? ForWindow(out bool headlessRunning) {
		// Checked before this MC opens its own lock, so the answer reflects other processes only.
		headlessRunning = IsHeld(HeadlessFile);
		try {
			return new System.IO.FileStream(WindowFile, System.IO.FileMode.OpenOrCreate,
				System.IO.FileAccess.ReadWrite,
				System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
		} catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) {
			return null;
		}
	}

	/// <summary>Headless's claim on the data folder: refused while Window
	/// has it or another headless MC is running.</summary>
	public static System.IO.FileStream? ForHeadless(out string? why) {
		why = null;
		if (IsHeld(WindowFile)) {
			why = "MC's window is open on this data folder: close it first " +
				"(or give headless MC another folder with --data)";
			return null;
		}
		try {
			return new System.IO.FileStream(HeadlessFile, System.IO.FileMode.OpenOrCreate,
				System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
		} catch (System.IO.IOException) {
			why = "another headless MC is running on this data folder " +
				"(FenraLin --stop stops it)";
			return null;
		} catch (UnauthorizedAccessException) { return null; }
	}

	/// <summary>Whether a headless MC holds the data folder.</summary>
	public static bool HeadlessRunning => IsHeld(HeadlessFile);

	/// <summary>True if another process has the file open.</summary>
	static bool IsHeld(string path) {
		if (!System.IO.File.Exists(path)) { return false; }
		try {
			using var test = new System.IO.FileStream(path,
				System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
			return false;
		} catch (System.IO.IOException) { return true; }
		catch (UnauthorizedAccessException) { return false; }
	}
}
