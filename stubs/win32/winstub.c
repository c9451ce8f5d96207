/* Stand-in for the Windows desktop (user32, dwmapi, shell32, kernel32, shcore) under Mono, mapped
 * by the <dllmap> lines in src/App.config. Only the calls that Mirono makes are here.
 * - Real windows (Mono's X11 windows): SetWindowPos moves and sizes them, topmost raises them,
 *   bottom lowers them.
 * - The desktop that Tidy sees: the windows listed in the file that MIRONO_WINDOWS names, one a
 *   line, "pid x y w h flags class title", flags of t (tool window), o (owned), c (cloaked),
 *   h (hidden), m (minimised) or "-"; enumerated in that order, the first one in the foreground.
 *   The file is read again when it, or the variable, changes. Minimising (to the bottom of the z-order), restoring
 *   (to the top) and the taskbar state change for real; each change is a line on standard error.
 * - Keys are up, the cursor is over no taskbar, ticks and the last input come from the clock,
 *   unless a test sets them through the winstub_* setters. PrintWindow and the DWM frame bounds
 *   fail, the DPI is 96. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/stat.h>
#include <X11/Xlib.h>

typedef int32_t BOOL;
typedef uint16_t WCHAR;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { uint32_t cbSize; void *hWnd; uint32_t uCallbackMessage, uEdge; RECT rc; intptr_t lParam; } APPBARDATA;
typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;
typedef BOOL (*ENUMPROC)(void *h, void *l);

#define MAXW 256
#define FAKE 0x7f000000L
#define TRAY ((void *)0x7effffffL)
static struct { uint32_t pid; RECT rc; int tool, owned, cloaked, hidden, min; WCHAR cls[64], title[256]; } w[MAXW];
static int nw, order[MAXW]; /* z-order, top first */
static struct timespec loaded_at;
static char loaded_from[1024];
static void *fg;
static int taskbar = 2; /* ABS_ALWAYSONTOP */
static int keys[256], over_taskbar;
static uint64_t fixed_tick;
static uint32_t last_input;
static int have_last_input;

static void widen(const char *s, WCHAR *out, int max) {
  int n = 0;
  while (*s && n < max - 1) {
    unsigned c = (unsigned char)*s++;
    if (c >= 0xe0 && s[0] && s[1]) { c = ((c & 0x0f) << 12) | ((s[0] & 0x3f) << 6) | (s[1] & 0x3f); s += 2; }
    else if (c >= 0xc0 && s[0]) { c = ((c & 0x1f) << 6) | (s[0] & 0x3f); s++; }
    out[n++] = (WCHAR)c;
  }
  out[n] = 0;
}

static int wlen(const WCHAR *s) { int n = 0; while (s[n]) n++; return n; }

static void narrow(const WCHAR *s, char *out, int max) {
  int n = 0;
  for (; *s && n < max - 1; s++) out[n++] = *s < 128 ? (char)*s : '?';
  out[n] = 0;
}

static void load(void) {
  const char *f = getenv("MIRONO_WINDOWS");
  struct stat st;
  if (!f || stat(f, &st) != 0) return;
  if (strcmp(f, loaded_from) == 0 && st.st_mtim.tv_sec == loaded_at.tv_sec && st.st_mtim.tv_nsec == loaded_at.tv_nsec) return;
  loaded_at = st.st_mtim;
  snprintf(loaded_from, sizeof loaded_from, "%s", f);
  FILE *in = fopen(f, "r");
  if (!in) return;
  char line[1024], flags[16], cls[64];
  int x, y, cx, cy, off;
  unsigned pid;
  nw = 0;
  while (nw < MAXW && fgets(line, sizeof line, in)) {
    line[strcspn(line, "\r\n")] = 0;
    if (sscanf(line, "%u %d %d %d %d %15s %63s %n", &pid, &x, &y, &cx, &cy, flags, cls, &off) < 7) continue;
    memset(&w[nw], 0, sizeof w[nw]);
    w[nw].pid = pid;
    w[nw].rc = (RECT){x, y, x + cx, y + cy};
    w[nw].tool = strchr(flags, 't') != NULL; w[nw].owned = strchr(flags, 'o') != NULL;
    w[nw].cloaked = strchr(flags, 'c') != NULL; w[nw].hidden = strchr(flags, 'h') != NULL;
    w[nw].min = strchr(flags, 'm') != NULL;
    widen(cls, w[nw].cls, 64);
    widen(line + off, w[nw].title, 256);
    order[nw] = nw;
    nw++;
  }
  fclose(in);
  fg = nw > 0 ? (void *)(FAKE + 1) : NULL;
}

