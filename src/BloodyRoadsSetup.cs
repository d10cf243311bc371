/*
 * Installs a game packed into this executable into a per-user folder, registers it for removal,
 * then serves the game files over a loopback HTTP server shown in a browser app window. Main sends
 * a copy running from elsewhere, or one whose version.txt differs, through Install and relaunches
 * the installed executable. Otherwise it calls Run. Run reuses an instance already listening, or
 * binds the first free port, hands each connection to Serve on the thread pool and opens the
 * window. The main thread then polls the shared lastAlive ticks, which Serve refreshes, and calls
 * Quit once they go stale; "/uninstall" routes to Uninstall instead.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;
using Microsoft.Win32;

// Bloody Roads 1.7 — one-file installer / local web shell.
// Installs to %LOCALAPPDATA%\BloodyRoads, serves the game on 127.0.0.1:8810 and
// shows it in chromeless Edge/Chrome windows (app mode).
// Closing the window lets the server know; the server quits shortly after, taking the
// browser window with it.  Saves are unchanged and stay in place across versions.
static class BloodyRoads {
  const string Version = "1.7";
  const string AppName = "Bloody Roads";
  /// <summary>
  /// Probed in this order both to find a running instance and to bind, so the first free port is
  /// normally reused; site data is keyed by origin, port included, so saves depend on which port is
  /// taken.
  /// </summary>
  static readonly int[] Ports = new int[] { 8810, 8811, 8812, 8813 };  // fixed allowlisted ports (localStorage saves per port)
  static readonly string Dir  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BloodyRoads");
  static readonly string Exe  = Path.Combine(Dir, "Bloody Roads.exe");
  static readonly string Game = Path.Combine(Dir, "game");
  const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BloodyRoads";
  /// <summary>
  /// Ticks are held as a long so Interlocked gives atomic access between Serve's pool threads,
  /// which write it, and Run's loop, which reads it.
  /// </summary>
  static long lastAlive = DateTime.UtcNow.Ticks;           // server-window heartbeat
  // the server-window process (msedge --app), ours alone, so we can kill it
  static Process browser;

  [STAThread]
  static void Main(string[] args) {
    try {
      if (args.Length > 0 && args[0] == "/uninstall") { Uninstall(); return; }
      string self = Assembly.GetExecutingAssembly().Location;
      // A missing or different version marker counts as not installed, so even the installed
      // executable reinstalls after an update.
      bool installed = File.Exists(Path.Combine(Dir, "version.txt")) &&
                        File.ReadAllText(Path.Combine(Dir, "version.txt")).Trim() == Version;
      // Installing and running happen in separate processes: this one returns after starting Exe,
      // and only a process at Exe with a matching marker reaches Run.
      if (!String.Equals(Path.GetFullPath(self), Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase) || !installed) {
        Install(self);
        Process.Start(new ProcessStartInfo(Exe) { WorkingDirectory = Dir, UseShellExecute = false });
        return;
      }
      Run();
    } catch (Exception ex) {
      // Errors from Install or Run, such as no free port, end up here as a message box.
      MessageBox.Show("Bloody Roads could not start:\n\n" + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }

  // ---- install -------------------------------------------------------------

  static void Install(string self) {
    // stop a running copy so the files can be replaced
    foreach (Process p in Process.GetProcessesByName("Bloody Roads")) {
      // The current process is skipped because an installed executable with a stale marker also
      // runs Install; the wait of up to 3 seconds lets killed copies release their files.
      if (p.Id != Process.GetCurrentProcess().Id) { try { p.Kill(); p.WaitForExit(3000); } catch {} }
    }
    Directory.CreateDirectory(Dir);
    // replace only the game files; saves (localStorage of the old port) are kept
    if (Directory.Exists(Game)) Directory.Delete(Game, true);
    using (Stream zip = Assembly.GetExecutingAssembly().GetManifestResourceStream("game.zip"))
    using (ZipArchive za = new ZipArchive(zip)) za.ExtractToDirectory(Game);
    // The copy is skipped when already running from Exe, since a running executable cannot
    // overwrite itself.
    if (!String.Equals(Path.GetFullPath(self), Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase))
      File.Copy(self, Exe, true);
    // The marker is written last, so an install that fails earlier is retried on the next launch.
    File.WriteAllText(Path.Combine(Dir, "version.txt"), Version);

    Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Bloody Roads.lnk"));
    Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Bloody Roads.lnk"));

    // The entry lives under HKCU, and its UninstallString reruns Exe with the argument that Main
    // routes to Uninstall.
    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstKey)) {
      k.SetValue("DisplayName", AppName);
      k.SetValue("DisplayVersion", Version);
      k.SetValue("Publisher", "PrideTia");
      k.SetValue("DisplayIcon", Exe);
      k.SetValue("InstallLocation", Dir);
      k.SetValue("UninstallString", "\"" + Exe + "\" /uninstall");
      k.SetValue("NoModify", 1);
      k.SetValue("NoRepair", 1);
      k.SetValue("EstimatedSize", 2048);
    }
  }

  /// <summary>
  /// Uses the WScript.Shell COM object through late binding; any failure is swallowed so a missing
  /// shortcut does not stop the install.
  /// </summary>
  static void Shortcut(string lnk) {
    try {
      Type t = Type.GetTypeFromProgID("WScript.Shell");
      object shell = Activator.CreateInstance(t);
      object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
      Type st = sc.GetType();
      st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { Exe });
      st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Dir });
      st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { Exe + ",0" });
      st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Bloody Roads by PrideTia" });
      st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
    } catch {}
  }

  // ---- uninstall -----------------------------------------------------------

  static void Uninstall() {
    if (MessageBox.Show("Remove Bloody Roads and its saved games from this PC?", AppName,
        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
    foreach (Process p in Process.GetProcessesByName("Bloody Roads")) { if (p.Id != Process.GetCurrentProcess().Id) { try { p.Kill(); } catch {} } }
    try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Bloody Roads.lnk")); } catch {}
    try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Bloody Roads.lnk")); } catch {}
    try { Registry.CurrentUser.DeleteSubKeyTree(UninstKey); } catch {}
    // The running Exe lives inside Dir and cannot delete it, so a hidden cmd waits 2 seconds for
    // this process to exit, then removes the folder; its working directory is Temp so that cmd
    // itself does not hold Dir.
    Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + Dir + "\"") {
      CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
    MessageBox.Show("Bloody Roads was removed.", AppName);
  }

  // ---- run: serve the game and wait for the player to close the window -----

  static void Run() {
    // already running?  just focus that one
    foreach (int p in Ports) {
      // A live instance answers this path with "bloodyroads", which also refreshes its heartbeat;
      // on a match, a second window opens there and this process ends. Refused connections fall to
      // the catch and the next port.
      try { using (WebClient c = new WebClient()) if (c.DownloadString("http://127.0.0.1:" + p + "/__bloodyroads") == "bloodyroads") { OpenWindow(p); return; } } catch {}
    }
    TcpListener srv = null;
    int port = 0;
    foreach (int p in Ports) {
      // Start throws when the port is taken; resetting srv means null after the loop signals that
      // all four are busy.
      try { srv = new TcpListener(IPAddress.Loopback, p); srv.Start(); port = p; break; } catch { srv = null; }
    }
    if (srv == null) throw new Exception("No free port (8810-8813).");
    new Thread(delegate() {
      // The background thread does not keep the process alive; only Quit or Run's loop ends it.
      while (true) { TcpClient c = srv.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(delegate { Serve(c); }); }
    }) { IsBackground = true }.Start();
    OpenWindow(port);
    // Exit once the server window has stopped sending heartbeats for a while.
    DateTime start = DateTime.UtcNow;
    while (true) {
      Thread.Sleep(2000);
      double idle = (DateTime.UtcNow - new DateTime(Interlocked.Read(ref lastAlive), DateTimeKind.Utc)).TotalSeconds;
      // give the window some time to open before checking the heartbeat
      if ((DateTime.UtcNow - start).TotalSeconds > 40 && idle > 15) break;
    }
    Quit();
  }

  static void Quit() {
    // close the server-mode Edge app window if it is still up
    if (browser != null && !browser.HasExited) { try { Process.Start(new ProcessStartInfo("taskkill", "/PID " + browser.Id + " /T /F") { CreateNoWindow = true, UseShellExecute = false }).WaitForExit(3000); } catch {} }
    // Quit also runs on the "/__exit" thread, so the whole process must be ended here rather than
    // just returning.
    Environment.Exit(0);
  }

  static string FindBrowser() {
    string pf  = Environment.GetEnvironmentVariable("ProgramFiles") ?? "";
    string pfx = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "";
    string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    string[] known = new string[] {
      Path.Combine(pfx, @"Microsoft\Edge\Application\msedge.exe"),
      Path.Combine(pf,  @"Microsoft\Edge\Application\msedge.exe"),
      Path.Combine(pf,  @"Google\Chrome\Application\chrome.exe"),
      Path.Combine(pfx, @"Google\Chrome\Application\chrome.exe"),
      Path.Combine(lad, @"Google\Chrome\Application\chrome.exe")
    };
    // Fixed install paths are tried first, Edge before Chrome, then each App Paths default value,
    // HKCU before HKLM.
    foreach (string k in known) if (File.Exists(k)) return k;
    foreach (string exeName in new string[] { "msedge.exe", "chrome.exe" }) {
      foreach (RegistryKey root in new RegistryKey[] { Registry.CurrentUser, Registry.LocalMachine }) {
        try { using (RegistryKey k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exeName)) { string v = k == null ? null : k.GetValue(null) as string; if (v != null && File.Exists(v)) return v; } } catch {}
      }
    }
    return null;
  }

  // Open the game as a chromeless Edge/Chrome "app window" so the browser's own
  // toolbar, tabs and address bar are never visible.  Falls back to the default
  // browser if neither is installed.
  static void OpenWindow(int port) {
    string url = "http://127.0.0.1:" + port + "/index.html?app=pc";
    string browserExe = FindBrowser();
    // Without Edge or Chrome the URL goes to the shell's default handler, and no process is
    // tracked.
    if (browserExe == null) { Process.Start(url); return; }
    // A dedicated profile folder under Dir holds the window's site data, so the saves survive
    // reinstalls and are deleted by Uninstall.
    string prof = Path.Combine(Dir, "browser");
    Directory.CreateDirectory(prof);
    ProcessStartInfo psi = new ProcessStartInfo(browserExe,
      "--app=\"" + url + "\" --user-data-dir=\"" + prof + "\" " +
      "--no-first-run --no-default-browser-check " +
      "--disable-features=Translate,TranslateUI --autoplay-policy=no-user-gesture-required " +
      "--start-maximized --disable-session-crashed-bubble --noerrdialogs");
    psi.UseShellExecute = false;
    browser = Process.Start(psi);
  }

  // ---- local web server ----------------------------------------------------

  static void Serve(TcpClient c) {
    using (c) try {
      NetworkStream ns = c.GetStream();
      // A client that stalls for 10 seconds makes ReadLine throw, so its pool thread is freed.
      ns.ReadTimeout = 10000;
      StreamReader sr = new StreamReader(ns, Encoding.ASCII);
      string line = sr.ReadLine();
      if (line == null) return;
      string hl;
      // Headers are read up to the blank line and discarded; only the request line is used.
      do { hl = sr.ReadLine(); } while (!String.IsNullOrEmpty(hl));
      string[] p = line.Split(' ');
      // Example: "GET /img/a%20b.png?v=2 HTTP/1.1" yields "/img/a b.png"; a request line with no
      // target yields "/".
      string path = p.Length > 1 ? Uri.UnescapeDataString(p[1].Split('?')[0]) : "/";
      if (path == "/__alive" || path == "/__bloodyroads") { Interlocked.Exchange(ref lastAlive, DateTime.UtcNow.Ticks); Send(ns, "200 OK", "text/plain", Encoding.ASCII.GetBytes("bloodyroads")); return; }
      // The 204 is written before a delayed Quit so the reply reaches the page before the window
      // is killed.
      if (path == "/__exit") { Send(ns, "204 No Content", "text/plain", new byte[0]); new Thread(delegate() { Thread.Sleep(300); Quit(); }).Start(); return; }
      if (path == "/") path = "/index.html";
      string rel = path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
      string file = Path.GetFullPath(Path.Combine(Game, rel));
      // GetFullPath resolves "..", so "/../version.txt" becomes Dir\version.txt and fails the
      // prefix check; the trailing separator stops a sibling such as "game2" from matching.
      if (!file.StartsWith(Game + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(file)) {
        Send(ns, "404 Not Found", "text/plain", Encoding.ASCII.GetBytes("not found"));
        return;
      }
      Send(ns, "200 OK", Mime(file), File.ReadAllBytes(file));
    } catch {}
  }

  static void Send(Stream s, string status, string type, byte[] body) {
    // Each connection carries exactly one response with an exact length and "Connection: close".
    // After that, Serve's using disposes the client; no-cache makes reinstalled files get
    // revalidated.
    byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type +
                                       "\r\nContent-Length: " + body.Length + "\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n");
    s.Write(h, 0, h.Length);
    s.Write(body, 0, body.Length);
  }

  static string Mime(string f) {
    // The extension is lowercased before matching; unknown extensions are sent as binary
    // octet-stream.
    switch (Path.GetExtension(f).ToLowerInvariant()) {
      case ".html": return "text/html; charset=utf-8";
      case ".js":   return "text/javascript";
      case ".css":  return "text/css";
      case ".json": return "application/json";
      case ".png":  return "image/png";
      case ".svg":  return "image/svg+xml";
      case ".ogg":  return "audio/ogg";
      case ".wav":  return "audio/wav";
      case ".mp3":  return "audio/mpeg";
      case ".txt":  return "text/plain";
      default:      return "application/octet-stream";
    }
  }
}
