namespace FenraLin;

using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

/// <summary>
/// A headless copy's console on Windows.
/// </summary>
/// <remarks>
/// When the output is already redirected, nothing changes. Otherwise the parent's console is attached; when
/// there is none (or a window of its own is wanted), a new console is allocated unless the command runs
/// quietly.
/// </remarks>
[SupportedOSPlatform("windows")]
internal static class WindowsConsole
{
    /// <summary>
    /// AttachConsole with -1 attaches to the parent process's console.
    /// </summary>
    private const int AttachParent = -1;
    /// <summary>
    /// These are the Win32 standard output and standard error handle ids.
    /// </summary>
    private const int StdOutput = -11;
    private const int StdError = -12;

    //  Whether this process opened the console itself (an inherited console belongs to its shell)
    private static bool _own;

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    [DllImport("kernel32.dll")]
    private static extern nint GetStdHandle(int which);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool WriteConsoleW(nint console, string text, int length, out int written, nint reserved);

    public static void Use(bool ownWindow, bool quiet = false)
    {
        nint stdout = GetStdHandle(StdOutput);
        // A usable stdout handle means output is already redirected to a pipe or file. Zero or -1
        // means there is no handle.
        if (!ownWindow && stdout != nint.Zero && stdout != new nint(-1))
        {
            return;
        }

        // When a window of its own is wanted, attaching to the parent is skipped entirely.
        if (ownWindow || !AttachConsole(AttachParent))
        {
            // A quiet command with no console to attach gets no window, and its output goes
            // nowhere.
            if (quiet)
            {
                return;
            }

            if (!AllocConsole())
            {
                return;                                                  //  no window to be had — output discarded
            }
            _own = true;
        }

        //  the streams rebind to whichever console the branch above produced, writing through the console's
        //  own entry point
        System.Console.SetOut(TextWriter.Synchronized(new Writer(GetStdHandle(StdOutput))));
        // Synchronized, because Console writers can be used from any thread.
        System.Console.SetError(TextWriter.Synchronized(new Writer(GetStdHandle(StdError))));

        // Input is rebound as well, for the questions a command asks and for the read in Done.
        System.Console.SetIn(new StreamReader(System.Console.OpenStandardInput()));

        //  an inherited console gets a fresh line after the shell's prompt
        if (!_own)
        {
            System.Console.WriteLine();
        }
    }

    /// <summary>
    /// Waits for Enter before a console this process opened itself closes, so its output can be read.
    /// </summary>
    public static void Done()
    {
        if (!_own)
        {
            return;
        }

        System.Console.Write("Press Enter to close this window.");
        System.Console.ReadLine();
    }

    /// <summary>
    /// Writes text straight to a console handle through WriteConsoleW.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private sealed class Writer(nint console) : TextWriter
    {
        /// <summary>
        /// WriteConsoleW takes UTF-16, which matches the .NET string passed to it.
        /// </summary>
        public override Encoding Encoding => Encoding.Unicode;

        /// <summary>
        /// Both overloads route through Write(string), so every write reaches WriteConsoleW.
        /// </summary>
        public override void Write(char value) => Write(value.ToString());
        public override void Write(char[] buffer, int index, int count) => Write(new string(buffer, index, count));

        public override void Write(string? value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // The length is counted in UTF-16 units, the same as string.Length. A failed write
                // is dropped silently.
                WriteConsoleW(console, value, value.Length, out _, nint.Zero);
            }
        }
    }
}
