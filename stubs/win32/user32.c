/* Stand-in for Windows' user32.dll under Mono on Linux: the functions Native calls that are reached there, with the
   plain answers of a desktop with no other windows. */
#include <stdint.h>

/* A stable message id in the range RegisterWindowMessage gives (0xC000-0xFFFF), from the name. */
uint32_t RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t h = 2166136261u;
    for (; *name; name++) h = (h ^ *name) * 16777619u;
    return 0xC000 + h % 0x4000;
}

int SetPropW(intptr_t hwnd, const uint16_t *name, intptr_t data) { return 1; }

/* No child windows. */
intptr_t GetWindow(intptr_t hwnd, uint32_t cmd) { return 0; }
