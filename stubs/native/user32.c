// Stand-in for Windows' user32.dll, written from the mod's DllImports (Utils, Hotkeys, ModMenu,
// SetupWizard, Camera, WallBump, Tycoon, PadBridge). The keyboard is the key-state table the
// host sets through standin_set_key; the game's window is in front unless the host says not.
#include <stdint.h>
#include <sys/types.h>
#include <unistd.h>

#define GAME_WINDOW ((void *)(intptr_t)0x20001)
#define DESKTOP_WINDOW ((void *)(intptr_t)0x10010)

static volatile unsigned char keys[256];
static volatile int game_in_front = 1;

/// Called by the host (and tests): a virtual key goes down (down != 0) or up.
void standin_set_key(int vk, int down) { if (vk > 0 && vk < 256) keys[vk] = down != 0; }

/// Called by the host (and tests): whether the game's window is the one in front.
void standin_set_foreground(int game) { game_in_front = game != 0; }

/// The top bit says the key is down. Shift, Ctrl and Alt are down when either side's key is.
short GetAsyncKeyState(int vk)
{
    if (vk <= 0 || vk >= 256) return 0;
    int down = keys[vk] || (vk >= 0x10 && vk <= 0x12 && (keys[0xA0 + 2 * (vk - 0x10)] || keys[0xA1 + 2 * (vk - 0x10)]));
    return down ? (short)0x8000 : 0;
}

/// With no game window in front the desktop is, as on a Windows machine.
void *GetForegroundWindow(void) { return game_in_front ? GAME_WINDOW : DESKTOP_WINDOW; }

void *GetDesktopWindow(void) { return DESKTOP_WINDOW; }

/// The game's window belongs to this process's main thread; the desktop to another process
/// (4 stands for it); an unknown window to none.
uint32_t GetWindowThreadProcessId(void *window, uint32_t *process_id)
{
    uint32_t id = window == GAME_WINDOW ? (uint32_t)getpid() : window == DESKTOP_WINDOW ? 4 : 0;
    if (process_id) *process_id = id;
    return id;
}
