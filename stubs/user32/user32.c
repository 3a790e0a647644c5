/*
 * Stand-in for Windows' user32.dll: libuser32.so, which Mono loads for [DllImport("user32.dll")].
 * It holds only the user32 functions that TextModuleMan calls and does their work on the X display
 * ($DISPLAY): GetAsyncKeyState reads the X keyboard state, keybd_event sends a key through XTest,
 * VkKeyScan maps a character to a virtual-key code on a US keyboard layout.
 * Build: gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lXtst
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <string.h>
#include <time.h>

#define KEYEVENTF_KEYUP 0x2

static Display *dpy;

static Display *display(void)
{
    if (!dpy)
    {
        dpy = XOpenDisplay(NULL);
    }
    return dpy;
}

/* the X keysym of a virtual-key code, 0 for one that has none */
static KeySym keysym(int vk)
{
    static const struct { int vk; KeySym sym; } keys[] =
    {
        { 0x08, XK_BackSpace }, { 0x09, XK_Tab }, { 0x0D, XK_Return }, { 0x10, XK_Shift_L },
        { 0x11, XK_Control_L }, { 0x12, XK_Alt_L }, { 0x13, XK_Pause }, { 0x14, XK_Caps_Lock },
        { 0x1B, XK_Escape }, { 0x20, XK_space }, { 0x21, XK_Prior }, { 0x22, XK_Next },
        { 0x23, XK_End }, { 0x24, XK_Home }, { 0x25, XK_Left }, { 0x26, XK_Up },
        { 0x27, XK_Right }, { 0x28, XK_Down }, { 0x2D, XK_Insert }, { 0x2E, XK_Delete },
        { 0x5B, XK_Super_L }, { 0x5C, XK_Super_R }, { 0x5D, XK_Menu }, { 0x90, XK_Num_Lock },
        { 0x91, XK_Scroll_Lock }, { 0xA0, XK_Shift_L }, { 0xA1, XK_Shift_R }, { 0xA2, XK_Control_L },
        { 0xA3, XK_Control_R }, { 0xA4, XK_Alt_L }, { 0xA5, XK_Alt_R }, { 0xBA, XK_semicolon },
        { 0xBB, XK_equal }, { 0xBC, XK_comma }, { 0xBD, XK_minus }, { 0xBE, XK_period },
        { 0xBF, XK_slash }, { 0xC0, XK_grave }, { 0xDB, XK_bracketleft }, { 0xDC, XK_backslash },
        { 0xDD, XK_bracketright }, { 0xDE, XK_apostrophe }
    };
    size_t i;

    if (vk >= '0' && vk <= '9')
        return XK_0 + vk - '0';
    if (vk >= 'A' && vk <= 'Z')
        return XK_a + vk - 'A';
    if (vk >= 0x60 && vk <= 0x69)
        return XK_KP_0 + vk - 0x60;
    if (vk >= 0x70 && vk <= 0x87)
        return XK_F1 + vk - 0x70;
    for (i = 0; i < sizeof keys / sizeof keys[0]; i++)
    {
        if (keys[i].vk == vk)
            return keys[i].sym;
    }
    return 0;
}

static KeyCode keycode(int vk)
{
    KeySym sym = keysym(vk);
    return sym && display() ? XKeysymToKeycode(dpy, sym) : 0;
}

static int pressed(const char *state, int vk)
{
    KeyCode code = keycode(vk);
    return code && (state[code / 8] >> (code % 8) & 1);
}

short GetAsyncKeyState(int vk)
{
    static char state[32];
    static struct timespec read;
    struct timespec now;

    if (!display())
        return 0;
    /* a poll asks for every key in turn: one query of the keyboard serves them all */
    clock_gettime(CLOCK_MONOTONIC, &now);
    if ((now.tv_sec - read.tv_sec) * 1000000000L + now.tv_nsec - read.tv_nsec > 5000000L)
    {
        XQueryKeymap(dpy, state);
        read = now;
    }
    /* VK_SHIFT, VK_CONTROL and VK_MENU stand for the left and the right key alike */
    if (pressed(state, vk) || (vk >= 0x10 && vk <= 0x12 && pressed(state, 0xA1 + 2 * (vk - 0x10))))
        return (short)0x8000;
    return 0;
}

void keybd_event(unsigned char vk, unsigned char scan, int flags, int extraInfo)
{
    KeyCode code = keycode(vk);

    if (code)
    {
        XTestFakeKeyEvent(dpy, code, !(flags & KEYEVENTF_KEYUP), CurrentTime);
        XFlush(dpy);
    }
}

/* low byte: the virtual-key code; high byte: 1 when SHIFT is needed; -1 for a character without a key */
short VkKeyScan(unsigned short ch)
{
    static const char plain[] = "`-=[]\\;',./", shifted[] = "~_+{}|:\"<>?", digits[] = ")!@#$%^&*(";
    static const unsigned char vks[] = { 0xC0, 0xBD, 0xBB, 0xDB, 0xDD, 0xDC, 0xBA, 0xDE, 0xBC, 0xBE, 0xBF };
    const char *p;

    if (ch >= 'a' && ch <= 'z')
        return ch - 'a' + 'A';
    if ((ch >= 'A' && ch <= 'Z'))
        return 0x100 | ch;
    if ((ch >= '0' && ch <= '9') || ch == ' ')
        return ch;
    if (ch == '\r' || ch == '\n')
        return 0x0D;
    if (ch == '\t')
        return 0x09;
    if (ch == 0 || ch > 0x7F)
        return -1;
    if ((p = strchr(plain, ch)))
        return vks[p - plain];
    if ((p = strchr(shifted, ch)))
        return 0x100 | vks[p - shifted];
    if ((p = strchr(digits, ch)))
        return 0x100 | ('0' + (p - digits));
    return -1;
}
