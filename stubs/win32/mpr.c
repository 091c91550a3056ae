/*
 * Stand-in for Windows mpr.dll: WNetAddConnection2 and WNetCancelConnection2, with which
 * WindowsShareDeployService connects to a server's admin share (\\<server>\c$) as one of its
 * administrators.
 *
 * Built into libmpr.so, which Mono loads for [DllImport("mpr.dll")]. The servers and their shares
 * are folders under $ELRAVEL_WIN32_STATE (default $HOME/.elravel-win32):
 *   shares/<server>/<share>/   what the share holds (for c$: the server's drive C:)
 *   shares/<server>/admins     the server's local administrators, one line each: name, tab, password
 * With MONO_IOMAP=all, Mono opens \\<server>\<share>\... as /<server>/<share>/..., so connecting
 * makes /<server>/<share> a symbolic link to the share's folder (which needs root) and cancelling
 * removes it. Mono passes the NETRESOURCE strings (CharSet.Auto) as UTF-8 and the others as UTF-16.
 * Failures return the Windows error: 53 no such server, 67 no such share, 1326 wrong name or
 * password, 1219 the path is taken by something else, 2250 not connected.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;

#define ERROR_BAD_NETPATH 53
#define ERROR_BAD_NET_NAME 67
#define ERROR_SESSION_CREDENTIAL_CONFLICT 1219
#define ERROR_LOGON_FAILURE 1326
#define ERROR_NOT_CONNECTED 2250

typedef struct
{
    uint32_t dwScope, dwType, dwDisplayType, dwUsage;
    char *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCE;

/* UTF-16 to UTF-8 (characters outside the BMP are not expected in names and passwords). */
static void to_utf8(const WCHAR *w, char *out, size_t size)
{
    char *p = out, *end = out + size - 4;
    for (; w && *w && p < end; w++)
    {
        if (*w < 0x80) *p++ = *w;
        else if (*w < 0x800) { *p++ = 0xC0 | *w >> 6; *p++ = 0x80 | (*w & 0x3F); }
        else { *p++ = 0xE0 | *w >> 12; *p++ = 0x80 | (*w >> 6 & 0x3F); *p++ = 0x80 | (*w & 0x3F); }
    }
    *p = 0;
}

/* Splits "\\server\share" into server and share; 0 when it is not of that form. */
static int split_unc(const char *unc, char *server, char *share)
{
    if (strncmp(unc, "\\\\", 2) != 0) return 0;
    const char *slash = strchr(unc + 2, '\\');
    if (!slash || slash == unc + 2 || !slash[1] || strchr(slash + 1, '\\')) return 0;
    snprintf(server, 256, "%.*s", (int)(slash - unc - 2), unc + 2);
    snprintf(share, 256, "%s", slash + 1);
    return 1;
}

static void state_path(char *path, size_t size, const char *server, const char *name)
{
    const char *dir = getenv("ELRAVEL_WIN32_STATE");
    if (dir && *dir) snprintf(path, size, "%s/shares/%s/%s", dir, server, name);
    else snprintf(path, size, "%s/.elravel-win32/shares/%s/%s", getenv("HOME") ? getenv("HOME") : "", server, name);
}

/* Whether `user` ("server\name", "name@domain" or "name") is listed in the server's admins with `password`. */
static int is_admin(const char *server, const char *user, const char *password)
{
    char path[4096], name[256], *line = NULL;
    const char *start = strrchr(user, '\\') ? strrchr(user, '\\') + 1 : user;
    snprintf(name, sizeof name, "%.*s", (int)strcspn(start, "@"), start);
    state_path(path, sizeof path, server, "admins");
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t size = 0, len = strlen(name);
    int found = 0;
    while (!found && getline(&line, &size, f) >= 0)
    {
        line[strcspn(line, "\n")] = 0;
        found = strncasecmp(line, name, len) == 0 && line[len] == '\t' && strcmp(line + len + 1, password) == 0;
    }
    free(line);
    fclose(f);
    return found;
}

int WNetAddConnection2(NETRESOURCE *resource, const WCHAR *password, const WCHAR *username, int flags)
{
    char server[256], share[256], user[256], pass[256], target[4096], link[600];
    struct stat st;
    (void)flags;
    if (!split_unc(resource->lpRemoteName ? resource->lpRemoteName : "", server, share)) return ERROR_BAD_NET_NAME;
    state_path(target, sizeof target, server, "");
    if (stat(target, &st) != 0) return ERROR_BAD_NETPATH;
    state_path(target, sizeof target, server, share);
    if (stat(target, &st) != 0 || !S_ISDIR(st.st_mode)) return ERROR_BAD_NET_NAME;
    to_utf8(username, user, sizeof user);
    to_utf8(password, pass, sizeof pass);
    if (!is_admin(server, user, pass)) return ERROR_LOGON_FAILURE;

    snprintf(link, sizeof link, "/%s", server);
    mkdir(link, 0755);
    snprintf(link, sizeof link, "/%s/%s", server, share);
    if (lstat(link, &st) == 0 && S_ISLNK(st.st_mode)) unlink(link);
    return symlink(target, link) == 0 ? 0 : ERROR_SESSION_CREDENTIAL_CONFLICT;
}

int WNetCancelConnection2(const WCHAR *name, int flags, int force)
{
    char unc[512], server[256], share[256], link[600];
    struct stat st;
    (void)flags; (void)force;
    to_utf8(name, unc, sizeof unc);
    if (!split_unc(unc, server, share)) return ERROR_NOT_CONNECTED;
    snprintf(link, sizeof link, "/%s/%s", server, share);
    if (lstat(link, &st) != 0 || !S_ISLNK(st.st_mode)) return ERROR_NOT_CONNECTED;
    unlink(link);
    snprintf(link, sizeof link, "/%s", server);
    rmdir(link);
    return 0;
}
