/*
 * Supplies the desktop shell's support code: a cached close-to-tray flag and a remembered window
 * size and position, each kept as a small JSON file beside the program, a hover-shaded flat
 * button, and a message filter that turns F5 and Ctrl+R into reloads on the main form. PackGate
 * checks package files at startup against a manifest whose own SHA-256 is fixed in code. Paths
 * picks the data root once and caches it; ConfigPath, DataDir and the other path helpers all build
 * on that choice. EnsureSeeded uses the root to copy older data forward and to run a one-time
 * seeding script with the node runtime found by NodeExe. Almost every step swallows exceptions and
 * falls back to a default rather than stopping startup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Web.Script.Serialization;
using Velopack;

namespace BraveTor {
    /// <summary>外壳设置：程序目录下 shell-settings.json。
    /// 仅承载「关闭时自动缩小到托盘」，默认 true。</summary>
    public static class ShellSettings {
        /// <summary>
        /// Cache of the setting; null until the first read or write, after which the file is not
        /// read again in this process.
        /// </summary>
        private static bool? _closeToTray;
        private static string FilePath {
            // Returns null if the path cannot be built, which makes both the getter and the setter
            // skip file access.
            get { try { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shell-settings.json"); } catch { return null; } }
        }
        public static bool CloseToTray {
            get {
                if (_closeToTray.HasValue) return _closeToTray.Value;
                // Default true holds when the file is missing, unreadable, not a JSON object, or
                // lacks a parseable CloseToTray value.
                bool v = true;
                try {
                    string fp = FilePath;
                    if (fp != null && File.Exists(fp)) {
                        var ser = new JavaScriptSerializer();
                        var d = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(fp));
                        object o; bool bv;
                        // JavaScriptSerializer yields a bool for JSON true/false, whose ToString
                        // gives "True"/"False", which bool.TryParse accepts; a string "true" also
                        // parses, while a number such as 1 does not and leaves the default.
                        if (d != null && d.TryGetValue("CloseToTray", out o) && o != null && bool.TryParse(o.ToString(), out bv)) v = bv;
                    }
                } catch { }
                // The result is cached even when it came from the default, so a failed read is not
                // retried.
                _closeToTray = v;
                return v;
            }
            set {
                // The cache is updated before the write, so the in-memory value changes even if
                // the file write fails.
                _closeToTray = value;
                try {
                    string fp = FilePath; if (fp == null) return;
                    // Overwrites the whole file with just this one key, in UTF-8 without a
                    // byte-order mark.
                    File.WriteAllText(fp, "{\"CloseToTray\":" + (value ? "true" : "false") + "}", new UTF8Encoding(false));
                } catch { }
            }
        }
    }

    // 窗口状态记忆（仅本机显示偏好，不进账户配置）
    //   存程序目录 window.json：{W,H,X,Y,Maximized}。
    internal static class WindowStateStore {
        // preview 版本独立文件名，避免与生产版写同一份导致显示偏好相互覆盖
        private static string FilePath {
            get {
                // Picks window-preview.json when the process name contains "-preview" in any
                // letter case, otherwise window.json; both sit in the program directory.
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string pname = "";
                // If the process name cannot be read it stays empty, which selects window.json.
                try { pname = Process.GetCurrentProcess().ProcessName; } catch {}
                bool isPreviewProc = pname.IndexOf("-preview", StringComparison.OrdinalIgnoreCase) >= 0;
                return Path.Combine(baseDir, isPreviewProc ? "window-preview.json" : "window.json");
            }
        }

        /// <summary>
        /// Value holder for saved window geometry; HasSaved is true only on objects that Load built
        /// from a file.
        /// </summary>
        public class State {
            public int W, H, X, Y;
            public bool Maximized;
            public bool HasSaved;
        }

        /// <summary>
        /// Returns null when the file is missing, unreadable or not a JSON object; missing or
        /// unparseable fields come back as 0 or false instead of failing the load, so a caller may
        /// receive W=0 and must handle it.
        /// </summary>
        public static State Load() {
            try {
                if (!File.Exists(FilePath)) return null;
                var ser = new JavaScriptSerializer();
                var d = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath));
                if (d == null) return null;
                return new State {
                    W = SafeInt(d, "W"),
                    H = SafeInt(d, "H"),
                    X = SafeInt(d, "X"),
                    Y = SafeInt(d, "Y"),
                    Maximized = SafeBool(d, "Maximized"),
                    HasSaved = true,
                };
            } catch { return null; }
        }

        /// <summary>最大化/最小化/不可见时改用 RestoreBounds 作为恢复尺寸与位置。</summary>
        public static void Save(MainForm f) {
            // Every failure, including the write, is swallowed, so a failed save leaves the
            // previous file as it was.
            try {
                // A window minimized from maximized still counts as maximized.
                bool isMax = f.WindowState == FormWindowState.Maximized || (f.WindowState == FormWindowState.Minimized && f.WasMaximized);
                // A hidden form is treated like a minimized one, so its current bounds are not
                // used either.
                bool isMin = f.WindowState == FormWindowState.Minimized || !f.Visible;
                bool skip = isMax || isMin;  // 最大化/最小化时当前尺寸不代表实际恢复尺寸，跳过普通尺寸字段的更新
                // W/H are the outer window size and X/Y its outer position, as RestoreBounds gives
                // them.
                int w = skip ? f.RestoreBounds.Width : f.Width;
                int h = skip ? f.RestoreBounds.Height : f.Height;
                int x = skip ? f.RestoreBounds.X : f.Left;
                int y = skip ? f.RestoreBounds.Y : f.Top;
                // Built by string concatenation. Example: a maximized window whose restore bounds
                // are 1280x800 at (100,60) gives
                // {"W":1280,"H":800,"X":100,"Y":60,"Maximized":true}.
                string json = "{\"W\":" + w + ",\"H\":" + h + ",\"X\":" + x + ",\"Y\":" + y + ",\"Maximized\":" + (isMax ? "true" : "false") + "}";
                File.WriteAllText(FilePath, json, new UTF8Encoding(false));
            } catch { }
        }

        /// <summary>
        /// Accepts both JSON numbers and numeric strings by parsing ToString; absent keys, nulls
        /// and non-integers such as 12.5 give 0.
        /// </summary>
        private static int SafeInt(Dictionary<string, object> d, string k) {
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            int r; if (int.TryParse(v.ToString(), out r)) return r; return 0;
        }
        /// <summary>
        /// Same pattern as SafeInt; anything that does not parse as a boolean gives false.
        /// </summary>
        private static bool SafeBool(Dictionary<string, object> d, string k) {
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return false;
            bool r; if (bool.TryParse(v.ToString(), out r)) return r; return false;
        }
    }

    /// <summary>
    /// Button that paints itself: a dark fill that lightens while the mouse is over it, plus
    /// centered text; base.OnPaint is not called, so the standard border and focus visuals are not
    /// drawn.
    /// </summary>
    public class FlatBtn : Button {
        private bool _hover;
        /// <summary>
        /// Invalidate forces a repaint so the hover colour changes at once.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs pevent) {
            Color bg = _hover ? Color.FromArgb(60, 60, 74) : Color.FromArgb(16, 16, 22);
            using (var br = new SolidBrush(bg)) pevent.Graphics.FillRectangle(br, ClientRectangle);
            TextRenderer.DrawText(pevent.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>窗体级快捷键（F5 / Ctrl+R 刷新）</summary>
    public class HotKeyFilter : IMessageFilter {
        private const int WM_KEYDOWN = 0x0100;
        private const int VK_F5 = 0x74, VK_R = 0x52;
        private readonly MainForm _form;
        public HotKeyFilter(MainForm form) { _form = form; }
        /// <summary>
        /// Once registered with Application.AddMessageFilter, this sees messages before they are
        /// dispatched; returning true consumes the key so the focused control never receives it.
        /// </summary>
        public bool PreFilterMessage(ref Message m) {
            try {
                if (m.Msg == WM_KEYDOWN) {
                    // For WM_KEYDOWN, WParam holds the virtual-key code; casting through long and
                    // then unchecked to int works in both 32-bit and 64-bit processes.
                    int vk = unchecked((int)(long)m.WParam);
                    if (vk == VK_F5) { _form.DoReload("快捷键刷新(F5)"); return true; }
                    // Ctrl is read from the current keyboard state at filter time, not from the
                    // message; R without Ctrl passes through untouched.
                    if (vk == VK_R && (Control.ModifierKeys & Keys.Control) == Keys.Control) { _form.DoReload("快捷键刷新(Ctrl+R)"); return true; }
                }
            } catch { }
            // If DoReload throws, the exception is swallowed and the key is passed on as
            // unhandled.
            return false;
        }
    }
}

/// <summary>代码完整性校验：启动期比对 manifest（清单自身由硬编码哈希锚定），伪造即拒</summary>
internal static class PackGate {
    /// <summary>计算文件 SHA-256（十六进制小写）。</summary>
    private static string Sha256Hex(string path) {
        // Streams the file through SHA-256 rather than loading it whole; a missing or locked file
        // throws to the caller, where Verify's catch turns it into an error: result.
        using (var sha = System.Security.Cryptography.SHA256.Create())
        using (var fs = System.IO.File.OpenRead(path)) {
            byte[] h = sha.ComputeHash(fs);
            var sb = new System.Text.StringBuilder(h.Length * 2);
            // Each byte becomes two lowercase hex digits, so the result is always 64 characters.
            foreach (var b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>data 文件（closed/pro/_secretkey.jsc、closed/pro/_secretdata.jsc）是运行时可编辑的
    /// 秘密/服务端数据，随日期等更新必然改变 SHA，不能与代码包同档硬拦截。
    /// 这类文件失配时降级（记录后照常运行），非 data 文件失配/丢失仍硬拦截。
    /// 说明：manifest.json 本身由硬编码 SHA 锚定，仍是全闸门主信任根。</summary>
    private static readonly HashSet<string> DataModules =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "closed/pro/_secretdata.jsc",
            "closed/pro/_secretkey.jsc"
        };

    /// <summary>最近一次校验中「data 降级」的文件相对路径清单。</summary>
    public static readonly List<string> LastDataDegraded = new List<string>();

    /// <summary>true=放行；false=必须拒绝启动。</summary>
    public static bool Verify(string root, out string err, out int badCount) {
        // badCount counts hard failures and okCount counts matching files; err keeps only the
        // first problem seen, because later ones are written only while it is still empty.
        err = ""; badCount = 0; int okCount = 0;
        // The list is static and shared across calls, so it is cleared first to reflect only this
        // run.
        LastDataDegraded.Clear();
        try {
            // The manifest is expected at <root>\pro\manifest.json.
            string mfPath = System.IO.Path.Combine(root, "pro", "manifest.json");
            if (!System.IO.File.Exists(mfPath)) { err = "manifest-missing"; return false; }
            // manifest 自身由硬编码锚定（防整体篡改）
            string mfHash = Sha256Hex(mfPath);
            string anchor = "4bd0a0a5076f3260b18d88649d9224f5af7b75b5434f2637caec0d9343460199";
            if (string.IsNullOrEmpty(anchor)) { err = "anchor-missing"; return false; }
            // Any change to the manifest bytes changes its hash, so the manifest cannot be altered
            // without also changing this constant; the hex comparison ignores case.
            if (!string.Equals(mfHash, anchor, StringComparison.OrdinalIgnoreCase)) { err = "manifest-hash-mismatch"; return false; }
            var mf = JObject.Parse(System.IO.File.ReadAllText(mfPath));
            var files = mf["files"] as JArray;
            // An absent or empty files array is refused outright.
            if (files == null || files.Count == 0) { err = "manifest-incomplete"; return false; }
            foreach (var item in files) {
                string rel = (string)item["path"];
                string want = (string)item["sha256"];
                // An entry lacking path or sha256 counts as a hard failure but does not stop the
                // rest from being checked.
                if (string.IsNullOrEmpty(rel) || string.IsNullOrEmpty(want)) { badCount++; if (err == "") err = "manifest-field-invalid"; continue; }
                // The entry naming the shell executable is skipped and counts as neither ok nor
                // bad.
                if (string.Equals(rel, "GalviVan.exe", StringComparison.OrdinalIgnoreCase)) continue; // 外壳 exe 自身跳过
                // Manifest paths use forward slashes; they become backslashes to build the local
                // path.
                string abs = System.IO.Path.Combine(root, rel.Replace('/', '\\'));
                if (!System.IO.File.Exists(abs)) { badCount++; if (err == "") err = "missing:" + rel; continue; }
                string got = Sha256Hex(abs);
                if (!string.Equals(got, want, StringComparison.OrdinalIgnoreCase)) {
                    // data 降级：data 文件可被合法更新，不硬拦截；记降级，硬文件失配仍拦截
                    if (DataModules.Contains(rel.Replace('\\', '/'))) { LastDataDegraded.Add(rel); if (err == "") err = "data-degraded:" + rel; continue; }
                    badCount++; if (err == "") err = "hash-mismatch:" + rel;
                    continue;
                }
                // Only exact hash matches count here; degraded data files and the skipped
                // executable entry do not.
                okCount++;
            }
            // A single hard failure is enough to refuse.
            if (badCount > 0) return false;
            // 没有任何文件校验通过 → 拒绝
            if (okCount == 0) { err = "manifest-no-entries"; return false; }
            // Example: three entries, two matching and one data file changed, gives badCount 0 and
            // okCount 2, so the result is true with err set to data-degraded: plus that path.
            return true;
        } catch (Exception ex) { err = "error:" + ex.Message; return false; }
    }
}

namespace BraveTor {
    /// <summary>
    /// Resolves the data root once and builds every per-user file location from it; also locates
    /// the bundled node runtime and prepares the data root on first use.
    /// </summary>
    public static class Paths {
        private const string FLAG = "portable.flag";
        /// <summary>
        /// Cached result of Root(); set on the first call and never cleared, so later changes to
        /// the environment variable or pointer file take effect only after a restart.
        /// </summary>
        private static string _root;

        /// <summary>
        /// Win32 imports used only by RealPath, to open a path and read back its final,
        /// link-resolved name.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFileW(string lpFileName, uint dwDesiredAccess,
            uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition,
            uint dwFlagsAndAttributes, IntPtr hTemplateFile);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandleW(IntPtr hFile, System.Text.StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        public static string CodeDir() {
            // BaseDirectory normally ends with a separator; trimming it gives the same form that
            // the normalizing helpers produce, so comparisons line up.
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        }

        /// <summary>
        /// Set only when no bundled node.exe is found, to the candidates joined with " | " for
        /// diagnostics; it stays null after a successful lookup.
        /// </summary>
        public static string LastNodeExeCandidates;
        /// <summary>随包 node.exe 绝对路径；全部候选都不存在时回退裸 "node"（依赖系统 PATH）。</summary>
        public static string NodeExe() {
            string codeDir = AppDomain.CurrentDomain.BaseDirectory;
            // 依次尝试：exe 同级 \runtime\node.exe → 上一级 → 上两级；都不存在时回退裸 "node"。
            var candidates = new System.Collections.Generic.List<string>();
            // If building one of the paths throws, the candidates added before it are still tried.
            try {
                string self = codeDir.TrimEnd('\\', '/');                       // 外壳 exe 所在目录
                candidates.Add(Path.Combine(self, "runtime", "node.exe"));      // ① exe 同级
                string up = Path.GetFullPath(Path.Combine(self, ".."));
                candidates.Add(Path.Combine(up, "runtime", "node.exe"));        // ② 上一级
                string up2 = Path.GetFullPath(Path.Combine(up, ".."));
                candidates.Add(Path.Combine(up2, "runtime", "node.exe"));       // ③ 上两级
            } catch { }
            foreach (var c in candidates) {
                // The first existing candidate wins, so a runtime beside the exe takes precedence
                // over one further up.
                try { if (File.Exists(c)) return Path.GetFullPath(c); } catch { }
            }
            LastNodeExeCandidates = string.Join(" | ", candidates);
            try { Program.LogInfo("NODEEXE: 随包 node.exe 未命中，候选=" + LastNodeExeCandidates + " → 回退裸 \"node\"（依赖系统 PATH，可能启动失败)"); } catch { }
            // Bare "node" leaves Process.Start to search PATH; if node is not found there the
            // start throws, which EnsureSeeded swallows.
            return "node";
        }

        /// <summary>从 startDir 向上至多 3 层找 portable.flag；找到返回所在根目录</summary>
        private static string FindPortableFlag(string startDir) {
            try {
                string dir = Path.GetFullPath(startDir);
                // Checks startDir and at most two parents, e.g. C:\a\b\app, then C:\a\b, then
                // C:\a.
                for (int i = 0; i < 3; i++) {
                    if (File.Exists(Path.Combine(dir, FLAG))) return dir;
                    string parent = Path.GetDirectoryName(dir);
                    // Stops early at a drive root, where GetDirectoryName returns null.
                    if (string.IsNullOrEmpty(parent) || parent == dir) break;
                    dir = parent;
                }
            } catch { }
            return null;
        }

        /// <summary>规范化路径，剥离 \\?\ \\.\ 前缀防止双前缀串根</summary>
        private static string NormalizePath(string p) {
            if (string.IsNullOrEmpty(p)) return p;
            // Any exception returns the original input, untrimmed.
            try {
                string t = p.Trim();
                // UNC 长/设备前缀归一化
                if (t.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase)) t = "\\\\" + t.Substring(8);
                else if (t.StartsWith("\\\\?\\", StringComparison.Ordinal)) t = t.Substring(4);
                else if (t.StartsWith("\\\\.\\", StringComparison.Ordinal)) t = t.Substring(4);
                // After prefix stripping, GetFullPath resolves relative parts and .. segments
                // against the current directory.
                t = Path.GetFullPath(t);
                // 符号链接/连接点解析：沿路径上溯找首个存在的祖先，
                // 用 RealPath 替换后拼回剩余段
                string walkUp = t;
                string tailSegment = "";
                // Walks up until an existing file or directory is found, gathering the missing
                // trailing names, so a path whose leaf does not exist yet still has its existing
                // ancestor resolved. Example: C:\link\new\x with only C:\link present gives walkUp
                // C:\link and tailSegment new\x.
                while (!string.IsNullOrEmpty(walkUp) && !Directory.Exists(walkUp) && !File.Exists(walkUp)) {
                    string dirPart = Path.GetDirectoryName(walkUp);
                    // Stops at the root, where GetDirectoryName gives null or the same path;
                    // walkUp then names a missing path and no link resolution happens.
                    if (string.IsNullOrEmpty(dirPart) || string.Equals(dirPart, walkUp, StringComparison.OrdinalIgnoreCase)) break;
                    tailSegment = Path.GetFileName(walkUp) + (tailSegment == "" ? "" : "\\" + tailSegment);
                    walkUp = dirPart;
                }
                if (!string.IsNullOrEmpty(walkUp) && (Directory.Exists(walkUp) || File.Exists(walkUp))) {
                    string realized = RealPath(walkUp);
                    // If RealPath fails, t keeps the GetFullPath result.
                    if (!string.IsNullOrEmpty(realized)) {
                        if (!string.IsNullOrEmpty(tailSegment)) realized = Path.Combine(realized, tailSegment);
                        t = Path.GetFullPath(realized);
                    }
                }
                // Trailing separators are removed so paths compare equal with or without them; a
                // drive root comes back as e.g. C:.
                return t.TrimEnd('\\', '/');
            } catch { return p; }
        }

        /// <summary>realpath 解析 symlink/junction（GetFinalPathNameByHandleW）</summary>
        private static string RealPath(string path) {
            IntPtr h = IntPtr.Zero;
            try {
                // Opens with attribute-only access, full sharing and open-existing; the
                // backup-semantics flag lets a directory be opened as well as a file, which is
                // what lets symlinks and junctions on folders be resolved.
                h = CreateFileW(NormalizePrefixOnly(path), 0x80, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);
                // INVALID_HANDLE_VALUE is -1; zero is also treated as failure.
                if (h == new IntPtr(-1) || h == IntPtr.Zero) return null;
                var sb = new System.Text.StringBuilder(1024);
                // With flag 0 the call returns the length without the terminator, or the size
                // needed when the buffer is too small, so len >= capacity means the path did not
                // fit and null is returned.
                uint len = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, 0);
                if (len == 0 || len >= sb.Capacity) return null;
                string raw = sb.ToString();
                // The final name normally carries a \\?\ prefix, which is stripped the same way as
                // in NormalizePath so the result compares as an ordinary path.
                if (raw.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase)) raw = "\\\\" + raw.Substring(8);
                else if (raw.StartsWith("\\\\?\\", StringComparison.Ordinal)) raw = raw.Substring(4);
                else if (raw.StartsWith("\\\\.\\", StringComparison.Ordinal)) raw = raw.Substring(4);
                return raw;
            } catch { return null; }
            finally {
                // The handle is closed on every way out, including the early null returns.
                try { if (h != IntPtr.Zero && h != new IntPtr(-1)) CloseHandle(h); } catch { }
            }
        }
        /// <summary>只剥离前缀 \\?\UNC\ /\\?\ /\\.\ ，不调 GetFullPath</summary>
        private static string NormalizePrefixOnly(string p) {
            if (string.IsNullOrEmpty(p)) return p;
            // No GetFullPath or link lookup here, so RealPath calling this cannot recurse back
            // into NormalizePath.
            string t = p.Trim();
            if (t.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase)) return "\\\\" + t.Substring(8);
            if (t.StartsWith("\\\\?\\", StringComparison.Ordinal)) return t.Substring(4);
            if (t.StartsWith("\\\\.\\", StringComparison.Ordinal)) return t.Substring(4);
            return t;
        }

        /// <summary>根路径清洗：若候选位于程序目录内（污染信号），
        /// 判定为 env/配置污染，回退到 CodeDir() 并写日志；在程序树外时返回规范化后的原值。
        /// 数据文件夹（如 LOCALAPPDATA\GalviVanData）不在程序目录 → 原值返回。</summary>
        private static string SanitizeRoot(string candidate, string source) {
            // The root is replaced only when it lies strictly inside the program directory; equal
            // to it is accepted, which is the portable layout.
            try {
                string norm = NormalizePath(candidate);
                string codeNorm = NormalizePath(CodeDir());
                if (string.Equals(norm, codeNorm, StringComparison.OrdinalIgnoreCase)) return norm;
                if (IsUnder(norm, codeNorm)) {
                    Program.LogInfo("[paths] 数据根位于程序目录内（来源=" + source + " root=" + norm + " code=" + codeNorm + "）→ 判定为 env 污染，回退 CodeDir");
                    return codeNorm;
                }
                // A root outside the program tree is returned normalized but not checked for
                // existence.
                return norm;
            } catch { return candidate; }
        }
        private static bool IsUnder(string child, string parent) {
            if (string.IsNullOrEmpty(child) || string.IsNullOrEmpty(parent)) return false;
            // The parent gets a trailing separator so C:\ab is not counted as under C:\a.
            string p = NormalizePath(parent).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string c = NormalizePath(child).TrimEnd('\\', '/');
            // Example: parent C:\App gives prefix C:\App\; C:\App\data matches, while C:\App
            // itself and C:\Apps do not.
            return c.StartsWith(p, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>自嵌套守卫：a 与 b 相等或任一为另一目录子目录即为自嵌套</summary>
        private static bool IsSelfNested(string a, string b) {
            // Used before copying so a source and destination within one tree cannot copy into
            // themselves without end.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            string na = NormalizePath(a).TrimEnd('\\', '/');
            string nb = NormalizePath(b).TrimEnd('\\', '/');
            return string.Equals(na, nb, StringComparison.OrdinalIgnoreCase) || IsUnder(na, nb) || IsUnder(nb, na);
        }

        public static string Root() {
            if (_root != null) return _root;
            // 1) 环境变量
            string env = Environment.GetEnvironmentVariable("GALVIVAN_DATA_DIR");
            // Priority order: env var, then portable.flag, then the pointer file, then
            // LOCALAPPDATA\GalviVanData, then the program directory. The first non-empty source
            // wins even if its folder does not exist.
            if (!string.IsNullOrEmpty(env)) { _root = SanitizeRoot(env, "env GALVIVAN_DATA_DIR"); return _root; }
            // 2) 便携标记（并向上 3 层探测，不依赖精确安装层级）
            string portable = FindPortableFlag(CodeDir());
            // The folder holding the flag becomes the root, so data lives beside the program; when
            // that folder is CodeDir itself, SanitizeRoot keeps it.
            if (portable != null) { _root = SanitizeRoot(portable, FLAG); return _root; }
            // 3) LOCALAPPDATA\GalviVanDataDir.txt 中的数据根指针
            try {
                string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrEmpty(lad)) {
                    string ptr = Path.Combine(lad, "GalviVanDataDir.txt");
                    if (File.Exists(ptr)) {
                        // The whole file text, trimmed, is taken as the root; a blank file falls
                        // through to the default.
                        string p = File.ReadAllText(ptr).Trim();
                        if (!string.IsNullOrEmpty(p)) { _root = SanitizeRoot(p, "GalviVanDataDir.txt"); return _root; }
                    }
                }
            } catch { }
            // 4) 默认 LOCALAPPDATA 下独立名（与旧版 GalviVan\ 分立）
            try {
                string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // The returned folder may not exist yet; nothing in Root creates it.
                if (!string.IsNullOrEmpty(lad)) { _root = SanitizeRoot(Path.Combine(lad, "GalviVanData"), "LOCALAPPDATA 默认"); return _root; }
            } catch { }
            // Reached only when LOCALAPPDATA cannot be resolved; unlike the other branches this
            // value is not passed through SanitizeRoot.
            _root = CodeDir();
            return _root;
        }
        /// <summary>
        /// Each of these helpers calls Root(), so they all follow its cached choice.
        /// </summary>
        public static string ConfigPath() { return Path.Combine(Root(), "config.json"); }
        public static string CommonPath() { return Path.Combine(Root(), "config.common.json"); }
        public static string DataDir() { return Path.Combine(Root(), "data"); }
        public static string Logs() { return Path.Combine(Root(), "logs"); }
        public static string WebViewData() { return Path.Combine(Root(), "webview2-data"); }

        /// <summary>数据根首次初始化：先迁移旧数据，再在 <Root>\.seeded 不存在时
        /// 用随包 node 运行 scripts\seed-data.mjs 复制样本。</summary>
        public static void EnsureSeeded() {
            try {
                string root = Root();
                if (string.Equals(Path.GetFullPath(root), Path.GetFullPath(CodeDir()), StringComparison.OrdinalIgnoreCase)) return; // 便携：根=代码目录，无需种子
                // 先把旧 v3 数据目录里存在的文件安全复制进新根（同名不覆盖、旧源保留）
                MigrateLegacyIfNeeded(root);
                // 旧版「雷影」子目录在 CodeDir() 下，迁移到 DataRoot\雷影
                MigrateLyRootIfNeeded(root);
                // .seeded marks a finished seed; once present, seeding is skipped on later starts,
                // but the two migrations above still run every time.
                string stamp = Path.Combine(root, ".seeded");
                if (File.Exists(stamp)) return;
                string seeder = Path.Combine(CodeDir(), "scripts", "seed-data.mjs");
                if (!File.Exists(seeder)) return;   // 未随包：降级，自检 UI 会提示补齐样本
                // The script receives the program directory and the data root as quoted arguments,
                // and runs with no window.
                using (var proc = Process.Start(new ProcessStartInfo {
                    FileName = NodeExe(),
                    Arguments = "\"" + seeder + "\" --from \"" + CodeDir() + "\" --to \"" + root + "\"",
                    WorkingDirectory = CodeDir(),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                })) {
                    // Waits up to 120000 ms, two minutes; on timeout the process is left running
                    // and startup continues. Nothing here writes .seeded, so that stamp comes from
                    // the script.
                    proc.WaitForExit(120000);
                }
            } catch { }   // 种子失败不阻塞启动，UI 自检提示
        }

        /// <summary>把旧 CodeDir()\雷影 下的产物复制进 <Root>\雷影
        /// （不删源；源不存在或新位置已存在则跳过；自嵌套时跳过）。</summary>
        private static void MigrateLyRootIfNeeded(string root) {
            try {
                // The old folder is under the program directory and the new one under the data
                // root.
                string legacyLy = Path.Combine(CodeDir(), "雷影");
                string newLy    = Path.Combine(root, "雷影");
                // 自嵌套守卫：src 与 dst 指同一树时跳过
                if (IsSelfNested(Path.GetFullPath(legacyLy), Path.GetFullPath(newLy))) {
                    Program.LogInfo("[migrate-ly] 检测到自嵌套（src/dst 互相包含或相等），已跳过迁移 src=" + legacyLy + " dst=" + newLy);
                    return;
                }
                if (!Directory.Exists(legacyLy)) return;       // 无旧 雷影 → 跳过
                // An existing destination, even an empty one, means nothing is copied, unlike the
                // legacy migration, which merges file by file.
                if (Directory.Exists(newLy))     return;       // 新位置已存在 视为已就位
                CopyDir(legacyLy, newLy);                       // 复制，不删源
            } catch { }
        }

        /// <summary>旧 v3 数据目录=LOCALAPPDATA\GalviVan，新默认=LOCALAPPDATA\GalviVanData。
        /// 逐项复制进新根：同名不覆盖，只复制不删源，旧目录不存在则跳过；结果记 migrate-legacy.log。</summary>
        private static void MigrateLegacyIfNeeded(string root) {
            try {
                string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(lad)) return;
                string legacyRoot = Path.Combine(lad, "GalviVan");           // v3 旧默认
                // When the data root is the old folder itself there is nothing to migrate.
                if (string.Equals(Path.GetFullPath(legacyRoot), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase)) return;
                if (!Directory.Exists(legacyRoot)) return;                 // 旧目录不存在则跳过 不报错
                // 根配置 + 数据 + 日志 + webview2 + workspace + projects + token
                var cand = new List<string>();
                // Turns each known location into a name relative to the root; with the usual root
                // this gives config.json, config.common.json, data, logs and webview2-data, and
                // any location not under the root is dropped.
                foreach (string src in new string[]{ ConfigPath(), CommonPath(), DataDir(), Logs(), WebViewData() }) {
                    try {
                        string full = Path.GetFullPath(src);
                        // Root with exactly one trailing separator, so the substring starts at the
                        // first name inside it.
                        string rp = Path.GetFullPath(root).TrimEnd('\\') + Path.DirectorySeparatorChar;
                        if (full.StartsWith(rp, StringComparison.OrdinalIgnoreCase)) cand.Add(full.Substring(rp.Length));
                    } catch { }
                }
                foreach (string extra in new string[]{ "workspace", "projects", "pro-token.json" }) {
                    // Duplicates are avoided with a case-sensitive Contains.
                    if (!cand.Contains(extra)) cand.Add(extra);
                }
                int copied=0, skippedExist=0, failed=0;
                foreach (string rel in cand) {
                    string sSrc = Path.Combine(legacyRoot, rel);
                    string sDst = Path.Combine(root, rel);
                    try {
                        // A single file is copied only when the destination is absent; an existing
                        // one counts as skipped.
                        if (File.Exists(sSrc)) {
                            if (File.Exists(sDst)) { skippedExist++; continue; }
                            // These relative names are top-level, so creating the root is all
                            // File.Copy needs.
                            Directory.CreateDirectory(root);
                            File.Copy(sSrc, sDst, false);
                            copied++;
                        } else if (Directory.Exists(sSrc)) {
                            // Folders are merged recursively; CopyDirCount returns {copied,
                            // skipped, failed}.
                            int[] r = CopyDirCount(sSrc, sDst);
                            copied += r[0]; skippedExist += r[1]; failed += r[2];
                        }
                    } catch { failed++; }
                }
                // A summary line is written on every run that reaches here, even when nothing was
                // copied.
                MigLog(root, string.Format("旧根={0} → 新根={1}  copied={2} skipped={3} failed={4}  items=[{5}]",
                    legacyRoot, root, copied, skippedExist, failed, string.Join(",", cand.ToArray())));
                // This stamp only records runs and is not read before migrating, so migration is
                // attempted on every start, and files copied earlier then count as skipped.
                try { File.AppendAllText(Path.Combine(root, ".legacy-migrated"), DateTime.Now.ToString("s") + " copied=" + copied + " skipped=" + skippedExist + " failed=" + failed + Environment.NewLine); } catch { }
            } catch { }
        }
        private static void MigLog(string root, string msg) {
            // Each output has its own try, so a failed log-file write still reaches the program
            // log.
            try { string lg = Path.Combine(root, "logs"); Directory.CreateDirectory(lg); File.AppendAllText(Path.Combine(lg, "migrate-legacy.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine); } catch { }
            try { Program.LogInfo("[migrate-legacy] " + msg); } catch { }
        }
        private static int[] CopyDirCount(string src, string dst) {
            int copied=0, skipped=0, failed=0;
            try {
                // A self-nested pair returns all zeros, so it counts as neither copied nor failed.
                if (IsSelfNested(src, dst)) {
                    Program.LogInfo("[copydir] 源与目标互相包含（或相等），已跳过：" + NormalizePath(dst));
                    return new int[]{0,0,0};
                }
            } catch { }
            // If the destination folder cannot be created, the whole subtree counts as one
            // failure.
            try { Directory.CreateDirectory(dst); } catch { return new int[]{0,0,1}; }
            try {
                foreach (string f in Directory.GetFiles(src)) {
                    string d = Path.Combine(dst, Path.GetFileName(f));
                    // Existing files are never overwritten; each one adds to skipped.
                    try { if (File.Exists(d)) { skipped++; continue; }
                        File.Copy(f, d, false); copied++;
                    } catch { failed++; }
                }
            } catch { failed++; }
            try {
                foreach (string g in Directory.GetDirectories(src)) {
                    // Each subfolder recurses with the same rules and its counts are added in.
                    int[] r; try { r = CopyDirCount(g, Path.Combine(dst, Path.GetFileName(g))); } catch { failed++; continue; }
                    copied+=r[0]; skipped+=r[1]; failed+=r[2];
                }
            } catch { failed++; }
            // Example: a folder with three files, one already at the destination, plus a subfolder
            // holding two new files returns {4,1,0}.
            return new int[]{copied, skipped, failed};
        }
        /// <summary>
        /// Same copy-without-overwrite walk as CopyDirCount but without counts; per-file and
        /// per-subfolder errors are ignored, while failing to create dst or to list src throws to
        /// the caller.
        /// </summary>
        private static void CopyDir(string src, string dst) {
            // 自嵌套守卫：src 与 dst 互相包含或相等 → 跳过
            try {
                if (IsSelfNested(src, dst)) {
                    Program.LogInfo("[copydir] 源与目标互相包含（或相等），已跳过：" + NormalizePath(dst));
                    return;
                }
            } catch { }
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src)) {
                try { File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), false); } catch { }
            }
            foreach (string g in Directory.GetDirectories(src)) {
                try { CopyDir(g, Path.Combine(dst, Path.GetFileName(g))); } catch { }
            }
        }
    }
}
