/*
 * Stand-in for native VISA (the VISA C library, VPP-4.3.2: visa32.dll / libvisa.so), built with
 *   gcc -shared -fPIC -O2 -o libvisa.so visa.c -lpthread
 * It models a plain machine: there is no GPIB, USB, PXI, VXI or serial hardware, so finds return
 * nothing and opens of those resources fail with VI_ERROR_RSRC_NFOUND. LAN resources are real TCP
 * connections to the address given: TCPIP[n]::host::port::SOCKET to that port, TCPIP[n]::host[::dev]::INSTR
 * to port 5025, or to the port in the environment setting VISA_STUB_INSTR_PORT. Over those
 * connections an INSTR session ends a written message with a newline (its END) and treats a received
 * newline as END; viClear, viReadSTB and viAssertTrigger send *CLS, *STB? and *TRG. Register, bus and
 * trigger operations that need hardware return VI_ERROR_NSUP_OPER. Signatures are those of visa.h
 * (64-bit: ViSession is a 32-bit unsigned value, ViAttrState is pointer sized).
 */
#include <stdio.h>
#include <stdarg.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <stdint.h>
#include <errno.h>
#include <unistd.h>
#include <poll.h>
#include <fcntl.h>
#include <time.h>
#include <pthread.h>
#include <netdb.h>
#include <sys/socket.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <arpa/inet.h>

typedef int32_t ViStatus;
typedef uint32_t ViUInt32, ViSession, ViObject, ViAttr, ViEventType, ViEvent, ViEventFilter, ViAccessMode, ViJobId, ViFindList;
typedef int32_t ViInt32;
typedef uint16_t ViUInt16, ViBoolean;
typedef int16_t ViInt16;
typedef uint8_t ViUInt8;
typedef uint64_t ViUInt64, ViBusAddress64, ViBusSize;
typedef int64_t ViInt64;
typedef uintptr_t ViAttrState;
typedef void *ViAddr;
typedef char *ViString;
typedef const char *ViConstRsrc;
typedef ViStatus (*ViHndlr)(ViSession vi, ViEventType eventType, ViEvent context, ViAddr userHandle);

#define EXPORT __attribute__((visibility("default")))

#define VI_SUCCESS                 0
#define VI_SUCCESS_EVENT_EN        0x3FFF0002
#define VI_SUCCESS_EVENT_DIS       0x3FFF0003
#define VI_SUCCESS_QUEUE_EMPTY     0x3FFF0004
#define VI_SUCCESS_TERM_CHAR       0x3FFF0005
#define VI_SUCCESS_MAX_CNT         0x3FFF0006
#define VI_SUCCESS_QUEUE_NEMPTY    0x3FFF0080
#define VI_SUCCESS_NESTED_SHARED   0x3FFF0099
#define VI_SUCCESS_NESTED_EXCLUSIVE 0x3FFF009A
#define VI_SUCCESS_SYNC            0x3FFF009B
#define VI_ERROR_SYSTEM_ERROR      ((ViStatus)0xBFFF0000)
#define VI_ERROR_INV_OBJECT        ((ViStatus)0xBFFF000E)
#define VI_ERROR_RSRC_LOCKED       ((ViStatus)0xBFFF000F)
#define VI_ERROR_INV_EXPR          ((ViStatus)0xBFFF0010)
#define VI_ERROR_RSRC_NFOUND       ((ViStatus)0xBFFF0011)
#define VI_ERROR_INV_RSRC_NAME     ((ViStatus)0xBFFF0012)
#define VI_ERROR_INV_ACC_MODE      ((ViStatus)0xBFFF0013)
#define VI_ERROR_TMO               ((ViStatus)0xBFFF0015)
#define VI_ERROR_NSUP_ATTR         ((ViStatus)0xBFFF001D)
#define VI_ERROR_ATTR_READONLY     ((ViStatus)0xBFFF001E)
#define VI_ERROR_INV_LOCK_TYPE     ((ViStatus)0xBFFF0020)
#define VI_ERROR_INV_ACCESS_KEY    ((ViStatus)0xBFFF0021)
#define VI_ERROR_INV_EVENT         ((ViStatus)0xBFFF0026)
#define VI_ERROR_INV_MECH          ((ViStatus)0xBFFF0027)
#define VI_ERROR_HNDLR_NINSTALLED  ((ViStatus)0xBFFF0028)
#define VI_ERROR_INV_HNDLR_REF     ((ViStatus)0xBFFF0029)
#define VI_ERROR_NENABLED          ((ViStatus)0xBFFF002F)
#define VI_ERROR_ABORT             ((ViStatus)0xBFFF0030)
#define VI_ERROR_INV_PROT          ((ViStatus)0xBFFF0039)
#define VI_ERROR_WINDOW_NMAPPED    ((ViStatus)0xBFFF0057)
#define VI_ERROR_NSUP_OPER         ((ViStatus)0xBFFF0067)
#define VI_ERROR_INV_JOB_ID        ((ViStatus)0xBFFF006A)
#define VI_ERROR_SESN_NLOCKED      ((ViStatus)0xBFFF009C)
#define VI_ERROR_CONN_LOST         ((ViStatus)0xBFFF00A6)

#define VI_ATTR_RSRC_CLASS         0xBFFF0001u
#define VI_ATTR_RSRC_NAME          0xBFFF0002u
#define VI_ATTR_RSRC_IMPL_VERSION  0x3FFF0003u
#define VI_ATTR_RSRC_LOCK_STATE    0x3FFF0004u
#define VI_ATTR_MAX_QUEUE_LENGTH   0x3FFF0005u
#define VI_ATTR_USER_DATA_32       0x3FFF0007u
#define VI_ATTR_SEND_END_EN        0x3FFF0016u
#define VI_ATTR_TERMCHAR           0x3FFF0018u
#define VI_ATTR_TMO_VALUE          0x3FFF001Au
#define VI_ATTR_IO_PROT            0x3FFF001Cu
#define VI_ATTR_TERMCHAR_EN        0x3FFF0038u
#define VI_ATTR_INTF_INST_NAME     0xBFFF00E9u
#define VI_ATTR_RSRC_SPEC_VERSION  0x3FFF0170u
#define VI_ATTR_INTF_TYPE          0x3FFF0171u
#define VI_ATTR_RSRC_MANF_NAME     0xBFFF0174u
#define VI_ATTR_RSRC_MANF_ID       0x3FFF0175u
#define VI_ATTR_INTF_NUM           0x3FFF0176u
#define VI_ATTR_TCPIP_ADDR         0xBFFF0195u
#define VI_ATTR_TCPIP_HOSTNAME     0xBFFF0196u
#define VI_ATTR_TCPIP_PORT         0x3FFF0197u
#define VI_ATTR_TCPIP_DEVICE_NAME  0xBFFF0199u
#define VI_ATTR_TCPIP_NODELAY      0x3FFF019Au
#define VI_ATTR_TCPIP_KEEPALIVE    0x3FFF019Bu
#define VI_ATTR_TCPIP_IS_HISLIP    0x3FFF0303u
#define VI_ATTR_JOB_ID             0x3FFF4006u
#define VI_ATTR_EVENT_TYPE         0x3FFF4010u
#define VI_ATTR_STATUS             0x3FFF4025u
#define VI_ATTR_RET_COUNT_32       0x3FFF4026u
#define VI_ATTR_BUFFER             0x3FFF4027u
#define VI_ATTR_RET_COUNT_64       0x3FFF4028u
#define VI_ATTR_OPER_NAME          0xBFFF4112u
/* vendor-range booleans kept per session (export enabled, wait for lock release) */
#define VI_ATTR_VENDOR_EXPORT      0x0FFF0020u
#define VI_ATTR_VENDOR_WAITLOCK    0x0FFF002Bu

