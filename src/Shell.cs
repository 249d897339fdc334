/*
 * Keeps a local Node.js backend running on a loopback port and reports on it. The port is read
 * once from the JSON config and cached, and every HTTP probe goes to /api/health or
 * /api/pro/revalidate on it. EnsureBackend, which holds _lock, attaches to a healthy backend if
 * there is one. If not, it looks up the port's listener through netstat: a young process of the
 * product's own gets time to come up, an old one of its own is killed, and a foreign one is never
 * touched but recorded in LastPortConflict. It then runs the package gate and starts node for up
 * to two attempts. KillPortConflictConfirmed and StopBackendVerified repeat the same identity
 * checks before killing anything; LastBackendError carries failure text to callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace BraveTor {
  public static class Shell {
    /// <summary>
    /// -1 means not resolved yet; once Port() stores a positive value it is reused for the life of
    /// the process, so later edits to the config file are not seen.
    /// </summary>
    private static int _port = -1;
    /// <summary>
    /// Only EnsureBackend takes this lock; the kill methods that the user triggers run without it.
    /// </summary>
    private static readonly object _lock = new object();

    /// <summary>
    /// Falls back to 3457 when the file is missing, unreadable or not JSON, when "port" is absent,
    /// or when the value parses to zero or less. For example, {"port":"8080"} gives 8080 through
    /// Convert.ToString, and {"port":-5} gives 3457.
    /// </summary>
    public static int Port() {
      if (_port > 0) return _port;
      int p = 3457;
      try {
        var cfg = Paths.ConfigPath();
        if (File.Exists(cfg)) {
          var ser = new JavaScriptSerializer();
          var obj = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(cfg));
          object v;
          if (obj != null && obj.TryGetValue("port", out v) && v != null) {
            // A value that is not numeric leaves p at 0 because TryParse failed; the check below
            // then restores the default.
            int.TryParse(Convert.ToString(v), out p);
          }
        }
      } catch { }
      if (p <= 0) p = 3457;
      _port = p;
      return _port;
    }

    public static string BaseUrl() { return "http://127.0.0.1:" + Port(); }

    /// <summary>
    /// HttpWebRequest throws for non-success statuses and timeouts, so the catch turns those into
    /// false and only a 200 counts. Proxy is null so loopback calls skip any system proxy.
    /// </summary>
    public static bool BackendHealthOk() {
      try {
        var req = (HttpWebRequest)WebRequest.Create(BaseUrl() + "/api/health");
        req.Method = "GET"; req.Timeout = 3000; req.Proxy = null; req.KeepAlive = false;
        using (var resp = (HttpWebResponse)req.GetResponse()) {
          return resp.StatusCode == HttpStatusCode.OK;
        }
      } catch { return false; }
    }

    /// <summary>
    /// Returns true only when the health body contains the quoted token "migrating". The counts are
    /// then scraped from the text with ReadInt rather than parsed as JSON. Example: a body of
    /// {"status":"migrating","files":12,"total":40} gives true, 12 and 40, and a missing key gives
    /// 0.
    /// </summary>
    public static bool BackendMigrating(out int files, out int total) {
      files = 0; total = 0;
      try {
        var req = (HttpWebRequest)WebRequest.Create(BaseUrl() + "/api/health");
        req.Method = "GET"; req.Timeout = 3000; req.Proxy = null; req.KeepAlive = false;
        using (var resp = (HttpWebResponse)req.GetResponse())
        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
          string body = sr.ReadToEnd();
          if (body.IndexOf("\"migrating\"", StringComparison.Ordinal) < 0) return false;
          files = ReadInt(body, "\"files\":");
          total = ReadInt(body, "\"total\":");
          return true;
        }
      } catch { return false; }
    }

    /// <summary>
    /// Takes the first occurrence of key and reads only the digits that follow it directly. A space
    /// after the colon, a minus sign, or a number too large for int leaves no parse and returns 0,
    /// so "files": 12 yields 0.
    /// </summary>
    private static int ReadInt(string body, string key) {
      try {
        int i = body.IndexOf(key, StringComparison.Ordinal);
        if (i < 0) return 0;
        i += key.Length;
        int j = i; while (j < body.Length && char.IsDigit(body[j])) j++;
        int v; return int.TryParse(body.Substring(i, j - i), out v) ? v : 0;
      } catch { return 0; }
    }

    /// <summary>判定占用者是否为「本产品自己的后端进程」——只有这种身份才允许按僵尸判定→Kill：
    /// ① path 不为空；② 进程名=GalviVan/BraveTor（产品本体）；或 进程名=node 且路径==当前引擎 node.exe。
    /// 身份拿不到（path 空）→ 一律不杀（宁可不恢复也不误杀）。</summary>
    private static bool IsOwnProductProcess(int pid, out string desc) {
      // Overload for callers that only need the log description.
      string nm, pt; return IsOwnProductProcess(pid, out desc, out nm, out pt);
    }
    /// <summary>
    /// Name and path are read separately because MainModule can throw for processes this one may
    /// not inspect. desc is always filled so the callers can log it even when the answer is false.
    /// </summary>
    private static bool IsOwnProductProcess(int pid, out string desc, out string name, out string path) {
      desc = "pid=" + pid + " 身份未知";
      name = ""; path = "";
      try {
        using (var p = Process.GetProcessById(pid)) {
          try { name = p.ProcessName; } catch { name = ""; }
          try { path = p.MainModule.FileName; } catch { path = ""; }
          desc = "pid=" + pid + " name=" + (name.Length == 0 ? "?" : name) + " path=" + (path.Length == 0 ? "?" : path);
          // An unknown path is never treated as the product's own, whatever the name says.
          if (path.Length == 0) return false;
          if (string.Equals(name, "GalviVan", StringComparison.OrdinalIgnoreCase) ||
              string.Equals(name, "BraveTor", StringComparison.OrdinalIgnoreCase)) return true;
          // Any other name is foreign, and node counts only when its full path equals the engine's
          // node.exe, compared case-insensitively, so a node.exe elsewhere is treated as foreign.
          if (!string.Equals(name, "node", StringComparison.OrdinalIgnoreCase)) return false;
          string nodeExe = "";
          try { nodeExe = Paths.NodeExe(); } catch { }
          if (nodeExe.Length == 0) return false;
          return string.Equals(Path.GetFullPath(path), Path.GetFullPath(nodeExe), StringComparison.OrdinalIgnoreCase);
        }
      } catch { return false; }
    }

    /// <summary>启动中 vs 僵尸的判定依据——占用者进程存活时间（秒）；进程已没了/拿不到 → -1。</summary>
    private static double ProcessAgeSec(int pid) {
      // Both sides of the subtraction are local time. An exited process or an unreadable StartTime
      // gives -1, which every caller treats as "do not kill".
      try { using (var p = Process.GetProcessById(pid)) return (DateTime.Now - p.StartTime).TotalSeconds; }
      catch { return -1; }
    }

    /// <summary>
    /// The failure is only logged, not thrown; callers re-check the port afterwards instead of
    /// relying on this call.
    /// </summary>
    private static void KillZombie(int pid, double ageSec, string reason) {
      Program.LogInfo("ENSURE: 清理僵尸 pid=" + pid + " 存活=" + ageSec.ToString("F0") + "s 原因=" + reason);
      try { using (var p = Process.GetProcessById(pid)) p.Kill(); }
      catch (Exception e) { Program.LogInfo("ENSURE: 清理僵尸失败 pid=" + pid + " :: " + e.GetType().Name + " " + e.Message); }
    }

    /// <summary>最近一次「端口被非本产品进程占用」的冲突快照（EnsureBackend 未能拉起后端且占用者身份校验
    /// 不通过时记录）。透出供上层/前端图形化提示用户；IsOwnProductProcess 不放宽，冲突时绝不自动 Kill。</summary>
    public sealed class PortConflictInfo {
      public int Port;
      public int Pid;
      public string Name;
      public string Path;
      public override string ToString() {
        return "端口 " + Port + " 被 " + (Name == null || Name.Length == 0 ? "?" : Name) +
               " 占用（pid=" + Pid + "，路径=" + (Path == null || Path.Length == 0 ? "?" : Path) + "）";
      }
    }
    /// <summary>最近一次冲突快照；无冲突时为 null。</summary>
    public static volatile PortConflictInfo LastPortConflict;

    /// <summary>用户点按钮后：重新取当前状态确认占用者仍是冲突时记录的那一个，再精确 Kill 该 pid；
    /// 之后轮询确认端口已释放。不放宽身份校验（本产品自身残留进程不杀，按僵尸判定处理）。</summary>
    public static bool KillPortConflictConfirmed() {
      // Read the volatile field once so that a concurrent clear or replace cannot change the
      // record partway through the checks.
      var info = LastPortConflict;
      if (info == null) { Program.LogInfo("ENSURE: 无端口冲突记录，忽略清理请求"); return false; }
      // Guards against pid reuse or a changed holder: if the listener is not the recorded pid (0
      // included), nothing is killed.
      int curPid = FindPidOnPort(info.Port);
      if (curPid != info.Pid) {
        Program.LogInfo("ENSURE: 用户确认清理时端口占用者已变化（port=" + info.Port + " 记录pid=" + info.Pid +
          " 现pid=" + FindPidOnPort(info.Port) + "）→ 不杀，请重试");
        return false;
      }
      string desc;
      // If the holder has since become the product's own process, it is left for EnsureBackend's
      // age-based handling.
      if (IsOwnProductProcess(info.Pid, out desc)) {
        Program.LogInfo("ENSURE: 目标已变成本产品进程（" + desc + "）→ 不按用户确认杀，交由僵尸判定处理");
        return false;
      }
      Program.LogInfo("ENSURE: 用户确认清理端口占用 pid=" + info.Pid +
        " name=" + (info.Name == null ? "?" : info.Name) + " path=" +
        (info.Path == null ? "?" : info.Path) + " 原因=用户确认清理");
      try { using (var p = Process.GetProcessById(info.Pid)) p.Kill(); }
      catch (Exception e) { Program.LogInfo("ENSURE: 用户确认清理失败 pid=" + info.Pid + " :: " + e.GetType().Name + " " + e.Message); return false; }
      // Polls up to 10 × 200 ms = 2 s for the port to free, then checks once more so a release
      // during the last sleep still counts; the record is cleared only on success so the user can
      // retry.
      for (int w = 0; w < 10; w++) { Thread.Sleep(200); if (FindPidOnPort(info.Port) == 0) break; }
      bool ok = FindPidOnPort(info.Port) == 0;
      Program.LogInfo("ENSURE: 用户确认清理结果 port=" + info.Port + " freed=" + ok);
      if (ok) ClearPortConflict();
      return ok;
    }
    public static void ClearPortConflict() { LastPortConflict = null; }

    /// <summary>用户「停止后端」：仅当端口占用者是本产品自己的 node 后端时才 Kill（复用僵尸判定同款身份校验
    /// IsOwnProductProcess——路径必须是当前引擎 node.exe 或产品自身进程）；无占用者→ true 视为已停止；不是本产品
    /// 进程 → false，调用方不得退出（绝不误杀端口上的无关占用）。不放宽身份校验，交叉检查后再 Kill。</summary>
    public static bool StopBackendVerified(out int stoppedPid, out string error) {
      // error stays null on success. No listener returns true with stoppedPid 0, and unlike
      // KillPortConflictConfirmed there is no wait for the port to be released.
      stoppedPid = 0; error = null;
      int port = Port();
      int pid = FindPidOnPort(port);
      if (pid <= 0) return true;
      string desc, name, path;
      if (!IsOwnProductProcess(pid, out desc, out name, out path)) {
        // Falls back to the full description when the process name could not be read.
        string showName = string.IsNullOrEmpty(name) ? desc : name;
        Program.LogInfo("BRIDGE: 拒绝停止端口占用者 " + desc + "（非本产品）");
        error = "端口 " + port + " 被非本产品进程 " + showName + " 占用，未执行停止";
        return false;
      }
      Program.LogInfo("BRIDGE: 用户停止后端 pid=" + pid + " name=" + name + " path=" + path);
      try { using (var p = Process.GetProcessById(pid)) p.Kill(); stoppedPid = pid; }
      catch (Exception e) { error = "停止后端失败：" + e.Message;
        Program.LogInfo("BRIDGE: 停止后端失败 pid=" + pid + " :: " + e.GetType().Name + " " + e.Message); return false; }
      return true;
    }

    /// <summary>后台线程 POST /api/pro/revalidate（超时 3s、忽略返回），调用方不阻塞等结果。</summary>
    private static void NotifyProRevalidate() {
      try {
        // Fire-and-forget on the thread pool: up to 256 bytes of the response are read and thrown
        // away, and failures to queue or send are swallowed. It is called on each attach path but
        // not after this class starts a fresh node.
        ThreadPool.QueueUserWorkItem(delegate {
          try {
            var req = (HttpWebRequest)WebRequest.Create(BaseUrl() + "/api/pro/revalidate");
            req.Method = "POST"; req.ContentLength = 0; req.Timeout = 3000; req.ReadWriteTimeout = 3000;
            req.Proxy = null; req.KeepAlive = false;
            using (var resp = (HttpWebResponse)req.GetResponse()) {
              try { using (var s = resp.GetResponseStream()) { if (s != null) { var b = new byte[256]; s.Read(b, 0, b.Length); } } } catch {}
            }
            Program.LogInfo("ENSURE: 已触发 /api/pro/revalidate（attach 后即时重判）");
          } catch (Exception e) {
            Program.LogInfo("ENSURE: /api/pro/revalidate 触发失败（忽略）: " + e.GetType().Name);
          }
        });
      } catch {}
    }

    // 启动宽限：占用者存活 < ZOMBIE_AGE_SEC → 视为「启动中」：最多等 10s 复查 health，期间绝不 Kill。
    private const int STARTUP_GRACE_MS = 10000;
    /// <summary>
    /// At 10000 ms grace and 500 ms polling, the startup grace loop runs at most 20 health checks.
    /// </summary>
    private const int ZOMBIE_AGE_SEC = 60;
    private const int HEALTH_POLL_MS = 500;
    /// <summary>
    /// Failure paths that set a message write here; the two-rounds failure and the outer exception
    /// path return false without touching it.
    /// </summary>
    public static string LastBackendError;

    /// <summary>
    /// Order: health, port owner, identity, age and grace, zombie kill, package gate, start.
    /// nodeProc is non-null only when this call started a process, and startedBackend turns true as
    /// soon as Process.Start succeeds, even if health never comes up.
    /// </summary>
    public static bool EnsureBackend(out Process nodeProc, out bool startedBackend) {
      nodeProc = null;
      startedBackend = false;
      // The whole sequence can take many seconds under the lock, so a second caller waits and then
      // usually attaches at the first health check.
      lock (_lock) {
        try {
          if (BackendHealthOk()) {
            Program.LogInfo("ENSURE: 已有健康后端，attach");
            NotifyProRevalidate();
            return true;
          }
          int port = Port();
          int owner = FindPidOnPort(port);
          Program.LogInfo("ENSURE: 端口 " + port + " 占用 pid=" + owner);
          // 0 means netstat showed no listener or failed, and both go straight to the package gate
          // and start.
          if (owner > 0) {
            string desc;
            bool own = IsOwnProductProcess(owner, out desc);
            Program.LogInfo("ENSURE: 占用者身份 " + desc + " 本产品=" + own);
            if (!own) {
              // 启动端口冲突：占用者身份不是本产品 → 绝不 Kill（IsOwnProductProcess 不放宽）。
              // 记录冲突快照透出供上层/前端图形化提示，此处不杀（绝不自动 Kill，宁可不恢复也不误杀）。
              string cname, cpath;
              // Second call only to get name and path for the snapshot; the first call gave just
              // desc.
              IsOwnProductProcess(owner, out desc, out cname, out cpath);
              var ci = new PortConflictInfo();
              ci.Port = port; ci.Pid = owner; ci.Name = cname; ci.Path = cpath;
              LastPortConflict = ci;
              Program.LogInfo("ENSURE: 端口 " + port + " 被非本产品进程占用 pid=" + owner +
                " name=" + (cname.Length == 0 ? "?" : cname) + " path=" + (cpath.Length == 0 ? "?" : cpath) +
                " —— 拒绝清理");
              LastBackendError = "端口 " + port + " 被 " + (cname.Length == 0 ? "非本程序进程" : cname) +
                                 " 占用，GalviVan 无法启动后端（pid=" + owner + "）";
              return false;
            }
            // 启动中 vs 僵尸——只有「进程给够时间仍不出 health」才杀
            double ageSec = ProcessAgeSec(owner);
            // An age that cannot be read means the owner might still be starting, so it is left
            // alone.
            if (ageSec < 0) {
              Program.LogInfo("ENSURE: 无法读取占用者存活时间（" + desc + "）→ 保守起见不杀");
              LastBackendError = "无法判定端口 " + port + " 占用者状态（" + desc + "），已停止以避免误杀";
              return false;
            }
            // Example: an owner 20 s old gets up to 10 s of polling; if it is still bound and now
            // about 31 s old, the call returns false. An owner 55 s old reaches about 65 s after
            // the grace period and falls through to the kill. One 70 s old skips the grace period
            // entirely.
            if (ageSec < ZOMBIE_AGE_SEC) {
              // 启动中：最多等 10s 复查 health，期间绝不 Kill
              Program.LogInfo("ENSURE: 占用者为启动中（存活 " + ageSec.ToString("F0") + "s < " + ZOMBIE_AGE_SEC +
                              "s）→ 最多等待 " + (STARTUP_GRACE_MS/1000) + "s，不杀");
              // Ends early on health, which attaches, or when the port frees; a freed port then
              // skips the kill block and goes on to start a new backend.
              for (int waited = 0; waited < STARTUP_GRACE_MS; waited += HEALTH_POLL_MS) {
                Thread.Sleep(HEALTH_POLL_MS);
                if (BackendHealthOk()) {
                  Program.LogInfo("ENSURE: 宽限等待后健康 attach (wait " + ((waited + HEALTH_POLL_MS)/1000.0) + "s)");
                  NotifyProRevalidate(); return true;
                }
                int cur = FindPidOnPort(port);
                if (cur == 0) { Program.LogInfo("ENSURE: 占用者在等待期间自行退出"); break; }
              }
              // 宽限结束且仍占用 → 仍是早期启动慢 ≠ 连续失败判定；保守起见先复算存活时间
              if (FindPidOnPort(port) > 0) {
                double ageNow = ProcessAgeSec(owner);
                if (ageNow >= 0 && ageNow < ZOMBIE_AGE_SEC) {
                  Program.LogInfo("ENSURE: 宽限结束仍不健康且存活 " + ageNow.ToString("F0") + "s < " + ZOMBIE_AGE_SEC + "s → 不杀、不起新后端");
                  LastBackendError = "端口 " + port + " 的后端仍在启动中（" + ageNow.ToString("F0") + "s），请稍后重试";
                  return false;
                }
                // 到这里=已超 ZOMBIE_AGE_SEC 且仍不健康 → 视为僵尸，走下面 KillZombie
                ageSec = ageNow;
              }
            }
            // 进程已 ≥ ZOMBIE_AGE_SEC 仍不健康 → 僵尸，沿用 Kill
            if (FindPidOnPort(port) > 0) {
              // Kills the pid identified earlier and logs a negative age as 0. The 2 s wait and
              // health re-check cover another instance having bound the port in the meantime; a
              // port that is freed but unhealthy goes on to the start path.
              KillZombie(owner, ageSec < 0 ? 0 : ageSec, "健康检查连续失败(存活≥" + ZOMBIE_AGE_SEC + "s)");
              for (int w = 0; w < 10; w++) { Thread.Sleep(200); if (FindPidOnPort(port) == 0) break; }
              if (BackendHealthOk()) {
                Program.LogInfo("ENSURE: 清理僵尸后已有健康后端，attach");
                NotifyProRevalidate(); return true;
              }
              if (FindPidOnPort(port) > 0) {
                Program.LogInfo("ENSURE: 清理僵尸后端口 " + port + " 仍被占用 → 放弃本次拉起");
                LastBackendError = "清理僵尸失败：端口 " + port + " 仍被占用";
                return false;
              }
            }
          }
          // 发布包完整性校验（失败=拒绝拉起）
          string pgErr; int pgBad;
          // The base directory without a trailing backslash is the package root; a failed check
          // blocks starting, while degraded data modules only reduce features.
          if (!PackGate.Verify(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'), out pgErr, out pgBad)) {
            LastBackendError = "发布包完整性校验失败（" + pgErr + " · 异常项 " + pgBad + "）→ 已拒绝拉起引擎";
            Program.LogInfo("PACKGATE: " + LastBackendError);
            return false;
          }
          if (PackGate.LastDataDegraded.Count > 0) {
            Program.LogInfo("PACKGATE: 数据模块降级，继续启动（" + string.Join(", ", PackGate.LastDataDegraded) + "）→ 能力表不可用，免费工具可用");
          } else {
            Program.LogInfo("PACKGATE: 发布包完整性校验通过");
          }

          // At most two start attempts; Process.Start throwing rethrows into the outer catch,
          // which returns false with no retry.
          for (int attempt = 0; attempt < 2; attempt++) {
            var psi = new ProcessStartInfo();
            psi.FileName = Paths.NodeExe();
            psi.Arguments = "src\\server.js --daemon";
            psi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true; // 读密钥
            // EnvironmentVariables starts as a copy of this process's environment, so inherited
            // Node options are blanked for the child.
            try { psi.EnvironmentVariables["NODE_OPTIONS"] = ""; } catch {}
            // 数据目录在 root
            psi.EnvironmentVariables["GALVIVAN_DATA_DIR"] = Paths.Root();
            // This flag goes with RedirectStandardInput above: the child reads its keys from
            // stdin.
            psi.EnvironmentVariables["GALVIVAN_KEY_STDIN"] = "1";
            psi.EnvironmentVariables["AGENT_LY_ROOT"] = System.IO.Path.Combine(Paths.Root(), "雷影");
            // 发布态绝不继承开发钥匙：清除这些环境变量。
            foreach (var k in new[] { "GALVIVAN_PRO_DEV", "GALVIVAN_CONFIG_PATH", "GALVIVAN_CONFIG_COMMON_PATH" }) {
              // Removing and then setting each variable to empty means the child sees it defined
              // but blank, never an inherited value.
              try { psi.EnvironmentVariables.Remove(k); } catch {}
              psi.EnvironmentVariables[k] = "";
            }
            psi.EnvironmentVariables["GALVIVAN_RELEASE"] = "1";

            Program.LogInfo("ENSURE: attempt=" + attempt + " 启动 node...");
            try {
              nodeProc = Process.Start(psi);
              // Keys go in over the redirected stdin (GALVIVAN_KEY_STDIN=1), one "name:value" line
              // each, and are flushed right away so the child can read them at startup; a write
              // failure is ignored and shows up later as failed health.
              try { nodeProc.StandardInput.WriteLine("main:MAIN_KEY_PLACEHOLDER"); nodeProc.StandardInput.WriteLine("worker:WORKER_KEY_PLACEHOLDER"); nodeProc.StandardInput.Flush(); } catch {}
            } catch (Exception pe) {
              bool nodeExist = false;
              try { nodeExist = System.IO.File.Exists(psi.FileName); } catch {}
              LastBackendError = "启动引擎失败：FileName=\"" + psi.FileName + "\"（File.Exists=" + nodeExist + "，工作目录=\"" + psi.WorkingDirectory + "\"）· " + pe.GetType().Name + " :: " + pe.Message + " · NodeExe候选=" + (Paths.LastNodeExeCandidates ?? "-");
              Program.LogInfo("ENSURE: Process.Start 失败 :: " + LastBackendError);
              throw;
            }
            startedBackend = true;
            // 30 polls × 500 ms ≈ 15 s per attempt, cut short if the child exits; the logged wait
            // is w × 0.5 s.
            for (int w = 0; w < 30; w++) {
              Thread.Sleep(HEALTH_POLL_MS);
              if (BackendHealthOk()) {
                Program.LogInfo("ENSURE: node 健康 (wait " + (w * 0.5) + "s)");
                return true;
              }
              if (nodeProc.HasExited) {
                Program.LogInfo("ENSURE: node 提前退出 exit=" + nodeProc.ExitCode);
                break;
              }
            }
            // 失败重试：清理本次拉起的 node 子进程再 retry，避免误杀用户其它 node
            if (attempt == 0) {
              // Only after the first attempt: wait 800 ms, kill just this child if it is still
              // alive, and give it 600 ms to release the port. After the second attempt nothing is
              // killed, and a still-running child stays referenced by nodeProc.
              Thread.Sleep(800);
              bool childAlive = false;
              try { childAlive = nodeProc != null && !nodeProc.HasExited; } catch { childAlive = false; }
              if (childAlive) {
                Program.LogInfo("ENSURE: 首轮未健康 → 清理本次拉起的子进程 pid=" + nodeProc.Id + "（仅限本方法子进程）");
                try { nodeProc.Kill(); } catch (Exception ke) { Program.LogInfo("ENSURE: 清理子进程失败 :: " + ke.Message); }
                Thread.Sleep(600);
              }
            }
          }
          Program.LogInfo("ENSURE: 两轮均失败");
          return false;
        } catch (Exception e) {
          Program.LogInfo("ENSURE: 异常 " + e.GetType().Name + " :: " + e.Message);
          return false;
        }
      }
    }

    /// <summary>
    /// Requires WebView2Loader.dll next to the executable, then creates an environment
    /// synchronously with GetResult, blocking the calling thread; any exception means false.
    /// </summary>
    public static bool WebView2Available() {
      try {
        var loader = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebView2Loader.dll");
        if (!File.Exists(loader)) return false;
        var env = CoreWebView2Environment.CreateAsync(null, UserDataFolder(), null).GetAwaiter().GetResult();
        return env != null;
      } catch { return false; }
    }

    /// <summary>
    /// Directory creation is best effort; the path is returned even if creating it failed.
    /// </summary>
    public static string UserDataFolder() {
      var dir = Paths.WebViewData();
      try { Directory.CreateDirectory(dir); } catch {}
      return dir;
    }

    /// <summary>查端口占用 PID（用 netstat，最简单可靠）</summary>
    public static int FindPidOnPort(int port) {
      // All of stdout is read before WaitForExit so a full pipe cannot stall netstat. The first
      // matching listener wins, and 0 covers both "nothing listening" and "netstat failed".
      try {
        var psi = new ProcessStartInfo();
        psi.FileName = "netstat";
        psi.Arguments = "-ano -p tcp";
        psi.RedirectStandardOutput = true; psi.UseShellExecute = false; psi.CreateNoWindow = true;
        using (var p = Process.Start(psi)) {
          var outp = p.StandardOutput.ReadToEnd();
          p.WaitForExit(3000);
          foreach (var line in outp.Split('\n')) {
            var t = line.Trim();
            // A line counts only if it is in LISTENING state and its local address (second column)
            // ends with ":" plus the port, so client connections to the service and longer ports
            // that start with the same digits never report a pid; the last column of netstat -ano
            // output is the owning pid.
            if (t.Contains(":" + port) && t.Contains("LISTENING")) {
              var segs = t.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
              if (segs.Length >= 5 && segs[1].EndsWith(":" + port)) {
                int pid;
                if (int.TryParse(segs[segs.Length-1], out pid)) return pid;
              }
            }
          }
        }
      } catch {}
      return 0;
    }
  }
}
