/* Stand-in for Windows' kernel32.dll under Mono on Linux: only CreateFile and
   GetFinalPathNameByHandle, which AppPaths.FolderKey calls. The handle is a real
   file descriptor and the final path comes from /proc/self/fd. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

typedef uint16_t wchar16;

static int to_utf8(const wchar16 *s, char *out, int cap)
{
    int n = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (n + 4 >= cap) return -1;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
    return n;
}

/* UTF-8 to UTF-16; returns the length in code units, without the final zero. */
static int to_utf16(const unsigned char *s, wchar16 *out, int cap)
{
    int n = 0;
    while (*s) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = ((c & 7) << 18) | ((s[0] & 0x3F) << 12) | ((s[1] & 0x3F) << 6) | (s[2] & 0x3F); s += 3; }
        else if (c >= 0xE0) { c = ((c & 15) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0) { c = ((c & 31) << 6) | (s[0] & 0x3F); s += 1; }
        if (c >= 0x10000) {
            if (out && n + 2 < cap) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            n += 2;
        } else {
            if (out && n + 1 < cap) out[n] = (wchar16)c;
            n++;
        }
    }
    return n;
}

intptr_t CreateFileW(const wchar16 *name, uint32_t access, uint32_t share, void *security,
                     uint32_t creation, uint32_t flags, void *tmpl)
{
    char path[4096];
    if (to_utf8(name, path, sizeof path) < 0) return -1;
    int fd = open(path, O_PATH | O_CLOEXEC);
    return fd < 0 ? -1 : fd;
}

uint32_t GetFinalPathNameByHandleW(intptr_t file, wchar16 *out, uint32_t size, uint32_t flags)
{
    char link[64], real[4096];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)file);
    ssize_t n = readlink(link, real, sizeof real - 1);
    if (n <= 0) return 0;
    real[n] = 0;
    int len = to_utf16((const unsigned char *)real, NULL, 0);
    if ((uint32_t)len + 1 > size) return (uint32_t)len + 1;
    to_utf16((const unsigned char *)real, out, size);
    out[len] = 0;
    return (uint32_t)len;
}

intptr_t CreateFile(const wchar16 *, uint32_t, uint32_t, void *, uint32_t, uint32_t, void *)
    __attribute__((alias("CreateFileW")));
uint32_t GetFinalPathNameByHandle(intptr_t, wchar16 *, uint32_t, uint32_t)
    __attribute__((alias("GetFinalPathNameByHandleW")));
