/* Mono 6.8 opens a serial port by setting DTR (and RTS) with TIOCMGET/TIOCMSET, which a pseudo-terminal
   refuses with ENOTTY, so SerialPort.Open fails on the stand-in scale. Preloaded into mono, this makes
   those modem-line calls a no-op where the kernel answers ENOTTY; every other ioctl is unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, ...);
    __builtin_va_list ap;
    __builtin_va_start(ap, req);
    void *arg = __builtin_va_arg(ap, void *);
    __builtin_va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, req, arg);
    if (r == -1 && errno == ENOTTY && (req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC))
    {
        if (req == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return r;
}
