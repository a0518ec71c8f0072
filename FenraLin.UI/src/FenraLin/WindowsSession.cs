namespace FenraLin;

using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A console process has no window and so no native message loop. Windows still tells such a process when
/// it is about to be signed out, shut down, or restarted: the process must have a top-level window on its
/// thread, answer the end-of-session message, and finish its stop before Windows proceeds.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsSession
{
    /// <summary>
    /// These are WM_QUERYENDSESSION and WM_ENDSESSION.
    /// </summary>
    private const uint QueryEndSession = 0x0011;
    private const uint EndSession = 0x0016;

    /// <summary>
    /// This must match the native MSG layout field for field.
    /// </summary>
    private struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    /// <summary>
    /// The field order and types must match WNDCLASSEXW exactly, because the struct is marshalled
    /// by layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClass
    {
        public uint Size;
        public uint Style;
        public WndProc Proc;
        public int ClassExtra;
        public int WindowExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        public string? MenuName;
        public string ClassName;
        public nint SmallIcon;
    }

    private delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    //  Keep the delegate reachable - Windows calls it after this method returns
    private static WndProc? _proc;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassExW(ref WndClass c);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowExW(uint exStyle, string className, string title, uint style, int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern int GetMessageW(out Msg msg, nint hwnd, uint min, uint max);

    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref Msg msg);
    [DllImport("user32.dll")] private static extern nint DispatchMessageW(ref Msg msg);
    [DllImport("user32.dll")] private static extern nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? name);

    /// <summary>
    /// Starts the hidden-window thread. stop asks the headless copy to end its work; stopped is awaited
    /// (up to ten seconds) before Windows is allowed to end the session.
    /// </summary>
    public static void Watch(Action<string> stop, Task stopped)
    {
        Thread thread = new(() =>
        {
            // The window procedure runs on this thread, so the stop and the wait below hold up
            // this thread's message loop.
            _proc = (hwnd, msg, wParam, lParam) =>
            {
                if (msg == QueryEndSession)
                {
                    // A nonzero answer agrees to let the session end.
                    return 1;
                }

                // A zero wParam means the end of the session was cancelled, so nothing is stopped.
                if (msg == EndSession && wParam != nint.Zero)
                {
                    stop("Windows is signing out or shutting down");
                    // The procedure returns after ten seconds whether or not the stop has
                    // finished. After that, Windows may end the process.
                    stopped.Wait(TimeSpan.FromSeconds(10));
                    return nint.Zero;
                }

                return DefWindowProcW(hwnd, msg, wParam, lParam);
            };

            // RegisterClassExW rejects the class unless Size holds the struct's size.
            WndClass wc = new()
            {
                Size = (uint)Marshal.SizeOf<WndClass>(),
                Proc = _proc,
                Instance = GetModuleHandleW(null),
                ClassName = "FenraLinHeadless"
            };

            // A zero atom means registration failed; the copy then runs without session notice.
            if (RegisterClassExW(ref wc) == 0)
            {
                return;
            }

            // With no parent this is a top-level window, which session messages reach and
            // message-only windows do not. A style of 0 and a zero size keep it unseen.
            nint hwnd = CreateWindowExW(0, wc.ClassName, AppInfo.Name + " (headless)", 0,
                0, 0, 0, 0, nint.Zero, nint.Zero, wc.Instance, nint.Zero);

            if (hwnd == nint.Zero)
            {
                return;
            }

            // GetMessageW returns 0 on WM_QUIT and -1 on error; the loop ends on either.
            while (GetMessageW(out Msg msg, nint.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref msg);
                DispatchMessageW(ref msg);
            }
        })
        {
            // As a background thread it never keeps the process alive.
            IsBackground = true,
            Name = "Windows session"
        };
        // The apartment must be set before Start, because it cannot be changed afterwards.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
}
