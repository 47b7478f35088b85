/*
 * Stand-in for the Windows calls of the Runtime Manager (004 InterOpUtil: kernel32 named shared
 * memory, user32 window messages) and of the stand-in product processes, for Mono on Linux under
 * X11. The Runtime Manager reaches it through the dllmaps in RuntimeManager.exe.config.
 *
 * kernel32: a named file mapping is the POSIX shared memory object "/<name>". It lives while a
 * handle to it is open in some process, as on Windows: every open handle holds a shared flock, and
 * an object that nobody holds any more (its creator has ended) is removed when it is next opened.
 *
 * user32: a window handle is an X11 window id; Mono's WinForms gives each control's X window as its
 * Handle. A registered message is 0xC000 + the X atom of its name, so a name gives the same id in
 * every process on the display. PostMessage sends the X ClientMessage that Mono's WinForms reads as
 * a posted message (_SWF_PostMessageAtom: hwnd, message, wParam, lParam; 32 bits each on the wire),
 * so it reaches the window's WndProc. HWND_BROADCAST posts to every top-level window. SendMessage
 * posts as well and returns 1 once posted; for WM_COPYDATA it first copies the COPYDATASTRUCT and its
 * data into a shared area that every process loading this library maps at the same low address, so
 * the receiver reads them through the pointer it is given.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>
#include "Win32.h"

/* ---- kernel32: named file mappings ---- */

#define MAX_VIEWS 64
#define MAX_HANDLES 1024
static struct { void *address; size_t length; } views[MAX_VIEWS];
static char *objectNames[MAX_HANDLES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void ObjectName(char *buffer, size_t size, const char *name)
{
    snprintf(buffer, size, "/%s", name);
    for (char *c = buffer + 1; *c != '\0'; c++)
        if (*c == '/')
            *c = '_';
}

/* A handle is the descriptor + 1, holding a shared flock; its object's name is kept for CloseHandle. */
static unsigned int Handle(int fd, const char *object)
{
    if (fd >= MAX_HANDLES || flock(fd, LOCK_SH) != 0)
    {
        close(fd);
        return 0;
    }
    pthread_mutex_lock(&lock);
    free(objectNames[fd]);
    objectNames[fd] = strdup(object);
    pthread_mutex_unlock(&lock);
    return (unsigned int)fd + 1;
}

unsigned int CreateFileMapping(void *hFile, void *attributes, unsigned int protect, unsigned int sizeHigh,
    unsigned int sizeLow, const char *name)
{
    char object[256];
    int fd;
    ObjectName(object, sizeof object, name);
    fd = shm_open(object, O_CREAT | O_RDWR, 0600);
    if (fd < 0)
        return 0;
    if (ftruncate(fd, (off_t)sizeLow) != 0)
    {
        close(fd);
        return 0;
    }
    return Handle(fd, object);
}

unsigned int OpenFileMapping(int desiredAccess, int inheritHandle, const char *name)
{
    char object[256];
    int fd;
    ObjectName(object, sizeof object, name);
    fd = shm_open(object, O_RDWR, 0);
    if (fd < 0)
        fd = shm_open(object, O_RDONLY, 0);
    if (fd < 0)
        return 0;
    if (flock(fd, LOCK_EX | LOCK_NB) == 0)
    {
        /* No handle is open anywhere: the object is gone. */
        shm_unlink(object);
        close(fd);
        return 0;
    }
    return Handle(fd, object);
}

void *MapViewOfFile(unsigned int mapping, int desiredAccess, unsigned int offsetHigh, unsigned int offsetLow,
    unsigned int size)
{
    int fd = (int)mapping - 1;
    struct stat st;
    int writable = (fcntl(fd, F_GETFL) & O_ACCMODE) == O_RDWR;
    size_t length;
    void *address;

    if (fstat(fd, &st) != 0 || st.st_size <= (off_t)offsetLow)
        return NULL;
    length = size != 0 ? size : (size_t)(st.st_size - offsetLow);
    address = mmap(NULL, length, PROT_READ | (writable ? PROT_WRITE : 0), MAP_SHARED, fd, (off_t)offsetLow);
    if (address == MAP_FAILED)
        return NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_VIEWS; i++)
        if (views[i].address == NULL)
        {
            views[i].address = address;
            views[i].length = length;
            break;
        }
    pthread_mutex_unlock(&lock);
    return address;
}

