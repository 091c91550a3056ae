/*
 * Stand-in for Windows advapi32.dll: the Credential Manager functions CredentialVault calls
 * (CredWriteW, CredReadW, CredDeleteW, CredFree) and the service control manager functions
 * ServiceControl calls (OpenSCManagerW, OpenServiceW, CreateServiceW, DeleteService, StartServiceW,
 * ControlService, QueryServiceStatus, ChangeServiceConfig2W, CloseServiceHandle).
 *
 * Built into libadvapi32.so, which Mono loads for [DllImport("advapi32.dll")]. Strings arrive as
 * UTF-16 (CharSet.Unicode) and are kept as UTF-8. What Windows would keep lives in files under
 * $ELRAVEL_WIN32_STATE (default $HOME/.elravel-win32):
 *   credentials        one line per credential: type, target, persist, user name, blob (hex),
 *                      separated by tabs
 *   services/<name>    Name=Value lines as in the service's registry key (DisplayName, Type, Start,
 *                      ErrorControl, ImagePath, Description, FailureActions)
 *   services/<name>.lock  the lock file of the service's process: StartServiceW runs the ImagePath
 *                      command under `mono-service -l:<this file>`, which holds a lock on it and
 *                      writes its pid there. The service is running while the file is locked;
 *                      SERVICE_CONTROL_STOP sends that pid SIGTERM, which mono-service answers by
 *                      stopping the service.
 * A failing call sets errno to the Windows error code, which Marshal.GetLastWin32Error() returns.
 */
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_SERVICE_CONTROL 1052
#define ERROR_SERVICE_REQUEST_TIMEOUT 1053
#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_SERVICE_MARKED_FOR_DELETE 1072
#define ERROR_SERVICE_EXISTS 1073
#define ERROR_NOT_FOUND 1168

#define SERVICE_CONTROL_STOP 1
#define SERVICE_STOPPED 1
#define SERVICE_RUNNING 4
#define SERVICE_ACCEPT_STOP 1
#define SERVICE_CONFIG_DESCRIPTION 1
#define SERVICE_CONFIG_FAILURE_ACTIONS 2

typedef struct
{
    uint32_t Flags;
    uint32_t Type;
    WCHAR *TargetName;
    WCHAR *Comment;
    struct { uint32_t Low, High; } LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias;
    WCHAR *UserName;
} CREDENTIALW;

typedef struct
{
    uint32_t dwServiceType;
    uint32_t dwCurrentState;
    uint32_t dwControlsAccepted;
    uint32_t dwWin32ExitCode;
    uint32_t dwServiceSpecificExitCode;
    uint32_t dwCheckPoint;
    uint32_t dwWaitHint;
} SERVICE_STATUS;

typedef struct { WCHAR *lpDescription; } SERVICE_DESCRIPTIONW;
typedef struct { int32_t Type; uint32_t Delay; } SC_ACTION;
typedef struct
{
    uint32_t dwResetPeriod;
    WCHAR *lpRebootMsg;
    WCHAR *lpCommand;
    uint32_t cActions;
    SC_ACTION *lpsaActions;
} SERVICE_FAILURE_ACTIONSW;

/* An SC_HANDLE: the service name, or "" for the service control manager itself. */
typedef struct { char name[256]; } sc_handle;

static BOOL fail(int error)
{
    errno = error;
    return 0;
}

