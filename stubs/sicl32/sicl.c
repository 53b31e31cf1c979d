/*
 * Stand-in for the SICL I/O library (sicl32.dll -> libsicl32.so, built from every file of stubs/sicl32) as ConnectionExpert.Native calls it:
 *   gcc -shared -fPIC -O2 -o libsicl32.so stubs/sicl32/*.c -lpthread
 * It models a plain machine with one LAN interface and no GPIB, VXI, USB, PXI, GPIO or serial hardware:
 * opening one of those fails with I_ERR_NOINTF, an unknown symbolic name with I_ERR_SYMNAME. A LAN device
 * address (lan[host]:device, lan;vxi11[host]:inst0, lan;hislip[host]:hislip0 ...) is a real TCP
 * connection to host on port 5025, or to the port in the environment setting SICL_STUB_LAN_PORT;
 * "lan" alone is the LAN interface session. Over a device connection iwrite with END appends a newline
 * unless the data ends in one, and iread ends at a received newline. Locks are per address within this
 * process. Bus operations (GPIB, VXI, icmd) have nothing to act on: I_ERR_NOTSUPP.
 * Also here: the portmapper look-up the SICL RPC layer offers (PmapGetPort, a real ONC RPC GETPORT call
 * over TCP to port 111) and CheckFingerprint, which looks a certificate fingerprint up in the trusted
 * store: the file named by the environment setting SICL_TRUSTED_FINGERPRINTS, one fingerprint a line.
 * Integer widths follow the Windows API (32-bit long).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <unistd.h>
#include <poll.h>
#include <time.h>
#include <stdint.h>
#include <pthread.h>
#include <netdb.h>
#include <sys/socket.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <arpa/inet.h>

#define EXPORT __attribute__((visibility("default")))

#define I_ERR_NOERROR 0
#define I_ERR_SYNTAX 1
#define I_ERR_SYMNAME 2
#define I_ERR_BADADDR 3
#define I_ERR_BADID 4
#define I_ERR_PARAM 5
#define I_ERR_NOCONN 6
#define I_ERR_NOTSUPP 9
#define I_ERR_NORSRC 10
#define I_ERR_NOLOCK 11
#define I_ERR_NOINTF 13
#define I_ERR_TIMEOUT 15

#define I_TERM_MAXCNT 1
#define I_TERM_END 2
#define I_TERM_CHR 4

#define I_INTF_LAN 5
#define I_SESS_DEV 2
#define I_SESS_INTF 3

#define MAX_SESSIONS 64
#define RXBUF 4096

struct session {
    int used;
    int is_device;
    int fd;
    int timeout_ms;  /* 0 = wait forever */
    int locks;
    char addr[256];
    unsigned char rx[RXBUF];
    int rx_len;
};

static struct session sessions[MAX_SESSIONS + 1];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static __thread int last_err;
static int connect_timeout_ms = 5000;
static int connect_protocol = 1;

static int fail(int err) { last_err = err; return err; }

static struct session *get(int id)
{
    if (id <= 0 || id > MAX_SESSIONS || !sessions[id].used) return NULL;
    return &sessions[id];
}

static long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000L;
}

/* Waits for fd to become ready; returns 1 ready, 0 timed out. timeout_ms 0 = forever. */
static int wait_fd(int fd, short events, long deadline)
{
    struct pollfd p = { fd, events, 0 };
    for (;;) {
        int left = deadline ? (int)(deadline - now_ms()) : -1;
        if (deadline && left <= 0) return 0;
        int r = poll(&p, 1, left);
        if (r > 0) return 1;
        if (r == 0) return 0;
        if (errno != EINTR) return 1;
    }
}

/* TCP connect with a timeout; returns fd or -1 with *err set. */
static int tcp_connect(const char *host, int port, int timeout_ms, int *err)
{
    struct addrinfo hints, *res = NULL;
    char service[16];
    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    snprintf(service, sizeof service, "%d", port);
    if (getaddrinfo(host, service, &hints, &res) != 0 || !res) { *err = I_ERR_BADADDR; return -1; }
    int fd = -1;
    *err = I_ERR_NOCONN;
    long deadline = timeout_ms > 0 ? now_ms() + timeout_ms : 0;
    for (struct addrinfo *a = res; a; a = a->ai_next) {
        fd = socket(a->ai_family, SOCK_STREAM, 0);
        if (fd < 0) continue;
        fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) | O_NONBLOCK);
        int rc = connect(fd, a->ai_addr, a->ai_addrlen);
        if (rc != 0 && errno == EINPROGRESS) {
            if (!wait_fd(fd, POLLOUT, deadline)) { *err = I_ERR_TIMEOUT; close(fd); fd = -1; continue; }
            int so = 0; socklen_t len = sizeof so;
            getsockopt(fd, SOL_SOCKET, SO_ERROR, &so, &len);
            rc = so ? -1 : 0;
        }
        if (rc == 0) { int one = 1; setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one); break; }
        close(fd);
        fd = -1;
    }
    freeaddrinfo(res);
    return fd;
}

