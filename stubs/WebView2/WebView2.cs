// Stand-in for Microsoft.Web.WebView2 (Core + WinForms), whose runtime does not exist on this
// machine. It is a renderer without a drawing engine: the page runs in-process with the served
// AngleSharp.Js (AngleSharp + Jint) on its own event-loop thread, and the control paints the
// page's visible text. Only the members that Mirono calls are here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AngleSharp;
using AngleSharp.Browser;
using AngleSharp.Dom;
using AngleSharp.Js;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
  public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
  public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

  public class CoreWebView2Environment {
    public string UserDataFolder { get; private set; }

    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
      if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
      return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }
  }

  public class CoreWebView2Settings {
    /// <summary>
    /// False by default here, while WebView2 enables DevTools by default. Here it only starts a
    /// console on standard input in Navigate.
    /// </summary>
    public bool AreDevToolsEnabled { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    public string Uri { get; internal set; }
    public bool Handled { get; set; }
  }

  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    public string Source { get; internal set; }
    public string WebMessageAsJson { get; internal set; }
  }

  public class CoreWebView2 {
    // Built first in <head>: the page's side of the host messaging, on the engine's host functions.
    const string Prelude = "<script>window.chrome={webview:{_l:[]," +
      "postMessage:function(m){__hostPost(JSON.stringify(m));}," +
      "addEventListener:function(t,f){if(t==='message')this._l.push(f);}," +
      "removeEventListener:function(t,f){this._l=this._l.filter(function(g){return g!==f;});}}};" +
      "window.open=function(u){__hostOpen(String(u));return null;};</script>";
    static readonly HashSet<string> Inline = new HashSet<string> {
      "SPAN", "B", "I", "A", "BUTTON", "STRONG", "EM", "SMALL", "IMG", "INPUT", "LABEL", "CODE", "SELECT", "TEXTAREA" };

    readonly SynchronizationContext ui;
    readonly Microsoft.Web.WebView2.WinForms.WebView2 control;
    readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    IEventLoop loop;
    IWindow window;
    string source;
    Thread console;

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    // The page's visible text, read after each turn that may have changed it.
    internal string VisibleText = "";

    internal CoreWebView2(Microsoft.Web.WebView2.WinForms.WebView2 control) {
      ui = SynchronizationContext.Current ?? new SynchronizationContext();
      this.control = control;
    }

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind kind) {
      // The access kind is ignored here, unlike WebView2, where it decides whether pages of other
      // origins may use the mapped files.
      hosts[hostName] = folderPath;
    }

    public void Navigate(string uri) {
      var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
      if (NavigationStarting != null) NavigationStarting(this, e);
      if (e.Cancel) return;
      Uri u = new Uri(uri);
      string folder;
      // Only the virtual hosts are served: this renderer has no network.
      if (!hosts.TryGetValue(u.Host, out folder)) return;
      string html = File.ReadAllText(Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')));
      int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
      html = head < 0 ? Prelude + html : html.Insert(head + 6, Prelude);
      source = uri;
      var config = Configuration.Default.With(new EngineCreator(CreateEngine)).WithJs().WithEventLoop();
      var context = BrowsingContext.New(config);
      loop = context.GetService<IEventLoop>();
      context.OpenAsync(r => r.Content(html).Address(uri));
      if (Settings.AreDevToolsEnabled && console == null) {
        console = new Thread(Console) { IsBackground = true };
        console.Start();
      }
    }

    Jint.Engine CreateEngine(IWindow w, Jint.Options options) {
      window = w;
      var engine = new Jint.Engine(options);
      engine.SetValue("__hostPost", new Action<string>(FromPage));
      engine.SetValue("__hostOpen", new Action<string>(OpenFromPage));
      return engine;
    }

    // On the page's thread: the message goes to the UI thread, as WebView2 raises its events there.
    void FromPage(string json) {
      Refresh();
      var e = new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = json };
      ui.Post(_ => { if (WebMessageReceived != null) WebMessageReceived(this, e); }, null);
    }

    void OpenFromPage(string uri) {
      // Handled is never read here, so no window opens whatever the handler does. WebView2 opens a
      // new window when Handled stays false.
      var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
      ui.Post(_ => { if (NewWindowRequested != null) NewWindowRequested(this, e); }, null);
    }

    public void PostWebMessageAsJson(string json) {
      Run("(function(d){window.chrome.webview._l.slice().forEach(function(f){f({data:d});});})(" + json + ")");
    }

    public Task<string> ExecuteScriptAsync(string js) {
      return Run("JSON.stringify(eval(" + Quote(js) + "))").ContinueWith(t => t.IsFaulted || t.Result == null ? "null" : t.Result.ToString());
    }

    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat format, Stream stream) {
      var done = new TaskCompletionSource<bool>();
      ui.Post(_ => {
        try {
          // The image holds only the background and the visible text, not the page as WebView2
          // would render it.
          using (var bmp = control.Snapshot()) bmp.Save(stream, format == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
          done.SetResult(true);
        } catch (Exception ex) { done.SetException(ex); }
      }, null);
      return done.Task;
    }

    // Every call into the page goes through its event loop: Jint is not thread-safe.
    Task<object> Run(string script) {
      return loop.EnqueueAsync(ct => {
        try { return window.Document.ExecuteScript(script); }
        finally { Refresh(); }
      }, TaskPriority.Normal);
    }

    internal void Key(string key) {
      Run("document.dispatchEvent(new KeyboardEvent('keydown',{key:" + Quote(key) + ",bubbles:true}))");
    }

    static string Quote(string s) {
      var sb = new StringBuilder("\"");
      foreach (char c in s) {
        if (c == '"' || c == '\\') sb.Append('\\').Append(c);
        else if (c < ' ' || c > '~') sb.Append("\\u").Append(((int)c).ToString("x4"));
        else sb.Append(c);
      }
      return sb.Append('"').ToString();
    }

    void Refresh() {
      var sb = new StringBuilder();
      if (window != null && window.Document.Body != null) Collect(window.Document.Body, sb);
      VisibleText = sb.ToString().Trim();
      ui.Post(_ => control.Invalidate(), null);
    }

    static void Collect(INode n, StringBuilder sb) {
      var el = n as IElement;
      if (el != null) {
        string style = (el.GetAttribute("style") ?? "").Replace(" ", "");
        if (el.HasAttribute("hidden") || style.Contains("display:none") || el.LocalName == "script" || el.LocalName == "style") return;
        if (el.LocalName == "input" || el.LocalName == "textarea") {
          var v = el.LocalName == "input" ? ((AngleSharp.Html.Dom.IHtmlInputElement)el).Value : ((AngleSharp.Html.Dom.IHtmlTextAreaElement)el).Value;
          sb.Append(" [").Append(v).Append("] ");
        }
      }
      if (n.NodeType == NodeType.Text) {
        string t = System.Text.RegularExpressions.Regex.Replace(n.TextContent, @"\s+", " ");
        if (t != " " || (sb.Length > 0 && sb[sb.Length - 1] != ' ' && sb[sb.Length - 1] != '\n')) sb.Append(t);
      }
      bool button = el != null && el.LocalName == "button";
      if (button) sb.Append(" [");
      foreach (var c in n.ChildNodes) Collect(c, sb);
      if (button) sb.Append("] ");
      if (el != null && !Inline.Contains(el.TagName) && sb.Length > 0 && sb[sb.Length - 1] != '\n') sb.Append('\n');
    }

    // Like the DevTools console: each line of standard input runs in the page, its result printed.
    void Console() {
      string line;
      while ((line = System.Console.In.ReadLine()) != null) {
        if (line.Trim().Length == 0) continue;
        try { System.Console.WriteLine(Run("JSON.stringify(eval(" + Quote(line) + "))").Result ?? "undefined"); }
        catch (Exception ex) { System.Console.WriteLine("error: " + ex.GetBaseException().Message); }
      }
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    public Color DefaultBackgroundColor { get; set; } = Color.White;
    public CoreWebView2 CoreWebView2 { get; private set; }

    public WebView2() {
      SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      // The environment is ignored here, unlike WebView2, which takes its runtime and user data
      // folder from it.
      if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
      return Task.CompletedTask;
    }

    internal Bitmap Snapshot() {
      var bmp = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
      using (var g = Graphics.FromImage(bmp)) Draw(g);
      return bmp;
    }

    void Draw(Graphics g) {
      g.Clear(DefaultBackgroundColor);
      if (CoreWebView2 == null) return;
      using (var brush = new SolidBrush(DefaultBackgroundColor.GetBrightness() < 0.5 ? Color.White : Color.Black))
        g.DrawString(CoreWebView2.VisibleText, Font, brush, new RectangleF(8, 6, Width - 16, Height - 12));
    }

    protected override void OnPaint(PaintEventArgs e) { Draw(e.Graphics); }

    protected override bool IsInputKey(Keys keyData) { return true; }

    // Keys reach the page as keydown events on its document.
    protected override void OnKeyDown(KeyEventArgs e) {
      // The page gets the Keys name as the key, so the A key gives "A" rather than a browser's
      // "a". Only Escape is renamed, and no keyup follows, unlike WebView2.
      if (CoreWebView2 != null) CoreWebView2.Key(e.KeyCode == Keys.Escape ? "Escape" : e.KeyCode.ToString());
      base.OnKeyDown(e);
    }
  }
}
