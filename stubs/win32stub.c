/*
 * win32stub.c - STANDS IN FOR WINDOWS. Windows itself (the desktop with its windows and
 * monitors, DWM, the shell) cannot be had on the machines this program is built and tried on,
 * so this small library answers the Win32 calls that LayoutKeeper.Core.Interop.NativeMethods
 * declares. LayoutKeeper.Core.dll.config maps user32.dll, kernel32.dll, dwmapi.dll, ... to it
 * under Mono. It is not part of LayoutKeeper; on Windows the real DLLs answer.
 *
 * Build:  stubs/build.sh OUTDIR...   (gcc -shared -fPIC -O2 -o OUTDIR/libwin32stub.so win32stub.c)
 *
 * THE DESKTOP FILE
 * The environment variable LAYOUTKEEPER_DESKTOP names a plain text file holding the desktop.
 * It is read on first use and again whenever it changes on disk (checked on every call), and
 * every change the program makes (move, size, z-order, show state, foreground, close) is written
 * back to it at once. Without the variable (or the file) the desktop is empty.
 * One item a line; words are separated by blanks; numbers are decimal or 0x-hex:
 *
 *   # a comment (kept when the file is written back)
 *   monitor <device> <l> <t> <r> <b> <wl> <wt> <wr> <wb> <dpi> <primary 0|1> [<edid> [<path>]] [| <friendly name>]
 *       Bounds l t r b and work area wl wt wr wb in screen pixels (right/bottom exclusive),
 *       e.g. "monitor \\.\DISPLAY1 0 0 1280 800 0 0 1280 760 96 1 10AC:40F2 - | DELL P2419H".
 *       <edid> is "MMMM:PPPP", the EDID manufacturer and product codes in hex as the
 *       display-config calls report them (10AC is "DEL"), or "-"; <path> is the
 *       monitor's device path or "-". The display-config calls report these.
 *   window <hwnd> <pid> <show> <flags> <owner> <exstyle> <l> <t> <r> <b> <exe> | <class> | <title>
 *       One top-level window. Window lines are the z-order, top window first.
 *       <hwnd>   handle, 0x10020 .. 0x1FFFFF (higher values are the program's own windows:
 *                Mono hands out X11 ids from 0x200000 on; calls on those succeed and do nothing).
 *       <pid>    process id (pick ones that don't exist on Linux, e.g. above 4194304, unless
 *                the window belongs to a live process such as a running stubs/fakewin).
 *       <show>   normal | minimized | maximized | minimized-max (minimized, restores maximized)
 *       <flags>  letters: v visible, d disabled (sits under a modal dialog), e elevated (runs as
 *                administrator: moving, sizing or closing it is refused with access denied);
 *                "-" for none (a hidden window).
 *       <owner>  owner window handle, 0 for none.
 *       <exstyle> extended style, e.g. 0x100 (WS_EX_WINDOWEDGE); 0x8 topmost, 0x80 tool window.
 *       <l> <t> <r> <b> the restored (normal) rectangle in screen pixels. A maximized window
 *                fills the work area of the monitor its normal rectangle is on; a minimized one
 *                sits at (-32000,-32000) 160x28. DWM's frame bounds of a normal window are its
 *                rectangle less Windows 10's invisible resize border (7 px at 96 DPI left, right
 *                and bottom, scaled by its monitor's DPI); of a maximized or minimized one, the
 *                window rectangle.
 *       <exe>    the process's executable; a relative path is taken from the desktop file's
 *                folder (e.g. "fakewin" next to desktop.txt). Ends at " | ".
 *       <class>, <title>  window class and title (UTF-8); the title runs to the end of the line.
 *   foreground <hwnd>        the foreground window (written by the program's activations).
 *   cursor <x> <y>           the mouse position (default: centre of the primary monitor).
 *   hotkey <modifiers> <vk>  a hotkey another program holds (MOD_ALT 1, CTRL 2, SHIFT 4, WIN 8).
 * Windows the program closes leave the file. Comments before a window line travel with it.
 *
 * WHAT IT HOLDS AND ANSWERS
 * Windows and monitors come from the file. Events for WinEvent hooks (SetWinEventHook) are
 * made from changes: seen in the file (window appears: CREATE+SHOW; leaves: HIDE+DESTROY;
 * moved or sized from outside: MOVESIZESTART, LOCATIONCHANGE, MOVESIZEEND; minimized/restored:
 * MINIMIZESTART/END; title: NAMECHANGE; foreground) and made by the program (LOCATIONCHANGE,
 * MINIMIZESTART/END, SHOW/HIDE, FOREGROUND, DESTROY). A hook is called on the thread that set
 * it, the next time that thread calls into this library (Windows calls out-of-context hooks on
 * the hooking thread too). Hotkeys, regions, process/token handles, registered messages and
 * key presses are kept in memory. The keyboard is US English (0x04090409). Coordinates are
 * physical pixels, as for a per-monitor-DPI-aware process.
 * What it can't be (DWM thumbnails, pictures of windows, bitmaps, fonts, the shell's COM
 * objects and app bars, file associations, the running-object table, Authenticode) is answered
 * with the error the real call gives when it fails, so the program takes its own fallback
 * (CoCreateInstance, which can't fail under Mono, hands out an empty object instead).
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))
typedef int32_t BOOL;
typedef uintptr_t H;
typedef uint16_t WCHAR;
typedef struct { int32_t l, t, r, b; } RECT_;
typedef struct { int32_t x, y; } POINT_;

/* Win32 error codes, HRESULTs and NTSTATUS values used below. */
enum {
    E_OK = 0, ERR_FILE_NOT_FOUND = 2, ERR_ACCESS_DENIED = 5, ERR_INVALID_HANDLE = 6,
    ERR_INVALID_PARAMETER = 87, ERR_INSUFFICIENT_BUFFER = 122, ERR_WINDOW_OF_OTHER_THREAD = 1408,
    ERR_HOTKEY_ALREADY_REGISTERED = 1409, ERR_HOTKEY_NOT_REGISTERED = 1419,
    ERR_INVALID_WINDOW_HANDLE = 1400, ERR_INVALID_INDEX = 1413, ERR_INVALID_FILTER_PROC = 1427,
    APPMODEL_ERROR_NO_APPLICATION = 15703
};
#define HR_E_INVALIDARG ((int32_t)0x80070057)
#define HR_E_HANDLE ((int32_t)0x80070006)
#define HR_E_ACCESSDENIED ((int32_t)0x80070005)
#define HR_E_NOINTERFACE ((int32_t)0x80004002)
#define HR_E_FAIL ((int32_t)0x80004005)
#define HR_FILE_NOT_FOUND ((int32_t)0x80070002)
#define HR_NO_ASSOCIATION ((int32_t)0x80070483)
#define HR_CO_E_NOTINITIALIZED ((int32_t)0x800401F0)
#define HR_DWM_E_COMPOSITIONDISABLED ((int32_t)0x80263001)
#define HR_TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)
#define ST_INFO_LENGTH_MISMATCH ((int32_t)0xC0000004)
#define ST_INVALID_HANDLE ((int32_t)0xC0000008)
#define ST_INVALID_INFO_CLASS ((int32_t)0xC0000003)

#define WS_EX_TOPMOST 0x8u
#define WS_EX_TOOLWINDOW 0x80u
#define FIRST_FOREIGN ((H)0x200000) /* handles from here on are the program's own (Mono/X11) */
#define DESKTOP_HWND ((H)0x10010)
#define HMON_BASE ((H)0x10001)
#define SCREEN_DC ((H)0x0D010001)
#define US_LAYOUT ((H)0x04090409)

enum { SH_NORMAL, SH_MIN, SH_MAX };
enum {
    EV_FOREGROUND = 0x3, EV_MOVESIZESTART = 0xA, EV_MOVESIZEEND = 0xB, EV_MINIMIZESTART = 0x16,
    EV_MINIMIZEEND = 0x17, EV_CREATE = 0x8000, EV_DESTROY = 0x8001, EV_SHOW = 0x8002,
    EV_HIDE = 0x8003, EV_LOCATIONCHANGE = 0x800B, EV_NAMECHANGE = 0x800C
};

typedef struct {
    H h, owner;
    uint32_t pid, exstyle;
    int show, restoremax, visible, disabled, elevated;
    RECT_ r; /* normal rectangle, screen coordinates */
    char exe[1024], cls[256], title[1024];
    char *pre; /* comment lines before this window's line */
    int has_rgn; RECT_ rgn; /* in memory only */
} Win;

typedef struct {
    char dev[64]; RECT_ b, w; int dpi, primary, has_edid; unsigned mfg, prod;
    char path[256], name[128];
} Mon;

typedef struct { uint32_t mods, vk; } Key;

typedef struct {
    Mon mon[16]; int nmon;
    Win *w; int nw, capw;
    char *head, *whead, *tail; /* other lines, comments before the first window, after the last */
    H fg; int has_cursor; int cx, cy;
    Key taken[64]; int ntaken;
} Desk;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static Desk D;
static char *dpath, *dbase;      /* desktop file and its folder */
static char *known;               /* the file's content as last read or written */
static struct stat kst; static int have_kst;
static int wfd = -1, dirty;
static H fg_foreign;              /* one of the program's own windows made foreground */
static uint32_t start_tick;

/* ---------- small helpers ---------- */

static uint32_t tick(void)
{
    /* The coarse clock Mono's Environment.TickCount reads, so a tick given out is never ahead of it. */
    struct timespec ts; clock_gettime(CLOCK_MONOTONIC_COARSE, &ts);
    return (uint32_t)((uint64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

static char *xstrdup(const char *s) { return strdup(s ? s : ""); }

static void append(char **dst, const char *s)
{
    size_t a = *dst ? strlen(*dst) : 0, b = strlen(s);
    *dst = realloc(*dst, a + b + 1); memcpy(*dst + a, s, b + 1);
}

/* UTF-8 -> UTF-16 into buf of cap units (with NUL when cap > 0); returns units of the whole string. */
static int u8to16(const char *s, WCHAR *buf, int cap)
{
    int n = 0; const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = ((c & 7) << 18) | ((p[0] & 63) << 12) | ((p[1] & 63) << 6) | (p[2] & 63); p += 3; }
        else if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 15) << 12) | ((p[0] & 63) << 6) | (p[1] & 63); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 31) << 6) | (p[0] & 63); p += 1; }
        if (c >= 0x10000) {
            c -= 0x10000;
            if (buf && n < cap - 1) buf[n] = (WCHAR)(0xD800 | (c >> 10));
            n++;
            if (buf && n < cap - 1) buf[n] = (WCHAR)(0xDC00 | (c & 0x3FF));
            n++;
        } else { if (buf && n < cap - 1) buf[n] = (WCHAR)c; n++; }
    }
    if (buf && cap > 0) buf[n < cap - 1 ? n : cap - 1] = 0;
    return n;
}

/* UTF-16 (NUL-terminated) -> UTF-8 into out of cap bytes. */
static void u16to8(const WCHAR *s, char *out, size_t cap)
{
    size_t n = 0;
    if (!s) { out[0] = 0; return; }
    for (; *s && n + 4 < cap; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | (c >> 6)); out[n++] = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | (c >> 12)); out[n++] = (char)(0x80 | ((c >> 6) & 63)); out[n++] = (char)(0x80 | (c & 63)); }
        else { out[n++] = (char)(0xF0 | (c >> 18)); out[n++] = (char)(0x80 | ((c >> 12) & 63)); out[n++] = (char)(0x80 | ((c >> 6) & 63)); out[n++] = (char)(0x80 | (c & 63)); }
    }
    out[n] = 0;
}

/* Copies a UTF-8 string into a UTF-16 buffer of max units the way GetWindowText does;
 * returns the units copied, without the NUL. */
