/*
 * Checks how the overlay window starts, shows its pill and full views, and which page messages and
 * navigations it accepts. UI runs code on the form's thread, Until polls a condition, and Eval
 * runs script in the overlay page and returns its JSON result. Message handling is tested by
 * invoking the private cwWebMessage handler with event args whose Source and WebMessageAsJson are
 * set by reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using static Mirono.Tests.App;

namespace Mirono.Tests {
  public class StartTests {
    [Fact]
    public void SafeName_TakesOnlyOneFileNameOfAsciiWordCharacters() {
      Assert.True(PanelForm.SafeName("clock"));
      Assert.True(PanelForm.SafeName("a-B_9"));
      Assert.True(PanelForm.SafeName(new string('x', 64)));
      // These are refused: null, empty, over 64 characters, a dot, a slash, a space and a
      // non-ASCII letter. The accepted names above hold only ASCII letters, digits, '-' and '_'.
      foreach (var bad in new[] { null, "", new string('x', 65), "a.b", "a/b", "..", "a b", "é" })
        Assert.False(PanelForm.SafeName(bad));
    }

    [Fact]
    public void Start_PageReady_HeldMessageReachesIt_PillDocked() {
      var b = Start("start");
      // Before "ready" only the last message is kept.
      UI(() => {
        b.overlay.ShowPill("media", new Dictionary<string, object> { { "ok", false }, { "reason", "no-media" } });
        b.overlay.ShowPill("tidy", new Dictionary<string, object> { { "active", false } });
      });
      // The tidy pill, shown last, is visible after load, and the media pill stays hidden.
      Loaded(b);
      Until(() => Eval(b, "document.getElementById('tidy').hidden") == "false");
      Assert.Equal("true", Eval(b, "document.getElementById('media').hidden"));
      Rectangle wa = Screen.PrimaryScreen.WorkingArea;
      // The pill is 600 by 76, centred, and 24 pixels above the working area's bottom. For a 1920
      // by 1040 area at the origin, that gives X 660 and Y 940.
      var want = new Rectangle(wa.X + (wa.Width - 600) / 2, wa.Bottom - 76 - 24, 600, 76);
      Until(() => UI(() => b.overlay.Bounds) == want);
    }

    [Fact]
    public void Full_BackdropOnlyFromPillOrHidden_HideAlwaysPosted() {
      var b = Main;
      UI(() => b.overlay.HideOverlay());
      // The listener is added after the first hide, so that hide is not counted in __m.
      Eval(b, "window.__m = []; chrome.webview.addEventListener('message', function (e) { __m.push(e.data); })");
      UI(() => b.overlay.ShowPill("media", null));
      UI(() => b.overlay.ShowFull("store", null));
      Until(() => Eval(b, "__m.length") == "2");
      // A full view opened from the pill carries a JPEG backdrop.
      Assert.StartsWith("\"data:image/jpeg;base64,", Eval(b, "__m[1].backdrop"));
      UI(() => b.overlay.ShowFull("store", null));
      Until(() => Eval(b, "__m.length") == "3");
      // Opening the full view again while it is shown sends no backdrop key.
      Assert.Equal("false", Eval(b, "'backdrop' in __m[2]"));
      // Escape on the page hides; a hide is posted again even when already hidden.
      Eval(b, "document.dispatchEvent(new KeyboardEvent('keydown', { key: 'Escape' }))");
      Until(() => !UI(() => b.overlay.Visible));
      UI(() => b.overlay.HideOverlay());
      // Two hides are counted: the one from Escape and the one posted while the overlay was
      // already hidden.
      Until(() => Eval(b, "__m.filter(function (m) { return m.kind === 'hide'; }).length") == "2");
    }

    [Fact]
    public void OnlyThePageUrl_IsNavigatedTo_AndHeardFrom() {
      var b = Main;
      var heard = new List<string>();
      Action<string, Dictionary<string, object>> h = (k, d) => heard.Add(k);
      b.overlay.Action += h;
      try {
        var onMessage = typeof(OverlayForm).GetMethod("cwWebMessage", BindingFlags.NonPublic | BindingFlags.Instance);
        Action<string, string> send = (source, json) => {
          var e = new CoreWebView2WebMessageReceivedEventArgs();
          typeof(CoreWebView2WebMessageReceivedEventArgs).GetProperty("Source").SetValue(e, source);
          typeof(CoreWebView2WebMessageReceivedEventArgs).GetProperty("WebMessageAsJson").SetValue(e, json);
          UI(() => onMessage.Invoke(b.overlay, new object[] { null, e }));
        };
        // A message from another page, broken JSON and a non-string kind must all be dropped
        // before Action is raised.
        send("https://app.mirono/other.html", "{\"kind\":\"x\"}");
        send("https://app.mirono/overlay.html", "{\"kind\":");
        send("https://app.mirono/overlay.html", "{\"kind\":7}");
        Assert.Empty(heard);
        send("https://app.mirono/overlay.html", "{\"kind\":\"x\"}");
        Assert.Equal(new[] { "x" }, heard);
      } finally { b.overlay.Action -= h; }
      Eval(b, "window.__mark = 1");
      var web = (WebView2)b.overlay.Controls[0];
      UI(() => web.CoreWebView2.Navigate("https://app.mirono/overlay.html#x"));
      UI(() => web.CoreWebView2.Navigate("https://elsewhere.example/overlay.html"));
      // The mark survives both navigations, so the page's document was not replaced.
      Assert.Equal("1", Eval(b, "window.__mark"));
    }
  }
}
