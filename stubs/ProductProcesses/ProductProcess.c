/*
 * Stand-in for the PelnoVik product processes that the Runtime Manager starts from [CTEDIT] BIN:
 * Torleren32.exe (servers and clients), Connector.exe and RsCite32.exe, for Mono on Linux under X11.
 * One program; what it does follows from the name it is started under. It talks to the manager
 * through the Win32 stand-in (stubs/Win32).
 *
 * Torleren32.exe / Connector.exe <manager args> /R[<components>] [/C:<cpu>] [/Starting:<ms>]
 *     [/Heartbeat:<ms>]:
 *   publishes Torleren.Process.<pid> = <components>, finds the manager's hidden window, sends
 *   WM_CTSTARTING, verbose messages with a gas % for /Starting (450 ms unless given), then
 *   WM_CTSTARTED, and a WM_CTHEARTBEAT every /Heartbeat (10000 ms unless given); a manager passes its
 *   own switches on to the processes it starts. It answers WM_CTSTATUS with WM_CTSTARTED, stops on
 *   WM_CTSTOP (WM_CTSTOPPING, and the exit 0.5 s later) and logs WM_CTKERNEL. Commands are read from
 *   <pid>.cmd in this program's folder, one a line:
 *     crash               exit at once, with no WM_CTSTOPPING
 *     hang                send nothing and answer nothing any more
 *     exception           send WM_CTEXCEPTION
 *     completed           send WM_CTEXCEPTION_COMPLETED, then exit
 *     shutdown <mode>     send WM_CTSTOP asking the manager to shut down in that mode
 *     restart             send WM_RESTARTPROCESS
 *     message <text>      send a verbose message
 *     error <text>        send a verbose error message
 * RsCite32.exe -m<mode> -I"<ini>" -H<pid>: only logs its arguments; it logs off, reboots or powers
 *   off nothing.
 * Each program appends what it does to ProductProcesses.log in its folder.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <libgen.h>
#include <limits.h>
#include <poll.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>
#include "Win32.h"

enum { STARTING, STARTED, STOPPING, HEARTBEAT, STOP, STATUS, KERNEL, RESTART, EXCEPTION, COMPLETED, MESSAGES };
static const char *messageNames[MESSAGES] = { "WM_CTSTARTING", "WM_CTSTARTED", "WM_CTSTOPPING",
    "WM_CTHEARTBEAT", "WM_CTSTOP", "WM_CTSTATUS", "WM_CTKERNEL", "WM_RESTARTPROCESS", "WM_CTEXCEPTION",
    "WM_CTEXCEPTION_COMPLETED" };
static unsigned int messages[MESSAGES];
enum { VERBOSE_OPEN, VERBOSE_GAS, VERBOSE_MSG, VERBOSE_CLOSE, VERBOSE_ERRMSG };
typedef struct { int nType; int nGas; char sMsg[1024]; } VerboseInfo;

static char folder[PATH_MAX];
static char program[64];
static int pid;
static Window self;
static void *manager;

static void Log(const char *format, ...)
{
    char path[PATH_MAX + 32];
    va_list args;
    FILE *file;
    snprintf(path, sizeof path, "%s/ProductProcesses.log", folder);
    if ((file = fopen(path, "a")) == NULL)
        return;
    fprintf(file, "%ld %d %s ", (long)time(NULL), pid, program);
    va_start(args, format);
    vfprintf(file, format, args);
    va_end(args);
    fputc('\n', file);
    fclose(file);
}

static void Send(int message, intptr_t lParam)
{
    if (manager == NULL)
        manager = FindWindow(NULL, "PelnoVikRuntimeManagerHiddenWindow");
    if (manager != NULL)
        PostMessage(manager, messages[message], pid, lParam);
}

static void Verbose(int type, int gas, const char *text)
{
    VerboseInfo info;
    COPYDATASTRUCT copyData = { (uint32_t)pid, sizeof info, &info };
    memset(&info, 0, sizeof info);
    info.nType = type;
    info.nGas = gas;
    snprintf(info.sMsg, sizeof info.sMsg, "%s", text);
    if (manager != NULL)
        SendMessage(manager, WM_COPYDATA, (intptr_t)self, (intptr_t)&copyData);
}

/* One step of the start-up: Starting with the first verbose message, two more with a rising gas %,
 * then Started. */
static void Announce(int step, const char *components)
{
    char text[1100];
    if (step == 0)
    {
        Send(STARTING, (intptr_t)self);
        Verbose(VERBOSE_OPEN, 0, "");
    }
    if (step < 3)
    {
        snprintf(text, sizeof text, "Loading %s", components);
        Verbose(VERBOSE_MSG, 0, text);
        Verbose(VERBOSE_GAS, step * 50, "");
    }
    else
    {
        Verbose(VERBOSE_CLOSE, 0, "");
        Send(STARTED, (intptr_t)self);
    }
}

static long long Now(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return now.tv_sec * 1000LL + now.tv_nsec / 1000000;
}

