/* Stand-in for Windows' user32.dll: the functions that MainForm calls through
 * [DllImport("user32.dll")] (GetForegroundWindow, GetWindowThreadProcessId, GetWindowText,
 * RegisterHotKey, UnregisterHotKey), built as libuser32.so, which Mono finds for "user32.dll"
 * beside the exe or on LD_LIBRARY_PATH.
 *
 * The windows are the charts of the MT5 terminal stand-in (stubs/mt5). It keeps its state in
 * $MT5STUB_DIR (default $XDG_CONFIG_HOME/mt5stub, else ~/.config/mt5stub):
 *   window_<pid>  the title of terminal <pid>'s focused chart ("EURUSD,H1 - ..."), UTF-8;
 *   foreground    the pid whose window has the focus (no file or 0: another application).
 * A window handle is the terminal's pid. The hotkey table is kept in the same folder
 * ("hotkeys": one "pid hwnd id modifiers vk" line per registration), global like Windows' own.
 * A registered hotkey is also grabbed on the root window of $DISPLAY, and a thread of the
 * library turns each press into WM_HOTKEY for the registering window, posted the way Mono's
 * WinForms posts its own messages (a ClientMessage of type _SWF_PostMessageAtom).
 * Build: gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lpthread
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <unistd.h>
#include <signal.h>
#include <sys/types.h>
#include <sys/stat.h>
#include <poll.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/XKBlib.h>

static void state_path(char *out, size_t n, const char *name)
{
    const char *d = getenv("MT5STUB_DIR");
    if (d && *d) { snprintf(out, n, "%s/%s", d, name); return; }
    const char *x = getenv("XDG_CONFIG_HOME");
    if (x && *x) snprintf(out, n, "%s/mt5stub/%s", x, name);
    else snprintf(out, n, "%s/.config/mt5stub/%s", getenv("HOME") ? getenv("HOME") : "", name);
}

static long read_pid(void)
{
    char p[4096]; long pid = 0;
    state_path(p, sizeof p, "foreground");
    FILE *f = fopen(p, "r");
    if (!f) return 0;
    if (fscanf(f, "%ld", &pid) != 1) pid = 0;
    fclose(f);
    return pid;
}

static int read_title(intptr_t hwnd, char *buf, size_t n)
{
    char name[64], p[4096];
    snprintf(name, sizeof name, "window_%ld", (long)hwnd);
    state_path(p, sizeof p, name);
    FILE *f = fopen(p, "r");
    if (!f) return -1;
    size_t len = fread(buf, 1, n - 1, f);
    fclose(f);
    while (len > 0 && (buf[len - 1] == '\n' || buf[len - 1] == '\r')) len--;
    buf[len] = 0;
    return (int)len;
}

intptr_t GetForegroundWindow(void)
{
    long pid = read_pid();
    char t[1024];
    /* A pid whose window has gone (terminal closed) is no window at all. */
    return pid > 0 && kill((pid_t)pid, 0) == 0 && read_title(pid, t, sizeof t) >= 0 ? (intptr_t)pid : 0;
}

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid)
{
    char t[1024];
    if (hwnd == 0 || read_title(hwnd, t, sizeof t) < 0) { if (pid) *pid = 0; return 0; }
    if (pid) *pid = (uint32_t)hwnd;
    return (uint32_t)hwnd; /* the terminal's main thread id equals its pid on Linux */
}

/* CharSet.Unicode: the buffer is UTF-16; the title file is UTF-8. */
int GetWindowText(intptr_t hwnd, uint16_t *out, int max)
{
    char t[4096];
    if (!out || max <= 0) return 0;
    out[0] = 0;
    if (hwnd == 0 || read_title(hwnd, t, sizeof t) < 0) return 0;
    int n = 0;
    for (unsigned char *s = (unsigned char *)t; *s && n < max - 1; ) {
        uint32_t c = *s++;
        if (c >= 0xF0)      { c = (c & 0x07) << 18; c |= (*s++ & 0x3F) << 12; c |= (*s++ & 0x3F) << 6; c |= *s++ & 0x3F; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*s++ & 0x3F) << 6; c |= *s++ & 0x3F; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6;  c |= *s++ & 0x3F; }
        if (c >= 0x10000) {
            if (n + 2 > max - 1) break;
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 + (c >> 10));
            out[n++] = (uint16_t)(0xDC00 + (c & 0x3FF));
        } else out[n++] = (uint16_t)c;
    }
    out[n] = 0;
    return n;
}

