/*
 * Stand-in for Windows sessions (wtsapi32.dll, userenv.dll and the token calls of advapi32.dll)
 * for the service's AgentLauncher under Mono: one active session, 0 (Mono reports session 0 for
 * every process), whose user is the current user. CreateProcessAsUserW starts the agent with a
 * copy of the Mono runtime named after the exe (DeskInfoAgent beside DeskInfoAgent.exe), so the
 * launcher finds it by name and by image path as on Windows.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>
#include "win32.h"

#define ERROR_NO_TOKEN 1008

extern char **environ;

typedef struct { DWORD sessionId; WCHAR *station; DWORD state; } WTS_SESSION_INFO;
typedef struct { HANDLE process, thread; DWORD processId, threadId; } PROCESS_INFORMATION;

static WCHAR console[] = { 'C', 'o', 'n', 's', 'o', 'l', 'e', 0 };

BOOL WTSEnumerateSessionsW(HANDLE server, DWORD reserved, DWORD version, WTS_SESSION_INFO **sessions, DWORD *count)
{
    WTS_SESSION_INFO *one = calloc(1, sizeof *one);
    one->sessionId = 0;
    one->station = console;
    one->state = 0; /* WTSActive */
    *sessions = one;
    *count = 1;
    return TRUE;
}

void WTSFreeMemory(void *memory) { free(memory); }

/* The token of session 0 is the current user's: its handle carries the uid. */
BOOL WTSQueryUserToken(DWORD session, HANDLE *token)
{
    if (session != 0) { stub_set_last_error(ERROR_NO_TOKEN); return FALSE; }
    *token = (HANDLE)(0x10000 + getuid());
    return TRUE;
}

BOOL DuplicateTokenEx(HANDLE token, DWORD access, void *attributes, int level, int type, HANDLE *copy)
{
    *copy = token;
    return TRUE;
}

/* The user's environment: this process's, as a UTF-16 block ending in two zeros. */
BOOL CreateEnvironmentBlock(void **block, HANDLE token, BOOL inherit)
{
    size_t size = 1;
    for (char **e = environ; *e; e++) size += strlen(*e) + 1;
    WCHAR *out = malloc(size * sizeof(WCHAR)), *at = out;
    for (char **e = environ; *e; e++) at += stub_utf16(at, strlen(*e) + 1, *e) + 1;
    *at = 0;
    *block = out;
    return TRUE;
}

BOOL DestroyEnvironmentBlock(void *block)
{
    free(block);
    return TRUE;
}

/* Copies the running Mono runtime to `to`, unless a copy of the same size is there. */
static int copy_runtime(const char *to)
{
    char runtime[PATH_MAX], buffer[65536];
    struct stat a, b;
    ssize_t n = readlink("/proc/self/exe", runtime, sizeof runtime - 1);
    if (n <= 0) return 0;
    runtime[n] = 0;
    if (stat(runtime, &a) != 0) return 0;
    if (stat(to, &b) == 0 && a.st_size == b.st_size) return 1;
    char tmp[PATH_MAX + 16];
    snprintf(tmp, sizeof tmp, "%s.%d", to, (int)getpid());
    int in = open(runtime, O_RDONLY), out = open(tmp, O_WRONLY | O_CREAT | O_TRUNC, 0755);
    while (in >= 0 && out >= 0 && (n = read(in, buffer, sizeof buffer)) > 0) write(out, buffer, n);
    if (in >= 0) close(in);
    if (out >= 0) close(out);
    return rename(tmp, to) == 0;
}

BOOL CreateProcessAsUserW(HANDLE token, const WCHAR *application, WCHAR *commandLine, void *processAttributes,
    void *threadAttributes, BOOL inherit, DWORD flags, const WCHAR *environment, const WCHAR *directory,
    void *startup, PROCESS_INFORMATION *info)
{
    char app[PATH_MAX], line[8192], cwd[PATH_MAX] = "", host[PATH_MAX];
    stub_utf8(app, sizeof app, application);
    stub_utf8(line, sizeof line, commandLine);
    if (directory) stub_utf8(cwd, sizeof cwd, directory);

    /* DeskInfoAgent.exe runs on a runtime copy named DeskInfoAgent beside it. */
    size_t len = strlen(app);
    if (len < 5 || strcasecmp(app + len - 4, ".exe") != 0) { stub_set_last_error(193); return FALSE; }
    snprintf(host, sizeof host, "%.*s", (int)(len - 4), app);
    if (access(app, R_OK) != 0) { stub_set_last_error(2); return FALSE; }
    if (!copy_runtime(host)) { stub_set_last_error(5); return FALSE; }

    /* Arguments: what follows the (quoted) program in the command line, split at spaces. */
    char *argv[64] = { host, app };
    int argc = 2;
    char *rest = line;
    if (*rest == '"') { rest = strchr(rest + 1, '"'); rest = rest ? rest + 1 : line + strlen(line); }
    else rest += strcspn(rest, " ");
    for (char *arg = strtok(rest, " "); arg && argc < 63; arg = strtok(0, " ")) argv[argc++] = arg;
    argv[argc] = 0;

    char *envp[1024];
    int envc = 0;
    static char strings[65536];
    size_t used = 0;
    for (const WCHAR *e = environment; e && *e && envc < 1023; ) {
        size_t n = 0;
        while (e[n]) n++;
        stub_utf8(strings + used, sizeof strings - used, e);
        envp[envc++] = strings + used;
        used += strlen(strings + used) + 1;
        e += n + 1;
    }
    envp[envc] = 0;

    /* Started through a second fork, so the agent is no child of the service left as a zombie. */
    int report[2];
    if (pipe(report) != 0) { stub_set_last_error(8); return FALSE; }
    pid_t first = fork();
    if (first == 0) {
        pid_t agent = fork();
        if (agent == 0) {
            close(report[0]);
            fcntl(report[1], F_SETFD, FD_CLOEXEC);
            setsid();
            if (*cwd) chdir(cwd);
            execve(host, argv, environment ? envp : environ);
            _exit(127);
        }
        write(report[1], &agent, sizeof agent);
        _exit(0);
    }
    close(report[1]);
    pid_t agent = -1;
    if (first < 0 || read(report[0], &agent, sizeof agent) != sizeof agent) agent = -1;
    close(report[0]);
    if (first > 0) waitpid(first, 0, 0);
    if (agent <= 0) { stub_set_last_error(8); return FALSE; }

    info->process = info->thread = (HANDLE)agent;
    info->processId = info->threadId = (DWORD)agent;
    return TRUE;
}
