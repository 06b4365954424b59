// Stand-in for the user32 calls of QuickMute.Core.Native.NativeMethods, which exist only on
// Windows. It answers them from X11 through libX11.so.6, on a display connection of its own: key
// state from XQueryKeymap, the window under a point as the root window's child there, and that
// window's process id from its _NET_WM_PID property, else (Mono's own windows set none) from the
// X server's record of the client that made it, through libXRes.so.1 (Debian's libxres1). Where
// there is no display, window or process id, the answer is 0. DestroyIcon frees the image that
// Mono's Bitmap.GetHicon made, through libgdiplus.
using System;
using System.Runtime.InteropServices;

namespace QuickMute.Core.Native
{
    internal static class NativeMethods
    {
        private const int VK_CONTROL = 0x11;
        private const int VK_MENU = 0x12;
        private const int VK_M = 0x4D;

        private static IntPtr _display;

        private static IntPtr Display
        {
            get
            {
                if (_display == IntPtr.Zero)
                    _display = XOpenDisplay(null);
                return _display;
            }
        }

        internal static short GetAsyncKeyState(int vKey)
        {
            ulong[] keysyms = vKey switch
            {
                VK_CONTROL => new ulong[] { 0xffe3, 0xffe4 }, // Control_L, Control_R
                VK_MENU => new ulong[] { 0xffe9, 0xffea },    // Alt_L, Alt_R
                VK_M => new ulong[] { 0x006d },               // m
                _ => new ulong[0]
            };
            IntPtr display = Display;
            if (display == IntPtr.Zero) return 0;

            var keys = new byte[32];
            XQueryKeymap(display, keys);
            foreach (ulong keysym in keysyms)
            {
                byte code = XKeysymToKeycode(display, (UIntPtr)keysym);
                if (code != 0 && (keys[code / 8] & (1 << (code % 8))) != 0)
                    return unchecked((short)0x8000);
            }
            return 0;
        }

        internal static IntPtr WindowFromPoint(System.Drawing.Point point)
        {
            IntPtr display = Display;
            if (display == IntPtr.Zero) return IntPtr.Zero;

            IntPtr root = XDefaultRootWindow(display);
            XTranslateCoordinates(display, root, root, point.X, point.Y, out _, out _, out IntPtr child);
            return child;
        }

        /// <summary>
        /// X11 has no thread ids: the return is the process id, or 0 where there is none.
        /// </summary>
        internal static uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId)
        {
            processId = 0;
            IntPtr display = Display;
            if (display == IntPtr.Zero || hWnd == IntPtr.Zero) return 0;

            IntPtr atom = XInternAtom(display, "_NET_WM_PID", true);
            if (atom == IntPtr.Zero) return 0;
            const int XA_CARDINAL = 6;
            int status = XGetWindowProperty(display, hWnd, atom, IntPtr.Zero, (IntPtr)1, false, (IntPtr)XA_CARDINAL,
                out _, out int format, out IntPtr items, out _, out IntPtr data);
            if (status == 0 && data != IntPtr.Zero)
            {
                // Format-32 properties arrive as C longs.
                if (format == 32 && items != IntPtr.Zero)
                    processId = (uint)Marshal.ReadIntPtr(data).ToInt64();
                XFree(data);
            }
            if (processId == 0)
                processId = ClientProcessId(display, hWnd);
            return processId;
        }

        private static uint ClientProcessId(IntPtr display, IntPtr window)
        {
            const uint XRES_CLIENT_ID_PID_MASK = 2;
            var spec = new XResClientIdSpec { Client = window, Mask = XRES_CLIENT_ID_PID_MASK };
            try
            {
                if (XResQueryClientIds(display, (IntPtr)1, ref spec, out IntPtr count, out IntPtr ids) != 0) return 0;
                int pid = count.ToInt64() > 0 ? XResGetClientPid(ids) : -1;
                XResClientIdsDestroy(count, ids);
                return pid > 0 ? (uint)pid : 0;
            }
            catch (DllNotFoundException)
            {
                return 0;
            }
        }

        internal static bool DestroyIcon(IntPtr hIcon) => GdipDisposeImage(hIcon) == 0;

        [DllImport("libgdiplus")]
        private static extern int GdipDisposeImage(IntPtr image);

        [StructLayout(LayoutKind.Sequential)]
        private struct XResClientIdSpec
        {
            public IntPtr Client;
            public uint Mask;
        }

        [DllImport("libXRes.so.1")]
        private static extern int XResQueryClientIds(IntPtr display, IntPtr numSpecs, ref XResClientIdSpec clientSpecs, out IntPtr numIds, out IntPtr clientIds);

        [DllImport("libXRes.so.1")]
        private static extern int XResGetClientPid(IntPtr clientIdValue);

        [DllImport("libXRes.so.1")]
        private static extern void XResClientIdsDestroy(IntPtr numIds, IntPtr clientIds);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(string? displayName);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XDefaultRootWindow(IntPtr display);

        [DllImport("libX11.so.6")]
        private static extern int XQueryKeymap(IntPtr display, byte[] keys);

        [DllImport("libX11.so.6")]
        private static extern byte XKeysymToKeycode(IntPtr display, UIntPtr keysym);

        [DllImport("libX11.so.6")]
        private static extern bool XTranslateCoordinates(IntPtr display, IntPtr srcWindow, IntPtr destWindow, int srcX, int srcY,
            out int destX, out int destY, out IntPtr child);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XInternAtom(IntPtr display, string atomName, bool onlyIfExists);

        [DllImport("libX11.so.6")]
        private static extern int XGetWindowProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr longOffset, IntPtr longLength,
            bool delete, IntPtr reqType, out IntPtr actualType, out int actualFormat, out IntPtr nItems, out IntPtr bytesAfter, out IntPtr prop);

        [DllImport("libX11.so.6")]
        private static extern int XFree(IntPtr data);
    }
}
