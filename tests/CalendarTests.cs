using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;
using static Mirono.Tests.App;

namespace Mirono.Tests {
  public class CalendarTests {
    // A calendar with a client set through the debug settings, or with the built-in placeholders.
    static GoogleCalendar Calendar(string id = "client-id", string secret = "client-secret", string dir = null) {
      Env("MIRONO_GCAL_ID", id); Env("MIRONO_GCAL_SECRET", secret);
      try { return new GoogleCalendar(dir ?? Path.Combine(Dir, Guid.NewGuid().ToString("N"))); }
      finally { Env("MIRONO_GCAL_ID", null); Env("MIRONO_GCAL_SECRET", null); }
    }

    // The loopback redirect, as the browser would follow it.
    static HttpStatusCode Redirect(string url, string query, out string page) {
      string redirect = Uri.UnescapeDataString(url.Split(new[] { "redirect_uri=" }, StringSplitOptions.None)[1].Split('&')[0]);
      try { page = new WebClient().DownloadString(redirect + query); return HttpStatusCode.OK; }
      catch (WebException e) { page = ""; return ((HttpWebResponse)e.Response).StatusCode; }
    }

    static string State(string url) { return url.Split(new[] { "state=" }, StringSplitOptions.None)[1].Split('&')[0]; }

    [Fact]
    public void Page_Connect_ShowsConnecting_ThenTheOutcome() {
      Env("MIRONO_GCAL_ID", "client-id"); Env("MIRONO_GCAL_SECRET", "client-secret");
      Bridge b;
      try { b = Start("calendar"); } finally { Env("MIRONO_GCAL_ID", null); Env("MIRONO_GCAL_SECRET", null); }
      Loaded(b);
      UI(() => b.Handle("calendar", new Dictionary<string, object> { { "days", 1 } }));
      Until(() => Text(b, "cstate") == "\"Not connected.\"");
      Click(b, "connect");
      Until(() => Text(b, "cstate").StartsWith("\"Connecting"));
      string page;
      Assert.Equal(HttpStatusCode.OK, Redirect(b.calendar.lastUrlForTest, "?error=access_denied", out page));
      Assert.Contains("Calendar not connected", page);
      Until(() => Text(b, "creason") == "\"Access was declined.\"");
      Assert.Equal("\"Not connected.\"", Text(b, "cstate"));
      UI(() => Main.Handle("calendar", null));
      Until(() => Text(Main, "cstate") == "\"Calendar isn't set up in this build.\"");
    }

    [Fact]
    public async Task Connect_Loopback_WaitsForItsRequest_Busy_WrongState_Denied() {
      var c = Calendar();
      var connecting = c.Connect();
      string page;
      Assert.Equal(HttpStatusCode.NotFound, Redirect(c.lastUrlForTest, "favicon.ico", out page));
      Assert.True(c.Connecting);
      Assert.Equal("busy", (await c.Connect())["reason"]);
      Assert.Equal(HttpStatusCode.OK, Redirect(c.lastUrlForTest, "?code=abc&state=" + State(c.lastUrlForTest) + "x", out page));
      Assert.Contains("Calendar not connected", page);
      Assert.Equal("google", (await connecting)["reason"]);
      Assert.False(c.Connecting);
      connecting = c.Connect();
      Redirect(c.lastUrlForTest, "?error=access_denied&state=" + State(c.lastUrlForTest), out page);
      Assert.Equal("denied", (await connecting)["reason"]);
    }

    [Fact]
    public async Task NotConfigured_WithPlaceholders_NotConnected_WithoutAToken() {
      foreach (var c in new[] { Calendar(null, null), Calendar("client-id", null), Calendar("YOUR_CLIENT_ID.apps.googleusercontent.com", "s") }) {
        Assert.False(c.Configured);
        Assert.Equal("not-configured", (await c.Connect())["reason"]);
        Assert.Equal("not-configured", (await c.Events(1))["reason"]);
      }
      Assert.Equal("not-connected", (await Calendar().Events(1))["reason"]);
    }

    [Fact]
    public void Open_OnlyLinksOfTheLastList_OnGoogleCalendarHosts() {
      var c = Calendar();
      var links = (Dictionary<string, string>)typeof(GoogleCalendar).GetField("links", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c);
      links["other"] = "https://evil.example/event";
      links["sub"] = "https://x.calendar.google.com/event";
      links["plain"] = "http://calendar.google.com/event";
      foreach (var id in new[] { "other", "sub", "plain", "unknown" }) Assert.False(c.Open(id));
    }

    [Fact]
    public async Task Disconnect_DeletesTheStoredToken() {
      string dir = Path.Combine(Dir, "disconnect");
      var c = Calendar(dir: dir);
      typeof(GoogleCalendar).GetProperty("RefreshToken", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(c, "refresh-token");
      Assert.True(Calendar(dir: dir).Connected); // stored encrypted, read back by another instance
      await c.Disconnect();
      Assert.False(c.Connected);
      Assert.False(File.Exists(Path.Combine(dir, "calendar.json")));
    }
  }
}
