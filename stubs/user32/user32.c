/* Stand-in for Windows' user32.dll: the six functions that MainForm imports with
 * [DllImport("user32.dll")] (GetForegroundWindow, GetWindowThreadProcessId, GetWindowText,
 * SetForegroundWindow, RegisterHotKey, UnregisterHotKey), built as libuser32.so, which Mono
 * finds for "user32.dll" beside the exe or on LD_LIBRARY_PATH.
 *
 * The windows are the charts of the MT5 terminal stand-in (stubs/mt5). It keeps its state in
 * $MT5STUB_DIR (default $XDG_CONFIG_HOME/mt5stub, else ~/.config/mt5stub):
 *   window_<pid>  the title of terminal <pid>'s focused chart ("EURUSD,H1 - ..."), UTF-8;
 *   foreground    the pid whose window has the focus (no file or 0: another application).
 * A window handle is the terminal's pid. The hotkey table is kept in the same folder
 * ("hotkeys": one "pid hwnd id modifiers vk" line per registration), global like Windows' own.
 * Build: gcc -shared -fPIC -o libuser32.so user32.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <unistd.h>
#include <signal.h>
#include <sys/types.h>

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

int SetForegroundWindow(intptr_t hwnd)
{
    char t[1024], p[4096];
    if (hwnd == 0 || read_title(hwnd, t, sizeof t) < 0) return 0;
    state_path(p, sizeof p, "foreground");
    FILE *f = fopen(p, "w");
    if (!f) return 0;
    fprintf(f, "%ld\n", (long)hwnd);
    fclose(f);
    return 1;
}

#define MAX_HK 256
struct hk { long pid, hwnd; int id; unsigned mods, vk; };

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
    return found && save_hk(t, m);
}
