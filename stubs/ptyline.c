/* Stand-in for a serial adapter's modem lines (RTS, DTR, CTS...), loaded with LD_PRELOAD.
 * A pty has no modem lines and answers their ioctls with ENOTTY, so Mono's SerialPort.Open()
 * fails on it. Where the real call fails so for TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC, this
 * reports success (TIOCMGET: every line low); every other call is passed through as it is. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int r;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    r = real_ioctl(fd, request, arg);
    if (r == -1 && (errno == ENOTTY || errno == EINVAL)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return r;
}
