/*
 * Stand-in for the native link library luca.dll, which cannot be had here. It is not that
 * library: a small working replacement on plain POSIX TCP, written from what Vport.cs calls.
 * make builds it into bin/libluca.so, where Mono finds it for DllImport("luca.dll"); the entry
 * points are exported under the ordinal names "#1" ... "#12" that Vport.cs binds.
 * Links: "TCP:host:port" connects, "TCP::port" listens for one peer; "RAW" is the one layer
 * that push stacks. A licence key handed to open ("#...") is kept, never judged.
 */
#define _GNU_SOURCE    /* POLLRDHUP */
#include <errno.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <netinet/in.h>

/* The codes of Verrorcodes, Vevents and Vactions in Vport.cs that are used here. */
enum
{
	VE_INVALID_PARAM = -10001, VE_INVALID_PORT = -10002, VE_MAX_PORTS = -10003,
	VE_NO_MEMORY = -10004, VE_SYNTAX = -10010, VE_SYNTAX_ADDRESS = -10013, VE_TOO_LONG = -10014,
	VE_IO_FAIL = -10016, VE_TIMEOUT = -10017, VE_NO_SUCH_PARAMETER = -10021, VE_READ_ONLY = -10022,
	VE_MODULE_NOT_FOUND = -20002, VE_PUSHED = -20006, VE_NO_ANSWER = -21001,
	VE_NO_SUCH_ADDRESS = -21002, VE_LISTEN = -21005, VE_DISCONNECT = -21006
};
enum
{
	V_CONNECT = 0x01, V_CANREAD = 0x02, V_CANWRITE = 0x04, V_DISCONNECT = 0x08, V_ERR = 0x10,
	V_NONSTD = 0x20, V_PROTOCOL = 0x40, EVENTS = 7
};
enum
{
	V_RCPENDING = 0x201001, V_RBPENDING, V_TCPENDING, V_TBPENDING, V_TCFREE, V_ONLINE, V_REMPTY,
	V_TEMPTY, V_RCTOTAL, V_RBTOTAL, V_TCTOTAL, V_TBTOTAL, V_EVENT = 0x20100F, V_LASTERROR,
	V_RTIMEOUT, V_WTIMEOUT, V_PTIMEOUT, V_BLOCKING, V_RFLUSH, V_WFLUSH, V_DRAIN, V_ABORT = 0x201019,
	V_UPTR = 0x201020, V_CTIMEOUT, V_EVONCE, V_ACTIVE, V_VERSION
};

#define VERSION 1
#define MAXPORTS 32
#define MAXPARS 16
#define TEXT 256

typedef void (*vcallback)(int port, int userptr);

struct port
{
	int used;
	int fd, lfd;            /* the link and, until a peer is taken, the listening socket */
	int below, above;       /* the handle this one is pushed over, and the one pushed over it */
	int online, gone, wrote, armed;
	int seen;               /* bytes waiting at the last look, to tell when new data comes */
	int rtimeout, wtimeout, ptimeout, blocking, uptr, ctimeout, evonce;
	int rtotal, ttotal;
	int due, events;        /* not yet called back / not yet taken by wait */
	int err;
	char text[TEXT];
	vcallback cb[EVENTS];
	int userptr[EVENTS];
	char name[MAXPARS][64], value[MAXPARS][TEXT];
};

int luca_open(const char *id) __asm__("\"#1\"");
int luca_close(int h) __asm__("\"#2\"");
int luca_read(int h, char *buf, int maxlength) __asm__("\"#3\"");
int luca_write(int h, const char *buf, int length) __asm__("\"#4\"");
int luca_getpar(int h, const char *name, char *val) __asm__("\"#5\"");
int luca_setpar(int h, const char *par) __asm__("\"#6\"");
int luca_ctl(int h, int code, int arg) __asm__("\"#7\"");
int luca_stat(int h, int code) __asm__("\"#8\"");
int luca_setevent(int h, int event, vcallback cb, int userptr) __asm__("\"#9\"");
int luca_wait(int eventmask, int timeout) __asm__("\"#10\"");
int luca_error(int h, char *text) __asm__("\"#11\"");
int luca_push(int over, const char *id) __asm__("\"#12\"");

static struct port ports[MAXPORTS + 1];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static pthread_once_t started = PTHREAD_ONCE_INIT;
static int openerr;
static char opentext[TEXT], key[TEXT];

