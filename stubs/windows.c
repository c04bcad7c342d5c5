/* Stand-in for Windows' user32.dll and kernel32.dll, the host PinTop runs on, for Linux with X11.
 * Built twice: libuser32.so (window and hotkey calls) and, with -DKERNEL32, libkernel32.so
 * (process calls). Only the functions PinTop's NativeApi imports are here.
 *
 * The desktop is the text file named by STUB_DESKTOP (desktop.txt when unset), one top-level
 * window a line, read at every call and written back on every change:
 *   handle | class | process image path | visible child tool appwindow topmost layered alpha foreground | title
 * Hotkeys are grabbed on the X display; a press is posted to the registering window as WM_HOTKEY,
 * the way Mono posts messages to its windows. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>

typedef intptr_t H;
typedef struct {
    H h;
    char cls[256], path[512], title[1024];
    int visible, child, tool, app, topmost, layered, alpha, fg;
} Win;

static Win win[256];
static int count;

static const char *desktop(void) {
    const char *f = getenv("STUB_DESKTOP");
    return f ? f : "desktop.txt";
}

static char *trim(char *s) {
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

static void load(void) {
    count = 0;
    FILE *f = fopen(desktop(), "r");
    if (!f) return;
    char line[2048];
    while (count < 256 && fgets(line, sizeof line, f)) {
        char *col[5], *p = line;
        int k;
        if (line[0] == '#') continue;
        for (k = 0; k < 4 && (col[k] = p) && (p = strchr(p, '|')); k++) *p++ = 0;
        if (k < 4) continue;
        col[4] = p;
        Win *w = &win[count];
        w->h = (H)strtoll(col[0], 0, 0);
        if (sscanf(col[3], "%d %d %d %d %d %d %d %d", &w->visible, &w->child, &w->tool, &w->app,
                   &w->topmost, &w->layered, &w->alpha, &w->fg) != 8) continue;
        snprintf(w->cls, sizeof w->cls, "%s", trim(col[1]));
        snprintf(w->path, sizeof w->path, "%s", trim(col[2]));
        snprintf(w->title, sizeof w->title, "%s", trim(col[4]));
        count++;
    }
    fclose(f);
}

static void save(void) {
    FILE *f = fopen(desktop(), "w");
    if (!f) return;
    fprintf(f, "# handle | class | process image path | visible child tool appwindow topmost layered alpha foreground | title\n");
    for (int i = 0; i < count; i++) {
        Win *w = &win[i];
        fprintf(f, "0x%lx | %s | %s | %d %d %d %d %d %d %d %d | %s\n", (long)w->h, w->cls, w->path, w->visible,
                w->child, w->tool, w->app, w->topmost, w->layered, w->alpha, w->fg, w->title);
    }
    fclose(f);
}

static Win *find(H h) {
    load();
    for (int i = 0; i < count; i++)
        if (win[i].h == h) return &win[i];
    return 0;
}

/* One process id per image path. */
static uint32_t pid_of(const char *path) {
    uint32_t x = 5381;
    while (*path) x = x * 33 + (unsigned char)*path++;
    return x & 0x7fffffff;
}

/* UTF-8 to UTF-16 into out (max units with the terminating 0); returns the full length. */
static int utf16(const char *s, uint16_t *out, int max) {
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
#define NEXT (*p ? (*p++ & 0x3f) : 0)
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xf0) { c = (c & 7) << 18; c |= NEXT << 12; c |= NEXT << 6; c |= NEXT; }
        else if (c >= 0xe0) { c = (c & 15) << 12; c |= NEXT << 6; c |= NEXT; }
        else if (c >= 0xc0) { c = (c & 31) << 6; c |= NEXT; }
        uint16_t u[2] = { (uint16_t)c, 0 };
        int k = 1;
        if (c >= 0x10000) { c -= 0x10000; u[0] = 0xd800 | (c >> 10); u[1] = 0xdc00 | (c & 0x3ff); k = 2; }
        for (int i = 0; i < k; i++, n++)
            if (out && n < max - 1) out[n] = u[i];
    }
    if (out && max > 0) out[n < max - 1 ? n : max - 1] = 0;
    return n;
}

static int copied(int len, int max) { return len < max - 1 ? len : max - 1; }

#ifdef KERNEL32

