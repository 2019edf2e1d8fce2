/* Stand-in for a real serial port's modem-control lines (DTR, RTS ...).
 * A Linux pseudo-terminal answers the modem-line ioctls with ENOTTY, so Mono's
 * SerialPort.Open fails on it. Loaded with LD_PRELOAD, this keeps the lines in a
 * static int where the real call fails that way. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list ap;
	va_start(ap, request);
	void *arg = va_arg(ap, void *);
	va_end(ap);
	if(!real_ioctl)
		real_ioctl = dlsym(RTLD_NEXT, "ioctl");
	int r = real_ioctl(fd, request, arg);
	if(r == -1 && errno == ENOTTY)
	{
		int *bits = arg;
		switch(request)
		{
			case TIOCMGET: *bits = lines; return 0;
			case TIOCMSET: lines = *bits; return 0;
			case TIOCMBIS: lines |= *bits; return 0;
			case TIOCMBIC: lines &= ~*bits; return 0;
		}
	}
	return r;
}
