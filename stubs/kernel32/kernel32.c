/*
 * Stand-in for the two functions of Windows' kernel32.dll that the Utility library calls
 * (ProcessExtensions.PeekNamedPipe, ConsoleExtensions.AllocConsole); kernel32.dll cannot be had on Linux.
 * Built into kernel32.dll.so, which DllImport("kernel32.dll") finds on LD_LIBRARY_PATH:
 *     gcc -shared -fPIC -o kernel32.dll.so kernel32.c
 */
#include <fcntl.h>
#include <stdint.h>
#include <sys/ioctl.h>
#include <unistd.h>

/* Reports in *bytesAvail the bytes waiting in the pipe whose descriptor is the handle. */
int PeekNamedPipe(void *handle, void *buffer, uint32_t bufferSize, uint32_t *bytesRead,
                  uint32_t *bytesAvail, uint32_t *bytesLeftThisMessage)
{
    int waiting = 0;
    if (ioctl((int)(intptr_t)handle, FIONREAD, &waiting) != 0)
        return 0;
    if (bytesAvail)
        *bytesAvail = (uint32_t)waiting;
    if (bytesRead)
        *bytesRead = 0;
    if (bytesLeftThisMessage)
        *bytesLeftThisMessage = 0;
    return 1;
}

/* Fails when the process already has a terminal, else opens /dev/tty onto the standard streams. */
int AllocConsole(void)
{
    if (isatty(STDOUT_FILENO))
        return 0;
    int tty = open("/dev/tty", O_RDWR);
    if (tty < 0)
        return 0;
    int ok = dup2(tty, STDIN_FILENO) >= 0 && dup2(tty, STDOUT_FILENO) >= 0 && dup2(tty, STDERR_FILENO) >= 0;
    close(tty);
    return ok;
}
