/*
 * Stand-in for the two Windows Kernel32 calls of WindowsPlatformService, loaded with LD_PRELOAD
 * (Mono maps Kernel32.dll onto its own process). GetVolumeInformation gives the root file
 * system's id as the volume serial; SetSystemTime leaves the clock alone and prints the UTC time
 * it was asked for.
 */
#include <stdio.h>
#include <sys/statvfs.h>

typedef struct {
    unsigned short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

int GetVolumeInformation(const char *rootPathName, char *volumeNameBuffer, int volumeNameSize,
                         unsigned *volumeSerialNumber, unsigned *maximumComponentLength,
                         unsigned *fileSystemFlags, char *fileSystemNameBuffer, int fileSystemNameSize) {
    struct statvfs root;
    (void)volumeNameBuffer; (void)volumeNameSize; (void)fileSystemNameBuffer; (void)fileSystemNameSize;
    if (statvfs(rootPathName ? rootPathName : "/", &root) != 0) return 0;
    *volumeSerialNumber = (unsigned)root.f_fsid;
    *maximumComponentLength = (unsigned)root.f_namemax;
    *fileSystemFlags = 0;
    return 1;
}

int SetSystemTime(const SYSTEMTIME *time) {
    printf("SetSystemTime %04u-%02u-%02uT%02u:%02u:%02u.%03uZ\n", time->wYear, time->wMonth, time->wDay,
           time->wHour, time->wMinute, time->wSecond, time->wMilliseconds);
    fflush(stdout);
    return 1;
}
