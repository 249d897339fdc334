/*
 * Runs the built GalviVan.exe under mono against a fake engine and waits up to 30 s for the shell
 * to ask it to revalidate. That request shows seeding, the single-instance check and the startup
 * thread all ran. The process is killed afterwards because its window stays open.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BraveTor.Tests {
  public class ProgramTests {
    [Fact]
    public void Main_SeedsDataRootAndOpensWindowThatAttachesToEngine() {
      int port = TestEnv.FreePort();
      string root = TestEnv.FreshRoot(port);
      string log = Path.Combine(root, "logs", "shell.log");
      using (var engine = new Engine(port)) {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Paths.CodeDir(), "GalviVan.exe") + "\"");
        psi.UseShellExecute = false;
        var shell = Process.Start(psi);
        try {
          Assert.True(TestEnv.Until(() => engine.Got("POST /api/pro/revalidate"), 30000));
          Assert.True(File.Exists(Path.Combine(root, ".seeded")));
          Assert.Contains("[single] 无同根既有实例进程", File.ReadAllText(log));
          Assert.False(shell.HasExited);
        } finally { shell.Kill(); }
      }
    }
  }
}