#define MAX_HK 256
struct hk { long pid, hwnd; int id; unsigned mods, vk; };

/* The X side: one connection of this process, whose grabs deliver the key presses to it. */
static Display *dpy;
static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
/* held: the key is down, so with MOD_NOREPEAT its auto-repeat fires nothing. */
static struct grab { long hwnd; int id; KeyCode code; unsigned xmods, norepeat, held; } grabs[MAX_HK];
static int ngrabs, grab_failed;
static int (*prev_handler)(Display *, XErrorEvent *);
/* NumLock (Mod2) and CapsLock do not change a combination. */
static const unsigned lock_mods[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
#define KEY_MODS (ControlMask | Mod1Mask | ShiftMask)

static int on_x_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { grab_failed = 1; return 0; }   /* BadAccess: another client holds the keys */
    return prev_handler ? prev_handler(d, e) : 0;
}

/* The virtual keys HotkeyDialog takes: letters, digits, numpad digits, F1-F24. */
static KeySym vk_keysym(unsigned vk)
{
    if (vk >= 0x41 && vk <= 0x5A) return XK_a + (vk - 0x41);
    if (vk >= 0x30 && vk <= 0x39) return XK_0 + (vk - 0x30);
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    return NoSymbol;
}

static int key_down(KeyCode code)
{
    char keys[32];
    XQueryKeymap(dpy, keys);
    return keys[code / 8] >> (code % 8) & 1;
}

static void *post_hotkeys(void *arg)
{
    (void)arg;
    Atom post = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    struct pollfd p = { ConnectionNumber(dpy), POLLIN, 0 };
    for (;;) {
        poll(&p, 1, 100);
        pthread_mutex_lock(&x_lock);
        /* A key let go while another window had the keyboard sends no release here. */
        for (int i = 0; i < ngrabs; i++)
            if (grabs[i].held && !key_down(grabs[i].code)) grabs[i].held = 0;
        while (XPending(dpy)) {
            XEvent ev;
            XNextEvent(dpy, &ev);
            for (int i = 0; ev.type == KeyRelease && i < ngrabs; i++)
                if (grabs[i].code == ev.xkey.keycode) grabs[i].held = 0;
            if (ev.type != KeyPress) continue;
            for (int i = 0; i < ngrabs; i++) {
                if (grabs[i].code != ev.xkey.keycode || grabs[i].xmods != (ev.xkey.state & KEY_MODS)) continue;
                int repeat = grabs[i].held && grabs[i].norepeat;
                grabs[i].held = 1;
                if (repeat) continue;
                XEvent m = { 0 };
                m.xclient.type = ClientMessage;
                m.xclient.window = (Window)grabs[i].hwnd;
                m.xclient.message_type = post;
                m.xclient.format = 32;
                m.xclient.data.l[0] = grabs[i].hwnd;
                m.xclient.data.l[1] = 0x0312;   /* WM_HOTKEY, wParam = the id */
                m.xclient.data.l[2] = grabs[i].id;
                XSendEvent(dpy, (Window)grabs[i].hwnd, False, 0, &m);
            }
            XFlush(dpy);
        }
        pthread_mutex_unlock(&x_lock);
    }
    return NULL;
}

/* Called with x_lock held; no display means the table alone. */
static int x_open(void)
{
    if (dpy) return 1;
    if (!getenv("DISPLAY") || !(dpy = XOpenDisplay(NULL))) return 0;
    prev_handler = XSetErrorHandler(on_x_error);
    XkbSetDetectableAutoRepeat(dpy, True, NULL);   /* a held key repeats its press, not release + press */
    pthread_t t;
    pthread_create(&t, NULL, post_hotkeys, NULL);
    pthread_detach(t);
    return 1;
}

