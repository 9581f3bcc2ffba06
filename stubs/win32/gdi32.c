// Stand-in for Windows' gdi32.dll (built as libgdi32.so for Mono): the user32 stand-in hands out
// no GDI objects, so deleting one succeeds without effect.
#include <stdint.h>
int32_t DeleteObject(void *obj) { return 1; }
