/*
 * Stand-in for Windows sas.dll: SendSAS, which InputSimulator calls for Ctrl+Alt+Del.
 *
 * Built into libsas.so, which Mono loads for [DllImport("sas.dll")]. Instead of raising the secure
 * attention sequence it appends one line, "sas as_user=<0|1>", to the same input.log the user32
 * stand-in writes, under $ELRAVEL_WIN32_STATE (default $HOME/.elravel-win32).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

void SendSAS(int asUser)
{
    char path[4096];
    const char *dir = getenv("ELRAVEL_WIN32_STATE");
    if (dir && *dir) snprintf(path, sizeof path, "%s", dir);
    else snprintf(path, sizeof path, "%s/.elravel-win32", getenv("HOME") ? getenv("HOME") : "");
    mkdir(path, 0700);
    snprintf(path + strlen(path), sizeof path - strlen(path), "/input.log");
    FILE *log = fopen(path, "a");
    if (!log)
        return;
    fprintf(log, "sas as_user=%d\n", asUser != 0);
    fclose(log);
}
