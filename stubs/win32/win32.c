/* Stands in for the Windows user32, kernel32, winmm and xinput9_1_0 functions the launcher declares,
   over the window and pad files of $GTRECOMP_WIN32_DIR (default /tmp/gtrecomp-win32); see the README's Stand-ins.
   Built into libuser32.dll.so, libkernel32.dll.so, libwinmm.dll.so and libxinput9_1_0.dll.so. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <sys/utsname.h>
#include <unistd.h>

typedef uint16_t wchar16;

static const char *dir_file(char *buf, const char *name)
{
    const char *dir = getenv("GTRECOMP_WIN32_DIR");
    snprintf(buf, 4096, "%s/%s", dir && *dir ? dir : "/tmp/gtrecomp-win32", name);
    return buf;
}

static const char *path_of(char *buf, intptr_t hwnd, const char *suffix)
{
    char name[64];
    snprintf(name, sizeof name, "%lld%s", (long long)hwnd, suffix);
    return dir_file(buf, name);
}

/* Reads a whole small file into buf (NUL-terminated); -1 when it does not exist. */
static int read_file(const char *path, char *buf, int size)
{
    FILE *f = fopen(path, "rb");
    if (!f) return -1;
    int n = (int)fread(buf, 1, size - 1, f);
    fclose(f);
    buf[n] = 0;
    return n;
}

static intptr_t read_number(const char *path)
{
    char text[64];
    return read_file(path, text, sizeof text) < 0 ? 0 : (intptr_t)strtoll(text, NULL, 10);
}

/* Written beside and renamed over, so a reader never sees half a file. */
static int write_file(const char *path, const char *text)
{
    char temp[4200];
    snprintf(temp, sizeof temp, "%s.%d.tmp", path, (int)getpid());
    FILE *f = fopen(temp, "wb");
    if (!f) return 0;
    fputs(text, f);
    return (fclose(f) == 0) & (rename(temp, path) == 0);
}

/* A stand-in window exists while the process named in its .pid file runs. */
static int window_exists(intptr_t hwnd)
{
    char path[4096];
    intptr_t pid = read_number(path_of(path, hwnd, ".pid"));
    snprintf(path, sizeof path, "/proc/%lld", (long long)pid);
    return pid > 0 && access(path, F_OK) == 0;
}

/* UTF-8 to UTF-16, at most max - 1 units plus a NUL; returns the units written. */
static int to_utf16(const unsigned char *s, wchar16 *out, int max)
{
    int n = 0;
    while (*s && n < max - 1) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        for (; more && (*s & 0xC0) == 0x80; more--) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > max - 1) break;
            out[n++] = (wchar16)(0xD800 + ((c - 0x10000) >> 10));
            c = 0xDC00 + (c & 0x3FF);
        }
        out[n++] = (wchar16)c;
    }
    if (max > 0) out[n] = 0;
    return n;
}

/* ---- user32 ---- */

intptr_t GetWindow(intptr_t window, uint32_t command)
{
    char path[4096];
    if (command != 5) return 0; /* GW_CHILD */
    intptr_t child = read_number(path_of(path, window, ".child"));
    return child && window_exists(child) ? child : 0;
}

int MoveWindow(intptr_t window, int x, int y, int width, int height, int repaint)
{
    char path[4096], rect[96];
    (void)repaint;
    if (!window_exists(window)) return 0;
    snprintf(rect, sizeof rect, "%d %d %d %d\n", x, y, width, height);
    return write_file(path_of(path, window, ".rect"), rect);
}

/* SWP_NOSIZE 1, SWP_NOMOVE 2: what is not kept comes from the arguments, the rest from the last .rect. */
int SetWindowPos(intptr_t window, intptr_t insertAfter, int x, int y, int width, int height, uint32_t flags)
{
    char path[4096], rect[96];
    int r[4] = { 0, 0, 0, 0 };
    (void)insertAfter;
    if ((flags & 3) == 3) return 1;
    if (read_file(path_of(path, window, ".rect"), rect, sizeof rect) >= 0) sscanf(rect, "%d %d %d %d", r, r + 1, r + 2, r + 3);
    if (!(flags & 2)) { r[0] = x; r[1] = y; }
    if (!(flags & 1)) { r[2] = width; r[3] = height; }
    return MoveWindow(window, r[0], r[1], r[2], r[3], 1);
}

/* Appends "msg wparam lparam" under a write lock on byte 0; the runtime takes the same lock to empty it. */
int PostMessage(intptr_t window, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    char path[4096], line[96];
    if (!window_exists(window)) return 0;
    int fd = open(path_of(path, window, ".queue"), O_WRONLY | O_CREAT | O_APPEND, 0666);
    if (fd < 0) return 0;
    struct flock lock = { .l_type = F_WRLCK, .l_whence = SEEK_SET, .l_start = 0, .l_len = 1 };
    fcntl(fd, F_SETLKW, &lock);
    int n = snprintf(line, sizeof line, "%u %lld %lld\n", msg, (long long)wParam, (long long)lParam);
    int ok = write(fd, line, n) == n;
    close(fd);
    return ok;
}

/* The runtime's pid stands for the window's thread (and process). */
uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *processId)
{
    char path[4096];
    uint32_t pid = window_exists(window) ? (uint32_t)read_number(path_of(path, window, ".pid")) : 0;
    if (processId) *processId = pid;
    return pid;
}

int AttachThreadInput(uint32_t source, uint32_t target, int attach)
{
    char task[64], process[64];
    (void)attach;
    snprintf(task, sizeof task, "/proc/self/task/%u", source);
    snprintf(process, sizeof process, "/proc/%u", target);
    return source != target && access(task, F_OK) == 0 && access(process, F_OK) == 0;
}

