/*
 * Stand-in for kernel32.dll's LoadLibrary / GetProcAddress / FreeLibrary as the PXI code uses them
 * (Dorbelio.GartaLin.Connectivity.PxiServices WinApi, ConnectionExpert.Server.Components.PXI WinApi/WinAPIs): dlopen/dlsym/dlclose; part of libkernel32stub.so (GetLastError in kernel32.c). Backslashes in a library path become slashes, and a
 * "x.dll" that is not found is retried as "x.so" and "libx.so" in the same folder.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

extern __thread unsigned last_error;

void *LoadLibrary(const char *name)
{
    char path[4096], alt[4096];
    size_t i;
    if (!name) return NULL;
    for (i = 0; name[i] && i + 1 < sizeof path; i++) path[i] = name[i] == '\\' ? '/' : name[i];
    path[i] = 0;
    void *h = dlopen(path, RTLD_NOW | RTLD_NODELETE); /* kept loaded: a driver keeps its state between loads */
    if (!h && i > 4 && strcasecmp(path + i - 4, ".dll") == 0) {
        snprintf(alt, sizeof alt, "%.*s.so", (int)(i - 4), path);
        h = dlopen(alt, RTLD_NOW | RTLD_NODELETE);
        if (!h) {
            char *slash = strrchr(path, '/');
            size_t dir = slash ? (size_t)(slash - path + 1) : 0;
            snprintf(alt, sizeof alt, "%.*slib%.*s.so", (int)dir, path, (int)(i - 4 - dir), path + dir);
            h = dlopen(alt, RTLD_NOW | RTLD_NODELETE);
        }
    }
    last_error = h ? 0 : 126; /* ERROR_MOD_NOT_FOUND */
    return h;
}

void *LoadLibraryA(const char *name) { return LoadLibrary(name); }

void *GetProcAddress(void *module, const char *proc)
{
    void *p = module ? dlsym(module, proc) : NULL;
    last_error = p ? 0 : 127; /* ERROR_PROC_NOT_FOUND */
    return p;
}

int FreeLibrary(void *module) { return module && dlclose(module) == 0; }

