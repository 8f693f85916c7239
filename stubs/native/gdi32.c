/*
 * Stand-in for GDI's AddFontMemResourceEx (gdi32.dll), which libgdiplus lacks. Mapped by the
 * dllmap in src/App.config where the OS is not Windows. The font is already in the program's
 * PrivateFontCollection, so there is nothing more to register: it checks the font data, counts
 * the fonts in it (a TrueType collection holds several, a single font file one) and gives back
 * a handle, as GDI does.
 */
#include <stddef.h>
#include <stdint.h>
#include <string.h>

void *AddFontMemResourceEx(void *pbFont, uint32_t cbFont, void *pdv, uint32_t *pcFonts)
{
    const unsigned char *font = pbFont;

    (void)pdv;
    if (font == NULL || cbFont < 12 || pcFonts == NULL)
        return NULL;
    if (memcmp(font, "ttcf", 4) == 0)
        *pcFonts = (uint32_t)font[8] << 24 | (uint32_t)font[9] << 16 | (uint32_t)font[10] << 8 | font[11];
    else
        *pcFonts = 1;
    return pbFont;
}
