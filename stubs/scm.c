/*
 * Stand-in for the service control manager of advapi32.dll (Mono runs of DeskInfo): not Windows,
 * and it starts no process. It keeps its service table in one file, $DESKINFO_SCM_DIR/services.table
 * (a line per service, fields split by tabs), and appends each create, change, start, stop and
 * delete to $DESKINFO_SCM_DIR/scm.log. Errors reach Marshal.GetLastWin32Error as on Windows.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "win32.h"

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_SERVICE_CONTROL 1052
#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_DATABASE_DOES_NOT_EXIST 1065
#define ERROR_SERVICE_EXISTS 1073

#define SERVICE_STOPPED 1
#define SERVICE_RUNNING 4
#define TEXT 1024
#define MAX_SERVICES 64

typedef struct {
    char name[256], display[256], binary[TEXT], account[256], description[TEXT], actions[256];
    DWORD type, start, error, state, delayed, reset, nonCrash;
} Service;

typedef struct { DWORD type, state, accepted, exitCode, specificExitCode, checkPoint, waitHint; } SERVICE_STATUS;
typedef struct { DWORD type, delay; } SC_ACTION;
typedef struct { DWORD resetPeriod; WCHAR *rebootMsg, *command; DWORD count; SC_ACTION *actions; } SERVICE_FAILURE_ACTIONS;

/* A handle is one of these; the manager's has no name. */
typedef struct { char name[256]; } Handle;

static Service table[MAX_SERVICES];
static int count;

static const char *folder(void) { return getenv("DESKINFO_SCM_DIR"); }

static void path(char *out, size_t n, const char *file) { snprintf(out, n, "%s/%s", folder(), file); }

static void load(void)
{
    char file[TEXT], line[8192];
    count = 0;
    path(file, sizeof file, "services.table");
    FILE *f = fopen(file, "r");
    if (!f) return;
    while (count < MAX_SERVICES && fgets(line, sizeof line, f)) {
        Service *s = &table[count];
        memset(s, 0, sizeof *s);
        line[strcspn(line, "\n")] = 0;
        char *field[14] = {0};
        int n = 0;
        for (char *p = line; n < 14; n++) {
            field[n] = p;
            p = strchr(p, '\t');
            if (!p) { n++; break; }
            *p++ = 0;
        }
        if (n < 14) continue;
        snprintf(s->name, sizeof s->name, "%s", field[0]);
        snprintf(s->display, sizeof s->display, "%s", field[1]);
        snprintf(s->binary, sizeof s->binary, "%s", field[2]);
        snprintf(s->account, sizeof s->account, "%s", field[3]);
        snprintf(s->description, sizeof s->description, "%s", field[4]);
        snprintf(s->actions, sizeof s->actions, "%s", field[5]);
        s->type = strtoul(field[6], 0, 10); s->start = strtoul(field[7], 0, 10);
        s->error = strtoul(field[8], 0, 10); s->state = strtoul(field[9], 0, 10);
        s->delayed = strtoul(field[10], 0, 10); s->reset = strtoul(field[11], 0, 10);
        s->nonCrash = strtoul(field[12], 0, 10);
        count++;
    }
    fclose(f);
}

static void save(const char *what, const Service *s)
{
    char file[TEXT], stamp[32];
    path(file, sizeof file, "services.table");
    FILE *f = fopen(file, "w");
    for (int i = 0; f && i < count; i++) {
        Service *t = &table[i];
        fprintf(f, "%s\t%s\t%s\t%s\t%s\t%s\t%u\t%u\t%u\t%u\t%u\t%u\t%u\t\n", t->name, t->display, t->binary, t->account,
            t->description, t->actions, t->type, t->start, t->error, t->state, t->delayed, t->reset, t->nonCrash);
    }
    if (f) fclose(f);
    path(file, sizeof file, "scm.log");
    time_t now = time(0);
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
    if ((f = fopen(file, "a"))) { fprintf(f, "%s  %s %s\n", stamp, what, s->name); fclose(f); }
}

/* The service a handle names, after loading the table; NULL with the error set. */
static Service *find(HANDLE h)
{
    Handle *handle = (Handle *)h;
    if (!handle || !handle->name[0]) { stub_set_last_error(ERROR_INVALID_HANDLE); return 0; }
    load();
    for (int i = 0; i < count; i++)
        if (!strcasecmp(table[i].name, handle->name)) return &table[i];
    stub_set_last_error(ERROR_SERVICE_DOES_NOT_EXIST);
    return 0;
}

static HANDLE handle_for(const char *name)
{
    Handle *h = calloc(1, sizeof *h);
    snprintf(h->name, sizeof h->name, "%s", name);
    return (HANDLE)h;
}

static void text(char *out, size_t n, const WCHAR *in)
{
    stub_utf8(out, n, in);
    for (char *p = out; *p; p++) if (*p == '\t' || *p == '\n') *p = ' ';
}

HANDLE OpenSCManagerW(const WCHAR *machine, const WCHAR *database, DWORD access)
{
    if (!folder() || !*folder()) { stub_set_last_error(ERROR_DATABASE_DOES_NOT_EXIST); return 0; }
    return handle_for("");
}