static int at(void *h) {
  load();
  long i = (long)(intptr_t)h - FAKE - 1;
  return i >= 0 && i < nw ? (int)i : -1;
}

static void note(const char *what, int i) {
  char cls[64], title[256];
  narrow(w[i].cls, cls, 64); narrow(w[i].title, title, 256);
  fprintf(stderr, "winstub: %s 0x%lx %s \"%s\"\n", what, (long)(FAKE + 1 + i), cls, title);
}

/* Minimising sends a window to the bottom of the z-order, restoring brings it to the top. */
static void restack(int i, int top) {
  int k = 0;
  while (order[k] != i) k++;
  if (top) { for (; k > 0; k--) order[k] = order[k - 1]; order[0] = i; }
  else { for (; k < nw - 1; k++) order[k] = order[k + 1]; order[nw - 1] = i; }
}

static uint64_t clock_ms(void) {
  struct timespec t;
  clock_gettime(CLOCK_BOOTTIME, &t);
  return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

/* ---- test setters ---- */
void winstub_set_key(int vk, int down) { keys[vk & 255] = down; }
void winstub_set_over_taskbar(int on) { over_taskbar = on; }
void winstub_set_tick(uint64_t ms) { fixed_tick = ms; }
void winstub_set_last_input(uint32_t tick) { last_input = tick; have_last_input = 1; }

/* ---- kernel32 ---- */
uint64_t GetTickCount64(void) { return fixed_tick ? fixed_tick : clock_ms(); }
uint32_t GetTickCount(void) { return (uint32_t)GetTickCount64(); }
uint32_t GetCurrentThreadId(void) { return (uint32_t)getpid(); }

/* ---- the desktop that Tidy sees ---- */
BOOL EnumWindows(ENUMPROC cb, void *l) {
  load();
  for (int k = 0; k < nw; k++) if (!cb((void *)(FAKE + 1 + order[k]), l)) break;
  return 1;
}
BOOL IsWindow(void *h) { return at(h) >= 0; }
BOOL IsWindowVisible(void *h) { int i = at(h); return i >= 0 && !w[i].hidden; }
BOOL IsIconic(void *h) { int i = at(h); return i >= 0 && w[i].min; }
BOOL IsHungAppWindow(void *h) { return 0; }
int GetWindowTextLength(void *h) { int i = at(h); return i >= 0 ? wlen(w[i].title) : 0; }
int GetWindowTextLengthW(void *h) { return GetWindowTextLength(h); }
static int copy(const WCHAR *s, WCHAR *out, int max) {
  int n = wlen(s);
  if (max <= 0) return 0;
  if (n > max - 1) n = max - 1;
  memcpy(out, s, n * sizeof(WCHAR)); out[n] = 0;
  return n;
}
int GetWindowTextW(void *h, WCHAR *out, int max) {
  int i = at(h);
  static const WCHAR none[1];
  return copy(i >= 0 ? w[i].title : none, out, max);
}
int GetClassNameW(void *h, WCHAR *out, int max) {
  static WCHAR tray[16];
  if (!tray[0]) widen("Shell_TrayWnd", tray, 16);
  int i = at(h);
  return i >= 0 ? copy(w[i].cls, out, max) : h == TRAY ? copy(tray, out, max) : 0;
}
void *GetWindow(void *h, uint32_t cmd) { int i = at(h); return i >= 0 && cmd == 4 && w[i].owned ? (void *)(FAKE + 1) : NULL; }
intptr_t GetWindowLongPtrW(void *h, int index) { int i = at(h); return i >= 0 && index == -20 && w[i].tool ? 0x80 : 0; }
uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid) {
  int i = at(h);
  uint32_t p = i >= 0 ? w[i].pid : (uint32_t)getpid();
  if (pid) *pid = p;
  return p;
}
BOOL GetWindowRect(void *h, RECT *r) { int i = at(h); if (i < 0) return 0; *r = w[i].rc; return 1; }
BOOL PrintWindow(void *h, void *dc, uint32_t flags) { return 0; }
BOOL ShowWindow(void *h, int cmd) {
  int i = at(h);
  if (i < 0) return 0;
  int was = !w[i].hidden && !w[i].min;
  if (cmd == 9 && w[i].min) { w[i].min = 0; restack(i, 1); note("restore", i); }
  else if ((cmd == 6 || cmd == 7 || cmd == 2) && !w[i].min) { w[i].min = 1; restack(i, 0); note("minimise", i); }
  return was;
}
BOOL ShowWindowAsync(void *h, int cmd) { return at(h) >= 0 ? (ShowWindow(h, cmd), 1) : 0; }
void *FindWindowW(const WCHAR *cls, const WCHAR *title) {
  char c[64] = "";
  if (cls) narrow(cls, c, 64);
  return strcmp(c, "Shell_TrayWnd") == 0 ? TRAY : NULL;
}