EXPORT int iopen(const char *addr)
{
    char a[256], host[256];
    if (!addr) return fail(I_ERR_SYNTAX), 0;
    while (isspace((unsigned char)*addr)) addr++;
    snprintf(a, sizeof a, "%s", addr);
    if (!a[0]) return fail(I_ERR_SYNTAX), 0;
    size_t n = strcspn(a, "[,:;0123456789");
    char intf[64];
    snprintf(intf, sizeof intf, "%.*s", (int)n, a);
    if (strcasecmp(intf, "lan") != 0) {
        static const char *hardware[] = { "gpib", "hpib", "vxi", "usb", "com", "asrl", "pxi", "gpio", "serial", "ieee488", "rs232", NULL };
        for (int i = 0; hardware[i]; i++)
            if (strcasecmp(intf, hardware[i]) == 0) return fail(I_ERR_NOINTF), 0;
        return fail(I_ERR_SYMNAME), 0;
    }
    int is_device = 0, fd = -1;
    char *open_br = strchr(a, '[');
    if (open_br) {
        char *close_br = strchr(open_br, ']');
        if (!close_br || close_br == open_br + 1) return fail(I_ERR_SYNTAX), 0;
        snprintf(host, sizeof host, "%.*s", (int)(close_br - open_br - 1), open_br + 1);
        const char *p = getenv("SICL_STUB_LAN_PORT");
        int port = p && atoi(p) > 0 ? atoi(p) : 5025, err;
        fd = tcp_connect(host, port, connect_timeout_ms, &err);
        if (fd < 0) return fail(err), 0;
        is_device = 1;
    }
    pthread_mutex_lock(&lock);
    int id = 0;
    for (int i = 1; i <= MAX_SESSIONS; i++) {
        if (sessions[i].used) continue;
        memset(&sessions[i], 0, sizeof sessions[i]);
        sessions[i].used = 1;
        sessions[i].is_device = is_device;
        sessions[i].fd = fd;
        snprintf(sessions[i].addr, sizeof sessions[i].addr, "%s", a);
        id = i;
        break;
    }
    pthread_mutex_unlock(&lock);
    if (!id) { if (fd >= 0) close(fd); return fail(I_ERR_NORSRC), 0; }
    last_err = I_ERR_NOERROR;
    return id;
}

EXPORT int iclose(int id)
{
    pthread_mutex_lock(&lock);
    struct session *s = get(id);
    if (s) {
        if (s->fd >= 0) close(s->fd);
        s->used = 0;
    }
    pthread_mutex_unlock(&lock);
    return fail(s ? I_ERR_NOERROR : I_ERR_BADID);
}

EXPORT int itimeout(int id, int tval)
{
    struct session *s = get(id);
    if (!s) return fail(I_ERR_BADID);
    if (tval < 0) return fail(I_ERR_PARAM);
    s->timeout_ms = tval;
    return fail(I_ERR_NOERROR);
}

/* Another session of this process holding a lock on the same address (caller holds the lock). */
static int locked_by_other(struct session *s)
{
    for (int i = 1; i <= MAX_SESSIONS; i++)
        if (sessions[i].used && &sessions[i] != s && sessions[i].locks > 0 && strcasecmp(sessions[i].addr, s->addr) == 0) return 1;
    return 0;
}

EXPORT int ilock(int id)
{
    struct session *s = get(id);
    if (!s) return fail(I_ERR_BADID);
    long deadline = s->timeout_ms ? now_ms() + s->timeout_ms : 0;
    for (;;) {
        pthread_mutex_lock(&lock);
        int busy = locked_by_other(s);
        if (!busy) s->locks++;
        pthread_mutex_unlock(&lock);
        if (!busy) return fail(I_ERR_NOERROR);
        if (deadline && now_ms() >= deadline) return fail(I_ERR_TIMEOUT);
        usleep(10000);
    }
}

EXPORT int iunlock(int id)
{
    struct session *s = get(id);
    if (!s) return fail(I_ERR_BADID);
    if (s->locks == 0) return fail(I_ERR_NOLOCK);
    s->locks--;
    return fail(I_ERR_NOERROR);
}

