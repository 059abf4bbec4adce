/* Stand-in for Windows' MessageBoxW (user32.dll), built into out/libuser32.so: the caption and the
   text go to standard error; a Yes/No box reads its answer as one line from standard input. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define MB_YESNO 4
#define IDOK 1
#define IDYES 6
#define IDNO 7

static void put_utf16(const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) {
            fputc(c, stderr);
        } else if (c < 0x800) {
            fputc(0xC0 | c >> 6, stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else if (c < 0x10000) {
            fputc(0xE0 | c >> 12, stderr);
            fputc(0x80 | (c >> 6 & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else {
            fputc(0xF0 | c >> 18, stderr);
            fputc(0x80 | (c >> 12 & 0x3F), stderr);
            fputc(0x80 | (c >> 6 & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        }
    }
    fputc('\n', stderr);
}

int MessageBoxW(void *owner, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    char line[256];
    (void)owner;
    put_utf16(caption);
    put_utf16(text);
    if ((type & 0xF) != MB_YESNO)
        return IDOK;
    fputs("[y/n] ", stderr);
    fflush(stderr);
    if (!fgets(line, sizeof line, stdin))
        return IDNO;
    return line[0] == 'y' || strncmp(line, "д", strlen("д")) == 0 ? IDYES : IDNO;
}
