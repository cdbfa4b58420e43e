/* Stand-in for the Windows kernel32.dll calls the suite makes, on Linux terms:
 * LoadLibrary -> dlopen (backslashes read as slashes), FreeLibrary -> dlclose, and the WOW64
 * file system redirection calls, which have nothing to redirect here and succeed. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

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