EXPORT int iwrite(int id, const char *buf, int datalen, int endi, int *actualcnt)
{
    struct session *s = get(id);
    if (actualcnt) *actualcnt = 0;
    if (!s) return fail(I_ERR_BADID);
    if (!s->is_device) return fail(I_ERR_NOTSUPP);
    if (datalen < 0 || (datalen > 0 && !buf)) return fail(I_ERR_PARAM);
    long deadline = s->timeout_ms ? now_ms() + s->timeout_ms : 0;
    int add_newline = endi && (datalen == 0 || buf[datalen - 1] != '\n');
    int total = datalen + add_newline, sent = 0;
    while (sent < total) {
        if (!wait_fd(s->fd, POLLOUT, deadline)) return fail(I_ERR_TIMEOUT);
        const char *p = sent < datalen ? buf + sent : "\n";
        ssize_t w = send(s->fd, p, sent < datalen ? (size_t)(datalen - sent) : 1, MSG_NOSIGNAL);
        if (w < 0 && (errno == EAGAIN || errno == EINTR)) continue;
        if (w <= 0) return fail(I_ERR_NOCONN);
        sent += (int)w;
        if (actualcnt) *actualcnt = sent < datalen ? sent : datalen;
    }
    return fail(I_ERR_NOERROR);
}

EXPORT int iread(int id, char *buf, int bufsize, int *reason, int *actualcnt)
{
    struct session *s = get(id);
    if (reason) *reason = 0;
    if (actualcnt) *actualcnt = 0;
    if (!s) return fail(I_ERR_BADID);
    if (!s->is_device) return fail(I_ERR_NOTSUPP);
    if (bufsize < 0 || (bufsize > 0 && !buf)) return fail(I_ERR_PARAM);
    long deadline = s->timeout_ms ? now_ms() + s->timeout_ms : 0;
    int got = 0;
    for (;;) {
        /* Serve from the receive buffer first. */
        int i = 0;
        while (i < s->rx_len && got < bufsize) {
            char c = (char)s->rx[i++];
            buf[got++] = c;
            if (c == '\n') {
                memmove(s->rx, s->rx + i, (size_t)(s->rx_len - i));
                s->rx_len -= i;
                if (reason) *reason = I_TERM_END | I_TERM_CHR;
                if (actualcnt) *actualcnt = got;
                return fail(I_ERR_NOERROR);
            }
        }
        memmove(s->rx, s->rx + i, (size_t)(s->rx_len - i));
        s->rx_len -= i;
        if (got >= bufsize) {
            if (reason) *reason = I_TERM_MAXCNT;
            if (actualcnt) *actualcnt = got;
            return fail(I_ERR_NOERROR);
        }
        if (!wait_fd(s->fd, POLLIN, deadline)) { if (actualcnt) *actualcnt = got; return fail(I_ERR_TIMEOUT); }
        ssize_t r = recv(s->fd, s->rx, RXBUF, 0);
        if (r < 0 && (errno == EAGAIN || errno == EINTR)) continue;
        if (r <= 0) {
            if (actualcnt) *actualcnt = got;
            if (got > 0) { if (reason) *reason = I_TERM_END; return fail(I_ERR_NOERROR); }
            return fail(I_ERR_NOCONN);
        }
        s->rx_len = (int)r;
    }
}

/* Operations that need GPIB or VXI hardware, or vendor commands for it: no such session can exist here. */
static int no_bus(int id) { return fail(get(id) ? I_ERR_NOTSUPP : I_ERR_BADID); }

EXPORT int icmd(int id, int docmd, void *data) { (void)docmd; (void)data; return no_bus(id); }
EXPORT int igpibbusstatus(int id, int request, int *result) { (void)request; (void)result; return no_bus(id); }
EXPORT int igpibatnctl(int id, int atnval) { (void)atnval; return no_bus(id); }
EXPORT int igpibsendcmd(int id, const char *buf, int length) { (void)buf; (void)length; return no_bus(id); }
EXPORT int ivxirminfo(int id, int laddr, void *info) { (void)laddr; (void)info; return no_bus(id); }
EXPORT int ivxiwaitnormop(int id) { return no_bus(id); }

EXPORT int igetintftype(int id, int *pdata)
{
    if (!get(id)) return fail(I_ERR_BADID);
    if (pdata) *pdata = I_INTF_LAN;
    return fail(I_ERR_NOERROR);
}

EXPORT int igetsesstype(int id, int *pdata)
{
    struct session *s = get(id);
    if (!s) return fail(I_ERR_BADID);
    if (pdata) *pdata = s->is_device ? I_SESS_DEV : I_SESS_INTF;
    return fail(I_ERR_NOERROR);
}

EXPORT int igeterrno(void) { return last_err; }

