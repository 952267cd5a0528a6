/*
 * Linux stand-in for zlib1.dll, the Windows build of zlib that NativeLibraryManager extracts
 * from the assembly and loads. It has no code of its own: it is linked with the soname
 * zlib1.dll and a dependency on the system's libz.so.1, so that [DllImport("zlib1.dll")]
 * binds to the extracted copy and, through it, to the system's zlib, which does the work.
 */
