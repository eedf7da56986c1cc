/* Stand-in for the two Win32 user32 calls the plug-ins make (plain replacement, see README):
 * GetAsyncKeyState reports the keys the Unity Input stand-in holds (it calls standin_set_key),
 * GetForegroundWindow returns one fixed window handle.
 * Build: cc -shared -fPIC -o libuser32.dll.so user32.c */

#define VK_SHIFT   0x10
#define VK_CONTROL 0x11
#define VK_MENU    0x12

static volatile unsigned char held[256];

/* Called by the host side when a key (Win32 virtual-key code) goes down (down != 0) or up. */
void standin_set_key(int vk, int down)
{
    if (vk >= 0 && vk < 256) held[vk] = down ? 1 : 0;
}

static int is_held(int vk)
{
    return vk >= 0 && vk < 256 && held[vk];
}

/* High bit 0x8000 set while the key is held; the generic Shift/Ctrl/Alt codes follow either side. */
short GetAsyncKeyState(int vKey)
{
    int down = is_held(vKey);
    if (vKey == VK_SHIFT)   down = down || is_held(0xA0) || is_held(0xA1);
    if (vKey == VK_CONTROL) down = down || is_held(0xA2) || is_held(0xA3);
    if (vKey == VK_MENU)    down = down || is_held(0xA4) || is_held(0xA5);
    return down ? (short)0x8000 : 0;
}

/* The game window is always in front here. */
void *GetForegroundWindow(void)
{
    return (void *)0x10010;
}
