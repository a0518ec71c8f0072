using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Platform;

namespace FenraLin.UI
{
    //	This file:
    //		Makes the taskbar or dock button pulse, to ask for attention when something
    //		finishes in the background (a setting switches it). Each system its own way:
    //		FlashWindowEx on Windows, requestUserAttention on a Mac, and on Linux a message
    //		a window manager can act on, which it may not.

    internal static class WindowFlash
    {
        [DllImport("user32.dll")]
        static extern bool FlashWindowEx(ref FlashInfo info);
        /// <summary>
        /// 3 flashes both the caption and the taskbar button, and 12 keeps it flashing until the
        /// window comes to the front.
        /// </summary>
        const uint FlashAll = 3, FlashUntilForeground = 12;

        const string ObjC = "/usr/lib/libobjc.A.dylib";
        [DllImport(ObjC)] static extern nint objc_getClass(string name);
        [DllImport(ObjC)] static extern nint sel_registerName(string name);
        /// <summary>
        /// objc_msgSend has no fixed signature, so each argument shape gets its own import over the
        /// same entry point.
        /// </summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern nint Send(nint receiver, nint selector);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern nint Send(nint receiver, nint selector, nint arg);
        const nint NSInformationalRequest = 10; //	NSRequestUserAttentionType

        const string X = "libX11.so.6";
        [DllImport(X)] static extern nint XOpenDisplay(nint name);
        [DllImport(X)] static extern nint XDefaultRootWindow(nint display);
        [DllImport(X)] static extern nint XInternAtom(nint display, string name, bool onlyIfExists);
        [DllImport(X)] static extern int XSendEvent(nint display, nint window, bool propagate, nint mask, nint ev);
        [DllImport(X)] static extern int XFlush(nint display);
        /// <summary>
        /// One display connection is opened on first use and kept for later flashes.
        /// </summary>
        static nint _display;

        //	The structure FlashWindowEx takes (user32); .NET lays it out itself.
        [StructLayout(LayoutKind.Sequential)]
        struct FlashInfo
        {
            public uint Size;
            public nint Hwnd;
            public uint Flags;
            public uint Count;
            public uint Timeout;
        }

        public static void Flash(Window w)
        {
            // A window already in front has no need to ask for attention.
            if (w.IsActive) return;
            try
            {
                if (OperatingSystem.IsWindows()) Win(w);
                else if (OperatingSystem.IsMacOS()) Mac();
                else if (OperatingSystem.IsLinux()) X11(w);
            }
            catch (Exception) { } //  an indicator is optional: if flashing fails, the work's still done
        }

        static void Win(Window w)
        {
            nint h = (w.TryGetPlatformHandle() as IPlatformHandle)?.Handle ?? 0;
            if (h == IntPtr.Zero) return;
            // FlashWindowEx requires Size to hold the structure's own size.
            var info = new FlashInfo { Size = (uint)Marshal.SizeOf<FlashInfo>(), Hwnd = h, Flags = FlashAll | FlashUntilForeground };
            FlashWindowEx(ref info);
        }

        static void Mac()
        {
            var app = Send(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
            if (app != IntPtr.Zero) Send(app, sel_registerName("requestUserAttention:"), NSInformationalRequest);
        }

        static void X11(Window w)
        {
            var h = w.TryGetPlatformHandle();
            if (h is not { HandleDescriptor: "XID" } || h.Handle == IntPtr.Zero) return; //  a Wayland window can't do this
            if (_display == IntPtr.Zero) _display = XOpenDisplay(IntPtr.Zero);
            if (_display == IntPtr.Zero) return;
            nint state = XInternAtom(_display, "_NET_WM_STATE", false);
            nint attn = XInternAtom(_display, "_NET_WM_STATE_DEMANDS_ATTENTION", false);
            //	A client message to the root window, to toggle the state for this window;
            //	a window manager watching the root can act on it, or not.
            nint ev = Marshal.AllocHGlobal(24 * sizeof(long));
            try
            {
                // Zeroing first leaves unused fields such as serial and send_event at 0.
                for (int i = 0; i < 24 * sizeof(long); i += sizeof(long)) Marshal.WriteInt64(ev + i, 0);
                Marshal.WriteInt32(ev, 0, 33); //  ClientMessage
                Marshal.WriteInt32(ev, 16, 1); //  format 32
                // The offsets follow the 64-bit XClientMessageEvent layout: display at 24, window
                // at 32, message_type at 40, format at 48, then the longs from 56.
                Marshal.WriteIntPtr(ev, 24, _display);
                Marshal.WriteIntPtr(ev, 32, h.Handle);
                Marshal.WriteIntPtr(ev, 40, state);
                Marshal.WriteInt32(ev, 48, 32); //  32-bit data
                Marshal.WriteInt64(ev, 56, 1);  //  _NET_WM_STATE_ADD
                Marshal.WriteIntPtr(ev, 64, attn);
                Marshal.WriteInt64(ev, 80, 1);  //  a normal application
                // The mask sends the event to the window manager, which selects substructure
                // events on the root.
                XSendEvent(_display, XDefaultRootWindow(_display), false, (nint)0x180000 /*SubstructureRedirect|SubstructureNotify*/, ev);
                XFlush(_display);
            }
            finally { Marshal.FreeHGlobal(ev); }
        }
    }
}
