// Stand-in for the WinRT system media session (Windows.Foundation, Windows.Media.Control,
// Windows.Storage.Streams), which does not exist on this machine. Its players are read once from
// the JSON file that MIRONO_PLAYERS names (no variable or no file: no players), and the Try*
// calls change that state in memory. Only the members that MediaSession calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation {
  public enum AsyncStatus { Started, Completed, Canceled, Error }

  public interface IAsyncOperation<TResult> {
    AsyncStatus Status { get; }
    TResult GetResults();
  }

  // Every operation here completes at once.
  internal class Done<T> : IAsyncOperation<T> {
    readonly T result;
    public Done(T result) { this.result = result; }
    public AsyncStatus Status { get { return AsyncStatus.Completed; } }
    public T GetResults() { return result; }
  }
}

namespace Windows.Storage.Streams {
  public interface IInputStream { }

  public interface IRandomAccessStreamWithContentType : IDisposable {
    ulong Size { get; }
    string ContentType { get; }
    IInputStream GetInputStreamAt(ulong position);
  }

  public interface IRandomAccessStreamReference {
    IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync();
  }

  internal class FileStreamReference : IRandomAccessStreamReference, IRandomAccessStreamWithContentType, IInputStream {
    readonly string path;
    byte[] bytes;
    internal int Offset;
    public FileStreamReference(string path, string contentType) { this.path = path; ContentType = contentType; }
    internal byte[] Bytes { get { return bytes ?? (bytes = File.ReadAllBytes(path)); } }
    public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync() {
      return new Done<IRandomAccessStreamWithContentType>(new FileStreamReference(path, ContentType));
    }
    public ulong Size { get { return (ulong)Bytes.Length; } }
    public string ContentType { get; private set; }
    /// <summary>
    /// Returns this same object with its offset moved, where WinRT returns a separate stream, so
    /// readers on one reference share the offset here.
    /// </summary>
    public IInputStream GetInputStreamAt(ulong position) { Offset = (int)position; return this; }
    public void Dispose() { bytes = null; }
  }

  // Disposing the reader closes its input stream, as in WinRT.
  public class DataReader : IDisposable {
    readonly FileStreamReference stream;
    uint loaded;
    /// <summary>
    /// Only this file's FileStreamReference is accepted, and any other input stream throws
    /// InvalidCastException. WinRT's DataReader takes any IInputStream.
    /// </summary>
    public DataReader(IInputStream inputStream) { stream = (FileStreamReference)inputStream; }
    public IAsyncOperation<uint> LoadAsync(uint count) {
      loaded = (uint)Math.Min(count, stream.Bytes.Length - stream.Offset);
      return new Done<uint>(loaded);
    }
    public void ReadBytes(byte[] value) {
      if (value.Length > loaded) throw new InvalidOperationException("not loaded");
      Array.Copy(stream.Bytes, stream.Offset, value, 0, value.Length);
      stream.Offset += value.Length; loaded -= (uint)value.Length;
    }
    public void Dispose() { stream.Dispose(); }
  }
}

namespace Windows.Media.Control {
  public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

  public class GlobalSystemMediaTransportControlsSessionManager {
    readonly List<GlobalSystemMediaTransportControlsSession> sessions = new List<GlobalSystemMediaTransportControlsSession>();
    int current = -1;

    public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() {
      var m = new GlobalSystemMediaTransportControlsSessionManager();
      string file = Environment.GetEnvironmentVariable("MIRONO_PLAYERS");
      if (!string.IsNullOrEmpty(file) && File.Exists(file)) {
        var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
        foreach (var p in (IEnumerable)d["players"])
          m.sessions.Add(new GlobalSystemMediaTransportControlsSession((Dictionary<string, object>)p, Path.GetDirectoryName(Path.GetFullPath(file))));
        object c;
        m.current = d.TryGetValue("current", out c) ? Convert.ToInt32(c) : m.sessions.Count > 0 ? 0 : -1;
      }
      return new Done<GlobalSystemMediaTransportControlsSessionManager>(m);
    }

    public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() { return sessions; }
    public GlobalSystemMediaTransportControlsSession GetCurrentSession() {
      return current >= 0 && current < sessions.Count ? sessions[current] : null;
    }
  }

  public class GlobalSystemMediaTransportControlsSession {
    class Track { public string Title, Artist, AlbumArtist, Album, Thumb, ContentType; public double Duration; }
    readonly List<Track> tracks = new List<Track>();
    readonly Dictionary<string, object> controls;
    int track;
    bool playing;
    double position;          // seconds at 'updated'
    DateTimeOffset updated = DateTimeOffset.Now;

