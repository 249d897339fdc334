using System;
using System.IO;
using System.Windows.Forms;

namespace BraveTor {
  public static class Program {
    private static readonly object _logLock = new object();
    // Paths.Root() logs from SanitizeRoot before it caches the root; a line logged from inside
    // LogInfo itself is dropped instead of resolving the root again.
    [ThreadStatic] private static bool _logging;

    [STAThread]
    public static void Main() {
      if (SingleInstance.ActivateExisting(Paths.CodeDir(), new[] { typeof(Program).Assembly.GetName().Name }, LogInfo)) return;
      Paths.EnsureSeeded();
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      var form = new MainForm();
      Application.AddMessageFilter(new HotKeyFilter(form));
      Application.Run(form);
    }

    /// <summary>追加一行带时间戳的日志到 Paths.Logs()\shell.log；任何异常都吞掉。</summary>
    public static void LogInfo(string msg) {
      if (_logging) return;
      _logging = true;
      try {
        string dir = Paths.Logs();
        Directory.CreateDirectory(dir);
        lock (_logLock) File.AppendAllText(Path.Combine(dir, "shell.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
      } catch { } finally { _logging = false; }
    }
  }
}
