/*
 * Linux stand-in for the two kernel32.dll calls that NativeLibraryManager makes.
 * Built as libkernel32.dll.so and copied beside the assembly, where .NET looks for it.
 */
#include <dlfcn.h>

void *LoadLibrary(const char *filename)
{
	return dlopen(filename, RTLD_NOW | RTLD_GLOBAL);
}

int FreeLibrary(void *module)
{
	return dlclose(module) == 0;
}
