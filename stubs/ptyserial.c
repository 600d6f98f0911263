/* Stand-in for a serial line's modem-control lines (DTR, RTS and the rest), loaded with LD_PRELOAD.
   The tests' device is a pseudo-terminal, which has no such lines: Linux refuses TIOCMBIS,
   TIOCMBIC, TIOCMSET and TIOCMGET on it, so Mono's SerialPort.Open fails there. Every ioctl is
   passed through; those four answer success when the real call fails. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET))
        return 0;
    return result;
}
