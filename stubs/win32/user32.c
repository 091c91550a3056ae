/*
 * Stand-in for Windows user32.dll: SendInput, which InputSimulator calls to inject the viewer's mouse,
 * keys and text, and BlockInput, which the session host calls for the viewer's "Block input" option.
 *
 * Built into libuser32.so, which Mono loads for [DllImport("user32.dll")]. Instead of reaching a mouse
 * and keyboard, each injected event is appended as one line to input.log under $ELRAVEL_WIN32_STATE
 * (default $HOME/.elravel-win32), so a run can read what reached the "device":
 *   mouse x=<dx> y=<dy> data=<mouseData, signed> flags=0x<dwFlags>
 *   key vk=0x<wVk> scan=0x<wScan> flags=0x<dwFlags>
 *   block-input <1 while the keyboard and mouse here are blocked, 0 once they are released>
 * The fields are those of the MOUSEINPUT and KEYBDINPUT structures, as Windows receives them.
 * A cbSize that is not the size of INPUT fails as on Windows: 0 events, ERROR_INVALID_PARAMETER in errno.
 *
 * Also ReleaseCapture and SendMessage, which SessionIndicatorForm calls (through NativeMethods) to
 * start dragging its borderless bar: capture released, then WM_NCLBUTTONDOWN with HTCAPTION, as if
 * its title bar had been pressed. With no Windows window manager to take the message, each call is
 * appended as one line to window.log in the same folder:
 *   release-capture
 *   message hwnd=0x<hWnd> msg=0x<msg> wparam=<wParam> lparam=<lParam>
 * SendMessage returns 0, what the default window procedure returns for WM_NCLBUTTONDOWN.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_INVALID_PARAMETER 87
#define INPUT_MOUSE 0
#define INPUT_KEYBOARD 1

typedef struct
{
    int32_t dx;
    int32_t dy;
    uint32_t mouseData;
    uint32_t dwFlags;
    uint32_t time;
    uintptr_t dwExtraInfo;
} MOUSEINPUT;

typedef struct
{
    uint16_t wVk;
    uint16_t wScan;
    uint32_t dwFlags;
    uint32_t time;
    uintptr_t dwExtraInfo;
} KEYBDINPUT;

typedef struct
{
    uint32_t type;
    union { MOUSEINPUT mi; KEYBDINPUT ki; } u;
} INPUT;

/* The named log in the state folder, the folder created if need be; NULL when it cannot be opened. */
static FILE *open_log(const char *name)
{
    char path[4096];
    const char *dir = getenv("ELRAVEL_WIN32_STATE");
    if (dir && *dir) snprintf(path, sizeof path, "%s", dir);
    else snprintf(path, sizeof path, "%s/.elravel-win32", getenv("HOME") ? getenv("HOME") : "");
    mkdir(path, 0700);
    snprintf(path + strlen(path), sizeof path - strlen(path), "/%s", name);
    return fopen(path, "a");
}

uint32_t SendInput(uint32_t count, INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT))
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    FILE *log = open_log("input.log");
    if (!log)
        return 0;
    uint32_t sent = 0;
    for (; sent < count; sent++)
    {
        INPUT *in = &inputs[sent];
        if (in->type == INPUT_MOUSE)
            fprintf(log, "mouse x=%d y=%d data=%d flags=0x%x\n",
                in->u.mi.dx, in->u.mi.dy, (int32_t)in->u.mi.mouseData, in->u.mi.dwFlags);
        else if (in->type == INPUT_KEYBOARD)
            fprintf(log, "key vk=0x%x scan=0x%x flags=0x%x\n", in->u.ki.wVk, in->u.ki.wScan, in->u.ki.dwFlags);
        else
            break;
    }
    fclose(log);
    return sent;
}

int ReleaseCapture(void)
{
    FILE *log = open_log("window.log");
    if (!log)
        return 0;
    fprintf(log, "release-capture\n");
    fclose(log);
    return 1;
}

intptr_t SendMessage(void *hwnd, int32_t msg, int32_t wparam, int32_t lparam)
{
    FILE *log = open_log("window.log");
    if (log)
    {
        fprintf(log, "message hwnd=%p msg=0x%x wparam=%d lparam=%d\n", hwnd, msg, wparam, lparam);
        fclose(log);
    }
    return 0;
}

int BlockInput(int block)
{
    FILE *log = open_log("input.log");
    if (!log)
        return 0;
    fprintf(log, "block-input %d\n", block ? 1 : 0);
    fclose(log);
    return 1;
}
