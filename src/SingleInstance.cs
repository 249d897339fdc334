/*
 * Finds an already running copy of the program and brings its main window forward.
 * ActivateExisting collects process ids by name. It excludes the current process and, when an
 * install root is given, any process whose executable lies outside that root. EnumTopLevelWindows
 * gathers the top-level windows of those ids, and PickMainWindowCandidates keeps titled windows of
 * the accepted WinForms class, ordered by size and visibility. Each candidate is first sent
 * WM_APP_WAKE through Poke and polled briefly; if it is still not shown, Wake restores, shows and
 * foregrounds it directly, and the first candidate that ends up shown ends the search.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace BraveTor
{
    /// <summary>
    /// 单实例唤醒（Win32 窗口查找）。
    ///
    /// 步骤：
    ///   1) 按进程名和安装目录找到既有实例进程，EnumTopLevelWindows 按进程 Id 过滤顶层窗口
    ///   2) 按类名 / 标题筛出主窗候选，按面积、可见性排序
    ///   3) 先 PostMessage(WM_APP_WAKE) 通知，失败再 ShowWindow(SW_RESTORE/SW_SHOW)
    ///      + SetForegroundWindow + FlashWindowEx 兜底
    /// Win32 调用逐个吞异常，不会把调用方拖死。
    /// </summary>
    internal static class SingleInstance
    {

    /// <summary>
    /// The process and window queries stay private; ShowWindow and SetForegroundWindow are public
    /// together with the SW_SHOW and SW_RESTORE values used with them.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

    public const int SW_SHOW = 5;
    public const int SW_RESTORE = 9;

    /// <summary>
    /// 枚举目标进程组的全部 顶层窗口（含不可见）。
    /// </summary>
    public static List<IntPtr> EnumTopLevelWindows(ICollection<int> pids)
    {
        List<IntPtr> found = new List<IntPtr>();
        try
        {
            // The callback returns true for every window, so enumeration covers all top-level
            // windows, and windows of all listed processes end up mixed in one list in enumeration
            // order.
            EnumWindows(delegate(IntPtr h, IntPtr l)
            {
                uint owner;
                GetWindowThreadProcessId(h, out owner);
                if (pids.Contains((int)owner)) found.Add(h);
                return true;
            }, IntPtr.Zero);
        }
        catch
        {
            /* 边角环境吞异常，返回已枚举到的部分 */
        }
        // The result is never null; after a failure it holds whatever was matched before the
        // exception.
        return found;
    }

    /// <summary>主窗按类名判定：WinForms 顶层窗口，且不是 GDI+ 钩子窗 / 广播事件窗 / Window.0 类窗口。</summary>
    public static bool IsMainFormClass(string cls)
    {
        // Exclusions run first, so the hook, broadcast and Window.0 classes are rejected before
        // the accepting prefix test.
        if (string.IsNullOrEmpty(cls)) return false;
        if (cls == "GDI+ Hook Window Class") return false;
        if (cls.IndexOf(".NET-BroadcastEventWindow", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        if (cls.StartsWith("WindowsForms10.Window.0.", StringComparison.OrdinalIgnoreCase)) return false;
        // Only class names with the WindowsForms10.Window.8. prefix are accepted; any other name
        // returns false.
        return cls.StartsWith("WindowsForms10.Window.8.", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasTitle(IntPtr h)
    {
        // A failed call counts as untitled, which drops the window from the candidates.
        try { return GetWindowTextLength(h) > 0; }
        catch { return false; }
    }

    private static int NormalArea(IntPtr h)
    {
        try
        {
            WINDOWPLACEMENT wp = new WINDOWPLACEMENT();
            // GetWindowPlacement requires length to be set to the structure size before the call.
            wp.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
            if (GetWindowPlacement(h, ref wp))
            {
                RECT r = wp.rcNormalPosition;
                // Example: Left 100, Right 900, Top 50, Bottom 650 gives 800 * 600 = 480000; an
                // inverted rectangle clamps to 0 and falls through to the current window
                // rectangle.
                int a = Math.Max(0, r.Right - r.Left) * Math.Max(0, r.Bottom - r.Top);
                if (a > 0) return a;
            }
        }
        catch
        {
        }
        try
        {
            RECT r;
            if (GetWindowRect(h, out r))
                return Math.Max(0, r.Right - r.Left) * Math.Max(0, r.Bottom - r.Top);
        }
        catch
        {
        }
        // Zero when both queries fail, so such a window sorts after every window with a measurable
        // area.
        return 0;
    }

    private static string ClassOf(IntPtr h)
    {
        try
        {
            // Names longer than the 256-character buffer are truncated, and a failure yields an
            // empty string, which IsMainFormClass rejects.
            StringBuilder sb = new StringBuilder(256);
            GetClassName(h, sb, sb.Capacity);
            return sb.ToString();
        }
        catch
        {
            return "";
        }
    }

    private static bool IsShown(IntPtr h)
    {
        // Shown means visible and not minimized; a zero handle is never shown.
        try { return h != IntPtr.Zero && IsWindowVisible(h) && !IsIconic(h); }
        catch { return false; }
    }

    /// <summary>
    /// 筛出有标题的主窗类候选，按「最像主窗」排序：NormalArea 大优先、可见优先。
    /// </summary>
    public static List<IntPtr> PickMainWindowCandidates(List<IntPtr> wnds, Action<string> log)
    {
        List<IntPtr> cand = new List<IntPtr>();
        // Null input gives an empty list, so PickMainWindow then returns IntPtr.Zero.
        if (wnds == null) return cand;
        foreach (IntPtr h in wnds)
        {
            string cls = ClassOf(h);
            bool titled = HasTitle(h);
            bool mainCls = IsMainFormClass(cls);
            // The log line is built for every window, including ones rejected below, and only when
            // a logger is given.
            if (log != null)
                log("[single] 候选 hwnd=" + h + " class='" + cls + "' title=" + titled + " area=" + NormalArea(h) + " vis=" + IsWindowVisible(h) + " iconic=" + IsIconic(h));
            if (!mainCls) continue;
            if (!titled) continue;
            cand.Add(h);
        }

        // Example: areas 480000 and 200000 put the larger window first; areas are re-read on each
        // comparison, so they reflect the windows' current placement.
        cand.Sort(delegate(IntPtr a, IntPtr b)
        {
            int ia = NormalArea(a);
            int ib = NormalArea(b);
            int c = ib.CompareTo(ia);
            if (c != 0) return c;
            // With equal area, a visible window sorts before a hidden one because b is compared
            // to a here too.
            bool vb = IsWindowVisible(b);
            bool va = IsWindowVisible(a);
            return vb.CompareTo(va);
        });
        return cand;
    }

    /// <summary>候选里选出「最像主窗」的 HWND（取评分排序第一）；全没有返回 IntPtr.Zero。</summary>
    public static IntPtr PickMainWindow(List<IntPtr> wnds)
    {
        // Passing a null logger keeps candidate selection silent.
        List<IntPtr> cand = PickMainWindowCandidates(wnds, null);
        if (cand.Count == 0) return IntPtr.Zero;
        return cand[0];
    }

    /// <summary>向既有实例窗口投递 WM_APP_WAKE，通知其把主窗弹到最前。</summary>
    public static bool Poke(IntPtr h)
    {
        if (h == IntPtr.Zero) return false;
        try
        {
            // The result only says whether the message was queued, not whether the target reacted,
            // so ActivateExisting checks visibility afterwards.
            return PostMessage(h, WM_APP_WAKE, IntPtr.Zero, IntPtr.Zero);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Message id posted by Poke; ActivateExisting takes the window becoming shown as the sign that
    /// it was handled.
    /// </summary>
    public const uint WM_APP_WAKE = 0x8001;

    /// <summary>
    /// 唤醒窗口：还原最小化 + 多方式显示 + 前置 + 失败兜底。
    ///
    /// 前置走纯 Win32（ShowWindow/BringWindowToTop/SetForegroundWindow），
    /// 前置失败但窗口已显示时用 FlashWindowEx 闪任务栏兜底。返回窗口是否已显示。
    /// </summary>
    public static bool Wake(IntPtr h)
    {
        if (h == IntPtr.Zero) return false;
        /* 先 RESTORE 还原最小化，再 SHOW 唤回隐藏态，最后前置 */
        try { if (IsIconic(h)) ShowWindow(h, SW_RESTORE); } catch { }
        try { ShowWindow(h, SW_SHOW); } catch { }
        // Restore is sent again after show while the window is still minimized, so a window that
        // was hidden while minimized also comes back, and a maximized window stays maximized.
        try { if (IsIconic(h)) ShowWindow(h, SW_RESTORE); } catch { }
        // Raising the window in the Z order first still leaves it raised when SetForegroundWindow
        // is refused.
        try { BringWindowToTop(h); } catch { }
        bool ok = false;
        // ok stays false if the call throws, which also leads to the taskbar flash below.
        try { ok = SetForegroundWindow(h); } catch { }
        bool shown = IsShown(h);
        /* 前置被 Windows 抢焦点拦了：闪一下任务栏图标兜底 */
        if (shown && !ok)
        {
            try
            {
                FLASHWINFO fi = new FLASHWINFO();
                // FLASHW_ALL flashes both caption and taskbar button, and FLASHW_TIMERNOFG keeps
                // flashing until the window reaches the foreground; a zero timeout uses the
                // default blink rate.
                fi.cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO));
                fi.hwnd = h;
                fi.dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG;
                fi.uCount = 3;
                fi.dwTimeout = 0;
                FlashWindowEx(ref fi);
            }
            catch { }
        }
        // A window that is shown but did not get focus still counts as woken.
        return shown;
    }

    /// <summary>
    /// Callback for EnumWindows; returning false would stop the enumeration.
    /// </summary>
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    private const uint FLASHW_ALL = 0x00000003;
    private const uint FLASHW_TIMERNOFG = 0x0000000C;

    /// <summary>
    /// Sequential layouts match the Win32 structures that are passed by reference to user32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public int showCmd;
        public POINT ptMinPosition;
        public POINT ptMaxPosition;
        public RECT rcNormalPosition;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    /// <summary>
    /// 查找同安装目录下的既有实例进程，枚举其顶层窗口并唤醒主窗；成功返回 true。
    /// </summary>
    public static bool ActivateExisting(string installRoot, string[] processNames, Action<string> log)
    {
        // If the current id cannot be read, skipPid stays 0, so no running process is excluded.
        int skipPid = 0;
        try { skipPid = System.Diagnostics.Process.GetCurrentProcess().Id; }
        catch { }

        string root = "";
        // Trailing separators are trimmed so the prefix test below can append exactly one
        // backslash.
        try { root = (installRoot ?? "").TrimEnd('\\', '/'); }
        catch { }

        List<int> pids = new List<int>();
        // With no usable names, a fixed default process name is searched.
        string[] names = (processNames == null || processNames.Length == 0) ? new string[] { "GalviVan" } : processNames;
        foreach (string pn in names)
        {
            if (string.IsNullOrEmpty(pn)) continue;
            System.Diagnostics.Process[] arr = null;
            try { arr = System.Diagnostics.Process.GetProcessesByName(pn); }
            catch { }
            if (arr == null) continue;
            foreach (System.Diagnostics.Process p in arr)
            {
                try
                {
                    // Both continue statements inside the try still run the finally block, so
                    // every Process object is disposed.
                    if (p.Id == skipPid) continue;
                    if (root.Length > 0)
                    {
                        string path = null;
                        // Reading MainModule can throw; the path then stays null and the process
                        // is skipped whenever a root filter is active.
                        try { path = p.MainModule.FileName; }
                        catch { path = null; }
                        if (string.IsNullOrEmpty(path)) continue;
                        // Example: root C:\App matches C:\App\x.exe but not C:\Apps\x.exe, because
                        // the separator is part of the prefix.
                        if (!path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                    }
                    // The same id can come up under more than one name, so duplicates are dropped.
                    if (!pids.Contains(p.Id)) pids.Add(p.Id);
                }
                catch
                {
                }
                finally
                {
                    p.Dispose();
                }
            }
        }
        // Without a matching process there is nothing to wake, and the caller is told no existing
        // instance was found.
        if (pids.Count == 0)
        {
            if (log != null) log("[single] 无同根既有实例进程（root=" + root + "）");
            return false;
        }

        /* 多窗口枚举 → 候选 → 唤醒 */
        List<IntPtr> wnds = EnumTopLevelWindows(pids);
        // Comma-separated ids such as 1234,5678, used only in log lines.
        string pidList = string.Join(",", pids.ConvertAll(delegate(int x)
        {
            return x.ToString();
        }).ToArray());

        List<IntPtr> cand = PickMainWindowCandidates(wnds, log);
        if (cand.Count == 0)
        {
            if (log != null)
                log("[single] 既有实例存在但无可用的主窗候选（pid=" + pidList + " 顶层窗口数="
                    + (wnds == null ? 0 : wnds.Count) + "）");
            return false;
        }

        /* 逐个候选先投递 WM_APP_WAKE 并等待窗口显示，未显示再走 Win32 唤醒。 */
        foreach (IntPtr h in cand)
        {
            bool pokeOk = Poke(h);
            // At most ten checks 50 ms apart, roughly half a second; when Poke fails the wait is
            // skipped entirely.
            for (int i = 0; i < 10 && pokeOk; i++)
            {
                if (IsShown(h)) break;
                try { System.Threading.Thread.Sleep(50); }
                catch { }
            }
            if (IsShown(h))
            {
                if (log != null) log("[single] 已唤醒既有实例窗口 hwnd=" + h + " pid=" + pidList + " ok=True via=ipc");
                return true;
            }
            // The direct Win32 path runs only when the posted message did not make the window
            // shown.
            bool winOk = Wake(h);
            if (IsShown(h))
            {
                if (log != null) log("[single] 已唤醒既有实例窗口 hwnd=" + h + " pid=" + pidList + " ok=True via=win32");
                return true;
            }
            // A failed candidate does not end the search; the loop moves on to the next one in
            // sort order.
            if (log != null) log("[single] 候选唤醒失败 hwnd=" + h + " poke=" + pokeOk + " win32=" + winOk);
        }

        // Reached only when no candidate became shown by either path.
        if (log != null) log("[single] 未找到可激活的既有实例主窗（pid=" + pidList + " 候选=" + cand.Count + "）");
        return false;
    }
    }
}