HANDLE OpenServiceW(HANDLE scm, const WCHAR *name, DWORD access)
{
    char n[256];
    text(n, sizeof n, name);
    HANDLE h = handle_for(n);
    if (!find(h)) { int e = errno; free((void *)h); stub_set_last_error(e); return 0; }
    return h;
}

HANDLE CreateServiceW(HANDLE scm, const WCHAR *name, const WCHAR *display, DWORD access, DWORD type, DWORD start,
    DWORD error, const WCHAR *binary, const WCHAR *group, DWORD *tag, const WCHAR *dependencies,
    const WCHAR *account, const WCHAR *password)
{
    char n[256];
    text(n, sizeof n, name);
    HANDLE h = handle_for(n);
    if (find(h)) { free((void *)h); stub_set_last_error(ERROR_SERVICE_EXISTS); return 0; }
    if (count == MAX_SERVICES) { free((void *)h); stub_set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    Service *s = &table[count++];
    memset(s, 0, sizeof *s);
    snprintf(s->name, sizeof s->name, "%s", n);
    text(s->display, sizeof s->display, display);
    text(s->binary, sizeof s->binary, binary);
    if (account) text(s->account, sizeof s->account, account); else strcpy(s->account, "LocalSystem");
    s->type = type; s->start = start; s->error = error; s->state = SERVICE_STOPPED;
    save("create", s);
    return h;
}

BOOL ChangeServiceConfigW(HANDLE service, DWORD type, DWORD start, DWORD error, const WCHAR *binary, const WCHAR *group,
    DWORD *tag, const WCHAR *dependencies, const WCHAR *account, const WCHAR *password, const WCHAR *display)
{
    Service *s = find(service);
    if (!s) return FALSE;
    /* SERVICE_NO_CHANGE (0xFFFFFFFF) and NULL strings keep the old value. */
    if (type != 0xFFFFFFFF) s->type = type;
    if (start != 0xFFFFFFFF) s->start = start;
    if (error != 0xFFFFFFFF) s->error = error;
    if (binary) text(s->binary, sizeof s->binary, binary);
    if (account) text(s->account, sizeof s->account, account);
    if (display) text(s->display, sizeof s->display, display);
    save("change", s);
    return TRUE;
}

BOOL ChangeServiceConfig2W(HANDLE service, DWORD level, void *info)
{
    Service *s = find(service);
    if (!s) return FALSE;
    switch (level) {
    case 1: text(s->description, sizeof s->description, *(WCHAR **)info); break;
    case 2: {
        SERVICE_FAILURE_ACTIONS *f = info;
        s->reset = f->resetPeriod;
        s->actions[0] = 0;
        for (DWORD i = 0; i < f->count; i++) {
            size_t at = strlen(s->actions);
            snprintf(s->actions + at, sizeof s->actions - at, "%s%u/%u", i ? "," : "", f->actions[i].type, f->actions[i].delay);
        }
        break;
    }
    case 3: s->delayed = *(BOOL *)info ? 1 : 0; break;
    case 4: s->nonCrash = *(BOOL *)info ? 1 : 0; break;
    default: stub_set_last_error(ERROR_INVALID_PARAMETER); return FALSE;
    }
    save("change", s);
    return TRUE;
}

static void status_of(const Service *s, SERVICE_STATUS *status)
{
    memset(status, 0, sizeof *status);
    status->type = s->type;
    status->state = s->state;
    status->accepted = s->state == SERVICE_RUNNING ? 1 : 0;
}

BOOL StartServiceW(HANDLE service, DWORD argc, const WCHAR **argv)
{
    Service *s = find(service);
    if (!s) return FALSE;
    if (s->state == SERVICE_RUNNING) { stub_set_last_error(ERROR_SERVICE_ALREADY_RUNNING); return FALSE; }
    s->state = SERVICE_RUNNING;
    save("start", s);
    return TRUE;
}

BOOL ControlService(HANDLE service, DWORD control, SERVICE_STATUS *status)
{
    Service *s = find(service);
    if (!s) return FALSE;
    if (control != 1) { stub_set_last_error(ERROR_INVALID_SERVICE_CONTROL); return FALSE; }
    if (s->state == SERVICE_STOPPED) { status_of(s, status); stub_set_last_error(ERROR_SERVICE_NOT_ACTIVE); return FALSE; }
    s->state = SERVICE_STOPPED;
    save("stop", s);
    status_of(s, status);
    return TRUE;
}

BOOL QueryServiceStatus(HANDLE service, SERVICE_STATUS *status)
{
    Service *s = find(service);
    if (!s) return FALSE;
    status_of(s, status);
    return TRUE;
}

BOOL DeleteService(HANDLE service)
{
    Service *s = find(service);
    if (!s) return FALSE;
    Service gone = *s;
    *s = table[--count];
    save("delete", &gone);
    return TRUE;
}

BOOL CloseServiceHandle(HANDLE h)
{
    if (!h) { stub_set_last_error(ERROR_INVALID_HANDLE); return FALSE; }
    free((void *)h);
    return TRUE;
}
