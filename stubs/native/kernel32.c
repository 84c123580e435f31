// Stand-in for Windows' kernel32.dll, written from the mod's DllImports (Utils, InputBlock,
// PadBridge). The game's image is a blank one: a zero-filled mapping at the game's image base,
// 0x140000000, which the code's absolute addresses assume. It is large enough for every offset
// the code reads (the highest is about 0x2960000 past the base). It is the same process, so a
// test or run lays out game memory by writing straight to those addresses.
// On Linux .NET does not try the W-suffixed name of a CharSet.Unicode import, so the exports
// carry the plain names the mod declares; strings from those imports come as UTF-16.
#define _GNU_SOURCE
#include <dlfcn.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/uio.h>
#include <unistd.h>

#define IMAGE_BASE 0x140000000UL
#define IMAGE_SIZE 0x3000000UL
#define CURRENT_PROCESS ((void *)(intptr_t)-1)

static void *image;

/// Maps the blank image as the library loads, so it is there before anything reads it.
__attribute__((constructor)) static void map_image(void)
{
    void *p = mmap((void *)IMAGE_BASE, IMAGE_SIZE, PROT_READ | PROT_WRITE,
                   MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE | MAP_FIXED_NOREPLACE, -1, 0);
    if (p == MAP_FAILED) { fprintf(stderr, "[kernel32 stand-in] the game image could not be mapped at 0x%lx\n", IMAGE_BASE); return; }
    if (p != (void *)IMAGE_BASE) { munmap(p, IMAGE_SIZE); return; }
    image = p;
}

void *GetCurrentProcess(void) { return CURRENT_PROCESS; }

/// Reads this process only. A range that is not wholly mapped fails, as on Windows, instead of
/// faulting: the kernel copies it and reports how much it could.
int ReadProcessMemory(void *process, const void *address, void *buffer, size_t size, size_t *read)
{
    ssize_t n = -1;
    if (process == CURRENT_PROCESS && size > 0)
    {
        struct iovec local = { buffer, size }, remote = { (void *)address, size };
        n = process_vm_readv(getpid(), &local, 1, &remote, 1, 0);
    }
    if (read) *read = n > 0 ? (size_t)n : 0;
    return size == 0 || n == (ssize_t)size;
}

/// A module name as Windows takes it: a bare name is looked for beside this library, where the
/// other stand-ins are, and one without an extension gets ".dll".
static int module_path(const uint16_t *name, char *path, size_t size)
{
    char utf8[PATH_MAX];
    size_t n = 0;
    for (; *name && n + 4 < sizeof utf8; name++)
    {
        uint32_t c = *name;
        if (c >= 0xD800 && c < 0xDC00 && name[1] >= 0xDC00 && name[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++name - 0xDC00);
        if (c < 0x80) utf8[n++] = (char)c;
        else if (c < 0x800) { utf8[n++] = (char)(0xC0 | c >> 6); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { utf8[n++] = (char)(0xE0 | c >> 12); utf8[n++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
        else { utf8[n++] = (char)(0xF0 | c >> 18); utf8[n++] = (char)(0x80 | (c >> 12 & 0x3F)); utf8[n++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    utf8[n] = 0;
    const char *ext = strrchr(utf8, '.'), *slash = strrchr(utf8, '/');
    const char *suffix = ext && (!slash || ext > slash) ? "" : ".dll";
    if (slash) return snprintf(path, size, "%s%s", utf8, suffix) < (int)size;
    Dl_info self;
    if (!dladdr((void *)module_path, &self) || !self.dli_fname) return 0;
    const char *dir_end = strrchr(self.dli_fname, '/');
    int dir_len = dir_end ? (int)(dir_end - self.dli_fname) : 1;
    return snprintf(path, size, "%.*s/%s%s", dir_len, dir_end ? self.dli_fname : ".", utf8, suffix) < (int)size;
}

/// NULL names the game's image; any other name is a module already loaded, or none.
void *GetModuleHandle(const uint16_t *name)
{
    char path[PATH_MAX];
    if (!name) return image;
    return module_path(name, path, sizeof path) ? dlopen(path, RTLD_NOW | RTLD_NOLOAD) : NULL;
}

void *LoadLibrary(const uint16_t *name)
{
    char path[PATH_MAX];
    return name && module_path(name, path, sizeof path) ? dlopen(path, RTLD_NOW) : NULL;
}

/// The blank image exports nothing; an ordinal (a "name" below 0x10000) finds nothing either.
void *GetProcAddress(void *module, const char *name)
{
    if (!module || module == image || (uintptr_t)name < 0x10000) return NULL;
    return dlsym(module, name);
}
