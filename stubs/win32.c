/*
 * Stand-in for the parts of Windows' user32, kernel32, dwmapi and ole32 that WinHelper.cs calls, for
 * running it under Mono on Linux. It is built into libuser32.so, libkernel32.so, libdwmapi.so and
 * libole32.so beside WinHelper.exe. There are no real windows: the top-level windows are the lines of
 * the file `windows` in the folder named by STUB_DESKTOP, one a line, topmost first:
 *
 *     hwnd pid flags left top right bottom title
 *
 * Flags: v visible, f foreground, m minimized, o owned, t tool window, c cloaked by the shell,
 * a cloaked by its app, d on another virtual desktop; `-` for none. Lines starting with `#` are
 * skipped. Every call reads the file again, and a call that changes a window writes it back, so the
 * next run of the program sees the change.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef struct
{
    intptr_t hwnd;
    unsigned pid;
    char flags[16];
    int rect[4];
    char *title;
} window_t;

typedef struct
{
    uint32_t data1;
    uint16_t data2, data3;
    uint8_t data4[8];
} guid_t;

#define S_OK 0
#define E_NOTIMPL ((int)0x80004001)
#define E_NOINTERFACE ((int)0x80004002)
#define E_INVALIDARG ((int)0x80070057)
#define REGDB_E_CLASSNOTREG ((int)0x80040154)

static window_t *windows;
static int window_count;
static char *comments;

static char *desktop_file(void)
{
    static char path[4096];
    const char *dir = getenv("STUB_DESKTOP");
    snprintf(path, sizeof path, "%s/windows", dir ? dir : ".");
    return path;
}

static void unload(void)
{
    for (int i = 0; i < window_count; i++)
    {
        free(windows[i].title);
    }
    free(windows);
    free(comments);
    windows = NULL;
    comments = NULL;
    window_count = 0;
}

/* Reads the windows file afresh; comment lines are kept so that a write-back does not lose them. */
static void load(void)
{
    unload();
    FILE *f = fopen(desktop_file(), "r");
    if (!f)
    {
        return;
    }
    size_t comments_size = 0;
    FILE *kept = open_memstream(&comments, &comments_size);
    char *line = NULL;
    size_t cap = 0;
    while (getline(&line, &cap, f) >= 0)
    {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '#')
        {
            fprintf(kept, "%s\n", line);
            continue;
        }
        window_t w;
        long long hwnd;
        int used = 0;
        if (sscanf(line, "%lld %u %15s %d %d %d %d%n", &hwnd, &w.pid, w.flags, &w.rect[0], &w.rect[1],
                   &w.rect[2], &w.rect[3], &used) != 7)
        {
            continue;
        }
        w.hwnd = (intptr_t)hwnd;
        w.title = strdup(line[used] == ' ' ? line + used + 1 : line + used);
        windows = realloc(windows, (window_count + 1) * sizeof(window_t));
        windows[window_count++] = w;
    }
    free(line);
    fclose(kept);
    fclose(f);
}

static void save(void)
{
    FILE *f = fopen(desktop_file(), "w");
    if (!f)
    {
        return;
    }
    fputs(comments ? comments : "", f);
    for (int i = 0; i < window_count; i++)
    {
        window_t *w = &windows[i];
        fprintf(f, "%lld %u %s %d %d %d %d %s\n", (long long)w->hwnd, w->pid, w->flags[0] ? w->flags : "-",
                w->rect[0], w->rect[1], w->rect[2], w->rect[3], w->title);
    }
    fclose(f);
}

static window_t *find(intptr_t hwnd)
{
    load();
    for (int i = 0; i < window_count; i++)
    {
        if (windows[i].hwnd == hwnd)
        {
            return &windows[i];
        }
    }
    return NULL;
}

static int has(const window_t *w, char flag)
{
    return w && strchr(w->flags, flag) != NULL;
}

static void set_flag(window_t *w, char flag, int on)
{
    char *at = strchr(w->flags, flag);
    if (on && !at)
    {
        size_t n = strlen(w->flags);
        if (n + 1 < sizeof w->flags)
        {
            w->flags[n] = flag;
            w->flags[n + 1] = '\0';
        }
    }
    else if (!on && at)
    {
        memmove(at, at + 1, strlen(at));
    }
    if (w->flags[0] == '-' && w->flags[1])
    {
        memmove(w->flags, w->flags + 1, strlen(w->flags));
    }
    if (!w->flags[0])
    {
        strcpy(w->flags, "-");
    }
}

