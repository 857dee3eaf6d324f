/* Stand-in for a Susie image plug-in, built as ifppm.spi: reads binary PPM ("P6") pictures
 * with 8-bit samples from memory into a 24-bit bottom-up DIB. */
#include <ctype.h>
#include "susie.h"

static const char *const info[] = { "00IN", "PPM image plug-in (stand-in)", "*.ppm", "PPM image" };

int GetPluginInfo(int infono, char *buf, int buflen)
{
    return spi_plugin_info(info, infono, buf, buflen);
}

int IsSupported(const char *filename, const unsigned char *header)
{
    return header[0] == 'P' && header[1] == '6' && isspace(header[2]);
}

/* Reads the next number of the PPM header, passing white space and comments. */
static long nextNumber(const char *buf, long len, long *pos)
{
    while (*pos < len && (isspace((unsigned char)buf[*pos]) || buf[*pos] == '#')) {
        if (buf[*pos] == '#')
            while (*pos < len && buf[*pos] != '\n') (*pos)++;
        else
            (*pos)++;
    }
    long n = -1;
    while (*pos < len && isdigit((unsigned char)buf[*pos]))
        n = (n < 0 ? 0 : n * 10) + buf[(*pos)++] - '0';
    return n;
}

int GetPicture(const char *buf, long len, unsigned flag, void **pHBInfo, void **pHBm, void *progress, long data)
{
    long pos = 2;
    if (len < 3 || !IsSupported(NULL, (const unsigned char *)buf)) return 2;
    long width = nextNumber(buf, len, &pos), height = nextNumber(buf, len, &pos);
    long maxval = nextNumber(buf, len, &pos);
    pos++;                      /* the one white space character before the samples */
    if (width <= 0 || height <= 0 || maxval <= 0 || maxval > 255 || len - pos < width * height * 3) return 3;

    long stride = (width * 3 + 3) & ~3L;
    BitmapInfoHeader *bi = spi_alloc(sizeof(BitmapInfoHeader));
    unsigned char *bits = spi_alloc(stride * height);
    bi->biSize = sizeof(BitmapInfoHeader);
    bi->biWidth = width;
    bi->biHeight = height;
    bi->biPlanes = 1;
    bi->biBitCount = 24;
    bi->biSizeImage = stride * height;
    for (long y = 0; y < height; y++) {
        const unsigned char *src = (const unsigned char *)buf + pos + y * width * 3;
        unsigned char *dst = bits + (height - 1 - y) * stride;
        for (long x = 0; x < width; x++) {
            dst[x * 3] = src[x * 3 + 2];
            dst[x * 3 + 1] = src[x * 3 + 1];
            dst[x * 3 + 2] = src[x * 3];
        }
    }
    *pHBInfo = bi;
    *pHBm = bits;
    return 0;
}