static int copy_w(const char *s, WCHAR *buf, int max)
{
    if (!buf || max <= 0) return 0;
    int n = u8to16(s, buf, max);
    return n < max - 1 ? n : max - 1;
}

/* ---------- the desktop: geometry ---------- */

static Win *find(H h)
{
    for (int i = 0; i < D.nw; i++) if (D.w[i].h == h) return &D.w[i];
    return NULL;
}
static int idx_of(H h) { for (int i = 0; i < D.nw; i++) if (D.w[i].h == h) return i; return -1; }
/* A handle that is neither held nor NULL nor in the stand-in's range: one of the program's own. */
static int foreign(H h) { return (intptr_t)h < 0 || h >= FIRST_FOREIGN; }

static int64_t area(RECT_ a, RECT_ b)
{
    int64_t w = (int64_t)(a.r < b.r ? a.r : b.r) - (a.l > b.l ? a.l : b.l);
    int64_t h = (int64_t)(a.b < b.b ? a.b : b.b) - (a.t > b.t ? a.t : b.t);
    return w > 0 && h > 0 ? w * h : 0;
}

static int primary_mon(void)
{
    for (int i = 0; i < D.nmon; i++) if (D.mon[i].primary) return i;
    return D.nmon ? 0 : -1;
}

/* MONITOR_DEFAULTTONULL 0, _TOPRIMARY 1, _TONEAREST 2 */
static int mon_from_rect(RECT_ r, uint32_t flags)
{
    int best = -1; int64_t ba = 0;
    for (int i = 0; i < D.nmon; i++) { int64_t a = area(r, D.mon[i].b); if (a > ba) { ba = a; best = i; } }
    if (best >= 0) return best;
    if (r.r == r.l || r.b == r.t) /* a point */
        for (int i = 0; i < D.nmon; i++) {
            Mon *m = &D.mon[i];
            if (r.l >= m->b.l && r.l < m->b.r && r.t >= m->b.t && r.t < m->b.b) return i;
        }
    if (flags == 1) return primary_mon();
    if (flags != 2) return -1;
    int64_t bd = -1;
    for (int i = 0; i < D.nmon; i++) {
        Mon *m = &D.mon[i];
        int64_t dx = m->b.l > r.r ? m->b.l - r.r : r.l > m->b.r ? r.l - m->b.r : 0;
        int64_t dy = m->b.t > r.b ? m->b.t - r.b : r.t > m->b.b ? r.t - m->b.b : 0;
        if (bd < 0 || dx * dx + dy * dy < bd) { bd = dx * dx + dy * dy; best = i; }
    }
    return best;
}

static RECT_ cur_rect(const Win *w)
{
    if (w->show == SH_MIN) { RECT_ m = { -32000, -32000, -32000 + 160, -32000 + 28 }; return m; }
    if (w->show == SH_MAX) { int m = mon_from_rect(w->r, 2); if (m >= 0) return D.mon[m].w; }
    return w->r;
}

/* The monitor a window is on (a minimized one by its restored place). */
static int win_mon(const Win *w, uint32_t flags)
{
    return mon_from_rect(w->show == SH_MIN ? w->r : cur_rect(w), flags);
}

/* The DPI of the monitor a window is on. */
static int win_dpi(const Win *w) { int m = win_mon(w, 2); return m >= 0 ? D.mon[m].dpi : 96; }

/* Offset of the work area from its monitor's corner: placements are in workspace coordinates. */
static POINT_ ws_off(int m)
{
    POINT_ p = { 0, 0 };
    if (m >= 0) { p.x = D.mon[m].w.l - D.mon[m].b.l; p.y = D.mon[m].w.t - D.mon[m].b.t; }
    return p;
}

/* ---------- events for WinEvent hooks ---------- */

typedef struct { uint32_t ev; H h; uint32_t tid, time, seq; } Ev;
typedef struct {
    H id; uint32_t min, max, pid, tid, flags; void *proc; pthread_t thread;
    Ev *q; int nq, capq;
} Hook;
static Hook hooks[64]; static int nhooks; static H next_hook = 0x00E00001;
static __thread int delivering; static uint32_t next_seq;

static void raise_ev(uint32_t ev, const Win *w)
{
    for (int i = 0; i < nhooks; i++) {
        Hook *k = &hooks[i];
        if (ev < k->min || ev > k->max) continue;
        if (k->pid && k->pid != w->pid) continue;
        if (k->tid && k->tid != w->pid) continue;
        if ((k->flags & 2) && w->pid == (uint32_t)getpid()) continue; /* WINEVENT_SKIPOWNPROCESS */
        if (k->nq >= 10000) { memmove(k->q, k->q + 1, sizeof(Ev) * --k->nq); }
        if (k->nq == k->capq) { k->capq = k->capq ? k->capq * 2 : 16; k->q = realloc(k->q, sizeof(Ev) * k->capq); }
        Ev e = { ev, w->h, w->pid, tick(), next_seq++ };
        k->q[k->nq++] = e;
    }
}

/* What a change of one window shows to hooks; outside: made by someone else (a user's drag). */
static void diff_win(const Win *o, const Win *n, int outside)
{
    if (!o) { raise_ev(EV_CREATE, n); if (n->visible) raise_ev(EV_SHOW, n); return; }
    if (!n) { if (o->visible) raise_ev(EV_HIDE, o); raise_ev(EV_DESTROY, o); return; }
    if (!o->visible && n->visible) raise_ev(EV_SHOW, n);
    if (o->visible && !n->visible) raise_ev(EV_HIDE, n);
    if (strcmp(o->title, n->title)) raise_ev(EV_NAMECHANGE, n);
    RECT_ a = cur_rect(o), b = cur_rect(n);
    int moved = memcmp(&a, &b, sizeof a) != 0;
    if (o->show != SH_MIN && n->show == SH_MIN) raise_ev(EV_MINIMIZESTART, n);
    if (o->show == SH_MIN && n->show != SH_MIN) raise_ev(EV_MINIMIZEEND, n);
    if (outside && moved && o->show == n->show && n->show == SH_NORMAL) {
        raise_ev(EV_MOVESIZESTART, n); raise_ev(EV_LOCATIONCHANGE, n); raise_ev(EV_MOVESIZEEND, n);
    } else if (moved || o->show != n->show) raise_ev(EV_LOCATIONCHANGE, n);
}

static void flush_events(void)
{
    if (delivering) return;
    delivering = 1;
    for (;;) {
        pthread_mutex_lock(&mu);
        Hook *k = NULL;
        for (int i = 0; i < nhooks; i++) /* the oldest event first, across hooks */
            if (hooks[i].nq && pthread_equal(hooks[i].thread, pthread_self()) && (!k || hooks[i].q[0].seq < k->q[0].seq)) k = &hooks[i];
        if (!k) { pthread_mutex_unlock(&mu); break; }
        Ev e = k->q[0]; memmove(k->q, k->q + 1, sizeof(Ev) * --k->nq);
        void (*proc)(H, uint32_t, H, int32_t, int32_t, uint32_t, uint32_t) = k->proc;
        H id = k->id;
        pthread_mutex_unlock(&mu);
        proc(id, e.ev, e.h, 0 /* OBJID_WINDOW */, 0 /* CHILDID_SELF */, e.tid, e.time);
    }
    delivering = 0;
}

/* ---------- the desktop file ---------- */

static void free_desk(Desk *d)
{
    for (int i = 0; i < d->nw; i++) free(d->w[i].pre);
    free(d->w); free(d->head); free(d->whead); free(d->tail);
    memset(d, 0, sizeof *d);
}

static void rtrim(char *s) { size_t n = strlen(s); while (n && (s[n - 1] == '\n' || s[n - 1] == '\r' || s[n - 1] == ' ' || s[n - 1] == '\t')) s[--n] = 0; }

static void strlcpy_(char *d, const char *s, size_t n) { snprintf(d, n, "%s", s); }

static int parse_show(const char *s, int *show, int *rmax)
{
    *rmax = 0;
    if (!strcmp(s, "normal")) *show = SH_NORMAL;
    else if (!strcmp(s, "minimized")) *show = SH_MIN;
    else if (!strcmp(s, "maximized")) *show = SH_MAX;
    else if (!strcmp(s, "minimized-max")) { *show = SH_MIN; *rmax = 1; }
    else return 0;
    return 1;
}

static int parse_window(char *line, Win *w)
{
    char show[32], flags[16]; unsigned long long h, owner; unsigned pid, ex; int n = 0;
    memset(w, 0, sizeof *w);
    if (sscanf(line, "window %lli %u %31s %15s %lli %i %d %d %d %d %n", &h, &pid, show, flags, &owner,
               (int *)&ex, &w->r.l, &w->r.t, &w->r.r, &w->r.b, &n) < 10 || !n) return 0;
    if (!parse_show(show, &w->show, &w->restoremax)) return 0;
    w->h = (H)h; w->pid = pid; w->owner = (H)owner; w->exstyle = ex;
    w->visible = strchr(flags, 'v') != NULL; w->disabled = strchr(flags, 'd') != NULL;
    w->elevated = strchr(flags, 'e') != NULL;
    char *rest = line + n, *bar = strstr(rest, " | ");
    if (!bar) { strlcpy_(w->exe, rest, sizeof w->exe); return 1; }
    *bar = 0; strlcpy_(w->exe, rest, sizeof w->exe); rest = bar + 3;
    bar = strstr(rest, " | ");
    if (bar) { *bar = 0; strlcpy_(w->title, bar + 3, sizeof w->title); }
    else if (!strncmp(rest + strlen(rest) - 2, " |", 2)) rest[strlen(rest) - 2] = 0;
    strlcpy_(w->cls, rest, sizeof w->cls);
    return 1;
}

static int parse_monitor(char *line, Mon *m)
{
    char dev[64], edid[32] = "-", path[256] = "-"; int n = 0;
    memset(m, 0, sizeof *m);
    char *bar = strstr(line, " | ");
    if (bar) { *bar = 0; strlcpy_(m->name, bar + 3, sizeof m->name); }
    int k = sscanf(line, "monitor %63s %d %d %d %d %d %d %d %d %d %d %31s %255s%n", dev, &m->b.l, &m->b.t, &m->b.r,
                   &m->b.b, &m->w.l, &m->w.t, &m->w.r, &m->w.b, &m->dpi, &m->primary, edid, path, &n);
    if (k < 11) return 0;
    strlcpy_(m->dev, dev, sizeof m->dev);
    if (strcmp(edid, "-") && sscanf(edid, "%x:%x", &m->mfg, &m->prod) == 2) m->has_edid = 1;
    if (strcmp(path, "-")) strlcpy_(m->path, path, sizeof m->path);
    if (m->dpi <= 0) m->dpi = 96;
    return 1;
}

/* Non-window lines keep their place: before the windows (head) or after them (tail). */
static void keep(Desk *d, const char *text) { if (text) append(d->nw ? &d->tail : &d->head, text); }

