/* Stand-in for the Windows shell32.dll recycle bin calls, over the user's freedesktop trash
 * ($XDG_DATA_HOME/Trash, by default ~/.local/share/Trash): SHQueryRecycleBin counts the items in
 * its files folder and their bytes, SHEmptyRecycleBin deletes them with their info entries. There
 * is one bin here, so the root path is not read. SHUpdateRecycleBinIcon has no icon to refresh. */
#define _XOPEN_SOURCE 500
#include <dirent.h>
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#pragma pack(push, 1)
typedef struct
{
    int32_t cbSize;
    uint64_t i64Size;
    uint64_t i64NumItems;
} query_info_t;
#pragma pack(pop)

static uint64_t total;

static void TrashFolder(char *path, size_t size, const char *part)
{
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data)
        snprintf(path, size, "%s/Trash/%s", data, part);
    else
        snprintf(path, size, "%s/.local/share/Trash/%s", getenv("HOME"), part);
}

static int AddSize(const char *path, const struct stat *info, int type, struct FTW *walk)
{
    if (type == FTW_F)
        total += (uint64_t)info->st_size;
    return 0;
}

static int Remove(const char *path, const struct stat *info, int type, struct FTW *walk)
{
    return walk->level > 0 && remove(path) != 0;
}

int SHQueryRecycleBinW(const uint16_t *rootPath, query_info_t *info)
{
    char files[4096];
    TrashFolder(files, sizeof files, "files");
    info->i64NumItems = 0;
    info->i64Size = 0;
    DIR *dir = opendir(files);
    if (dir == NULL)
        return 0;
    for (struct dirent *entry; (entry = readdir(dir)) != NULL;)
        if (strcmp(entry->d_name, ".") != 0 && strcmp(entry->d_name, "..") != 0)
            info->i64NumItems++;
    closedir(dir);
    total = 0;
    nftw(files, AddSize, 16, FTW_PHYS);
    info->i64Size = total;
    return 0;
}

int SHEmptyRecycleBinA(void *window, const char *rootPath, unsigned flags)
{
    char files[4096], infos[4096];
    TrashFolder(files, sizeof files, "files");
    TrashFolder(infos, sizeof infos, "info");
    int failed = 0;
    struct stat info;
    if (stat(files, &info) == 0)
        failed |= nftw(files, Remove, 16, FTW_DEPTH | FTW_PHYS) != 0;
    if (stat(infos, &info) == 0)
        failed |= nftw(infos, Remove, 16, FTW_DEPTH | FTW_PHYS) != 0;
    return failed ? (int)0x80004005 : 0; /* E_FAIL */
}

void *SHUpdateRecycleBinIcon(void)
{
    return NULL;
}
