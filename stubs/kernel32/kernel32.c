/*
 * Stand-in for the kernel32 functions ConnectionExpert.Native calls (kernel32.dll -> libkernel32stub.so, built with
 * loadlibrary.c for the PXI code):  gcc -shared -fPIC -O2 -o libkernel32stub.so stubs/kernel32/*.c -lpthread -ldl
 * Named events and mutexes live in this process only (Mono has no cross-process named objects).
 * Nothing here creates them on request; the objects a Windows host would already hold are listed in
 * the environment setting KERNEL32_STUB_EVENTS (names separated by ';', each created as a set,
 * manual-reset event). Unset, it holds the event of the running IO Libraries service,
 * Global\__AgilentIOLibrariesServiceIsRunning; set it empty to model a machine without that service.
 * CreateFileA opens device files: \\.\COMn is the serial port /dev/ttyS(n-1) and fails with
 * ERROR_FILE_NOT_FOUND when the port has no hardware behind it. GetPrivateProfileStringA reads INI files
 * (backslashes in the path are taken as '/'). GetSystemWow64Directory is $windir/SysWOW64 (for ConnectionExpert.Server.Components.VisaConflict). GetLastError returns
 * this thread's last error of these calls.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <unistd.h>
#include <termios.h>
#include <time.h>
#include <stdint.h>
#include <pthread.h>

#define EXPORT __attribute__((visibility("default")))
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_OWNER 288
#define WAIT_OBJECT_0 0u
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
#define MAX_OBJECTS 256
#define HANDLE_BASE 0x1000

enum kind { K_FREE, K_EVENT, K_MUTEX, K_FILE };

struct object {
    enum kind kind;
    char name[260];
    int refs;
    int manual_reset, signaled;  /* event */
    pthread_t owner; int count;  /* mutex */
    int fd;                      /* file */
};

