/* Stand-in for the Susie plug-in API as the bridge stand-in (bridge.c) and the stand-in
 * plug-ins (ifppm.c, axtar.c) share it on this platform, where a .spi is an ELF shared object.
 * Memory that a plug-in hands back is one convention shared by both sides in place of
 * LocalAlloc/LocalSize: spi_alloc keeps the block's size in front of it, spi_size reads it back
 * and spi_free releases it. */
#ifndef SUSIE_H
#define SUSIE_H
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#pragma pack(push, 1)
typedef struct {                /* one archive entry, as SusieCenterControl.SusieFileInfo */
    char method[8];
    uint32_t position;          /* offset of the entry in the archive */
    uint32_t compsize;
    uint32_t filesize;
    int32_t timestamp;
    char path[200];
    char filename[200];
    uint32_t crc;
} SusieFileInfo;

typedef struct {                /* BITMAPINFOHEADER */
    uint32_t biSize;
    int32_t biWidth, biHeight;
    uint16_t biPlanes, biBitCount;
    uint32_t biCompression, biSizeImage;
    int32_t biXPelsPerMeter, biYPelsPerMeter;
    uint32_t biClrUsed, biClrImportant;
} BitmapInfoHeader;
#pragma pack(pop)

/* The exported plug-in API; header is the first 2000 bytes of the file. */
typedef int (*GetPluginInfoFn)(int infono, char *buf, int buflen);
typedef int (*IsSupportedFn)(const char *filename, const unsigned char *header);
/* buf is a file name; len is the archive's offset in it. *info gets a block of entries ended by
 * an entry whose method is empty. */
typedef int (*GetArchiveInfoFn)(const char *buf, long len, unsigned flag, void **info);
/* src is the archive's file name, len the entry's position; with flag 0x100 *(void **)dest gets
 * the entry's bytes. */
typedef int (*GetFileFn)(const char *src, long len, void *dest, unsigned flag, void *progress, long data);
/* buf holds len bytes of a picture (flag 1: in memory); *info gets a BITMAPINFO, *bits the pixels. */
typedef int (*GetPictureFn)(const char *buf, long len, unsigned flag, void **info, void **bits, void *progress, long data);

/* A plug-in's GetPluginInfo over its four strings: version, name, format and explanation. */
static inline int spi_plugin_info(const char *const info[4], int infono, char *buf, int buflen)
{
    if (infono < 0 || infono >= 4 || buflen <= 0) return 0;
    snprintf(buf, buflen, "%s", info[infono]);
    return strlen(buf);
}

static inline void *spi_alloc(size_t size)
{
    size_t *block = calloc(1, sizeof(size_t) + size);
    if (!block) return NULL;
    *block = size;
    return block + 1;
}
static inline size_t spi_size(void *p) { return p ? ((size_t *)p)[-1] : 0; }
static inline void spi_free(void *p) { if (p) free((size_t *)p - 1); }

#endif
