/*
 * Checks GoogleCalendar against a local test Google server, both directly and through the overlay
 * page driven by a Bridge. The static constructor writes events.json before any test runs, and the
 * page test asserts how those events are displayed. Calendar() builds an instance with the client
 * set through environment variables only around its constructor, then puts MIRONO_GOOGLE_URL back
 * to Google, so every test uses that server unless it passes another. Connect, Redirect and State
 * act as a browser would on the sign-in link the calendar records in lastUrlForTest.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;
using static Mirono.Tests.App;

namespace Mirono.Tests {
  public class CalendarTests {
    static readonly string Google = "http://127.0.0.1:" + Port + "/google/";

    // The stand-in's events, out of order: all day tomorrow, one 9 days ahead, a cancelled one
    // today and one at noon today with a location.
    static CalendarTests() {
      // at(day, hour) gives a dateTime at local midnight plus the days and hours, with the local
      // offset; for example, at(0, 12) is noon today.
      Func<int, int, string> at = (day, hour) => "{\"dateTime\":\"" + DateTime.Today.AddDays(day).AddHours(hour).ToString("yyyy-MM-ddTHH:mm:sszzz") + "\"}";
      Func<string, string, string> ev = (id, rest) => "{\"id\":\"" + id + "\",\"summary\":\"" + id + "\"," + rest
        + ",\"htmlLink\":\"https://www.google.com/calendar/event?eid=" + id + "\"}";
      File.WriteAllText(Path.Combine(Dir, "events.json"), "[" + string.Join(",",
        ev("Holiday", "\"start\":{\"date\":\"" + DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") + "\"}"),
        ev("Later", "\"start\":" + at(9, 10)),
        ev("Lunch", "\"status\":\"cancelled\",\"start\":" + at(0, 13)),
        ev("Standup", "\"location\":\"Room 4\",\"start\":" + at(0, 12) + ",\"end\":" + at(0, 13))) + "]");
    }

    // A calendar with a client set through the debug settings, or with the built-in placeholders.
    static GoogleCalendar Calendar(string id = "client-id", string secret = "client-secret", string dir = null, string google = null) {
      // The calendar reads these in its constructor, so they are set only around it. The finally
      // clears the client and restores MIRONO_GOOGLE_URL to Google even if the constructor throws.
      Env("MIRONO_GCAL_ID", id); Env("MIRONO_GCAL_SECRET", secret);
      if (google != null) Env("MIRONO_GOOGLE_URL", google);
      // Without dir, each instance gets a fresh folder, so no stored token carries over between
      // tests.
      try { return new GoogleCalendar(dir ?? Path.Combine(Dir, Guid.NewGuid().ToString("N"))); }
      finally { Env("MIRONO_GCAL_ID", null); Env("MIRONO_GCAL_SECRET", null); Env("MIRONO_GOOGLE_URL", Google); }
    }

    // Connects as the user does: the printed sign-in link followed in the browser, through the
    // stand-in's consent to the loopback.
    static async Task Connect(GoogleCalendar c) {
      // Connect must be started before the link is followed and awaited only afterwards, since it
      // finishes only when the redirect reaches its loopback.
      var connecting = c.Connect();
      Assert.Contains("Calendar connected", new WebClient().DownloadString(c.lastUrlForTest));
      Assert.Equal(true, (await connecting)["ok"]);
    }

    static string RefreshToken(GoogleCalendar c) {
      return (string)typeof(GoogleCalendar).GetProperty("RefreshToken", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c);
    }

    // A refresh at the stand-in's token endpoint, as the calendar sends it.
    static HttpStatusCode Refresh(string token) {
      var form = new NameValueCollection { { "refresh_token", token }, { "client_id", "client-id" }, { "grant_type", "refresh_token" } };
      // UploadValues throws WebException for an error status, and the status is read from that
      // exception's response.
      try { new WebClient().UploadValues(Google + "token", form); return HttpStatusCode.OK; }
      catch (WebException e) { return ((HttpWebResponse)e.Response).StatusCode; }
    }

    // The loopback redirect, as the browser would follow it.
    static HttpStatusCode Redirect(string url, string query, out string page) {
      // Takes the redirect_uri value up to the next &, unescapes it and appends query as given, so
      // a bare path such as favicon.ico can be requested too.
      string redirect = Uri.UnescapeDataString(url.Split(new[] { "redirect_uri=" }, StringSplitOptions.None)[1].Split('&')[0]);
      try { page = new WebClient().DownloadString(redirect + query); return HttpStatusCode.OK; }
      catch (WebException e) { page = ""; return ((HttpWebResponse)e.Response).StatusCode; }
    }

    static string State(string url) { return url.Split(new[] { "state=" }, StringSplitOptions.None)[1].Split('&')[0]; }

    [Fact]
    public void Page_Connect_ListsTheEvents_OpenAnEvent_Disconnect() {
      Env("MIRONO_GCAL_ID", "client-id"); Env("MIRONO_GCAL_SECRET", "client-secret");
      Bridge b;
      // The client is set only while Start runs, as Calendar() does.
      try { b = Start("calendar"); } finally { Env("MIRONO_GCAL_ID", null); Env("MIRONO_GCAL_SECRET", null); }
      Loaded(b);
      UI(() => b.Handle("calendar", new Dictionary<string, object> { { "days", 7 } }));
      Until(() => Text(b, "cstate") == "\"Not connected.\"");
      Click(b, "connect");
      Until(() => Text(b, "cstate").StartsWith("\"Connecting"));
      Assert.Contains("Calendar connected", new WebClient().DownloadString(b.calendar.lastUrlForTest));
      Until(() => Text(b, "cstate") == "\"Connected.\"");
      // With a 7-day range, Standup at noon comes first and Holiday tomorrow second. The cancelled
      // Lunch and Later, 9 days ahead, are left out.
      Assert.Equal("\"12:00 Standup · Room 4All day Holiday\"", Text(b, "events"));
      Eval(b, "document.getElementById('events').children[0].click()");
      Until(() => b.calendar.lastUrlForTest == "https://www.google.com/calendar/event?eid=Standup");
      // The token is read while connected, so the refused refresh after disconnect shows it was
      // revoked on the server, not just forgotten locally.
      string token = RefreshToken(b.calendar);
      Assert.Equal(HttpStatusCode.OK, Refresh(token));
      Click(b, "disconnect");
      Until(() => Text(b, "cstate") == "\"Not connected.\"");
      Assert.Equal(HttpStatusCode.BadRequest, Refresh(token)); // revoked at the stand-in
      Assert.Equal("\"\"", Text(b, "events"));
      Click(b, "connect");
      Until(() => Text(b, "cstate").StartsWith("\"Connecting"));
      string page;
      Assert.Equal(HttpStatusCode.OK, Redirect(b.calendar.lastUrlForTest, "?error=access_denied", out page));
      Until(() => Text(b, "creason") == "\"Access was declined.\"");
      // Judging by the expected text, Main runs without a client configured.
      UI(() => Main.Handle("calendar", null));
      Until(() => Text(Main, "cstate") == "\"Calendar isn't set up in this build.\"");
    }

    // A refresh that the server refuses as invalid_grant drops the stored token; one that fails
    // otherwise keeps it. Both in a new instance, which has no access token yet.
    [Fact]
    public async Task Refresh_RevokedTokenIsDropped_OfflineKeepsIt() {
      string dir = Path.Combine(Dir, "refresh");
      var c = Calendar(dir: dir);
      await Connect(c);
      // Nothing listens on a free port, so the refresh fails as offline and the stored token is
      // kept.
      var offline = Calendar(dir: dir, google: "http://127.0.0.1:" + FreePort() + "/google/");
      Assert.Equal("offline", (await offline.Events(1))["reason"]);
      Assert.True(offline.Connected);
      new WebClient().UploadValues(Google + "revoke", new NameValueCollection { { "token", RefreshToken(c) } });
      // After the revoke, this new instance's refresh is refused, so its token and calendar.json
      // are dropped.
      var revoked = Calendar(dir: dir);
      Assert.Equal("not-connected", (await revoked.Events(1))["reason"]);
      Assert.False(revoked.Connected);
      Assert.False(File.Exists(Path.Combine(dir, "calendar.json")));
    }

    // MIRONO_GOOGLE_URL is taken for plain http on 127.0.0.1 only, with or without its slash.
    [Fact]
    public async Task GoogleUrl_PlainHttpOnlyOnLoopback() {
      foreach (var url in new[] { "http://localhost:" + Port + "/google/", "http://127.0.0.1:" + Port + "/google" }) {
        var c = Calendar(google: url);
        var connecting = c.Connect();
        Assert.StartsWith(url.Contains("localhost") ? "https://accounts.google.com/o/oauth2/v2/auth?" : Google + "o/oauth2/v2/auth?", c.lastUrlForTest);
        string page;
        // Declining finishes the pending Connect, so the next pass starts a fresh one.
        Redirect(c.lastUrlForTest, "?error=access_denied", out page);
        Assert.Equal("denied", (await connecting)["reason"]);
      }
    }

    [Fact]
    public async Task Connect_Loopback_WaitsForItsRequest_Busy_WrongState_Denied() {
      var c = Calendar();
      var connecting = c.Connect();
      string page;
      // A request without the expected query gets a 404 and leaves the connection waiting.
      Assert.Equal(HttpStatusCode.NotFound, Redirect(c.lastUrlForTest, "favicon.ico", out page));
      Assert.True(c.Connecting);
      Assert.Equal("busy", (await c.Connect())["reason"]);
      // The extra x breaks the state match, so the page reports failure and Connect ends with the
      // reason google.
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
      // No client at all, an id without a secret, and the placeholder id all count as not
      // configured.
      foreach (var c in new[] { Calendar(null, null), Calendar("client-id", null), Calendar("YOUR_CLIENT_ID.apps.googleusercontent.com", "s") }) {
        Assert.False(c.Configured);
        Assert.Equal("not-configured", (await c.Connect())["reason"]);
        Assert.Equal("not-configured", (await c.Events(1))["reason"]);
      }
      // A configured calendar that was never connected gives not-connected.
      Assert.Equal("not-connected", (await Calendar().Events(1))["reason"]);
    }

    [Fact]
    public void Open_OnlyLinksOfTheLastList_OnGoogleCalendarHosts() {
      var c = Calendar();
      // links is filled by reflection with ids that Open must refuse: another host, a subdomain,
      // plain http, and an id not in the list.
      var links = (Dictionary<string, string>)typeof(GoogleCalendar).GetField("links", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c);
      links["other"] = "https://evil.example/event";
      links["sub"] = "https://x.calendar.google.com/event";
      links["plain"] = "http://calendar.google.com/event";
      foreach (var id in new[] { "other", "sub", "plain", "unknown" }) Assert.False(c.Open(id));
    }
  }
}
