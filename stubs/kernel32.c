/*
 * Stand-in for kernel32.dll on Linux (Mono runs of DeskInfo): the calls the sampler, the agent
 * launcher and the pipe client make, answered from this machine's /proc. Not Windows.
 *  - GetSystemTimes: /proc/stat, kernel time includes idle time as on Windows
 *  - GlobalMemoryStatusEx: /proc/meminfo
 *  - GetTickCount64: CLOCK_BOOTTIME
 *  - OpenProcess / QueryFullProcessImageNameW / CloseHandle: a process handle is its pid, and the
 *    image is the managed .exe the Mono process runs (else /proc/PID/exe)
 *  - GetNamedPipeServerSessionId: the server end's uid through SO_PEERCRED; root (SYSTEM here)
 *    is session 0, where services run, any other user is in a user session numbered by its uid
 */
#define _GNU_SOURCE
#include <errno.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>
#include "win32.h"

/* Mono takes errno after a P/Invoke with SetLastError = true as Marshal.GetLastWin32Error. */
void stub_set_last_error(DWORD code) { errno = (int)code; }

size_t stub_utf16(WCHAR *out, size_t capacity, const char *in)
{
    const unsigned char *p = (const unsigned char *)in;
    size_t n = 0;
    while (*p && n + 1 < capacity) {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p += 1; }
        out[n++] = (WCHAR)c;
    }
    out[n] = 0;
    return n;
}

void stub_utf8(char *out, size_t capacity, const WCHAR *in)
{
    size_t n = 0;
    for (; in && *in && n + 4 < capacity; in++) {
        unsigned c = *in;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | (c >> 6)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xE0 | (c >> 12)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

typedef struct { DWORD low, high; } FILETIME;

static void to_filetime(FILETIME *ft, unsigned long long jiffies)
{
    /* FILETIME counts 100 ns units. */
    unsigned long long v = jiffies * (10000000ULL / (unsigned long long)sysconf(_SC_CLK_TCK));
    ft->low = (DWORD)v;
    ft->high = (DWORD)(v >> 32);
}

BOOL GetSystemTimes(FILETIME *idle, FILETIME *kernel, FILETIME *user)
{
    unsigned long long u = 0, n = 0, s = 0, i = 0, w = 0, irq = 0, sirq = 0, st = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) { stub_set_last_error(2); return FALSE; }
    int got = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &irq, &sirq, &st);
    fclose(f);
    if (got < 4) { stub_set_last_error(13); return FALSE; }
    to_filetime(idle, i + w);
    to_filetime(kernel, s + irq + sirq + i + w);
    to_filetime(user, u + n);
    return TRUE;
}

typedef struct {
    DWORD dwLength, dwMemoryLoad;
    ULONGLONG ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
        ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    unsigned long long total = 0, avail = 0, swap = 0, swapFree = 0, kb;
    char name[64];
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f || m->dwLength < sizeof(MEMORYSTATUSEX)) { if (f) fclose(f); stub_set_last_error(87); return FALSE; }
    while (fscanf(f, "%63s %llu kB\n", name, &kb) == 2) {
        if (!strcmp(name, "MemTotal:")) total = kb * 1024;
        else if (!strcmp(name, "MemAvailable:")) avail = kb * 1024;
        else if (!strcmp(name, "SwapTotal:")) swap = kb * 1024;
        else if (!strcmp(name, "SwapFree:")) swapFree = kb * 1024;
    }
    fclose(f);
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->dwMemoryLoad = total ? (DWORD)(100 * (total - avail) / total) : 0;
    m->ullTotalPageFile = total + swap;
    m->ullAvailPageFile = avail + swapFree;
    m->ullTotalVirtual = m->ullAvailVirtual = (ULONGLONG)1 << 47;
    m->ullAvailExtendedVirtual = 0;
    return TRUE;
}

ULONGLONG GetTickCount64(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_BOOTTIME, &ts);
    return (ULONGLONG)ts.tv_sec * 1000 + (ULONGLONG)ts.tv_nsec / 1000000;
}

HANDLE OpenProcess(DWORD rights, BOOL inherit, DWORD pid)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%u", pid);
    if (pid == 0 || access(path, F_OK) != 0) { stub_set_last_error(87); return 0; }
    return (HANDLE)pid;
}

BOOL CloseHandle(HANDLE h) { (void)h; return TRUE; }

/* The image of a process: the first argument ending in .exe, made absolute against its working
 * folder, so a Mono process shows the managed program it runs. */
int stub_image_path(DWORD pid, char *out, size_t capacity)
{
    char path[64], cmd[8192], cwd[PATH_MAX];
    snprintf(path, sizeof path, "/proc/%u/cmdline", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t len = fread(cmd, 1, sizeof cmd - 1, f);
    fclose(f);
    cmd[len] = 0;
    for (size_t at = 0; at < len; at += strlen(cmd + at) + 1) {
        const char *arg = cmd + at;
        size_t n = strlen(arg);
        if (n < 4 || strcasecmp(arg + n - 4, ".exe") != 0) continue;
        if (arg[0] == '/') { snprintf(out, capacity, "%s", arg); return 1; }
        snprintf(path, sizeof path, "/proc/%u/cwd", pid);
        ssize_t c = readlink(path, cwd, sizeof cwd - 1);
        if (c <= 0) return 0;
        cwd[c] = 0;
        snprintf(out, capacity, "%s/%s", cwd, arg);
        return 1;
    }
    snprintf(path, sizeof path, "/proc/%u/exe", pid);
    ssize_t c = readlink(path, out, capacity - 1);
    if (c <= 0) return 0;
    out[c] = 0;
    return 1;
}

BOOL QueryFullProcessImageNameW(HANDLE process, DWORD flags, WCHAR *name, DWORD *size)
{
    char image[PATH_MAX];
    if (!stub_image_path((DWORD)process, image, sizeof image)) { stub_set_last_error(5); return FALSE; }
    if (strlen(image) + 1 > *size) { stub_set_last_error(122); return FALSE; }
    *size = (DWORD)stub_utf16(name, *size, image);
    return TRUE;
}

BOOL GetNamedPipeServerSessionId(HANDLE pipe, DWORD *session)
{
    struct ucred peer;
    socklen_t len = sizeof peer;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &peer, &len) != 0) { stub_set_last_error(6); return FALSE; }
    *session = peer.uid == 0 ? 0 : peer.uid;
    return TRUE;
}
