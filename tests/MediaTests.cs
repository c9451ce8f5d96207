/*
 * Drives the media session from players written to a JSON file in the test folder, then checks the
 * page and the State and Command results. Each test first calls Players, which rewrites the file
 * and clears MediaSession's cached manager and thumbnail so that the next call reads the new file.
 * State and Command block on the task results and cast them to dictionaries, and the tests check
 * positions, names, thumbnails and command outcomes through those dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;
using static Mirono.Tests.App;

namespace Mirono.Tests {
  public class MediaTests {
    // Writes the stand-in's players and lets MediaSession ask for its manager again.
    static void Players(string players, int current = 0) {
      File.WriteAllText(Path.Combine(Dir, "players.json"), "{\"current\":" + current + ",\"players\":[" + players + "]}");
      // Clearing thumbKey and thumbData along with manager keeps a thumbnail cached by an earlier
      // test from being served for a new track.
      foreach (var f in new[] { "manager", "thumbKey", "thumbData" })
        typeof(MediaSession).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    /// <summary>
    /// Builds one player with two tracks. The first has an empty artist, album artist Band and,
    /// when thumb is given, that file with content type text/plain. The second has " 2" added to
    /// its title and points at big.png when thumb is given.
    /// </summary>
    static string Player(string app, string title, bool playing, double position, double duration = 200, string thumb = null, string controls = "") {
      return "{\"app\":\"" + app + "\",\"playing\":" + (playing ? "true" : "false") + ",\"position\":" + position +
        ",\"controls\":{" + controls + "},\"tracks\":[{\"title\":\"" + title + "\",\"artist\":\"\",\"albumArtist\":\"Band\",\"duration\":" + duration +
        (thumb != null ? ",\"thumbnail\":\"" + thumb + "\",\"contentType\":\"text/plain\"" : "") + "},{\"title\":\"" + title + " 2\",\"duration\":" + duration +
        (thumb != null ? ",\"thumbnail\":\"big.png\"" : "") + "}]}";
    }

    static Dictionary<string, object> State() { return (Dictionary<string, object>)MediaSession.State().Result; }
    static Dictionary<string, object> Command(string kind, Dictionary<string, object> data = null) {
      return (Dictionary<string, object>)MediaSession.Command(kind, data).Result;
    }

    [Fact]
    public void Page_PlayPause_PausesThePlayer_AndThePillSaysSo() {
      Players(Player("Spotify.exe", "Blue Hour", true, 10));
      var b = Main;
      UI(() => b.Handle("media", null));
      // Text returns the element's text as a JSON string, which is why the expected values carry
      // quotes.
      Until(() => Text(b, "mtitle") == "\"Blue Hour\"" && Text(b, "playing") == "\"Playing\"");
      Click(b, "toggle");
      Until(() => Text(b, "playing") == "\"Paused\"");
      Assert.Equal(false, State()["playing"]);
      Assert.Equal("\"Play\"", Text(b, "toggle"));
    }

    [Fact]
    public void State_PrefersPlaying_CarriesPositionOnUpToTheEnd_NamesApps() {
      // Player 0 is current but paused, so the playing one, at 199.99 of 200 seconds, must be the
      // one chosen.
      Players(Player("vlc.exe", "Current", false, 5) + "," + Player("x!player.exe", "Playing", true, 199.99), 0);
      var s = State();
      Assert.Equal("Playing", s["title"]);
      Assert.Equal("Player", s["app"]);
      Assert.Equal("Band", s["artist"]);          // album artist when the artist is empty
      Thread.Sleep(30);
      Assert.Equal(200.0, State()["position"]);    // carried on while playing, capped at the duration
      Command("media.toggle");
      Players(Player("vlc.exe", "Current", false, 5));
      Thread.Sleep(30);
      // After the toggle and the rewrite, only a paused player is left, so 30 ms later its
      // position is still 5 and has not moved on.
      Assert.Equal(5.0, State()["position"]);
      var name = typeof(MediaSession).GetMethod("AppName", BindingFlags.NonPublic | BindingFlags.Static);
      // AppName keeps the part after the last '!' and drops .exe. In these cases the first letter
      // is upper-cased, one name is mapped to another, and Media is returned when nothing is left.
      foreach (var c in new[] { "Spotify.exe|Spotify", "MSEdge|Edge", "Microsoft.ZuneMusic_8w!App|Media Player", "a!b!c.exe|C", "|Media", "!.exe|Media" }) {
        var p = c.Split('|');
        Assert.Equal(p[1], name.Invoke(null, new object[] { p[0] }));
      }
    }

    [Fact]
    public void State_ReadsTheThumbnailOncePerTrack_NoneOver2MiB() {
      File.WriteAllText(Path.Combine(Dir, "small.png"), "one");
      File.WriteAllBytes(Path.Combine(Dir, "big.png"), new byte[2 * 1024 * 1024 + 1]);
      Players(Player("vlc.exe", "Song", true, 0, 200, "small.png", "\"next\":true"));
      // The data URL says image/png even though the track's content type is text/plain.
      Assert.Equal("data:image/png;base64," + Convert.ToBase64String(new byte[] { 111, 110, 101 }), State()["thumb"]);
      File.WriteAllText(Path.Combine(Dir, "small.png"), "two");
      // The file is rewritten but the same value is expected, so the thumbnail is read once for
      // the track and then kept.
      Assert.Equal("data:image/png;base64," + Convert.ToBase64String(new byte[] { 111, 110, 101 }), State()["thumb"]);
      Assert.Equal(true, Command("media.next")["ok"]);
      var s = State();
      Assert.Equal("Song 2", s["title"]);
      // The second track's big.png is one byte over 2 MiB, so no thumbnail is given.
      Assert.Null(s["thumb"]);
    }

    [Fact]
    public void Command_SeekRules_Focus_UnknownKinds_NoMedia() {
      Players(Player("vlc.exe", "Song", false, 0, 200));
      // A seek with no data, or with a ratio outside 0 to 1, is refused.
      Assert.Equal("bad-seek", Command("media.seek")["reason"]);
      Assert.Equal("bad-seek", Command("media.seek", new Dictionary<string, object> { { "ratio", 1.5 } })["reason"]);
      Assert.Equal(true, Command("media.seek", new Dictionary<string, object> { { "ratio", 0.25 } })["ok"]);
      // A ratio of 0.25 of the 200-second duration gives position 50.
      Assert.Equal(50.0, State()["position"]);
      Assert.Equal("unsupported", Command("media.focus")["reason"]);
      Assert.Equal(false, Command("media.nope")["ok"]);
      Players(Player("vlc.exe", "Song", false, 0, 200, null, "\"next\":false"));
      Assert.Equal(false, Command("media.next")["ok"]);
      // When controls has next set to false, the command is refused and State reports canNext
      // false.
      Assert.Equal(false, State()["canNext"]);
      Players("");
      // An empty players list leaves no media for State or Command.
      Assert.Equal("no-media", State()["reason"]);
      Assert.Equal("no-media", Command("media.toggle")["reason"]);
    }
  }
}
