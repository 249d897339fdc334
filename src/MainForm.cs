/*
 * Hosts the desktop window: the constructor builds a status view with retry and port-conflict
 * buttons, plus a tray icon and menu, and OnLoad restores the saved bounds before StartBackend
 * runs. StartBackend works on a background thread that asks Shell to ensure the engine and polls
 * migration progress every 500 ms. It then posts back to the UI thread, where ShowResult does one
 * of three things: it shows the error (with the conflict button when Shell recorded a port
 * conflict), lays a WebView2 over the status view, or reports that the runtime is missing. Reloads
 * go to the web view once it is attached, and restart the backend otherwise.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BraveTor {
  /// <summary>主窗：有 WebView2 时显示引擎界面，否则显示状态页（重试 / 端口冲突清理）；托盘、窗口状态记忆、单实例唤醒。</summary>
  public class MainForm : Form {
    internal readonly Label Status = new Label();
    internal readonly FlatBtn ConflictButton = new FlatBtn();
    internal readonly NotifyIcon Tray = new NotifyIcon();
    internal readonly ToolStripMenuItem CloseToTrayItem = new ToolStripMenuItem("关闭时缩小到托盘");
    private readonly Panel _statusView = new Panel();
    private WebView2 _web;
    /// <summary>
    /// Set by StartBackend and cleared on the UI thread just before ShowResult, so retry, F5 or the
    /// conflict button pressed while a start is still running do nothing.
    /// </summary>
    private volatile bool _starting;

    public MainForm() {
      Text = "GalviVan";
      BackColor = Color.FromArgb(16, 16, 22);
      ForeColor = Color.Gainsboro;
      ClientSize = new Size(1100, 720);

      Status.Dock = DockStyle.Fill;
      Status.TextAlign = ContentAlignment.MiddleCenter;
      var retry = new FlatBtn();
      retry.Text = "重试";
      retry.Size = new Size(140, 36);
      retry.Click += delegate { DoReload("用户点击重试"); };
      ConflictButton.Text = "结束占用进程并重试";
      ConflictButton.Size = new Size(200, 36);
      ConflictButton.Visible = false;
      ConflictButton.Click += delegate { KillConflict(); };
      var bar = new FlowLayoutPanel();
      bar.Dock = DockStyle.Bottom;
      bar.Height = 60;
      bar.Padding = new Padding(12);
      bar.Controls.Add(retry);
      bar.Controls.Add(ConflictButton);
      _statusView.Dock = DockStyle.Fill;
      _statusView.Controls.Add(Status);
      _statusView.Controls.Add(bar);
      Controls.Add(_statusView);

      var menu = new ContextMenuStrip();
      menu.Items.Add("显示主窗口", null, delegate { ShowMainWindow(); });
      CloseToTrayItem.Checked = ShellSettings.CloseToTray;
      CloseToTrayItem.Click += delegate { ShellSettings.CloseToTray = !ShellSettings.CloseToTray; CloseToTrayItem.Checked = ShellSettings.CloseToTray; };
      menu.Items.Add(CloseToTrayItem);
      menu.Items.Add("停止引擎并退出", null, delegate { StopBackendAndExit(); });
      menu.Items.Add("退出", null, delegate { Application.Exit(); });
      Tray.Icon = SystemIcons.Application;
      Tray.Text = Text;
      Tray.ContextMenuStrip = menu;
      Tray.DoubleClick += delegate { ShowMainWindow(); };
      Tray.Visible = true;
    }

    protected override void OnLoad(EventArgs e) {
      var s = WindowStateStore.Load();
      if (s != null && s.HasSaved) {
        // A zero or negative saved width or height keeps the 1100×720 default, while the saved
        // location and maximized state are still applied.
        if (s.W > 0 && s.H > 0) Size = new Size(s.W, s.H);
        Location = new Point(s.X, s.Y);
        if (s.Maximized) WindowState = FormWindowState.Maximized;
      }
      base.OnLoad(e);
      // Load fires after the handle exists, which the worker's BeginInvoke calls need.
      StartBackend();
    }

    /// <summary>最小化前是否为最大化：唤醒时还原回最大化，关闭时记为最大化。</summary>
    internal bool WasMaximized;

    protected override void OnResize(EventArgs e) {
      // Minimizing leaves the flag alone, so it still holds the state from before the window was
      // minimized.
      if (WindowState != FormWindowState.Minimized) WasMaximized = WindowState == FormWindowState.Maximized;
      base.OnResize(e);
    }

    /// <summary>后台线程拉起/attach 引擎，迁移中每 500ms 刷新进度，结束后回到 UI 线程显示结果。</summary>
    private void StartBackend() {
      if (_starting) return;
      _starting = true;
      ConflictButton.Visible = false;
      Status.Text = "正在连接引擎…";
      var t = new Thread(delegate () {
        // Each attempt clears the previous error and conflict, so ShowResult reports only what
        // this run recorded.
        Shell.LastBackendError = null;
        Shell.ClearPortConflict();
        Process proc; bool started; int files, total;
        bool ok = Shell.EnsureBackend(out proc, out started);
        // Polled only after a successful EnsureBackend; with files=3 and total=7 the status reads
        // "正在迁移数据：3/7", repeating until BackendMigrating returns false.
        while (ok && Shell.BackendMigrating(out files, out total)) {
          string progress = "正在迁移数据：" + files + "/" + total;
          OnUi(delegate { Status.Text = progress; });
          Thread.Sleep(500);
        }
        bool web = ok && Shell.WebView2Available();
        // The flag is cleared in the same UI callback that shows the result, so no UI-triggered
        // start can slip in between.
        OnUi(delegate { _starting = false; ShowResult(ok, web); });
      });
      t.IsBackground = true;
      t.Start();
    }

    private void OnUi(MethodInvoker action) {
      // BeginInvoke throws once the form's handle is gone, for example after disposal while the
      // worker still runs; the update is then dropped.
      try { BeginInvoke(action); } catch { }
    }

    private void ShowResult(bool ok, bool web) {
      if (!ok) {
        Status.Text = Shell.LastBackendError ?? "引擎启动失败";
        var conflict = Shell.LastPortConflict;
        if (conflict != null) {
          Status.Text += Environment.NewLine + conflict;
          ConflictButton.Visible = true;
        }
      } else if (web) {
        AttachWebView();
      } else {
        Status.Text = "引擎已就绪（" + Shell.BaseUrl() + "），但未检测到 WebView2 运行时，无法显示界面";
      }
    }

    private async void AttachWebView() {
      var web = new WebView2();
      web.Dock = DockStyle.Fill;
      // Added and brought to the front before initialization so it covers the status view; on
      // failure it is removed and the status view shows the message.
      Controls.Add(web);
      web.BringToFront();
      try {
        var env = await CoreWebView2Environment.CreateAsync(null, Shell.UserDataFolder(), null);
        await web.EnsureCoreWebView2Async(env);
        web.CoreWebView2.Navigate(Shell.BaseUrl());
        // _web is set only after navigation starts, so until then DoReload keeps restarting the
        // backend instead.
        _web = web;
        _statusView.Visible = false;
      } catch (Exception e) {
        Program.LogInfo("WEBVIEW: 初始化失败 " + e.GetType().Name + " :: " + e.Message);
        Controls.Remove(web);
        web.Dispose();
        Status.Text = "WebView2 初始化失败：" + e.Message;
      }
    }

    private void KillConflict() {
      // A confirmed kill reruns the whole start sequence; otherwise the recorded conflict no
      // longer applies, so the button is hidden and only retry remains.
      if (Shell.KillPortConflictConfirmed()) { StartBackend(); return; }
      Status.Text = "端口占用者已变化或无法结束，请点击重试";
      ConflictButton.Visible = false;
    }

    public void DoReload(string reason) {
      Program.LogInfo("RELOAD: " + reason);
      if (_web != null) _web.Reload();
      else StartBackend();
    }

    private void StopBackendAndExit() {
      int pid; string error;
      // On failure the window stays open and Shell's error text is shown.
      if (Shell.StopBackendVerified(out pid, out error)) Application.Exit();
      else MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void ShowMainWindow() {
      Show();
      if (WindowState == FormWindowState.Minimized) WindowState = WasMaximized ? FormWindowState.Maximized : FormWindowState.Normal;
      Activate();
    }

    protected override void WndProc(ref Message m) {
      // The wake message is handled here and not passed on to the base window procedure.
      if (m.Msg == (int)SingleInstance.WM_APP_WAKE) { ShowMainWindow(); return; }
      base.WndProc(ref m);
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
      // Saved on every close attempt, including ones that only hide to the tray.
      WindowStateStore.Save(this);
      // Only a user close becomes hiding; Application.Exit and other reasons go on to dispose the
      // tray icon and close.
      if (e.CloseReason == CloseReason.UserClosing && ShellSettings.CloseToTray) {
        e.Cancel = true;
        Hide();
        return;
      }
      Tray.Dispose();
      base.OnFormClosing(e);
    }
  }
}
