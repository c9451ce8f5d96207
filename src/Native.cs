using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Mirono {
  // Win32 calls shared by the overlay, the curtains and Tidy.
  internal static class Native {
    public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1), HWND_BOTTOM = new IntPtr(1);

    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hh, uint flags);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, IntPtr pid);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] static extern bool AttachThreadInput(uint from, uint to, bool attach);
    [DllImport("user32.dll")] static extern bool BringWindowToTop(IntPtr h);
    [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(Point p, uint flags);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int size);

    // Windows lets only the thread that owns the foreground hand it on. Joining that thread's
    // input for the call lets this one do it while another program holds the foreground.
    public static void ForceForeground(IntPtr h) {
      uint fg = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero), me = GetCurrentThreadId();
      bool joined = fg != 0 && fg != me && AttachThreadInput(me, fg, true);
      BringWindowToTop(h);
      SetForegroundWindow(h);
      if (joined) AttachThreadInput(me, fg, false);
    }

    // DPI factor of the monitor at p: 1.0 at 96 DPI, 1.5 at 144.
    public static float ScaleAt(Point p) {
      uint x, y;
      IntPtr mon = MonitorFromPoint(p, 2 /*MONITOR_DEFAULTTONEAREST*/);
      return GetDpiForMonitor(mon, 0 /*MDT_EFFECTIVE_DPI*/, out x, out y) == 0 && x > 0 ? x / 96f : 1f;
    }

    // Rounded corners through DWM (Windows 11), square when round is false.
    public static void SetCorners(IntPtr h, bool round) {
      int pref = round ? 2 /*DWMWCP_ROUND*/ : 1 /*DWMWCP_DONOTROUND*/;
      DwmSetWindowAttribute(h, 33 /*DWMWA_WINDOW_CORNER_PREFERENCE*/, ref pref, 4);
    }
  }
}
