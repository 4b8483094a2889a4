/* Gerçek bir seri portun modem hatlarının yerine geçeni: köprünün sürecine LD_PRELOAD ile yüklenir.
   Mono'nun SerialPort'u DTR/RTS için TIOCMGET/TIOCMSET çağırır; sözde uçbirim (pty) bunları
   reddedince bu çağrılar başarılı sayılır. Geri kalan her ioctl olduğu gibi geçer. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long istek, ...)
{
    static int (*gercek)(int, unsigned long, ...);
    va_list a;
    va_start(a, istek);
    void *arg = va_arg(a, void *);
    va_end(a);
    if (!gercek) gercek = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = gercek(fd, istek, arg);
    if (r < 0 && errno == ENOTTY && (istek == TIOCMGET || istek == TIOCMSET || istek == TIOCMBIS || istek == TIOCMBIC)) {
        if (istek == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return r;
}