static void parse(const char *text, Desk *d)
{
    memset(d, 0, sizeof *d);
    char *copy = xstrdup(text), *pending = NULL;
    for (char *p = copy; p && *p;) {
        char *nl = strchr(p, '\n'); if (nl) *nl = 0;
        char line[4096]; strlcpy_(line, p, sizeof line); rtrim(line);
        char raw[4100]; snprintf(raw, sizeof raw, "%s\n", line);
        char *s = line; while (*s == ' ' || *s == '\t') s++;
        Win w; Mon m; unsigned long long h; int x, y; unsigned a, b;
        if (!*s || *s == '#') append(&pending, raw);
        else if (!strncmp(s, "window ", 7) && parse_window(s, &w)) {
            if (d->nw == d->capw) { d->capw = d->capw ? d->capw * 2 : 32; d->w = realloc(d->w, sizeof(Win) * d->capw); }
            if (!d->nw) { d->whead = pending; pending = NULL; }
            w.pre = pending; pending = NULL;
            d->w[d->nw++] = w;
        } else {
            keep(d, pending); free(pending); pending = NULL;
            if (sscanf(s, "foreground %lli", &h) == 1) { d->fg = (H)h; } /* written anew from what is held */
            else {
                if (!strncmp(s, "monitor ", 8)) { if (d->nmon < 16 && parse_monitor(s, &m)) d->mon[d->nmon++] = m; }
                else if (sscanf(s, "cursor %d %d", &x, &y) == 2) { d->has_cursor = 1; d->cx = x; d->cy = y; }
                else if (sscanf(s, "hotkey %i %i", (int *)&a, (int *)&b) == 2 && d->ntaken < 64) { d->taken[d->ntaken].mods = a & 0xF; d->taken[d->ntaken++].vk = b; }
                keep(d, raw);
            }
        }
        p = nl ? nl + 1 : NULL;
    }
    keep(d, pending); free(pending);
    free(copy);
}

static char *render(void)
{
    char *out = xstrdup(D.head), line[4096];
    if (D.fg && find(D.fg)) { snprintf(line, sizeof line, "foreground 0x%lX\n", (unsigned long)D.fg); append(&out, line); }
    if (D.whead) append(&out, D.whead);
    for (int i = 0; i < D.nw; i++) {
        Win *w = &D.w[i];
        char fl[8] = ""; int k = 0;
        if (w->visible) fl[k++] = 'v';
        if (w->disabled) fl[k++] = 'd';
        if (w->elevated) fl[k++] = 'e';
        if (!k) fl[k++] = '-';
        fl[k] = 0;
        const char *sh = w->show == SH_NORMAL ? "normal" : w->show == SH_MAX ? "maximized" : w->restoremax ? "minimized-max" : "minimized";
        char own[32]; if (w->owner) snprintf(own, sizeof own, "0x%lX", (unsigned long)w->owner); else strcpy(own, "0");
        snprintf(line, sizeof line, "window 0x%lX %u %s %s %s 0x%X %d %d %d %d %s | %s | %s\n", (unsigned long)w->h, w->pid,
                 sh, fl, own, w->exstyle, w->r.l, w->r.t, w->r.r, w->r.b, w->exe, w->cls, w->title);
        if (w->pre) append(&out, w->pre);
        append(&out, line);
    }
    if (D.tail) append(&out, D.tail);
    return out;
}

static char *read_fd(int fd)
{
    size_t cap = 8192, n = 0; char *buf = malloc(cap); ssize_t k;
    lseek(fd, 0, SEEK_SET);
    while ((k = read(fd, buf + n, cap - n - 1)) > 0) { n += (size_t)k; if (n + 1 >= cap) { cap *= 2; buf = realloc(buf, cap); } }
    buf[n] = 0;
    return buf;
}

static int same_stamp(const struct stat *a, const struct stat *b)
{
    return a->st_ino == b->st_ino && a->st_dev == b->st_dev && a->st_size == b->st_size
        && a->st_mtim.tv_sec == b->st_mtim.tv_sec && a->st_mtim.tv_nsec == b->st_mtim.tv_nsec;
}

/* Takes the file's content as the desktop; with events unless first is set. */
static void take(const char *text, int first)
{
    Desk n; parse(text, &n);
    for (int i = 0; i < n.nw; i++) { /* keep what lives in memory only */
        Win *o = find(n.w[i].h);
        if (o) { n.w[i].has_rgn = o->has_rgn; n.w[i].rgn = o->rgn; }
    }
    Desk old = D; D = n;
    if (!first) {
        for (int i = 0; i < old.nw; i++) if (!find(old.w[i].h)) diff_win(&old.w[i], NULL, 1);
        for (int j = 0; j < D.nw; j++) {
            Win *o = NULL;
            for (int i = 0; i < old.nw; i++) if (old.w[i].h == D.w[j].h) o = &old.w[i];
            diff_win(o, &D.w[j], 1);
        }
        Win *f = find(D.fg);
        if (f && D.fg != old.fg) raise_ev(EV_FOREGROUND, f);
    }
    free_desk(&old);
}

/* Reads the desktop file again when it changed. fd: the file, already locked, or -1. */
static void refresh(int fd)
{
    const char *p = getenv("LAYOUTKEEPER_DESKTOP");
    if (!p || !*p) { if (dpath) { free(dpath); dpath = NULL; free_desk(&D); free(known); known = NULL; have_kst = 0; } return; }
    int first = 0;
    if (!dpath || strcmp(dpath, p)) {
        free(dpath); dpath = xstrdup(p); free(dbase);
        char dir[4096]; strlcpy_(dir, p, sizeof dir);
        char *sl = strrchr(dir, '/'); if (sl) sl[sl == dir ? 1 : 0] = 0; else strcpy(dir, ".");
        dbase = realpath(dir, NULL); if (!dbase) dbase = xstrdup(dir);
        free(known); known = NULL; have_kst = 0; first = 1;
    }
    struct stat st;
    int own = fd < 0;
    if (own ? stat(dpath, &st) : fstat(fd, &st)) return;
    if (have_kst && same_stamp(&st, &kst) && time(NULL) - st.st_mtim.tv_sec > 2) return;
    if (own) { fd = open(dpath, O_RDONLY | O_CLOEXEC); if (fd < 0) return; flock(fd, LOCK_SH); fstat(fd, &st); }
    char *text = read_fd(fd);
    if (own) { flock(fd, LOCK_UN); close(fd); }
    kst = st; have_kst = 1;
    if (known && !strcmp(known, text)) { free(text); return; }
    take(text, first);
    free(known); known = text;
}

static void write_back(int fd)
{
    char *text = render();
    if (ftruncate(fd, 0) == 0) {
        lseek(fd, 0, SEEK_SET);
        size_t n = strlen(text), off = 0;
        while (off < n) { ssize_t k = write(fd, text + off, n - off); if (k <= 0) break; off += (size_t)k; }
        fstat(fd, &kst); have_kst = 1;
    }
    free(known); known = text;
}

static void enter(void)
{
    pthread_mutex_lock(&mu);
    if (!start_tick) start_tick = tick();
    refresh(-1);
}

/* For calls that change the desktop: the file stays locked until the change is written. */
static void enter_w(void)
{
    pthread_mutex_lock(&mu);
    if (!start_tick) start_tick = tick();
    const char *p = getenv("LAYOUTKEEPER_DESKTOP");
    wfd = p && *p ? open(p, O_RDWR | O_CLOEXEC) : -1;
    if (wfd >= 0) flock(wfd, LOCK_EX);
    refresh(wfd);
    dirty = 0;
}

static void leave(void)
{
    if (wfd >= 0) { if (dirty) write_back(wfd); flock(wfd, LOCK_UN); close(wfd); wfd = -1; }
    dirty = 0;
    pthread_mutex_unlock(&mu);
    flush_events();
}

#define RET(err, val) do { leave(); errno = (err); return (val); } while (0)

/* ---------- changing windows ---------- */

static void move_z(int from, int to)
{
    if (from == to || from < 0) return;
    Win w = D.w[from];
    if (from < to) memmove(&D.w[from], &D.w[from + 1], sizeof(Win) * (to - from));
    else memmove(&D.w[to + 1], &D.w[to], sizeof(Win) * (from - to));
    D.w[to] = w;
}

/* Top of the window's band: topmost windows stay above the others. */
static void to_top(H h)
{
    int i = idx_of(h), top = 0; if (i < 0) return;
    if (!(D.w[i].exstyle & WS_EX_TOPMOST))
        for (; top < D.nw; top++) if (top != i && !(D.w[top].exstyle & WS_EX_TOPMOST)) break;
    move_z(i, top > i ? top - 1 : top);
}

static void insert_after(H h, H after)
{
    int i = idx_of(h); if (i < 0) return;
    Win *w = &D.w[i];
    if (after == 0) to_top(h);
    else if (after == (H)1) { w->exstyle &= ~WS_EX_TOPMOST; move_z(i, D.nw - 1); }
    else if (after == (H)-1) { w->exstyle |= WS_EX_TOPMOST; move_z(i, 0); }
    else if (after == (H)-2) { if (w->exstyle & WS_EX_TOPMOST) { w->exstyle &= ~WS_EX_TOPMOST; to_top(h); } }
    else {
        int j = idx_of(after);
        if (j < 0 || j == i) return;
        move_z(i, j > i ? j : j + 1);
    }
}

/* The window that gets activated when the foreground one goes away: next in z-order. */
static void next_foreground(H gone)
{
    if (D.fg != gone) return;
    D.fg = 0;
    for (int i = 0; i < D.nw; i++)
        if (D.w[i].h != gone && D.w[i].visible && D.w[i].show != SH_MIN && !D.w[i].owner) { D.fg = D.w[i].h; raise_ev(EV_FOREGROUND, &D.w[i]); return; }
}

static void activate(H h)
{
    Win *w = find(h); if (!w) return;
    to_top(h);
    w = find(h);
    if (D.fg != h) { D.fg = h; fg_foreign = 0; raise_ev(EV_FOREGROUND, w); }
}

/* ShowWindow's commands; placement: from SetWindowPlacement, which brings its own restore flag. */
static void do_show(Win *w, int cmd, int placement)
{
    switch (cmd) {
    case 0: w->visible = 0; break; /* SW_HIDE */
    case 2: case 6: case 7: case 11: /* SW_SHOWMINIMIZED, SW_MINIMIZE, SW_SHOWMINNOACTIVE, SW_FORCEMINIMIZE */
        if (w->show != SH_MIN) { if (!placement) w->restoremax = w->show == SH_MAX; w->show = SH_MIN; }
        w->visible = 1; break;
    case 3: w->show = SH_MAX; w->visible = 1; break; /* SW_SHOWMAXIMIZED */
    case 1: case 4: case 9: case 10: /* SW_SHOWNORMAL, SW_SHOWNOACTIVATE, SW_RESTORE, SW_SHOWDEFAULT */
        if (w->show == SH_MIN) w->show = w->restoremax ? SH_MAX : SH_NORMAL;
        else if (w->show == SH_MAX) w->show = SH_NORMAL;
        w->visible = 1; break;
    case 5: case 8: w->visible = 1; break; /* SW_SHOW, SW_SHOWNA */
    }
}

static void after_change(Win *w, const Win *old, int cmd_activates)
{
    diff_win(old, w, 0);
    H h = w->h;
    if ((!w->visible || w->show == SH_MIN) && D.fg == h) next_foreground(h);
    if (cmd_activates && w->visible && w->show != SH_MIN) activate(h);
    dirty = 1;
}

static void close_window(H h)
{
    int i = idx_of(h); if (i < 0) return;
    Win w = D.w[i];
    diff_win(&w, NULL, 0);
    free(w.pre);
    memmove(&D.w[i], &D.w[i + 1], sizeof(Win) * (D.nw - i - 1));
    D.nw--;
    for (int k = 0; k < D.nw; k++) /* an owner that waited on this dialog is free again */
        if (D.w[k].h == w.owner && D.w[k].disabled) {
            int others = 0;
            for (int j = 0; j < D.nw; j++) if (D.w[j].owner == w.owner && D.w[j].visible) others = 1;
            if (!others) D.w[k].disabled = 0;
        }
    next_foreground(h);
    dirty = 1;
}

/* ---------- user32: windows ---------- */

typedef BOOL (*ENUMWNDPROC)(H, intptr_t);

