/*
 * Routes each named action from the overlay page to the media session, the window tidy, the store
 * or the calendar, then rebuilds the dictionary for the affected view and passes it to the
 * overlay. Handle is the single entry point. After a part acts, a view builder (Media, Picker,
 * StoreView, Share, CalendarView) queries that part afresh, so every redraw carries the whole
 * current state rather than a change. Two fields are shared across calls: view holds the
 * full-screen view drawn last, so that late async results don't redraw a view the user has left,
 * and days keeps the calendar range between openings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Mirono {
  // Takes the overlay page's actions by kind, runs each through its part and shows the result on
  // the overlay again: media and tidy as the pill, the picker, store and calendar full-screen.
  internal class Bridge {
    internal readonly OverlayForm overlay;
    internal readonly Store store;
    internal readonly Tidy tidy;
    internal readonly GoogleCalendar calendar;
    /// <summary>
    /// Written only by Full. StoreChanged and the calendar.connect case compare it, so a late
    /// result redraws only a view that is still showing.
    /// </summary>
    string view;            // the full-screen view last shown
    /// <summary>
    /// Kept between calls, so a calendar action without a days entry reuses the last range.
    /// </summary>
    int days = 7;           // the calendar's range
    // Set instead of opening the browser when MIRONO_NO_OPEN is on in debug mode, as the calendar does.
    internal string lastUrlForTest;

    public Bridge(OverlayForm overlay, Store store, Tidy tidy, GoogleCalendar calendar) {
      this.overlay = overlay;
      this.store = store;
      this.tidy = tidy;
      this.calendar = calendar;
    }

    public static Dictionary<string, object> Fail(string reason) {
      return new Dictionary<string, object>() { { "ok", false }, { "reason", reason } };
    }

    // ---- page → parts ----------------------------------------------------

    public async void Handle(string kind, Dictionary<string, object> data) {
      // Handle is async void, so callers cannot await it. Any exception from a part, awaited or
      // not, is caught below and only written to standard error with the kind. Kinds that aren't
      // listed fall through and do nothing.
      try {
        switch (kind) {
          case "hide": overlay.HideOverlay(); break;
          case "media": overlay.ShowPill("media", await Media(null)); break;
          case "media.toggle": case "media.next": case "media.prev": case "media.seek": case "media.focus":
            // The command runs first and its result is passed on, so a failed command still shows
            // fresh state with its reason as error.
            overlay.ShowPill("media", await Media(await MediaSession.Command(kind, data))); break;
          case "tidy":
            // The foreground window is recorded only while the overlay isn't full-screen, so
            // reopening the picker from a full view keeps the earlier choice.
            if (!overlay.Full) tidy.KeepWindow = Native.GetForegroundWindow();
            Full("picker", Picker(null)); break;
          case "tidy.apply": {
              var r = tidy.Apply(data ?? new Dictionary<string, object>());
              if (Equals(r["ok"], false)) Full("picker", Picker(r["reason"]));
              else overlay.ShowPill("tidy", r);
              break; }
          case "tidy.restore": overlay.ShowPill("tidy", tidy.Restore()); break;
          case "store": Full("store", await StoreView(null)); break;
          case "store.signin":
            // A new session replaces any pending one. Every later StoreView asks the token
            // endpoint with it until a token comes back.
            store.PendingSession = Store.RandomHex(32);
            Open(store.SignInUrl(store.PendingSession));
            Full("store", await StoreView(null)); break;
          case "store.signout": store.Token = null; Full("store", await StoreView(null)); break;
          case "store.share": Full("store", await Share(Text(data, "text"))); break;
          case "store.restore": Full("store", await StoreView(store.Restore(Text(data, "code")) ? null : "bad-code")); break;
          case "store.update":
            // A relative LatestZip is resolved against SiteUri and an absolute one replaces it.
            // Without both, nothing opens.
            if (store.SiteUri != null && store.LatestZip != null) Open(new Uri(store.SiteUri, store.LatestZip));
            break;
          case "calendar":
            if (data != null && data.ContainsKey("days")) days = Convert.ToInt32(data["days"]);
            Full("calendar", await CalendarView(null)); break;
          case "calendar.connect": {
              // Connect is started but not awaited, so the view first shows the connecting state.
              // Once it finishes, the result is drawn only if the calendar is still the
              // full-screen view.
              var connecting = calendar.Connect();
              if (calendar.lastUrlForTest != null) Console.WriteLine("open: " + calendar.lastUrlForTest);
              Full("calendar", await CalendarView(null));
              var r = await connecting;
              if (view == "calendar" && overlay.Full) Full("calendar", await CalendarView(r));
              break; }
          case "calendar.disconnect": await calendar.Disconnect(); Full("calendar", await CalendarView(null)); break;
          case "calendar.open":
            if (calendar.Open(Text(data, "id")) && calendar.lastUrlForTest != null) Console.WriteLine("open: " + calendar.lastUrlForTest);
            break;
        }
      } catch (Exception e) {
        Console.Error.WriteLine("mirono: " + kind + ": " + e.Message);
      }
    }

    void Full(string mode, Dictionary<string, object> data) {
      view = mode;
      overlay.ShowFull(mode, data);
    }

    static string Text(Dictionary<string, object> data, string key) {
      object v;
      // A missing key, null data or a non-string value all give null.
      return data != null && data.TryGetValue(key, out v) ? v as string : null;
    }

    void Open(Uri u) {
      if (u == null) return;
      if (GoogleCalendar.NoOpen) {
        lastUrlForTest = u.AbsoluteUri;
        Console.WriteLine("open: " + lastUrlForTest);
        return;
      }
      try { Process.Start(u.AbsoluteUri); } catch { }
    }

    // ---- part events -------------------------------------------------------

    public void ShowTidy(bool remind) {
      var s = tidy.Status();
      if (remind) s["remind"] = true;
      overlay.ShowPill("tidy", s);
    }

    public async void StoreChanged() {
      // Redraws only while the store is the visible full-screen view; otherwise the next store
      // action rebuilds it anyway.
      if (overlay.Full && view == "store") Full("store", await StoreView(null));
    }

    // ---- views -------------------------------------------------------------

    // The now-playing state; a failed command's reason goes along as "error".
    async Task<Dictionary<string, object>> Media(object command) {
      var s = (Dictionary<string, object>)await MediaSession.State();
      var c = command as Dictionary<string, object>;
      if (c != null && Equals(c["ok"], false)) {
        object reason;
        s["error"] = c.TryGetValue("reason", out reason) ? reason : "failed";
      }
      return s;
    }

    Dictionary<string, object> Picker(object reason) {
      var d = new Dictionary<string, object>() {
        { "ok", reason == null }, { "apps", tidy.PickerApps(tidy.KeepWindow) }, { "status", tidy.Status() } };
      if (reason != null) d["reason"] = reason;
      return d;
    }

    async Task<Dictionary<string, object>> StoreView(string error) {
      if (store.PendingSession != null) {
        // While a sign-in is pending, each store view asks for the token. Only a 200 with a string
        // token stores it and clears the session, so any other answer leaves pending true for the
        // next try.
        var r = await store.Send("v1/auth/token?s=" + store.PendingSession, null);
        object t;
        if (r.Key == 200 && r.Value != null && r.Value.TryGetValue("token", out t) && t is string) {
          store.Token = (string)t;
          store.PendingSession = null;
        }
      }
      var d = await store.LoadCatalog();
      if (store.LatestVersion != null)
        d["update"] = new Dictionary<string, object>() {
          { "version", store.LatestVersion }, { "notes", store.LatestNotes }, { "zip", store.LatestZip } };
      d["signedIn"] = store.Token != null;
      d["pending"] = store.PendingSession != null;
      d["canShare"] = store.CanShare;
      d["recoveryCode"] = store.RecoveryCode;
      d["submissions"] = store.Submissions;
      if (error != null) d["error"] = error;
      return d;
    }

    // A part already in the store isn't sent again.
    async Task<Dictionary<string, object>> Share(string text) {
      // Errors map as follows: empty text gives empty, text already in the store gives in-store, a
      // 401 gives signed-out, and any other status, a null body or a body without number gives
      // offline.
      if (string.IsNullOrEmpty(text)) return await StoreView("empty");
      if (store.EntryFor(text) != null) return await StoreView("in-store");
      var r = await store.Send("v1/submissions", new Dictionary<string, object>() { { "text", text }, { "owner", store.OwnerKey } }, true);
      if (r.Key != 200 || r.Value == null || !r.Value.ContainsKey("number"))
        return await StoreView(r.Key == 401 ? "signed-out" : "offline");
      store.Remember(r.Value);
      var d = await StoreView(null);
      // The number the server returned is added after the view is built, so the page can show it.
      d["shared"] = r.Value["number"];
      return d;
    }

    async Task<Dictionary<string, object>> CalendarView(Dictionary<string, object> connect) {
      var d = await calendar.Events(days);
      d["days"] = days;
      d["configured"] = calendar.Configured;
      d["connected"] = calendar.Connected;
      d["connecting"] = calendar.Connecting;
      // Only a finished connect that failed adds its reason as error. Null, as on the first draw,
      // adds nothing.
      if (connect != null && Equals(connect["ok"], false)) d["error"] = connect["reason"];
      return d;
    }
  }
}
