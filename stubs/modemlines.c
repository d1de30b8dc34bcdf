/*
 * Stand-in for the modem lines of the device's USB serial adapter, for the tests only.
 * A pseudo-terminal stands in for the cable there, and it refuses the modem-line ioctls
 * that SerialPort uses. Loaded with LD_PRELOAD, this wraps ioctl: only where the real
 * call fails with ENOTTY for TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC, it keeps DTR and
 * RTS as they are set and reports CTS, DSR and CD asserted.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modemLines = 0;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (!realIoctl)
        realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = realIoctl(fd, request, arg);
    if (result != -1 || errno != ENOTTY)
        return result;

    int *lines = (int *)arg;
    switch (request)
    {
        case TIOCMGET:
            *lines = modemLines | TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;
            return 0;
        case TIOCMSET:
            modemLines = *lines & (TIOCM_DTR | TIOCM_RTS);
            return 0;
        case TIOCMBIS:
            modemLines |= *lines & (TIOCM_DTR | TIOCM_RTS);
            return 0;
        case TIOCMBIC:
            modemLines &= ~*lines;
            return 0;
        default:
            return result;
    }
}
