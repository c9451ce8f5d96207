using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mirono.Tests {
  // Mirono as Program.Start joins it, on a UI thread of its own, with the stand-ins: the stub
  // server in-process, the players and windows files in a temp folder.
  static class App {
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "mirono-tests-" + Process.GetCurrentProcess().Id);
    public static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly int Port = FreePort();
    static Control ui;
    static Bridge main;
    static readonly Dictionary<string, Process> apps = new Dictionary<string, Process>();
    static int windowFiles;

    static App() {
      Directory.CreateDirectory(Dir);
      // Loads the Win32 stand-in from this folder (the test host runs from another), so that
      // Mirono's dllmap finds it by its name.
      dlopen(Path.Combine(Base, "libwinstub.so"), 0x102 /*RTLD_NOW | RTLD_GLOBAL*/);
      MironoServer.Server.Start(Port, Path.Combine(Base, "site"), Path.Combine(Dir, "events.json"));
      // One request first: HttpListener reads the system code page once, and after the page's
      // AngleSharp registers its code-page provider that read would need Windows' kernel32.
      new WebClient().DownloadString("http://127.0.0.1:" + Port + "/version.json");
      Env("MIRONO_DEBUG", "1"); Env("MIRONO_NO_OPEN", "1");
      Env("MIRONO_PLAYERS", Path.Combine(Dir, "players.json"));
      StoreAt("http://127.0.0.1:" + Port + "/");
      Env("MIRONO_GOOGLE_URL", "http://127.0.0.1:" + Port + "/google/");
      var ready = new ManualResetEventSlim();
      Control made = null; // the thread must not touch App's statics while they are set up
      var t = new Thread(() => {
        made = new Control();
        made.CreateControl();
        var h = made.Handle;
        ready.Set();
        Application.Run();
      }) { IsBackground = true };
      t.SetApartmentState(ApartmentState.STA);
      t.Start();
      ready.Wait();
      ui = made;
      AppDomain.CurrentDomain.ProcessExit += delegate { foreach (var p in apps.Values) try { p.Kill(); } catch { } };
    }

    public static void Env(string name, string value) { Environment.SetEnvironmentVariable(name, value); }
    public static void StoreAt(string url) { Env("MIRONO_STORE_URL", url); Env("MIRONO_SITE_URL", url); Env("MIRONO_SUBMIT_URL", url); }

    public static int FreePort() {
      var l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      int port = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      return port;
    }

    public static T UI<T>(Func<T> f) { return (T)ui.Invoke(f); }
    public static void UI(Action f) { ui.Invoke(f); }

    // A new instance of the whole program, its data in a folder of its own.
    public static Bridge Start(string name) {
      return UI(() => Program.Start(Path.Combine(Dir, name), Path.Combine(Base, "renderer")));
    }

    public static Bridge Main {
      get {
        if (main == null) { main = Start("main"); Loaded(main); }
        return main;
      }
    }

    public static void Loaded(Bridge b) {
      Until(() => { try { return Eval(b, "document.readyState") == "\"complete\""; } catch { return false; } });
    }

    public static string Eval(Bridge b, string js) { return b.overlay.EvalForTest(js).Result; }
    public static string Text(Bridge b, string id) { return Eval(b, "document.getElementById('" + id + "').textContent"); }
    public static void Click(Bridge b, string id) { Eval(b, "document.getElementById('" + id + "').click()"); }

    public static void Until(Func<bool> cond, int ms = 10000) {
      var sw = Stopwatch.StartNew();
      while (!cond()) {
        Assert.True(sw.ElapsedMilliseconds < ms, "timed out");
        Thread.Sleep(40);
      }
    }

    // A stand-in app process under that name (a copy of sleep), for the windows file.
    public static int Pid(string name) {
      Process p;
      if (!apps.TryGetValue(name, out p)) {
        string exe = Path.Combine(Dir, name);
        File.Copy("/bin/sleep", exe, true);
        apps[name] = p = Process.Start(exe, "100000");
      }
      return p.Id;
    }

    // The desktop that the Win32 stand-in shows: lines "pid x y w h flags class title".
    public static void Desktop(params string[] lines) {
      string file = Path.Combine(Dir, "windows-" + (++windowFiles) + ".txt");
      File.WriteAllLines(file, lines);
      Env("MIRONO_WINDOWS", file);
    }

    [DllImport("libdl.so.2")] static extern IntPtr dlopen(string file, int flags);

    // The Win32 stand-in's own calls, as the user, an app or the clock would act.
    [DllImport("libwinstub.so")] public static extern void winstub_set_key(int vk, int down);
    [DllImport("libwinstub.so")] public static extern void winstub_set_tick(ulong ms);
    [DllImport("libwinstub.so")] public static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("libwinstub.so")] public static extern bool IsIconic(IntPtr h);
    [DllImport("libwinstub.so")] public static extern IntPtr SHAppBarMessage(uint msg, byte[] data);
    [DllImport("libwinstub.so")] public static extern bool EnumWindows(Func<IntPtr, IntPtr, bool> cb, IntPtr l);
    [DllImport("libwinstub.so", CharSet = CharSet.Unicode)] public static extern int GetWindowTextW(IntPtr h, System.Text.StringBuilder s, int max);

    public static int Taskbar() { return SHAppBarMessage(4, new byte[48]).ToInt32(); }
  }
}