/* Carries out the commands in <pid>.cmd; returns 0 once the program is to end. */
static int RunCommands(int *silent)
{
    char path[PATH_MAX + 32], line[1100];
    FILE *file;
    int running = 1;
    snprintf(path, sizeof path, "%s/%d.cmd", folder, pid);
    if ((file = fopen(path, "r")) == NULL)
        return 1;
    unlink(path);
    while (running && fgets(line, sizeof line, file) != NULL)
    {
        char *argument = strchr(line, ' ');
        line[strcspn(line, "\r\n")] = '\0';
        if (argument != NULL)
            *argument++ = '\0';
        else
            argument = "";
        Log("command %s %s", line, argument);
        if (strcmp(line, "crash") == 0)
            _exit(3);
        else if (strcmp(line, "hang") == 0)
            *silent = 1;
        else if (strcmp(line, "exception") == 0)
            Send(EXCEPTION, 0);
        else if (strcmp(line, "completed") == 0)
            Send(COMPLETED, 0), running = 0;
        else if (strcmp(line, "shutdown") == 0)
            Send(STOP, atoi(argument));
        else if (strcmp(line, "restart") == 0)
            Send(RESTART, 0);
        else if (strcmp(line, "message") == 0)
            Verbose(VERBOSE_MSG, 0, argument);
        else if (strcmp(line, "error") == 0)
            Verbose(VERBOSE_ERRMSG, 0, argument);
    }
    fclose(file);
    return running;
}

int main(int argc, char **argv)
{
    char path[PATH_MAX], arguments[4096] = "", components[1024] = "", objectName[64];
    Display *display;
    unsigned int mapping;
    char *view;
    int silent = 0, running = 1, startingTime = 450, heartbeat = 10000, step = 0;
    long long nextStep, lastSent;

    pid = getpid();
    snprintf(path, sizeof path, "%s", argv[0]);
    snprintf(program, sizeof program, "%s", basename(path));
    if (realpath(argv[0], path) == NULL)
        snprintf(path, sizeof path, ".");
    snprintf(folder, sizeof folder, "%s", dirname(path));

    for (int i = 1; i < argc; i++)
        snprintf(arguments + strlen(arguments), sizeof arguments - strlen(arguments), " %s", argv[i]);
    if (strncasecmp(program, "RsCite32", 8) == 0)
    {
        Log("arguments%s", arguments);
        return 0;
    }

    for (int i = 1; i < argc; i++)
        if (strncmp(argv[i], "/R[", 3) == 0 && argv[i][strlen(argv[i]) - 1] == ']')
            snprintf(components, sizeof components, "%.*s", (int)strlen(argv[i]) - 4, argv[i] + 3);
        else if (strncmp(argv[i], "/Starting:", 10) == 0)
            startingTime = atoi(argv[i] + 10);
        else if (strncmp(argv[i], "/Heartbeat:", 11) == 0)
            heartbeat = atoi(argv[i] + 11);
    snprintf(objectName, sizeof objectName, "Torleren.Process.%d", pid);
    mapping = CreateFileMapping(NULL, NULL, 0, 0, sizeof components, objectName);
    if (mapping == 0 || (view = MapViewOfFile(mapping, FILE_MAP_WRITE, 0, 0, 0)) == NULL)
        return 1;
    strcpy(view, components);

    if ((display = XOpenDisplay(NULL)) == NULL)
        return 1;
    /* The window that gets the manager's messages, inside a top-level window as Mono's are. */
    self = XCreateSimpleWindow(display, XCreateSimpleWindow(display, DefaultRootWindow(display), 0, 0, 1, 1, 0, 0, 0),
        0, 0, 1, 1, 0, 0, 0);
    XSync(display, False);
    for (int i = 0; i < MESSAGES; i++)
        messages[i] = RegisterWindowMessage(messageNames[i]);
    Log("started%s", arguments);

    nextStep = lastSent = Now();
    while (running)
    {
        struct pollfd x = { ConnectionNumber(display), POLLIN, 0 };
        poll(&x, 1, 50);
        while (running && XPending(display) > 0)
        {
            XEvent event;
            unsigned int message;
            XNextEvent(display, &event);
            if (event.type != ClientMessage || silent)
                continue;
            message = (unsigned int)event.xclient.data.l[1];
            if (message == messages[STATUS])
            {
                Log("WM_CTSTATUS");
                manager = (void *)event.xclient.data.l[2];
                Send(STARTED, (intptr_t)self);
            }
            else if (message == messages[STOP])
            {
                Log("WM_CTSTOP %ld", event.xclient.data.l[2]);
                Send(STOPPING, (intptr_t)self);
                usleep(500000); /* shutting down takes a moment, so Stopping comes before the exit */
                running = 0;
            }
            else if (message == messages[KERNEL])
                Log("WM_CTKERNEL %ld: kernel shown", event.xclient.data.l[2]);
        }
        if (running && !silent && step <= 3 && Now() >= nextStep)
        {
            Announce(step++, components);
            nextStep = Now() + startingTime / 3;
        }
        if (running && step > 3)
            running = RunCommands(&silent);
        if (running && !silent && Now() - lastSent >= heartbeat)
        {
            Send(HEARTBEAT, 0);
            lastSent = Now();
        }
    }
    Log("exit");
    UnmapViewOfFile(view);
    CloseHandle(mapping);
    return 0;
}
