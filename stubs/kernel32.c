/* Stand-in for Windows' kernel32, of which Decoder calls LoadLibrary and FreeLibrary to load the
 * download codec. Built as libkernel32.so, the name .NET looks for on Linux; it loads with dlopen
 * and counts the references it hands out, so that FreeLibrary fails once a module is unloaded. */
#include <dlfcn.h>
#include <errno.h>
#include "utf16.h"

#define MAX_MODULES 64

static void *modules[MAX_MODULES];
static int references[MAX_MODULES];

void *LoadLibrary(const uint16_t *path)
{
    char *name = utf16_to_utf8(path);
    void *module = name ? dlopen(name, RTLD_NOW) : NULL;
    free(name);
    if (!module) {
        errno = ENOENT;
        return NULL;
    }
    int slot = -1;
    for (int i = 0; i < MAX_MODULES; i++) {
        if (modules[i] == module) {
            references[i]++;
            return module;
        }
        if (!modules[i] && slot < 0)
            slot = i;
    }
    if (slot < 0) {
        dlclose(module);
        errno = EMFILE;
        return NULL;
    }
    modules[slot] = module;
    references[slot] = 1;
    return module;
}

int FreeLibrary(void *module)
{
    for (int i = 0; i < MAX_MODULES; i++) {
        if (module && modules[i] == module) {
            dlclose(module);
            if (--references[i] == 0)
                modules[i] = NULL;
            return 1;
        }
    }
    return 0;
}