int UnmapViewOfFile(void *baseAddress)
{
    int result = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_VIEWS; i++)
        if (baseAddress != NULL && views[i].address == baseAddress)
        {
            result = munmap(baseAddress, views[i].length) == 0;
            views[i].address = NULL;
            break;
        }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Closing the last handle to an object removes it. */
int CloseHandle(unsigned int handle)
{
    int fd = (int)handle - 1;
    if (fd < 0 || fd >= MAX_HANDLES)
        return 0;
    pthread_mutex_lock(&lock);
    if (objectNames[fd] != NULL && flock(fd, LOCK_EX | LOCK_NB) == 0)
        shm_unlink(objectNames[fd]);
    free(objectNames[fd]);
    objectNames[fd] = NULL;
    pthread_mutex_unlock(&lock);
    return close(fd) == 0;
}

/* ---- user32: window messages over X11 ---- */

static Display *display;
static XErrorHandler previousHandler;
static int lastError;

/* Errors on this library's own connection (a window that has gone) are noted; others go on to the
 * handler that was there before, such as Mono's. */
static int OnError(Display *d, XErrorEvent *e)
{
    if (d == display)
    {
        lastError = e->error_code;
        return 0;
    }
    return previousHandler != NULL ? previousHandler(d, e) : 0;
}

static Display *Connection(void)
{
    if (display == NULL && (display = XOpenDisplay(NULL)) != NULL)
        previousHandler = XSetErrorHandler(OnError);
    return display;
}

unsigned int RegisterWindowMessage(const char *name)
{
    unsigned int id = 0;
    pthread_mutex_lock(&lock);
    if (name != NULL && *name != '\0' && Connection() != NULL)
    {
        Atom atom = XInternAtom(display, name, False);
        id = atom != None && atom < 0x4000 ? 0xC000 + (unsigned int)atom : 0;
    }
    pthread_mutex_unlock(&lock);
    return id;
}

/* A top-level window's handle: Mono's client window inside it, else the window itself. */
static Window TopLevelHandle(Window window)
{
    Window root, parent, *children = NULL, handle = window;
    unsigned int count = 0;
    if (XQueryTree(display, window, &root, &parent, &children, &count) && count > 0)
        handle = children[0];
    if (children != NULL)
        XFree(children);
    return handle;
}

static int Post(Window window, unsigned int msg, intptr_t wParam, intptr_t lParam)
{
    XEvent event;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)window;
    event.xclient.data.l[1] = (long)msg;
    event.xclient.data.l[2] = (long)wParam;
    event.xclient.data.l[3] = (long)lParam;
    return XSendEvent(display, window, False, NoEventMask, &event) != 0;
}

int PostMessage(void *hWnd, unsigned int msg, intptr_t wParam, intptr_t lParam)
{
    int posted = 0;
    pthread_mutex_lock(&lock);
    if (Connection() != NULL)
    {
        lastError = 0;
        if (hWnd == HWND_BROADCAST)
        {
            Window root, parent, *children = NULL;
            unsigned int count = 0;
            XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count);
            for (unsigned int i = 0; i < count; i++)
                posted |= Post(TopLevelHandle(children[i]), msg, wParam, lParam);
            if (children != NULL)
                XFree(children);
            XSync(display, False);
        }
        else
        {
            posted = Post((Window)hWnd, msg, wParam, lParam);
            XSync(display, False);
            posted = posted && lastError == 0;
        }
    }
    pthread_mutex_unlock(&lock);
    return posted;
}

