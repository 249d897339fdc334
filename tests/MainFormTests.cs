/*
 * Drives MainForm on the test thread against a temporary data root, pumping messages with
 * TestEnv.Until while the startup worker reports back. The tests cover migration progress and the
 * missing-WebView2 text, the refusal when no engine answers, the port-conflict button, F5 reload,
 * the wake message, saved window bounds and close-to-tray. Each form is shut only after its status
 * has left the connecting text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace BraveTor.Tests {
  public class MainFormTests : IDisposable {
    const string Connecting = "正在连接引擎…";

    /// <summary>
    /// The window.json written beside the code on close is deleted, so the next test's form starts
    /// from defaults.
    /// </summary>
    public void Dispose() { File.Delete(Path.Combine(Paths.CodeDir(), "window.json")); }

    /// <summary>MainForm with a way to send it a window message, as SingleInstance.Poke does.</summary>
    class WakeableForm : MainForm {
      /// <summary>
      /// WndProc is protected, so the subclass builds a message on the form's handle and passes it
      /// straight in.
      /// </summary>
      public void Send(uint msg) { var m = Message.Create(Handle, (int)msg, IntPtr.Zero, IntPtr.Zero); WndProc(ref m); }
    }

    static MainForm Open(MainForm form = null) {
      form = form ?? new MainForm();
      form.Show();
      return form;
    }

    static void Shut(MainForm form) {
      // Waiting for the status to change means the startup worker has posted its last update
      // before the form is disposed.
      TestEnv.Until(() => form.Status.Text != Connecting);
      form.Tray.Dispose();
      form.Dispose();
    }

    [Fact]
    public void Startup_ShowsMigrationProgressThenEngineReadyWithoutWebView2() {
      int port = TestEnv.FreePort();
      TestEnv.FreshRoot(port);
      using (var engine = new Engine(port)) {
        int polls = 0;
        // Health calls before the fifth report migration 3 of 7 and later ones report ok, so the
        // status passes through "3/7" before the engine-ready text.
        engine.Health = () => ++polls < 5 ? "{\"migrating\":true,\"files\":3,\"total\":7}" : "{\"ok\":true}";
        var form = Open();
        try {
          Assert.True(TestEnv.Until(() => form.Status.Text.Contains("3/7")));
          // The run expects no WebView2 runtime, so the final text is the ready message naming the
          // base URL.
          Assert.True(TestEnv.Until(() => form.Status.Text.Contains("WebView2")));
          Assert.Contains(Shell.BaseUrl(), form.Status.Text);
          Assert.False(form.ConflictButton.Visible);
        } finally { Shut(form); }
      }
    }

    [Fact]
    public void Startup_OnFreePortShowsPackGateRefusal() {
      // Nothing listens on the fresh port and the root has no pro/manifest.json, so startup ends
      // in the pack gate's refusal.
      TestEnv.FreshRoot(TestEnv.FreePort());
      var form = Open();
      try {
        Assert.True(TestEnv.Until(() => form.Status.Text.Contains("manifest-missing")));
      } finally { Shut(form); }
    }

    [Fact]
    public void PortConflict_IsShownAndTheButtonKillsExactlyThatProcess() {
      int port = TestEnv.FreePort();
      TestEnv.FreshRoot(port);
      // A plain node process that drops every connection holds the port, so it is reported as a
      // conflict.
      var foreign = TestEnv.Node("node", port, TestEnv.NeverAnswers);
      var form = Open();
      try {
        Assert.True(TestEnv.Until(() => form.ConflictButton.Visible));
        Assert.Equal(foreign.Id, Shell.LastPortConflict.Pid);
        Assert.Contains("pid=" + foreign.Id, form.Status.Text);
        Assert.Contains("node", Shell.LastBackendError);
        // The click kills that pid and StartBackend runs again; with the port now free it ends in
        // the same manifest refusal, with the button hidden.
        form.ConflictButton.PerformClick();
        Assert.True(foreign.WaitForExit(3000));
        Assert.True(TestEnv.Until(() => form.Status.Text.Contains("manifest-missing")));
        Assert.False(form.ConflictButton.Visible);
      } finally { Shut(form); if (!foreign.HasExited) foreign.Kill(); }
    }

    [Fact]
    public void HotKeyFilter_F5ReloadsByRunningStartupAgain() {
      string root = TestEnv.FreshRoot(TestEnv.FreePort());
      var form = Open();
      try {
        Assert.True(TestEnv.Until(() => form.Status.Text != Connecting));
        var filter = new HotKeyFilter(form);
        // 0x0100 is WM_KEYDOWN; any key other than F5 is left to normal dispatch.
        var key = Message.Create(form.Handle, 0x0100, (IntPtr)Keys.A, IntPtr.Zero);
        Assert.False(filter.PreFilterMessage(ref key));
        key = Message.Create(form.Handle, 0x0100, (IntPtr)Keys.F5, IntPtr.Zero);
        Assert.True(filter.PreFilterMessage(ref key));
        // Checked right after the filter returns: with no web view, DoReload calls StartBackend
        // synchronously, which sets the connecting text before the worker posts anything.
        Assert.Equal(Connecting, form.Status.Text);
        Assert.Contains("RELOAD: 快捷键刷新(F5)", File.ReadAllText(Path.Combine(root, "logs", "shell.log")));
      } finally { Shut(form); }
    }

    [Fact]
    public void WakeMessage_RestoresMinimizedWindow() {
      TestEnv.FreshRoot(TestEnv.FreePort());
      var form = (WakeableForm)Open(new WakeableForm());
      try {
        // Hidden and minimized as if sent to the tray; WasMaximized stays false since the form was
        // never maximized, so the wake restores to Normal.
        form.WindowState = FormWindowState.Minimized;
        form.Hide();
        form.Send(SingleInstance.WM_APP_WAKE);
        Assert.True(form.Visible);
        Assert.Equal(FormWindowState.Normal, form.WindowState);
      } finally { Shut(form); }
    }

    [Fact]
    public void WindowState_SavedOnCloseComesBackOnLoad() {
      TestEnv.FreshRoot(TestEnv.FreePort());
      // With close-to-tray off, Close really closes and disposes, saving the bounds the next form
      // loads.
      ShellSettings.CloseToTray = false;
      var form = Open();
      TestEnv.Until(() => form.Status.Text != Connecting);
      form.ClientSize = new Size(640, 480);
      form.Location = new Point(30, 40);
      form.Close();
      Assert.True(form.IsDisposed);
      form = Open();
      try {
        Assert.Equal(new Size(640, 480), form.ClientSize);
        Assert.Equal(new Point(30, 40), form.Location);
      } finally { Shut(form); }
    }

    [Fact]
    public void CloseToTray_HidesInsteadOfClosingAndTheTrayMenuTogglesIt() {
      TestEnv.FreshRoot(TestEnv.FreePort());
      // UseRoot deleted the settings file and cleared the cache, so this reads the default.
      Assert.True(ShellSettings.CloseToTray);
      var form = Open();
      try {
        // The startup thread has ended before the form is disposed below.
        TestEnv.Until(() => form.Status.Text != Connecting);
        Assert.True(form.CloseToTrayItem.Checked);
        form.Close();
        Assert.False(form.IsDisposed);
        Assert.False(form.Visible);
        // Item 0 is "显示主窗口", which shows the hidden form again.
        form.Tray.ContextMenuStrip.Items[0].PerformClick();
        Assert.True(form.Visible);

        form.CloseToTrayItem.PerformClick();
        Assert.False(form.CloseToTrayItem.Checked);
        // Clearing the cached value makes the next read go back to ShellSettings' own source, so
        // the toggle must have been kept there.
        TestEnv.Reset(typeof(ShellSettings), "_closeToTray", null);
        Assert.False(ShellSettings.CloseToTray);
        form.Close();
        Assert.True(form.IsDisposed);
      } finally { if (!form.IsDisposed) Shut(form); }
    }
  }
}
