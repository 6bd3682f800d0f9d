/* Shared by the Win32 stand-ins (user32.c, shell32.c): wide strings as Windows keeps them (UTF-16). */
#pragma once
#include <stdint.h>

typedef uint16_t WCHAR;

/* next code point of a UTF-8 string; moves *p on */
static inline uint32_t u8_zeichen(const unsigned char **p)
{
    uint32_t c = *(*p)++;
    if (c >= 0xC0)
    {
        int k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
        c &= 0x3F >> k;
        while (k-- && (**p & 0xC0) == 0x80) c = c << 6 | (*(*p)++ & 0x3F);
    }
    return c;
}

/* UTF-16 (BMP) to UTF-8, at most n bytes with the 0 */
static inline void u16_zu_u8(const WCHAR *s, char *d, int n)
{
    char *e = d + n - 4;
    for (; s && *s && d < e; s++)
    {
        uint32_t c = *s;
        if (c < 0x80) *d++ = (char)c;
        else if (c < 0x800) { *d++ = (char)(0xC0 | c >> 6); *d++ = (char)(0x80 | (c & 0x3F)); }
        else { *d++ = (char)(0xE0 | c >> 12); *d++ = (char)(0x80 | (c >> 6 & 0x3F)); *d++ = (char)(0x80 | (c & 0x3F)); }
    }
    *d = 0;
}
