/*
 * Tests the hiding of windows: Tidy minimizes chosen windows, can cover the screens with curtains
 * and change the taskbar, watches for windows that come back, and restores everything afterwards.
 * Desktop lays out windows as lines of process id, position, size, a flag, class and title. H(n)
 * gives the handle of the n-th line, which the tests pass to ShowWindow and IsIconic. State is
 * saved to tidy-state.json in the Tidy's folder so it can be recovered at the next start, and Stop
 * ends the watch as a dying process would.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Mirono.Tests.App;

namespace Mirono.Tests {
  public class TidyTests {
    static IntPtr H(int line) { return new IntPtr(0x7f000000 + line); } // the stand-in's handle of the n-th line

    static Dictionary<string, object> Opt(params string[] on) {
      var d = new Dictionary<string, object>();
      foreach (var k in on) d[k] = true;
      return d;
    }

    static List<string> Titles() {
      var list = new List<string>();
      // EnumWindows lists top-level windows in z-order, so the first titles belong to the topmost
      // windows. Each title is cut to 256 characters.
      EnumWindows((h, l) => { var sb = new StringBuilder(256); GetWindowTextW(h, sb, 256); list.Add(sb.ToString()); return true; }, IntPtr.Zero);
      return list;
    }

    // The watch stops, as when the process dies.
    static void Stop(Tidy t) {
      // StopWatch is private, so it is invoked by reflection on the UI thread.
      UI(() => typeof(Tidy).GetMethod("StopWatch", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(t, null));
    }

    static void TwoWindows() {
      int editor = Pid("editor");
      Desktop(editor + " 0 0 800 600 - Editor One", editor + " 0 0 800 600 - Editor Two");
    }

    [Fact]
    public void Page_PickAndApply_ThenRestore() {
      int notes = Pid("notes"), editor = Pid("editor"), zoom = Pid("zoom"), other = Pid("other"), me = Process.GetCurrentProcess().Id;
      Desktop(
        notes + " 0 0 800 600 - Notepad Notes",        // 1: the foreground, kept
        editor + " 0 0 800 600 - Editor Editor one",   // 2
        zoom + " 0 0 800 600 - ZoomWnd Zoom meeting",  // 3: a meeting app
        editor + " 0 0 300 200 t Palette Tools",       // 4: tool window
        editor + " 0 0 300 200 o Dialog Save as",      // 5: owned
        notes + " 0 0 800 600 c Notepad Elsewhere",    // 6: cloaked
        me + " 0 0 800 600 - Self Mirono test",        // 7: this program's own
        other + " 0 0 800 600 - Other Other app",      // 8: kept by its app
        editor + " 0 0 900 700 - Editor Editor two",   // 9
        notes + " 0 0 800 600 - Notepad Notes two");   // 10
      var b = Main;
      UI(() => b.overlay.HideOverlay());
      UI(() => b.Handle("tidy", null));
      // The test waits until four app checkboxes appear, and the meeting app is named among them.
      Until(() => Eval(b, "document.querySelectorAll('#apps input').length") == "4");
      Assert.Contains("meeting", Text(b, "apps"));
      // Only other is ticked, so its window is kept.
      Eval(b, "Array.prototype.forEach.call(document.querySelectorAll('#apps input'), function (x) { x.checked = x.value === 'other'; })");
      Click(b, "apply");
      Until(() => Text(b, "twindows") == "\"3 windows\"");
      // Only 2, 9 and 10 are minimized. The foreground window 1, the meeting window, the tool,
      // owned, cloaked and own-process windows, and the ticked app's window are all left alone.
      Assert.Equal(new[] { 2, 9, 10 }, Enumerable.Range(1, 10).Where(i => IsIconic(H(i))).ToArray());
      var curtains = UI(() => Application.OpenForms.OfType<CurtainForm>().Select(f => f.Bounds).ToArray());
      // One curtain covers each screen, in screen order.
      Assert.Equal(Screen.AllScreens.Select(s => s.Bounds).ToArray(), curtains);
      Assert.Equal(3, Taskbar());
      Click(b, "restore");
      Until(() => Text(b, "tstate") == "\"Tidy off\"");
      Assert.Empty(Enumerable.Range(1, 10).Where(i => IsIconic(H(i))));
      // The restored windows come back on top in their original order.
      Assert.Equal(new[] { "Editor one", "Editor two", "Notes two" }, Titles().Take(3));
      Assert.Empty(UI(() => Application.OpenForms.OfType<CurtainForm>().ToArray()));
      Assert.Equal(2, Taskbar());
    }

    [Fact]
    public void Apply_NeedsAChoice_AndTwiceChangesNothing() {
      TwoWindows();
      var t = UI(() => new Tidy(Path.Combine(Dir, "twice")));
      // With only cover set, and set to a string, Apply does nothing and gives the reason nothing.
      Assert.Equal("nothing", UI(() => t.Apply(new Dictionary<string, object> { { "cover", "true" } }))["reason"]);
      Assert.Equal(2, UI(() => t.Apply(Opt("windows")))["windows"]);
      // 9 is SW_RESTORE. The watch is then stopped so the window stays up for the next Apply.
      ShowWindow(H(1), 9);
      Stop(t);
      var again = UI(() => t.Apply(Opt("windows", "cover", "taskbar")));
      // A second Apply while tidy is on changes nothing: cover and taskbar report false, and
      // window 1 is not minimized again.
      Assert.Equal(false, again["cover"]);
      Assert.Equal(false, again["taskbar"]);
      Assert.False(IsIconic(H(1)));
      UI(() => t.Restore());
    }

    [Fact]
    public void Recovery_RestoresWindowsOnTheSameBootOnly_AndDeletesTheFile() {
      string dir = Path.Combine(Dir, "recover"), file = Path.Combine(dir, "tidy-state.json");
      foreach (var sameBoot in new[] { true, false }) {
        TwoWindows();
        var crashed = UI(() => new Tidy(dir));
        UI(() => crashed.Apply(Opt("windows", "taskbar")));
        Stop(crashed);
        // 2130706433 and 2130706434 are H(1) and H(2) in decimal. The file outlives the stopped
        // watch, as it would after a crash.
        Assert.Contains("\"windows\":[2130706433,2130706434]", File.ReadAllText(file));
        if (!sameBoot) File.WriteAllText(file, File.ReadAllText(file).Replace("\"boot\":", "\"boot\":1")); // another boot
        Assert.True(UI(() => new Tidy(dir).RecoverOnStartup()));
        // On the same boot the windows are restored. On another boot the saved handles are not
        // used, and the windows stay minimized.
        Assert.Equal(!sameBoot, IsIconic(H(1)) && IsIconic(H(2)));
        Assert.Equal(2, Taskbar());
        // Either way the taskbar is put back and the file is deleted, so the recovery after the
        // loop finds nothing.
        Assert.False(File.Exists(file));
      }
      Assert.False(UI(() => new Tidy(dir).RecoverOnStartup()));
    }

    [Fact]
    public void Watch_HidesAReturningWindowUpTo5TimesIn3s_LeavesTheUsersOnes() {
      TwoWindows();
      var t = UI(() => new Tidy(Path.Combine(Dir, "watch")));
      UI(() => t.Apply(Opt("windows")));
      for (int i = 0; i < 5; i++) {
        ShowWindow(H(1), 9);
        // Each time the window is restored, the watch minimizes it again, five times in a row.
        Until(() => IsIconic(H(1)));
      }
      ShowWindow(H(1), 9);
      Thread.Sleep(400);
      // The sixth return within 3 seconds is left alone. The 400 ms sleep gives the watch time to
      // act if it were going to.
      Assert.False(IsIconic(H(1)));
      winstub_set_key(0x12, 1); // Alt held: the user brings the window back
      try {
        // With Alt held, the restore counts as the user's, so window 2 stays up.
        ShowWindow(H(2), 9);
        Thread.Sleep(400);
        Assert.False(IsIconic(H(2)));
      } finally { winstub_set_key(0x12, 0); }
      UI(() => t.Restore());
    }

    [Fact]
    public void Reminder_ComesAfterTheHour_OnThePill() {
      TwoWindows();
      var b = Main;
      // remind is private. Its OnTick is invoked directly so the test need not wait the hour.
      var remind = (System.Windows.Forms.Timer)typeof(Tidy).GetField("remind", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(b.tidy);
      var tick = typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance);
      UI(() => b.tidy.Apply(Opt("taskbar")));
      // 60 × 60 × 1000 ms is one hour.
      Assert.Equal(60 * 60 * 1000, remind.Interval);
      Assert.True(UI(() => remind.Enabled));
      UI(() => tick.Invoke(remind, new object[] { EventArgs.Empty }));
      Until(() => Eval(b, "document.getElementById('tremind').hidden") == "false");
      UI(() => b.tidy.Restore());
      // Restore stops the reminder.
      Assert.False(UI(() => remind.Enabled));
    }
  }
}
