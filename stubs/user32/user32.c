/* Stand-in for Windows' user32.dll, which these Linux machines lack: a plain X11 replacement
 * (Xlib, XTest, XFixes) for the seven functions that Native in src/main.cs declares, so the
 * program's own code runs under Mono. build.sh builds it as libuser32.so, which Mono loads for
 * "user32.dll" from LD_LIBRARY_PATH. It is not the Windows library. */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xfixes.h>
#include <pthread.h>
#include <poll.h>
#include <stdint.h>

#define API __attribute__((visibility("default")))
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { int32_t x, y; uint32_t data, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint32_t type; union { KEYBDINPUT keyboard; MOUSEINPUT mouse; } data; } INPUT;
typedef struct { Window window; int id; KeyCode code; unsigned mods; } Hotkey;

static Display *dpy; static Window root; static Atom post; static int fixes_event;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER; static pthread_t thread; static volatile int stopping;
static Hotkey hotkeys[64]; static int count; static unsigned sequence = 1; static int grab_failed;
/* NumLock and CapsLock must not stop a hotkey, so each grab is repeated with them. */
static const unsigned locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static KeySym keysym(unsigned vk) {
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    switch (vk) { case 0x10: return XK_Shift_L; case 0x11: return XK_Control_L; case 0x12: return XK_Alt_L; case 0x5B: return XK_Super_L; case 0x5C: return XK_Super_R; }
    return NoSymbol;
}
static KeyCode keycode(unsigned vk) { KeySym s = keysym(vk); return s == NoSymbol ? 0 : XKeysymToKeycode(dpy, s); }
static unsigned x_mods(unsigned mod) { return (mod & 1 ? Mod1Mask : 0) | (mod & 2 ? ControlMask : 0) | (mod & 4 ? ShiftMask : 0) | (mod & 8 ? Mod4Mask : 0); }

/* Delivers a WM_HOTKEY for each grabbed press and counts CLIPBOARD owner changes; caller holds lock. */
static void pump(void) {
    while (XPending(dpy)) {
        XEvent e; XNextEvent(dpy, &e);
        if (e.type == fixes_event + XFixesSelectionNotify) { sequence++; continue; }
        if (e.type != KeyPress) continue;
        unsigned state = e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
        /* A Windows hotkey takes no keyboard grab: the releases that follow go to the focused app as before. */
        XUngrabKeyboard(dpy, e.xkey.time);
        for (int i = 0; i < count; i++) {
            if (hotkeys[i].code != e.xkey.keycode || hotkeys[i].mods != state) continue;
            XEvent m = { 0 };
            m.xclient.type = ClientMessage; m.xclient.window = hotkeys[i].window; m.xclient.message_type = post; m.xclient.format = 32;
            m.xclient.data.l[0] = hotkeys[i].window; m.xclient.data.l[1] = 0x0312; m.xclient.data.l[2] = hotkeys[i].id;
            XSendEvent(dpy, hotkeys[i].window, False, NoEventMask, &m); XFlush(dpy);
        }
    }
}
static void *loop(void *unused) {
    struct pollfd p = { ConnectionNumber(dpy), POLLIN, 0 };
    while (!stopping) { pthread_mutex_lock(&lock); pump(); pthread_mutex_unlock(&lock); poll(&p, 1, 50); }
    return unused;
}
/* Mono unloads this library at exit; the event thread must end before its code goes away. */
__attribute__((destructor)) static void stop(void) { if (dpy) { stopping = 1; pthread_join(thread, NULL); } }
/* Opens this library's own connection to the program's display on first use; returns with lock held. */
static int enter(void) {
    pthread_mutex_lock(&lock);
    if (dpy) return 1;
    if (!(dpy = XOpenDisplay(NULL))) { pthread_mutex_unlock(&lock); return 0; }
    root = DefaultRootWindow(dpy); post = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    int error; XFixesQueryExtension(dpy, &fixes_event, &error);
    XFixesSelectSelectionInput(dpy, root, XInternAtom(dpy, "CLIPBOARD", False), XFixesSetSelectionOwnerNotifyMask);
    XFlush(dpy);
    pthread_create(&thread, NULL, loop, NULL);
    return 1;
}
static int on_grab_error(Display *d, XErrorEvent *e) { (void)d; (void)e; grab_failed = 1; return 0; }

