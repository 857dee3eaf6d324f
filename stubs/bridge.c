/* Stand-in for the native bridge SOLTATORSusie.dll, built as libSOLTATORSusie.so. It loads
 * Susie plug-ins (ELF shared objects here) with dlopen, keeps them by index in load order and
 * hands the calls of SusieCenterControl on to them. */
#include <dlfcn.h>
#include "susie.h"

typedef struct {
    void *handle;
    GetPluginInfoFn getPluginInfo;
    IsSupportedFn isSupported;
    GetArchiveInfoFn getArchiveInfo;
    GetFileFn getFile;
    GetPictureFn getPicture;
    SusieFileInfo *entries;     /* the open archive's entries */
    void *fileData;             /* the last extracted entry */
    unsigned char *picture;     /* the last decoded picture, as a BMP file */
} Plugin;

static Plugin *plugins;
static int pluginCount;

int SOLTATORCenterControl_SetDLL(const char *filePath)
{
    void *handle = dlopen(filePath, RTLD_NOW | RTLD_LOCAL);
    if (!handle) return 0;
    GetPluginInfoFn getPluginInfo = (GetPluginInfoFn)dlsym(handle, "GetPluginInfo");
    if (!getPluginInfo) {
        dlclose(handle);
        return 0;
    }
    plugins = realloc(plugins, (pluginCount + 1) * sizeof(Plugin));
    Plugin *p = &plugins[pluginCount++];
    memset(p, 0, sizeof(Plugin));
    p->handle = handle;
    p->getPluginInfo = getPluginInfo;
    p->isSupported = (IsSupportedFn)dlsym(handle, "IsSupported");
    p->getArchiveInfo = (GetArchiveInfoFn)dlsym(handle, "GetArchiveInfo");
    p->getFile = (GetFileFn)dlsym(handle, "GetFile");
    p->getPicture = (GetPictureFn)dlsym(handle, "GetPicture");
    return 1;
}

int SOLTATORCenterControl_GetPluginInfo(int index, int infoNo, char *buffer, int bufSize)
{
    return plugins[index].getPluginInfo(infoNo, buffer, bufSize);
}

int SOLTATORCenterControl_IsSupported(int index, const char *filePath, const unsigned char *dw)
{
    return plugins[index].isSupported ? plugins[index].isSupported(filePath, dw) : 0;
}

void SOLTATORCenterControl_CloseArchiveInfo(int index)
{
    spi_free(plugins[index].entries);
    plugins[index].entries = NULL;
}

/* Returns the number of entries in the archive. */
int SOLTATORCenterControl_OpenArchiveInfoFromFile(int index, const char *filePath)
{
    Plugin *p = &plugins[index];
    SOLTATORCenterControl_CloseArchiveInfo(index);
    if (!p->getArchiveInfo || p->getArchiveInfo(filePath, 0, 0, (void **)&p->entries) != 0) return 0;
    int count = 0;
    while (p->entries[count].method[0]) count++;
    return count;
}

void SOLTATORCenterControl_GetArchiveInfo(int index, SusieFileInfo *info, int32_t entry)
{
    *info = plugins[index].entries[entry];
}

/* Extracts the entry at position into memory and returns its size. */
uint32_t SOLTATORCenterControl_SetFileData(int index, const char *filePath, uint32_t position)
{
    Plugin *p = &plugins[index];
    spi_free(p->fileData);
    p->fileData = NULL;
    if (!p->getFile || p->getFile(filePath, position, &p->fileData, 0x100, NULL, 0) != 0) return 0;
    return spi_size(p->fileData);
}

void SOLTATORCenterControl_GetFileData(int index, unsigned char *data)
{
    memcpy(data, plugins[index].fileData, spi_size(plugins[index].fileData));
}

/* Decodes the picture and keeps it as a BMP file; returns the file's size. */
int SOLTATORCenterControl_SetPictureFile(int index, const unsigned char *data, uint32_t dataSize)
{
    Plugin *p = &plugins[index];
    void *info = NULL, *bits = NULL;
    spi_free(p->picture);
    p->picture = NULL;
    if (p->getPicture && p->getPicture((const char *)data, dataSize, 1, &info, &bits, NULL, 0) == 0) {
        uint32_t offset = 14 + spi_size(info), size = offset + spi_size(bits);
        unsigned char header[14] = { 'B', 'M' };
        memcpy(header + 2, &size, 4);           /* BITMAPFILEHEADER, little-endian */
        memcpy(header + 10, &offset, 4);
        p->picture = spi_alloc(size);
        memcpy(p->picture, header, 14);
        memcpy(p->picture + 14, info, spi_size(info));
        memcpy(p->picture + offset, bits, spi_size(bits));
    }
    spi_free(info);
    spi_free(bits);
    return spi_size(p->picture);
}

void SOLTATORCenterControl_GetPictureFile(int index, unsigned char *data)
{
    memcpy(data, plugins[index].picture, spi_size(plugins[index].picture));
}

/* Unloads every plug-in, so that the next one loaded takes index 0 again. */
void SOLTATORCenterControl_FreeLibrary(void)
{
    for (int i = 0; i < pluginCount; i++) {
        spi_free(plugins[i].entries);
        spi_free(plugins[i].fileData);
        spi_free(plugins[i].picture);
        dlclose(plugins[i].handle);
    }
    free(plugins);
    plugins = NULL;
    pluginCount = 0;
}
