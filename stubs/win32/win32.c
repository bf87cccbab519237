/* Stand-in for the three Windows API calls that the program imports (Kernel32 Beep, User32
   FindWindow and SetParent), for Mono on Linux. Beep makes no sound; no window of another
   program exists here, so FindWindow finds none and SetParent reparents nothing. */
#include <stdint.h>

int Beep(uint32_t frequency, uint32_t duration)
{
    return 1;
}

void *FindWindow(const void *class_name, const void *window_name)
{
    return 0;
}

void *SetParent(void *child, void *parent)
{
    return 0;
}
