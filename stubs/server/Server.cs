// Stand-in for the three servers that Mirono's Store reaches, in one small server on 127.0.0.1 at
// the port given on the command line: the store repo's files (catalog.json, blocklist.json) and
// the site's files (version.json, downloads/), both served from one folder (site/ beside the
// exe, a copy of stubs/server/site, or the folder given second), and the submission gateway:
//   GET  v1/auth/start?s=S  the sign-in page; visiting it signs S in
//   GET  v1/auth/token?s=S  200 {token} once S is signed in, else 404
//   POST v1/submissions     {text, owner} with the bearer token: 200 {number}, numbers counting
//                           up; 401 without a valid token
// and, under google/, Google's sign-in and Calendar servers (Google.cs), the events read from the
// file given third.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MironoServer {
  public static class Server {
    static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static int number;

    public static void Main(string[] args) {
      int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
      string root = args.Length > 1 ? args[1] : Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location), "site");
      Start(port, root, args.Length > 2 ? args[2] : null);
      Console.WriteLine("stub server on http://127.0.0.1:" + port + "/ serving " + Path.GetFullPath(root));
      Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string root, string events = null) {
      var listener = new HttpListener();
      listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
      listener.Start();
      root = Path.GetFullPath(root);
      new Thread(() => {
        while (listener.IsListening) {
          HttpListenerContext c;
          try { c = listener.GetContext(); } catch { return; }
          try { Serve(c, root, events); } catch (Exception e) { Console.Error.WriteLine("stub server: " + e.Message); }
          finally { c.Response.Close(); }
        }
      }) { IsBackground = true }.Start();
      return listener;
    }

    static void Serve(HttpListenerContext c, string root, string events) {
      string path = c.Request.Url.AbsolutePath.TrimStart('/'), s = c.Request.QueryString["s"];
      lock (tokens) {
        if (Google.Serve(c, path, events)) return;
        if (path == "v1/auth/start" && !string.IsNullOrEmpty(s)) {
          if (!tokens.ContainsKey(s)) tokens[s] = NewToken();
          Reply(c, 200, "text/html", "<!doctype html><title>Signed in</title><p>Signed in. Go back to Mirono and open the store again.</p>");
        } else if (path == "v1/auth/token") {
          string t;
          if (s != null && tokens.TryGetValue(s, out t)) Reply(c, 200, "application/json", json.Serialize(new { token = t }));
          else Reply(c, 404, "application/json", "{\"error\":\"not-signed-in\"}");
        } else if (path == "v1/submissions" && c.Request.HttpMethod == "POST") {
          string auth = c.Request.Headers["Authorization"] ?? "";
          var body = json.Deserialize<Dictionary<string, object>>(new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd());
          if (!auth.StartsWith("Bearer ") || !tokens.ContainsValue(auth.Substring(7)))
            Reply(c, 401, "application/json", "{\"error\":\"unauthorized\"}");
          else if (body == null || !(body.ContainsKey("text") && body["text"] is string))
            Reply(c, 400, "application/json", "{\"error\":\"no-text\"}");
          else
            Reply(c, 200, "application/json", json.Serialize(new { number = ++number }));
        } else {
          string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(path)));
          if (!file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file)) Reply(c, 404, "text/plain", "not found");
          else Reply(c, 200, file.EndsWith(".json") ? "application/json" : "application/octet-stream", File.ReadAllBytes(file));
        }
      }
    }

    internal static string NewToken() {
      var b = new byte[32];
      using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
      return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
    }

    internal static void Reply(HttpListenerContext c, int status, string type, string text) { Reply(c, status, type, Encoding.UTF8.GetBytes(text)); }
    static void Reply(HttpListenerContext c, int status, string type, byte[] body) {
      c.Response.StatusCode = status;
      c.Response.ContentType = type;
      c.Response.OutputStream.Write(body, 0, body.Length);
    }
  }
}
