/* Windows types and helpers shared by the stand-ins in this folder (stand-in, not Windows). */
#ifndef DESKINFO_WIN32_H
#define DESKINFO_WIN32_H

#include <stdint.h>
#include <stddef.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef uint16_t WCHAR;
typedef intptr_t HANDLE;
typedef uint64_t ULONGLONG;

#define TRUE 1
#define FALSE 0

/* Sets what Marshal.GetLastWin32Error reports after a call with SetLastError = true (errno). */
void stub_set_last_error(DWORD code);

/* Copies a UTF-8 string into a UTF-16 buffer of `capacity` characters; returns the length. */
size_t stub_utf16(WCHAR *out, size_t capacity, const char *in);

/* Reads a UTF-16 string (as Mono passes CharSet.Unicode) into UTF-8. */
void stub_utf8(char *out, size_t capacity, const WCHAR *in);

#endif