API BOOL EnumWindows(ENUMWNDPROC proc, intptr_t lp)
{
    enter();
    int n = D.nw; H *list = malloc(sizeof(H) * (n ? n : 1));
    for (int i = 0; i < n; i++) list[i] = D.w[i].h;
    leave();
    BOOL go = 1;
    for (int i = 0; i < n && go; i++) go = proc(list[i], lp);
    free(list);
    errno = 0;
    return 1;
}

#define HELD_OR(h, foreign_val, invalid_val) \
    Win *w = find(h); \
    if (!w) { if ((h) && foreign(h)) RET(0, foreign_val); RET(ERR_INVALID_WINDOW_HANDLE, invalid_val); }

API BOOL IsWindow(H h) { enter(); HELD_OR(h, 1, 0); RET(0, 1); }
API BOOL IsWindowVisible(H h) { enter(); HELD_OR(h, 1, 0); RET(0, w->visible); }
API BOOL IsWindowEnabled(H h) { enter(); HELD_OR(h, 1, 0); RET(0, !w->disabled); }
API BOOL IsIconic(H h) { enter(); HELD_OR(h, 0, 0); RET(0, w->show == SH_MIN); }
API BOOL IsZoomed(H h) { enter(); HELD_OR(h, 0, 0); RET(0, w->show == SH_MAX); }

API H GetDesktopWindow(void) { return DESKTOP_HWND; }

API H GetWindow(H h, uint32_t cmd)
{
    enter(); HELD_OR(h, 0, 0);
    int i = idx_of(h);
    switch (cmd) {
    case 0: RET(0, D.w[0].h);                              /* GW_HWNDFIRST */
    case 1: RET(0, D.w[D.nw - 1].h);                       /* GW_HWNDLAST */
    case 2: RET(0, i + 1 < D.nw ? D.w[i + 1].h : 0);       /* GW_HWNDNEXT */
    case 3: RET(0, i > 0 ? D.w[i - 1].h : 0);              /* GW_HWNDPREV */
    case 4: RET(0, w->owner);                              /* GW_OWNER */
    case 6:                                                /* GW_ENABLEDPOPUP */
        for (int k = 0; k < D.nw; k++) if (D.w[k].owner == h && D.w[k].visible && !D.w[k].disabled) RET(0, D.w[k].h);
        RET(0, 0);
    default: RET(0, 0);                                    /* GW_CHILD: top-level windows only */
    }
}

API H GetAncestor(H h, uint32_t flags)
{
    enter();
    Win *w = find(h);
    if (!w) { if (h && foreign(h)) RET(0, flags == 1 ? DESKTOP_HWND : h); RET(ERR_INVALID_WINDOW_HANDLE, 0); }
    if (flags == 1) RET(0, DESKTOP_HWND);                  /* GA_PARENT */
    if (flags == 3) {                                      /* GA_ROOTOWNER */
        H r = h; int guard = 0; Win *o;
        while ((o = find(r)) && o->owner && find(o->owner) && guard++ < 64) r = o->owner;
        RET(0, r);
    }
    RET(0, h);                                             /* GA_ROOT */
}

API H GetLastActivePopup(H h)
{
    enter(); HELD_OR(h, h, 0);
    for (int k = 0; k < D.nw; k++) if (D.w[k].owner == h && D.w[k].visible) RET(0, D.w[k].h);
    RET(0, h);
}

API H GetForegroundWindow(void)
{
    enter();
    if (fg_foreign) RET(0, fg_foreign);
    RET(0, find(D.fg) ? D.fg : 0);
}

API BOOL SetForegroundWindow(H h)
{
    enter_w();
    Win *w = find(h);
    if (!w) {
        if (h && foreign(h)) { if (D.fg) { D.fg = 0; dirty = 1; } fg_foreign = h; RET(0, 1); }
        RET(ERR_INVALID_WINDOW_HANDLE, 0);
    }
    activate(h); dirty = 1;
    RET(0, 1);
}

API H WindowFromPoint(POINT_ pt)
{
    enter();
    for (int i = 0; i < D.nw; i++) {
        Win *w = &D.w[i];
        if (!w->visible || w->show == SH_MIN) continue;
        RECT_ r = cur_rect(w);
        if (w->has_rgn) { RECT_ g = { r.l + w->rgn.l, r.t + w->rgn.t, r.l + w->rgn.r, r.t + w->rgn.b }; r = g; }
        if (pt.x >= r.l && pt.x < r.r && pt.y >= r.t && pt.y < r.b) RET(0, w->h);
    }
    RET(0, 0);
}

API H FindWindowExW(H parent, H after, const WCHAR *cls, const WCHAR *title)
{
    enter();
    char c[512], t[1024];
    u16to8(cls, c, sizeof c); u16to8(title, t, sizeof t);
    if (parent && parent != DESKTOP_HWND) RET(0, 0);        /* no child windows here */
    int i = 0;
    if (after) { i = idx_of(after) + 1; if (i == 0) RET(ERR_INVALID_WINDOW_HANDLE, 0); }
    for (; i < D.nw; i++)
        if ((!cls || !strcasecmp(c, D.w[i].cls)) && (!title || !strcmp(t, D.w[i].title))) RET(0, D.w[i].h);
    RET(ERR_FILE_NOT_FOUND, 0);
}

API int GetWindowTextLengthW(H h) { enter(); HELD_OR(h, 0, 0); RET(0, u8to16(w->title, NULL, 0)); }

API int GetWindowTextW(H h, WCHAR *buf, int max)
{
    enter();
    if (buf && max > 0) buf[0] = 0;
    HELD_OR(h, 0, 0);
    RET(0, copy_w(w->title, buf, max));
}

API int GetClassNameW(H h, WCHAR *buf, int max)
{
    enter();
    if (buf && max > 0) buf[0] = 0;
    HELD_OR(h, 0, 0);
    if (max <= 0) RET(ERR_INSUFFICIENT_BUFFER, 0);
    RET(0, copy_w(w->cls, buf, max));
}

API uint32_t GetWindowThreadProcessId(H h, uint32_t *pid)
{
    enter();
    Win *w = find(h);
    if (!w) {
        if (h && foreign(h)) { if (pid) *pid = (uint32_t)getpid(); RET(0, (uint32_t)getpid()); }
        if (pid) *pid = 0;
        RET(ERR_INVALID_WINDOW_HANDLE, 0);
    }
    if (pid) *pid = w->pid;
    RET(0, w->pid); /* the process's main thread: on Linux its id is the process id */
}

static intptr_t style_of(const Win *w)
{
    intptr_t s = 0x00CF0000; /* WS_OVERLAPPEDWINDOW */
    if (w->owner) s = (intptr_t)0x80C80000; /* WS_POPUP | WS_CAPTION | WS_SYSMENU */
    if (w->visible) s |= 0x10000000;
    if (w->disabled) s |= 0x08000000;
    if (w->show == SH_MIN) s |= 0x20000000;
    if (w->show == SH_MAX) s |= 0x01000000;
    return s;
}

API intptr_t GetWindowLongPtrW(H h, int idx)
{
    enter(); HELD_OR(h, 0, 0);
    switch (idx) {
    case -20: RET(0, (intptr_t)w->exstyle);    /* GWL_EXSTYLE */
    case -16: RET(0, style_of(w));             /* GWL_STYLE */
    case -8: RET(0, (intptr_t)w->owner);       /* GWLP_HWNDPARENT */
    case -12: case -21: RET(0, 0);             /* GWLP_ID, GWLP_USERDATA */
    default: RET(ERR_INVALID_INDEX, 0);
    }
}
API intptr_t GetWindowLongW(H h, int idx) { return GetWindowLongPtrW(h, idx); }

API BOOL GetWindowRect(H h, RECT_ *r)
{
    enter(); HELD_OR(h, 1, 0);
    if (r) *r = cur_rect(w);
    RET(0, 1);
}

typedef struct { uint32_t length, flags, showCmd; POINT_ ptMin, ptMax; RECT_ rc; } WINDOWPLACEMENT_;

API BOOL GetWindowPlacement(H h, WINDOWPLACEMENT_ *wp)
{
    enter(); HELD_OR(h, 1, 0);
    POINT_ o = (w->exstyle & WS_EX_TOOLWINDOW) ? (POINT_){ 0, 0 } : ws_off(mon_from_rect(w->r, 2));
    wp->flags = w->show == SH_MIN && w->restoremax ? 2 : 0;
    wp->showCmd = w->show == SH_MIN ? 2 : w->show == SH_MAX ? 3 : 1;
    wp->ptMin = w->show == SH_MIN ? (POINT_){ -32000, -32000 } : (POINT_){ -1, -1 };
    wp->ptMax = (POINT_){ -1, -1 };
    wp->rc = (RECT_){ w->r.l - o.x, w->r.t - o.y, w->r.r - o.x, w->r.b - o.y };
    RET(0, 1);
}

API BOOL SetWindowPlacement(H h, const WINDOWPLACEMENT_ *wp)
{
    enter_w(); HELD_OR(h, 1, 0);
    if (!wp || wp->length != sizeof(WINDOWPLACEMENT_)) RET(ERR_INVALID_PARAMETER, 0);
    if (w->elevated) RET(ERR_ACCESS_DENIED, 0);
    Win old = *w;
    RECT_ r = wp->rc;
    if (!(w->exstyle & WS_EX_TOOLWINDOW)) { /* workspace -> screen: the monitor whose work area it lands on */
        int m = mon_from_rect(r, 2);
        for (int i = 0; i < D.nmon; i++) {
            POINT_ o = ws_off(i); RECT_ s = { r.l + o.x, r.t + o.y, r.r + o.x, r.b + o.y };
            if (mon_from_rect(s, 2) == i) { m = i; break; }
        }
        POINT_ o = ws_off(m); r = (RECT_){ r.l + o.x, r.t + o.y, r.r + o.x, r.b + o.y };
    }
    w->r = r;
    w->restoremax = (wp->flags & 2) != 0;
    do_show(w, (int)wp->showCmd, 1);
    int cmd = (int)wp->showCmd;
    after_change(w, &old, cmd == 1 || cmd == 3 || cmd == 5 || cmd == 9);
    RET(0, 1);
}

enum { SWP_NOSIZE = 1, SWP_NOMOVE = 2, SWP_NOZORDER = 4, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40, SWP_HIDEWINDOW = 0x80 };

/* One SetWindowPos on a held window; returns an error code. */
static int set_pos(Win *w, H after, int x, int y, int cx, int cy, uint32_t f)
{
    if (w->elevated) return ERR_ACCESS_DENIED;
    Win old = *w; H h = w->h;
    if (w->show == SH_NORMAL) { /* a minimized or maximized window keeps its restored place */
        if (!(f & SWP_NOMOVE)) { int ww = w->r.r - w->r.l, hh = w->r.b - w->r.t; w->r = (RECT_){ x, y, x + ww, y + hh }; }
        if (!(f & SWP_NOSIZE)) { w->r.r = w->r.l + (cx < 0 ? 0 : cx); w->r.b = w->r.t + (cy < 0 ? 0 : cy); }
    }
    if (f & SWP_SHOWWINDOW) w->visible = 1;
    if (f & SWP_HIDEWINDOW) w->visible = 0;
    diff_win(&old, w, 0);
    if (!(f & SWP_NOZORDER)) insert_after(h, after);
    w = find(h);
    if ((!w->visible) && D.fg == h) next_foreground(h);
    if (!(f & SWP_NOACTIVATE) && w->visible && w->show != SH_MIN) activate(h);
    dirty = 1;
    return 0;
}

API BOOL SetWindowPos(H h, H after, int x, int y, int cx, int cy, uint32_t flags)
{
    enter_w(); HELD_OR(h, 1, 0);
    int err = set_pos(w, after, x, y, cx, cy, flags);
    RET(err, !err);
}

