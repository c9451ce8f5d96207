using System;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

[assembly: InternalsVisibleTo("Mirono.Tests")]

namespace Mirono {
  // The tray program: the overlay, its parts and the Bridge between them.
  internal static class Program {
    [STAThread]
    static void Main() {
      Application.EnableVisualStyles();
      string dir = AppDomain.CurrentDomain.BaseDirectory;
      Bridge bridge = Start(Path.Combine(dir, "data"), Path.Combine(dir, "renderer"));
      // The overlay has no taskbar button, so the tray icon is the way back to it.
      var menu = new ContextMenuStrip();
      menu.Items.Add("Quit", null, delegate { Application.Exit(); });
      using (var tray = new NotifyIcon() { Icon = SystemIcons.Application, Text = "Mirono", ContextMenuStrip = menu, Visible = true }) {
        tray.MouseClick += delegate(object s, MouseEventArgs e) {
          if (e.Button == MouseButtons.Left) bridge.Handle("media", null);
        };
        bridge.Handle("media", null);
        Application.Run();
        tray.Visible = false;
      }
    }

    // Creates and joins the parts as the program runs them; the tests start Mirono through this
    // too. Call it on the UI thread.
    internal static Bridge Start(string dataDir, string rendererDir) {
      bool debug = Environment.GetEnvironmentVariable("MIRONO_DEBUG") == "1";
      var overlay = new OverlayForm();
      var store = new Store(dataDir);
      var tidy = new Tidy(dataDir);
      var calendar = new GoogleCalendar(dataDir);
      var bridge = new Bridge(overlay, store, tidy, calendar);
      tidy.RecoverOnStartup();
      store.Start();
      overlay.Action += bridge.Handle;
      tidy.Changed += delegate { bridge.ShowTidy(false); };
      tidy.RemindDue += delegate { bridge.ShowTidy(true); };
      store.Changed += bridge.StoreChanged;
      Init(overlay, dataDir, rendererDir, debug);
      return bridge;
    }

    static async void Init(OverlayForm overlay, string dataDir, string rendererDir, bool debug) {
      var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dataDir, "WebView2"));
      await overlay.InitAsync(env, rendererDir, debug);
    }
  }
}
