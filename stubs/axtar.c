/* Stand-in for a Susie archive plug-in, built as axtar.spi: lists the regular files of an
 * uncompressed tar and extracts them into memory. */
#include "susie.h"

static const char *const info[] = { "00AM", "tar archive plug-in (stand-in)", "*.tar", "tar archive" };

int GetPluginInfo(int infono, char *buf, int buflen)
{
    return spi_plugin_info(info, infono, buf, buflen);
}

int IsSupported(const char *filename, const unsigned char *header)
{
    return memcmp(header + 257, "ustar", 5) == 0;
}

static long octal(const char *field, int size)
{
    long n = 0;
    for (int i = 0; i < size && field[i] >= '0' && field[i] <= '7'; i++)
        n = n * 8 + field[i] - '0';
    return n;
}

int GetArchiveInfo(const char *buf, long len, unsigned flag, void **lphInf)
{
    FILE *f = fopen(buf, "rb");
    if (!f) return 6;
    SusieFileInfo *entries = spi_alloc(sizeof(SusieFileInfo));
    int count = 0;
    char header[512];
    long offset = len;
    while (fseek(f, offset, SEEK_SET) == 0 && fread(header, 1, 512, f) == 512 && header[0]) {
        long size = octal(header + 124, 12);
        if (header[156] == '0' || header[156] == 0) {
            SusieFileInfo *old = entries;
            entries = spi_alloc((count + 2) * sizeof(SusieFileInfo));
            memcpy(entries, old, count * sizeof(SusieFileInfo));
            spi_free(old);
            SusieFileInfo *e = &entries[count++];
            char name[101] = { 0 };
            memcpy(name, header, 100);
            char *slash = strrchr(name, '/');
            char *file = slash ? slash + 1 : name;
            memcpy(e->path, name, file - name);
            strcpy(e->filename, file);
            strcpy(e->method, "tar");
            e->position = offset;
            e->compsize = e->filesize = size;
            e->timestamp = octal(header + 136, 12);
        }
        offset += 512 + (size + 511) / 512 * 512;
    }
    fclose(f);
    *lphInf = entries;
    return 0;
}

int GetFile(const char *src, long len, void *dest, unsigned flag, void *progress, long data)
{
    FILE *f = fopen(src, "rb");
    if (!f) return 6;
    char header[512];
    int ok = fseek(f, len, SEEK_SET) == 0 && fread(header, 1, 512, f) == 512;
    long size = ok ? octal(header + 124, 12) : 0;
    unsigned char *bytes = spi_alloc(size);
    ok = ok && fread(bytes, 1, size, f) == (size_t)size;
    fclose(f);
    if (!ok) {
        spi_free(bytes);
        return 6;
    }
    *(void **)dest = bytes;
    return 0;
}