static long long now(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

/* Waits, with the lock released, until an event is posted or 10 ms have passed. */
static void snooze(void)
{
	struct timespec t;
	clock_gettime(CLOCK_REALTIME, &t);
	t.tv_nsec += 10000000;
	if(t.tv_nsec >= 1000000000)
	{
		t.tv_sec++;
		t.tv_nsec -= 1000000000;
	}
	pthread_cond_timedwait(&changed, &lock, &t);
}

/* Records an error on the port, or as the last failed open when p is NULL, and returns it. */
static int fail(struct port *p, int code, const char *what, int sys)
{
	char *text = p ? p->text : opentext;
	if(sys)
		snprintf(text, TEXT, "%s: %s", what, strerror(sys));
	else
		snprintf(text, TEXT, "%s", what);
	*(p ? &p->err : &openerr) = code;
	return code;
}

static int leave(int r)
{
	pthread_mutex_unlock(&lock);
	return r;
}

/* Locks and finds the port; one with a layer over it answers VE_PUSHED to I/O and close. */
static struct port *enter(int h, int io, int *r)
{
	pthread_mutex_lock(&lock);
	struct port *p = h >= 1 && h <= MAXPORTS && ports[h].used ? &ports[h] : NULL;
	*r = !p ? VE_INVALID_PORT : io && p->above ? fail(p, VE_PUSHED, "a layer is pushed over this port", 0) : 0;
	return *r ? NULL : p;
}

static void post(struct port *p, int events)
{
	p->due |= events;
	p->events |= events;
	pthread_cond_broadcast(&changed);
}

/* The link is down; what was received can still be read. */
static void down(struct port *p)
{
	if(p->gone)
		return;
	p->gone = 1;
	p->online = 0;
	post(p, V_DISCONNECT);
}

static struct port *newport(int fd, int lfd)
{
	for(int h = 1; h <= MAXPORTS; h++)
		if(!ports[h].used)
		{
			struct port *p = &ports[h];
			memset(p, 0, sizeof *p);
			p->used = p->armed = 1;
			p->fd = fd;
			p->lfd = lfd;
			p->rtimeout = p->wtimeout = p->ptimeout = 50;
			p->ctimeout = 10000;
			return p;
		}
	return NULL;
}

static int outq(struct port *p)
{
	int q = 0;
	if(p->fd >= 0)
		ioctl(p->fd, TIOCOUTQ, &q);
	return q;
}

/* One look at a port that carries a link: takes a waiting peer, notices data and trouble. */
static void look(struct port *p)
{
	struct pollfd f = { p->lfd >= 0 ? p->lfd : p->fd, POLLIN | POLLPRI | POLLRDHUP, 0 };
	int n = 0;
	if(p->lfd >= 0)
	{
		if(poll(&f, 1, 0) > 0 && (p->fd = accept(p->lfd, NULL, NULL)) >= 0)
		{
			close(p->lfd);
			p->lfd = -1;
			p->online = 1;
			post(p, V_CONNECT | V_CANWRITE);
		}
		return;
	}
	if(p->fd < 0 || poll(&f, 1, 0) < 0)
		return;
	if(f.revents & POLLPRI)
	{
		char c;
		recv(p->fd, &c, 1, MSG_OOB);
		post(p, V_NONSTD);
	}
	ioctl(p->fd, FIONREAD, &n);
	if(n > p->seen && (!p->evonce || p->armed))
	{
		p->armed = 0;
		post(p, V_CANREAD);
	}
	p->seen = n;
	if(f.revents & POLLERR)
	{
		int e = 0;
		socklen_t l = sizeof e;
		getsockopt(p->fd, SOL_SOCKET, SO_ERROR, &e, &l);
		fail(p, VE_IO_FAIL, "link", e);
		post(p, V_ERR);
	}
	if(f.revents & (POLLHUP | POLLRDHUP | POLLERR))
		down(p);
	if(p->wrote && !outq(p))
	{
		p->wrote = 0;
		post(p, V_CANWRITE);
	}
}

struct calls
{
	int n;
	struct { vcallback cb; int h, userptr; } call[MAXPORTS * EVENTS];
};

static void *deliver(void *arg)
{
	struct calls *c = arg;
	for(int i = 0; i < c->n; i++)
		c->call[i].cb(c->call[i].h, c->call[i].userptr);
	return NULL;
}

/*
 * The one background thread: watches every port. The callbacks are called, never under the lock,
 * on a thread that ends after them, since the runtime that runs them waits for every thread it
 * has seen before it can unload their domain.
 */
static void *watch(void *unused)
{
	static struct calls c;
	pthread_t t;
	for(;;)
	{
		c.n = 0;
		pthread_mutex_lock(&lock);
		for(int h = 1; h <= MAXPORTS; h++)
		{
			struct port *p = &ports[h];
			if(p->used && !p->above && !p->gone)
				look(p);
			for(int i = 0; p->used && i < EVENTS; i++)
				if(p->due & 1 << i && p->cb[i])
				{
					p->due &= ~(1 << i);
					c.call[c.n].cb = p->cb[i];
					c.call[c.n].h = h;
					c.call[c.n++].userptr = p->userptr[i];
				}
		}
		pthread_mutex_unlock(&lock);
		if(c.n && !pthread_create(&t, NULL, deliver, &c))
			pthread_join(t, NULL);
		usleep(10000);
	}
	return unused;
}

static void start(void)
{
	pthread_t t;
	pthread_create(&t, NULL, watch, NULL);
	pthread_detach(t);
}

static int openfail(int code, const char *what, int sys, int fd)
{
	if(fd >= 0)
		close(fd);
	pthread_mutex_lock(&lock);
	return leave(fail(NULL, code, what, sys));
}

int luca_open(const char *id)
{
	const char *c, *pc;
	char host[TEXT], *end;
	long n;
	if(id && id[0] == '#')
	{
		pthread_mutex_lock(&lock);
		snprintf(key, TEXT, "%s", id);
		return leave(0);
	}
	if(!id || !(c = strchr(id, ':')))
		return openfail(VE_SYNTAX, "open: MODULE:ADDRESS expected", 0, -1);
	if(c - id != 3 || strncmp(id, "TCP", 3))
		return openfail(VE_MODULE_NOT_FOUND, "open: unknown module", 0, -1);
	pc = strrchr(c + 1, ':');
	if(!pc || pc - c - 1 >= TEXT || (n = strtol(pc + 1, &end, 10)) < 1 || n > 65535 || *end)
		return openfail(VE_SYNTAX_ADDRESS, "open: TCP:host:port or TCP::port expected", 0, -1);
	snprintf(host, pc - c, "%s", c + 1);

	struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(n) };
	int fd = socket(AF_INET, SOCK_STREAM, 0), lfd = -1, one = 1;
	if(fd < 0)
		return openfail(VE_IO_FAIL, "open: socket", errno, -1);
	if(host[0])
	{
		struct addrinfo hints = { .ai_family = AF_INET, .ai_socktype = SOCK_STREAM }, *ai;
		struct timeval t = { 10, 0 };   /* V_CTIMEOUT's default: no handle to set it on yet */
		if(getaddrinfo(host, NULL, &hints, &ai))
			return openfail(VE_NO_SUCH_ADDRESS, "open: unknown host", 0, fd);
		a.sin_addr = ((struct sockaddr_in *)ai->ai_addr)->sin_addr;
		freeaddrinfo(ai);
		setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &t, sizeof t);
		if(connect(fd, (struct sockaddr *)&a, sizeof a))
			return openfail(VE_NO_ANSWER, "open: no answer", errno, fd);
	}
	else
	{
		a.sin_addr.s_addr = htonl(INADDR_ANY);
		setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
		if(bind(fd, (struct sockaddr *)&a, sizeof a) || listen(fd, 1))
			return openfail(VE_LISTEN, "open: cannot listen", errno, fd);
		lfd = fd;
		fd = -1;
	}
	pthread_once(&started, start);
	pthread_mutex_lock(&lock);
	struct port *p = newport(fd, lfd);
	if(!p)
	{
		close(fd >= 0 ? fd : lfd);
		return leave(fail(NULL, VE_MAX_PORTS, "open: all ports in use", 0));
	}
	if(fd >= 0)
	{
		p->online = 1;
		post(p, V_CONNECT | V_CANWRITE);
	}
	return leave(p - ports);
}