/* Keeps the focused stand-in window in the file "focus"; returns the one focused before. */
intptr_t SetFocus(intptr_t window)
{
    char path[4096], text[32];
    intptr_t previous = read_number(dir_file(path, "focus"));
    snprintf(text, sizeof text, "%lld\n", (long long)window);
    return write_file(path, text) ? previous : 0;
}

/* GetWindowText with CharSet.Unicode: Mono looks for GetWindowTextW first. */
int GetWindowTextW(intptr_t window, wchar16 *text, int maximum)
{
    char path[4096], title[2048];
    if (maximum <= 0) return 0;
    if (!window_exists(window) || read_file(path_of(path, window, ".title"), title, sizeof title) < 0) { text[0] = 0; return 0; }
    title[strcspn(title, "\r\n")] = 0;
    return to_utf16((const unsigned char *)title, text, maximum);
}

int IsZoomed(intptr_t window)
{
    (void)window;
    return 0;
}

/* ---- kernel32 ---- */

uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)syscall(SYS_gettid);
}

/* A native process: processMachine is IMAGE_FILE_MACHINE_UNKNOWN, nativeMachine this machine's. */
int IsWow64Process2(intptr_t process, uint16_t *processMachine, uint16_t *nativeMachine)
{
    struct utsname name;
    (void)process;
    if (uname(&name) != 0) return 0;
    *processMachine = 0;
    *nativeMachine = !strcmp(name.machine, "aarch64") ? 0xAA64 : !strcmp(name.machine, "x86_64") ? 0x8664 : 0x014C;
    return 1;
}

/* ---- xinput9_1_0 ---- */

typedef struct {
    uint32_t Packet;
    uint16_t Buttons;
    uint8_t LeftTrigger, RightTrigger;
    int16_t LeftX, LeftY, RightX, RightY;
} XINPUT_STATE;

/* xinput<N> holds the wButtons mask in hex; the packet number changes whenever the file is rewritten. */
uint32_t XInputGetState(uint32_t index, XINPUT_STATE *state)
{
    char path[4096], text[64], name[16];
    struct stat info;
    snprintf(name, sizeof name, "xinput%u", index);
    if (read_file(dir_file(path, name), text, sizeof text) < 0 || stat(path, &info) != 0) return 1167; /* ERROR_DEVICE_NOT_CONNECTED */
    memset(state, 0, sizeof *state);
    state->Packet = (uint32_t)(info.st_mtim.tv_sec * 1000 + info.st_mtim.tv_nsec / 1000000);
    state->Buttons = (uint16_t)strtoul(text, NULL, 16);
    return 0;
}

/* ---- winmm ---- */

typedef struct {
    uint32_t Size, Flags, X, Y, Z, R, U, V, Buttons, ButtonNumber, Pov, Reserved1, Reserved2;
} JOYINFOEX;

typedef struct {
    uint16_t Mid, Pid;
    wchar16 Name[32];
    uint32_t XMin, XMax, YMin, YMax, ZMin, ZMax, NumButtons, PeriodMin, PeriodMax, RMin, RMax, UMin, UMax, VMin, VMax, Caps, MaxAxes, NumAxes, MaxButtons;
    wchar16 RegKey[32];
    wchar16 OemVxd[260];
} JOYCAPSW;

/* joy<N> holds "name|buttons|pov" (numbers decimal or 0x hex); fills the fields, 0 when not connected. */
static int read_joystick(uintptr_t index, char *name, uint32_t *buttons, uint32_t *pov)
{
    char path[4096], text[256], file[32];
    snprintf(file, sizeof file, "joy%lu", (unsigned long)index);
    if (read_file(dir_file(path, file), text, sizeof text) < 0) return 0;
    text[strcspn(text, "\r\n")] = 0;
    char *bar = strchr(text, '|');
    if (bar) *bar++ = 0;
    strcpy(name, text);
    *buttons = bar ? (uint32_t)strtoul(bar, &bar, 0) : 0;
    *pov = bar && *bar == '|' ? (uint32_t)strtoul(bar + 1, NULL, 0) : 0xFFFF; /* JOY_POVCENTERED */
    return 1;
}

uint32_t joyGetPosEx(uint32_t index, JOYINFOEX *state)
{
    char name[256];
    uint32_t buttons, pov;
    if (!read_joystick(index, name, &buttons, &pov)) return 167; /* JOYERR_UNPLUGGED */
    state->X = state->Y = state->Z = state->R = state->U = state->V = 32767;
    state->Buttons = buttons;
    state->ButtonNumber = (uint32_t)__builtin_popcount(buttons);
    state->Pov = pov;
    return 0;
}

uint32_t joyGetDevCapsW(uintptr_t index, JOYCAPSW *caps, uint32_t size)
{
    char name[256];
    uint32_t buttons, pov;
    if (size < sizeof(JOYCAPSW)) return 165; /* JOYERR_PARMS */
    if (!read_joystick(index, name, &buttons, &pov)) return 167;
    memset(caps, 0, sizeof *caps);
    to_utf16((const unsigned char *)name, caps->Name, 32);
    caps->XMax = caps->YMax = caps->ZMax = caps->RMax = caps->UMax = caps->VMax = 65535;
    caps->NumButtons = caps->MaxButtons = 32;
    caps->NumAxes = caps->MaxAxes = 6;
    caps->PeriodMin = 10;
    caps->PeriodMax = 1000;
    caps->Caps = 0x10 | 0x20; /* JOYCAPS_HASPOV | JOYCAPS_POV4DIR */
    return 0;
}