#define VI_EVENT_IO_COMPLETION     0x3FFF2009u
#define VI_EVENT_SERVICE_REQ       0x3FFF200Bu
#define VI_EVENT_EXCEPTION         0xBFFF200Eu
#define VI_ALL_ENABLED_EVENTS      0x3FFF7FFFu
#define VI_QUEUE                   1
#define VI_HNDLR                   2
#define VI_SUSPEND_HNDLR           4
#define VI_ALL_MECH                0xFFFF

#define VI_INTF_GPIB 1
#define VI_INTF_VXI 2
#define VI_INTF_GPIB_VXI 3
#define VI_INTF_ASRL 4
#define VI_INTF_PXI 5
#define VI_INTF_TCPIP 6
#define VI_INTF_USB 7

#define VI_NO_LOCK 0
#define VI_EXCLUSIVE_LOCK 1
#define VI_SHARED_LOCK 2
#define VI_TMO_INFINITE 0xFFFFFFFFu
#define VI_FIND_BUFLEN 256

#define VI_READ_BUF 1
#define VI_READ_BUF_DISCARD 4
#define VI_IO_IN_BUF 16
#define VI_IO_IN_BUF_DISCARD 64

enum { OBJ_FREE, OBJ_RM, OBJ_SESSION, OBJ_EVENT };
#define MAX_OBJ 1024
#define MAX_QUEUE 64
#define HANDLE_BASE 0x1000u

typedef struct obj {
    int kind;
    ViSession rm;                 /* owning resource manager of a session */
    /* session */
    char name[VI_FIND_BUFLEN], cls[16], host[VI_FIND_BUFLEN], addr[64], device[64];
    int intf, intfnum, port, fd, socket_class;
    ViUInt32 tmo; ViUInt8 termchar; ViBoolean termchar_en, send_end, nodelay, keepalive, export_en, waitlock;
    ViUInt32 max_queue, user_data; ViUInt16 io_prot;
    unsigned char rbuf[4096]; size_t rlen;
    int lock_excl, lock_shared; char lock_key[VI_FIND_BUFLEN];
    unsigned enabled_io[2], enabled_srq[2];  /* mechanisms for IO completion / SRQ: [0]=queue [1]=handler */
    ViHndlr hndlr[2]; ViAddr hndlr_user[2];    /* handlers for IO completion / SRQ */
    ViEvent queue[MAX_QUEUE]; int qlen;
    pthread_mutex_t io;
    /* event context */
    ViEventType ev_type; ViStatus ev_status; ViJobId ev_job; ViUInt64 ev_count; void *ev_buf; char ev_oper[32];
} obj;

static obj *table[MAX_OBJ];
static pthread_mutex_t tlock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t tcond = PTHREAD_COND_INITIALIZER;
static ViJobId next_job = 1;

typedef struct job { ViSession vi; ViJobId id; unsigned char *buf; ViUInt32 cnt; int write; volatile int abort; struct job *next; } job;
static job *jobs;

static obj *get(ViObject h, int kind)
{
    if (h < HANDLE_BASE || h >= HANDLE_BASE + MAX_OBJ) return NULL;
    obj *o = table[h - HANDLE_BASE];
    return (o && (kind == OBJ_FREE || o->kind == kind)) ? o : NULL;
}

static ViObject add(obj *o)
{
    pthread_mutex_lock(&tlock);
    for (int i = 0; i < MAX_OBJ; i++)
        if (!table[i]) { table[i] = o; pthread_mutex_unlock(&tlock); return HANDLE_BASE + i; }
    pthread_mutex_unlock(&tlock);
    return 0;
}

static obj *new_obj(int kind)
{
    obj *o = calloc(1, sizeof(obj));
    o->kind = kind; o->fd = -1;
    pthread_mutex_init(&o->io, NULL);
    return o;
}

