/*
 * Stand-in for CiDebugHelp.dll, the maker's native helper behind Torleren.PelnoVik.DiskAid (004 and
 * 005), for running under Mono on Linux.
 *
 * It holds the path of the product INI (Torleren.ini beside this library until one is set), tells
 * whether that file can be read, gives the product's log and config folders (the INI's folder) and
 * reads [section] key values from the INI.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

static char iniPath[PATH_MAX];

/* Copies text into the caller's buffer of aCapacity characters; returns the length copied. */
static int CopyOut(const char *text, char *buffer, int aCapacity)
{
    if (buffer == NULL || aCapacity <= 0)
        return 0;
    snprintf(buffer, (size_t)aCapacity, "%s", text);
    return (int)strlen(buffer);
}

static const char *LibraryFolder(char *folder)
{
    Dl_info info;
    char path[PATH_MAX];
    if (dladdr((void *)LibraryFolder, &info) == 0 || info.dli_fname == NULL || realpath(info.dli_fname, path) == NULL)
        return strcpy(folder, ".");
    return strcpy(folder, dirname(path));
}

static const char *IniPath(void)
{
    if (iniPath[0] == '\0')
    {
        char folder[PATH_MAX];
        snprintf(iniPath, sizeof iniPath, "%s/Torleren.ini", LibraryFolder(folder));
    }
    return iniPath;
}

static int IniFolder(char *buffer, int aCapacity)
{
    char path[PATH_MAX];
    if (realpath(IniPath(), path) == NULL)
        snprintf(path, sizeof path, "%s", IniPath());
    return CopyOut(dirname(path), buffer, aCapacity);
}

void SetTorlerenIniFilePath(const char *anIniFilePath)
{
    snprintf(iniPath, sizeof iniPath, "%s", anIniFilePath != NULL ? anIniFilePath : "");
}

/* 1 when the INI can be read, else 0. */
int ValidateTorlerenIniFile(void)
{
    return access(IniPath(), R_OK) == 0 ? 1 : 0;
}

int GetTorlerenIniFilePath(char *anIniFilePath, int aCapacity)
{
    return CopyOut(IniPath(), anIniFilePath, aCapacity);
}

int GetTorlerenLogFolder(char *aLogsFolder, int aCapacity) { return IniFolder(aLogsFolder, aCapacity); }
int GetConfigFolder(char *aConfigFolder, int aCapacity) { return IniFolder(aConfigFolder, aCapacity); }

static char *Trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

/*
 * Reads the value of aKey in [aSection] (names without regard to case, blanks around them ignored,
 * lines starting with ';' or '#' are comments). A missing file, section or key gives
 * aDefaultValue. Returns the length of the value given.
 */
int TorlerenIniReadValueAsString(const char *aSection, const char *aKey, char *aValue, int aCapacity,
    const char *aDefaultValue)
{
    char line[4096];
    int inSection = 0;
    FILE *file = fopen(IniPath(), "r");

    if (file != NULL && aSection != NULL && aKey != NULL)
    {
        while (fgets(line, sizeof line, file) != NULL)
        {
            char *text = Trim(line), *equals;
            if (*text == ';' || *text == '#' || *text == '\0')
                continue;
            if (*text == '[')
            {
                char *close = strchr(text, ']');
                if (close != NULL)
                    *close = '\0';
                inSection = strcasecmp(Trim(text + 1), aSection) == 0;
                continue;
            }
            equals = strchr(text, '=');
            if (inSection && equals != NULL)
            {
                *equals = '\0';
                if (strcasecmp(Trim(text), aKey) == 0)
                {
                    fclose(file);
                    return CopyOut(Trim(equals + 1), aValue, aCapacity);
                }
            }
        }
    }
    if (file != NULL)
        fclose(file);
    return CopyOut(aDefaultValue != NULL ? aDefaultValue : "", aValue, aCapacity);
}
