/* Stand-in for the Windows kernel32.dll calls the suite makes, on Linux terms:
 * LoadLibrary -> dlopen (backslashes read as slashes), FreeLibrary -> dlclose, and the WOW64
 * file system redirection calls, which have nothing to redirect here and succeed; MoveFileEx with
 * MOVEFILE_DELAY_UNTIL_REBOOT records the pending operation, as Windows does in the registry's
 * PendingFileRenameOperations, one "from|to" line per call in ~/.PendingFileRenameOperations. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "utf16.h"

void *LoadLibrary(const char *fileName)
{
    char *path = strdup(fileName);
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    void *module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    free(path);
    return module;
}

int FreeLibrary(void *module)
{
    return module != NULL && dlclose(module) == 0;
}

int Wow64DisableWow64FsRedirection(void **oldValue)
{
    if (oldValue)
        *oldValue = NULL;
    return 1;
}

int Wow64RevertWow64FsRedirection(void *oldValue)
{
    return 1;
}

int MoveFileEx(const uint16_t *existingFileName, const uint16_t *newFileName, int flags)
{
    const int delayUntilReboot = 4;
    char *from = Utf8(existingFileName), *to = Utf8(newFileName);
    int done = 0;
    if (flags & delayUntilReboot)
    {
        char pending[4096];
        snprintf(pending, sizeof pending, "%s/.PendingFileRenameOperations", getenv("HOME") ? getenv("HOME") : ".");
        FILE *file = fopen(pending, "a");
        if (file != NULL)
            done = fprintf(file, "%s|%s\n", from, to) > 0 && fclose(file) == 0;
    }
    else
        done = (newFileName == NULL ? remove(from) : rename(from, to)) == 0;
    free(from);
    free(to);
    return done;
}