H OpenProcess(uint32_t access, int inherit, uint32_t pid) {
    load();
    for (int i = 0; i < count; i++)
        if (win[i].path[0] && pid_of(win[i].path) == pid) return pid;
    return 0;
}

int QueryFullProcessImageNameW(H process, uint32_t flags, uint16_t *name, uint32_t *size) {
    load();
    for (int i = 0; i < count; i++) {
        if (!win[i].path[0] || pid_of(win[i].path) != (uint32_t)process) continue;
        int len = utf16(win[i].path, 0, 0);
        if ((uint32_t)len >= *size) return 0;
        utf16(win[i].path, name, *size);
        *size = len;
        return 1;
    }
    return 0;
}

int CloseHandle(H handle) { return 1; }

#else

#include <poll.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>

enum { GWL_STYLE = -16, GWL_EXSTYLE = -20 };
enum { WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000 };
enum { WS_EX_TOPMOST = 0x8, WS_EX_TOOLWINDOW = 0x80, WS_EX_APPWINDOW = 0x40000, WS_EX_LAYERED = 0x80000 };

typedef int (*EnumProc)(H, H);

int EnumWindows(EnumProc proc, H param) {
    H handles[256];
    load();
    int n = count;
    /* The callback calls back in, which reloads the table. */
    for (int i = 0; i < n; i++) handles[i] = win[i].h;
    for (int i = 0; i < n; i++)
        if (!proc(handles[i], param)) break;
    return 1;
}

H GetShellWindow(void) {
    load();
    for (int i = 0; i < count; i++)
        if (!strcmp(win[i].cls, "Progman")) return win[i].h;
    return 0;
}

/* Never listed in the desktop file. */
H GetDesktopWindow(void) { return 0x10010; }

int IsWindow(H h) { return find(h) != 0; }

int IsWindowVisible(H h) {
    Win *w = find(h);
    return w && w->visible;
}

static intptr_t window_long(Win *w, int index) {
    if (index == GWL_STYLE) return (w->child ? WS_CHILD : 0) | (w->visible ? WS_VISIBLE : 0);
    if (index == GWL_EXSTYLE)
        return (w->topmost ? WS_EX_TOPMOST : 0) | (w->tool ? WS_EX_TOOLWINDOW : 0) |
               (w->app ? WS_EX_APPWINDOW : 0) | (w->layered ? WS_EX_LAYERED : 0);
    return 0;
}

intptr_t GetWindowLongPtrW(H h, int index) {
    Win *w = find(h);
    return w ? window_long(w, index) : 0;
}

intptr_t SetWindowLongPtrW(H h, int index, intptr_t value) {
    Win *w = find(h);
    if (!w) return 0;
    intptr_t old = window_long(w, index);
    if (index == GWL_STYLE) {
        w->child = (value & WS_CHILD) != 0;
        w->visible = (value & WS_VISIBLE) != 0;
    } else if (index == GWL_EXSTYLE) {
        w->topmost = (value & WS_EX_TOPMOST) != 0;
        w->tool = (value & WS_EX_TOOLWINDOW) != 0;
        w->app = (value & WS_EX_APPWINDOW) != 0;
        w->layered = (value & WS_EX_LAYERED) != 0;
    }
    save();
    return old;
}

int GetClassNameW(H h, uint16_t *name, int max) {
    Win *w = find(h);
    return w && max > 0 ? copied(utf16(w->cls, name, max), max) : 0;
}

int GetWindowTextLengthW(H h) {
    Win *w = find(h);
    return w ? utf16(w->title, 0, 0) : 0;
}

int GetWindowTextW(H h, uint16_t *text, int max) {
    Win *w = find(h);
    return w && max > 0 ? copied(utf16(w->title, text, max), max) : 0;
}

uint32_t GetWindowThreadProcessId(H h, uint32_t *pid) {
    Win *w = find(h);
    uint32_t id = w ? pid_of(w->path) : 0;
    if (pid) *pid = id;
    return id;
}

int SetWindowPos(H h, H after, int x, int y, int cx, int cy, uint32_t flags) {
    Win *w = find(h);
    if (!w) return 0;
    if (after == -1) w->topmost = 1;
    if (after == -2) w->topmost = 0;
    save();
    return 1;
}