static struct object objects[MAX_OBJECTS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
__thread unsigned last_error __attribute__((visibility("hidden")));
static int seeded;

static void *handle_of(int i) { return (void *)(intptr_t)(HANDLE_BASE + i); }

static struct object *get(void *h)
{
    intptr_t i = (intptr_t)h - HANDLE_BASE;
    if (i < 0 || i >= MAX_OBJECTS || objects[i].kind == K_FREE) return NULL;
    return &objects[i];
}

static int new_object(enum kind kind, const char *name)
{
    for (int i = 0; i < MAX_OBJECTS; i++) {
        if (objects[i].kind != K_FREE) continue;
        memset(&objects[i], 0, sizeof objects[i]);
        objects[i].kind = kind;
        objects[i].refs = 1;
        objects[i].fd = -1;
        snprintf(objects[i].name, sizeof objects[i].name, "%s", name ? name : "");
        return i;
    }
    return -1;
}

/* Creates the preset events once (caller holds the lock). */
static void seed(void)
{
    if (seeded) return;
    seeded = 1;
    const char *list = getenv("KERNEL32_STUB_EVENTS");
    if (!list) list = "Global\\__AgilentIOLibrariesServiceIsRunning";
    char buf[4096];
    snprintf(buf, sizeof buf, "%s", list);
    for (char *save = NULL, *name = strtok_r(buf, ";", &save); name; name = strtok_r(NULL, ";", &save)) {
        int i = new_object(K_EVENT, name);
        if (i < 0) break;
        objects[i].manual_reset = 1;
        objects[i].signaled = 1;
    }
}

static void *open_named(enum kind kind, const char *name)
{
    void *h = NULL;
    pthread_mutex_lock(&lock);
    seed();
    for (int i = 0; name && i < MAX_OBJECTS; i++) {
        if (objects[i].kind == kind && strcmp(objects[i].name, name) == 0) {
            objects[i].refs++;
            h = handle_of(i);
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    last_error = h ? 0 : ERROR_FILE_NOT_FOUND;
    return h;
}

EXPORT void *OpenEventA(unsigned access, int inherit, const char *name) { (void)access; (void)inherit; return open_named(K_EVENT, name); }

EXPORT void *OpenMutexA(unsigned access, int inherit, const char *name) { (void)access; (void)inherit; return open_named(K_MUTEX, name); }

static int set_event(void *h, int value)
{
    pthread_mutex_lock(&lock);
    struct object *o = get(h);
    if (o && o->kind == K_EVENT) {
        o->signaled = value;
        pthread_cond_broadcast(&changed);
    }
    pthread_mutex_unlock(&lock);
    last_error = (o && o->kind == K_EVENT) ? 0 : ERROR_INVALID_HANDLE;
    return last_error == 0;
}

EXPORT int SetEvent(void *h) { return set_event(h, 1); }

EXPORT int ResetEvent(void *h) { return set_event(h, 0); }

EXPORT int ReleaseMutex(void *h)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    struct object *o = get(h);
    if (o && o->kind == K_MUTEX && o->count > 0 && pthread_equal(o->owner, pthread_self())) {
        if (--o->count == 0) pthread_cond_broadcast(&changed);
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    last_error = ok ? 0 : (o ? ERROR_NOT_OWNER : ERROR_INVALID_HANDLE);
    return ok;
}

/* Takes the object when it is signaled (caller holds the lock). */
static int try_take(struct object *o)
{
    if (o->kind == K_EVENT) {
        if (!o->signaled) return 0;
        if (!o->manual_reset) o->signaled = 0;
        return 1;
    }
    if (o->count == 0 || pthread_equal(o->owner, pthread_self())) {
        o->owner = pthread_self();
        o->count++;
        return 1;
    }
    return 0;
}

EXPORT unsigned WaitForSingleObject(void *h, int ms)
{
    struct timespec end;
    clock_gettime(CLOCK_REALTIME, &end);
    if (ms >= 0) {
        end.tv_sec += ms / 1000;
        end.tv_nsec += (long)(ms % 1000) * 1000000L;
        if (end.tv_nsec >= 1000000000L) { end.tv_sec++; end.tv_nsec -= 1000000000L; }
    }
    unsigned rc = WAIT_FAILED;
    pthread_mutex_lock(&lock);
    for (;;) {
        struct object *o = get(h);
        if (!o || (o->kind != K_EVENT && o->kind != K_MUTEX)) { last_error = ERROR_INVALID_HANDLE; break; }
        if (try_take(o)) { rc = WAIT_OBJECT_0; break; }
        if (ms == 0) { rc = WAIT_TIMEOUT; break; }
        int w = ms < 0 ? pthread_cond_wait(&changed, &lock) : pthread_cond_timedwait(&changed, &lock, &end);
        if (w == ETIMEDOUT) { rc = try_take(o) ? WAIT_OBJECT_0 : WAIT_TIMEOUT; break; }
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int CloseHandle(void *h)
{
    pthread_mutex_lock(&lock);
    struct object *o = get(h);
    if (o && --o->refs <= 0) {
        if (o->kind == K_FILE && o->fd >= 0) close(o->fd);
        o->kind = K_FREE;
    }
    pthread_mutex_unlock(&lock);
    last_error = o ? 0 : ERROR_INVALID_HANDLE;
    return o != NULL;
}

EXPORT void *CreateFileA(const char *name, unsigned access, unsigned share, void *security, unsigned disposition, unsigned flags, void *templ)
{
    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)templ;
    char path[512];
    int port;
    if (!name) { last_error = ERROR_FILE_NOT_FOUND; return INVALID_HANDLE_VALUE; }
    if (sscanf(name, "\\\\.\\COM%d", &port) == 1 && port >= 1)
        snprintf(path, sizeof path, "/dev/ttyS%d", port - 1);
    else {
        snprintf(path, sizeof path, "%s", name);
        for (char *p = path; *p; p++) if (*p == '\\') *p = '/';
    }
    int fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK);
    struct termios t;
    if (fd >= 0 && strncmp(path, "/dev/tty", 8) == 0 && tcgetattr(fd, &t) != 0) {
        close(fd);  /* a serial device node with no port behind it */
        fd = -1;
        errno = ENOENT;
    }
    if (fd < 0) {
        last_error = (errno == EACCES || errno == EPERM || errno == EBUSY) ? ERROR_ACCESS_DENIED : ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE_VALUE;
    }
    pthread_mutex_lock(&lock);
    int i = new_object(K_FILE, path);
    if (i >= 0) objects[i].fd = fd;
    pthread_mutex_unlock(&lock);
    if (i < 0) { close(fd); last_error = ERROR_ACCESS_DENIED; return INVALID_HANDLE_VALUE; }
    last_error = 0;
    return handle_of(i);
}

EXPORT unsigned GetLastError(void) { return last_error; }

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* Copies the value of key in section of an INI file (case-insensitive names) into ret, or def. Returns its length. */
EXPORT int GetPrivateProfileStringA(const char *section, const char *key, const char *def, char *ret, int size, const char *file)
{
    char path[1024], line[2048];
    const char *value = def ? def : "";
    char found[2048];
    if (!ret || size <= 0) return 0;
    snprintf(path, sizeof path, "%s", file ? file : "");
    for (char *p = path; *p; p++) if (*p == '\\') *p = '/';
    FILE *f = fopen(path, "r");
    if (f && section && key) {
        int in_section = 0;
        while (fgets(line, sizeof line, f)) {
            char *s = trim(line);
            if (*s == ';' || *s == '#' || *s == 0) continue;
            if (*s == '[') {
                char *close_br = strchr(s, ']');
                if (close_br) *close_br = 0;
                in_section = strcasecmp(trim(s + 1), section) == 0;
                continue;
            }
            char *eq = strchr(s, '=');
            if (!in_section || !eq) continue;
            *eq = 0;
            if (strcasecmp(trim(s), key) == 0) {
                char *v = trim(eq + 1);
                size_t n = strlen(v);
                if (n >= 2 && (v[0] == '"' || v[0] == '\'') && v[n - 1] == v[0]) { v[n - 1] = 0; v++; }
                snprintf(found, sizeof found, "%s", v);
                value = found;
                break;
            }
        }
    }
    if (f) fclose(f);
    snprintf(ret, (size_t)size, "%s", value);
    last_error = f ? 0 : ERROR_FILE_NOT_FOUND;
    return (int)strlen(ret);
}

/* The 32-bit system folder of 64-bit Windows, %windir%\SysWOW64: here $windir/SysWOW64 (windir as the PXI code reads it).
   Returns its length, or the size it needs when buf is too small; 0 with ERROR_ENVVAR_NOT_FOUND when windir is unset. */
EXPORT unsigned GetSystemWow64Directory(char *buf, unsigned size)
{
    const char *windir = getenv("windir");
    if (!windir || !*windir) { last_error = 203; return 0; }
    int n = snprintf(NULL, 0, "%s/SysWOW64", windir);
    last_error = 0;
    if (!buf || (unsigned)n >= size) return (unsigned)n + 1;
    return (unsigned)snprintf(buf, size, "%s/SysWOW64", windir);
}