    internal GlobalSystemMediaTransportControlsSession(Dictionary<string, object> p, string dir) {
      SourceAppUserModelId = Str(p, "app");
      foreach (Dictionary<string, object> t in (IEnumerable)p["tracks"])
        tracks.Add(new Track {
          Title = Str(t, "title"), Artist = Str(t, "artist"), AlbumArtist = Str(t, "albumArtist"), Album = Str(t, "album"),
          Duration = t.ContainsKey("duration") ? Convert.ToDouble(t["duration"]) : 0,
          Thumb = t.ContainsKey("thumbnail") ? Path.Combine(dir, Str(t, "thumbnail")) : null, ContentType = Str(t, "contentType") });
      object v;
      controls = p.TryGetValue("controls", out v) ? (Dictionary<string, object>)v : new Dictionary<string, object>();
      playing = p.TryGetValue("playing", out v) && Equals(v, true);
      if (p.TryGetValue("track", out v)) track = Convert.ToInt32(v);
      if (p.TryGetValue("position", out v)) position = Convert.ToDouble(v);
    }

    static string Str(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) ? v as string : null; }
    bool Enabled(string k) { object v; return !controls.TryGetValue(k, out v) || Equals(v, true); }
    Track Now { get { return tracks[track]; } }
    double Position {
      get { return playing ? Math.Min(Now.Duration, position + (DateTimeOffset.Now - updated).TotalSeconds) : position; }
    }
    void Set(double pos, bool play) { position = pos; playing = play; updated = DateTimeOffset.Now; }

    public string SourceAppUserModelId { get; private set; }

    public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() {
      // Only Playing or Paused is reported here, while WinRT also gives Closed, Opened, Changing
      // or Stopped as the app reports them.
      return new GlobalSystemMediaTransportControlsSessionPlaybackInfo {
        PlaybackStatus = playing ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused,
        Controls = new GlobalSystemMediaTransportControlsSessionPlaybackControls {
          IsNextEnabled = Enabled("next"), IsPreviousEnabled = Enabled("prev"), IsPlaybackPositionEnabled = Enabled("seek") } };
    }

    public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() {
      return new GlobalSystemMediaTransportControlsSessionTimelineProperties {
        StartTime = TimeSpan.Zero, EndTime = TimeSpan.FromSeconds(Now.Duration),
        Position = TimeSpan.FromSeconds(position), LastUpdatedTime = updated };
    }

    public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() {
      var t = Now;
      return new Done<GlobalSystemMediaTransportControlsSessionMediaProperties>(new GlobalSystemMediaTransportControlsSessionMediaProperties {
        Title = t.Title, Artist = t.Artist, AlbumArtist = t.AlbumArtist, AlbumTitle = t.Album,
        Thumbnail = t.Thumb == null ? null : new FileStreamReference(t.Thumb, t.ContentType) });
    }

    public IAsyncOperation<bool> TryTogglePlayPauseAsync() {
      if (!Enabled("toggle")) return new Done<bool>(false);
      Set(Position, !playing);
      return new Done<bool>(true);
    }

    public IAsyncOperation<bool> TrySkipNextAsync() { return Skip("next", 1); }
    public IAsyncOperation<bool> TrySkipPreviousAsync() { return Skip("prev", -1); }

    IAsyncOperation<bool> Skip(string control, int by) {
      if (!Enabled(control)) return new Done<bool>(false);
      // Skipping wraps around the list here, so next from the last track gives the first. In
      // WinRT, the player app alone decides what a skip does.
      track = (track + by + tracks.Count) % tracks.Count;
      Set(0, playing);
      return new Done<bool>(true);
    }

    public IAsyncOperation<bool> TryChangePlaybackPositionAsync(long requestedPlaybackPosition) {
      double s = TimeSpan.FromTicks(requestedPlaybackPosition).TotalSeconds;
      if (!Enabled("seek") || s < 0 || s > Now.Duration) return new Done<bool>(false);
      Set(s, playing);
      return new Done<bool>(true);
    }
  }

  public class GlobalSystemMediaTransportControlsSessionPlaybackInfo {
    public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal set; }
    public GlobalSystemMediaTransportControlsSessionPlaybackControls Controls { get; internal set; }
  }

  public class GlobalSystemMediaTransportControlsSessionPlaybackControls {
    public bool IsNextEnabled { get; internal set; }
    public bool IsPreviousEnabled { get; internal set; }
    public bool IsPlaybackPositionEnabled { get; internal set; }
  }

  public class GlobalSystemMediaTransportControlsSessionTimelineProperties {
    public TimeSpan StartTime { get; internal set; }
    public TimeSpan EndTime { get; internal set; }
    public TimeSpan Position { get; internal set; }
    public DateTimeOffset LastUpdatedTime { get; internal set; }
  }

  public class GlobalSystemMediaTransportControlsSessionMediaProperties {
    public string Title { get; internal set; }
    public string Artist { get; internal set; }
    public string AlbumArtist { get; internal set; }
    public string AlbumTitle { get; internal set; }
    public IRandomAccessStreamReference Thumbnail { get; internal set; }
  }
}