static long long now_ms(void)
{
    struct timespec ts; clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

/* ---- resource names ---------------------------------------------------------------------- */

static int is_num(const char *s) { if (!*s) return 0; for (; *s; s++) if (!isdigit((unsigned char)*s)) return 0; return 1; }

typedef struct { int intf, num; char cls[16], tok[6][VI_FIND_BUFLEN]; int ntok; char expanded[VI_FIND_BUFLEN]; } parsed;

static ViStatus parse_name(const char *name, parsed *p)
{
    static const struct { const char *pre; int intf; } pres[] = {
        {"GPIB-VXI", VI_INTF_GPIB_VXI}, {"GPIB", VI_INTF_GPIB}, {"VXI", VI_INTF_VXI}, {"ASRL", VI_INTF_ASRL},
        {"PXI", VI_INTF_PXI}, {"TCPIP", VI_INTF_TCPIP}, {"USB", VI_INTF_USB} };
    char buf[VI_FIND_BUFLEN * 2], *parts[10]; int n = 0;
    if (!name || strlen(name) >= VI_FIND_BUFLEN) return VI_ERROR_INV_RSRC_NAME;
    memset(p, 0, sizeof(*p));
    strcpy(buf, name);
    for (char *s = buf, *e; n < 10; s = e + 2) {
        parts[n++] = s;
        if (!(e = strstr(s, "::"))) break;
        *e = 0;
    }
    if (n == 0 || n >= 10) return VI_ERROR_INV_RSRC_NAME;
    for (int i = 0; i < n; i++) if (!*parts[i]) return VI_ERROR_INV_RSRC_NAME;
    size_t k;
    for (k = 0; k < sizeof(pres) / sizeof(pres[0]); k++)
        if (!strncasecmp(parts[0], pres[k].pre, strlen(pres[k].pre))) break;
    if (k == sizeof(pres) / sizeof(pres[0])) return VI_ERROR_INV_RSRC_NAME;
    const char *num = parts[0] + strlen(pres[k].pre);
    if (*num && !is_num(num)) return VI_ERROR_INV_RSRC_NAME;
    p->intf = pres[k].intf; p->num = atoi(num);
    static const char *classes[] = {"INSTR", "INTFC", "SOCKET", "MEMACC", "BACKPLANE", "RAW", "SERVANT"};
    strcpy(p->cls, "INSTR");
    for (size_t c = 0; n > 1 && c < sizeof(classes) / sizeof(classes[0]); c++)
        if (!strcasecmp(parts[n - 1], classes[c])) { strcpy(p->cls, classes[c]); n--; break; }
    p->ntok = n - 1;
    for (int i = 1; i < n; i++) strcpy(p->tok[i - 1], parts[i]);
    int t = p->ntok, ok = 0;
    const char *c = p->cls;
    switch (p->intf) {
    case VI_INTF_TCPIP:
        ok = (!strcmp(c, "INSTR") && (t == 1 || t == 2)) || (!strcmp(c, "SOCKET") && t == 2 && is_num(p->tok[1]) && atoi(p->tok[1]) < 65536);
        if (ok && !strcmp(c, "INSTR") && t == 1) { strcpy(p->tok[1], "inst0"); p->ntok = 2; }
        break;
    case VI_INTF_GPIB:
        ok = (!strcmp(c, "INSTR") && (t == 1 || t == 2) && is_num(p->tok[0]) && atoi(p->tok[0]) <= 30 && (t == 1 || is_num(p->tok[1])))
            || (!strcmp(c, "INTFC") && t == 0) || (!strcmp(c, "SERVANT") && t == 0);
        break;
    case VI_INTF_GPIB_VXI: case VI_INTF_VXI:
        ok = (!strcmp(c, "INSTR") && t == 1 && is_num(p->tok[0])) || (!strcmp(c, "MEMACC") && t == 0) || (!strcmp(c, "BACKPLANE") && t <= 1);
        break;
    case VI_INTF_ASRL: ok = !strcmp(c, "INSTR") && t == 0; break;
    case VI_INTF_USB: ok = (!strcmp(c, "INSTR") || !strcmp(c, "RAW")) && (t == 3 || t == 4); break;
    case VI_INTF_PXI: ok = (!strcmp(c, "INSTR") && (t == 1 || t == 2)) || (!strcmp(c, "MEMACC") && t == 0) || (!strcmp(c, "BACKPLANE") && t == 1); break;
    }
    if (!ok) return VI_ERROR_INV_RSRC_NAME;
    const char *pre = pres[k].pre;
    int len = snprintf(p->expanded, sizeof(p->expanded), "%s%d", pre, p->num);
    for (int i = 0; i < p->ntok; i++) len += snprintf(p->expanded + len, sizeof(p->expanded) - len, "::%s", p->tok[i]);
    snprintf(p->expanded + len, sizeof(p->expanded) - len, "::%s", p->cls);
    return VI_SUCCESS;
}

/* ---- resource manager, open, close -------------------------------------------------------- */

EXPORT ViStatus viOpenDefaultRM(ViSession *vi)
{
    if (!vi) return VI_ERROR_INV_OBJECT;
    *vi = add(new_obj(OBJ_RM));
    return *vi ? VI_SUCCESS : VI_ERROR_SYSTEM_ERROR;
}

EXPORT ViStatus viParseRsrcEx(ViSession rm, ViConstRsrc name, ViUInt16 *intfType, ViUInt16 *intfNum,
                              char *rsrcClass, char *expandedName, char *aliasIfExists)
{
    parsed p;
    if (!get(rm, OBJ_RM)) return VI_ERROR_INV_OBJECT;
    ViStatus st = parse_name(name, &p);
    if (st) return st;
    if (intfType) *intfType = (ViUInt16)p.intf;
    if (intfNum) *intfNum = (ViUInt16)p.num;
    if (rsrcClass) strcpy(rsrcClass, p.cls);
    if (expandedName) strcpy(expandedName, p.expanded);
    if (aliasIfExists) aliasIfExists[0] = 0;
    return VI_SUCCESS;
}

EXPORT ViStatus viParseRsrc(ViSession rm, ViConstRsrc name, ViUInt16 *intfType, ViUInt16 *intfNum)
{
    return viParseRsrcEx(rm, name, intfType, intfNum, NULL, NULL, NULL);
}

/* No instrument on this machine can be found: LAN instruments are not discoverable and there is no
 * other hardware. */
EXPORT ViStatus viFindRsrc(ViSession rm, ViConstRsrc expr, ViFindList *findList, ViUInt32 *retCnt, char *desc)
{
    if (!get(rm, OBJ_RM)) return VI_ERROR_INV_OBJECT;
    if (!expr || !*expr) return VI_ERROR_INV_EXPR;
    if (findList) *findList = 0;
    if (retCnt) *retCnt = 0;
    if (desc) desc[0] = 0;
    return VI_ERROR_RSRC_NFOUND;
}

EXPORT ViStatus viFindNext(ViFindList findList, char *desc)
{
    if (desc) desc[0] = 0;
    return VI_ERROR_RSRC_NFOUND;
}

static ViStatus tcp_connect(obj *s, ViUInt32 tmo)
{
    struct addrinfo hints = {0}, *res = NULL;
    char port[16];
    hints.ai_family = AF_UNSPEC; hints.ai_socktype = SOCK_STREAM;
    snprintf(port, sizeof(port), "%d", s->port);
    if (getaddrinfo(s->host, port, &hints, &res) || !res) return VI_ERROR_RSRC_NFOUND;
    ViStatus st = VI_ERROR_RSRC_NFOUND;
    for (struct addrinfo *a = res; a && st; a = a->ai_next) {
        int fd = socket(a->ai_family, SOCK_STREAM, 0);
        if (fd < 0) continue;
        fcntl(fd, F_SETFL, O_NONBLOCK);
        int r = connect(fd, a->ai_addr, a->ai_addrlen);
        if (r < 0 && errno == EINPROGRESS) {
            struct pollfd pf = { fd, POLLOUT, 0 };
            int err = 0; socklen_t el = sizeof(err);
            r = (poll(&pf, 1, tmo == VI_TMO_INFINITE ? 10000 : (int)(tmo < 2000 ? 2000 : tmo)) == 1
                 && !getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &el) && !err) ? 0 : -1;
        }
        if (r == 0) {
            s->fd = fd; st = VI_SUCCESS;
            getnameinfo(a->ai_addr, a->ai_addrlen, s->addr, sizeof(s->addr), NULL, 0, NI_NUMERICHOST);
        } else close(fd);
    }
    freeaddrinfo(res);
    return st;
}

EXPORT ViStatus viLock(ViSession vi, ViAccessMode lockType, ViUInt32 timeout, ViConstRsrc requestedKey, char *accessKey);

EXPORT ViStatus viOpen(ViSession rm, ViConstRsrc name, ViAccessMode mode, ViUInt32 timeout, ViSession *vi)
{
    parsed p;
    if (!get(rm, OBJ_RM)) return VI_ERROR_INV_OBJECT;
    if (vi) *vi = 0;
    ViStatus st = parse_name(name, &p);
    if (st) return st;
    if (mode & ~7u) return VI_ERROR_INV_ACC_MODE;
    /* Only LAN resources exist on this machine. */
    if (p.intf != VI_INTF_TCPIP) return VI_ERROR_RSRC_NFOUND;
    obj *s = new_obj(OBJ_SESSION);
    s->rm = rm; s->intf = p.intf; s->intfnum = p.num;
    strcpy(s->name, p.expanded); strcpy(s->cls, p.cls); strcpy(s->host, p.tok[0]);
    s->socket_class = !strcmp(p.cls, "SOCKET");
    if (s->socket_class) s->port = atoi(p.tok[1]);
    else {
        const char *env = getenv("VISA_STUB_INSTR_PORT");
        s->port = env && is_num(env) ? atoi(env) : 5025;
        strcpy(s->device, p.tok[1]);
    }
    s->tmo = 2000; s->termchar = '\n'; s->send_end = 1; s->max_queue = 50; s->io_prot = 1;
    if ((st = tcp_connect(s, timeout))) { free(s); return st; }
    ViSession h = add(s);
    if (!h) { close(s->fd); free(s); return VI_ERROR_SYSTEM_ERROR; }
    if (mode & (VI_EXCLUSIVE_LOCK | VI_SHARED_LOCK)) {
        char key[VI_FIND_BUFLEN];
        st = viLock(h, (mode & VI_EXCLUSIVE_LOCK) ? VI_EXCLUSIVE_LOCK : VI_SHARED_LOCK, timeout, NULL, key);
        if (st < 0) { table[h - HANDLE_BASE] = NULL; close(s->fd); free(s); return st; }
    }
    *vi = h;
    return VI_SUCCESS;
}

static void free_obj(ViObject h)
{
    obj *o = table[h - HANDLE_BASE];
    table[h - HANDLE_BASE] = NULL;
    if (o->kind == OBJ_SESSION) {
        if (o->fd >= 0) close(o->fd);
        for (int i = 0; i < o->qlen; i++) { obj *e = get(o->queue[i], OBJ_EVENT); if (e) { table[o->queue[i] - HANDLE_BASE] = NULL; free(e); } }
    }
    free(o);
}

