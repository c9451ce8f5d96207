/*
 * Reads and drives whichever media session Windows exposes through the system media transport
 * controls. State and Command share a lazily created session manager, and both choose a session
 * through Pick. State gathers track text, timeline and control flags into a dictionary, and keeps
 * the cover art as a data URL in static fields, keyed by track. Command maps a type string to
 * play/pause, skip or seek. Errors from picking a session come back as Bridge.Fail results, and
 * every WinRT async operation goes through Wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace Mirono {
    /// <summary>
    /// The Windows System Media Transport Controls — the same session the physical
    /// media keys talk to — so Spotify / browsers / any player become controllable
    /// from playMirono.
    /// </summary>
    internal static class MediaSession {
        /// <summary>
        /// Created by Manager on first use and reused by every later call.
        /// </summary>
        private static GlobalSystemMediaTransportControlsSessionManager manager;
        /// <summary>
        /// thumbKey is the app id, title and artist of the last track whose art was read. thumbData
        /// is that art as a data URL, or null.
        /// </summary>
        private static string thumbKey; private static string thumbData;

        // Never block on the operation; poll its status and yield between checks.
        private static async Task<T> Wait<T>(Windows.Foundation.IAsyncOperation<T> op) {
            while (op.Status == Windows.Foundation.AsyncStatus.Started) await Task.Delay(10);
            // Once the operation leaves Started, any status other than Completed (such as Canceled
            // or Error) becomes an exception that names the status.
            if (op.Status != Windows.Foundation.AsyncStatus.Completed)
                throw new InvalidOperationException("media operation " + op.Status);
            return op.GetResults();
        }

        private static async Task<GlobalSystemMediaTransportControlsSessionManager> Manager() {
            // If RequestAsync fails, Wait throws and manager stays null, so the next call asks
            // again.
            if (manager == null) manager = await Wait(GlobalSystemMediaTransportControlsSessionManager.RequestAsync());
            return manager;
        }

        // Prefer an actually-playing session, else the WinRT "current" one.
        private static async Task<GlobalSystemMediaTransportControlsSession> Pick() {
            var m = await Manager();
            GlobalSystemMediaTransportControlsSession first = null;
            // The first session reporting Playing wins. Otherwise the manager's current session is
            // used, then the first listed one. The result is null only when neither exists.
            foreach (var s in m.GetSessions()) {
                if (first == null) first = s;
                var p = s.GetPlaybackInfo();
                if (p != null && p.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing) return s;
            }
            return m.GetCurrentSession() ?? first;
        }

        /// <summary>
        /// Checks the lowercased id against known players in order. For any other id it takes the
        /// text after the last '!', drops ".exe" and capitalises it: "Foo.exe" becomes "Foo", and
        /// an empty id becomes "Media".
        /// </summary>
        private static string AppName(string id) {
            string x = (id ?? "").ToLowerInvariant();
            if (x.Contains("spotify")) return "Spotify";
            if (x.Contains("chrome")) return "Chrome";
            if (x.Contains("msedge") || x.Contains("microsoftedge")) return "Edge";
            if (x.Contains("firefox")) return "Firefox";
            if (x.Contains("applemusic") || x.Contains("itunes")) return "Apple Music";
            if (x.Contains("zunemusic") || x.Contains("mediaplayer")) return "Media Player";
            if (x.Contains("amazon")) return "Amazon Music";
            if (x.Contains("tidal")) return "TIDAL";
            if (x.Contains("vlc")) return "VLC";
            int i = x.LastIndexOf('!'); string s = i >= 0 ? x.Substring(i + 1) : x;
            if (s.EndsWith(".exe")) s = s.Substring(0, s.Length - 4);
            return s.Length > 0 ? char.ToUpperInvariant(s[0]) + s.Substring(1) : "Media";
        }

        public static async Task<object> State() {
            GlobalSystemMediaTransportControlsSession s;
            try { s = await Pick(); } catch (Exception e) { return Bridge.Fail("media:" + e.Message); }
            if (s == null) return Bridge.Fail("no-media");
            GlobalSystemMediaTransportControlsSessionMediaProperties p = await Wait(s.TryGetMediaPropertiesAsync());
            GlobalSystemMediaTransportControlsSessionPlaybackInfo pb = s.GetPlaybackInfo();
            var tl = s.GetTimelineProperties();
            bool playing = pb != null && pb.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            double pos = 0, dur = 0;
            if (tl != null) {
                // Duration and position are both measured from StartTime, so they are zero-based.
                dur = (tl.EndTime - tl.StartTime).TotalSeconds;
                pos = (tl.Position - tl.StartTime).TotalSeconds;
                // Example: a position of 30 s, last updated 2 s ago while playing, reports 32 s,
                // capped at the duration. A LastUpdatedTime in year 2000 or earlier is not used.
                if (playing && tl.LastUpdatedTime.Year > 2000)                      // interpolate between SMTC updates
                    pos += Math.Max(0, (DateTimeOffset.Now - tl.LastUpdatedTime).TotalSeconds);
                if (dur > 0) pos = Math.Min(pos, dur);
            }
            string title = p != null ? (p.Title ?? "") : "";
            // An empty Artist falls back to AlbumArtist, and then to an empty string.
            string artist = p != null ? (string.IsNullOrEmpty(p.Artist) ? p.AlbumArtist : p.Artist) ?? "" : "";
            string key = s.SourceAppUserModelId + "|" + title + "|" + artist;             // cache by track
            if (key != thumbKey) {
                thumbKey = key; thumbData = null;
                // The key is stored before the read, so a failed read caches null for that track
                // and is not retried until the track changes.
                try { thumbData = p != null && p.Thumbnail != null ? await ReadThumb(p.Thumbnail) : null; } catch { }
            }
            var c = pb == null ? null : pb.Controls;
            return new Dictionary<string, object> {
                { "ok", true }, { "source", "system" },
                { "app", AppName(s.SourceAppUserModelId) }, { "title", title }, { "artist", artist },
                { "album", p != null ? (p.AlbumTitle ?? "") : "" }, { "playing", playing },
                { "position", Math.Max(0, pos) }, { "duration", Math.Max(0, dur) },
                { "thumb", thumbData },
                { "canNext", c != null && c.IsNextEnabled }, { "canPrev", c != null && c.IsPreviousEnabled },
                { "canSeek", c != null && c.IsPlaybackPositionEnabled && dur > 0 } };
        }

        private static async Task<string> ReadThumb(IRandomAccessStreamReference r) {
            var s = await Wait(r.OpenReadAsync());
            try {
                // Empty art, or art over 2 MiB, yields null instead of a data URL.
                if (s.Size == 0 || s.Size > 2 * 1024 * 1024) return null;          // don't buffer absurd art
                // Disposing the reader closes the input stream under it as well.
                using (var reader = new DataReader(s.GetInputStreamAt(0))) {
                    await Wait(reader.LoadAsync((uint)s.Size));
                    byte[] b = new byte[s.Size]; reader.ReadBytes(b);
                    // A missing content type, or one not starting with "image/", is labelled
                    // image/png.
                    string mime = string.IsNullOrEmpty(s.ContentType) ? "image/png" : s.ContentType;
                    if (!mime.StartsWith("image/", StringComparison.Ordinal)) mime = "image/png";
                    return "data:" + mime + ";base64," + Convert.ToBase64String(b);
                }
            } finally { s.Dispose(); }
        }

        public static async Task<object> Command(string type, Dictionary<string, object> extra) {
            GlobalSystemMediaTransportControlsSession s;
            try { s = await Pick(); } catch (Exception e) { return Bridge.Fail("media:" + e.Message); }
            if (s == null) return Bridge.Fail("no-media");
            bool ok = false;
            switch (type) {
                case "media.toggle": ok = await Wait(s.TryTogglePlayPauseAsync()); break;
                case "media.next": ok = await Wait(s.TrySkipNextAsync()); break;
                case "media.prev": ok = await Wait(s.TrySkipPreviousAsync()); break;
                case "media.seek": {
                        // If ratio is missing or extra is null, ratio becomes -1, which the check
                        // below rejects as bad-seek.
                        double ratio = extra != null && extra.TryGetValue("ratio", out var rv) ? Convert.ToDouble(rv) : -1;
                        var tl = s.GetTimelineProperties();
                        if (ratio < 0 || ratio > 1 || tl == null) return Bridge.Fail("bad-seek");
                        // Example: a timeline from 0 to 200 s with ratio 0.25 targets StartTime
                        // plus 50 s, expressed in ticks.
                        long ticks = tl.StartTime.Ticks + (long)((tl.EndTime - tl.StartTime).Ticks * ratio);
                        ok = await Wait(s.TryChangePlaybackPositionAsync(ticks)); break; }
                case "media.focus": return Bridge.Fail("unsupported");
                default: break;
            }
            // ok is the player's answer to the Try call. An unrecognised type skips every call and
            // reports false.
            return new Dictionary<string, object> { { "ok", ok } };
        }
    }
}
