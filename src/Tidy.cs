/*
 * Hides everything except meeting windows while a session is active. Apply can cover every screen
 * with a curtain form, minimize each candidate window that is not a meeting or kept app, and
 * switch the taskbar to auto-hide, saving the handles and the previous taskbar state to a JSON
 * file before it changes anything. While active, a 60 ms timer minimizes listed windows again if
 * they reappear, unless recent user input or a repeat limit says to leave them, and an hourly
 * timer raises RemindDue. Restore undoes all three steps and deletes the file; RecoverOnStartup
 * replays a leftover file, and Apps and PickerApps describe running apps for a chooser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Collections = System.Collections;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Mirono
{
    // 見えてる作業中
    // 1. カバー：会議以外の各画面を塗る（会議の画面だけ見える）
    // 2. 窓しまう：会議アプリ以外の窓を最小化
    // 3. タスクバー自動格納
    // 戻すとき：最小化した窓を出し、前にあったタスクバーの状態へ
    internal class Tidy
    {
        /// <summary>
        /// Auto-hide bit in the taskbar state that ABM_GETSTATE returns and ABM_SETSTATE takes;
        /// other bits are kept by OR-ing this one in.
        /// </summary>
        const int ABS_AUTOHIDE = 0x1;
        // 会議アプリは自動では隠さない（選択肢の中には出す）
        static readonly HashSet<string> MeetingApps =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                "ms-teams", "teams", "zoom", "webex", "ciscocollabhost",
                "ciscowebexstart", "atmgr", "webexmta", "msteams"
            };

        /// <summary>
        /// Reads and writes the recovery file; Serialize turns the List&lt;long&gt; of handles into
        /// a JSON array that RecoverOnStartup reads back as an enumerable of numbers.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Recovery file. It exists only between Apply and Restore, so finding it at startup means
        /// the last session never restored.
        /// </summary>
        readonly string stateFile;
        /// <summary>
        /// One curtain per screen, filled in Apply and closed in Restore; Status reports the cover
        /// as on while the list is non-empty.
        /// </summary>
        readonly List<CurtainForm> curtains = new List<CurtainForm>();
        /// <summary>
        /// One-shot reminder: Apply restarts it, and its Tick stops it before raising RemindDue, so
        /// it fires at most once per session after an hour.
        /// </summary>
        readonly Timer remind = new Timer { Interval = 60 * 60 * 1000 };
        /// <summary>
        /// Handles are stored as long so they serialize to JSON and match the saved file; the list
        /// is replaced, not cleared, on each Apply, Restore and recovery.
        /// </summary>
        List<long> minimized = new List<long>();
        /// <summary>
        /// Taskbar state from before Apply, or -1 when the taskbar was not touched (option off, or
        /// auto-hide already set); Restore writes it back only when it is 0 or more.
        /// </summary>
        int taskbarPrev = -1;
        public bool Active { get; private set; }
        /// <summary>
        /// Set from outside; EnumCandidates(true) skips it, so it is never minimized, and it gets
        /// focus back after Restore and after a re-hide that stole the foreground.
        /// </summary>
        public IntPtr KeepWindow = IntPtr.Zero;   // 「最前面へ」で直前に作業していた窓
        /// <summary>
        /// Process names the caller asked to keep; Apply rebuilds the set from its options each
        /// time.
        /// </summary>
        HashSet<string> keepApps =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase); // これだけ残す（ワンクリックで残る窓）
        public event Action Changed;     // 表示を更新させる
        public event Action RemindDue;   // 決めた時間が過ぎた
        /// <summary>
        /// Polls every 60 ms while a session with minimized windows is active; the handler stops it
        /// once Active is false.
        /// </summary>
        private readonly Timer watch = new Timer { Interval = 60 };
        /// <summary>
        /// Reset by StartWatch; once a handle is added here, WatchTick leaves that window alone for
        /// the rest of the session.
        /// </summary>
        HashSet<long> userShown = new HashSet<long>();             // この回に本人が出した窓（以後しまわない）
        /// <summary>
        /// Per handle, the GetTickCount64 times of recent re-hides, used to cap re-hiding at 5
        /// within 3 seconds.
        /// </summary>
        readonly Dictionary<long, List<ulong>> rehides = new Dictionary<long, List<ulong>>(); // 再度しまった時刻（暴れは諦める）
        /// <summary>
        /// Milliseconds: an input at most this long ago, or a press of Alt, a Windows key or a
        /// click on the taskbar within it, marks a reappearing window as one the user brought back.
        /// </summary>
        const ulong UserWindow = 1500;       // キーかタスクバーを触ったあと、この間は本人の操作

        public Tidy(string dataDir)
        {
            stateFile = Path.Combine(dataDir, "tidy-state.json");
            // The Active check skips the event if a Restore raced with a tick already queued.
            remind.Tick += (s, e) => { remind.Stop(); if (Active && RemindDue != null) RemindDue(); };
        }

        /// <summary>
        /// Snapshot for the caller: "minutes" counts whole minutes since Apply, "windows" is how
        /// many handles are held for restore, "taskbar" is whether a previous state is saved.
        /// </summary>
        public Dictionary<string, object> Status()
        {
            return new Dictionary<string, object> {
                {"ok", true}, {"active", Active},
                {"minutes", Active ? (int)(DateTime.Now - since).TotalMinutes : 0},
                {"cover", curtains.Count > 0},
                {"windows", minimized.Count},
                {"taskbar", taskbarPrev >= 0},
                {"picker", true},
            };
        }

        /// <summary>
        /// Only a boxed boolean true counts; strings such as "true", numbers and a null dictionary
        /// all read as false.
        /// </summary>
        static bool Flag(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && Equals(v, true);
        }

        DateTime since;

        public Dictionary<string, object> Apply(Dictionary<string, object> opt)
        {
            // A second Apply while active changes nothing and only reports the current status.
            if (Active) return Status();
            bool cover = Flag(opt, "cover"), windows = Flag(opt, "windows"), taskbar = Flag(opt, "taskbar");
            // At least one of cover, windows or taskbar must be set, or no state is written.
            if (!cover && !windows && !taskbar) return Bridge.Fail("nothing");
            keepApps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            object keepObj;
            // A string is itself an IEnumerable of characters, so it is excluded to avoid treating
            // "zoom" as the letters z, o, o, m.
            if (opt.TryGetValue("keepApps", out keepObj) && keepObj is Collections.IEnumerable && !(keepObj is string))
                foreach (var o in (Collections.IEnumerable)keepObj)
                    if (o is string) keepApps.Add((string)o);

            // The windows and the taskbar state are read before anything changes, so the saved
            // file holds the true pre-session state.
            var list = windows ? FindWindowsToMinimize() : new List<IntPtr>();
            int tb = taskbar ? GetTaskbarState() : -1;
            // If auto-hide was already on, tb becomes -1 so Restore will not touch a taskbar the
            // user had set up that way.
            if (taskbar && (tb & ABS_AUTOHIDE) != 0) tb = -1; // すでに格納中なら触らない
            minimized = new List<long>();
            foreach (var h in list) minimized.Add(h.ToInt64());
            taskbarPrev = tb;
            since = DateTime.Now;
            // The state is saved before any window is minimized; if the process dies mid-Apply,
            // RecoverOnStartup still has what it needs to undo the changes.
            SaveState();

            // カーテンを先に出す（しまう間も下に画面が見えないように）
            if (cover)
            {
                Color color = Color.FromArgb(31, 41, 55);
                object c;
                // An unparsable color string is ignored and the default color stays.
                if (opt.TryGetValue("color", out c) && c is string)
                    try { color = ColorTranslator.FromHtml((string)c); } catch {}
                // Each screen gets its own curtain sized to its full bounds, taskbar area
                // included.
                foreach (var scr in Screen.AllScreens)
                {
                    var cur = new CurtainForm(color);
                    cur.Cover(scr.Bounds);
                    curtains.Add(cur);
                }
            }
            // Command 7 minimizes without activating, so the curtain or the current window keeps
            // focus; the async form does not wait on a window that is not responding.
            foreach (var h in list) ShowWindowAsync(h, 7);
            // Sets the auto-hide bit and keeps the rest of the saved state, so Restore can put
            // back exactly the earlier value.
            if (taskbarPrev >= 0) SetTaskbarState(taskbarPrev | ABS_AUTOHIDE);
            Active = true;
            // The watch runs only when something was minimized; with cover or taskbar alone there
            // is nothing to guard.
            if (list.Count > 0) StartWatch();   // 本人が出した窓は戻さない
            // Stopping before starting resets the hour, so the reminder counts from this Apply.
            remind.Stop();
            remind.Start();
            if (Changed != null) Changed();
            return Status();
        }

        public Dictionary<string, object> Restore()
        {
            if (!Active) return Status();
            // The watch stops first, so it cannot minimize windows again while they are being
            // restored.
            StopWatch();
            // Each curtain is closed and disposed on its own; one failure does not stop the others
            // or leave the list uncleared.
            foreach (var cur in curtains) { try { cur.Close(); cur.Dispose(); } catch {} }
            curtains.Clear();
            int failed = RestoreWindowsAndTaskbar();
            Active = false;
            remind.Stop();
            // Removing the file marks the session as cleanly ended, so the next start recovers
            // nothing.
            try { File.Delete(stateFile); } catch {}
            if (Changed != null) Changed();
            var r = Status();
            r["failed"] = failed;        // 戻らなかった窓の数
            return r;
        }

        /// <summary>
        /// Shared by Restore and RecoverOnStartup: restores each held window that still exists and
        /// is still minimized, then writes the taskbar back, and returns how many stayed minimized.
        /// </summary>
        int RestoreWindowsAndTaskbar()
        {
            int failed = 0;
            // EnumWindows lists windows from top to bottom, so walking the list backwards shows
            // the topmost window last, where it ends up in front again.
            for (int i = minimized.Count - 1; i >= 0; i--)
            {
                var h = new IntPtr(minimized[i]);
                // Windows that have closed, or that the user already restored, are skipped and not
                // counted as failed.
                if (IsWindow(h) && IsIconic(h))
                {
                    // Command 9 restores a minimized window to its earlier size and position; the
                    // synchronous call is used so IsIconic can be checked right after.
                    ShowWindow(h, 9);
                    if (IsIconic(h)) failed++;   // ShowWindow の戻りは見ていないので、確かめて数える
                }
            }
            // 本人の窓にフォーカスを戻す（クリック直後の窓が前に出たまま静かにならないように）
            if (KeepWindow != IntPtr.Zero && IsWindow(KeepWindow))
                Native.SetForegroundWindow(KeepWindow);
            // Cleared so a later Status reports 0 windows and no handle is restored twice.
            minimized = new List<long>();
            if (taskbarPrev >= 0) SetTaskbarState(taskbarPrev);
            taskbarPrev = -1;
            return failed;
        }

        /// <summary>
        /// Returns true whenever a leftover file existed, even if it could not be read; the file is
        /// deleted in both cases so a damaged file cannot cause a retry on every start.
        /// </summary>
        public bool RecoverOnStartup()
        {
            if (!File.Exists(stateFile)) return false;
            try
            {
                var d = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(stateFile, Encoding.UTF8));
                object v;
                // The taskbar state is restored even when the handles are dropped, since it does
                // not depend on the boot session.
                taskbarPrev = d.TryGetValue("taskbarPrev", out v) ? Convert.ToInt32(v) : -1;
                minimized = new List<long>();
                // The saved boot time must match the current one within 10 seconds; window handles
                // from before a reboot could now name unrelated windows, so only the taskbar is
                // restored in that case.
                long boot = d.TryGetValue("boot", out v) ? Convert.ToInt64(v) : 0;
                if (Math.Abs(boot - BootSeconds()) <= 10 && d.TryGetValue("windows", out v) && v is Collections.IEnumerable)
                    foreach (var o in (Collections.IEnumerable)v)
                        minimized.Add(Convert.ToInt64(o));
                RestoreWindowsAndTaskbar();
            }
            catch {}
            try { File.Delete(stateFile); } catch {}
            return true; // ファイルだけ残っていたら欠けていたので消す
        }

        /// <summary>
        /// Write failures are ignored; the session still runs, only without crash recovery.
        /// </summary>
        void SaveState()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(stateFile));
                var d = new Dictionary<string, object> {
                    {"since", since.ToString("o")},
                    {"boot", BootSeconds()},
                    {"taskbarPrev", taskbarPrev},
                    {"windows", minimized},
                };
                File.WriteAllText(stateFile, json.Serialize(d), Encoding.UTF8);
            }
            catch {}
        }

        /// <summary>
        /// Current Unix time minus system uptime gives the boot moment in epoch seconds; it stays
        /// the same during one boot, so it works as a session stamp. Example: at Unix time 1000000
        /// with uptime 3600000 ms the result is 996400.
        /// </summary>
        static long BootSeconds()
        {
            return (long)((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds - GetTickCount64() / 1000.0);
        }

        // 窓のプロセス名
        static string ProcessNameOf(IntPtr h)
        {
            uint pid;
            GetWindowThreadProcessId(h, out pid);
            // A window whose process has exited or cannot be opened gets "", which callers treat
            // as unknown and skip.
            try { using (var p = Process.GetProcessById((int)pid)) return p.ProcessName; }
            catch { return ""; }
        }

        public static bool IsMeetingApp(string name)
        {
            // A null name is treated as empty, which is never in the set.
            return MeetingApps.Contains(name ?? "");
        }

        // いま開いているアプリの名前（会議アプリには meeting を付ける）
        public Dictionary<string, object> Apps()
        {
            // Keyed by process name so each app appears once, even with several windows.
            var map = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            var apps = new List<Dictionary<string, object>>();
            foreach (var h in EnumCandidates(false))
            {
                var app = ProcessNameOf(h);
                if (app.Length == 0 || map.ContainsKey(app)) continue;
                string name = "";
                // FileDescription is preferred as a readable name; it can fail for elevated or
                // protected processes, in which case the process name is used.
                try { using (var p = Process.GetProcessById(ProcessId(h))) name = p.MainModule.FileVersionInfo.FileDescription; }
                catch {}
                if (string.IsNullOrWhiteSpace(name)) name = app;
                name = name.Trim();
                // Some descriptions are just the executable name, so a trailing ".exe" is removed;
                // for example "notepad.exe" becomes "notepad".
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
                var d = new Dictionary<string, object> { {"app", app}, {"name", name.Trim()}, {"meeting", IsMeetingApp(app)} };
                map[app] = d;
                apps.Add(d);
            }
            return new Dictionary<string, object> { {"ok", true}, {"apps", apps} };
        }

        static int ProcessId(IntPtr h)
        {
            uint pid;
            GetWindowThreadProcessId(h, out pid);
            return (int)pid;
        }

        // 「最前面へ」の選択肢：アプリごとに（同じアプリの別窓はまとめて1つ）を一覧に出す
        public List<Dictionary<string, object>> PickerApps(IntPtr current)
        {
            // The current window's app is marked "current" in the result; an IntPtr.Zero handle
            // matches no app.
            string curApp = current == IntPtr.Zero ? "" : ProcessNameOf(current);
            // アプリごとに窓を集める（いま作業している窓を代表にする）
            var order = new List<string>();
            // Groups windows by process name, and order keeps the order in which each app first
            // appeared, which is EnumWindows' top-to-bottom order.
            var groups = new Dictionary<string, List<IntPtr>>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in EnumCandidates(false))
            {
                string app = ProcessNameOf(h);
                if (app.Length == 0) continue;
                if (!groups.ContainsKey(app)) { groups[app] = new List<IntPtr>(); order.Add(app); }
                groups[app].Add(h);
            }
            // Apps enumerates windows again just to get display names; an app missing from it
            // falls back to its process name.
            var info = Apps();
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var x in (List<Dictionary<string, object>>)info["apps"]) names[(string)x["app"]] = (string)x["name"];
            var list = new List<Dictionary<string, object>>();
            foreach (var app in order)
            {
                var ws = groups[app];
                // The representative defaults to the first window and is replaced by the one with
                // the largest area; windows whose rectangle cannot be read are skipped.
                IntPtr rep = ws[0];
                long best = -1;
                foreach (var h in ws)
                {
                    RECT rc;
                    if (!GetWindowRect(h, out rc)) continue;
                    long a = (long)(rc.Right - rc.Left) * (rc.Bottom - rc.Top);
                    if (a > best) { best = a; rep = h; }
                }
                // The window in front wins over the largest one, so the thumbnail and title show
                // what the user was working on.
                foreach (var h in ws) if (h == current) rep = h; // いま前にある窓を代表に
                var sb = new StringBuilder(256);
                GetWindowText(rep, sb, sb.Capacity);
                string name;
                if (!names.TryGetValue(app, out name)) name = app;
                var d = new Dictionary<string, object> {
                    {"app", app}, {"name", name}, {"title", sb.ToString()},
                    {"windows", ws.Count}, {"meeting", IsMeetingApp(app)},
                    {"current", string.Equals(app, curApp, StringComparison.OrdinalIgnoreCase)},
                };
                var thumb = Thumb(rep);
                if (thumb != null) d["thumb"] = thumb;   // 窓の中身。印刷できない窓（GPU/黒）は出さない
                var icon = IconOf(rep);
                if (icon != null) d["icon"] = icon;
                list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// Returns the executable's icon as a PNG data URI, or null when the process or its module
        /// cannot be opened.
        /// </summary>
        static string IconOf(IntPtr h)
        {
            try
            {
                using (var p = Process.GetProcessById(ProcessId(h)))
                using (var icon = Icon.ExtractAssociatedIcon(p.MainModule.FileName))
                using (var bmp = icon.ToBitmap())
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
            catch { return null; }
        }

        // 窓の中身のキャプチャ（次に戻す窓を顔で選べるように）
        static string Thumb(IntPtr h)
        {
            try
            {
                // Hung windows are skipped because PrintWindow would wait on them and block the
                // caller.
                if (IsHungAppWindow(h)) return null; // PrintWindow が止まったままになる（落ちている窓）
                RECT rc;
                if (!GetWindowRect(h, out rc)) return null;
                RECT dr;
                // Attribute 9 returns the visible frame without the drop shadow; if it fails, the
                // full window rectangle is used.
                if (DwmGetWindowAttribute(h, 9 /*DWMWA_EXTENDED_FRAME_BOUNDS*/, out dr, Marshal.SizeOf(typeof(RECT))) != 0) dr = rc;
                int w = rc.Right - rc.Left, hh = rc.Bottom - rc.Top;
                // Tiny windows (under 80×60) and sizes over 16000 are skipped before any bitmap is
                // allocated.
                if (w < 80 || hh < 60 || w > 16000 || hh > 16000) return null; // 1px の印などでエラーの内部例外が重くなったのを避ける
                using (var full = new Bitmap(w, hh))
                {
                    using (var g = Graphics.FromImage(full))
                    {
                        IntPtr dc = g.GetHdc();
                        // Flag 2 asks for the full rendered content; the device context is
                        // released before returning, whatever the result.
                        bool ok = PrintWindow(h, dc, 2 /*PW_RENDERFULLCONTENT*/);
                        g.ReleaseHdc(dc);
                        if (!ok) return null; // ハードウェア加速の窓・DRM窓は黒いだけ
                    }
                    // 影（透明のふち）を切って、窓だけに近い比率で看板の窓片ほどの大きさにする
                    var src = new Rectangle(dr.Left - rc.Left, dr.Top - rc.Top, dr.Right - dr.Left, dr.Bottom - dr.Top);
                    src.Intersect(new Rectangle(0, 0, w, hh));
                    if (src.Width < 40 || src.Height < 40) src = new Rectangle(0, 0, w, hh);
                    // Fits the crop within 480×320 and keeps its aspect ratio. Example: 1920×1080
                    // gives 480×270; a 1000×2000 crop first gives height 960, so it is capped at
                    // 320 with width 1000·320/2000 = 160.
                    int tw = 480, th = (int)((long)src.Height * tw / src.Width);
                    if (th > 320) { th = 320; tw = (int)((long)src.Width * th / src.Height); }
                    using (var small = new Bitmap(tw, th))
                    {
                        using (var g = Graphics.FromImage(small))
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.DrawImage(full, new Rectangle(0, 0, tw, th), src, GraphicsUnit.Pixel);
                        }
                        // Captures that come back black are dropped so the picker shows just name
                        // and icon instead of an empty tile.
                        if (MostlyBlack(small)) return null;
                        return "data:image/jpeg;base64," + Convert.ToBase64String(OverlayForm.Jpeg(small, 72));
                    }
                }
            }
            catch { return null; }
        }

        // 5x5 の標本で極端に暗いかを見る（明るい標本が1つだけなら黒とみなす）
        static bool MostlyBlack(Bitmap b)
        {
            // Samples a 5×5 grid at 1/6 to 5/6 of width and height, so the edges are never
            // sampled.
            int dark = 0, total = 0;
            for (int j = 1; j < 6; j++)
                for (int i = 1; i < 6; i++)
                {
                    var px = b.GetPixel(b.Width * i / 6, b.Height * j / 6);
                    total++;
                    // Sums R+G+B below 24 count as dark; for example (7,7,7) sums to 21 and is
                    // dark.
                    if (px.R + px.G + px.B < 24) dark++;
                }
            // With 25 samples, 24 or more dark counts as black, so a single bright pixel such as a
            // cursor does not save it.
            return dark >= total - 1;
        }

        // しまう窓（会議アプリと、残すと言われた窓は残す）
        List<IntPtr> FindWindowsToMinimize()
        {
            var list = new List<IntPtr>();
            foreach (var h in EnumCandidates(true))
            {
                var app = ProcessNameOf(h);
                // Meeting apps are never minimized, whatever keepApps holds.
                if (IsMeetingApp(app) || keepApps.Contains(app)) continue;
                list.Add(h);
            }
            return list;
        }

        // しまう・残す・一覧に出す候補（タスクリストに出る窓）
        List<IntPtr> EnumCandidates(bool skipKeepWindow)
        {
            // Keeps only visible, non-minimized, titled, unowned, non-tool windows from other
            // processes that are not cloaked and not shell desktop or taskbar windows.
            var list = new List<IntPtr>();
            uint me = (uint)Process.GetCurrentProcess().Id;
            EnumWindows((h, l) => {
                // Only Apply passes true; the lists for the picker include KeepWindow so the user
                // can see it.
                if (skipKeepWindow && h == KeepWindow) return true;
                // Already minimized windows are left out, so Restore never un-minimizes a window
                // the user had minimized before Apply.
                if (!IsWindowVisible(h) || IsIconic(h)) return true;
                if (GetWindowTextLength(h) == 0) return true;
                if (GetWindow(h, 4 /*GW_OWNER*/) != IntPtr.Zero) return true; // ダイアログ等の子窓
                long ex = GetWindowLongPtr(h, -20 /*GWL_EXSTYLE*/).ToInt64();
                if ((ex & 0x80 /*WS_EX_TOOLWINDOW*/) != 0) return true;          // タスクバーに出ないツール窓
                uint pid;
                GetWindowThreadProcessId(h, out pid);
                // The program's own windows, the curtains included, are never minimized or listed.
                if (pid == me) return true;
                int cloaked = 0;
                // Attribute 14 is read into an int; if the call fails, the value stays 0 and the
                // window counts as not cloaked.
                DwmGetWindowAttribute(h, 14 /*DWMWA_CLOAKED*/, out cloaked, 4);
                if (cloaked != 0) return true; // 別の仮想デスクトップにある窓（触らない）
                var sb = new StringBuilder(64);
                GetClassName(h, sb, sb.Capacity);
                var cls = sb.ToString();
                // Desktop and taskbar shell windows are excluded, so the desktop and the taskbars
                // are never minimized.
                if (cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd"
                    || cls == "Shell_SecondaryTrayWnd") return true;
                list.Add(h);
                return true;
            }, IntPtr.Zero);
            return list;
        }

        // ---------- タスクバー（ABM_GETSTATE / ABM_SETSTATE・触らせていただく） ----------

        [StructLayout(LayoutKind.Sequential)]
        struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Layout follows the shell's APPBARDATA; cbSize must hold the marshaled size or the call
        /// is rejected.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uCallbackMessage;
            public uint uEdge;
            public RECT rc;
            public IntPtr lParam;
        }

        static int GetTaskbarState()
        {
            var abd = new APPBARDATA();
            abd.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
            // Message 4 returns the state bits, including the auto-hide bit.
            return SHAppBarMessage(4 /*ABM_GETSTATE*/, ref abd).ToInt32();
        }

        static void SetTaskbarState(int state)
        {
            var abd = new APPBARDATA();
            abd.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
            // Message 10 sets the state given in lParam on the main taskbar window.
            abd.hWnd = FindWindow("Shell_TrayWnd", null);
            abd.lParam = new IntPtr(state);
            SHAppBarMessage(10 /*ABM_SETSTATE*/, ref abd);
        }

        // ---------- 戻るまで見る（本人が出した窓はそのままにする） ----------

        [StructLayout(LayoutKind.Sequential)]
        struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        void StartWatch()
        {
            // Each session starts fresh: no window counts as shown by the user and no re-hide
            // history carries over.
            userShown = new HashSet<long>();
            rehides.Clear();
            lastUserAct = 0;
            // Removing before adding keeps the handler attached once, even after several
            // Apply/Restore cycles.
            watch.Tick -= WatchTick;
            watch.Tick += WatchTick;
            watch.Start();
        }

        void StopWatch()
        {
            watch.Stop();
        }

        static bool Down(int vk)
        {
            // Checks the high bit, which is set while the key or button is held down at the moment
            // of the call.
            return (GetAsyncKeyState(vk) & 0x8000) != 0;
        }

        /// <summary>
        /// Milliseconds since the last keyboard or mouse input anywhere, or ulong.MaxValue when it
        /// cannot be read, which never counts as recent.
        /// </summary>
        static ulong MsSinceInput()
        {
            var li = new LASTINPUTINFO();
            li.cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO));
            if (!GetLastInputInfo(ref li)) return ulong.MaxValue;
            // Both values are 32-bit tick counts, so the unsigned subtraction still gives the
            // right gap when the counter wraps.
            return GetTickCount() - li.dwTime;
        }

        // ---------- 選ぶ窓を間違えない ----------

        // 今さっきの本人の操作（キー・クリック）の時刻（ミリ秒・64bit の区切り）
        ulong lastUserAct;

        /// <summary>
        /// True when the cursor is over a taskbar, a taskbar thumbnail preview or a shell popup,
        /// judged by the class of the window under the cursor.
        /// </summary>
        static bool OnTaskbar()
        {
            Point p;
            if (!GetCursorPos(out p)) return false;
            // Flag 2 gives the root window, so a button inside the taskbar still reports the
            // taskbar's class.
            var root = GetAncestor(WindowFromPoint(p), 2 /*GA_ROOT*/);
            var sb = new StringBuilder(64);
            GetClassName(root, sb, sb.Capacity);
            var cls = sb.ToString();
            return cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd"
                || cls == "TaskListThumbnailWnd" || cls == "XamlExplorerHostIslandWindow"
                || cls == "Windows.UI.Core.CoreWindow"; // プレビュー等
        }

        void WatchTick(object s, EventArgs e)
        {
            // Stops itself if the session ended outside Restore, so a timer tick never acts on
            // stale handles.
            if (!Active) { watch.Stop(); return; }
            ulong now = GetTickCount64();
            // 本人が操作したとき（キー・クリック・タスクバーに触れている）は窓を戻さない
            if (Down(0x12) || Down(0x5B) || Down(0x5C) || (Down(0x01) && OnTaskbar()))
                lastUserAct = now;
            foreach (var v in minimized)
            {
                // Windows the user brought back earlier are left alone.
                if (userShown.Contains(v)) continue;
                var h = new IntPtr(v);
                // Only windows that are open, visible and not minimized need action; closed
                // handles are skipped and not removed.
                if (!IsWindow(h) || IsIconic(h) || !IsWindowVisible(h)) continue;
                // 本人: Alt+Tab・時計などタスクバーに触れて出した窓（触れた直後）
                if ((lastUserAct != 0 && now - lastUserAct <= UserWindow)
                    || (OnTaskbar() && MsSinceInput() <= UserWindow))
                { userShown.Add(v); continue; }
                // 勝手なしまい：3秒以内に5回まで戻す。それ以上は本人の窓として触らない
                List<ulong> times;
                if (!rehides.TryGetValue(v, out times)) rehides[v] = times = new List<ulong>();
                // Only re-hides within the last 3 seconds count. Example: at ticks 0, 60, 120, 180
                // and 240 ms the window is minimized; at 300 ms five times are still in range, so
                // it is left shown from then on.
                times.RemoveAll(t => now - t > 3000);
                if (times.Count >= 5) { userShown.Add(v); continue; }
                times.Add(now);
                // 戻す間に前へ来たら、前にあったほうへ渡す（キー入力は自分のほうへ来る）
                bool wasFg = GetForegroundWindow() == h;
                ShowWindowAsync(h, 7);
                if (wasFg && KeepWindow != IntPtr.Zero && IsWindow(KeepWindow))
                    Native.SetForegroundWindow(KeepWindow);
            }
        }

        /// <summary>
        /// The callback returns true to keep enumerating; every window is visited and filtering
        /// happens inside it.
        /// </summary>
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
        delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] static extern int GetWindowTextLength(IntPtr h);
        [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr h, uint cmd);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern IntPtr GetWindowLongPtr(IntPtr h, int index);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder name, int max);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr h, int cmd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string cls, string title);
        [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h, int attr, out int value, int size);
        [DllImport("shell32.dll")] static extern IntPtr SHAppBarMessage(uint msg, ref APPBARDATA data);
        /// <summary>
        /// 64-bit millisecond uptime used for the watch times and boot stamp, so it does not wrap
        /// during a session.
        /// </summary>
        [DllImport("kernel32.dll")] static extern ulong GetTickCount64();
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
        /// <summary>
        /// Second overload of the same function, for attributes that return a RECT such as the
        /// extended frame bounds.
        /// </summary>
        [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT value, int size);
        [DllImport("user32.dll")] static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);
        [DllImport("user32.dll")] static extern bool IsHungAppWindow(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder s, int max);
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out Point p);
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(Point p);
        [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr h, uint flags);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO li);
        /// <summary>
        /// The 32-bit counter is used only in MsSinceInput, to match the 32-bit time in
        /// LASTINPUTINFO.
        /// </summary>
        [DllImport("kernel32.dll")] static extern uint GetTickCount();
    }
}
