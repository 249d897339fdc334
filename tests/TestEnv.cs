using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The shell keeps its state in statics (root, port, settings, last error): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraveTor.Tests {
  static class TestEnv {
    /// <summary>A new data root in the temp folder, with config.json's port when one is given; the
    /// cached root, port and close-to-tray setting are dropped so the code reads them again.</summary>
    public static string FreshRoot(int port = 0) {
      string dir = Path.Combine(Path.GetTempPath(), "gv-test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      if (port > 0) File.WriteAllText(Path.Combine(dir, "config.json"), "{\"port\":" + port + "}");
      UseRoot(dir);
      return dir;
    }

    public static void UseRoot(string dir) {
      Environment.SetEnvironmentVariable("GALVIVAN_DATA_DIR", dir);
      Reset(typeof(Paths), "_root", null);
      Reset(typeof(Shell), "_port", -1);
      Reset(typeof(ShellSettings), "_closeToTray", null);
      File.Delete(Path.Combine(Paths.CodeDir(), "shell-settings.json"));
    }

    public static void Reset(Type t, string field, object value) {
      t.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
    }

    public static int FreePort() {
      var l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      int port = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      return port;
    }

    /// <summary>Pumps the UI thread's messages until the condition holds or the time is up.</summary>
    public static bool Until(Func<bool> condition, int ms = 15000) {
      var sw = Stopwatch.StartNew();
      while (!condition()) {
        if (sw.ElapsedMilliseconds > ms) return false;
        Application.DoEvents();
        Thread.Sleep(50);
      }
      return true;
    }

    public static string Run(string file, string args) {
      var psi = new ProcessStartInfo(file, args);
      psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
      using (var p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o.Trim(); }
    }

    /// <summary>runtime/node.exe beside the exe, as a release lays it out: a hard link to this
    /// machine's node, so that a process started from it is the product's own engine.</summary>
    public static string OwnNodeExe() {
      string exe = Path.Combine(Paths.CodeDir(), "runtime", "node.exe");
      if (!File.Exists(exe)) {
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        Run("bash", "-c 'ln -f \"$(readlink -f \"$(command -v node)\")\" \"" + exe + "\"'");
      }
      return exe;
    }

    /// <summary>Starts node on the port with an http handler written in JavaScript (no double
    /// quotes), and waits until netstat shows it listening.</summary>
    public static Process Node(string exe, int port, string handler) {
      var psi = new ProcessStartInfo(exe, "-e \"const t0 = Date.now(); require('http').createServer(" + handler +
        ").listen(" + port + ", '127.0.0.1')\"");
      psi.UseShellExecute = false;
      var p = Process.Start(psi);
      Assert.True(Until(() => Shell.FindPidOnPort(port) == p.Id, 10000), "node is not listening on " + port);
      return p;
    }

    public const string NeverAnswers = "(q, r) => q.socket.destroy()";
  }

  /// <summary>An engine on the port: answers /api/health with Health() and records each request.</summary>
  sealed class Engine : IDisposable {
    readonly HttpListener _listener = new HttpListener();
    readonly Thread _thread;
    public readonly List<string> Requests = new List<string>();
    public Func<string> Health = () => "{\"ok\":true}";

    public Engine(int port) {
      _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
      _listener.Start();
      _thread = new Thread(delegate () {
        while (_listener.IsListening) {
          try {
            var c = _listener.GetContext();
            lock (Requests) Requests.Add(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath);
            var body = Encoding.UTF8.GetBytes(c.Request.Url.AbsolutePath == "/api/health" ? Health() : "{}");
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
          } catch { }
        }
      });
      _thread.IsBackground = true;
      _thread.Start();
    }

    public bool Got(string request) { lock (Requests) return Requests.Contains(request); }

    /// <summary>Under Mono, Close alone leaves the thread blocked in GetContext, and a thread still
    /// running when the test domain unloads crashes the test host: Stop releases it, and the
    /// listener's thread has ended before Dispose returns.</summary>
    public void Dispose() {
      _listener.Stop();
      _listener.Close();
      _thread.Join(5000);
    }
  }
}
