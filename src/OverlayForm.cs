using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Mirono {
  // Borderless topmost overlay hosting one WebView2. It shows either a pill
  // chip docked above the bottom of the work area or a full-screen page over
  // the monitor under the cursor, on top of a captured screenshot backdrop.
  // No taskbar button, no activation on show.
  internal class OverlayForm : Form {
    const string AppHost = "app.mirono", PageUrl = "https://app.mirono/overlay.html";
    const int PillW = 600, PillH = 76; // 600x76 design logical px

    readonly WebView2 web;
    bool ready;
    Dictionary<string, object> pending; // a message that raced ahead of "ready"
    /// <summary>
    /// Backdrop data URLs can be far larger than the serializer's default length limit.
    /// </summary>
    readonly JavaScriptSerializer json = new JavaScriptSerializer() { MaxJsonLength = 16777216 };
    // Page messages other than "ready", passed on by kind with their data.
    public event Action<string, Dictionary<string, object>> Action;
    // Full-screen overlay on top right now?
    public bool Full { get; private set; }

    public OverlayForm() {
      Text = "Mirono";
      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.Manual;
      AutoScaleMode = System.Windows.Forms.AutoScaleMode.None; // 96-DPI math on any display
      TopMost = true;
      BackColor = Color.FromArgb(17, 20, 24);
      // Stays out of sight until a Show call positions it.
      Bounds = new Rectangle(-32000, -32000, 400, 300); // park offscreen
      web = new WebView2 {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Color.FromArgb(17, 20, 24),
      };
      Controls.Add(web);
      // Creating the handle here applies CreateParams and lets SetWindowPos and SetCorners use
      // Handle before the first Show.
      CreateHandle();
    }

    // Never activates on show.
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams {
      get {
        CreateParams cp = base.CreateParams;
        cp.ExStyle |= 0x08000088; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST
        return cp;
      }
    }

    // ---- lifecycle -------------------------------------------------------

    public async Task InitAsync(CoreWebView2Environment env, string rendererDir, bool debug) {
      await web.EnsureCoreWebView2Async(env);
      CoreWebView2 cw = web.CoreWebView2;
      cw.Settings.AreDevToolsEnabled = debug;
      cw.Settings.AreDefaultContextMenusEnabled = false;
      cw.Settings.IsZoomControlEnabled = false;
      cw.Settings.IsStatusBarEnabled = false;
      cw.Settings.AreBrowserAcceleratorKeysEnabled = false;
      // Serve the page from the local renderer folder.
      cw.SetVirtualHostNameToFolderMapping(AppHost, rendererDir, CoreWebView2HostResourceAccessKind.DenyCors);
      cw.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
        // Only the exact page URL may load. Any other URL is cancelled, even the same page with a
        // query or fragment.
        if (e.Uri != PageUrl) e.Cancel = true;
      };
      cw.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) {
        // Popups are swallowed, so no new window ever opens.
        e.Handled = true;
      };
      cw.WebMessageReceived += cwWebMessage;
      cw.Navigate(PageUrl);
    }

    // ---- API -------------------------------------------------------------

    // Until the page reports ready, only the latest message is kept.
    void Post(Dictionary<string, object> msg) {
      // Any message, "hide" included, replaces the one held before "ready", so only the last one
      // sent before then reaches the page.
      if (!ready) { pending = msg; return; }
      web.CoreWebView2.PostWebMessageAsJson(json.Serialize(msg));
    }

    // Full-screen overlay covering the monitor under the cursor, with mode +
    // optional data. When already full-screen the message is re-posted in
    // place; otherwise a screenshot of the monitor goes along as backdrop.
    public async void ShowFull(string mode, Dictionary<string, object> data) {
      Screen scr = Screen.FromPoint(Cursor.Position);
      Rectangle b = scr.Bounds;
      var msg = new Dictionary<string, object>() {
        { "kind", "show" }, { "mode", mode },
        { "data", data ?? new Dictionary<string, object>() },
      };
      // A backdrop is captured only when coming from pill or hidden. Re-posting while already
      // full-screen keeps the page's current backdrop.
      if (!(Full && Visible)) {
        if (Visible) {
          // Clear first so the capture doesn't contain the overlay.
          Hide();
          // Gives the hidden window time to leave the screen before CopyFromScreen runs.
          await Task.Delay(150);
        }
        msg["backdrop"] = ScreenShot(b); // data: URL or null
      }
      Full = true;
      SetCorners(false);
      Post(msg);
      Native.SetWindowPos(Handle, Native.HWND_TOPMOST, b.X, b.Y, b.Width, b.Height,
        0x0040u); // SWP_SHOWWINDOW
      if (!Visible) Show();
      // Only the full-screen view takes the foreground, despite WS_EX_NOACTIVATE. The pill never
      // does.
      Native.ForceForeground(Handle); // keyboard input goes to the page
      web.Focus();
    }

    // Pill chip, docked just above the bottom of the working area.
    public void ShowPill(string mode, Dictionary<string, object> data) {
      Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
      // The size is in 96-DPI logical px; scale by the monitor's DPI factor
      // to physical px before SetWindowPos.
      float dx = Native.ScaleAt(new Point(wa.X + wa.Width / 2, wa.Y + wa.Height / 2));
      // With a DPI factor of 1.5 the pill is 900x114 physical px. The cast truncates fractions.
      int ww = (int)(PillW * dx), wh = (int)(PillH * dx);
      Full = false;
      SetCorners(true);
      Post(new Dictionary<string, object>() {
        { "kind", "show" }, { "mode", mode },
        { "data", data ?? new Dictionary<string, object>() },
      });
      // Centred horizontally with a 24 logical px gap above the work-area bottom, which is 36 px
      // at a factor of 1.5.
      Native.SetWindowPos(Handle, Native.HWND_TOPMOST,
        wa.X + (wa.Width - ww) / 2, wa.Bottom - wh - (int)(24 * dx), ww, wh,
        0x0050u); // SWP_SHOWWINDOW | SWP_NOACTIVATE
      if (!Visible) Show();
    }

    public void HideOverlay() {
      Full = false;
      if (Visible) Hide();
      // Posted even when already hidden, so the page resets its state.
      Post(new Dictionary<string, object>() { { "kind", "hide" } });
    }

    // Rounded corners for the pill, square for the full screen.
    void SetCorners(bool round) {
      Native.SetCorners(Handle, round);
    }

    // ---- backdrop ----------------------------------------------------------
    // Screenshot of the given screen rect as a JPEG data URL, or null on failure.
    static string ScreenShot(Rectangle b) {
      try {
        using (var full = new Bitmap(b.Width, b.Height)) {
          using (var g = Graphics.FromImage(full))
            g.CopyFromScreen(b.Location, Point.Empty, b.Size);
          // at most 1280 px wide, JPEG quality 60.
          int tw = Math.Min(1280, b.Width);
          // Keeps the aspect ratio. The long avoids int overflow of the product. For example,
          // 2560x1440 gives 1280x720, and 1024x768 stays 1024x768.
          int th = (int)((long)b.Height * tw / b.Width);
          using (var small = new Bitmap(full, new Size(tw, th))) {
            var jpeg = Jpeg(small, 60L);
            return "data:image/jpeg;base64," + Convert.ToBase64String(jpeg);
          }
        }
      } catch { return null; }
    }

    public static byte[] Jpeg(Image img, long quality) {
      var enc = Array.Find(ImageCodecInfo.GetImageEncoders(),
        c => c.FormatID == ImageFormat.Jpeg.Guid);
      var ep = new EncoderParameters(1);
      ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
      using (var ms = new MemoryStream()) {
        img.Save(ms, enc, ep);
        return ms.ToArray();
      }
    }

    // PNG capture of the overlay page.
    public Task<byte[]> CaptureAsync() {
      var ms = new MemoryStream();
      return web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms)
        .ContinueWith(t => { t.GetAwaiter().GetResult(); return ms.ToArray(); }); // a failed capture throws
    }

    // Test hook: evaluate JS in the overlay page.
    public Task<string> EvalForTest(string js) {
      return web.CoreWebView2.ExecuteScriptAsync(js);
    }

    // ---- page → native ------------------------------------------------

    void cwWebMessage(object s, CoreWebView2WebMessageReceivedEventArgs e) {
      // Accept only the overlay's own document.
      if (!String.Equals(e.Source, PageUrl, StringComparison.Ordinal)) return;
      Dictionary<string, object> m;
      // Malformed JSON is dropped without notice.
      try { m = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
      catch { return; }
      if (m == null) return;
      object kind; m.TryGetValue("kind", out kind);
      object data; m.TryGetValue("data", out data);
      if ("ready".Equals(kind)) {
        ready = true;
        // Flushes the message held back before "ready". Post now sends directly because ready is
        // set.
        if (pending != null) { Post(pending); pending = null; }
        return;
      }
      // The local copy keeps the delegate stable if a handler unsubscribes meanwhile.
      var cb = Action;
      // Messages with a non-string kind are ignored. data is null when it is absent or not a JSON
      // object.
      if (cb != null && kind is string) cb((string)kind, data as Dictionary<string, object>);
    }
  }
}
