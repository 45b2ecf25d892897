/*
 * Stand-in for Windows' user32.dll, which Mono does not have: only the entry points EFTServer
 * calls (NativeMethods, DisplayForm). Built into bin/libuser32.so by the program's build and
 * mapped with a dllmap in EFTServer.exe.config.
 */
#include <stdint.h>

/* The same name gives the same message number in every process, in the range Windows uses for
   registered messages (0xC000-0xFFFF). */
int RegisterWindowMessage(const char *name)
{
    uint32_t hash = 2166136261u;
    for (; name && *name; name++)
        hash = (hash ^ (unsigned char) *name) * 16777619u;
    return 0xC000 + (int) (hash % 0x4000);
}

/* There is no other window to post to here: nothing is delivered. */
int PostMessage(void *hwnd, int msg, void *wparam, void *lparam)
{
    (void) hwnd; (void) msg; (void) wparam; (void) lparam;
    return 0;
}

int SendMessage(void *hwnd, int msg, int wparam, int lparam)
{
    (void) hwnd; (void) msg; (void) wparam; (void) lparam;
    return 0;
}

int ReleaseCapture(void)
{
    return 1;
}