int luca_push(int over, const char *id)
{
	int r;
	struct port *p = enter(over, 1, &r), *q;
	if(!p)
		return leave(r);
	if(!id || strcmp(id, "RAW"))
		return leave(fail(p, VE_MODULE_NOT_FOUND, "push: unknown layer", 0));
	if(!(q = newport(p->fd, -1)))
		return leave(fail(p, VE_MAX_PORTS, "push: all ports in use", 0));
	q->online = p->online;
	q->gone = p->gone;
	q->below = over;
	p->above = q - ports;
	post(q, V_PROTOCOL);
	return leave(p->above);
}

int luca_close(int h)
{
	int r;
	struct port *p = enter(h, 1, &r);
	if(!p)
		return leave(r);
	while(p)
	{
		struct port *below = p->below ? &ports[p->below] : NULL;
		if(!below && p->fd >= 0)
			close(p->fd);
		if(!below && p->lfd >= 0)
			close(p->lfd);
		p->used = 0;
		p = below;
	}
	pthread_cond_broadcast(&changed);
	return leave(0);
}

int luca_read(int h, char *buf, int maxlength)
{
	int r;
	struct port *p = enter(h, 1, &r);
	if(!p)
		return leave(r);
	long long end = now() + p->rtimeout;
	for(;;)
	{
		r = p->fd < 0 ? -1 : recv(p->fd, buf, maxlength, MSG_DONTWAIT);
		if(r > 0)
		{
			p->rtotal += r;
			p->armed = 1;
			ioctl(p->fd, FIONREAD, &p->seen);
			return leave(r);
		}
		if(r == 0 || (p->fd >= 0 && errno != EAGAIN && errno != EWOULDBLOCK))
		{
			int e = r ? errno : 0;
			down(p);
			return leave(fail(p, VE_DISCONNECT, "read: the peer is gone", e));
		}
		if(p->gone)
			return leave(fail(p, VE_DISCONNECT, "read: the link is down", 0));
		if(!p->blocking && now() >= end)
			return leave(0);
		snooze();
		if(!p->used)
			return leave(VE_INVALID_PORT);
	}
}

