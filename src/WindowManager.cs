/*
 * Lists the user-facing top-level windows and changes their z-order and transparency through Win32
 * calls. GetWindows enumerates every top-level window and filters out shell, hidden, child, tool
 * and untitled windows. It records each remaining window's title, process name and topmost state,
 * then sorts the list by title. The other methods act on a single handle. RemoveAllTopMost runs
 * GetWindows and then clears the topmost flag on each listed window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PinTop;

public record WindowInfo(nint Handle, string Title, string ProcessName, bool IsTopMost);

public static class WindowManager {
    /// <summary>
    /// Window classes that belong to the shell and desktop infrastructure. Class names are compared
    /// ignoring case.
    /// </summary>
    private static readonly HashSet<string> _skip = new(StringComparer.OrdinalIgnoreCase) {
        "Shell_TrayWnd","Shell_SecondaryTrayWnd","Progman","WorkerW",
        "DV2ControlHost","Windows.UI.Core.CoreWindow",
        "Shell_InputSwitchTopLevelWindow","SHELLDLL_DefView",
        "ForegroundStaging","MultitaskingViewFrame","EdgeUiInputTopWndClass",
    };

    public static List<WindowInfo> GetWindows() {
        var list   = new List<WindowInfo>();
        var shell  = NativeApi.GetShellWindow();
        var desktop= NativeApi.GetDesktopWindow();
        // Both buffers are shared across all callback invocations and cleared before each use.
        var classBuf = new StringBuilder(256);
        var titleBuf = new StringBuilder(256);

        NativeApi.EnumWindows((h, _) => {
            if (h == shell || h == desktop)       return true;
            if (!NativeApi.IsWindowVisible(h))    return true;
            if ((NativeApi.GetWindowLong(h, NativeApi.GWL_STYLE)   & NativeApi.WS_CHILD)    != 0) return true;
            long eStyle = NativeApi.GetWindowLong(h, NativeApi.GWL_EXSTYLE);
            // Tool windows are skipped unless they also carry WS_EX_APPWINDOW, which puts them on
            // the taskbar.
            if ((eStyle & NativeApi.WS_EX_TOOLWINDOW) != 0 && (eStyle & NativeApi.WS_EX_APPWINDOW) == 0) return true;

            classBuf.Clear();
            NativeApi.GetClassName(h, classBuf, 256);
            if (_skip.Contains(classBuf.ToString())) return true;

            int len = NativeApi.GetWindowTextLength(h);
            // Windows with no title text are left out of the list.
            if (len == 0) return true;
            // One extra character is reserved for the terminating null, which GetWindowText counts
            // in its max length.
            titleBuf.Clear(); titleBuf.EnsureCapacity(len + 1);
            NativeApi.GetWindowText(h, titleBuf, len + 1);
            string title = titleBuf.ToString();

            NativeApi.GetWindowThreadProcessId(h, out uint pid);
            string exe = GetProcessName(pid);
            list.Add(new WindowInfo(h, title, exe, (eStyle & NativeApi.WS_EX_TOPMOST) != 0));
            return true;
        }, IntPtr.Zero);

        // The list is sorted after enumeration by title, ignoring case, so enumeration order is
        // lost.
        list.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    private static string GetProcessName(uint pid) {
        nint hProc = NativeApi.OpenProcess(NativeApi.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        // Returns an empty string when the process cannot be opened or its image name cannot be
        // queried. A successful lookup yields the file name without extension. The handle is
        // closed in finally on every path.
        if (hProc == IntPtr.Zero) return "";
        try {
            var sb  = new StringBuilder(260);
            uint sz = 260;
            bool ok = NativeApi.QueryFullProcessImageName(hProc, 0, sb, ref sz);
            return ok ? Path.GetFileNameWithoutExtension(sb.ToString()) : "";
        } finally { NativeApi.CloseHandle(hProc); }
    }

    /// <summary>
    /// IsWindow is checked first, so a handle that no longer exists reports false.
    /// </summary>
    public static bool IsTopMost(nint h) =>
        NativeApi.IsWindow(h) && (NativeApi.GetWindowLong(h, NativeApi.GWL_EXSTYLE) & NativeApi.WS_EX_TOPMOST) != 0;

    /// <summary>
    /// The zero position and size are ignored because of SWP_NOSIZE and SWP_NOMOVE. SWP_NOACTIVATE
    /// keeps the focus where it is.
    /// </summary>
    public static void SetTopMost(nint h, bool on) =>
        NativeApi.SetWindowPos(h,
            on ? NativeApi.HWND_TOPMOST : NativeApi.HWND_NOTOPMOST,
            0, 0, 0, 0,
            NativeApi.SWP_NOSIZE | NativeApi.SWP_NOMOVE | NativeApi.SWP_NOACTIVATE);

    /// <summary>
    /// Returns the state just applied: true when the window became topmost.
    /// </summary>
    public static bool ToggleTopMost(nint h) {
        bool on = !IsTopMost(h); SetTopMost(h, on); return on;
    }

    public static void SetOpacity(nint h, byte a) {
        long ex = NativeApi.GetWindowLong(h, NativeApi.GWL_EXSTYLE);
        // Any alpha below 255 adds WS_EX_LAYERED and sets a uniform alpha, so 128 gives about half
        // opacity. A value of 255 removes the layered style and makes the window fully opaque
        // again.
        if (a < 255) {
            NativeApi.SetWindowLong(h, NativeApi.GWL_EXSTYLE, ex | NativeApi.WS_EX_LAYERED);
            NativeApi.SetLayeredWindowAttributes(h, 0, a, NativeApi.LWA_ALPHA);
        } else {
            NativeApi.SetWindowLong(h, NativeApi.GWL_EXSTYLE, ex & ~NativeApi.WS_EX_LAYERED);
        }
    }

    /// <summary>
    /// Only windows that pass GetWindows' filters are affected. The return value is how many of
    /// them had been topmost.
    /// </summary>
    public static int RemoveAllTopMost() {
        int n = 0;
        foreach (var w in GetWindows())
            if (w.IsTopMost) { SetTopMost(w.Handle, false); n++; }
        return n;
    }

    public static string GetTitle(nint h) {
        int len = NativeApi.GetWindowTextLength(h);
        if (len == 0) return "";
        var sb = new StringBuilder(len + 1);
        NativeApi.GetWindowText(h, sb, sb.Capacity);
        return sb.ToString();
    }
}
