// Stand-in for Windows' xinput1_4.dll and xinput9_1_0.dll (built as libxinput1_4.so and
// libxinput9_1_0.so for Mono): a user slot is connected when the pad file of that number
// (see pad.h) says xinput=1.
#include <stdint.h>
#include "pad.h"

int32_t XInputGetCapabilities(int32_t user, int32_t flags, uint8_t *caps)
{
    Pad p;
    memset(caps, 0, 20);                          // XINPUT_CAPABILITIES is 20 bytes
    if (!read_pad(user, &p) || !p.xinput) return 1167;   // ERROR_DEVICE_NOT_CONNECTED
    caps[0] = 1; caps[1] = 1;                     // XINPUT_DEVTYPE_GAMEPAD, XINPUT_DEVSUBTYPE_GAMEPAD
    return 0;
}
