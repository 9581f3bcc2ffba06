// Stand-in for Windows' dwmapi.dll (built as libdwmapi.so for Mono): the window attribute is
// accepted without effect.
#include <stdint.h>
int32_t DwmSetWindowAttribute(void *hwnd, int32_t attr, const void *value, int32_t size) { return 0; }
