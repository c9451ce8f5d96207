/*
 * Connects the app read-only to the user's primary Google calendar and turns upcoming events into
 * plain dictionaries for the UI. Connect runs the browser sign-in through a one-shot loopback
 * listener and saves the refresh token through the RefreshToken property. AccessToken later trades
 * that token for a cached short-lived access token, which Events uses to fetch and flatten events
 * while recording each event's link for Open. Disconnect erases the stored token and asks Google
 * to revoke it. HTTP calls go through PostForm or GetJson and then ReadJson, and public results
 * are { ok, reason } dictionaries built by Ok or Fail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Mirono
{
    // Read-only Google Calendar connection for the "はしっこ" (schedule) card. OAuth 2.0 for
    // installed apps: PKCE, then a one-shot loopback listener on 127.0.0.1. The refresh token lives
    // in data\calendar.json encrypted with DPAPI (current user).
    internal class GoogleCalendar
    {
        // The OAuth client of the app. In debug mode the environment variables read in the
        // constructor can point at another client.
        private const string ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com";
        private const string ClientSecret = "YOUR_CLIENT_SECRET";

        /// <summary>
        /// Sent in the sign-in address; it limits the granted access to reading calendars.
        /// </summary>
        private const string Scope = "https://www.googleapis.com/auth/calendar.readonly";
        /// <summary>
        /// Mixed into both Protect and Unprotect, so the same bytes must be used on both sides or
        /// saved tokens stop decrypting and read as not connected.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("mirono-calendar");

        private readonly string file;
        private readonly string clientId;
        private readonly string clientSecret;
        // Stands in for Google's hosts in the addresses below when set (debug mode only).
        private readonly string google;
        /// <summary>
        /// 4194304 is 4 MiB; a larger body makes Deserialize throw, which ReadJson turns into an
        /// empty dictionary.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4194304 };

        // event id → htmlLink, filled by Events() and consulted by Open() — the browser is only ever
        // pointed at a Google-issued link the user's own calendar returned, never arbitrary input.
        private readonly Dictionary<string, string> links = new Dictionary<string, string>();

        /// <summary>
        /// Cached by Connect and AccessToken; accessUntil starting at MinValue makes the first
        /// AccessToken call refresh.
        /// </summary>
        private string accessToken;
        private DateTime accessUntil = DateTime.MinValue;

        // A loopback sign-in is in flight.
        public bool Connecting { get; private set; }

        // Set instead of opening the browser when MIRONO_NO_OPEN is on in debug mode.
        public string lastUrlForTest;

        /// <summary>
        /// Both variables are read on every use, so changing them takes effect without restarting.
        /// </summary>
        internal static bool NoOpen => Environment.GetEnvironmentVariable("MIRONO_DEBUG") == "1"
            && Environment.GetEnvironmentVariable("MIRONO_NO_OPEN") == "1";

        public GoogleCalendar(string dataDir)
        {
            // The data directory itself is only created when a token is saved.
            file = Path.Combine(dataDir, "calendar.json");
            // Overrides apply only when MIRONO_DEBUG is exactly "1". An unset override falls
            // back to the built-in value.
            bool debug = Environment.GetEnvironmentVariable("MIRONO_DEBUG") == "1";
            clientId = (debug ? Environment.GetEnvironmentVariable("MIRONO_GCAL_ID") : null) ?? ClientId;
            clientSecret = (debug ? Environment.GetEnvironmentVariable("MIRONO_GCAL_SECRET") : null) ?? ClientSecret;
            // MIRONO_GOOGLE_URL takes the place of Google's hosts, https or plain http on 127.0.0.1.
            string g = debug ? Environment.GetEnvironmentVariable("MIRONO_GOOGLE_URL") : null;
            Uri u;
            if (!string.IsNullOrWhiteSpace(g) && Uri.TryCreate(g.EndsWith("/") ? g : g + "/", UriKind.Absolute, out u) &&
                (u.Scheme == "https" || (u.Scheme == "http" && u.Host == "127.0.0.1")))
                google = u.AbsoluteUri;
        }

        // The address with Google's host replaced by MIRONO_GOOGLE_URL, its path and query kept.
        private string At(string url)
        {
            return google == null ? url : google + url.Substring(url.IndexOf('/', "https://".Length) + 1);
        }

        // A real OAuth client is set: an id and a secret, and neither is the built-in placeholder.
        public bool Configured => !string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(clientSecret)
            && clientId != ClientId && clientSecret != ClientSecret;

        // A refresh token is on file, ie already connected.
        public bool Connected => RefreshToken != null;

        // If calendar.json can't be decrypted (eg moved to another user or machine) it reads as
        // not-connected and the user simply connects again.
        private string RefreshToken
        {
            // Expects a JSON object {"key": base64 of the DPAPI blob}; any exception along the way
            // yields null.
            get
            {
                try
                {
                    if (!File.Exists(file)) return null;
                    var d = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file, Encoding.UTF8));
                    object k;
                    // A missing or non-string "key" counts as no token rather than an error.
                    if (d == null || !d.TryGetValue("key", out k) || !(k is string)) return null;
                    byte[] b = ProtectedData.Unprotect(Convert.FromBase64String((string)k), Entropy, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(b);
                }
                catch { return null; }
            }
            // Null deletes the file; failures are swallowed, so a failed write just leaves
            // Connected false.
            set
            {
                try
                {
                    if (value == null)
                    {
                        if (File.Exists(file)) File.Delete(file);
                        return;
                    }
                    byte[] b = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    // Written without a BOM; the getter's UTF-8 read accepts it either way.
                    File.WriteAllText(file,
                        json.Serialize(new Dictionary<string, object> { { "key", Convert.ToBase64String(b) } }),
                        new UTF8Encoding(false));
                }
                catch { } // best-effort
            }
        }

        // -- Connect / Disconnect ---------------------------------------------------------

        private static string B64Url(byte[] b)
        {
            // Base64url without padding, the form PKCE and the state parameter need. Eg 16 bytes
            // give 24 Base64 characters ending in "==", trimmed to 22.
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Bytes come from the cryptographic RNG, so verifier and state are unpredictable.
        /// </summary>
        private static string RandomB64(int bytes)
        {
            byte[] b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return B64Url(b);
        }

        // Runs the browser sign-in, waits for the loopback redirect and stores the refresh token.
        // Returns { ok, reason }.
        public async Task<Dictionary<string, object>> Connect()
        {
            if (!Configured) return Fail("not-configured");
            if (Connecting) return Fail("busy");
            // Set only after both checks; the finally block clears it on every exit path,
            // including timeouts and exceptions.
            Connecting = true;

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0); // port 0 ⇒ an OS-assigned free port
            try
            {
                listener.Start();
                // The port is known only after Start; the same redirect string must be sent again
                // in the token exchange.
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                string redirect = "http://127.0.0.1:" + port + "/";

                // 48 random bytes encode to 64 characters, within PKCE's 43 to 128 character
                // range.
                string verifier = RandomB64(48);
                string challenge;
                // S256 challenge: base64url of SHA-256 over the verifier. The verifier itself is
                // only sent later, with the code.
                using (var sha = SHA256.Create())
                    challenge = B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
                // Echoed back by Google and compared before the code is accepted.
                string state = RandomB64(16);

                // access_type=offline with prompt=consent asks Google for a refresh token;
                // challenge and state are already URL-safe, so they are not escaped.
                string url = At("https://accounts.google.com/o/oauth2/v2/auth") + "?client_id=" + Uri.EscapeDataString(clientId)
                           + "&redirect_uri=" + Uri.EscapeDataString(redirect)
                           + "&response_type=code&scope=" + Uri.EscapeDataString(Scope)
                           + "&code_challenge=" + challenge
                           + "&code_challenge_method=S256&state=" + state
                           + "&access_type=offline&prompt=consent";

                if (!NoOpen)
                    Process.Start(url);
                else
                    lastUrlForTest = url;

                string code = null, error = null, gotState = null;

                // Accept until ours arrives: Chrome opens a speculative preconnect socket to the
                // redirect host before the navigation, and that socket closes without sending a
                // request line. Matching on `code=` or `error=` keeps both the preconnect and
                // any later favicon/probe request from ending the wait early.
                DateTime deadline = DateTime.UtcNow.AddMinutes(5);
                while (code == null && error == null)
                {
                    TimeSpan remaining = deadline - DateTime.UtcNow;
                    // One five-minute deadline covers all accepts; each loop pass waits only for
                    // what is left.
                    if (remaining <= TimeSpan.Zero) return Fail("timeout");

                    Task<TcpClient> acceptTask = listener.AcceptTcpClientAsync();
                    Task waiter = await Task.WhenAny(acceptTask, Task.Delay(remaining));
                    // On timeout the pending accept is left behind; stopping the listener in
                    // finally ends it.
                    if (waiter != acceptTask) return Fail("timeout");

                    using (TcpClient client = acceptTask.Result)
                    using (NetworkStream stream = client.GetStream())
                    {
                        stream.ReadTimeout = 5000;
                        byte[] buf = new byte[8192];
                        Task<int> readTask = stream.ReadAsync(buf, 0, buf.Length);
                        // A socket that sends nothing within 5 seconds, such as a preconnect, is
                        // dropped and the loop accepts again.
                        if (await Task.WhenAny(readTask, Task.Delay(5000)) != readTask) continue;

                        // Only one read of up to 8192 bytes is parsed; the request line is
                        // expected to be in it.
                        int n = readTask.Result;
                        string req = Encoding.ASCII.GetString(buf, 0, n);
                        // The request line looks like "GET /?code=...&state=... HTTP/1.1", so the
                        // second space-separated part is the target.
                        string firstLine = req.Split('\n')[0];
                        string[] parts = firstLine.Split(' ');
                        string target = parts.Length > 1 ? parts[1] : "";
                        int qi = target.IndexOf('?');
                        string query = qi >= 0 ? target.Substring(qi + 1) : "";
                        foreach (string kv in query.Split('&'))
                        {
                            int eq = kv.IndexOf('=');
                            if (eq < 0) continue;
                            // '+' is turned into a space before unescaping, as in form encoding.
                            string k = kv.Substring(0, eq), v = Uri.UnescapeDataString(kv.Substring(eq + 1).Replace('+', ' '));
                            if (k == "code") code = v;
                            else if (k == "error") error = v;
                            else if (k == "state") gotState = v;
                        }

                        // A request with neither code nor error gets an empty 404 and the loop
                        // keeps waiting.
                        bool ours = code != null || error != null;
                        // The page reflects the state check, but the decision that counts is made
                        // again after the loop.
                        bool granted = code != null && gotState == state;
                        string page = ours
                            ? ("<!doctype html><meta charset=\"utf-8\"><title>Mirono</title>" +
                               "<style>body{font:16px/1.6 system-ui,sans-serif;max-width:440px;margin:15vh auto;padding:0 20px}</style>" +
                               (granted ? "<h1>Calendar connected</h1><p>Go back to Mirono. You can close this tab.</p>"
                                        : "<h1>Calendar not connected</h1><p>Go back to Mirono and try again.</p>"))
                            : "";
                        byte[] body = Encoding.UTF8.GetBytes(page);
                        // Content-Length counts the UTF-8 bytes of the body, not its characters.
                        byte[] header = Encoding.ASCII.GetBytes(
                            (ours ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found")
                            + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length
                            + "\r\nConnection: close\r\n\r\n");
                        await stream.WriteAsync(header, 0, header.Length);
                        await stream.WriteAsync(body, 0, body.Length);
                    }
                }

                // Only "access_denied" is reported as "denied"; any other error is "google".
                if (error != null) return Fail(error == "access_denied" ? "denied" : "google");
                // A state mismatch rejects the code even though the browser was sent a reply.
                if (code == null || gotState != state) return Fail("google");

                // The code is exchanged with the PKCE verifier and the exact redirect used in the
                // sign-in address.
                Dictionary<string, object> tok = await PostForm(At("https://oauth2.googleapis.com/token"),
                    new Dictionary<string, string> {
                        { "code", code },
                        { "client_id", clientId },
                        { "client_secret", clientSecret },
                        { "redirect_uri", redirect },
                        { "grant_type", "authorization_code" },
                        { "code_verifier", verifier }
                    });
                object rt;
                // Without a refresh token the sign-in counts as failed and no access token is
                // cached.
                if (tok == null || !tok.TryGetValue("refresh_token", out rt) || !(rt is string)) return Fail("google");
                RefreshToken = (string)rt;
                object at;
                if (tok.TryGetValue("access_token", out at))
                {
                    accessToken = at as string;
                    // The lifetime is cut by 60 seconds so a token is never used right at expiry;
                    // eg expires_in 3599 is trusted for 3539 seconds. With no expires_in, 1800
                    // seconds is used.
                    accessUntil = DateTime.UtcNow.AddSeconds(tok.TryGetValue("expires_in", out at) ? Convert.ToDouble(at) - 60 : 1800);
                }
                return Ok();
            }
            catch
            {
                // Any exception, including network or DPAPI failures, ends as "google".
                return Fail("google");
            }
            finally
            {
                // Stopping frees the port and ends any pending accept.
                try { listener.Stop(); } catch { }
                Connecting = false;
            }
        }

        private async Task<string> AccessToken()
        {
            // Reuses the cached token until its shortened expiry, else refreshes with the stored
            // refresh token.
            if (accessToken != null && DateTime.UtcNow < accessUntil) return accessToken;
            string rt = RefreshToken;
            if (rt == null) return null;
            var res = await PostForm(At("https://oauth2.googleapis.com/token"), new Dictionary<string, string> {
                { "refresh_token", rt },
                { "client_id", clientId },
                { "client_secret", clientSecret },
                { "grant_type", "refresh_token" }
            });
            // A network failure keeps the stored token, so Events reports "offline" rather than
            // disconnecting.
            if (res == null) return null;
            object err;
            if (res.TryGetValue("error", out err) && (err as string) == "invalid_grant")
            {
                // After this Connected reads false, which Events uses to report "not-connected".
                RefreshToken = null; // revoked or expired remotely ⇒ drop the token, show connect
                return null;
            }
            object at;
            if (!res.TryGetValue("access_token", out at)) return null;
            accessToken = at as string;
            accessUntil = DateTime.UtcNow.AddSeconds(res.TryGetValue("expires_in", out at) ? Convert.ToDouble(at) - 60 : 1800);
            return accessToken;
        }

        // -- Events -----------------------------------------------------------------------

        public async Task<Dictionary<string, object>> Events(int days)
        {
            if (!Configured) return Fail("not-configured");
            if (!Connected) return Fail("not-connected");
            string tok = await AccessToken();
            // AccessToken clears the token only on invalid_grant, so Connected tells a revoked
            // token from a network failure.
            if (tok == null) return Fail(Connected ? "offline" : "not-connected");

            // Clamped to 1 to 7; eg 0 becomes 1 and 30 becomes 7.
            days = Math.Max(1, Math.Min(7, days));
            // From local midnight today to local midnight `days` days later, sent as UTC; days = 1
            // covers today only.
            DateTime start = DateTime.Today, end = DateTime.Today.AddDays(days);
            // singleEvents expands recurring events, which orderBy=startTime needs; at most 50
            // events come back, and fields trims each to what is read below.
            string url = At("https://www.googleapis.com/calendar/v3/calendars/primary/events")
                       + "?singleEvents=true&orderBy=startTime&maxResults=50"
                       + "&timeMin=" + Uri.EscapeDataString(start.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"))
                       + "&timeMax=" + Uri.EscapeDataString(end.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"))
                       + "&fields=" + Uri.EscapeDataString("items(id,summary,start,end,htmlLink,location,status)");

            Dictionary<string, object> res = await GetJson(url, tok);
            if (res == null) return Fail("offline");

            var items = new List<object>();
            // Cleared only once a response arrived, so after a failed fetch Open still knows the
            // earlier links.
            links.Clear();
            object it;
            if (res.TryGetValue("items", out it) && it is System.Collections.IEnumerable)
            {
                foreach (object o in (System.Collections.IEnumerable)it)
                {
                    Dictionary<string, object> ev = o as Dictionary<string, object>;
                    if (ev == null) continue;
                    object s;
                    // Cancelled instances are skipped.
                    if (ev.TryGetValue("status", out s) && (s as string) == "cancelled") continue;
                    string id = ev.TryGetValue("id", out s) ? s as string : null;
                    Dictionary<string, object> sw = ev.TryGetValue("start", out s) ? s as Dictionary<string, object> : null;
                    Dictionary<string, object> ew = ev.TryGetValue("end", out s) ? s as Dictionary<string, object> : null;
                    // Events without an id or a start object are dropped.
                    if (id == null || sw == null) continue;
                    // Google gives timed events a dateTime and all-day events only a date, so a
                    // missing dateTime marks an all-day event.
                    bool allDay = !sw.ContainsKey("dateTime");
                    string st = allDay ? (sw.TryGetValue("date", out s) ? s as string : "") : sw["dateTime"] as string;
                    string en = ew == null ? "" : (allDay ? (ew.TryGetValue("date", out s) ? s as string : "")
                                                           : (ew.TryGetValue("dateTime", out s) ? s as string : ""));
                    string link = ev.TryGetValue("htmlLink", out s) ? s as string : null;
                    // An event without an htmlLink is still listed, but Open will refuse its id.
                    if (link != null) links[id] = link;
                    items.Add(new Dictionary<string, object> {
                        { "id", id },
                        { "title", ev.TryGetValue("summary", out s) ? (s as string ?? "") : "" },
                        { "start", st },
                        { "end", en },
                        { "allDay", allDay },
                        { "location", ev.TryGetValue("location", out s) ? (s as string ?? "") : "" }
                    });
                }
            }
            return new Dictionary<string, object> { { "ok", true }, { "events", items } };
        }

        public bool Open(string id)
        {
            string link = null;
            // A null id opens the calendar's home page; an id not seen in the latest Events call
            // is refused.
            if (id == null) link = "https://calendar.google.com/";
            else if (!links.TryGetValue(id, out link)) return false;
            Uri u;
            // Only follow the host Google's calendar link already pointed the user at.
            if (!Uri.TryCreate(link, UriKind.Absolute, out u) || u.Scheme != "https") return false;
            // Only these two Google hosts are opened, even for links taken from the calendar.
            if (u.Host != "www.google.com" && u.Host != "calendar.google.com") return false;
            // Records the address and reports success without starting a browser.
            if (NoOpen)
            {
                lastUrlForTest = u.AbsoluteUri;
                return true;
            }
            try { Process.Start(u.AbsoluteUri); return true; }
            catch { return false; }
        }

        // The refresh token is read before it's erased so it can still be revoked.
        public async Task<Dictionary<string, object>> Disconnect()
        {
            string rt = RefreshToken;
            RefreshToken = null;
            // Clearing the cached token makes the next AccessToken call find no refresh token.
            accessToken = null;
            links.Clear();
            if (rt != null)
                await PostForm(At("https://oauth2.googleapis.com/revoke"), new Dictionary<string, string> { { "token", rt } });
            return Ok();
        }

        // -- HTTP -------------------------------------------------------------------------

        private static string UserAgent { get { return "Mirono/" + Application.ProductVersion; } }

        // Application/x-www-form-urlencoded POST returning the parsed JSON object, also for an HTTP
        // error status (callers read fields like error/invalid_grant directly); null on failure.
        private async Task<Dictionary<string, object>> PostForm(string url, Dictionary<string, string> form)
        {
            var sb = new StringBuilder();
            // Keys and values are percent-escaped, so the body is pure ASCII.
            foreach (KeyValuePair<string, string> kv in form)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value));
            }
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.UserAgent = UserAgent;
                // ReadJson applies its own 15-second limit, since this timeout does not cover the
                // async calls.
                req.Timeout = 15000;
                byte[] data = Encoding.ASCII.GetBytes(sb.ToString());
                using (var stream = await req.GetRequestStreamAsync())
                    await stream.WriteAsync(data, 0, data.Length);
                return await ReadJson(req);
            }
            catch { return null; }
        }

        private async Task<Dictionary<string, object>> GetJson(string url, string token)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = UserAgent;
                req.Timeout = 15000;
                // The access token goes in a Bearer header; a 401 still returns Google's JSON
                // error object through ReadJson.
                req.Headers["Authorization"] = "Bearer " + token;
                return await ReadJson(req);
            }
            catch { return null; }
        }

        // Google returns a JSON body on HTTP errors too (400/401 etc.), so GetResponse's exception
        // still carries a readable response. Read it rather than treating it as a transport failure.
        private async Task<Dictionary<string, object>> ReadJson(HttpWebRequest req)
        {
            Task<WebResponse> task = req.GetResponseAsync();
            // The request is aborted after 15 seconds so a stalled connection yields null.
            if (await Task.WhenAny(task, Task.Delay(15000)) != task) { req.Abort(); return null; }
            HttpWebResponse res;
            try
            {
                // Error statuses throw a WebException that carries the response.
                res = (HttpWebResponse)(await task);
            }
            catch (WebException e)
            {
                res = e.Response as HttpWebResponse;
                // No response at all means a transport failure, reported as null.
                if (res == null) return null;
            }
            using (res)
            using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                string body = await sr.ReadToEndAsync();
                // An unparsable or null body gives an empty dictionary, so callers see missing
                // fields rather than null.
                try { return json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>(); }
                catch { return new Dictionary<string, object>(); }
            }
        }

        /// <summary>
        /// Result shape for every public call: "ok" true, and on failure a "reason" string.
        /// </summary>
        private static Dictionary<string, object> Ok() { return new Dictionary<string, object> { { "ok", true } }; }
        private static Dictionary<string, object> Fail(string reason) { return new Dictionary<string, object> { { "ok", false }, { "reason", reason } }; }
    }
}