int SetLayeredWindowAttributes(H h, uint32_t key, uint8_t alpha, uint32_t flags) {
    Win *w = find(h);
    if (!w || !w->layered) return 0;
    if (flags & 2) w->alpha = alpha;
    save();
    return 1;
}

H GetForegroundWindow(void) {
    load();
    for (int i = 0; i < count; i++)
        if (win[i].fg) return win[i].h;
    return 0;
}

int SetForegroundWindow(H h) {
    Win *w = find(h);
    if (!w) return 0;
    for (int i = 0; i < count; i++) win[i].fg = 0;
    w->fg = 1;
    save();
    return 1;
}

/* Hotkeys: one display of their own, used under the lock by the caller and the listening thread. */
static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler previous;
static int failed;
static struct { H hwnd; int id; unsigned mods, vk; KeyCode code; unsigned mask; } keys[16];
static int nkeys;
/* Each grab is repeated with Caps Lock and Num Lock on, so either leaves the hotkey working. */
static const unsigned locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static int on_error(Display *d, XErrorEvent *e) {
    if (d == dpy) { failed = 1; return 0; }
    return previous ? previous(d, e) : 0;
}

static void *listen_keys(void *arg) {
    struct pollfd p = { ConnectionNumber(dpy), POLLIN, 0 };
    for (;;) {
        poll(&p, 1, 100);
        pthread_mutex_lock(&lock);
        while (XPending(dpy)) {
            XEvent e;
            XNextEvent(dpy, &e);
            if (e.type != KeyPress) continue;
            unsigned mask = e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            for (int i = 0; i < nkeys; i++) {
                if (keys[i].code != e.xkey.keycode || keys[i].mask != mask) continue;
                XEvent m = { 0 };
                m.xclient.type = ClientMessage;
                m.xclient.window = keys[i].hwnd;
                m.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
                m.xclient.format = 32;
                m.xclient.data.l[0] = keys[i].hwnd;
                m.xclient.data.l[1] = 0x0312; /* WM_HOTKEY */
                m.xclient.data.l[2] = keys[i].id;
                m.xclient.data.l[3] = keys[i].mods | (keys[i].vk << 16);
                XSendEvent(dpy, keys[i].hwnd, False, NoEventMask, &m);
            }
            XFlush(dpy);
        }
        pthread_mutex_unlock(&lock);
    }
    return 0;
}

static void grab(KeyCode code, unsigned mask, int on) {
    for (int i = 0; i < 4; i++)
        if (on) XGrabKey(dpy, code, mask | locks[i], DefaultRootWindow(dpy), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(dpy, code, mask | locks[i], DefaultRootWindow(dpy));
    XSync(dpy, False);
}

int RegisterHotKey(H hwnd, int id, unsigned mods, unsigned vk) {
    KeySym sym = vk >= 'A' && vk <= 'Z' ? XK_a + vk - 'A'
               : vk >= '0' && vk <= '9' ? XK_0 + vk - '0'
               : vk >= 0x70 && vk <= 0x87 ? XK_F1 + vk - 0x70 : NoSymbol;
    int ok = 0;
    pthread_mutex_lock(&lock);
    if (!dpy && (dpy = XOpenDisplay(NULL))) {
        pthread_t t;
        previous = XSetErrorHandler(on_error);
        pthread_create(&t, 0, listen_keys, 0);
        pthread_detach(t);
    }
    KeyCode code = dpy && sym != NoSymbol ? XKeysymToKeycode(dpy, sym) : 0;
    if (code && nkeys < 16) {
        unsigned mask = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) |
                        (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
        failed = 0;
        grab(code, mask, 1);
        /* BadAccess: another X client holds the combination. */
        if (failed) grab(code, mask, 0);
        else {
            keys[nkeys].hwnd = hwnd; keys[nkeys].id = id; keys[nkeys].mods = mods;
            keys[nkeys].vk = vk; keys[nkeys].code = code; keys[nkeys].mask = mask;
            nkeys++;
            ok = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int UnregisterHotKey(H hwnd, int id) {
    int ok = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < nkeys; i++) {
        if (keys[i].hwnd != hwnd || keys[i].id != id) continue;
        grab(keys[i].code, keys[i].mask, 0);
        keys[i] = keys[--nkeys];
        ok = 1;
        break;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

#endif