int luca_write(int h, const char *buf, int length)
{
	int r, done = 0;
	struct port *p = enter(h, 1, &r);
	if(!p)
		return leave(r);
	long long end = now() + p->wtimeout;
	while(done < length)
	{
		if(p->fd < 0 || p->gone)
			return leave(fail(p, VE_DISCONNECT, "write: no peer", 0));
		r = send(p->fd, buf + done, length - done, MSG_DONTWAIT | MSG_NOSIGNAL);
		if(r > 0)
		{
			done += r;
			continue;
		}
		if(errno != EAGAIN && errno != EWOULDBLOCK)
		{
			r = errno;
			down(p);
			return leave(fail(p, VE_DISCONNECT, "write: the peer is gone", r));
		}
		if(now() >= end)
			break;
		snooze();
		if(!p->used)
			return leave(VE_INVALID_PORT);
	}
	p->ttotal += done;
	p->wrote |= done > 0;
	return leave(done);
}

/* The settings that ctl sets and stat reads back; NULL for other codes. */
static int *setting(struct port *p, int code)
{
	switch(code)
	{
	case V_RTIMEOUT: return &p->rtimeout;
	case V_WTIMEOUT: return &p->wtimeout;
	case V_PTIMEOUT: return &p->ptimeout;
	case V_BLOCKING: return &p->blocking;
	case V_UPTR:     return &p->uptr;
	case V_CTIMEOUT: return &p->ctimeout;
	case V_EVONCE:   return &p->evonce;
	}
	return NULL;
}

/* Puts the status or setting of code into *v; 0 when there is no such status. */
static int status(struct port *p, int code, int *v)
{
	int n = 0, size = 0, *s = setting(p, code);
	socklen_t l = sizeof size;
	if(p->fd >= 0)
		ioctl(p->fd, FIONREAD, &n);
	switch(code)
	{
	case V_RCPENDING: case V_RBPENDING: *v = n; break;
	case V_TCPENDING: case V_TBPENDING: *v = outq(p); break;
	case V_TCFREE:
		if(p->fd >= 0)
			getsockopt(p->fd, SOL_SOCKET, SO_SNDBUF, &size, &l);
		*v = size - outq(p);
		break;
	case V_ONLINE:    *v = p->online; break;
	case V_REMPTY:    *v = n == 0; break;
	case V_TEMPTY:    *v = outq(p) == 0; break;
	case V_RCTOTAL: case V_RBTOTAL: *v = p->rtotal; break;
	case V_TCTOTAL: case V_TBTOTAL: *v = p->ttotal; break;
	case V_EVENT:     *v = p->events; break;
	case V_LASTERROR: *v = p->err; break;
	case V_ACTIVE:    *v = !p->above; break;
	case V_VERSION:   *v = VERSION; break;
	default:
		if(!s)
			return 0;
		*v = *s;
	}
	return 1;
}

