/*
 * Stand-in for the modem lines of a serial port, loaded with LD_PRELOAD (not part of ATmegaBoot).
 * A pseudo-terminal has no DTR or RTS, so the modem-line ioctls that Mono's SerialPort.Open issues
 * answer ENOTTY there. This library lets TIOCMGET (giving 0), TIOCMSET, TIOCMBIS and TIOCMBIC
 * succeed on a descriptor that answered ENOTTY; every other ioctl passes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...) {
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (real_ioctl == NULL) {
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    }
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY) {
        switch (request) {
            case TIOCMGET:
                *(int *)arg = 0;
                return 0;
            case TIOCMSET:
            case TIOCMBIS:
            case TIOCMBIC:
                return 0;
        }
    }
    return result;
}
