/* Stand-in for user32.dll's window messaging (IsWindow, SendMessage with WM_COPYDATA,
 * FindWindow) between Mono WinForms processes on one X display. A message is copied into a
 * slot of a shared memory region mapped at one fixed address in every process that loads this
 * library, and handed to Mono's X11 driver as a _SWF_PostMessageAtom ClientMessage. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

#define WM_COPYDATA 0x004A
#define REGION ((void *)0x5e000000)
#define SLOTS 64
#define SLOT_SIZE 65536

typedef struct {
    uintptr_t dwData;
    uint32_t cbData;
    char *lpData;
} COPYDATASTRUCT;

typedef struct {
    unsigned int next;
    char slots[SLOTS][SLOT_SIZE];
} Region;

static Region *region;
static Display *display;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Runs when the library is loaded (LD_PRELOAD in a receiving process), before any message. */
__attribute__((constructor)) static void map_region(void)
{
    int fd = shm_open("/achromehost-user32", O_CREAT | O_RDWR, 0600);
    if (fd < 0)
        return;
    if (ftruncate(fd, sizeof(Region)) == 0) {
        void *p = mmap(REGION, sizeof(Region), PROT_READ | PROT_WRITE, MAP_SHARED | MAP_FIXED_NOREPLACE, fd, 0);
        if (p == REGION)
            region = p;
    }
    close(fd);
}

static int ignore_error(Display *d, XErrorEvent *e)
{
    return 0;
}

/* Takes the lock and silences X errors; leave() undoes both. */
static XErrorHandler enter(void)
{
    pthread_mutex_lock(&lock);
    if (!display)
        display = XOpenDisplay(NULL);
    return XSetErrorHandler(ignore_error);
}

static void leave(XErrorHandler old)
{
    if (display)
        XSync(display, False);
    XSetErrorHandler(old);
    pthread_mutex_unlock(&lock);
}

int IsWindow(unsigned long hwnd)
{
    XWindowAttributes attributes;
    XErrorHandler old = enter();
    int found = display && hwnd && XGetWindowAttributes(display, hwnd, &attributes);
    leave(old);
    return found;
}

intptr_t SendMessage(unsigned long hwnd, unsigned int msg, uintptr_t wParam, COPYDATASTRUCT *lParam)
{
    if (msg != WM_COPYDATA || !region || lParam->cbData > SLOT_SIZE - sizeof(COPYDATASTRUCT))
        return 0;
    char *slot = region->slots[__atomic_fetch_add(&region->next, 1, __ATOMIC_SEQ_CST) % SLOTS];
    COPYDATASTRUCT *copy = (COPYDATASTRUCT *)slot;
    *copy = *lParam;
    copy->lpData = slot + sizeof(COPYDATASTRUCT);
    memcpy(copy->lpData, lParam->lpData, lParam->cbData);
    copy->lpData[lParam->cbData ? lParam->cbData - 1 : 0] = 0;

    XErrorHandler old = enter();
    if (display) {
        XEvent event;
        memset(&event, 0, sizeof(event));
        event.xclient.type = ClientMessage;
        event.xclient.window = hwnd;
        event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
        event.xclient.format = 32;
        event.xclient.data.l[0] = hwnd;
        event.xclient.data.l[1] = msg;
        event.xclient.data.l[2] = wParam;
        event.xclient.data.l[3] = (long)(uintptr_t)copy;
        XSendEvent(display, hwnd, False, 0, &event);
    }
    leave(old);
    return 1;
}

/* The window under w whose WM_NAME is title; answers its first child, the Form's Handle. */
static Window find(Window w, const char *title)
{
    Window root, parent, *children = NULL, found = 0;
    unsigned int count = 0;
    char *name = NULL;
    if (!XQueryTree(display, w, &root, &parent, &children, &count))
        return 0;
    if (XFetchName(display, w, &name) && strcmp(name, title) == 0)
        found = count ? children[0] : 0;
    if (name)
        XFree(name);
    for (unsigned int i = 0; !found && i < count; i++)
        found = find(children[i], title);
    if (children)
        XFree(children);
    return found;
}

unsigned long FindWindow(const char *className, const char *title)
{
    XErrorHandler old = enter();
    Window found = display && title ? find(DefaultRootWindow(display), title) : 0;
    leave(old);
    return found;
}