typedef struct { H h, after; int x, y, cx, cy; uint32_t f; } Defer;
typedef struct { int used, n, cap; Defer *d; } Batch;
static Batch batches[64];
#define HDWP_BASE ((H)0x0DE00000)

static Batch *batch(H hd)
{
    if (hd < HDWP_BASE || hd >= HDWP_BASE + 64) return NULL;
    Batch *b = &batches[hd - HDWP_BASE];
    return b->used ? b : NULL;
}

API H BeginDeferWindowPos(int n)
{
    enter();
    if (n < 0) RET(ERR_INVALID_PARAMETER, 0);
    for (int i = 0; i < 64; i++)
        if (!batches[i].used) { batches[i] = (Batch){ 1, 0, 0, NULL }; RET(0, HDWP_BASE + i); }
    RET(8 /* ERROR_NOT_ENOUGH_MEMORY */, 0);
}

API H DeferWindowPos(H hd, H h, H after, int x, int y, int cx, int cy, uint32_t f)
{
    enter();
    Batch *b = batch(hd);
    if (!b) RET(ERR_INVALID_HANDLE, 0);
    if (!find(h) && !(h && foreign(h))) { free(b->d); b->used = 0; RET(ERR_INVALID_WINDOW_HANDLE, 0); }
    if (b->n == b->cap) { b->cap = b->cap ? b->cap * 2 : 8; b->d = realloc(b->d, sizeof(Defer) * b->cap); }
    b->d[b->n++] = (Defer){ h, after, x, y, cx, cy, f };
    RET(0, hd);
}

API BOOL EndDeferWindowPos(H hd)
{
    enter_w();
    Batch *b = batch(hd);
    if (!b) RET(ERR_INVALID_HANDLE, 0);
    int err = 0;
    for (int i = 0; i < b->n; i++) {
        Win *w = find(b->d[i].h);
        if (w) { int e = set_pos(w, b->d[i].after, b->d[i].x, b->d[i].y, b->d[i].cx, b->d[i].cy, b->d[i].f); if (e) err = e; }
    }
    free(b->d); b->used = 0;
    RET(err, !err);
}

API BOOL ShowWindow(H h, int cmd)
{
    enter_w(); HELD_OR(h, 0, 0);
    BOOL was = w->visible;
    if (w->elevated) RET(0, was);
    Win old = *w;
    do_show(w, cmd, 0);
    after_change(w, &old, cmd == 1 || cmd == 3 || cmd == 5 || cmd == 9 || cmd == 2);
    RET(0, was);
}

API BOOL ClientToScreen(H h, POINT_ *p)
{
    enter(); HELD_OR(h, 1, 0);
    RECT_ r = cur_rect(w); /* no caption or border in this desktop: the client area is the window */
    p->x += r.l; p->y += r.t;
    RET(0, 1);
}

API BOOL ScreenToClient(H h, POINT_ *p)
{
    enter(); HELD_OR(h, 1, 0);
    RECT_ r = cur_rect(w);
    p->x -= r.l; p->y -= r.t;
    RET(0, 1);
}

/* Regions (gdi32 CreateRectRgn / DeleteObject, user32 SetWindowRgn / GetWindowRgnBox). */
typedef struct { int used; RECT_ r; } Rgn;
static Rgn rgns[1024];
#define HRGN_BASE ((H)0x04040000)

static Rgn *rgn(H h) { return h >= HRGN_BASE && h < HRGN_BASE + 1024 && rgns[h - HRGN_BASE].used ? &rgns[h - HRGN_BASE] : NULL; }

API H CreateRectRgn(int l, int t, int r, int b)
{
    enter();
    for (int i = 0; i < 1024; i++)
        if (!rgns[i].used) {
            rgns[i].used = 1;
            rgns[i].r = (RECT_){ l < r ? l : r, t < b ? t : b, l < r ? r : l, t < b ? b : t };
            RET(0, HRGN_BASE + i);
        }
    RET(8, 0);
}

API BOOL DeleteObject(H h)
{
    enter();
    Rgn *g = rgn(h);
    if (!g) RET(ERR_INVALID_HANDLE, 0); /* no other GDI objects live here */
    g->used = 0;
    RET(0, 1);
}

API int SetWindowRgn(H h, H hr, BOOL redraw)
{
    (void)redraw;
    enter();
    Win *w = find(h);
    Rgn *g = rgn(hr);
    if (!w && !(h && foreign(h))) RET(ERR_INVALID_WINDOW_HANDLE, 0);
    if (w) { w->has_rgn = g != NULL; if (g) w->rgn = g->r; }
    if (g) g->used = 0; /* the system owns the region now */
    RET(0, 1);
}

API int GetWindowRgnBox(H h, RECT_ *r)
{
    enter();
    Win *w = find(h);
    if (!w || !w->has_rgn) RET(0, 0); /* ERROR: no region */
    *r = w->rgn;
    RET(0, 2); /* SIMPLEREGION */
}

API BOOL SetWindowDisplayAffinity(H h, uint32_t aff)
{
    (void)aff;
    enter(); HELD_OR(h, 1, 0);
    RET(ERR_ACCESS_DENIED, 0); /* only the calling process's own windows */
}

API BOOL PrintWindow(H h, H hdc, uint32_t flags) { (void)h; (void)hdc; (void)flags; errno = 0; return 0; }
API BOOL ReleaseCapture(void) { errno = 0; return 1; }

/* ---------- user32: messages ---------- */

enum { WM_CLOSE = 0x10, WM_COMMAND = 0x111, WM_SYSCOMMAND = 0x112 };

/* What a window does with a message it is sent or posted; returns an error code. */
static int deliver(H h, uint32_t msg, uintptr_t wp)
{
    Win *w = find(h);
    if (!w) return h && foreign(h) ? 0 : ERR_INVALID_WINDOW_HANDLE;
    if (w->elevated && msg >= 0x10) return ERR_ACCESS_DENIED; /* UIPI */
    Win old = *w;
    if (msg == WM_CLOSE || (msg == WM_SYSCOMMAND && (wp & 0xFFF0) == 0xF060)) close_window(h);
    else if (msg == WM_COMMAND && (wp & 0xFFFF) == 2 /* IDCANCEL */ && w->owner) close_window(h); /* a dialog's Cancel */
    else if (msg == WM_SYSCOMMAND && (wp & 0xFFF0) == 0xF020) { do_show(w, 6, 0); after_change(w, &old, 0); }
    else if (msg == WM_SYSCOMMAND && (wp & 0xFFF0) == 0xF030) { do_show(w, 3, 0); after_change(w, &old, 1); }
    else if (msg == WM_SYSCOMMAND && (wp & 0xFFF0) == 0xF120) { do_show(w, 9, 0); after_change(w, &old, 1); }
    return 0;
}

API BOOL PostMessageW(H h, uint32_t msg, uintptr_t wp, intptr_t lp)
{
    (void)lp;
    enter_w();
    int err = deliver(h, msg, wp);
    RET(err, !err);
}

API intptr_t SendMessageW(H h, uint32_t msg, uintptr_t wp, intptr_t lp)
{
    (void)lp;
    enter_w();
    int err = deliver(h, msg, wp);
    RET(err, 0);
}

static char *wmsgs[256]; static int nwmsgs;

API uint32_t RegisterWindowMessageW(const WCHAR *s)
{
    enter();
    char name[512]; u16to8(s, name, sizeof name);
    if (!s || !*name) RET(ERR_INVALID_PARAMETER, 0);
    for (int i = 0; i < nwmsgs; i++) if (!strcasecmp(wmsgs[i], name)) RET(0, 0xC000 + i);
    if (nwmsgs == 256) RET(8, 0);
    wmsgs[nwmsgs] = xstrdup(name);
    RET(0, 0xC000 + nwmsgs++);
}

/* ---------- user32: WinEvent hooks ---------- */

API H SetWinEventHook(uint32_t min, uint32_t max, H hmod, void *proc, uint32_t pid, uint32_t tid, uint32_t flags)
{
    (void)hmod;
    enter();
    if (!proc) RET(ERR_INVALID_FILTER_PROC, 0);
    if (min > max || nhooks == 64) RET(ERR_INVALID_PARAMETER, 0);
    Hook *k = &hooks[nhooks++];
    memset(k, 0, sizeof *k);
    k->id = next_hook++; k->min = min; k->max = max; k->pid = pid; k->tid = tid; k->flags = flags;
    k->proc = proc; k->thread = pthread_self();
    RET(0, k->id);
}

API BOOL UnhookWinEvent(H id)
{
    enter();
    for (int i = 0; i < nhooks; i++)
        if (hooks[i].id == id) {
            free(hooks[i].q);
            memmove(&hooks[i], &hooks[i + 1], sizeof(Hook) * (nhooks - i - 1));
            nhooks--;
            RET(0, 1);
        }
    RET(ERR_INVALID_HANDLE, 0);
}

/* ---------- user32: input ---------- */

static uint8_t keys_down[256];

API int16_t GetAsyncKeyState(int vk)
{
    enter();
    if (vk < 0 || vk > 255) RET(0, 0);
    int down = keys_down[vk];
    if (vk == 0x10) down = keys_down[0xA0] || keys_down[0xA1] || keys_down[0x10];
    if (vk == 0x11) down = keys_down[0xA2] || keys_down[0xA3] || keys_down[0x11];
    if (vk == 0x12) down = keys_down[0xA4] || keys_down[0xA5] || keys_down[0x12];
    RET(0, down ? (int16_t)0x8000 : 0);
}

/* Synthesized keys: the stand-in's windows take no typing, but the key state follows them. */
API void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    (void)scan; (void)extra;
    enter();
    keys_down[vk] = !(flags & 2); /* KEYEVENTF_KEYUP */
    leave(); errno = 0;
}

API BOOL GetCursorPos(POINT_ *p)
{
    enter();
    if (D.has_cursor) { p->x = D.cx; p->y = D.cy; }
    else { int m = primary_mon(); *p = m >= 0 ? (POINT_){ (D.mon[m].b.l + D.mon[m].b.r) / 2, (D.mon[m].b.t + D.mon[m].b.b) / 2 } : (POINT_){ 0, 0 }; }
    RET(0, 1);
}

typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO_;

API BOOL GetLastInputInfo(LASTINPUTINFO_ *li)
{
    enter();
    if (!li || li->cbSize != sizeof *li) RET(ERR_INVALID_PARAMETER, 0);
    li->dwTime = start_tick; /* nobody has touched this desktop's keyboard or mouse since it started */
    RET(0, 1);
}

typedef struct { H h; int id; uint32_t mods, vk; } HotReg;
static HotReg hots[256]; static int nhots;

API BOOL RegisterHotKey(H h, int id, uint32_t mods, uint32_t vk)
{
    enter();
    if (h && find(h)) RET(ERR_WINDOW_OF_OTHER_THREAD, 0);
    if (h && !foreign(h)) RET(ERR_INVALID_WINDOW_HANDLE, 0);
    uint32_t m = mods & 0xF;
    for (int i = 0; i < D.ntaken; i++) if (D.taken[i].mods == m && D.taken[i].vk == vk) RET(ERR_HOTKEY_ALREADY_REGISTERED, 0);
    for (int i = 0; i < nhots; i++)
        if ((hots[i].mods == m && hots[i].vk == vk) || (hots[i].h == h && hots[i].id == id)) RET(ERR_HOTKEY_ALREADY_REGISTERED, 0);
    if (nhots == 256) RET(8, 0);
    hots[nhots++] = (HotReg){ h, id, m, vk };
    RET(0, 1);
}

API BOOL UnregisterHotKey(H h, int id)
{
    enter();
    for (int i = 0; i < nhots; i++)
        if (hots[i].h == h && hots[i].id == id) { hots[i] = hots[--nhots]; RET(0, 1); }
    RET(ERR_HOTKEY_NOT_REGISTERED, 0);
}