API int RegisterHotKey(void *window, int id, unsigned mod, unsigned vk) {
    if (!enter()) return 0;
    KeyCode code = keycode(vk); unsigned mods = x_mods(mod);
    int ok = code != 0 && count < 64;
    if (ok) {
        grab_failed = 0;
        int (*old)(Display *, XErrorEvent *) = XSetErrorHandler(on_grab_error);
        for (int i = 0; i < 4; i++) XGrabKey(dpy, code, mods | locks[i], root, False, GrabModeAsync, GrabModeAsync);
        XSync(dpy, False); XSetErrorHandler(old);
        if (grab_failed) { for (int i = 0; i < 4; i++) XUngrabKey(dpy, code, mods | locks[i], root); XFlush(dpy); ok = 0; }
        else hotkeys[count++] = (Hotkey){ (Window)window, id, code, mods };
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

API int UnregisterHotKey(void *window, int id) {
    if (!enter()) return 0;
    int found = 0;
    for (int i = 0; i < count; i++) {
        if (hotkeys[i].window != (Window)window || hotkeys[i].id != id) continue;
        for (int j = 0; j < 4; j++) XUngrabKey(dpy, hotkeys[i].code, hotkeys[i].mods | locks[j], root);
        XFlush(dpy); hotkeys[i--] = hotkeys[--count]; found = 1;
    }
    pthread_mutex_unlock(&lock);
    return found;
}

API void *GetForegroundWindow(void) {
    if (!enter()) return 0;
    Window focus, child = 0, r; int revert, rx, ry, wx, wy; unsigned mask;
    XGetInputFocus(dpy, &focus, &revert);
    /* With no window manager the focus is PointerRoot: keys go to the top-level window under the pointer. */
    if (focus == PointerRoot || focus == None) { XQueryPointer(dpy, root, &r, &child, &rx, &ry, &wx, &wy, &mask); focus = child; }
    pthread_mutex_unlock(&lock);
    return (void *)focus;
}

API unsigned GetClipboardSequenceNumber(void) {
    if (!enter()) return 0;
    XSync(dpy, False); pump();
    unsigned result = sequence;
    pthread_mutex_unlock(&lock);
    return result;
}

API short GetAsyncKeyState(int vk) {
    if (!enter()) return 0;
    char keys[32]; XQueryKeymap(dpy, keys);
    KeyCode codes[2] = { keycode(vk), 0 };
    /* The generic Shift, Ctrl and Alt codes stand for either side of the keyboard. */
    if (vk == 0x10) codes[1] = XKeysymToKeycode(dpy, XK_Shift_R);
    if (vk == 0x11) codes[1] = XKeysymToKeycode(dpy, XK_Control_R);
    if (vk == 0x12) codes[1] = XKeysymToKeycode(dpy, XK_Alt_R);
    short state = 0;
    for (int i = 0; i < 2; i++) if (codes[i] && (keys[codes[i] / 8] & (1 << (codes[i] % 8)))) state = (short)0x8000;
    pthread_mutex_unlock(&lock);
    return state;
}

API unsigned SendInput(unsigned n, INPUT *inputs, int size) {
    /* As on Windows, a size that is not this build's INPUT rejects every event. */
    if (size != (int)sizeof(INPUT) || !enter()) return 0;
    unsigned sent = 0;
    for (unsigned i = 0; i < n; i++) {
        KeyCode code = inputs[i].type == 1 ? keycode(inputs[i].data.keyboard.vk) : 0;
        if (!code || !XTestFakeKeyEvent(dpy, code, !(inputs[i].data.keyboard.flags & 2), CurrentTime)) break;
        sent++;
    }
    XFlush(dpy);
    pthread_mutex_unlock(&lock);
    return sent;
}

API int DestroyIcon(void *icon) { (void)icon; return 1; }
