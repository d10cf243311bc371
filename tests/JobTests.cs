/*
 * Integration tests that give each run a temporary HOME, start the built setup and the installed
 * game under mono, and check the results through files, the Mono registry folder, raw HTTP on
 * loopback ports and the arguments a stub browser records. The constructor writes and registers
 * that stub browser before any test runs. Dispose kills leftover processes and deletes the
 * temporary HOME. Take listeners occupy ports from 8810 upward to control which port the game can
 * use.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Each test is a fresh machine for Mono (a fresh HOME); the built setup runs with mono as a user
// would, under the X display of the test run, with a browser that only records its arguments.
public class JobTests : IDisposable {
  /// <summary>
  /// Goes four levels up from the test output folder to the repository root, which holds src and
  /// stubs.
  /// </summary>
  static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
  readonly string home = Directory.CreateTempSubdirectory("bloodyroads").FullName;
  string Dir => Path.Combine(home, ".local/share/BloodyRoads");
  string Exe => Path.Combine(Dir, "Bloody Roads.exe");
  string UninstallEntry => Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/bloodyroads");
  /// <summary>
  /// Stays empty until the stub browser has run at least once.
  /// </summary>
  string BrowserArgs => File.Exists(home + "/args") ? File.ReadAllText(home + "/args") : "";

  public JobTests() {
    // Each launch of the stub appends its arguments as one line, so tests can count launches by
    // counting occurrences of a URL.
    File.WriteAllText(home + "/browser", "#!/bin/sh\necho \"$@\" >> \"$HOME/args\"\n");
    Start("chmod", "+x", home + "/browser").WaitForExit();
    Start(Root + "/stubs/register-browser", home + "/browser").WaitForExit();
  }

  public void Dispose() {
    // With -f, pkill matches the temporary path anywhere in a command line, so it reaches
    // processes started from the installed folder.
    Start("pkill", "-f", home).WaitForExit();
    Directory.Delete(home, true);
  }

  Process Start(string file, params string[] args) {
    var psi = new ProcessStartInfo(file, args) { UseShellExecute = false };
    psi.Environment["HOME"] = home;
    // Putting stubs first lets its tools shadow the system ones for every child process.
    psi.Environment["PATH"] = Root + "/stubs:" + psi.Environment["PATH"];
    return Process.Start(psi);
  }

  Process Mono(string exe, params string[] args) => Start("mono", args.Prepend(exe).ToArray());

  /// <summary>
  /// Fails the test if setup is still running after 30 seconds.
  /// </summary>
  void Setup() => Assert.True(Mono(Root + "/src/bin/Debug/net48/BloodyRoadsSetup.exe").WaitForExit(30000));

  /// <summary>
  /// pgrep exits with 0 only when at least one process matches.
  /// </summary>
  bool Running() { var p = Start("pgrep", "-f", Exe); p.WaitForExit(); return p.ExitCode == 0; }

  // press a key in the message box titled "Bloody Roads", once it shows
  void Answer(string key) {
    // timeout stops xdotool after 20 seconds, so a box that never appears yields a nonzero exit
    // code instead of a hang; %1 is the first window the search found.
    var p = Start("timeout", "20", "xdotool", "search", "--sync", "--onlyvisible", "--name", "^Bloody Roads$", "key", "--window", "%1", key);
    p.WaitForExit();
    Assert.Equal(0, p.ExitCode);
  }

  static void WaitFor(Func<bool> done) {
    // Checks up to 100 times at 200 ms intervals, about 20 seconds in all.
    for (int i = 0; !done(); i++) { Assert.True(i < 100, "timed out"); Thread.Sleep(200); }
  }

  static string Get(int port, string path) {
    using var c = new TcpClient("127.0.0.1", port);
    var s = c.GetStream();
    s.Write(Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
    // ReadToEnd returns only once the server closes the connection, so the result is the whole
    // response, headers included.
    return new StreamReader(s).ReadToEnd();
  }

  static string WaitGet(int port, string path) {
    string r = null;
    // A refused connection before the server is listening throws SocketException and leads to
    // another try.
    WaitFor(() => { try { r = Get(port, path); return true; } catch (SocketException) { return false; } });
    return r;
  }

  // takes a port with a listener that accepts and closes each connection at once
  static TcpListener Take(int port) {
    var l = new TcpListener(IPAddress.Loopback, port);
    l.Start();
    // Stopping the listener makes AcceptTcpClient throw, which ends this thread.
    new Thread(() => { try { while (true) l.AcceptTcpClient().Close(); } catch (SocketException) {} }) { IsBackground = true }.Start();
    return l;
  }

  [Fact]
  public void Install() {
    Setup();
    Assert.True(File.Exists(Exe) && File.Exists(Dir + "/game/index.html"));
    Assert.Equal("1.7", File.ReadAllText(Dir + "/version.txt"));
    string entry = File.ReadAllText(UninstallEntry + "/values.xml");
    Assert.Matches("\"DisplayVersion\"\\s+type=\"string\">1.7<", entry);
    Assert.Contains("\"UninstallString\"\ntype=\"string\">&quot;" + Exe + "&quot; /uninstall<", entry);
    Assert.EndsWith("\r\n\r\nbloodyroads", WaitGet(8810, "/__bloodyroads"));
    // the installed copy over an older version: the old game files go, the saves stay
    File.WriteAllText(Dir + "/version.txt", "1.6");
    File.WriteAllText(Dir + "/game/old.js", "");
    File.WriteAllText(Dir + "/save.dat", "");
    // The version file now reads 1.6, so this run of the installed copy is the one expected to
    // update the game files.
    Assert.True(Mono(Exe).WaitForExit(30000));
    Assert.Equal("1.7", File.ReadAllText(Dir + "/version.txt"));
    Assert.False(File.Exists(Dir + "/game/old.js"));
    Assert.True(File.Exists(Dir + "/save.dat"));
  }

  [Fact]
  public void RunOnNextFreePort() {
    using (Take(8810)) {
      Setup();
      // 8810 is held, so the game must choose 8811; the trailing space ends the URL argument.
      WaitFor(() => BrowserArgs.Contains("--app=http://127.0.0.1:8811/index.html?app=pc "));
      Assert.EndsWith("bloodyroads", Get(8811, "/__alive"));
    }
  }

  [Fact]
  public void AlreadyRunning() {
    Setup();
    WaitFor(() => BrowserArgs.Length > 0);
    Assert.True(Mono(Exe).WaitForExit(20000));
    // Three pieces mean two launches, both on 8810.
    WaitFor(() => BrowserArgs.Split("--app=http://127.0.0.1:8810/index.html?app=pc ").Length == 3);
    Assert.Throws<SocketException>(() => Get(8811, "/"));
  }

  [Fact]
  public void Serve() {
    Setup();
    string page = File.ReadAllText(Root + "/src/game/index.html");
    foreach (string path in new[] { "/", "/index.html?app=pc" }) {
      string r = WaitGet(8810, path);
      Assert.StartsWith("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n", r);
      Assert.EndsWith("\r\n\r\n" + page, r);
    }
    Assert.StartsWith("HTTP/1.1 404", Get(8810, "/missing.js"));
    // An encoded parent path must not reach files outside the game folder.
    Assert.StartsWith("HTTP/1.1 404", Get(8810, "/%2e%2e/version.txt"));
  }

  [Fact]
  public void Quit() {
    Setup();
    Assert.StartsWith("HTTP/1.1 204", WaitGet(8810, "/__exit"));
    WaitFor(() => !Running());
  }

  [Fact]
  public void NoFreePortShowsError() {
    // Occupies all four candidate ports.
    var taken = new[] { 8810, 8811, 8812, 8813 }.Select(Take).ToArray();
    try {
      Setup();
      Answer("Return");
      WaitFor(() => !Running());
    } finally { foreach (var l in taken) l.Stop(); }
  }

  [Fact]
  public void Uninstall() {
    Setup();
    var no = Mono(Exe, "/uninstall");
    // Declining leaves the registry entry and the exe in place.
    Answer("n");
    Assert.True(no.WaitForExit(20000));
    Assert.True(Directory.Exists(UninstallEntry) && File.Exists(Exe));
    var yes = Mono(Exe, "/uninstall");
    Answer("Return");
    WaitFor(() => !Directory.Exists(UninstallEntry));
    // Dismisses the message box that follows removal of the registry entry.
    Answer("Return");
    Assert.True(yes.WaitForExit(20000));
    WaitFor(() => !Directory.Exists(Dir));
  }
}