int luca_stat(int h, int code)
{
	int r, v;
	struct port *p = enter(h, 0, &r);
	if(!p)
		return leave(r);
	return leave(status(p, code, &v) ? v : fail(p, VE_NO_SUCH_PARAMETER, "stat: no such status", 0));
}

int luca_ctl(int h, int code, int arg)
{
	int r, v, *s;
	char scratch[4096];
	struct port *p = enter(h, 0, &r);
	if(!p)
		return leave(r);
	if((s = setting(p, code)))
		*s = arg;
	else if(code == V_RFLUSH)
	{
		while(p->fd >= 0 && recv(p->fd, scratch, sizeof scratch, MSG_DONTWAIT) > 0)
			;
		p->seen = 0;
	}
	else if(code == V_WFLUSH || code == V_DRAIN)
	{
		long long end = now() + p->wtimeout;
		while(outq(p) > 0)
		{
			if(now() >= end)
				return leave(fail(p, VE_TIMEOUT, "ctl: what was written is not sent", 0));
			snooze();
			if(!p->used)
				return leave(VE_INVALID_PORT);
		}
	}
	else if(code == V_ABORT)
	{
		if(p->fd >= 0)
			shutdown(p->fd, SHUT_RDWR);
		down(p);
	}
	else if(status(p, code, &v))
		return leave(fail(p, VE_READ_ONLY, "ctl: status is read-only", 0));
	else
		return leave(fail(p, VE_NO_SUCH_PARAMETER, "ctl: no such setting", 0));
	return leave(0);
}

int luca_setpar(int h, const char *par)
{
	int r, i, slot = -1;
	struct port *p = enter(h, 0, &r);
	if(!p)
		return leave(r);
	const char *eq = par ? strchr(par, '=') : NULL;
	if(!eq || eq == par)
		return leave(fail(p, VE_SYNTAX, "setpar: NAME=VALUE expected", 0));
	if(eq - par >= 64 || strlen(eq + 1) >= TEXT)
		return leave(fail(p, VE_TOO_LONG, "setpar: name or value too long", 0));
	for(i = 0; i < MAXPARS; i++)
	{
		if(!p->name[i][0] && slot < 0)
			slot = i;
		if(!strncmp(p->name[i], par, eq - par) && !p->name[i][eq - par])
			break;
	}
	if(i == MAXPARS && (i = slot) < 0)
		return leave(fail(p, VE_NO_MEMORY, "setpar: parameter table full", 0));
	snprintf(p->name[i], 64, "%.*s", (int)(eq - par), par);
	snprintf(p->value[i], TEXT, "%s", eq + 1);
	return leave(0);
}

int luca_getpar(int h, const char *name, char *val)
{
	int r;
	struct port *p = enter(h, 0, &r);
	if(!p)
		return leave(r);
	for(int i = 0; name && i < MAXPARS; i++)
		if(p->name[i][0] && !strcmp(p->name[i], name))
		{
			snprintf(val, TEXT, "%s", p->value[i]);
			return leave(0);
		}
	return leave(fail(p, VE_NO_SUCH_PARAMETER, "getpar: no such parameter", 0));
}

int luca_setevent(int h, int event, vcallback cb, int userptr)
{
	int r, i;
	struct port *p = enter(h, 0, &r);
	if(!p)
		return leave(r);
	for(i = 0; i < EVENTS && event != 1 << i; i++)
		;
	if(i == EVENTS)
		return leave(fail(p, VE_INVALID_PARAM, "setevent: no such event", 0));
	p->cb[i] = cb;
	p->userptr[i] = userptr;
	return leave(0);
}

int luca_wait(int eventmask, int timeout)
{
	pthread_mutex_lock(&lock);
	long long end = now() + timeout;
	for(;;)
	{
		for(int h = 1; h <= MAXPORTS; h++)
		{
			int e = ports[h].events & eventmask;
			if(ports[h].used && e)
			{
				ports[h].events &= ~(e & -e);
				return leave(h);
			}
		}
		if(now() >= end)
			return leave(VE_TIMEOUT);
		snooze();
	}
}

int luca_error(int h, char *text)
{
	int r;
	struct port *p = enter(h, 0, &r);
	snprintf(text, TEXT, "%s", h < 0 ? opentext : p ? p->text : "invalid port");
	return leave(h < 0 ? openerr : p ? p->err : r);
}