/* ---- dwmapi ---- */
int DwmGetWindowAttribute(void *h, int attr, void *value, int size) {
  int i = at(h);
  if (attr == 14 && size == 4) { *(int32_t *)value = i >= 0 && w[i].cloaked; return 0; }
  return (int)0x80004005; /* E_FAIL: no frame bounds here */
}
int DwmSetWindowAttribute(void *h, int attr, const void *value, int size) { return 0; }

/* ---- shell32: the taskbar ---- */
intptr_t SHAppBarMessage(uint32_t msg, APPBARDATA *d) {
  if (msg == 4) return taskbar;
  if (msg == 10 && d->hWnd == TRAY) {
    taskbar = (int)d->lParam;
    fprintf(stderr, "winstub: taskbar %s (state %d)\n", taskbar & 1 ? "auto-hide" : "shown", taskbar);
  }
  return 1;
}

/* ---- foreground, input ---- */
BOOL SetForegroundWindow(void *h) { fg = h; return 1; }
BOOL BringWindowToTop(void *h) { return 1; }
void *GetForegroundWindow(void) { load(); return fg; }
BOOL AttachThreadInput(uint32_t a, uint32_t b, BOOL on) { return 1; }
int16_t GetAsyncKeyState(int vk) { return keys[vk & 255] ? (int16_t)0x8000 : 0; }
BOOL GetCursorPos(POINT *p) { p->x = p->y = 0; return 1; }
void *WindowFromPoint(POINT p) { return over_taskbar ? TRAY : NULL; }
void *GetAncestor(void *h, uint32_t flags) { return h; }
BOOL GetLastInputInfo(LASTINPUTINFO *li) {
  static uint32_t start;
  if (!start) start = GetTickCount();
  li->dwTime = have_last_input ? last_input : start;
  return 1;
}

/* ---- monitors ---- */
void *MonitorFromPoint(POINT p, uint32_t flags) { return (void *)1; }
int GetDpiForMonitor(void *mon, int type, uint32_t *x, uint32_t *y) { *x = *y = 96; return 0; }

/* ---- real windows: move the frame (the root's child) of Mono's X11 window ---- */
static int quiet(Display *d, XErrorEvent *e) { return 0; }
BOOL SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, uint32_t flags) {
  if (at(h) >= 0 || h == TRAY) return 1;
  static Display *d;
  if (!d && !(d = XOpenDisplay(NULL))) return 0;
  XSetErrorHandler(quiet);
  Window win = (Window)(uintptr_t)h, root, parent, *kids;
  unsigned n;
  for (;;) {
    if (!XQueryTree(d, win, &root, &parent, &kids, &n)) return 0;
    if (kids) XFree(kids);
    if (parent == root) break;
    win = parent;
  }
  if (!(flags & 0x2) && !(flags & 0x1)) XMoveResizeWindow(d, win, x, y, cx, cy);
  else if (!(flags & 0x2)) XMoveWindow(d, win, x, y);
  else if (!(flags & 0x1)) XResizeWindow(d, win, cx, cy);
  if (!(flags & 0x4)) { /* SWP_NOZORDER */
    if ((intptr_t)after == -1 || after == NULL) XRaiseWindow(d, win);
    else if ((intptr_t)after == 1) XLowerWindow(d, win);
  }
  XSync(d, False);
  return 1;
}
