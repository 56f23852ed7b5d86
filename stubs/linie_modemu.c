/* ZAŚLEPKA: stoi w miejscu linii modemowych portu szeregowego, których pseudoterminal (pty) nie ma.
 * Wczytywana przez LD_PRELOAD: gdy ioctl TIOCMGET, TIOCMSET, TIOCMBIS lub TIOCMBIC kończy się
 * ENOTTY, zwraca sukces (TIOCMGET: żadna linia nie jest ustawiona), dzięki czemu SerialPort
 * mono otwiera i używa pty. Każdy inny ioctl przechodzi bez zmian. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long zadanie, ...)
{
    static int (*prawdziwy_ioctl)(int, unsigned long, void *);
    va_list argumenty;
    void *arg;
    int wynik;

    va_start(argumenty, zadanie);
    arg = va_arg(argumenty, void *);
    va_end(argumenty);

    if (!prawdziwy_ioctl)
        prawdziwy_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    wynik = prawdziwy_ioctl(fd, zadanie, arg);
    if (wynik == -1 && errno == ENOTTY &&
        (zadanie == TIOCMGET || zadanie == TIOCMSET || zadanie == TIOCMBIS || zadanie == TIOCMBIC))
    {
        if (zadanie == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return wynik;
}