API int GetKeyboardLayoutList(int n, H *list)
{
    if (n > 0 && list) list[0] = US_LAYOUT;
    errno = 0;
    return 1;
}

API H GetKeyboardLayout(uint32_t tid) { (void)tid; errno = 0; return US_LAYOUT; }

/* US English: scan code of each virtual key (set 1). */
static uint8_t us_scan(uint32_t vk)
{
    static const char *letters = "\x1e\x30\x2e\x20\x12\x21\x22\x23\x17\x24\x25\x26\x32\x31\x18\x19\x10\x13\x1f\x14\x16\x2f\x11\x2d\x15\x2c";
    static const uint8_t digits[10] = { 0x0B, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A };
    if (vk >= 'A' && vk <= 'Z') return (uint8_t)letters[vk - 'A'];
    if (vk >= '0' && vk <= '9') return digits[vk - '0'];
    if (vk >= 0x70 && vk <= 0x79) return (uint8_t)(0x3B + vk - 0x70); /* F1-F10 */
    switch (vk) {
    case 0x7A: return 0x57; case 0x7B: return 0x58; case 0x08: return 0x0E; case 0x09: return 0x0F;
    case 0x0D: return 0x1C; case 0x1B: return 0x01; case 0x20: return 0x39; case 0x10: case 0xA0: return 0x2A;
    case 0xA1: return 0x36; case 0x11: case 0xA2: case 0xA3: return 0x1D; case 0x12: case 0xA4: case 0xA5: return 0x38;
    case 0xBA: return 0x27; case 0xBB: return 0x0D; case 0xBC: return 0x33; case 0xBD: return 0x0C; case 0xBE: return 0x34;
    case 0xBF: return 0x35; case 0xC0: return 0x29; case 0xDB: return 0x1A; case 0xDC: return 0x2B; case 0xDD: return 0x1B;
    case 0xDE: return 0x28; case 0x2D: return 0x52; case 0x2E: return 0x53; case 0x24: return 0x47; case 0x23: return 0x4F;
    case 0x21: return 0x49; case 0x22: return 0x51; case 0x25: return 0x4B; case 0x26: return 0x48; case 0x27: return 0x4D;
    case 0x28: return 0x50; case 0x14: return 0x3A; case 0x90: return 0x45; case 0x91: return 0x46;
    }
    if (vk >= 0x60 && vk <= 0x69) { static const uint8_t np[10] = { 0x52, 0x4F, 0x50, 0x51, 0x4B, 0x4C, 0x4D, 0x47, 0x48, 0x49 }; return np[vk - 0x60]; }
    return 0;
}

/* The character a key types on the US layout, 0 for none. */
static int us_char(uint32_t vk, int shift, int ctrl)
{
    static const char *shifted_digits = ")!@#$%^&*(";
    static const struct { uint8_t vk; char plain, shifted; } oem[] = {
        { 0xBA, ';', ':' }, { 0xBB, '=', '+' }, { 0xBC, ',', '<' }, { 0xBD, '-', '_' }, { 0xBE, '.', '>' },
        { 0xBF, '/', '?' }, { 0xC0, '`', '~' }, { 0xDB, '[', '{' }, { 0xDC, '\\', '|' }, { 0xDD, ']', '}' }, { 0xDE, '\'', '"' } };
    if (ctrl) {
        if (vk >= 'A' && vk <= 'Z') return (int)(vk - 'A' + 1);
        switch (vk) {
        case 0xDB: return 0x1B; case 0xDC: return 0x1C; case 0xDD: return 0x1D; case 0x20: return 0x20;
        case 0x08: return 0x7F; case 0x0D: return 0x0A; case 0x1B: return 0x1B; case 0x03: return 0x03;
        case '6': return shift ? 0x1E : 0; case 0xBD: return shift ? 0x1F : 0;
        }
        return 0;
    }
    if (vk >= 'A' && vk <= 'Z') return shift ? (int)vk : (int)(vk + 32);
    if (vk >= '0' && vk <= '9') return shift ? shifted_digits[vk - '0'] : (int)vk;
    for (size_t i = 0; i < sizeof oem / sizeof oem[0]; i++) if (oem[i].vk == vk) return shift ? oem[i].shifted : oem[i].plain;
    if (vk >= 0x60 && vk <= 0x69) return (int)('0' + vk - 0x60);
    switch (vk) {
    case 0x20: return ' '; case 0x09: return '\t'; case 0x0D: return '\r'; case 0x08: return '\b'; case 0x1B: return 0x1B;
    case 0x6A: return '*'; case 0x6B: return '+'; case 0x6D: return '-'; case 0x6E: return '.'; case 0x6F: return '/';
    }
    return 0;
}

API uint32_t MapVirtualKeyExW(uint32_t code, uint32_t type, H hkl)
{
    (void)hkl; errno = 0;
    switch (type) {
    case 0: return us_scan(code);                                  /* MAPVK_VK_TO_VSC */
    case 1: case 3:                                                /* MAPVK_VSC_TO_VK(_EX) */
        for (uint32_t vk = 1; vk < 256; vk++) if (us_scan(vk) == code && code) return vk;
        return 0;
    case 2: { int c = us_char(code, 0, 0); return c >= 'a' && c <= 'z' ? (uint32_t)(c - 32) : (uint32_t)c; } /* MAPVK_VK_TO_CHAR */
    }
    return 0;
}

API int ToUnicodeEx(uint32_t vk, uint32_t scan, const uint8_t *state, WCHAR *buf, int n, uint32_t flags, H hkl)
{
    (void)scan; (void)flags; (void)hkl; errno = 0;
    int shift = state && ((state[0x10] | state[0xA0] | state[0xA1]) & 0x80);
    int ctrl = state && ((state[0x11] | state[0xA2] | state[0xA3]) & 0x80);
    int alt = state && ((state[0x12] | state[0xA4] | state[0xA5]) & 0x80);
    int caps = state && (state[0x14] & 1);
    if (alt) return 0; /* the US layout types nothing with Alt or AltGr */
    int c = us_char(vk, (vk >= 'A' && vk <= 'Z') ? shift ^ caps : shift, ctrl);
    if (!c) return 0;
    if (buf && n > 0) { buf[0] = (WCHAR)c; if (n > 1) buf[1] = 0; }
    return 1;
}

/* ---------- user32, shcore, gdi32: monitors and DPI ---------- */

typedef BOOL (*MONENUMPROC)(H, H, RECT_ *, intptr_t);

API BOOL EnumDisplayMonitors(H hdc, const RECT_ *clip, MONENUMPROC proc, intptr_t data)
{
    (void)hdc;
    enter();
    int n = D.nmon; RECT_ b[16];
    for (int i = 0; i < n; i++) b[i] = D.mon[i].b;
    leave();
    if (!proc) { errno = ERR_INVALID_PARAMETER; return 0; }
    for (int i = 0; i < n; i++) {
        RECT_ r = b[i];
        if (clip && !area(r, *clip)) continue;
        if (!proc(HMON_BASE + i, 0, &r, data)) break;
    }
    errno = 0;
    return 1;
}

static H hmon(int i) { return i >= 0 ? HMON_BASE + (H)i : 0; }
static int mon_idx(H h) { return h >= HMON_BASE && h < HMON_BASE + (H)D.nmon ? (int)(h - HMON_BASE) : -1; }

API H MonitorFromWindow(H h, uint32_t flags)
{
    enter();
    Win *w = find(h);
    if (!w) RET(0, hmon(flags ? primary_mon() : -1)); /* the program's own windows: their place isn't known here */
    RET(0, hmon(win_mon(w, flags)));
}

API H MonitorFromPoint(POINT_ p, uint32_t flags)
{
    enter();
    RECT_ r = { p.x, p.y, p.x, p.y };
    RET(0, hmon(mon_from_rect(r, flags)));
}

API H MonitorFromRect(const RECT_ *r, uint32_t flags) { enter(); RET(0, hmon(mon_from_rect(*r, flags))); }

typedef struct { uint32_t cbSize; RECT_ rcMonitor, rcWork; uint32_t dwFlags; WCHAR szDevice[32]; } MONITORINFOEXW_;

API BOOL GetMonitorInfoW(H h, MONITORINFOEXW_ *mi)
{
    enter();
    int i = mon_idx(h);
    if (i < 0) RET(ERR_INVALID_PARAMETER, 0);
    if (!mi || (mi->cbSize != 40 && mi->cbSize != sizeof(MONITORINFOEXW_))) RET(ERR_INVALID_PARAMETER, 0);
    mi->rcMonitor = D.mon[i].b; mi->rcWork = D.mon[i].w; mi->dwFlags = D.mon[i].primary ? 1 : 0;
    if (mi->cbSize == sizeof(MONITORINFOEXW_)) copy_w(D.mon[i].dev, mi->szDevice, 32);
    RET(0, 1);
}

static int scale(int v, int dpi) { return (v * dpi + 48) / 96; }

/* System metrics at a DPI: sizes of Windows 10's default look, scaled; screen sizes from the monitors. */
static int metric(int i, int dpi)
{
    int p = primary_mon();
    RECT_ pb = p >= 0 ? D.mon[p].b : (RECT_){ 0, 0, 0, 0 }, pw = p >= 0 ? D.mon[p].w : pb, v = pb;
    for (int k = 0; k < D.nmon; k++) {
        RECT_ b = D.mon[k].b;
        if (b.l < v.l) v.l = b.l;
        if (b.t < v.t) v.t = b.t;
        if (b.r > v.r) v.r = b.r;
        if (b.b > v.b) v.b = b.b;
    }
    switch (i) {
    case 0: return pb.r - pb.l;                 /* SM_CXSCREEN */
    case 1: return pb.b - pb.t;                 /* SM_CYSCREEN */
    case 2: case 3: case 20: case 21: return scale(17, dpi); /* scroll bars */
    case 4: return scale(23, dpi);              /* SM_CYCAPTION */
    case 5: case 6: return 1;                   /* SM_CXBORDER */
    case 7: case 8: return scale(3, dpi);       /* SM_CXFIXEDFRAME */
    case 11: case 12: case 13: case 14: return scale(32, dpi); /* icon, cursor */
    case 15: return scale(20, dpi);             /* SM_CYMENU */
    case 16: return pw.r - pw.l;                /* SM_CXFULLSCREEN */
    case 17: return pw.b - pw.t - scale(23, dpi);
    case 19: return 1;                          /* SM_MOUSEPRESENT */
    case 23: return 0;                          /* SM_SWAPBUTTON */
    case 28: case 34: return scale(136, dpi);   /* SM_CXMIN, SM_CXMINTRACK */
    case 29: case 35: return scale(39, dpi);
    case 30: return scale(36, dpi);             /* SM_CXSIZE */
    case 31: return scale(22, dpi);
    case 32: case 33: return scale(4, dpi);     /* SM_CXSIZEFRAME */
    case 36: case 37: return 4;                 /* SM_CXDOUBLECLK */
    case 43: return 3;                          /* SM_CMOUSEBUTTONS */
    case 45: case 46: return scale(2, dpi);     /* SM_CXEDGE */
    case 49: case 50: return scale(16, dpi);    /* SM_CXSMICON */
    case 57: return scale(160, dpi);            /* SM_CXMINIMIZED */
    case 58: return scale(28, dpi);
    case 59: return v.r - v.l + scale(12, dpi); /* SM_CXMAXTRACK */
    case 60: return v.b - v.t + scale(12, dpi);
    case 61: return pw.r - pw.l + scale(16, dpi); /* SM_CXMAXIMIZED */
    case 62: return pw.b - pw.t + scale(16, dpi);
    case 68: case 69: return 4;                 /* SM_CXDRAG */
    case 75: return 1;                          /* SM_MOUSEWHEELPRESENT */
    case 76: return v.l; case 77: return v.t;   /* virtual screen */
    case 78: return v.r - v.l; case 79: return v.b - v.t;
    case 80: return D.nmon;                     /* SM_CMONITORS */
    case 81: return 1;                          /* SM_SAMEDISPLAYFORMAT */
    case 92: return scale(4, dpi);              /* SM_CXPADDEDBORDER */
    }
    return 0;
}

