/*
 * Stand-in for the two kernel32.dll console functions that ConfigureApplications calls
 * (AttachConsole and FreeConsole), so that "-c" and "-h" print to the terminal under Mono.
 * A Linux process already shares the console of the shell that started it, so attaching
 * succeeds when standard output is open, and freeing ends that attachment. Errors are given
 * as Win32 codes through errno, which Marshal.GetLastWin32Error reads under Mono.
 * Built by src/ConfigureApplications.csproj into libkernel32.so and mapped in App.config.
 */
#include <errno.h>
#include <fcntl.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87

static int attached = 0;

int AttachConsole(int processId)
{
    (void)processId;
    if (attached)
    {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    if (fcntl(1, F_GETFD) == -1)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    attached = 1;
    return 1;
}

int FreeConsole(void)
{
    if (!attached)
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    attached = 0;
    return 1;
}
