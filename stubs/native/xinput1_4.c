/* Stand-in for Windows' xinput1_4.dll on this machine: no pad is connected to any user, unless the
 * host (or a test) plugs one in with standin_set_pad, as it sets keys on the user32 stand-in. */
#include <stdint.h>
#include <string.h>

#define ERROR_BAD_ARGUMENTS 160
#define ERROR_DEVICE_NOT_CONNECTED 1167

/* XINPUT_STATE: the packet number, then buttons, triggers and both sticks. */
static uint8_t pads[4][16];
static volatile int connected[4];

/// Called by the host (and tests): user's pad is plugged in with this 16-byte XINPUT_STATE, or
/// unplugged when state is NULL.
void standin_set_pad(uint32_t user, const void *state)
{
    if (user >= 4) return;
    if (state) memcpy(pads[user], state, sizeof pads[user]);
    connected[user] = state != 0;
}

uint32_t XInputGetState(uint32_t user, void *state)
{
    if (user >= 4) return ERROR_BAD_ARGUMENTS;
    if (!connected[user]) return ERROR_DEVICE_NOT_CONNECTED;
    if (!state) return ERROR_BAD_ARGUMENTS;
    memcpy(state, pads[user], sizeof pads[user]);
    return 0;
}
