/*
 * Stand-in for the kernel32 time calls (GetSystemTime, SystemTimeToFileTime, FileTimeToSystemTime,
 * SetSystemTime) and for the system clock they read and set, for running under Mono on Linux.
 *
 * The conversions are computed for real. The clock is this machine's real UTC clock plus an offset
 * (in 100-ns ticks, as decimal text) kept in the file named by SYSTEMCLOCK_OFFSET_FILE, or
 * /var/tmp/SystemClock.offset when that is not set; a missing file means no offset. SetSystemTime
 * moves that offset and never this machine's real clock.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

typedef struct
{
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

#define TICKS_PER_MSEC 10000LL
#define TICKS_PER_SEC (1000 * TICKS_PER_MSEC)
#define TICKS_PER_DAY (86400 * TICKS_PER_SEC)
/* Days from 1601-01-01 (the file time epoch) to 1970-01-01. */
#define DAYS_1601_TO_1970 134774LL

static const char *OffsetFile(void)
{
    const char *path = getenv("SYSTEMCLOCK_OFFSET_FILE");
    return (path != NULL && *path != '\0') ? path : "/var/tmp/SystemClock.offset";
}

static int64_t ReadOffset(void)
{
    long long offset = 0;
    FILE *file = fopen(OffsetFile(), "r");
    if (file != NULL)
    {
        if (fscanf(file, "%lld", &offset) != 1)
            offset = 0;
        fclose(file);
    }
    return offset;
}

static int WriteOffset(int64_t offset)
{
    char temporary[4096];
    FILE *file;
    if (snprintf(temporary, sizeof temporary, "%s.tmp", OffsetFile()) >= (int)sizeof temporary)
        return 0;
    file = fopen(temporary, "w");
    if (file == NULL)
        return 0;
    fprintf(file, "%lld\n", (long long)offset);
    if (fclose(file) != 0)
        return 0;
    /* Renamed into place, so a reader never sees a half-written offset. */
    return rename(temporary, OffsetFile()) == 0;
}

static int64_t RealFileTime(void)
{
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    return (DAYS_1601_TO_1970 * TICKS_PER_DAY) + (int64_t)now.tv_sec * TICKS_PER_SEC + now.tv_nsec / 100;
}

/* Days since 1601-01-01 of a proleptic Gregorian date. */
static int64_t DaysFromCivil(int64_t year, int64_t month, int64_t day)
{
    int64_t era, yearOfEra, dayOfYear, dayOfEra;
    year -= month <= 2;
    era = year / 400;
    yearOfEra = year - era * 400;
    dayOfYear = (153 * (month + (month > 2 ? -3 : 9)) + 2) / 5 + day - 1;
    dayOfEra = yearOfEra * 365 + yearOfEra / 4 - yearOfEra / 100 + dayOfYear;
    return era * 146097 + dayOfEra - 719468 + DAYS_1601_TO_1970;
}

static int DaysInMonth(int year, int month)
{
    static const int days[] = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
    int leap = (year % 4 == 0 && year % 100 != 0) || year % 400 == 0;
    return days[month - 1] + (month == 2 && leap);
}

int SystemTimeToFileTime(const SYSTEMTIME *systemTime, int64_t *fileTime)
{
    const SYSTEMTIME *t = systemTime;
    if (t->wYear < 1601 || t->wYear > 30827 || t->wMonth < 1 || t->wMonth > 12 || t->wDay < 1
        || t->wDay > DaysInMonth(t->wYear, t->wMonth) || t->wHour > 23 || t->wMinute > 59
        || t->wSecond > 59 || t->wMilliseconds > 999)
        return 0;
    *fileTime = DaysFromCivil(t->wYear, t->wMonth, t->wDay) * TICKS_PER_DAY
        + ((t->wHour * 60 + t->wMinute) * 60 + t->wSecond) * TICKS_PER_SEC + t->wMilliseconds * TICKS_PER_MSEC;
    return 1;
}

int FileTimeToSystemTime(const int64_t *fileTime, SYSTEMTIME *systemTime)
{
    int64_t ticks = *fileTime, days, era, dayOfEra, yearOfEra, dayOfYear, monthIndex, msecOfDay;
    if (ticks < 0)
        return 0;
    days = ticks / TICKS_PER_DAY;
    msecOfDay = (ticks % TICKS_PER_DAY) / TICKS_PER_MSEC;
    /* 1601-01-01 was a Monday. */
    systemTime->wDayOfWeek = (uint16_t)((days + 1) % 7);
    /* Days since 0000-03-01, never negative here. */
    days += 719468 - DAYS_1601_TO_1970;
    era = days / 146097;
    dayOfEra = days - era * 146097;
    yearOfEra = (dayOfEra - dayOfEra / 1460 + dayOfEra / 36524 - dayOfEra / 146096) / 365;
    dayOfYear = dayOfEra - (365 * yearOfEra + yearOfEra / 4 - yearOfEra / 100);
    monthIndex = (5 * dayOfYear + 2) / 153;
    systemTime->wDay = (uint16_t)(dayOfYear - (153 * monthIndex + 2) / 5 + 1);
    systemTime->wMonth = (uint16_t)(monthIndex < 10 ? monthIndex + 3 : monthIndex - 9);
    systemTime->wYear = (uint16_t)(yearOfEra + era * 400 + (systemTime->wMonth <= 2));
    systemTime->wHour = (uint16_t)(msecOfDay / 3600000);
    systemTime->wMinute = (uint16_t)(msecOfDay / 60000 % 60);
    systemTime->wSecond = (uint16_t)(msecOfDay / 1000 % 60);
    systemTime->wMilliseconds = (uint16_t)(msecOfDay % 1000);
    return 1;
}

void GetSystemTime(SYSTEMTIME *systemTime)
{
    int64_t now = RealFileTime() + ReadOffset();
    FileTimeToSystemTime(&now, systemTime);
}

int SetSystemTime(const SYSTEMTIME *systemTime)
{
    int64_t wanted;
    if (!SystemTimeToFileTime(systemTime, &wanted))
        return 0;
    return WriteOffset(wanted - RealFileTime());
}