static void x_ungrab(long hwnd, int id)
{
    for (int i = 0; i < ngrabs; i++) {
        if (grabs[i].hwnd != hwnd || grabs[i].id != id) continue;
        for (int l = 0; l < 4; l++)
            XUngrabKey(dpy, grabs[i].code, grabs[i].xmods | lock_mods[l], DefaultRootWindow(dpy));
        XSync(dpy, False);
        grabs[i--] = grabs[--ngrabs];
    }
}

/* Fails when another X client holds the combination; a key the keyboard lacks has nothing to grab. */
static int x_grab(long hwnd, int id, unsigned mods, unsigned vk)
{
    KeyCode code = vk_keysym(vk) == NoSymbol ? 0 : XKeysymToKeycode(dpy, vk_keysym(vk));
    if (code == 0) return 1;
    if (ngrabs == MAX_HK) return 0;
    unsigned xmods = (mods & 2 ? ControlMask : 0) | (mods & 1 ? Mod1Mask : 0) | (mods & 4 ? ShiftMask : 0);
    grab_failed = 0;
    for (int l = 0; l < 4; l++)
        XGrabKey(dpy, code, xmods | lock_mods[l], DefaultRootWindow(dpy), False, GrabModeAsync, GrabModeAsync);
    XSync(dpy, False);
    grabs[ngrabs++] = (struct grab){ hwnd, id, code, xmods, (mods & 0x4000) != 0, key_down(code) };
    if (grab_failed) x_ungrab(hwnd, id);
    return !grab_failed;
}

static int load_hk(struct hk *t)
{
    char p[4096]; int n = 0;
    state_path(p, sizeof p, "hotkeys");
    FILE *f = fopen(p, "r");
    if (!f) return 0;
    /* Registrations of processes that have ended are gone, as Windows drops them with the window. */
    while (n < MAX_HK && fscanf(f, "%ld %ld %d %u %u", &t[n].pid, &t[n].hwnd, &t[n].id, &t[n].mods, &t[n].vk) == 5)
        if (kill((pid_t)t[n].pid, 0) == 0) n++;
    fclose(f);
    return n;
}

static int save_hk(struct hk *t, int n)
{
    char p[4096];
    state_path(p, sizeof p, "");
    mkdir(p, 0755);   /* the state folder may not exist before a terminal has started */
    state_path(p, sizeof p, "hotkeys");
    FILE *f = fopen(p, "w");
    if (!f) return 0;
    for (int i = 0; i < n; i++) fprintf(f, "%ld %ld %d %u %u\n", t[i].pid, t[i].hwnd, t[i].id, t[i].mods, t[i].vk);
    fclose(f);
    return 1;
}

/* Fails when the key combination is already taken by another registration (MOD_NOREPEAT
 * 0x4000 is not part of the combination); the same window and id registered again keeps the
 * newest keys. */
int RegisterHotKey(intptr_t hwnd, int id, unsigned mods, unsigned vk)
{
    struct hk t[MAX_HK];
    int n = load_hk(t), self = -1;
    for (int i = 0; i < n; i++) {
        if (t[i].pid == (long)getpid() && t[i].hwnd == (long)hwnd && t[i].id == id) { self = i; continue; }
        if ((t[i].mods & ~0x4000u) == (mods & ~0x4000u) && t[i].vk == vk) return 0;
    }
    if (self < 0) { if (n == MAX_HK) return 0; self = n++; }
    pthread_mutex_lock(&x_lock);
    int grabbed = 1;
    if (x_open()) {
        x_ungrab((long)hwnd, id);
        grabbed = x_grab((long)hwnd, id, mods, vk);
    }
    pthread_mutex_unlock(&x_lock);
    if (!grabbed) return 0;
    t[self] = (struct hk){ (long)getpid(), (long)hwnd, id, mods, vk };
    return save_hk(t, n);
}

int UnregisterHotKey(intptr_t hwnd, int id)
{
    struct hk t[MAX_HK];
    int n = load_hk(t), m = 0, found = 0;
    for (int i = 0; i < n; i++) {
        if (t[i].pid == (long)getpid() && t[i].hwnd == (long)hwnd && t[i].id == id) { found = 1; continue; }
        t[m++] = t[i];
    }
    pthread_mutex_lock(&x_lock);
    if (dpy) x_ungrab((long)hwnd, id);
    pthread_mutex_unlock(&x_lock);
    return found && save_hk(t, m);
}
