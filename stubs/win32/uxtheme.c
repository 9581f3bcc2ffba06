// Stand-in for Windows' uxtheme.dll (built as libuxtheme.so for Mono): the theme is accepted
// without effect.
#include <stdint.h>
int32_t SetWindowTheme(void *hwnd, const uint16_t *app, const uint16_t *idList) { return 0; }
