/*
 * Stand-in for the modem control lines (DTR, RTS, CTS, DSR, CD) of a serial port, for runs that
 * put a socat pty pair in place of a real serial line: Mono's SerialPort sets DTR and RTS with
 * ioctls that a pty refuses. Preloaded into mono (LD_PRELOAD), it answers those ioctls on a pty
 * from a stored set of lines; every other call goes to the real ioctl.
 *   gcc -shared -fPIC -o ptymodem.so ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int s_lines = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list ap;
	void *arg;
	int rc;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

	rc = real_ioctl(fd, request, arg);
	if (rc == -1 && errno == ENOTTY && isatty(fd))
	{
		switch (request)
		{
		case TIOCMGET: *(int *)arg = s_lines; return 0;
		case TIOCMSET: s_lines = *(int *)arg; return 0;
		case TIOCMBIS: s_lines |= *(int *)arg; return 0;
		case TIOCMBIC: s_lines &= ~*(int *)arg; return 0;
		}
	}
	return rc;
}