/* Converts UTF-8 to UTF-16 into buffer, at most max - 1 units and a terminator, and returns the
 * units written; without a buffer it only counts them all. */
static int to_utf16(const char *text, uint16_t *buffer, int max)
{
    const unsigned char *p = (const unsigned char *)text;
    int n = 0;
    while (*p)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
        {
            c &= 0x3F >> more;
        }
        for (; more > 0 && (*p & 0xC0) == 0x80; more--)
        {
            c = (c << 6) | (*p++ & 0x3F);
        }
        int units = c >= 0x10000 ? 2 : 1;
        if (buffer && n + units > max - 1)
        {
            break;
        }
        if (buffer && units == 2)
        {
            c -= 0x10000;
            buffer[n] = (uint16_t)(0xD800 | (c >> 10));
            buffer[n + 1] = (uint16_t)(0xDC00 | (c & 0x3FF));
        }
        else if (buffer)
        {
            buffer[n] = (uint16_t)c;
        }
        n += units;
    }
    if (buffer)
    {
        buffer[n] = 0;
    }
    return n;
}

int SetProcessDpiAwarenessContext(intptr_t value)
{
    return 1;
}

intptr_t GetForegroundWindow(void)
{
    load();
    for (int i = 0; i < window_count; i++)
    {
        if (has(&windows[i], 'f'))
        {
            return windows[i].hwnd;
        }
    }
    return 0;
}

int IsWindow(intptr_t hwnd)
{
    return find(hwnd) != NULL;
}

int IsWindowVisible(intptr_t hwnd)
{
    return has(find(hwnd), 'v');
}

int IsIconic(intptr_t hwnd)
{
    return has(find(hwnd), 'm');
}

int ShowWindow(intptr_t hwnd, int cmd)
{
    window_t *w = find(hwnd);
    if (!w)
    {
        return 0;
    }
    int was_visible = has(w, 'v');
    if (cmd == 9)
    {
        /* SW_RESTORE */
        set_flag(w, 'm', 0);
        save();
    }
    return was_visible;
}

/* Windows refuses the foreground to a hidden or cloaked window; otherwise the foreground moves. */
int SetForegroundWindow(intptr_t hwnd)
{
    window_t *w = find(hwnd);
    if (!w || !has(w, 'v') || has(w, 'c') || has(w, 'a'))
    {
        return 0;
    }
    for (int i = 0; i < window_count; i++)
    {
        set_flag(&windows[i], 'f', windows[i].hwnd == hwnd);
    }
    save();
    return 1;
}

int BringWindowToTop(intptr_t hwnd)
{
    window_t *w = find(hwnd);
    if (!w)
    {
        return 0;
    }
    window_t top = *w;
    memmove(windows + 1, windows, (size_t)(w - windows) * sizeof(window_t));
    windows[0] = top;
    save();
    return 1;
}

int AttachThreadInput(unsigned attach, unsigned attach_to, int on)
{
    return 1;
}

unsigned GetCurrentThreadId(void)
{
    return (unsigned)syscall(SYS_gettid);
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, uintptr_t extra)
{
}

int EnumWindows(int (*callback)(intptr_t, intptr_t), intptr_t param)
{
    load();
    /* The callback calls back into this file, which reloads it, so the handles are copied first. */
    int count = window_count;
    intptr_t *handles = malloc((count + 1) * sizeof(intptr_t));
    for (int i = 0; i < count; i++)
    {
        handles[i] = windows[i].hwnd;
    }
    for (int i = 0; i < count && callback(handles[i], param); i++)
    {
    }
    free(handles);
    return 1;
}

int GetWindowRect(intptr_t hwnd, int rect[4])
{
    window_t *w = find(hwnd);
    if (!w)
    {
        return 0;
    }
    memcpy(rect, w->rect, sizeof w->rect);
    return 1;
}

intptr_t GetWindow(intptr_t hwnd, unsigned cmd)
{
    /* GW_OWNER: the owner's handle is not described, only that there is one. */
    return cmd == 4 && has(find(hwnd), 'o') ? 1 : 0;
}

