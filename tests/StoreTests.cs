/*
 * Exercises the Store against a local server of its own: catalog, blocklist, update check,
 * submissions, token and recovery code. Site starts a server on a free port over a fresh folder.
 * StoreAt points App at a URL only while a Store is built and then points it back at the shared
 * server, so each Store keeps the address it was built with. Each Store gets its own data folder
 * under Dir, random unless a name is given, and reusing a name reuses the saved data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using static Mirono.Tests.App;

namespace Mirono.Tests {
  public class StoreTests {
    // A store, site and gateway of its own: the stub server over a folder the test writes.
    sealed class Site {
      public readonly string Root = Path.Combine(Dir, "site-" + Guid.NewGuid().ToString("N"));
      public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
      public Site() { Directory.CreateDirectory(Root); MironoServer.Server.Start(new Uri(Url).Port, Root); }
      /// <summary>
      /// Single quotes become double quotes, so the tests can write JSON inside C# strings without
      /// escaping.
      /// </summary>
      public void Write(string file, string json) { File.WriteAllText(Path.Combine(Root, file), json.Replace('\'', '"')); }
      public void Remove(string file) { File.Delete(Path.Combine(Root, file)); }
      public Store Store(string name = null) { return StoreAt(Url, name); }
    }

    static Store StoreAt(string url, string name = null) {
      App.StoreAt(url);
      // The finally block puts App back on the shared server even if the constructor throws.
      try { return new Store(Path.Combine(Dir, name ?? Guid.NewGuid().ToString("N"))); }
      finally { App.StoreAt("http://127.0.0.1:" + Port + "/"); }
    }

    /// <summary>
    /// Returns the hex SHA-256 of the UTF-8 bytes, which is the form the catalog and blocklist
    /// entries are given here.
    /// </summary>
    static string Sha(string text) { return Store.Sha256(Encoding.UTF8.GetBytes(text)); }

    [Fact]
    public void Page_ListsTheCatalogButTheBlocked_SignsIn_Shares() {
      var b = Main;
      UI(() => b.Handle("store", null));
      Until(() => Text(b, "parts").Contains("weather"));
      Assert.Contains("clock · Clock", Text(b, "parts"));
      Assert.DoesNotContain("ticker", Text(b, "parts"));
      Click(b, "signin");
      Until(() => b.lastUrlForTest != null && Text(b, "account").Contains("Signing in"));
      new WebClient().DownloadString(b.lastUrlForTest); // the browser visits the sign-in page
      UI(() => b.Handle("store", null));
      Until(() => Text(b, "account") == "\"Signed in.\"");
      Eval(b, "document.getElementById('sharetext').value = 'A part of my own'");
      Click(b, "share");
      Until(() => Text(b, "shared").StartsWith("\"Sent as #"));
      // Substring(9) skips the nine characters of "Sent as #", leaving only the number.
      string number = Text(b, "shared").Trim('"').Substring(9);
      Assert.Contains("Submission #" + number, Text(b, "submissions"));
      Assert.Equal(number, b.store.Submissions.Last()["number"].ToString());
    }

    [Fact]
    public async Task CheckUpdate_NewerSetsTheFields_EqualClears_BadPartsDropped() {
      var site = new Site();
      var s = site.Store();
      // The windows version 999.1 is taken over the general 0.1, and the 400-character notes are
      // cut to 300.
      site.Write("version.json", "{'version':'0.1','windows':'999.1','notes':'" + new string('n', 400) + "','windowsZip':'downloads/m.zip','windowsSha256':'" + new string('A', 64) + "'}");
      await s.CheckUpdate();
      Assert.Equal("999.1", s.LatestVersion);
      Assert.Equal(300, s.LatestNotes.Length);
      Assert.Equal("downloads/m.zip", s.LatestZip);
      // The upper-case hash comes back in lower case.
      Assert.Equal(new string('a', 64), s.LatestSha256);
      site.Write("version.json", "{'version':'999.2','windowsZip':'downloads/../m.zip','windowsSha256':'abc'}");
      await s.CheckUpdate();
      Assert.Equal("999.2", s.LatestVersion);
      // A zip path containing '..' and a hash shorter than 64 digits are both dropped, while the
      // newer version is still kept.
      Assert.Null(s.LatestZip);
      Assert.Null(s.LatestSha256);
      site.Write("version.json", "{'version':'1.0.0'}"); // Mirono's own version
      await s.CheckUpdate();
      // A version equal to the running one is not newer, so the fields are cleared.
      Assert.Null(s.LatestVersion);
    }

    [Fact]
    public async Task Blocklist_DropsUnsafeIds_ChangedOnlyOnAChange_KeptWhenAFetchFails() {
      var site = new Site();
      var s = site.Store();
      int changed = 0;
      s.Changed += () => changed++;
      // The four entries: any has no hash and blocks every copy; one blocks only the matching hash
      // and has a blank reason; long has a 300-character reason; bad/id has an unsafe id.
      site.Write("blocklist.json", "{'parts':[{'id':'any'},{'id':'one','sha256':'" + Sha("x") + "','reason':'  '},{'id':'long','reason':'" + new string('r', 300) + "'},{'id':'bad/id'}]}");
      await s.RefreshBlocklist();
      await s.RefreshBlocklist();
      // Refreshing twice with the same list raises Changed only once.
      Assert.Equal(1, changed);
      site.Remove("blocklist.json");
      await s.RefreshBlocklist();
      // A failed fetch keeps the old list and raises nothing.
      Assert.Equal(1, changed);
      // A missing or blank reason becomes the default text.
      Assert.Equal("It was removed from the store.", s.BlockReason("any", "whatever"));
      Assert.Equal("It was removed from the store.", s.BlockReason("one", Sha("x")));
      Assert.Null(s.BlockReason("one", Sha("y")));
      // Reasons are cut to 200 characters.
      Assert.Equal(200, s.BlockReason("long", "").Length);
      Assert.Null(s.BlockReason("bad/id", ""));
    }

    [Fact]
    public async Task Catalog_SavedListWhenOffline_DisabledWithoutARepo() {
      var site = new Site();
      string name = Guid.NewGuid().ToString("N");
      // Only ok survives: short has a two-digit hash, and ../x has an id that is a path.
      site.Write("catalog.json", "{'parts':[{'id':'ok','sha256':'" + Sha("a") + "'},{'id':'short','sha256':'ab'},{'id':'../x','sha256':'" + Sha("b") + "'}]}");
      Assert.Equal(new[] { "ok" }, ((List<Dictionary<string, object>>)(await site.Store(name).LoadCatalog())["parts"]).Select(p => p["id"]));
      site.Remove("catalog.json");
      // The same name means the same data folder, so the list saved by the first load is served
      // with offline set to true.
      var offline = await site.Store(name).LoadCatalog();
      Assert.Equal(true, offline["offline"]);
      Assert.Single((List<Dictionary<string, object>>)offline["parts"]);
      // A new folder has nothing saved, so the failure is reported as offline.
      Assert.Equal("offline", (await site.Store().LoadCatalog())["reason"]);
      Env("MIRONO_STORE_REPO", "not a repo");
      // A store repo setting that is not a repo turns the catalog off. The finally block clears
      // the variable so other tests are not affected.
      try { Assert.Equal("disabled", (await site.Store().LoadCatalog())["reason"]); }
      finally { Env("MIRONO_STORE_REPO", null); }
    }

    [Fact]
    public async Task EntryFor_TriesTheTextWithAndWithoutOneNewline() {
      var site = new Site();
      var s = site.Store();
      site.Write("catalog.json", "{'parts':[{'id':'p','sha256':'" + Sha("abc\n") + "'}]}");
      await s.LoadCatalog();
      // The entry was hashed with one trailing newline. EntryFor finds it from the text with or
      // without that newline, but a CRLF ending does not match.
      Assert.NotNull(s.EntryFor("abc"));
      Assert.NotNull(s.EntryFor("abc\n"));
      Assert.Null(s.EntryFor("abc\r\n"));
    }

    [Fact]
    public void Submissions_KeepTheNewest50_AnEqualNumberReplaced_InDemoFiles() {
      var s = StoreAt("http://127.0.0.1:" + Port + "/", "demo");
      // Fifty-one numbered submissions go over the limit of 50, so number 1 drops out.
      for (int i = 1; i <= 51; i++) s.Remember(new Dictionary<string, object> { { "number", i } });
      s.Remember(new Dictionary<string, object> { { "number", 10 }, { "again", true } });
      var items = s.Submissions;
      Assert.Equal(50, items.Count);
      Assert.Equal(2, items[0]["number"]);
      // Number 10, sent again, replaces the old entry and moves to the end, keeping the count at
      // 50.
      Assert.Equal(true, items.Last()["again"]);
      s.Token = new string('f', 64);
      var files = Directory.GetFiles(Path.Combine(Dir, "demo")).Select(Path.GetFileName).OrderBy(f => f);
      // Setting the token writes the account file. With the name demo, both files carry the -demo
      // suffix, and nothing else is in the folder.
      Assert.Equal(new[] { "account-demo.json", "submissions-demo.json" }, files);
    }

    [Fact]
    public void Token_Needs64HexDigits_SignOutDeletesIt() {
      var s = StoreAt("https://gateway.example/");
      // Three characters are not 64 hex digits, so the token is refused and stays null.
      s.Token = "abc";
      Assert.Null(s.Token);
      s.Token = new string('A', 64);
      // Upper-case hex is accepted and kept as given.
      Assert.Equal(new string('A', 64), s.Token);
      // Setting null signs out and removes the token.
      s.Token = null;
      Assert.Null(s.Token);
    }

    [Fact]
    public void RecoveryCode_RestoresTheKeyElsewhere_BadCodesRefused() {
      var a = StoreAt("https://gateway.example/");
      var b = StoreAt("https://gateway.example/");
      string code = a.RecoveryCode;
      // The code is HK1 followed by eight dash-separated groups of eight lower-case hex digits.
      Assert.Matches("^HK1(-[0-9a-f]{8}){8}$", code);
      Assert.NotEqual(a.OwnerKey, b.OwnerKey);
      // Upper case, spaces around the dashes and surrounding whitespace are all accepted, and a's
      // key moves to b.
      Assert.True(b.Restore(" " + code.ToUpperInvariant().Replace("-", " - ") + "\n"));
      Assert.Equal(a.OwnerKey, b.OwnerKey);
      foreach (var bad in new[] { null, "", "HK1-1234", code + "0", code.Replace('a', 'g') })
        Assert.False(b.Restore(bad));
      // Refused codes leave the restored key as it was.
      Assert.Equal(a.OwnerKey, b.OwnerKey);
    }
  }
}