EXPORT ViStatus viClose(ViObject h)
{
    pthread_mutex_lock(&tlock);
    obj *o = get(h, OBJ_FREE);
    if (!o) { pthread_mutex_unlock(&tlock); return VI_ERROR_INV_OBJECT; }
    if (o->kind == OBJ_SESSION) {
        /* pending asynchronous jobs of the session end with VI_ERROR_ABORT */
        for (job *j = jobs; j; j = j->next) if (j->vi == h) j->abort = 1;
        while (1) { int busy = 0; for (job *j = jobs; j; j = j->next) if (j->vi == h) busy = 1; if (!busy) break; pthread_cond_wait(&tcond, &tlock); }
    }
    if (o->kind == OBJ_RM)
        for (int i = 0; i < MAX_OBJ; i++)
            if (table[i] && table[i]->kind == OBJ_SESSION && table[i]->rm == h) { pthread_mutex_unlock(&tlock); viClose(HANDLE_BASE + i); pthread_mutex_lock(&tlock); }
    if (get(h, OBJ_FREE)) free_obj(h);
    pthread_mutex_unlock(&tlock);
    return VI_SUCCESS;
}

/* ---- attributes ---------------------------------------------------------------------------- */

static ViStatus put_str(void *dst, const char *s) { strncpy((char *)dst, s, VI_FIND_BUFLEN - 1); ((char *)dst)[VI_FIND_BUFLEN - 1] = 0; return VI_SUCCESS; }

EXPORT ViStatus viGetAttribute(ViObject h, ViAttr attr, void *v)
{
    obj *o = get(h, OBJ_FREE);
    if (!o) return VI_ERROR_INV_OBJECT;
    if (!v) return VI_ERROR_NSUP_ATTR;
    if (o->kind == OBJ_EVENT) {
        switch (attr) {
        case VI_ATTR_EVENT_TYPE: *(ViUInt32 *)v = o->ev_type; return VI_SUCCESS;
        case VI_ATTR_STATUS: *(ViInt32 *)v = o->ev_status; return VI_SUCCESS;
        case VI_ATTR_JOB_ID: *(ViUInt32 *)v = o->ev_job; return VI_SUCCESS;
        case VI_ATTR_RET_COUNT_32: *(ViUInt32 *)v = (ViUInt32)o->ev_count; return VI_SUCCESS;
        case VI_ATTR_RET_COUNT_64: *(ViUInt64 *)v = o->ev_count; return VI_SUCCESS;
        case VI_ATTR_BUFFER: *(void **)v = o->ev_buf; return VI_SUCCESS;
        case VI_ATTR_OPER_NAME: return put_str(v, o->ev_oper);
        }
        return VI_ERROR_NSUP_ATTR;
    }
    if (o->kind == OBJ_RM) {
        switch (attr) {
        case VI_ATTR_RSRC_NAME: return put_str(v, "::INSTR0");
        case VI_ATTR_RSRC_MANF_NAME: return put_str(v, "VISA stand-in");
        case VI_ATTR_RSRC_MANF_ID: *(ViUInt16 *)v = 0x0FFF; return VI_SUCCESS;
        case VI_ATTR_RSRC_IMPL_VERSION: *(ViUInt32 *)v = 0x00100000; return VI_SUCCESS;
        case VI_ATTR_RSRC_SPEC_VERSION: *(ViUInt32 *)v = 0x00500800; return VI_SUCCESS;
        case VI_ATTR_TMO_VALUE: *(ViUInt32 *)v = VI_TMO_INFINITE; return VI_SUCCESS;
        case VI_ATTR_RSRC_LOCK_STATE: *(ViUInt32 *)v = VI_NO_LOCK; return VI_SUCCESS;
        }
        return VI_ERROR_NSUP_ATTR;
    }
    switch (attr) {
    case VI_ATTR_RSRC_CLASS: return put_str(v, o->cls);
    case VI_ATTR_RSRC_NAME: return put_str(v, o->name);
    case VI_ATTR_RSRC_MANF_NAME: return put_str(v, "VISA stand-in");
    case VI_ATTR_RSRC_MANF_ID: *(ViUInt16 *)v = 0x0FFF; return VI_SUCCESS;
    case VI_ATTR_RSRC_IMPL_VERSION: *(ViUInt32 *)v = 0x00100000; return VI_SUCCESS;
    case VI_ATTR_RSRC_SPEC_VERSION: *(ViUInt32 *)v = 0x00500800; return VI_SUCCESS;
    case VI_ATTR_RSRC_LOCK_STATE: *(ViUInt32 *)v = o->lock_excl ? VI_EXCLUSIVE_LOCK : o->lock_shared ? VI_SHARED_LOCK : VI_NO_LOCK; return VI_SUCCESS;
    case VI_ATTR_MAX_QUEUE_LENGTH: *(ViUInt32 *)v = o->max_queue; return VI_SUCCESS;
    case VI_ATTR_USER_DATA_32: *(ViUInt32 *)v = o->user_data; return VI_SUCCESS;
    case VI_ATTR_SEND_END_EN: *(ViBoolean *)v = o->send_end; return VI_SUCCESS;
    case VI_ATTR_TERMCHAR: *(ViUInt8 *)v = o->termchar; return VI_SUCCESS;
    case VI_ATTR_TERMCHAR_EN: *(ViBoolean *)v = o->termchar_en; return VI_SUCCESS;
    case VI_ATTR_TMO_VALUE: *(ViUInt32 *)v = o->tmo; return VI_SUCCESS;
    case VI_ATTR_IO_PROT: *(ViUInt16 *)v = o->io_prot; return VI_SUCCESS;
    case VI_ATTR_INTF_TYPE: *(ViUInt16 *)v = (ViUInt16)o->intf; return VI_SUCCESS;
    case VI_ATTR_INTF_NUM: *(ViUInt16 *)v = (ViUInt16)o->intfnum; return VI_SUCCESS;
    case VI_ATTR_INTF_INST_NAME: { char b[64]; snprintf(b, sizeof(b), "TCPIP%d (LAN)", o->intfnum); return put_str(v, b); }
    case VI_ATTR_TCPIP_ADDR: return put_str(v, o->addr);
    case VI_ATTR_TCPIP_HOSTNAME: return put_str(v, o->host);
    case VI_ATTR_TCPIP_PORT: *(ViUInt16 *)v = (ViUInt16)o->port; return VI_SUCCESS;
    case VI_ATTR_TCPIP_DEVICE_NAME: if (o->socket_class) break; return put_str(v, o->device);
    case VI_ATTR_TCPIP_NODELAY: *(ViBoolean *)v = o->nodelay; return VI_SUCCESS;
    case VI_ATTR_TCPIP_KEEPALIVE: *(ViBoolean *)v = o->keepalive; return VI_SUCCESS;
    case VI_ATTR_TCPIP_IS_HISLIP: if (o->socket_class) break; *(ViBoolean *)v = 0; return VI_SUCCESS;
    case VI_ATTR_VENDOR_EXPORT: *(ViBoolean *)v = o->export_en; return VI_SUCCESS;
    case VI_ATTR_VENDOR_WAITLOCK: *(ViBoolean *)v = o->waitlock; return VI_SUCCESS;
    }
    return VI_ERROR_NSUP_ATTR;
}

