/*
 * Exercises Shell's port, health and process handling against real local listeners. There are
 * three kinds: the Engine fake, plain node processes that count as foreign, and node started from
 * runtime/node.exe beside the code, which counts as the product's own. Checks cover the config
 * port fallback, migration parsing, attaching to a healthy or still-starting engine, killing an
 * own engine unhealthy for over sixty seconds, refusing to stop or kill unconfirmed processes, and
 * the pack gate's manifest errors.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BraveTor.Tests {
  public class ShellTests {
    [Theory]
    [InlineData("{\"port\":4567}", 4567)]
    [InlineData("{\"port\":\"abc\"}", 3457)]
    [InlineData("{\"port\":0}", 3457)]
    public void Port_ComesFromConfigElseDefault(string config, int expected) {
      string root = TestEnv.FreshRoot();
      File.WriteAllText(Path.Combine(root, "config.json"), config);
      Assert.Equal(expected, Shell.Port());
      Assert.Equal("http://127.0.0.1:" + expected, Shell.BaseUrl());
    }

    [Fact]
    public void BackendMigrating_ReadsFilesAndTotalOnlyWhileMigrating() {
      int port = TestEnv.FreePort();
      TestEnv.FreshRoot(port);
      int files, total;
      // Nothing listens on the port yet, so no migration is reported.
      Assert.False(Shell.BackendMigrating(out files, out total));
      using (var engine = new Engine(port)) {
        engine.Health = () => "{\"ok\":true,\"migrating\":true,\"files\":12,\"total\":40}";
        Assert.True(Shell.BackendMigrating(out files, out total));
        Assert.Equal(12, files);
        Assert.Equal(40, total);
        engine.Health = () => "{\"ok\":true}";
        Assert.False(Shell.BackendMigrating(out files, out total));
      }
    }

    [Fact]
    public void EnsureBackend_AttachesToHealthyEngineAndAsksItToRevalidate() {
      int port = TestEnv.FreePort();
      TestEnv.FreshRoot(port);
      using (var engine = new Engine(port)) {
        Process proc; bool started;
        Assert.True(Shell.EnsureBackend(out proc, out started));
        // An engine already healthy is attached to: nothing is started and no process is returned.
        Assert.False(started);
        Assert.Null(proc);
        Assert.True(TestEnv.Until(() => engine.Got("POST /api/pro/revalidate"), 5000));
      }
    }

    [Fact]
    public void KillPortConflictConfirmed_KillsNothingWhenOwnerChangedOrNoneRecorded() {
      int port = TestEnv.FreePort();
      TestEnv.FreshRoot(port);
      Shell.ClearPortConflict();
      Assert.False(Shell.KillPortConflictConfirmed());
      var foreign = TestEnv.Node("node", port, TestEnv.NeverAnswers);
      try {
        // The recorded pid is offset so it cannot match the listener; the kill is refused and the
        // record kept.
        Shell.LastPortConflict = new Shell.PortConflictInfo { Port = port, Pid = foreign.Id + 100000 };
        Assert.False(Shell.KillPortConflictConfirmed());
        Assert.False(foreign.WaitForExit(500));
        Assert.NotNull(Shell.LastPortConflict);
      } finally { foreign.Kill(); }
    }

    [Fact]
    public void EnsureBackend_WaitsForOwnEngineThatIsStillStarting() {
      int port = TestEnv.FreePort();
      TestEnv.FreshRoot(port);
      // The own engine answers 503 for its first three seconds, so EnsureBackend has to keep
      // polling rather than fail or kill it.
      var own = TestEnv.Node(TestEnv.OwnNodeExe(), port, "(q, r) => { r.writeHead(Date.now() - t0 < 3000 ? 503 : 200); r.end('{}'); }");
      try {
        Process proc; bool started;
        Assert.True(Shell.EnsureBackend(out proc, out started));
        Assert.False(started);
        Assert.False(own.HasExited);
      } finally { own.Kill(); }
    }

    [Fact]
    public void EnsureBackend_KillsOwnEngineThatStaysUnhealthyPastSixtySeconds() {
      int port = TestEnv.FreePort();
      TestEnv.FreshRoot(port);
      var zombie = TestEnv.Node(TestEnv.OwnNodeExe(), port, TestEnv.NeverAnswers);
      try {
        while ((DateTime.Now - zombie.StartTime).TotalSeconds < 61) System.Threading.Thread.Sleep(500);
        Process proc; bool started;
        Assert.False(Shell.EnsureBackend(out proc, out started));
        Assert.True(zombie.WaitForExit(3000));
        // After the kill, startup goes on to the pack gate, whose refusal becomes the recorded
        // error.
        Assert.Contains("manifest-missing", Shell.LastBackendError);
      } finally { if (!zombie.HasExited) zombie.Kill(); }
    }

    [Fact]
    public void StopBackendVerified_StopsOnlyTheOwnEngine() {
      int port = TestEnv.FreePort();
      TestEnv.FreshRoot(port);
      int pid; string error;
      // With nothing on the port, stopping succeeds and reports pid 0.
      Assert.True(Shell.StopBackendVerified(out pid, out error));
      Assert.Equal(0, pid);

      // A foreign listener must be refused with an error and left running.
      var foreign = TestEnv.Node("node", port, TestEnv.NeverAnswers);
      try {
        Assert.False(Shell.StopBackendVerified(out pid, out error));
        Assert.Contains("非本产品进程", error);
        Assert.False(foreign.WaitForExit(500));
      } finally { foreign.Kill(); foreign.WaitForExit(); }

      var own = TestEnv.Node(TestEnv.OwnNodeExe(), port, TestEnv.NeverAnswers);
      try {
        Assert.True(Shell.StopBackendVerified(out pid, out error));
        Assert.Equal(own.Id, pid);
        Assert.True(own.WaitForExit(3000));
      } finally { if (!own.HasExited) own.Kill(); }
    }

    [Fact]
    public void PackGate_RefusesMissingOrAlteredManifest() {
      string root = TestEnv.FreshRoot();
      string err; int bad;
      Assert.False(PackGate.Verify(root, out err, out bad));
      Assert.Equal("manifest-missing", err);
      Directory.CreateDirectory(Path.Combine(root, "pro"));
      // The manifest lists a.js, which is absent, with hash 00, so verification fails with the
      // mismatch code.
      File.WriteAllText(Path.Combine(root, "pro", "manifest.json"), "{\"files\":[{\"path\":\"a.js\",\"sha256\":\"00\"}]}");
      Assert.False(PackGate.Verify(root, out err, out bad));
      Assert.Equal("manifest-hash-mismatch", err);
    }
  }
}
