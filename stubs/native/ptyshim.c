/*
 * LD_PRELOAD shim: lets the modem-line ioctls (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) succeed on
 * a pseudo-terminal, which has no modem lines. Mono 6.8's SerialPort.Open fails on a pty without
 * it ("Inappropriate ioctl for device"); a real USB serial port has these lines. Where the real
 * ioctl succeeds, or the file is not a terminal, or for any other request, the call is left alone.
 * On a pty the lines are kept per file descriptor.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FDS 1024

static int lines[MAX_FDS];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int result;
    int *bits;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result != 0 && errno == ENOTTY && fd >= 0 && fd < MAX_FDS && isatty(fd)) {
        bits = arg;
        switch (request) {
        case TIOCMGET:
            *bits = lines[fd];
            return 0;
        case TIOCMSET:
            lines[fd] = *bits;
            return 0;
        case TIOCMBIS:
            lines[fd] |= *bits;
            return 0;
        case TIOCMBIC:
            lines[fd] &= ~*bits;
            return 0;
        }
        errno = ENOTTY;
    }
    return result;
}