int GetWindowLong(intptr_t hwnd, int index)
{
    /* GWL_EXSTYLE: WS_EX_TOOLWINDOW. */
    return index == -20 && has(find(hwnd), 't') ? 0x80 : 0;
}

int GetWindowTextW(intptr_t hwnd, uint16_t *buffer, int max)
{
    window_t *w = find(hwnd);
    return w && max > 0 ? to_utf16(w->title, buffer, max) : 0;
}

int GetWindowTextLengthW(intptr_t hwnd)
{
    window_t *w = find(hwnd);
    return w ? to_utf16(w->title, NULL, 0) : 0;
}

unsigned GetWindowThreadProcessId(intptr_t hwnd, unsigned *pid)
{
    window_t *w = find(hwnd);
    if (pid)
    {
        *pid = w ? w->pid : 0;
    }
    /* The thread id is not described; any nonzero id that differs from this process's will do. */
    return w ? w->pid + 1 : 0;
}

int DwmGetWindowAttribute(intptr_t hwnd, int attribute, void *value, int size)
{
    window_t *w = find(hwnd);
    if (!w)
    {
        return E_INVALIDARG;
    }
    if (attribute == 9 && size == (int)sizeof w->rect)
    {
        /* DWMWA_EXTENDED_FRAME_BOUNDS */
        memcpy(value, w->rect, sizeof w->rect);
        return S_OK;
    }
    if (attribute == 14 && size == (int)sizeof(int))
    {
        /* DWMWA_CLOAKED: DWM_CLOAKED_SHELL or DWM_CLOAKED_APP. */
        *(int *)value = has(w, 'c') ? 2 : has(w, 'a') ? 1 : 0;
        return S_OK;
    }
    return E_INVALIDARG;
}

/* ---- The shell's virtual-desktop manager, a COM object with IUnknown's three slots first. ---- */

static const guid_t clsid_virtual_desktop_manager = {0xaa509086, 0x5ca9, 0x4c25, {0x8f, 0x95, 0x58, 0x9d, 0x3c, 0x07, 0xb4, 0x8a}};
static const guid_t iid_virtual_desktop_manager = {0xa5cd92ff, 0x29be, 0x454c, {0x8d, 0x04, 0xd8, 0x28, 0x79, 0xfb, 0x3f, 0x1b}};
static const guid_t iid_unknown = {0x00000000, 0x0000, 0x0000, {0xc0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46}};

typedef struct
{
    const void *const *vtable;
} com_object_t;

static int query_interface(com_object_t *self, const guid_t *iid, void **out)
{
    if (memcmp(iid, &iid_unknown, sizeof(guid_t)) && memcmp(iid, &iid_virtual_desktop_manager, sizeof(guid_t)))
    {
        *out = NULL;
        return E_NOINTERFACE;
    }
    *out = self;
    return S_OK;
}

/* The one object lives as long as the process, so the reference count is not kept. */
static unsigned add_ref(com_object_t *self)
{
    return 1;
}

static unsigned release(com_object_t *self)
{
    return 1;
}

static int is_window_on_current_virtual_desktop(com_object_t *self, intptr_t hwnd, int *on_current)
{
    window_t *w = find(hwnd);
    if (!w)
    {
        return E_INVALIDARG;
    }
    *on_current = !has(w, 'd');
    return S_OK;
}

static int get_window_desktop_id(com_object_t *self, intptr_t hwnd, guid_t *desktop)
{
    return E_NOTIMPL;
}

static int move_window_to_desktop(com_object_t *self, intptr_t hwnd, const guid_t *desktop)
{
    return E_NOTIMPL;
}

static const void *const virtual_desktop_manager_vtable[] = {
    (const void *)query_interface, (const void *)add_ref, (const void *)release,
    (const void *)is_window_on_current_virtual_desktop, (const void *)get_window_desktop_id,
    (const void *)move_window_to_desktop,
};

static com_object_t virtual_desktop_manager = {virtual_desktop_manager_vtable};

int CoCreateInstance(const guid_t *clsid, void *outer, unsigned context, const guid_t *iid, void **out)
{
    if (memcmp(clsid, &clsid_virtual_desktop_manager, sizeof(guid_t)))
    {
        *out = NULL;
        return REGDB_E_CLASSNOTREG;
    }
    return query_interface(&virtual_desktop_manager, iid, out);
}