static char *to_utf8(const WCHAR *w)
{
    size_t n = 0;
    while (w && w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

/* Writes s as UTF-16 with its terminator to w (when not NULL); returns the units needed. */
static size_t to_utf16(const char *s, WCHAR *w)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000)
        {
            if (w) { w[n] = 0xD800 + ((c - 0x10000) >> 10); w[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            n += 2;
        }
        else { if (w) w[n] = c; n++; }
    }
    if (w) w[n] = 0;
    return n + 1;
}

static void make_dirs(char *path)
{
    for (char *p = path + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(path, 0700); *p = '/'; }
    mkdir(path, 0700);
}

/* The state file or folder `name`, its folder created on the way. */
static char *state_path(const char *name)
{
    static char path[4096];
    const char *dir = getenv("ELRAVEL_WIN32_STATE");
    if (dir && *dir) snprintf(path, sizeof path, "%s/%s", dir, name);
    else snprintf(path, sizeof path, "%s/.elravel-win32/%s", getenv("HOME") ? getenv("HOME") : "", name);
    char *slash = strrchr(path, '/');
    *slash = 0;
    make_dirs(path);
    *slash = '/';
    return path;
}

static char *service_path(const char *name)
{
    char rel[300];
    snprintf(rel, sizeof rel, "services/%s", name);
    return state_path(rel);
}

/* The first line of file `path` that starts with `prefix` (without its newline), or NULL. */
static char *get_line(const char *path, const char *prefix)
{
    FILE *f = fopen(path, "r");
    if (!f) return NULL;
    char *line = NULL, *found = NULL;
    size_t size = 0;
    ssize_t len;
    while (!found && (len = getline(&line, &size, f)) >= 0)
    {
        if (strncmp(line, prefix, strlen(prefix)) != 0) continue;
        if (len > 0 && line[len - 1] == '\n') line[len - 1] = 0;
        found = strdup(line);
    }
    free(line);
    fclose(f);
    return found;
}

/*
 * Rewrites file `path` with the lines that start with `prefix` replaced by `text` (removed when
 * `text` is NULL); `text` is added at the end when no line matched. Returns how many lines matched,
 * or -1 when the file cannot be written.
 */
static int put_line(const char *path, const char *prefix, const char *text)
{
    char tmp[4200];
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    FILE *out = fopen(tmp, "w");
    if (!out) return -1;
    int matched = 0;
    FILE *in = fopen(path, "r");
    if (in)
    {
        char *line = NULL;
        size_t size = 0;
        while (getline(&line, &size, in) >= 0)
        {
            if (strncmp(line, prefix, strlen(prefix)) != 0) fputs(line, out);
            else if (matched++ == 0 && text) fprintf(out, "%s\n", text);
        }
        free(line);
        fclose(in);
    }
    if (!matched && text) fprintf(out, "%s\n", text);
    if (fclose(out) != 0 || rename(tmp, path) != 0) return -1;
    return matched;
}

static int service_exists(const char *name)
{
    return access(service_path(name), F_OK) == 0;
}

static char *lock_path(const char *name)
{
    char rel[300];
    snprintf(rel, sizeof rel, "services/%s.lock", name);
    return state_path(rel);
}

/* Running while some process holds the lock on the service's lock file. */
static int service_state(const char *name)
{
    int fd = open(lock_path(name), O_RDWR);
    int locked = fd >= 0 && lockf(fd, F_TEST, 0) < 0;
    if (fd >= 0) close(fd);
    return locked ? SERVICE_RUNNING : SERVICE_STOPPED;
}

/* Waits up to 15 s for the service to reach `state`. */
static int await_state(const char *name, int state)
{
    for (int i = 0; i < 150 && service_state(name) != state; i++) usleep(100000);
    return service_state(name) == state;
}

static int service_set(const char *name, const char *key, const char *value)
{
    char prefix[64], *text = malloc(strlen(key) + strlen(value) + 2);
    snprintf(prefix, sizeof prefix, "%s=", key);
    sprintf(text, "%s=%s", key, value);
    int result = put_line(service_path(name), prefix, text);
    free(text);
    return result;
}

static void fill_status(const char *name, SERVICE_STATUS *status)
{
    char *type = get_line(service_path(name), "Type=");
    memset(status, 0, sizeof *status);
    status->dwServiceType = type ? atoi(type + 5) : 0;
    status->dwCurrentState = service_state(name);
    status->dwControlsAccepted = status->dwCurrentState == SERVICE_RUNNING ? SERVICE_ACCEPT_STOP : 0;
    free(type);
}

/* Credential Manager */

static char *credential_prefix(const WCHAR *target, uint32_t type)
{
    char *name = to_utf8(target), *prefix = malloc(strlen(name) + 16);
    sprintf(prefix, "%u\t%s\t", type, name);
    free(name);
    return prefix;
}

BOOL CredWriteW(const CREDENTIALW *credential, uint32_t flags)
{
    (void)flags;
    char *prefix = credential_prefix(credential->TargetName, credential->Type);
    char *user = to_utf8(credential->UserName);
    char *text = malloc(strlen(prefix) + strlen(user) + credential->CredentialBlobSize * 2 + 16), *p = text;
    p += sprintf(p, "%s%u\t%s\t", prefix, credential->Persist, user);
    for (uint32_t i = 0; i < credential->CredentialBlobSize; i++)
        p += sprintf(p, "%02x", credential->CredentialBlob[i]);
    int result = put_line(state_path("credentials"), prefix, text);
    free(prefix);
    free(user);
    free(text);
    return result < 0 ? fail(ERROR_ACCESS_DENIED) : 1;
}

BOOL CredReadW(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    (void)flags;
    char *prefix = credential_prefix(target, type);
    char *line = get_line(state_path("credentials"), prefix);
    free(prefix);
    if (!line) return fail(ERROR_NOT_FOUND);

    /* type, target, persist, user, blob */
    char *fields[5], *rest = line;
    for (int i = 0; i < 5; i++) fields[i] = strsep(&rest, "\t");
    size_t blob_size = strlen(fields[4]) / 2;
    size_t target_units = to_utf16(fields[1], NULL), user_units = to_utf16(fields[3], NULL);

    /* One block, freed by CredFree: the structure, then its strings and blob. */
    CREDENTIALW *c = calloc(1, sizeof *c + (target_units + user_units) * sizeof(WCHAR) + blob_size);
    c->Type = type;
    c->TargetName = (WCHAR *)(c + 1);
    to_utf16(fields[1], c->TargetName);
    c->UserName = c->TargetName + target_units;
    to_utf16(fields[3], c->UserName);
    c->Persist = atoi(fields[2]);
    c->CredentialBlobSize = blob_size;
    c->CredentialBlob = (uint8_t *)(c->UserName + user_units);
    for (size_t i = 0; i < blob_size; i++)
        sscanf(fields[4] + i * 2, "%2hhx", &c->CredentialBlob[i]);
    free(line);
    *credential = c;
    return 1;
}

BOOL CredDeleteW(const WCHAR *target, uint32_t type, uint32_t flags)
{
    (void)flags;
    char *prefix = credential_prefix(target, type);
    int result = put_line(state_path("credentials"), prefix, NULL);
    free(prefix);
    if (result < 0) return fail(ERROR_ACCESS_DENIED);
    return result == 0 ? fail(ERROR_NOT_FOUND) : 1;
}

void CredFree(void *buffer)
{
    free(buffer);
}

/* Service control manager */

void *OpenSCManagerW(const WCHAR *machine, const WCHAR *database, uint32_t access)
{
    (void)machine; (void)database; (void)access;
    return calloc(1, sizeof(sc_handle));
}

void *OpenServiceW(void *manager, const WCHAR *service_name, uint32_t access)
{
    (void)manager; (void)access;
    char *name = to_utf8(service_name);
    sc_handle *service = NULL;
    if (service_exists(name))
    {
        service = calloc(1, sizeof *service);
        snprintf(service->name, sizeof service->name, "%s", name);
    }
    free(name);
    if (!service) errno = ERROR_SERVICE_DOES_NOT_EXIST;
    return service;
}

void *CreateServiceW(void *manager, const WCHAR *service_name, const WCHAR *display_name,
    uint32_t access, uint32_t service_type, uint32_t start_type, uint32_t error_control,
    const WCHAR *binary_path, const WCHAR *load_order_group, uint32_t *tag_id,
    const WCHAR *dependencies, const WCHAR *start_name, const WCHAR *password)
{
    (void)manager; (void)access; (void)load_order_group; (void)tag_id;
    (void)dependencies; (void)start_name; (void)password;
    char *name = to_utf8(service_name);
    if (service_exists(name))
    {
        free(name);
        errno = ERROR_SERVICE_EXISTS;
        return NULL;
    }
    FILE *f = fopen(service_path(name), "w");
    if (!f)
    {
        free(name);
        errno = ERROR_ACCESS_DENIED;
        return NULL;
    }
    char *display = to_utf8(display_name), *image = to_utf8(binary_path);
    fprintf(f, "DisplayName=%s\nType=%u\nStart=%u\nErrorControl=%u\nImagePath=%s\n",
        display, service_type, start_type, error_control, image);
    fclose(f);
    free(display);
    free(image);
    sc_handle *service = calloc(1, sizeof *service);
    snprintf(service->name, sizeof service->name, "%s", name);
    free(name);
    return service;
}

BOOL DeleteService(sc_handle *service)
{
    if (unlink(service_path(service->name)) == 0) return 1;
    return fail(errno == ENOENT ? ERROR_SERVICE_MARKED_FOR_DELETE : ERROR_ACCESS_DENIED);
}

/*
 * Runs `mono-service -l:<lock file> <ImagePath>` ("<exe>" and its arguments), detached with the
 * caller's environment, and returns once that process holds its lock.
 */
BOOL StartServiceW(sc_handle *service, uint32_t argument_count, const WCHAR **arguments)
{
    (void)argument_count; (void)arguments;
    if (!service_exists(service->name)) return fail(ERROR_SERVICE_MARKED_FOR_DELETE);
    if (service_state(service->name) == SERVICE_RUNNING) return fail(ERROR_SERVICE_ALREADY_RUNNING);

    char *image = get_line(service_path(service->name), "ImagePath="), *p = image + 10;
    char lock[4200], *argv[16] = { "mono-service", lock };
    int argc = 2;
    snprintf(lock, sizeof lock, "-l:%s", lock_path(service->name));
    while (*p && argc < 15)
    {
        char quote = *p == '"' ? *p++ : ' ';
        argv[argc++] = p;
        p += strcspn(p, quote == '"' ? "\"" : " ");
        if (*p) *p++ = 0;
        while (*p == ' ') p++;
    }
    pid_t child = fork();
    if (child == 0)
    {
        for (int fd = 3; fd < 1024; fd++) close(fd);
        setsid();
        execvp(argv[0], argv);
        _exit(127);
    }
    free(image);
    /* mono-service puts the service in the background and returns at once. */
    if (child > 0) waitpid(child, NULL, 0);
    return await_state(service->name, SERVICE_RUNNING) ? 1 : fail(ERROR_SERVICE_REQUEST_TIMEOUT);
}

BOOL ControlService(sc_handle *service, uint32_t control, SERVICE_STATUS *status)
{
    if (!service_exists(service->name)) return fail(ERROR_SERVICE_MARKED_FOR_DELETE);
    if (control != SERVICE_CONTROL_STOP) return fail(ERROR_INVALID_SERVICE_CONTROL);
    fill_status(service->name, status);
    if (status->dwCurrentState != SERVICE_RUNNING) return fail(ERROR_SERVICE_NOT_ACTIVE);
    char *pid = get_line(lock_path(service->name), "");
    if (pid) kill(atoi(pid), SIGTERM);
    free(pid);
    await_state(service->name, SERVICE_STOPPED);
    fill_status(service->name, status);
    return 1;
}

BOOL QueryServiceStatus(sc_handle *service, SERVICE_STATUS *status)
{
    if (!service_exists(service->name)) return fail(ERROR_SERVICE_MARKED_FOR_DELETE);
    fill_status(service->name, status);
    return 1;
}

BOOL ChangeServiceConfig2W(sc_handle *service, uint32_t info_level, void *info)
{
    if (!service_exists(service->name)) return fail(ERROR_SERVICE_MARKED_FOR_DELETE);
    int result;
    if (info_level == SERVICE_CONFIG_DESCRIPTION)
    {
        char *description = to_utf8(((SERVICE_DESCRIPTIONW *)info)->lpDescription);
        result = service_set(service->name, "Description", description);
        free(description);
    }
    else if (info_level == SERVICE_CONFIG_FAILURE_ACTIONS)
    {
        /* Reset period in seconds, then type/delay (ms) per action: "86400 1/5000 1/10000". */
        SERVICE_FAILURE_ACTIONSW *failure = info;
        char text[1024];
        int n = snprintf(text, sizeof text, "%u", failure->dwResetPeriod);
        for (uint32_t i = 0; i < failure->cActions && n < (int)sizeof text - 24; i++)
            n += snprintf(text + n, sizeof text - n, " %d/%u",
                failure->lpsaActions[i].Type, failure->lpsaActions[i].Delay);
        result = service_set(service->name, "FailureActions", text);
    }
    else return fail(ERROR_INVALID_LEVEL);
    return result < 0 ? fail(ERROR_ACCESS_DENIED) : 1;
}

BOOL CloseServiceHandle(sc_handle *handle)
{
    free(handle);
    return 1;
}