static int system_dpi(void) { int p = primary_mon(); return p >= 0 ? D.mon[p].dpi : 96; }

API int GetSystemMetrics(int i) { enter(); int v = metric(i, system_dpi()); RET(0, v); }
API int GetSystemMetricsForDpi(int i, uint32_t dpi) { enter(); int v = metric(i, dpi ? (int)dpi : 96); RET(0, v); }

API uint32_t GetDpiForWindow(H h)
{
    enter();
    Win *w = find(h);
    if (!w) { if (h && foreign(h)) RET(0, (uint32_t)system_dpi()); RET(ERR_INVALID_WINDOW_HANDLE, 0); }
    RET(0, (uint32_t)win_dpi(w));
}

API int32_t GetDpiForMonitor(H h, int type, uint32_t *x, uint32_t *y)
{
    enter();
    int i = mon_idx(h);
    if (i < 0 || type < 0 || type > 2) RET(0, HR_E_INVALIDARG);
    if (x) *x = (uint32_t)D.mon[i].dpi;
    if (y) *y = (uint32_t)D.mon[i].dpi;
    RET(0, 0);
}

static int dpi_awareness_set;

API BOOL SetProcessDpiAwarenessContext(intptr_t ctx)
{
    enter();
    if (ctx > -1 || ctx < -5) RET(ERR_INVALID_PARAMETER, 0);
    if (dpi_awareness_set) RET(ERR_ACCESS_DENIED, 0); /* already set for this process */
    dpi_awareness_set = 1;
    RET(0, 1);
}

API H GetDC(H h) { (void)h; errno = 0; return SCREEN_DC; }
API int ReleaseDC(H h, H dc) { (void)h; (void)dc; errno = 0; return 1; }

API int GetDeviceCaps(H dc, int idx)
{
    (void)dc;
    enter();
    int p = primary_mon();
    RECT_ b = p >= 0 ? D.mon[p].b : (RECT_){ 0, 0, 0, 0 };
    int v = 0;
    switch (idx) {
    case 88: case 90: v = system_dpi(); break;          /* LOGPIXELSX/Y */
    case 8: case 118: v = b.r - b.l; break;              /* HORZRES, DESKTOPHORZRES */
    case 10: case 117: v = b.b - b.t; break;             /* VERTRES, DESKTOPVERTRES */
    case 12: v = 32; break;                              /* BITSPIXEL */
    case 14: v = 1; break;                               /* PLANES */
    case 116: v = 60; break;                             /* VREFRESH */
    }
    RET(0, v);
}

/* Display configuration: one adapter, one active path per monitor, in the file's order. */
typedef struct { uint32_t LowPart; int32_t HighPart; } LUID_;
typedef struct { LUID_ adapterId; uint32_t id, modeInfoIdx, statusFlags; } PATH_SOURCE_;
typedef struct {
    LUID_ adapterId; uint32_t id, modeInfoIdx, outputTechnology, rotation, scaling, refreshN, refreshD,
        scanLineOrdering; int32_t targetAvailable; uint32_t statusFlags;
} PATH_TARGET_;
typedef struct { PATH_SOURCE_ source; PATH_TARGET_ target; uint32_t flags; } PATH_INFO_;
typedef struct {
    uint32_t infoType, id; LUID_ adapterId;
    union {
        struct { uint64_t pixelRate; uint32_t hN, hD, vN, vD, acx, acy, tcx, tcy, videoStandard, scanLine; } target;
        struct { uint32_t width, height, pixelFormat; int32_t x, y; } source;
        uint8_t raw[48];
    } u;
} MODE_INFO_;
typedef struct { uint32_t type, size; LUID_ adapterId; uint32_t id; } DEVINFO_HEADER_;
typedef struct { DEVINFO_HEADER_ header; WCHAR viewGdiDeviceName[32]; } SOURCE_NAME_;
typedef struct {
    DEVINFO_HEADER_ header; uint32_t flags, outputTechnology; uint16_t edidManufactureId, edidProductCodeId;
    uint32_t connectorInstance; WCHAR monitorFriendlyDeviceName[64]; WCHAR monitorDevicePath[128];
} TARGET_NAME_;
static const LUID_ ADAPTER = { 0x0000C5D2, 0 };
#define TARGET_ID(i) (0x1100u + (uint32_t)(i))

API int32_t GetDisplayConfigBufferSizes(uint32_t flags, uint32_t *np, uint32_t *nm)
{
    enter();
    if (!np || !nm || !(flags & 0x7)) RET(0, ERR_INVALID_PARAMETER);
    *np = (uint32_t)D.nmon; *nm = 2u * (uint32_t)D.nmon;
    RET(0, 0);
}

API int32_t QueryDisplayConfig(uint32_t flags, uint32_t *np, PATH_INFO_ *paths, uint32_t *nm, MODE_INFO_ *modes, void *topology)
{
    (void)topology;
    enter();
    if (!np || !nm || !paths || !modes || !(flags & 0x7)) RET(0, ERR_INVALID_PARAMETER);
    if (*np < (uint32_t)D.nmon || *nm < 2u * (uint32_t)D.nmon) RET(0, ERR_INSUFFICIENT_BUFFER);
    for (int i = 0; i < D.nmon; i++) {
        Mon *m = &D.mon[i];
        int w = m->b.r - m->b.l, h = m->b.b - m->b.t;
        PATH_INFO_ *p = &paths[i];
        memset(p, 0, sizeof *p);
        p->source = (PATH_SOURCE_){ ADAPTER, (uint32_t)i, 2u * (uint32_t)i, 1 };
        p->target = (PATH_TARGET_){ ADAPTER, TARGET_ID(i), 2u * (uint32_t)i + 1, 0xFFFFFFFFu /* OTHER */, 1, 1, 60, 1, 1, 1, 1 };
        p->flags = 1; /* DISPLAYCONFIG_PATH_ACTIVE */
        MODE_INFO_ *s = &modes[2 * i], *t = &modes[2 * i + 1];
        memset(s, 0, sizeof *s); memset(t, 0, sizeof *t);
        s->infoType = 1; s->id = (uint32_t)i; s->adapterId = ADAPTER;
        s->u.source.width = (uint32_t)w; s->u.source.height = (uint32_t)h; s->u.source.pixelFormat = 4;
        s->u.source.x = m->b.l; s->u.source.y = m->b.t;
        t->infoType = 2; t->id = TARGET_ID(i); t->adapterId = ADAPTER;
        t->u.target.pixelRate = (uint64_t)w * (uint64_t)h * 60u; t->u.target.hN = (uint32_t)h * 60u; t->u.target.hD = 1;
        t->u.target.vN = 60; t->u.target.vD = 1; t->u.target.acx = t->u.target.tcx = (uint32_t)w;
        t->u.target.acy = t->u.target.tcy = (uint32_t)h; t->u.target.videoStandard = 255; t->u.target.scanLine = 1;
    }
    *np = (uint32_t)D.nmon; *nm = 2u * (uint32_t)D.nmon;
    RET(0, 0);
}

API int32_t DisplayConfigGetDeviceInfo(DEVINFO_HEADER_ *h)
{
    enter();
    if (!h) RET(0, ERR_INVALID_PARAMETER);
    if (h->adapterId.LowPart != ADAPTER.LowPart || h->adapterId.HighPart != ADAPTER.HighPart) RET(0, ERR_INVALID_PARAMETER);
    if (h->type == 1) { /* DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME */
        if (h->size != sizeof(SOURCE_NAME_) || h->id >= (uint32_t)D.nmon) RET(0, ERR_INVALID_PARAMETER);
        SOURCE_NAME_ *s = (SOURCE_NAME_ *)h;
        memset(s->viewGdiDeviceName, 0, sizeof s->viewGdiDeviceName);
        copy_w(D.mon[h->id].dev, s->viewGdiDeviceName, 32);
        RET(0, 0);
    }
    if (h->type == 2) { /* DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME */
        uint32_t i = h->id - TARGET_ID(0);
        if (h->size != sizeof(TARGET_NAME_) || h->id < TARGET_ID(0) || i >= (uint32_t)D.nmon) RET(0, ERR_INVALID_PARAMETER);
        TARGET_NAME_ *t = (TARGET_NAME_ *)h; Mon *m = &D.mon[i];
        memset((char *)t + sizeof *h, 0, sizeof *t - sizeof *h);
        t->flags = (m->has_edid ? 4u : 0u) | (m->has_edid && m->name[0] ? 1u : 0u);
        t->outputTechnology = 0xFFFFFFFFu;
        t->edidManufactureId = (uint16_t)m->mfg; t->edidProductCodeId = (uint16_t)m->prod;
        t->connectorInstance = i;
        copy_w(m->name, t->monitorFriendlyDeviceName, 64);
        copy_w(m->path, t->monitorDevicePath, 128);
        RET(0, 0);
    }
    RET(0, ERR_INVALID_PARAMETER);
}

/* ---------- dwmapi, uxtheme ---------- */

API int32_t DwmGetWindowAttribute(H h, int attr, void *out, int cb)
{
    enter();
    Win *w = find(h);
    if (!w) { if (h && foreign(h)) RET(0, 0); RET(0, HR_E_HANDLE); }
    if (!out) RET(0, HR_E_INVALIDARG);
    if (attr == 9) { /* DWMWA_EXTENDED_FRAME_BOUNDS */
        if (cb != (int)sizeof(RECT_)) RET(0, HR_E_INVALIDARG);
        RECT_ r = cur_rect(w);
        if (w->show == SH_NORMAL) { /* Windows 10's invisible resize border: left, right and bottom */
            int f = scale(7, win_dpi(w));
            r.l += f; r.r -= f; r.b -= f;
        }
        memcpy(out, &r, sizeof r); RET(0, 0);
    }
    if (attr == 14 || attr == 1) { /* DWMWA_CLOAKED (never: no virtual desktops here), DWMWA_NCRENDERING_ENABLED */
        if (cb != 4) RET(0, HR_E_INVALIDARG);
        int32_t v = attr == 1; memcpy(out, &v, 4); RET(0, 0);
    }
    RET(0, HR_E_INVALIDARG);
}

API int32_t DwmSetWindowAttribute(H h, int attr, const void *val, int cb)
{
    (void)attr; (void)val; (void)cb;
    enter();
    if (find(h)) RET(0, HR_E_ACCESSDENIED); /* another process's window */
    if (h && foreign(h)) RET(0, 0);
    RET(0, HR_E_HANDLE);
}

/* No compositor here: thumbnails can't be had. */
API int32_t DwmRegisterThumbnail(H dst, H src, H *id) { (void)dst; (void)src; if (id) *id = 0; errno = 0; return HR_DWM_E_COMPOSITIONDISABLED; }
API int32_t DwmUnregisterThumbnail(H id) { (void)id; errno = 0; return HR_E_INVALIDARG; }
API int32_t DwmUpdateThumbnailProperties(H id, const void *p) { (void)id; (void)p; errno = 0; return HR_E_INVALIDARG; }
API int32_t DwmQueryThumbnailSourceSize(H id, int32_t *size) { (void)id; if (size) size[0] = size[1] = 0; errno = 0; return HR_E_INVALIDARG; }