EXPORT ViStatus viSetAttribute(ViObject h, ViAttr attr, ViAttrState v)
{
    obj *o = get(h, OBJ_FREE);
    if (!o) return VI_ERROR_INV_OBJECT;
    if (o->kind != OBJ_SESSION) return o->kind == OBJ_RM && attr == VI_ATTR_TMO_VALUE ? VI_SUCCESS : VI_ERROR_ATTR_READONLY;
    switch (attr) {
    case VI_ATTR_MAX_QUEUE_LENGTH: o->max_queue = (ViUInt32)v; return VI_SUCCESS;
    case VI_ATTR_USER_DATA_32: o->user_data = (ViUInt32)v; return VI_SUCCESS;
    case VI_ATTR_SEND_END_EN: o->send_end = v != 0; return VI_SUCCESS;
    case VI_ATTR_TERMCHAR: o->termchar = (ViUInt8)v; return VI_SUCCESS;
    case VI_ATTR_TERMCHAR_EN: o->termchar_en = v != 0; return VI_SUCCESS;
    case VI_ATTR_TMO_VALUE: o->tmo = (ViUInt32)v; return VI_SUCCESS;
    case VI_ATTR_IO_PROT: o->io_prot = (ViUInt16)v; return VI_SUCCESS;
    case VI_ATTR_TCPIP_NODELAY: case VI_ATTR_TCPIP_KEEPALIVE: {
        int on = v != 0;
        if (!o->socket_class) break;
        if (attr == VI_ATTR_TCPIP_NODELAY) { o->nodelay = on; setsockopt(o->fd, IPPROTO_TCP, TCP_NODELAY, &on, sizeof(on)); }
        else { o->keepalive = on; setsockopt(o->fd, SOL_SOCKET, SO_KEEPALIVE, &on, sizeof(on)); }
        return VI_SUCCESS; }
    case VI_ATTR_VENDOR_EXPORT: o->export_en = v != 0; return VI_SUCCESS;
    case VI_ATTR_VENDOR_WAITLOCK: o->waitlock = v != 0; return VI_SUCCESS;
    case VI_ATTR_RSRC_CLASS: case VI_ATTR_RSRC_NAME: case VI_ATTR_RSRC_MANF_NAME: case VI_ATTR_RSRC_MANF_ID:
    case VI_ATTR_RSRC_IMPL_VERSION: case VI_ATTR_RSRC_SPEC_VERSION: case VI_ATTR_RSRC_LOCK_STATE: case VI_ATTR_INTF_TYPE:
    case VI_ATTR_INTF_NUM: case VI_ATTR_INTF_INST_NAME: case VI_ATTR_TCPIP_ADDR: case VI_ATTR_TCPIP_HOSTNAME:
    case VI_ATTR_TCPIP_PORT: case VI_ATTR_TCPIP_DEVICE_NAME: case VI_ATTR_TCPIP_IS_HISLIP:
        return VI_ERROR_ATTR_READONLY;
    }
    return VI_ERROR_NSUP_ATTR;
}

/* ---- status text ----------------------------------------------------------------------------- */

EXPORT ViStatus viStatusDesc(ViObject h, ViStatus status, char *desc)
{
    static const struct { ViStatus st; const char *text; } texts[] = {
        {VI_SUCCESS, "Operation completed successfully."},
        {VI_SUCCESS_TERM_CHAR, "The specified termination character was read."},
        {VI_SUCCESS_MAX_CNT, "The number of bytes read is equal to the input count."},
        {VI_SUCCESS_SYNC, "Asynchronous operation request was actually performed synchronously."},
        {VI_ERROR_SYSTEM_ERROR, "Unknown system error (miscellaneous error)."},
        {VI_ERROR_INV_OBJECT, "The given session or object reference is invalid."},
        {VI_ERROR_RSRC_LOCKED, "Specified type of lock cannot be obtained, or specified operation cannot be performed, because the resource is locked."},
        {VI_ERROR_INV_EXPR, "Invalid expression specified for search."},
        {VI_ERROR_RSRC_NFOUND, "Insufficient location information or the device or resource is not present in the system."},
        {VI_ERROR_INV_RSRC_NAME, "Invalid resource reference specified. Parsing error."},
        {VI_ERROR_INV_ACC_MODE, "Invalid access mode."},
        {VI_ERROR_TMO, "Timeout expired before operation completed."},
        {VI_ERROR_NSUP_ATTR, "The specified attribute is not defined or supported by the referenced session, event, or find list."},
        {VI_ERROR_ATTR_READONLY, "The specified attribute is read-only."},
        {VI_ERROR_INV_LOCK_TYPE, "The specified type of lock is not supported by this resource."},
        {VI_ERROR_INV_ACCESS_KEY, "The access key to the resource associated with this session is invalid."},
        {VI_ERROR_INV_EVENT, "Specified event type is not supported by the resource."},
        {VI_ERROR_INV_MECH, "Invalid mechanism specified."},
        {VI_ERROR_HNDLR_NINSTALLED, "A handler is not currently installed for the specified event."},
        {VI_ERROR_INV_HNDLR_REF, "The given handler reference is invalid."},
        {VI_ERROR_NENABLED, "The session must be enabled for events of the specified type in order to receive them."},
        {VI_ERROR_ABORT, "The operation was aborted."},
        {VI_ERROR_INV_PROT, "The protocol specified is invalid."},
        {VI_ERROR_WINDOW_NMAPPED, "The specified session is not currently mapped."},
        {VI_ERROR_NSUP_OPER, "The given session or object reference does not support this operation."},
        {VI_ERROR_INV_JOB_ID, "Specified job identifier is invalid."},
        {VI_ERROR_SESN_NLOCKED, "The current session did not have any lock on the resource."},
        {VI_ERROR_CONN_LOST, "The connection for the given session has been lost."} };
    if (!desc) return VI_ERROR_INV_OBJECT;
    for (size_t i = 0; i < sizeof(texts) / sizeof(texts[0]); i++)
        if (texts[i].st == status) { strcpy(desc, texts[i].text); return VI_SUCCESS; }
    snprintf(desc, VI_FIND_BUFLEN, "Unknown status code 0x%08X.", (unsigned)status);
    return VI_SUCCESS;
}

/* ---- message-based I/O ---------------------------------------------------------------------- */

/* Waits until the socket is readable, in slices so an abort flag is noticed. */
static ViStatus wait_readable(obj *s, long long deadline, volatile int *abort)
{
    while (1) {
        if (abort && *abort) return VI_ERROR_ABORT;
        long long left = deadline < 0 ? 50 : deadline - now_ms();
        if (left <= 0) return VI_ERROR_TMO;
        struct pollfd pf = { s->fd, POLLIN, 0 };
        int r = poll(&pf, 1, left > 50 ? 50 : (int)left);
        if (r > 0) return VI_SUCCESS;
        if (r < 0 && errno != EINTR) return VI_ERROR_CONN_LOST;
    }
}

static ViStatus do_read(obj *s, unsigned char *buf, ViUInt32 cnt, ViUInt32 *ret, volatile int *abort)
{
    long long deadline = s->tmo == VI_TMO_INFINITE ? -1 : now_ms() + s->tmo;
    ViUInt32 n = 0;
    ViStatus st = VI_SUCCESS;
    while (1) {
        /* hand out buffered bytes first, stopping at a termination character or END */
        while (s->rlen > 0 && n < cnt) {
            unsigned char c = s->rbuf[0];
            memmove(s->rbuf, s->rbuf + 1, --s->rlen);
            buf[n++] = c;
            if (s->termchar_en && c == s->termchar) { st = VI_SUCCESS_TERM_CHAR; goto done; }
            if (!s->socket_class && c == '\n') { st = VI_SUCCESS; goto done; }
        }
        if (n >= cnt) { st = VI_SUCCESS_MAX_CNT; goto done; }
        if ((st = wait_readable(s, deadline, abort))) goto done;
        ssize_t r = recv(s->fd, s->rbuf, sizeof(s->rbuf), 0);
        if (r <= 0) { st = n ? VI_SUCCESS : VI_ERROR_CONN_LOST; goto done; }
        s->rlen = (size_t)r;
    }
done:
    if (ret) *ret = n;
    return st;
}

