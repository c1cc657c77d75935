/* Stand-in for the three kernel32.dll calls that Plugin.IsValid makes, for Mono on Linux: the build
   turns it into libkernel32.so beside Velnodex.exe, and Velnodex.exe.config maps kernel32.dll to it. */
#include <dlfcn.h>

void *LoadLibraryA(const char *file) { return dlopen(file, RTLD_NOW); }

void *GetProcAddress(void *library, const char *name) { return dlsym(library, name); }

int FreeLibrary(void *library) { return dlclose(library) == 0; }
