/*
 * The kernel32 and user32 calls of the Win32 stand-in (Win32.c) for Mono on Linux under X11, as
 * the Runtime Manager's InterOpUtil and the stand-in product processes call them. A window handle
 * is an X11 window id.
 */
#ifndef WIN32_STANDIN_H
#define WIN32_STANDIN_H
#include <stdint.h>

#define HWND_BROADCAST ((void *)0xFFFF)
#define WM_COPYDATA 0x004A
#define FILE_MAP_WRITE 0x0002
#define FILE_MAP_READ 0x0004

/* Laid out as Windows lays it out (dwData is a ULONG_PTR), as the Runtime Manager reads it
 * (WindowMessageCommunication.CopyDataStruct). */
typedef struct
{
    uintptr_t dwData;
    uint32_t cbData;
    void *lpData;
} COPYDATASTRUCT;

unsigned int CreateFileMapping(void *hFile, void *attributes, unsigned int protect, unsigned int sizeHigh,
    unsigned int sizeLow, const char *name);
unsigned int OpenFileMapping(int desiredAccess, int inheritHandle, const char *name);
void *MapViewOfFile(unsigned int mapping, int desiredAccess, unsigned int offsetHigh, unsigned int offsetLow,
    unsigned int size);
int UnmapViewOfFile(void *baseAddress);
int CloseHandle(unsigned int handle);

unsigned int RegisterWindowMessage(const char *name);
int PostMessage(void *hWnd, unsigned int msg, intptr_t wParam, intptr_t lParam);
intptr_t SendMessage(void *hWnd, unsigned int msg, intptr_t wParam, intptr_t lParam);
void *FindWindow(const char *className, const char *windowName);
int AllowSetForegroundWindow(int processId);
#endif