static ViStatus do_write(obj *s, const unsigned char *buf, ViUInt32 cnt, ViUInt32 *ret)
{
    ViUInt32 n = 0;
    while (n < cnt) {
        ssize_t w = send(s->fd, buf + n, cnt - n, MSG_NOSIGNAL);
        if (w <= 0) { if (ret) *ret = n; return VI_ERROR_CONN_LOST; }
        n += (ViUInt32)w;
    }
    /* An INSTR message ends with END; on this line-based transport END is a newline. */
    if (!s->socket_class && s->send_end && (cnt == 0 || buf[cnt - 1] != '\n'))
        if (send(s->fd, "\n", 1, MSG_NOSIGNAL) != 1) { if (ret) *ret = n; return VI_ERROR_CONN_LOST; }
    if (ret) *ret = n;
    return VI_SUCCESS;
}

EXPORT ViStatus viRead(ViSession vi, unsigned char *buf, ViUInt32 cnt, ViUInt32 *retCnt)
{
    obj *s = get(vi, OBJ_SESSION);
    if (!s) return VI_ERROR_INV_OBJECT;
    pthread_mutex_lock(&s->io);
    ViStatus st = do_read(s, buf, cnt, retCnt, NULL);
    pthread_mutex_unlock(&s->io);
    return st;
}

EXPORT ViStatus viWrite(ViSession vi, const unsigned char *buf, ViUInt32 cnt, ViUInt32 *retCnt)
{
    obj *s = get(vi, OBJ_SESSION);
    if (!s) return VI_ERROR_INV_OBJECT;
    pthread_mutex_lock(&s->io);
    ViStatus st = do_write(s, buf, cnt, retCnt);
    pthread_mutex_unlock(&s->io);
    return st;
}

/* Formatted write: the formatted text goes out as one message (this stand-in keeps no formatted I/O buffer). */
EXPORT ViStatus viPrintf(ViSession vi, const char *writeFmt, ...)
{
    obj *s = get(vi, OBJ_SESSION);
    if (!s) return VI_ERROR_INV_OBJECT;
    char text[4096];
    va_list args;
    va_start(args, writeFmt);
    int n = vsnprintf(text, sizeof(text), writeFmt ? writeFmt : "", args);
    va_end(args);
    if (n < 0) return VI_ERROR_SYSTEM_ERROR;
    pthread_mutex_lock(&s->io);
    ViStatus st = do_write(s, (const unsigned char *)text, (ViUInt32)(n < (int)sizeof(text) ? n : (int)sizeof(text) - 1), NULL);
    pthread_mutex_unlock(&s->io);
    return st;
}

/* Sends a IEEE 488.2 common command and, for a query, reads the reply line. */
static ViStatus command(ViSession vi, const char *cmd, char *reply, size_t len)
{
    obj *s = get(vi, OBJ_SESSION);
    if (!s) return VI_ERROR_INV_OBJECT;
    pthread_mutex_lock(&s->io);
    ViUInt32 n = 0;
    ViStatus st = do_write(s, (const unsigned char *)cmd, (ViUInt32)strlen(cmd), NULL);
    if (!st && reply) {
        ViBoolean en = s->termchar_en; ViUInt8 tc = s->termchar;
        s->termchar_en = 1; s->termchar = '\n';
        st = do_read(s, (unsigned char *)reply, (ViUInt32)len - 1, &n, NULL);
        s->termchar_en = en; s->termchar = tc;
        reply[n] = 0;
        if (st > 0) st = VI_SUCCESS;
    }
    pthread_mutex_unlock(&s->io);
    return st;
}

EXPORT ViStatus viReadSTB(ViSession vi, ViUInt16 *status)
{
    char reply[64];
    ViStatus st = command(vi, "*STB?\n", reply, sizeof(reply));
    if (!st && status) *status = (ViUInt16)atoi(reply);
    return st;
}

EXPORT ViStatus viClear(ViSession vi)
{
    obj *s = get(vi, OBJ_SESSION);
    if (!s) return VI_ERROR_INV_OBJECT;
    pthread_mutex_lock(&s->io);
    s->rlen = 0;
    pthread_mutex_unlock(&s->io);
    return command(vi, "*CLS\n", NULL, 0);
}

EXPORT ViStatus viAssertTrigger(ViSession vi, ViUInt16 protocol)
{
    if (!get(vi, OBJ_SESSION)) return VI_ERROR_INV_OBJECT;
    if (protocol != 0) return VI_ERROR_INV_PROT;
    return command(vi, "*TRG\n", NULL, 0);
}

EXPORT ViStatus viFlush(ViSession vi, ViUInt16 mask)
{
    obj *s = get(vi, OBJ_SESSION);
    if (!s) return VI_ERROR_INV_OBJECT;
    pthread_mutex_lock(&s->io);
    if (mask & (VI_READ_BUF | VI_READ_BUF_DISCARD | VI_IO_IN_BUF | VI_IO_IN_BUF_DISCARD)) s->rlen = 0;
    pthread_mutex_unlock(&s->io);
    return VI_SUCCESS;
}

EXPORT ViStatus viSetBuf(ViSession vi, ViUInt16 mask, ViUInt32 size)
{
    return get(vi, OBJ_SESSION) ? VI_SUCCESS : VI_ERROR_INV_OBJECT;
}

/* ---- locking ---------------------------------------------------------------------------------- */

static int locked_by_other(obj *s, int excl_only, const char *key)
{
    for (int i = 0; i < MAX_OBJ; i++) {
        obj *o = table[i];
        if (!o || o == s || o->kind != OBJ_SESSION || strcmp(o->name, s->name)) continue;
        if (o->lock_excl) return 1;
        if (!excl_only && o->lock_shared && (!key || strcmp(key, o->lock_key))) return 1;
    }
    return 0;
}

EXPORT ViStatus viLock(ViSession vi, ViAccessMode lockType, ViUInt32 timeout, ViConstRsrc requestedKey, char *accessKey)
{
    obj *s = get(vi, OBJ_SESSION);
    if (!s) return VI_ERROR_INV_OBJECT;
    if (lockType != VI_EXCLUSIVE_LOCK && lockType != VI_SHARED_LOCK) return VI_ERROR_INV_LOCK_TYPE;
    long long deadline = timeout == VI_TMO_INFINITE ? -1 : now_ms() + timeout;
    static unsigned keyno;
    pthread_mutex_lock(&tlock);
    while (lockType == VI_EXCLUSIVE_LOCK ? locked_by_other(s, 0, NULL)
                                         : locked_by_other(s, !requestedKey || !*requestedKey || s->lock_shared == 0, requestedKey && *requestedKey ? requestedKey : NULL)) {
        pthread_mutex_unlock(&tlock);
        if (deadline >= 0 && now_ms() >= deadline) return VI_ERROR_RSRC_LOCKED;
        usleep(5000);
        pthread_mutex_lock(&tlock);
    }
    ViStatus st = VI_SUCCESS;
    if (lockType == VI_EXCLUSIVE_LOCK) { if (s->lock_excl++) st = VI_SUCCESS_NESTED_EXCLUSIVE; }
    else {
        if (s->lock_shared++) st = VI_SUCCESS_NESTED_SHARED;
        else if (requestedKey && *requestedKey) snprintf(s->lock_key, sizeof(s->lock_key), "%s", requestedKey);
        else snprintf(s->lock_key, sizeof(s->lock_key), "stand-in-key-%u", ++keyno);
        if (accessKey) strcpy(accessKey, s->lock_key);
    }
    pthread_mutex_unlock(&tlock);
    return st;
}

EXPORT ViStatus viUnlock(ViSession vi)
{
    obj *s = get(vi, OBJ_SESSION);
    if (!s) return VI_ERROR_INV_OBJECT;
    pthread_mutex_lock(&tlock);
    ViStatus st = VI_SUCCESS;
    if (s->lock_excl) s->lock_excl--;
    else if (s->lock_shared) { if (!--s->lock_shared) s->lock_key[0] = 0; }
    else st = VI_ERROR_SESN_NLOCKED;
    pthread_mutex_unlock(&tlock);
    return st;
}

