// Stand-in for Windows' kernel32.dll (built as libkernel32.so for Mono): the three calls src/
// imports. LoadLibraryEx loads the named file with dlopen.
#include <dlfcn.h>
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
void *GetModuleHandle(const char *name) { return dlopen(name, RTLD_LAZY | RTLD_NOLOAD); }

// The path comes as UTF-16 (CharSet.Unicode) and goes to dlopen as UTF-8.
void *LoadLibraryEx(const uint16_t *path, void *file, uint32_t flags)
{
    char s[4096], *o = s;
    for (; *path && o < s + sizeof s - 5; path++) {
        uint32_t c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1]) c = 0x10000 + ((c - 0xD800) << 10) + (*++path - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    return dlopen(s, RTLD_NOW | RTLD_GLOBAL);
}
