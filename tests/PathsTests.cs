/*
 * Checks how Paths picks the data root, finds node and seeds a new root, and that Program.LogInfo
 * writes under the chosen root. Each test gets its own temp folder as XDG_DATA_HOME. Dispose
 * clears that variable and removes the flag, 雷影 and logs folders that some tests leave beside the
 * code.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BraveTor.Tests {
  public class PathsTests : IDisposable {
    readonly string _xdg = Path.Combine(Path.GetTempPath(), "gv-xdg-" + Guid.NewGuid().ToString("N"));
    readonly string _code = Paths.CodeDir();

    public PathsTests() {
      // Mono reads LOCALAPPDATA from XDG_DATA_HOME.
      Directory.CreateDirectory(_xdg);
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
    }

    public void Dispose() {
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
      File.Delete(Path.Combine(_code, "portable.flag"));
      if (Directory.Exists(Path.Combine(_code, "雷影"))) Directory.Delete(Path.Combine(_code, "雷影"), true);
      if (Directory.Exists(Path.Combine(_code, "logs"))) Directory.Delete(Path.Combine(_code, "logs"), true);
    }

    [Fact]
    public void LogInfo_AppendsTimestampedLinesUnderLogs() {
      string root = TestEnv.FreshRoot();
      Program.LogInfo("第一行");
      Program.LogInfo("second");
      string log = File.ReadAllText(Path.Combine(root, "logs", "shell.log"));
      // The first line must start with a "yyyy-MM-dd HH:mm:ss" stamp and two spaces before the
      // message; the second line only has to end with two spaces and its message.
      Assert.Matches(new Regex(@"(?m)^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  第一行\r?\n.*  second$"), log);
    }

    [Fact]
    public void Root_InsideProgramFolderIsSentBackToIt_WithoutLogRecursion() {
      // A root inside the program folder is sent back to the program folder itself. The logging
      // done during that check must not recurse, and a later log still lands in logs beside the
      // code.
      TestEnv.UseRoot(Path.Combine(_code, "data-inside"));
      Assert.Equal(_code, Paths.Root());
      Program.LogInfo("after");
      Assert.Contains("after", File.ReadAllText(Path.Combine(_code, "logs", "shell.log")));
    }

    [Fact]
    public void Root_FollowsEnvThenPortableFlagThenPointerFileThenDefault() {
      string outside = Path.Combine(_xdg, "elsewhere");
      TestEnv.UseRoot(outside);
      Assert.Equal(outside, Paths.Root());

      // With the variable cleared and no flag or pointer file yet, the default GalviVanData under
      // local app data is used.
      TestEnv.UseRoot(null);
      Assert.Equal(Path.Combine(_xdg, "GalviVanData"), Paths.Root());

      // The pointer file's trailing newline must not end up in the resolved path.
      File.WriteAllText(Path.Combine(_xdg, "GalviVanDataDir.txt"), outside + "\n");
      TestEnv.UseRoot(null);
      Assert.Equal(outside, Paths.Root());

      // portable.flag beside the code wins even though the pointer file is still present.
      File.WriteAllText(Path.Combine(_code, "portable.flag"), "");
      TestEnv.UseRoot(null);
      Assert.Equal(_code, Paths.Root());
    }

    [Fact]
    public void NodeExe_PrefersBesideExeThenOneUpThenTwoUp() {
      string up1 = Path.GetFullPath(Path.Combine(_code, "..")), up2 = Path.GetFullPath(Path.Combine(up1, ".."));
      string own = TestEnv.OwnNodeExe();
      // With the linked copy moved aside, no runtime/node.exe exists near the code and the bare
      // name "node" comes back.
      File.Move(own, own + ".away");
      try {
        Assert.Equal("node", Paths.NodeExe());
        // up2 gets a copy first and up1 second, so the second assertion shows the nearer folder
        // winning when both exist.
        foreach (var dir in new[] { up2, up1 }) {
          Directory.CreateDirectory(Path.Combine(dir, "runtime"));
          File.WriteAllText(Path.Combine(dir, "runtime", "node.exe"), "");
          Assert.Equal(Path.Combine(dir, "runtime", "node.exe"), Paths.NodeExe());
        }
      } finally {
        File.Move(own + ".away", own);
        Directory.Delete(Path.Combine(up1, "runtime"), true);
        Directory.Delete(Path.Combine(up2, "runtime"), true);
      }
      Assert.Equal(own, Paths.NodeExe());
    }

    [Fact]
    public void EnsureSeeded_CopiesOldDataAndRunsSeederUntilStamped() {
      string root = TestEnv.FreshRoot();
      string legacy = Path.Combine(_xdg, "GalviVan");
      Directory.CreateDirectory(Path.Combine(legacy, "data"));
      File.WriteAllText(Path.Combine(legacy, "config.json"), "{\"port\":1}");
      File.WriteAllText(Path.Combine(legacy, "data", "a.db"), "old");
      // The new root already has its own config.json, which must survive while the rest of the old
      // folder is copied in.
      File.WriteAllText(Path.Combine(root, "config.json"), "{\"port\":2}");
      // Content under 雷影 beside the code must also appear under the root, and .seeded marks the
      // work done.
      Directory.CreateDirectory(Path.Combine(_code, "雷影", "out"));
      File.WriteAllText(Path.Combine(_code, "雷影", "out", "x.txt"), "ly");

      Paths.EnsureSeeded();

      Assert.Equal("{\"port\":2}", File.ReadAllText(Path.Combine(root, "config.json")));
      Assert.Equal("old", File.ReadAllText(Path.Combine(root, "data", "a.db")));
      Assert.Equal("ly", File.ReadAllText(Path.Combine(root, "雷影", "out", "x.txt")));
      Assert.True(File.Exists(Path.Combine(root, ".seeded")));
    }
  }
}