/* ---- events and asynchronous I/O ---------------------------------------------------------------- */

static int kind_of(ViEventType t) { return t == VI_EVENT_IO_COMPLETION ? 0 : 1; }

static unsigned *mech_slot(obj *s, ViEventType t)
{
    if (t == VI_EVENT_IO_COMPLETION) return s->enabled_io;
    if (t == VI_EVENT_SERVICE_REQ && !s->socket_class) return s->enabled_srq;
    return NULL;
}

EXPORT ViStatus viEnableEvent(ViSession vi, ViEventType t, ViUInt16 mech, ViEventFilter ctx)
{
    obj *s = get(vi, OBJ_SESSION);
    if (!s) return VI_ERROR_INV_OBJECT;
    unsigned *m = mech_slot(s, t);
    if (!m) return VI_ERROR_INV_EVENT;
    if (mech != VI_QUEUE && mech != VI_HNDLR && mech != VI_SUSPEND_HNDLR) return VI_ERROR_INV_MECH;
    if (mech != VI_QUEUE && !s->hndlr[kind_of(t)]) return VI_ERROR_HNDLR_NINSTALLED;
    pthread_mutex_lock(&tlock);
    unsigned *slot = &m[mech == VI_QUEUE ? 0 : 1];
    ViStatus st = *slot ? VI_SUCCESS_EVENT_EN : VI_SUCCESS;
    *slot = mech;
    pthread_mutex_unlock(&tlock);
    return st;
}

EXPORT ViStatus viDisableEvent(ViSession vi, ViEventType t, ViUInt16 mech)
{
    obj *s = get(vi, OBJ_SESSION);
    if (!s) return VI_ERROR_INV_OBJECT;
    unsigned *ms[2] = { s->enabled_io, s->enabled_srq };
    if (t != VI_ALL_ENABLED_EVENTS) { if (!(ms[0] = mech_slot(s, t))) return VI_ERROR_INV_EVENT; ms[1] = NULL; }
    int was = 0;
    pthread_mutex_lock(&tlock);
    for (int i = 0; i < 2; i++) if (ms[i]) {
        if (mech & VI_QUEUE) { was |= ms[i][0] != 0; ms[i][0] = 0; }
        if (mech & (VI_HNDLR | VI_SUSPEND_HNDLR)) { was |= ms[i][1] != 0; ms[i][1] = 0; }
    }
    pthread_mutex_unlock(&tlock);
    return was ? VI_SUCCESS : VI_SUCCESS_EVENT_DIS;
}

EXPORT ViStatus viDiscardEvents(ViSession vi, ViEventType t, ViUInt16 mech)
{
    obj *s = get(vi, OBJ_SESSION);
    if (!s) return VI_ERROR_INV_OBJECT;
    if (t != VI_ALL_ENABLED_EVENTS && !mech_slot(s, t)) return VI_ERROR_INV_EVENT;
    pthread_mutex_lock(&tlock);
    int k = 0;
    for (int i = 0; i < s->qlen; i++) {
        obj *e = get(s->queue[i], OBJ_EVENT);
        if (e && (t == VI_ALL_ENABLED_EVENTS || e->ev_type == t) && (mech & VI_QUEUE)) free_obj(s->queue[i]);
        else s->queue[k++] = s->queue[i];
    }
    s->qlen = k;
    pthread_mutex_unlock(&tlock);
    return VI_SUCCESS_QUEUE_EMPTY;
}

EXPORT ViStatus viWaitOnEvent(ViSession vi, ViEventType t, ViUInt32 timeout, ViEventType *outType, ViEvent *outCtx)
{
    obj *s = get(vi, OBJ_SESSION);
    if (!s) return VI_ERROR_INV_OBJECT;
    if (t != VI_ALL_ENABLED_EVENTS) {
        unsigned *m = mech_slot(s, t);
        if (!m) return VI_ERROR_INV_EVENT;
        if (!m[0]) return VI_ERROR_NENABLED;
    }
    long long deadline = timeout == VI_TMO_INFINITE ? -1 : now_ms() + timeout;
    pthread_mutex_lock(&tlock);
    while (1) {
        for (int i = 0; i < s->qlen; i++) {
            obj *e = get(s->queue[i], OBJ_EVENT);
            if (e && (t == VI_ALL_ENABLED_EVENTS || e->ev_type == t)) {
                ViEvent ev = s->queue[i];
                memmove(s->queue + i, s->queue + i + 1, (--s->qlen - i) * sizeof(ViEvent));
                if (outType) *outType = e->ev_type;
                if (outCtx) *outCtx = ev; else free_obj(ev);
                ViStatus st = s->qlen ? VI_SUCCESS_QUEUE_NEMPTY : VI_SUCCESS;
                pthread_mutex_unlock(&tlock);
                return st;
            }
        }
        if (deadline >= 0 && now_ms() >= deadline) break;
        struct timespec ts; clock_gettime(CLOCK_REALTIME, &ts);
        ts.tv_nsec += 20 * 1000000; if (ts.tv_nsec >= 1000000000) { ts.tv_sec++; ts.tv_nsec -= 1000000000; }
        pthread_cond_timedwait(&tcond, &tlock, &ts);
        if (!get(vi, OBJ_SESSION)) { pthread_mutex_unlock(&tlock); return VI_ERROR_INV_OBJECT; }
    }
    pthread_mutex_unlock(&tlock);
    return VI_ERROR_TMO;
}

EXPORT ViStatus viInstallHandler(ViSession vi, ViEventType t, ViHndlr handler, ViAddr userHandle)
{
    obj *s = get(vi, OBJ_SESSION);
    if (!s) return VI_ERROR_INV_OBJECT;
    if (!mech_slot(s, t)) return VI_ERROR_INV_EVENT;
    if (!handler) return VI_ERROR_INV_HNDLR_REF;
    pthread_mutex_lock(&tlock);
    s->hndlr[kind_of(t)] = handler; s->hndlr_user[kind_of(t)] = userHandle;
    pthread_mutex_unlock(&tlock);
    return VI_SUCCESS;
}

EXPORT ViStatus viUninstallHandler(ViSession vi, ViEventType t, ViHndlr handler, ViAddr userHandle)
{
    obj *s = get(vi, OBJ_SESSION);
    if (!s) return VI_ERROR_INV_OBJECT;
    if (!mech_slot(s, t)) return VI_ERROR_INV_EVENT;
    pthread_mutex_lock(&tlock);
    int k = kind_of(t);
    ViStatus st = (handler && s->hndlr[k] != handler) ? VI_ERROR_INV_HNDLR_REF : VI_SUCCESS;
    if (!st) { s->hndlr[k] = NULL; s->hndlr_user[k] = NULL; }
    pthread_mutex_unlock(&tlock);
    return st;
}

