// Stand-in for Google's sign-in and Calendar servers that Mirono's calendar reaches, under google/
// of the stub server (MIRONO_GOOGLE_URL points the calendar at it):
//   GET  google/o/oauth2/v2/auth   the sign-in page: keeps a new code for the request's client_id,
//                                  redirect_uri and code_challenge, and answers 302 to
//                                  redirect_uri?code=C&state=S, as after the user's consent
//   POST google/token              authorization_code (once per code, PKCE S256) gives
//                                  {access_token, refresh_token, expires_in}; refresh_token gives a
//                                  new access_token; anything else 400 {"error":"invalid_grant"}
//   POST google/revoke             forgets the token
//   GET  google/calendar/v3/calendars/primary/events   with a valid bearer: {items} from the events
//                                  file (a JSON array of events in Google's form) that start within
//                                  [timeMin, timeMax), in start order; 401 without
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace MironoServer {
  static class Google {
    static readonly Dictionary<string, string[]> codes = new Dictionary<string, string[]>(); // code → client_id, redirect_uri, challenge
    static readonly Dictionary<string, string> refresh = new Dictionary<string, string>();  // refresh token → client_id
    static readonly HashSet<string> access = new HashSet<string>();
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();

    public static bool Serve(HttpListenerContext c, string path, string events) {
      var q = c.Request.QueryString;
      if (path == "google/o/oauth2/v2/auth") {
        if (q["client_id"] == null || q["redirect_uri"] == null || q["code_challenge"] == null) {
          Reply(c, 400, new { error = "invalid_request" });
          return true;
        }
        string code = Server.NewToken();
        codes[code] = new[] { q["client_id"], q["redirect_uri"], q["code_challenge"] };
        c.Response.Redirect(q["redirect_uri"] + "?code=" + code + "&state=" + Uri.EscapeDataString(q["state"] ?? ""));
      } else if (path == "google/token" && c.Request.HttpMethod == "POST") {
        var f = Form(c);
        string[] grant;
        string client;
        if (f["grant_type"] == "authorization_code" && codes.TryGetValue(f["code"] ?? "", out grant) && codes.Remove(f["code"])
            && grant[0] == f["client_id"] && grant[1] == f["redirect_uri"] && S256(f["code_verifier"]) == grant[2]) {
          string rt = Server.NewToken();
          refresh[rt] = grant[0];
          Reply(c, 200, new { access_token = Access(), refresh_token = rt, expires_in = 3600 });
        } else if (f["grant_type"] == "refresh_token" && refresh.TryGetValue(f["refresh_token"] ?? "", out client) && client == f["client_id"])
          Reply(c, 200, new { access_token = Access(), expires_in = 3600 });
        else
          Reply(c, 400, new { error = "invalid_grant" });
      } else if (path == "google/revoke" && c.Request.HttpMethod == "POST") {
        string t = Form(c)["token"] ?? "";
        refresh.Remove(t);
        access.Remove(t);
        Reply(c, 200, new { });
      } else if (path == "google/calendar/v3/calendars/primary/events") {
        string auth = c.Request.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ") || !access.Contains(auth.Substring(7))) {
          Reply(c, 401, new { error = "unauthorized" });
          return true;
        }
        DateTimeOffset min = DateTimeOffset.Parse(q["timeMin"], CultureInfo.InvariantCulture), max = DateTimeOffset.Parse(q["timeMax"], CultureInfo.InvariantCulture);
        var items = json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(events, Encoding.UTF8))
          .Where(e => Start(e) >= min && Start(e) < max).OrderBy(Start).ToList();
        Reply(c, 200, new { items });
      } else return false;
      return true;
    }

    // An event's start: its dateTime, or for an all-day event local midnight of its date.
    static DateTimeOffset Start(Dictionary<string, object> e) {
      var s = (Dictionary<string, object>)e["start"];
      object t;
      if (s.TryGetValue("dateTime", out t)) return DateTimeOffset.Parse((string)t, CultureInfo.InvariantCulture);
      return new DateTimeOffset(DateTime.ParseExact((string)s["date"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal));
    }

    static string Access() {
      string t = Server.NewToken();
      access.Add(t);
      return t;
    }

    static string S256(string verifier) {
      using (var sha = SHA256.Create())
        return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier ?? ""))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    static System.Collections.Specialized.NameValueCollection Form(HttpListenerContext c) {
      return System.Web.HttpUtility.ParseQueryString(new StreamReader(c.Request.InputStream, Encoding.ASCII).ReadToEnd());
    }

    static void Reply(HttpListenerContext c, int status, object body) { Server.Reply(c, status, "application/json", json.Serialize(body)); }
  }
}