/* The WM_COPYDATA area: a ring of slots, each a COPYDATASTRUCT and its data. */
#define COPYDATA_ADDRESS ((void *)0x5A000000)
#define COPYDATA_SLOTS 256
#define COPYDATA_MAX 2048
typedef struct
{
    COPYDATASTRUCT header;
    char data[COPYDATA_MAX];
} CopyDataSlot;
typedef struct
{
    unsigned int next;
    CopyDataSlot slots[COPYDATA_SLOTS];
} CopyDataArea;
static CopyDataArea *copyDataArea;
static char copyDataName[128] = "/Win32.CopyData";
static int copyDataFile = -1;

/* Maps the area when the library is loaded, one per X display, so a receiver has it in place
 * before any message can reach it. Like a file mapping, it goes when the last process using it
 * ends. */
__attribute__((constructor)) static void MapCopyDataArea(void)
{
    const char *displayName = getenv("DISPLAY");
    size_t length = strlen(copyDataName);
    void *address;
    for (; displayName != NULL && *displayName != '\0' && length < sizeof copyDataName - 1; displayName++)
        copyDataName[length++] = (*displayName >= '0' && *displayName <= '9') ? *displayName : '_';
    copyDataName[length] = '\0';
    copyDataFile = shm_open(copyDataName, O_CREAT | O_RDWR, 0600);
    if (copyDataFile < 0 || flock(copyDataFile, LOCK_SH) != 0 || ftruncate(copyDataFile, sizeof(CopyDataArea)) != 0)
        return;
    address = mmap(COPYDATA_ADDRESS, sizeof(CopyDataArea), PROT_READ | PROT_WRITE, MAP_SHARED | MAP_FIXED_NOREPLACE,
        copyDataFile, 0);
    if (address == COPYDATA_ADDRESS)
        copyDataArea = address;
    else if (address != MAP_FAILED)
        munmap(address, sizeof(CopyDataArea));
}

__attribute__((destructor)) static void UnmapCopyDataArea(void)
{
    if (copyDataFile >= 0 && flock(copyDataFile, LOCK_EX | LOCK_NB) == 0)
        shm_unlink(copyDataName);
}

intptr_t SendMessage(void *hWnd, unsigned int msg, intptr_t wParam, intptr_t lParam)
{
    if (msg == WM_COPYDATA)
    {
        const COPYDATASTRUCT *copyData = (const COPYDATASTRUCT *)lParam;
        CopyDataSlot *slot;
        if (copyDataArea == NULL || copyData == NULL || copyData->cbData > COPYDATA_MAX)
            return 0;
        slot = &copyDataArea->slots[__atomic_fetch_add(&copyDataArea->next, 1, __ATOMIC_SEQ_CST) % COPYDATA_SLOTS];
        memcpy(slot->data, copyData->lpData, copyData->cbData);
        slot->header.dwData = copyData->dwData;
        slot->header.cbData = copyData->cbData;
        slot->header.lpData = slot->data;
        lParam = (intptr_t)&slot->header;
    }
    return PostMessage(hWnd, msg, wParam, lParam);
}

void *FindWindow(const char *className, const char *windowName)
{
    Window found = 0, root, parent, *children = NULL;
    unsigned int count = 0;
    pthread_mutex_lock(&lock);
    if (Connection() != NULL && XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count))
    {
        for (unsigned int i = 0; i < count && found == 0; i++)
        {
            char *name = NULL;
            if (XFetchName(display, children[i], &name) && name != NULL)
            {
                if (windowName == NULL || strcmp(name, windowName) == 0)
                    found = TopLevelHandle(children[i]);
                XFree(name);
            }
        }
    }
    if (children != NULL)
        XFree(children);
    pthread_mutex_unlock(&lock);
    return (void *)found;
}

/* X lets any client raise a window, so there is nothing to allow. */
int AllowSetForegroundWindow(int processId)
{
    return 1;
}