static void *job_thread(void *arg)
{
    job *j = arg;
    ViUInt32 n = 0;
    obj *s = get(j->vi, OBJ_SESSION);
    pthread_mutex_lock(&s->io);
    ViStatus st = j->abort ? VI_ERROR_ABORT : j->write ? do_write(s, j->buf, j->cnt, &n) : do_read(s, j->buf, j->cnt, &n, &j->abort);
    pthread_mutex_unlock(&s->io);
    if (j->abort) st = VI_ERROR_ABORT;
    obj *e = new_obj(OBJ_EVENT);
    e->ev_type = VI_EVENT_IO_COMPLETION; e->ev_status = st; e->ev_job = j->id; e->ev_count = n; e->ev_buf = j->buf;
    strcpy(e->ev_oper, j->write ? "viWriteAsync" : "viReadAsync");
    ViEvent ev = add(e);
    pthread_mutex_lock(&tlock);
    unsigned queued = s->enabled_io[0], handled = s->enabled_io[1] == VI_HNDLR;
    ViHndlr h = s->hndlr[0]; ViAddr user = s->hndlr_user[0];
    if (queued && s->qlen < (int)s->max_queue && s->qlen < MAX_QUEUE) s->queue[s->qlen++] = ev;
    pthread_mutex_unlock(&tlock);
    if (handled && h) h(j->vi, VI_EVENT_IO_COMPLETION, ev, user);
    pthread_mutex_lock(&tlock);
    if (!queued) free_obj(ev);
    job **pp = &jobs;
    while (*pp != j) pp = &(*pp)->next;
    *pp = j->next;
    pthread_cond_broadcast(&tcond);
    pthread_mutex_unlock(&tlock);
    free(j);
    return NULL;
}

static ViStatus start_job(ViSession vi, unsigned char *buf, ViUInt32 cnt, ViJobId *jobId, int write)
{
    if (!get(vi, OBJ_SESSION)) return VI_ERROR_INV_OBJECT;
    job *j = calloc(1, sizeof(job));
    j->vi = vi; j->buf = buf; j->cnt = cnt; j->write = write;
    pthread_mutex_lock(&tlock);
    j->id = next_job++;
    j->next = jobs; jobs = j;
    if (jobId) *jobId = j->id;
    pthread_t t;
    int r = pthread_create(&t, NULL, job_thread, j);
    if (!r) pthread_detach(t); else { jobs = j->next; free(j); }
    pthread_mutex_unlock(&tlock);
    return r ? VI_ERROR_SYSTEM_ERROR : VI_SUCCESS;
}

EXPORT ViStatus viReadAsync(ViSession vi, unsigned char *buf, ViUInt32 cnt, ViJobId *jobId) { return start_job(vi, buf, cnt, jobId, 0); }
EXPORT ViStatus viWriteAsync(ViSession vi, const unsigned char *buf, ViUInt32 cnt, ViJobId *jobId) { return start_job(vi, (unsigned char *)buf, cnt, jobId, 1); }

EXPORT ViStatus viTerminate(ViObject vi, ViUInt16 degree, ViJobId jobId)
{
    if (!get(vi, OBJ_SESSION)) return VI_ERROR_INV_OBJECT;
    ViStatus st = VI_ERROR_INV_JOB_ID;
    pthread_mutex_lock(&tlock);
    for (job *j = jobs; j; j = j->next) if (j->vi == vi && j->id == jobId) { j->abort = 1; st = VI_SUCCESS; }
    pthread_mutex_unlock(&tlock);
    return st;
}

/* ---- operations that need GPIB, VXI, PXI or USB hardware: none is present --------------------------- */

#define NSUP(decl) EXPORT ViStatus decl { return VI_ERROR_NSUP_OPER; }
NSUP(viGpibCommand(ViSession vi, const unsigned char *cmd, ViUInt32 cnt, ViUInt32 *retCnt))
NSUP(viGpibControlATN(ViSession vi, ViUInt16 mode))
NSUP(viGpibControlREN(ViSession vi, ViUInt16 mode))
NSUP(viGpibPassControl(ViSession vi, ViUInt16 primAddr, ViUInt16 secAddr))
NSUP(viGpibSendIFC(ViSession vi))
NSUP(viIn8Ex(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViUInt8 *val))
NSUP(viIn16Ex(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViUInt16 *val))
NSUP(viIn32Ex(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViUInt32 *val))
NSUP(viIn64Ex(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViUInt64 *val))
NSUP(viOut8Ex(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViUInt8 val))
NSUP(viOut16Ex(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViUInt16 val))
NSUP(viOut32Ex(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViUInt32 val))
NSUP(viOut64Ex(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViUInt64 val))
NSUP(viMoveIn8Ex(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViBusSize length, ViUInt8 *buf))
NSUP(viMoveIn16Ex(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViBusSize length, ViUInt16 *buf))
NSUP(viMoveIn32Ex(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViBusSize length, ViUInt32 *buf))
NSUP(viMoveIn64Ex(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViBusSize length, ViUInt64 *buf))
NSUP(viMoveOut8Ex(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViBusSize length, const ViUInt8 *buf))
NSUP(viMoveOut16Ex(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViBusSize length, const ViUInt16 *buf))
NSUP(viMoveOut32Ex(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViBusSize length, const ViUInt32 *buf))
NSUP(viMoveOut64Ex(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViBusSize length, const ViUInt64 *buf))
NSUP(viMoveEx(ViSession vi, ViUInt16 srcSpace, ViBusAddress64 srcOffset, ViUInt16 srcWidth, ViUInt16 destSpace,
              ViBusAddress64 destOffset, ViUInt16 destWidth, ViBusSize srcLength))
NSUP(viMapAddressEx(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViBusSize size, ViBoolean access, ViAddr suggested, ViAddr *address))
NSUP(viMemAllocEx(ViSession vi, ViBusSize size, ViBusAddress64 *offset))
NSUP(viMemFreeEx(ViSession vi, ViBusAddress64 offset))
NSUP(viMapTrigger(ViSession vi, ViInt16 trigSrc, ViInt16 trigDest, ViUInt16 mode))
NSUP(viUnmapTrigger(ViSession vi, ViInt16 trigSrc, ViInt16 trigDest))
NSUP(viPxiReserveTriggers(ViSession vi, ViInt16 cnt, const ViInt16 *trigBuses, const ViInt16 *trigLines, ViInt16 *failureIndex))
NSUP(viAssertIntrSignal(ViSession vi, ViInt16 mode, ViUInt32 statusID))
NSUP(viAssertUtilSignal(ViSession vi, ViUInt16 line))
NSUP(viVxiCommandQuery(ViSession vi, ViUInt16 mode, ViUInt32 cmd, ViUInt32 *response))
NSUP(viUsbControlIn(ViSession vi, ViInt16 bmRequestType, ViInt16 bRequest, ViUInt16 wValue, ViUInt16 wIndex, ViUInt16 wLength, ViUInt8 *buf, ViUInt16 *retCnt))
NSUP(viUsbControlOut(ViSession vi, ViInt16 bmRequestType, ViInt16 bRequest, ViUInt16 wValue, ViUInt16 wIndex, ViUInt16 wLength, const ViUInt8 *buf))

EXPORT ViStatus viUnmapAddress(ViSession vi) { return get(vi, OBJ_SESSION) ? VI_ERROR_WINDOW_NMAPPED : VI_ERROR_INV_OBJECT; }
/* No window can be mapped, so a peek reads nothing and a poke writes nothing. */
EXPORT void viPeek8(ViSession vi, ViAddr addr, ViUInt8 *val) { if (val) *val = 0; }
EXPORT void viPeek16(ViSession vi, ViAddr addr, ViUInt16 *val) { if (val) *val = 0; }
EXPORT void viPeek32(ViSession vi, ViAddr addr, ViUInt32 *val) { if (val) *val = 0; }
EXPORT void viPeek64(ViSession vi, ViAddr addr, ViUInt64 *val) { if (val) *val = 0; }
EXPORT void viPoke8(ViSession vi, ViAddr addr, ViUInt8 val) { }
EXPORT void viPoke16(ViSession vi, ViAddr addr, ViUInt16 val) { }
EXPORT void viPoke32(ViSession vi, ViAddr addr, ViUInt32 val) { }
EXPORT void viPoke64(ViSession vi, ViAddr addr, ViUInt64 val) { }
