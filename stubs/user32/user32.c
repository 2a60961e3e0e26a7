/*
 * Stand-in for the one Win32 user32.dll function the launcher calls, GetAsyncKeyState.
 * Built as libuser32.so beside Launcher.exe, where Mono finds it for "user32.dll".
 * It reads the X display's keyboard: 0x8000 while the key is down, else 0.
 * VK_F1..VK_F24 (0x70..0x87) are the X function keys; other keys and no display answer 0.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>

/* Each polling thread opens its own connection, so no Xlib locking is needed. */
static __thread Display *display;
static __thread int tried;

short GetAsyncKeyState(int vKey)
{
    char keys[32];
    KeyCode code;
    if (vKey < 0x70 || vKey > 0x87) return 0;
    if (!tried) { tried = 1; display = XOpenDisplay(NULL); }
    if (display == NULL) return 0;
    code = XKeysymToKeycode(display, XK_F1 + (vKey - 0x70));
    if (code == 0) return 0;
    XQueryKeymap(display, keys);
    return (keys[code / 8] & (1 << (code % 8))) ? (short)0x8000 : 0;
}
