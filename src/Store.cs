/*
 * Keeps the app's link to an online store: it fetches a block list and a parts catalog from a base
 * URL, checks a site's version.json for a newer release, and posts JSON to a submission service.
 * The base, service and site URLs are fixed at construction, and environment overrides are honored
 * only when MIRONO_DEBUG is "1". Start runs a first refresh and then a six-hourly timer.
 * LoadCatalog filters parts against whatever block list is current, so that list is loaded from
 * its cache file in the constructor and kept fresh by RefreshBlocklist. Local JSON files also hold
 * the cached lists, recent submissions, the sign-in token and an owner key that can be exported
 * and restored as a recovery code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Mirono
{
    // ============================================================
    //  ストア
    //  アップデート確認、部品カタログと止めリストの取得、投稿の窓口
    // ============================================================
    internal class Store
    {
        /// <summary>
        /// Owner/name form; it becomes Repo only if ValidRepo accepts it, otherwise the store is
        /// disabled.
        /// </summary>
        const string StoreRepo    = "example-owner/example-repo";
        // 投稿・操作の窓口
        const string SubmitService = "https://gateway.example/";
        const string Site         = "https://player-site.example/";
        // ストアのページ
        const string StoreSite    = "https://catalog-site.example/";
        // ストアのページの基準URL。https でなければ null
        public Uri StoreSiteUri
        {
            get { Uri u; return Uri.TryCreate(StoreSite, UriKind.Absolute, out u) && u.Scheme == "https" ? u : null; }
        }
        public readonly Uri SiteUri;

        // 最新版の情報。version.json で更新を知らせる
        public string LatestVersion, LatestNotes;
        /// <summary>
        /// LatestZip is a relative path and LatestSha256 a lowercase 64-character hash; either is
        /// null when the reported value failed CheckUpdate's checks.
        /// </summary>
        public string LatestZip, LatestSha256;

        public readonly string Repo;
        readonly Uri baseUri;
        readonly Uri service;     // 投稿・操作の窓口
        readonly string dataDir;
        readonly JavaScriptSerializer json =
            new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };

        /// <summary>
        /// Replaced as a whole by RefreshBlocklist rather than edited in place, and read by
        /// BlockReason.
        /// </summary>
        List<Dictionary<string, object>> blocklist =
            new List<Dictionary<string, object>>();
        // 6時間ごとに止めリストと最新版を見に行く
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 21600000 };
        // ストアが変わった（止めリストが変わった等）をパネルへ知らせる
        public event Action Changed;
        // カタログから取った一覧（取れなかったときは前のものを残す）
        public List<Dictionary<string, object>> Catalog { get; private set; }
        // ログインを始めたときのセッション
        public string PendingSession;
        string BlockFile { get { return Path.Combine(dataDir, "store-blocklist.json"); } }
        string CatalogFile { get { return Path.Combine(dataDir, "store-catalog.json"); } }
        string SubmissionsFile { get { return Path.Combine(dataDir, service != null && service.Host == "127.0.0.1" ? "submissions-demo.json" : "submissions.json"); } }
        string KeyFile { get { return Path.Combine(dataDir, "owner-key"); } }

        public Store(string dataDir)
        {
            this.dataDir = dataDir;
            // パネルから参照するので、空の一覧を最初に置く
            Catalog = new List<Dictionary<string, object>>();

            // 古い既定のままだと TLS 1.2 を使わないことがあるので、明示して足しておく
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

            // Every environment override below is read only when this is exactly "1"; otherwise
            // the built-in constants are used.
            bool debug = Environment.GetEnvironmentVariable("MIRONO_DEBUG") == "1";
            var repo = (debug ? Environment.GetEnvironmentVariable("MIRONO_STORE_REPO") : null)
                       ?? StoreRepo;
            // An invalid repo leaves Repo empty, which turns Enabled off and skips the GitHub raw
            // fallback below.
            Repo = ValidRepo(repo) ? repo : "";

            Uri u;
            var configured = debug ? Environment.GetEnvironmentVariable("MIRONO_STORE_URL") : null;
            if (configured != null &&
                Uri.TryCreate(configured.EndsWith("/") ? configured : configured + "/", UriKind.Absolute, out u) &&
                (u.Scheme == "https" || (u.Scheme == "http" && u.Host == "127.0.0.1")))
                baseUri = u;                  // 検証用の店。本番では使われない
            else if (Repo.Length > 0)
                baseUri = new Uri("https://raw.githubusercontent.com/" + Repo + "/main/");

            // 投稿・操作の窓口。検証用の店でだけ 127.0.0.1 を認める
            var svc = (debug ? Environment.GetEnvironmentVariable("MIRONO_SUBMIT_URL") : null) ?? SubmitService;
            // Same pattern as the store URL; if it fails, service stays null and CanShare, Send
            // and SignInUrl all fall back to doing nothing.
            if (!string.IsNullOrWhiteSpace(svc) && Uri.TryCreate(svc.EndsWith("/") ? svc : svc + "/", UriKind.Absolute, out u) &&
                (u.Scheme == "https" || (debug && u.Scheme == "http" && u.Host == "127.0.0.1")))
                service = u;
            var site = (debug ? Environment.GetEnvironmentVariable("MIRONO_SITE_URL") : null) ?? Site;
            if (!string.IsNullOrWhiteSpace(site) && Uri.TryCreate(site.EndsWith("/") ? site : site + "/", UriKind.Absolute, out u) &&
                (u.Scheme == "https" || (debug && u.Scheme == "http" && u.Host == "127.0.0.1")))
                SiteUri = u;

            // Loading the cached block list first lets BlockReason work before the first network
            // refresh.
            blocklist = ReadList(BlockFile, "parts");
            // 前に取ったカタログを先に見せておく
            Catalog = ReadList(CatalogFile, "parts");
            // Runs the two checks one after the other; fetch and parse failures are absorbed
            // inside both, so a bad network does not stop later ticks.
            timer.Tick += async (s, e) =>
            {
                await RefreshBlocklist();
                await CheckUpdate();
            };
        }

        /// <summary>
        /// Catalog loading needs both a base URL and a valid repo; a debug base URL alone is not
        /// enough.
        /// </summary>
        public bool Enabled { get { return baseUri != null && Repo.Length > 0; } }
        public bool CanShare { get { return service != null; } }

        public void Start()
        {
            // With neither URL there is nothing to poll, so the timer is never started.
            if (baseUri == null && SiteUri == null) return;
            // Not awaited, so Start returns at once and the two requests run concurrently.
            _ = RefreshBlocklist();
            _ = CheckUpdate();
            timer.Start();
        }

        public async Task CheckUpdate()
        {
            // サイトの version.json で新しい版があるか確かめる
            if (SiteUri != null)
                try
                {
                    // A failed fetch or parse leaves the Latest fields as the previous check left
                    // them.
                    var vb = await Get(new Uri(SiteUri, "version.json"));
                    if (vb != null)
                    {
                        var obj = json.Deserialize<Dictionary<string, object>>(Text(vb));
                        object v;
                        // A string "windows" entry wins over the generic "version"; for example
                        // {"version":"2.0","windows":"2.1"} yields "2.1".
                        var latest = (obj != null && obj.TryGetValue("windows", out v) && v is string) ? (string)v
                            : (obj != null && obj.TryGetValue("version", out v)) ? v as string : null;
                        Version b;
                        if (latest != null && Version.TryParse(latest, out b) &&
                            Version.TryParse(Application.ProductVersion, out var current))
                        {
                            // Compared as System.Version, so "1.10.0" is newer than "1.9.0"; an
                            // equal or older version clears all four fields.
                            if (b > current)
                            {
                                LatestVersion = latest;
                                var notes = obj.TryGetValue("notes", out v) ? v as string ?? "" : "";
                                LatestNotes = notes.Length > 300 ? notes.Substring(0, 300) : notes;
                                var zip = obj.TryGetValue("windowsZip", out v) ? v as string : null;
                                var sha = obj.TryGetValue("windowsSha256", out v) ? v as string : null;
                                // Only a relative path under downloads/ that ends in .zip and
                                // contains no ".." is kept; anything else leaves LatestZip null.
                                LatestZip = zip != null && zip.StartsWith("downloads/") &&
                                    zip.EndsWith(".zip") && zip.IndexOf("..") < 0 ? zip : null;
                                // Only the length is checked here; lowercasing lets it match the
                                // lowercase output of Sha256.
                                LatestSha256 = sha != null && sha.Length == 64 ? sha.ToLowerInvariant() : null;
                            }
                            else
                            {
                                LatestVersion = LatestNotes = LatestZip = LatestSha256 = null;
                            }
                        }
                    }
                }
                catch { }
        }

        /// <summary>
        /// Accepts exactly two non-empty segments of up to 100 letters, digits, '-', '_' or '.',
        /// e.g. "owner/repo"; "a/b/c", "/repo" or a name with a space fail.
        /// </summary>
        static bool ValidRepo(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            var parts = s.Split('/');
            if (parts.Length != 2) return false;
            foreach (var p in parts)
            {
                if (p.Length == 0 || p.Length > 100) return false;
                foreach (var c in p)
                    if (!char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.') return false;
            }
            return true;
        }

        // リストを読む。ない・読めないときは空のリストを返す
        List<Dictionary<string, object>> ReadList(string file, string key)
        {
            // Only dictionary elements under key are kept; elements added before an exception are
            // still returned.
            var list = new List<Dictionary<string, object>>();
            try
            {
                if (!File.Exists(file)) return list;
                var obj = json.Deserialize<Dictionary<string, object>>(
                    File.ReadAllText(file, Encoding.UTF8));
                object raw;
                if (obj != null && obj.TryGetValue(key, out raw) && raw is IEnumerable)
                    foreach (var o in (IEnumerable)raw)
                    {
                        var d = o as Dictionary<string, object>;
                        if (d != null) list.Add(d);
                    }
            }
            catch { }
            return list;
        }
        void WriteJson(string file, object o)
        {
            // 一時ファイルへ書いてから置き換える。書いている途中で止まっても元のファイルが残る
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                var tmp = file + ".tmp";
                File.WriteAllText(tmp, json.Serialize(o), new UTF8Encoding(false));
                // File.Replace needs an existing target, so a first write moves the temp file into
                // place instead; no backup copy is kept.
                if (File.Exists(file)) File.Replace(tmp, file, null);
                else File.Move(tmp, file);
            }
            catch { }
        }

        static string UserAgent { get { return "Mirono/" + Application.ProductVersion; } }

        // 店のファイルを取る。取れなければ null
        public async Task<byte[]> Fetch(string path)
        {
            // Paths are relative to baseUri, so "blocklist.json" resolves under the repo's main
            // branch unless a debug base URL is set.
            return baseUri == null ? null : await Get(new Uri(baseUri, path));
        }

        // 到達不能・非200・応答過大は null に倒す。
        // 外部接続が止まる環境でもアプリを止めないよう、8秒で打ち切る
        async Task<byte[]> Get(Uri url)
        {
            try
            {
                var req = (HttpWebRequest)HttpWebRequest.Create(url);
                req.UserAgent = UserAgent;
                req.Timeout = 8000;
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                    System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                var task = req.GetResponseAsync();
                // The 8000 ms Timeout does not govern the async call, so the response is raced
                // against an 8 second delay and the request aborted if the delay wins.
                if (await Task.WhenAny(task, Task.Delay(8000)) != task)
                    { try { req.Abort(); } catch { } return null; }
                var resp = (HttpWebResponse)(await task);
                using (resp)
                {
                    // Any status other than 200 gives null, even if a body was sent.
                    if (resp.StatusCode != HttpStatusCode.OK) return null;
                    using (var stream = resp.GetResponseStream())
                    using (var ms = new MemoryStream())
                    {
                        var buf = new byte[65536];
                        int n;
                        while ((n = await stream.ReadAsync(buf, 0, buf.Length)) > 0)
                        {
                            ms.Write(buf, 0, n);
                            // Checked after each read of up to 64 KiB, so anything beyond
                            // 2,000,000 bytes gives null, though up to one extra chunk has already
                            // been read by then.
                            if (ms.Length > 2000000) return null;   // 大きすぎるものは受けない
                        }
                        return ms.ToArray();
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the HTTP status with the parsed JSON body. Status 0 with null means no service,
        /// a timeout or no response at all. A body is posted as JSON; with no body a plain GET is
        /// sent.
        /// </summary>
        public async Task<KeyValuePair<int, Dictionary<string, object>>> Send(string path, object body, bool signedIn = false)
        {
            var fallback = new KeyValuePair<int, Dictionary<string, object>>(0, null);
            if (service == null) return fallback;
            try
            {
                var req = (HttpWebRequest)HttpWebRequest.Create(new Uri(service, path));
                req.UserAgent = UserAgent;
                req.Timeout = 15000;
                // Token reads the account file on each call; without a stored token the request
                // goes out unsigned.
                var token = signedIn ? Token : null;
                if (token != null) req.Headers["Authorization"] = "Bearer " + token;
                if (body != null)
                {
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    var bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
                    using (var s = await req.GetRequestStreamAsync())
                        await s.WriteAsync(bytes, 0, bytes.Length);
                }
                var task = req.GetResponseAsync();
                // Same race as in Get, but with a 15 second limit to match the longer Timeout.
                if (await Task.WhenAny(task, Task.Delay(15000)) != task)
                    { req.Abort(); return fallback; }
                HttpWebResponse resp;
                try { resp = (HttpWebResponse)(await task); }
                catch (WebException e) { resp = e.Response as HttpWebResponse; if (resp == null) return fallback; }
                using (resp)
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var text = await reader.ReadToEndAsync();
                    Dictionary<string, object> obj = null;
                    // A non-JSON body leaves obj null but still reports the status code.
                    try { obj = json.Deserialize<Dictionary<string, object>>(text); }
                    catch { }
                    return new KeyValuePair<int, Dictionary<string, object>>((int)resp.StatusCode, obj);
                }
            }
            catch { return fallback; }
        }

        static string Text(byte[] d)
        {
            var s = Encoding.UTF8.GetString(d);
            // Drops a leading byte-order mark so the JSON parser sees text starting at the first
            // real character.
            return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
        }

        /// <summary>
        /// Always 64 lowercase hex digits, the form compared against sha256 values in the catalog,
        /// the block list and LatestSha256.
        /// </summary>
        public static string Sha256(byte[] d)
        {
            using (var sha = SHA256.Create())
            {
                var sb = new StringBuilder();
                foreach (var b in sha.ComputeHash(d)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public async Task RefreshBlocklist()
        {
            var bytes = await Fetch("blocklist.json");
            // A failed fetch or parse keeps the current list; a parsed file without "parts"
            // replaces it with an empty one.
            if (bytes == null) return;
            Dictionary<string, object> obj;
            try { obj = json.Deserialize<Dictionary<string, object>>(Text(bytes)); }
            catch { return; }

            var list = new List<Dictionary<string, object>>();
            object r;
            if (obj != null && obj.TryGetValue("parts", out r) && r is IEnumerable)
                foreach (var o in (IEnumerable)r)
                {
                    var d = o as Dictionary<string, object>;
                    object id;
                    // Entries whose id fails PanelForm.SafeName are dropped.
                    if (d != null && d.TryGetValue("id", out id) && PanelForm.SafeName(id as string)) list.Add(d);
                }

            // Serialized forms are compared so Changed fires only when the content differs; the
            // cache file is rewritten either way.
            var before = json.Serialize(blocklist);
            blocklist = list;
            WriteJson(BlockFile, new Dictionary<string, object> { { "version", 1 }, { "parts", list } });
            if (json.Serialize(list) != before) Changed?.Invoke();
        }

        // 止められているなら理由を返す
        public string BlockReason(string id, string sha256)
        {
            // An entry with a missing or empty sha256 blocks every version of that id, while one
            // with a hash blocks only that exact hash; an id match with a different hash moves on
            // to later entries.
            foreach (var d in blocklist)
            {
                object o;
                if (d.TryGetValue("id", out o) && (o as string) == id)
                {
                    string s = d.TryGetValue("sha256", out o) ? o as string : null;
                    if (string.IsNullOrEmpty(s) || s == sha256)
                    {
                        var raw = d.TryGetValue("reason", out o) ? o as string ?? "" : "";
                        var reason = raw.Trim();
                        // A blank reason gets a default text, and a long one is cut to 200
                        // characters.
                        return reason.Length == 0 ? "It was removed from the store."
                            : reason.Length > 200 ? reason.Substring(0, 200) : reason;
                    }
                }
            }
            return null;
        }

        // カタログを取ったら一覧を差し替えて保存する。
        // 取れなかったときは、前に取ったものがあればそれを返す
        public async Task<Dictionary<string, object>> LoadCatalog()
        {
            // Returns Bridge.Fail's result for "disabled" without touching the network.
            if (!Enabled) return Bridge.Fail("disabled");
            var bytes = await Fetch("catalog.json");
            Dictionary<string, object> obj = null;
            if (bytes != null)
            {
                try { obj = json.Deserialize<Dictionary<string, object>>(Text(bytes)); } catch { }
            }
            // Any parsed object replaces the catalog, even one without "parts", which yields an
            // empty list.
            if (obj != null)
            {
                var list = new List<Dictionary<string, object>>();
                object raw;
                if (obj.TryGetValue("parts", out raw) && raw is IEnumerable)
                    foreach (var o in (IEnumerable)raw)
                    {
                        var d = o as Dictionary<string, object>;
                        if (d == null) continue;
                        object idv, shav;
                        d.TryGetValue("id", out idv); d.TryGetValue("sha256", out shav);
                        if (!PanelForm.SafeName(idv as string)) continue;
                        // An entry needs a safe id and a 64-character hash, and is left out if the
                        // current block list stops it.
                        if (!(shav is string) || ((string)shav).Length != 64) continue;
                        if (BlockReason((string)idv, (string)shav) != null) continue;
                        list.Add(d);
                    }
                // Swapped and cached together, so the next start first shows the same filtered
                // list.
                Catalog = list;
                WriteJson(CatalogFile, new Dictionary<string, object> { { "version", 1 }, { "parts", list } });
                return new Dictionary<string, object> { { "ok", true }, { "parts", list }, { "offline", false } };
            }

            // 取得できず、前に取ったものがあれば、それを返す
            if (Catalog.Count > 0)
                return new Dictionary<string, object>
                    { { "ok", true }, { "parts", Catalog }, { "offline", true } };
            // With no fetch and nothing cached, the caller gets the offline failure.
            return Bridge.Fail("offline");
        }

        /// <summary>
        /// Returns the first entry whose id matches exactly (ordinal, case-sensitive), or null if
        /// none does.
        /// </summary>
        public Dictionary<string, object> CatalogEntry(string id)
        {
            foreach (var d in Catalog)
            {
                object o;
                if (d.TryGetValue("id", out o) && (o as string) == id) return d;
            }
            return null;
        }

        // 本文のハッシュでカタログを引く。末尾の改行の有無は両方試す
        public Dictionary<string, object> EntryFor(string text)
        {
            var set = new HashSet<string>();
            set.Add(Sha256(Encoding.UTF8.GetBytes(text)));
            // Toggles one trailing "\n": "abc" is looked up as "abc" and "abc\n", and "abc\n" as
            // "abc\n" and "abc"; only a single newline is removed, so "\r\n" becomes "\r".
            set.Add(Sha256(Encoding.UTF8.GetBytes(text.EndsWith("\n") ? text.Substring(0, text.Length - 1) : text + "\n")));
            foreach (var e in Catalog)
            {
                object s;
                if (e.TryGetValue("sha256", out s) && set.Contains(s as string ?? "")) return e;
            }
            return null;
        }

        /// <summary>
        /// Read from disk on every access, so callers get a fresh copy they may change without
        /// affecting the file.
        /// </summary>
        public List<Dictionary<string, object>> Submissions { get { return ReadList(SubmissionsFile, "items"); } }

        public void Remember(Dictionary<string, object> item)
        {
            // Any earlier item with the same "number" is dropped, so a resubmission replaces the
            // old item instead of adding a duplicate; stored items without a number are kept.
            var list = Submissions.FindAll(x => { object n; return !x.TryGetValue("number", out n) || !object.Equals(n, item["number"]); });
            list.Add(item);
            // Keeps the newest 50: with 51 items, GetRange(1, 50) drops the oldest one.
            if (list.Count > 50) list = list.GetRange(list.Count - 50, 50);
            WriteJson(SubmissionsFile, new Dictionary<string, object> { { "version", 1 }, { "items", list } });
        }

        // ログインの印（トークン）の置き場所
        string AccountFile { get { return Path.Combine(dataDir, service != null && service.Host == "127.0.0.1" ? "account-demo.json" : "account.json"); } }
        /// <summary>
        /// Only a 64-hex-digit token is returned; a missing, unreadable or malformed file gives
        /// null, so signed-in calls go out without a token.
        /// </summary>
        public string Token
        {
            get
            {
                try
                {
                    if (!File.Exists(AccountFile)) return null;
                    var obj = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(AccountFile, Encoding.UTF8));
                    object t;
                    return obj != null && obj.TryGetValue("token", out t) && IsHex64(t as string)
                        ? (string)t : null;
                }
                catch { return null; }
            }
            set
            {
                try
                {
                    // Null signs out by deleting the file.
                    if (value == null)
                    {
                        if (File.Exists(AccountFile)) File.Delete(AccountFile);
                        return;
                    }
                    // Written through the temp-file swap; the getter ignores a stored value that
                    // is not 64 hex digits.
                    WriteJson(AccountFile, new Dictionary<string, object> { { "token", value } });
                }
                catch { }
            }
        }
        // ログインを始めるURL（窓口が無ければ null）
        public Uri SignInUrl(string session)
        {
            // The session is appended to the query as given.
            return service == null ? null : new Uri(service, "v1/auth/start?s=" + session);
        }

        /// <summary>
        /// Each byte becomes two hex digits, so RandomHex(16) gives 32 characters.
        /// </summary>
        public static string RandomHex(int bytes)
        {
            var b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            var sb = new StringBuilder();
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        static bool IsHex64(string s)
        {
            if (s == null || s.Length != 64) return false;
            // Uri.IsHexDigit accepts both upper- and lowercase a–f.
            foreach (var c in s) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        // 持ち主の鍵。無ければ作って保存する
        public string OwnerKey
        {
            get
            {
                try
                {
                    if (File.Exists(KeyFile))
                    {
                        // Trimmed so a trailing newline from hand editing still passes; a valid
                        // key is returned lowercased.
                        var k = File.ReadAllText(KeyFile).Trim();
                        if (IsHex64(k)) return k.ToLowerInvariant();
                    }
                }
                catch { }
                // A missing or invalid file leads to a fresh key of 32 random bytes, 64 hex
                // digits, which overwrites the bad file.
                var bytes = new byte[32];
                using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(bytes); }
                var sb = new StringBuilder();
                foreach (var b in bytes) sb.Append(b.ToString("x2"));
                var key = sb.ToString();
                try
                {
                    Directory.CreateDirectory(dataDir);
                    File.WriteAllText(KeyFile, key, new UTF8Encoding(false));
                }
                catch { }   // 保存できなくても、この回の鍵は返す
                return key;
            }
        }

        // 書出しコード: 鍵を8桁ずつ区切って書き写しやすくする
        public string RecoveryCode
        {
            get
            {
                var k = OwnerKey;
                var groups = new List<string>();
                // 64 hex digits give eight 8-digit groups, so the code is "HK1-" plus the groups
                // joined by '-', 75 characters in all.
                for (int i = 0; i < k.Length; i += 8) groups.Add(k.Substring(i, 8));
                return "HK1-" + string.Join("-", groups);
            }
        }

        // 書出しコードを読み、いま動いている鍵と置き換える（戻すのは明示の操作だけ）
        public bool Restore(string code)
        {
            var body = new StringBuilder();
            // Case, spaces and dashes are ignored: "HK1-0123abcd-..." becomes "hk10123abcd...".
            foreach (var c in (code ?? "").ToLowerInvariant())
                if (!char.IsWhiteSpace(c) && c != '-') body.Append(c);
            var h = body.ToString();
            // The prefix is stripped only after the dashes are gone, leaving the 64 hex digits
            // that IsHex64 checks.
            if (h.StartsWith("hk1")) h = h.Substring(3);
            if (!IsHex64(h)) return false;
            try
            {
                Directory.CreateDirectory(dataDir);
                // Overwrites the current key file, so the next OwnerKey read returns this key; it
                // is stored lowercase because the input was lowercased above.
                File.WriteAllText(KeyFile, h, new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }
    }
}
