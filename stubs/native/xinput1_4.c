/* Stand-in for Windows' xinput1_4.dll on this machine: no pad is connected to any user. */
#include <stdint.h>

#define ERROR_DEVICE_NOT_CONNECTED 1167

uint32_t XInputGetState(uint32_t user, void *state)
{
    (void)user; (void)state;
    return ERROR_DEVICE_NOT_CONNECTED;
}