EXPORT const char *igeterrstr(int err)
{
    switch (err) {
    case I_ERR_NOERROR: return "No Error";
    case I_ERR_SYNTAX: return "Syntax error";
    case I_ERR_SYMNAME: return "Invalid symbolic name";
    case I_ERR_BADADDR: return "Bad address";
    case I_ERR_BADID: return "Invalid INST";
    case I_ERR_PARAM: return "Invalid parameter";
    case I_ERR_NOCONN: return "No connection";
    case I_ERR_NOTSUPP: return "Operation not supported";
    case I_ERR_NORSRC: return "Out of resources";
    case I_ERR_NOLOCK: return "Interface not locked";
    case I_ERR_NOINTF: return "Interface is not active";
    case I_ERR_TIMEOUT: return "Timeout occurred";
    default: return "Unknown error";
    }
}

/* Re-reads the hardware configuration: there is none to read. */
EXPORT int sicl_read_hw_info(void) { return 0; }

EXPORT void SetConnectProtocol(int protocol) { connect_protocol = protocol; }

EXPORT void SetConnectTimeout(int timeout_ms) { connect_timeout_ms = timeout_ms; }

static void put32(unsigned char *b, uint32_t v) { b[0] = v >> 24; b[1] = v >> 16; b[2] = v >> 8; b[3] = v; }
static uint32_t get32(const unsigned char *b) { return (uint32_t)b[0] << 24 | (uint32_t)b[1] << 16 | (uint32_t)b[2] << 8 | b[3]; }

/* ONC RPC portmapper GETPORT (program 100000 v2 proc 3) over TCP; returns the port, 0 when unregistered or unreachable. */
EXPORT unsigned short PmapGetPort(struct sockaddr_in *addr, unsigned program, unsigned version, unsigned protocol)
{
    if (!addr) return 0;
    (void)connect_protocol;
    struct sockaddr_in to = *addr;
    to.sin_family = AF_INET;
    if (to.sin_port == 0) to.sin_port = htons(111);
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0) return 0;
    fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) | O_NONBLOCK);
    long deadline = now_ms() + (connect_timeout_ms > 0 ? connect_timeout_ms : 5000);
    int rc = connect(fd, (struct sockaddr *)&to, sizeof to);
    if (rc != 0 && errno == EINPROGRESS && wait_fd(fd, POLLOUT, deadline)) {
        int so = 0; socklen_t len = sizeof so;
        getsockopt(fd, SOL_SOCKET, SO_ERROR, &so, &len);
        rc = so ? -1 : 0;
    }
    unsigned short port = 0;
    if (rc == 0) {
        unsigned char msg[60], reply[64];
        uint32_t xid = (uint32_t)now_ms();
        uint32_t words[] = { xid, 0, 2, 100000, 2, 3, 0, 0, 0, 0, program, version, protocol, 0 };
        put32(msg, 0x80000000u | (uint32_t)sizeof words);
        for (int i = 0; i < 14; i++) put32(msg + 4 + 4 * i, words[i]);
        int got = 0;
        if (wait_fd(fd, POLLOUT, deadline) && send(fd, msg, sizeof msg, MSG_NOSIGNAL) == (ssize_t)sizeof msg) {
            while (got < 32 && wait_fd(fd, POLLIN, deadline)) {
                ssize_t r = recv(fd, reply + got, sizeof reply - (size_t)got, 0);
                if (r < 0 && (errno == EAGAIN || errno == EINTR)) continue;
                if (r <= 0) break;
                got += (int)r;
            }
        }
        /* record mark, xid, REPLY, MSG_ACCEPTED, verifier (flavor, empty body), SUCCESS, port */
        if (got >= 32 && get32(reply + 4) == xid && get32(reply + 8) == 1 && get32(reply + 12) == 0 && get32(reply + 20) == 0 && get32(reply + 24) == 0)
            port = (unsigned short)get32(reply + 28);
    }
    close(fd);
    return port;
}

/* 0 when the fingerprint is listed in the trusted store, 1 otherwise. Case and surrounding blanks are ignored. */
EXPORT int CheckFingerprint(const char *fingerprint)
{
    const char *store = getenv("SICL_TRUSTED_FINGERPRINTS");
    if (!fingerprint || !*fingerprint || !store) return 1;
    FILE *f = fopen(store, "r");
    if (!f) return 1;
    char line[512];
    int found = 0;
    while (!found && fgets(line, sizeof line, f)) {
        char *s = line, *e;
        while (isspace((unsigned char)*s)) s++;
        e = s + strlen(s);
        while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
        found = *s && strcasecmp(s, fingerprint) == 0;
    }
    fclose(f);
    return found ? 0 : 1;
}