API int32_t SetWindowTheme(H h, const WCHAR *app, const WCHAR *idlist) { (void)h; (void)app; (void)idlist; errno = 0; return 0; }

/* ---------- gdi32: what can't be had ---------- */

API int GetDIBits(H dc, H bmp, uint32_t start, uint32_t lines, void *bits, void *info, uint32_t usage)
{
    (void)dc; (void)bmp; (void)start; (void)lines; (void)bits; (void)info; (void)usage;
    errno = ERR_INVALID_HANDLE; return 0; /* no bitmaps live here */
}

API H AddFontMemResourceEx(void *font, uint32_t size, void *res, uint32_t *n)
{
    (void)font; (void)size; (void)res;
    if (n) *n = 0;
    errno = ERR_INVALID_PARAMETER; return 0; /* no GDI font table here */
}

/* ---------- kernel32, advapi32, ntdll: processes ---------- */

typedef struct { int used, token, elevated; uint32_t pid; char exe[1024]; } KObj;
static KObj kobjs[256];
#define KH_BASE ((H)0x1000)

static KObj *kobj(H h)
{
    if (h < KH_BASE || (h - KH_BASE) % 4 || (h - KH_BASE) / 4 >= 256) return NULL;
    KObj *k = &kobjs[(h - KH_BASE) / 4];
    return k->used ? k : NULL;
}

static H new_kobj(KObj k)
{
    for (int i = 0; i < 256; i++) if (!kobjs[i].used) { k.used = 1; kobjs[i] = k; return KH_BASE + 4 * (H)i; }
    return 0;
}

/* The executable of a window's process, as a full path. */
static void resolve_exe(const char *exe, char *out, size_t n)
{
    int absolute = exe[0] == '/' || exe[0] == '\\' || (exe[0] && exe[1] == ':');
    if (absolute || !dbase) { strlcpy_(out, exe, n); return; }
    while (exe[0] == '.' && exe[1] == '/') exe += 2;
    if (snprintf(out, n, "%s/%s", dbase, exe) >= (int)n) out[n - 1] = 0;
}

API H OpenProcess(uint32_t acc, BOOL inherit, uint32_t pid)
{
    (void)inherit;
    enter();
    if (!pid) RET(ERR_INVALID_PARAMETER, 0);
    KObj k; memset(&k, 0, sizeof k); k.pid = pid;
    int held = 0;
    for (int i = 0; i < D.nw; i++)
        if (D.w[i].pid == pid) { held = 1; k.elevated |= D.w[i].elevated; if (!k.exe[0]) resolve_exe(D.w[i].exe, k.exe, sizeof k.exe); }
    if (!held) { /* a process outside the desktop file: this one, or another live one */
        char p[64]; snprintf(p, sizeof p, "/proc/%u/exe", pid);
        ssize_t n = readlink(p, k.exe, sizeof k.exe - 1);
        if (n < 0) { char d[64]; snprintf(d, sizeof d, "/proc/%u", pid); if (access(d, F_OK)) RET(ERR_INVALID_PARAMETER, 0); n = 0; }
        k.exe[n] = 0;
    }
    if (k.elevated && (acc & ~(0x1000u | 0x100000u))) RET(ERR_ACCESS_DENIED, 0); /* beyond limited query + synchronize */
    H h = new_kobj(k);
    if (!h) RET(8, 0);
    RET(0, h);
}

API BOOL CloseHandle(H h)
{
    enter();
    KObj *k = kobj(h);
    if (!k) RET(ERR_INVALID_HANDLE, 0);
    k->used = 0;
    RET(0, 1);
}

API BOOL QueryFullProcessImageNameW(H h, uint32_t flags, WCHAR *buf, uint32_t *size)
{
    (void)flags;
    enter();
    KObj *k = kobj(h);
    if (!k || k->token) RET(ERR_INVALID_HANDLE, 0);
    if (!size) RET(ERR_INVALID_PARAMETER, 0);
    int n = u8to16(k->exe, NULL, 0);
    if ((uint32_t)n + 1 > *size || !buf) RET(ERR_INSUFFICIENT_BUFFER, 0);
    u8to16(k->exe, buf, (int)*size);
    *size = (uint32_t)n;
    RET(0, 1);
}

API int32_t GetApplicationUserModelId(H h, uint32_t *len, WCHAR *buf)
{
    (void)len; (void)buf;
    enter();
    if (!kobj(h)) RET(0, ERR_INVALID_HANDLE);
    RET(0, APPMODEL_ERROR_NO_APPLICATION); /* desktop programs have no package identity */
}

API BOOL OpenProcessToken(H ph, uint32_t access, H *token)
{
    (void)access;
    enter();
    KObj t; memset(&t, 0, sizeof t); t.token = 1;
    if (ph == (H)-1) t.pid = (uint32_t)getpid(); /* GetCurrentProcess() */
    else { KObj *k = kobj(ph); if (!k || k->token) RET(ERR_INVALID_HANDLE, 0); t.pid = k->pid; t.elevated = k->elevated; }
    H h = new_kobj(t);
    if (!h) RET(8, 0);
    *token = h;
    RET(0, 1);
}

API BOOL GetTokenInformation(H th, int cls, int32_t *info, int len, int32_t *ret)
{
    enter();
    KObj *k = kobj(th);
    if (!k || !k->token) RET(ERR_INVALID_HANDLE, 0);
    if (cls != 20 && cls != 18) RET(ERR_INVALID_PARAMETER, 0); /* TokenElevation, TokenElevationType only */
    if (ret) *ret = 4;
    if (len < 4 || !info) RET(ERR_INSUFFICIENT_BUFFER, 0);
    *info = cls == 20 ? k->elevated : (k->elevated ? 2 : 1);
    RET(0, 1);
}

API int32_t NtQueryInformationProcess(H h, int cls, void *buf, int len, int32_t *ret)
{
    enter();
    KObj *k = kobj(h);
    if (!k || k->token) RET(0, ST_INVALID_HANDLE);
    if (cls != 60) RET(0, ST_INVALID_INFO_CLASS); /* ProcessCommandLineInformation only */
    char line[1100]; snprintf(line, sizeof line, "\"%s\"", k->exe); /* started without arguments, as far as is known */
    int units = u8to16(line, NULL, 0), need = 16 + 2 * (units + 1);
    if (ret) *ret = need;
    if (len < need || !buf) RET(0, ST_INFO_LENGTH_MISMATCH);
    uint8_t *b = buf; WCHAR *text = (WCHAR *)(b + 16);
    u8to16(line, text, units + 1);
    uint16_t l = (uint16_t)(2 * units), ml = (uint16_t)(2 * (units + 1));
    memcpy(b, &l, 2); memcpy(b + 2, &ml, 2); memset(b + 4, 0, 4);
    void *ptr = text; memcpy(b + 8, &ptr, 8);
    RET(0, 0);
}

/* ---------- shell32, shlwapi, ole32, wintrust: what can't be had ---------- */

API intptr_t SHAppBarMessage(uint32_t msg, void *data)
{
    (void)data; errno = 0;
    return msg == 1 ? 1 : 0; /* ABM_NEW refused (no shell to hold app bars); ABM_REMOVE always TRUE */
}

API int32_t SHCreateItemFromParsingName(const WCHAR *name, void *pbc, void *riid, void **out)
{
    (void)name; (void)pbc; (void)riid;
    if (out) *out = NULL;
    errno = 0; return HR_FILE_NOT_FOUND;
}

API int32_t SHGetPropertyStoreForWindow(H h, void *riid, void **out)
{
    (void)h; (void)riid;
    if (out) *out = NULL;
    errno = 0; return HR_E_NOINTERFACE;
}

API int32_t AssocQueryStringW(uint32_t flags, int str, const WCHAR *assoc, const WCHAR *extra, WCHAR *out, uint32_t *n)
{
    (void)flags; (void)str; (void)assoc; (void)extra;
    if (out && n && *n) out[0] = 0;
    errno = 0; return HR_NO_ASSOCIATION;
}

API int32_t StrRetToBufW(void *strret, void *pidl, WCHAR *buf, int cch)
{
    errno = 0;
    if (!strret || !buf || cch <= 0) return HR_E_INVALIDARG;
    uint32_t type; memcpy(&type, strret, 4);
    char tmp[1040];
    if (type == 0) { /* STRRET_WSTR: the string is handed over and freed */
        WCHAR *s; memcpy(&s, (char *)strret + 8, 8);
        u16to8(s, tmp, sizeof tmp); free(s);
    } else if (type == 1) { uint32_t off; memcpy(&off, (char *)strret + 8, 4); strlcpy_(tmp, pidl ? (char *)pidl + off : "", 260); }
    else if (type == 2) strlcpy_(tmp, (char *)strret + 8, 260);
    else return HR_E_FAIL;
    copy_w(tmp, buf, cch);
    return 0;
}

API int32_t PropVariantClear(void *pv)
{
    errno = 0;
    if (!pv) return 0;
    uint16_t vt; memcpy(&vt, pv, 2);
    if (vt == 31 /* VT_LPWSTR */) { void *p; memcpy(&p, (char *)pv + 8, 8); free(p); }
    memset(pv, 0, 24);
    return 0;
}

API int32_t GetRunningObjectTable(uint32_t reserved, void **out) { (void)reserved; if (out) *out = NULL; errno = 0; return HR_CO_E_NOTINITIALIZED; }
API int32_t CreateBindCtx(uint32_t reserved, void **out) { (void)reserved; if (out) *out = NULL; errno = 0; return HR_CO_E_NOTINITIALIZED; }

/* Mono's own COM support calls CoCreateInstance to make a shell object (ShellWindows). Mono on
 * x86-64 ends the process when that creation fails, so it gets an empty object that answers to
 * IUnknown alone: each interface the program asks of it is refused, and its late-bound calls fail
 * in the binder, as they do where Mono has no COM at all. */
static int32_t empty_query(void *self, const uint8_t *iid, void **out)
{
    static const uint8_t iid_unknown[16] = { 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
    *out = memcmp(iid, iid_unknown, 16) == 0 ? self : NULL;
    return *out ? 0 : HR_E_NOINTERFACE;
}
static uint32_t empty_count(void *self) { (void)self; return 1; }
static void *empty_vtable[3] = { (void *)empty_query, (void *)empty_count, (void *)empty_count };
static void *empty_object = empty_vtable;

API int32_t CoCreateInstance(void *clsid, void *outer, uint32_t context, void *iid, void **out)
{
    (void)clsid; (void)outer; (void)context; errno = 0;
    return empty_query(&empty_object, iid, out);
}

typedef struct { uint32_t cbStruct; void *policy, *sip; uint32_t ui, revocation, unionChoice; void *file; uint32_t stateAction; } WINTRUST_DATA_;

API int32_t WinVerifyTrust(H h, void *action, WINTRUST_DATA_ *data)
{
    (void)h; (void)action; errno = 0;
    if (data && data->stateAction == 2) return 0; /* WTD_STATEACTION_CLOSE */
    return HR_TRUST_E_NOSIGNATURE; /* no certificates here: every file reads as unsigned */
}

_Static_assert(sizeof(WINDOWPLACEMENT_) == 44, "WINDOWPLACEMENT");
_Static_assert(sizeof(MONITORINFOEXW_) == 104, "MONITORINFOEXW");
_Static_assert(sizeof(PATH_INFO_) == 72, "DISPLAYCONFIG_PATH_INFO");
_Static_assert(sizeof(MODE_INFO_) == 64, "DISPLAYCONFIG_MODE_INFO");
_Static_assert(sizeof(SOURCE_NAME_) == 84, "DISPLAYCONFIG_SOURCE_DEVICE_NAME");
_Static_assert(sizeof(TARGET_NAME_) == 420, "DISPLAYCONFIG_TARGET_DEVICE_NAME");
