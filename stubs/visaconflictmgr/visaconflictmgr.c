/*
 * Stand-in for the VISA conflict manager library (visaConfMgr.dll -> libvisaconflictmgr.so):
 *   gcc -shared -fPIC -O2 -o libvisaconflictmgr.so visaconflictmgr.c -lpthread
 * The conflict table says which installed VISA handles each interface (interface type, number and
 * session type), which VISA is preferred and which VISAs are enabled. It is kept in a text file: the
 * file named by the environment setting VISACM_TABLE_FILE, else
 * $HOME/.config/IVI Foundation/VISA/VisaConflictTable.txt. One record a line, fields separated by tabs:
 *   S <storeConflictsOnly>                                    P <preferred VISA guid>
 *   V <vendorId> <enabled> <guid> <path> <friendly name> <comments>   (an installed VISA)
 *   R <interfaceType> <interfaceNumber> <sessionType>          (a resource; its handlers follow)
 *   H <guid> <handlerType> <comments>
 * Calls work on an in-memory copy, loaded on first use and by VISACM_ReloadFile, written back by
 * VISACM_FlushConflictFile. The chosen handler of a resource is the preferred VISA's handler when the
 * resource has one, else its first. String outputs are at most 255 characters plus the terminator.
 * Return values are VISA status codes.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <errno.h>
#include <pthread.h>
#include <sys/stat.h>

#define EXPORT __attribute__((visibility("default")))
typedef int ViStatus;

#define VI_SUCCESS 0
#define VI_ERROR_RSRC_NFOUND ((ViStatus)0xBFFF0011)
#define VI_ERROR_ALLOC ((ViStatus)0xBFFF003C)
#define VI_ERROR_INV_PARAMETER ((ViStatus)0xBFFF0078)
#define VI_ERROR_FILE_ACCESS ((ViStatus)0xBFFF00A1)
#define VI_ERROR_FILE_IO ((ViStatus)0xBFFF00A2)

#define STR 256
#define MAX_HANDLERS 16
#define MAX_RESOURCES 128
#define MAX_VISAS 16

struct handler { char guid[STR]; short type; char comments[STR]; };
struct resource { short type, num; char session[STR]; int count; struct handler h[MAX_HANDLERS]; };
struct visa { short vendor, enabled; char guid[STR], path[STR], name[STR], comments[STR]; };
struct table {
    short store_conflicts_only;
    char preferred[STR];
    int nres; struct resource res[MAX_RESOURCES];
    int nvisa; struct visa visa[MAX_VISAS];
};

static struct table t;
static int loaded, dirty;
static time_t loaded_mtime;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static const char *table_file(void)
{
    static char path[1024];
    const char *env = getenv("VISACM_TABLE_FILE");
    if (env && *env) return env;
    const char *home = getenv("HOME");
    snprintf(path, sizeof path, "%s/.config/IVI Foundation/VISA/VisaConflictTable.txt", home ? home : "/tmp");
    return path;
}

static void copy(char *dst, const char *src)
{
    snprintf(dst, STR, "%s", src ? src : "");
    for (char *p = dst; *p; p++) if (*p == '\t' || *p == '\n' || *p == '\r') *p = ' ';
}

static void out(char *dst, const char *src) { if (dst) snprintf(dst, STR, "%s", src); }

static time_t file_mtime(void)
{
    struct stat st;
    return stat(table_file(), &st) == 0 ? st.st_mtime : 0;
}

/* Reads the file into t; a missing file is an empty table. Caller holds the lock. */
static ViStatus load(void)
{
    memset(&t, 0, sizeof t);
    loaded = 1;
    dirty = 0;
    loaded_mtime = file_mtime();
    FILE *f = fopen(table_file(), "r");
    if (!f) return errno == ENOENT ? VI_SUCCESS : VI_ERROR_FILE_ACCESS;
    char line[4 * STR + 64];
    struct resource *r = NULL;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *fields[8] = { 0 }, *rest = line;
        int n = 0;
        while (n < 8 && rest) fields[n++] = strsep(&rest, "\t");
        for (int i = n; i < 8; i++) fields[i] = "";
        switch (fields[0][0]) {
        case 'S': t.store_conflicts_only = (short)atoi(fields[1]); break;
        case 'P': copy(t.preferred, fields[1]); break;
        case 'V':
            if (t.nvisa < MAX_VISAS) {
                struct visa *v = &t.visa[t.nvisa++];
                v->vendor = (short)atoi(fields[1]);
                v->enabled = (short)atoi(fields[2]);
                copy(v->guid, fields[3]); copy(v->path, fields[4]); copy(v->name, fields[5]); copy(v->comments, fields[6]);
            }
            break;
        case 'R':
            r = t.nres < MAX_RESOURCES ? &t.res[t.nres++] : NULL;
            if (r) { r->type = (short)atoi(fields[1]); r->num = (short)atoi(fields[2]); copy(r->session, fields[3]); }
            break;
        case 'H':
            if (r && r->count < MAX_HANDLERS) {
                struct handler *h = &r->h[r->count++];
                copy(h->guid, fields[1]); h->type = (short)atoi(fields[2]); copy(h->comments, fields[3]);
            }
            break;
        }
    }
    fclose(f);
    return VI_SUCCESS;
}

static void ensure_loaded(void) { if (!loaded) load(); }

static void make_dirs(const char *file)
{
    char dir[1024];
    snprintf(dir, sizeof dir, "%s", file);
    for (char *p = dir + 1; *p; p++) {
        if (*p != '/') continue;
        *p = 0;
        mkdir(dir, 0755);
        *p = '/';
    }
}

static ViStatus save(void)
{
    const char *file = table_file();
    make_dirs(file);
    FILE *f = fopen(file, "w");
    if (!f) return VI_ERROR_FILE_ACCESS;
    fprintf(f, "S\t%d\n", t.store_conflicts_only);
    if (t.preferred[0]) fprintf(f, "P\t%s\n", t.preferred);
    for (int i = 0; i < t.nvisa; i++) {
        struct visa *v = &t.visa[i];
        fprintf(f, "V\t%d\t%d\t%s\t%s\t%s\t%s\n", v->vendor, v->enabled, v->guid, v->path, v->name, v->comments);
    }
    for (int i = 0; i < t.nres; i++) {
        struct resource *r = &t.res[i];
        fprintf(f, "R\t%d\t%d\t%s\n", r->type, r->num, r->session);
        for (int j = 0; j < r->count; j++) fprintf(f, "H\t%s\t%d\t%s\n", r->h[j].guid, r->h[j].type, r->h[j].comments);
    }
    int bad = ferror(f);
    if (fclose(f) != 0 || bad) return VI_ERROR_FILE_IO;
    loaded_mtime = file_mtime();
    dirty = 0;
    return VI_SUCCESS;
}

static struct resource *find_resource(short type, short num, const char *session)
{
    for (int i = 0; i < t.nres; i++)
        if (t.res[i].type == type && t.res[i].num == num && strcasecmp(t.res[i].session, session ? session : "") == 0) return &t.res[i];
    return NULL;
}

static struct visa *find_visa(const char *guid)
{
    for (int i = 0; guid && i < t.nvisa; i++)
        if (strcasecmp(t.visa[i].guid, guid) == 0) return &t.visa[i];
    return NULL;
}

static void remove_resource(int index)
{
    memmove(&t.res[index], &t.res[index + 1], sizeof t.res[0] * (size_t)(t.nres - index - 1));
    t.nres--;
}

/* Removes the handler with guid from resource index; drops the resource when it has no handler left. */
static int remove_handler(int index, const char *guid)
{
    struct resource *r = &t.res[index];
    for (int j = 0; j < r->count; j++) {
        if (strcasecmp(r->h[j].guid, guid) != 0) continue;
        memmove(&r->h[j], &r->h[j + 1], sizeof r->h[0] * (size_t)(r->count - j - 1));
        if (--r->count == 0) remove_resource(index);
        return 1;
    }
    return 0;
}

/* Runs body on the loaded table under the lock; body sets rc_ and may leave early with break. */
#define LOCKED(body) do { pthread_mutex_lock(&lock); ensure_loaded(); ViStatus rc_ = VI_SUCCESS; do { body; } while (0); pthread_mutex_unlock(&lock); return rc_; } while (0)

EXPORT ViStatus VISACM_Initialize(void)
{
    pthread_mutex_lock(&lock);
    ViStatus rc = loaded ? VI_SUCCESS : load();
    pthread_mutex_unlock(&lock);
    return rc;
}

/* Drops the in-memory copy; unflushed changes are lost. */
EXPORT ViStatus VISACM_Close(void)
{
    pthread_mutex_lock(&lock);
    loaded = 0;
    dirty = 0;
    pthread_mutex_unlock(&lock);
    return VI_SUCCESS;
}

EXPORT ViStatus VISACM_ReloadFile(void)
{
    pthread_mutex_lock(&lock);
    ViStatus rc = load();
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT ViStatus VISACM_SetStoreConflictsOnly(short value) { LOCKED(t.store_conflicts_only = value; dirty = 1); }

EXPORT ViStatus VISACM_GetStoreConflictsOnly(short *value) { LOCKED(if (value) *value = t.store_conflicts_only); }

EXPORT ViStatus VISACM_GetConflictTableFilename(char *filename) { LOCKED(out(filename, table_file())); }

EXPORT ViStatus VISACM_GetResourceCount(int *count) { LOCKED(if (count) *count = t.nres); }

EXPORT ViStatus VISACM_GetIsDirty(short *isDirty) { LOCKED(if (isDirty) *isDirty = (short)dirty); }

EXPORT ViStatus VISACM_ClearResourceHandlersFromTable(void) { LOCKED(t.nres = 0; dirty = 1); }

/* Empties the table: resources, preferred VISA, store-conflicts-only; every installed VISA becomes enabled again. */
EXPORT ViStatus VISACM_ClearEntireTable(void)
{
    LOCKED(t.nres = 0; t.preferred[0] = 0; t.store_conflicts_only = 0;
           for (int i = 0; i < t.nvisa; i++) t.visa[i].enabled = 1;
           dirty = 1);
}

/* Adds (or updates) the handler guid of the resource, creating the resource when needed. */
EXPORT ViStatus VISACM_CreateHandler(short type, short num, const char *session, const char *guid, short handlerType, const char *comments)
{
    LOCKED(
        if (!session || !guid || !*guid) { rc_ = VI_ERROR_INV_PARAMETER; break; }
        struct resource *r = find_resource(type, num, session);
        if (!r) {
            if (t.nres >= MAX_RESOURCES) { rc_ = VI_ERROR_ALLOC; break; }
            r = &t.res[t.nres++];
            memset(r, 0, sizeof *r);
            r->type = type; r->num = num; copy(r->session, session);
        }
        struct handler *h = NULL;
        for (int j = 0; j < r->count; j++) if (strcasecmp(r->h[j].guid, guid) == 0) h = &r->h[j];
        if (!h) {
            if (r->count >= MAX_HANDLERS) { rc_ = VI_ERROR_ALLOC; break; }
            h = &r->h[r->count++];
            copy(h->guid, guid);
        }
        h->type = handlerType;
        copy(h->comments, comments);
        dirty = 1);
}

EXPORT ViStatus VISACM_DeleteHandler(short type, short num, const char *session, const char *guid)
{
    LOCKED(
        struct resource *r = find_resource(type, num, session);
        if (!r || !guid || !remove_handler((int)(r - t.res), guid)) { rc_ = VI_ERROR_RSRC_NFOUND; break; }
        dirty = 1);
}

EXPORT ViStatus VISACM_DeleteHandlerByGUID(const char *guid)
{
    LOCKED(
        int removed = 0;
        for (int i = t.nres - 1; guid && i >= 0; i--) removed |= remove_handler(i, guid);
        if (!removed) { rc_ = VI_ERROR_RSRC_NFOUND; break; }
        dirty = 1);
}

EXPORT ViStatus VISACM_DeleteResourceByIndex(int index)
{
    LOCKED(
        if (index < 0 || index >= t.nres) { rc_ = VI_ERROR_INV_PARAMETER; break; }
        remove_resource(index);
        dirty = 1);
}

EXPORT ViStatus VISACM_FindChosenHandler(short type, short num, const char *session, char *guid, short *handlerType)
{
    LOCKED(
        struct resource *r = find_resource(type, num, session);
        if (!r || r->count == 0) { rc_ = VI_ERROR_RSRC_NFOUND; break; }
        struct handler *chosen = &r->h[0];
        for (int j = 0; j < r->count; j++) if (t.preferred[0] && strcasecmp(r->h[j].guid, t.preferred) == 0) chosen = &r->h[j];
        out(guid, chosen->guid);
        if (handlerType) *handlerType = chosen->type);
}

EXPORT ViStatus VISACM_QueryResource(int index, short *type, short *num, char *session, short *numHandlers)
{
    LOCKED(
        if (index < 0 || index >= t.nres) { rc_ = VI_ERROR_INV_PARAMETER; break; }
        struct resource *r = &t.res[index];
        if (type) *type = r->type;
        if (num) *num = r->num;
        out(session, r->session);
        if (numHandlers) *numHandlers = (short)r->count);
}

EXPORT ViStatus VISACM_QueryResourceHandler(int index, int handlerIndex, char *guid, short *handlerType, char *comments)
{
    LOCKED(
        if (index < 0 || index >= t.nres || handlerIndex < 0 || handlerIndex >= t.res[index].count) { rc_ = VI_ERROR_INV_PARAMETER; break; }
        struct handler *h = &t.res[index].h[handlerIndex];
        out(guid, h->guid);
        if (handlerType) *handlerType = h->type;
        out(comments, h->comments));
}

EXPORT ViStatus VISACM_GetVisaPreferred(char *guid) { LOCKED(out(guid, t.preferred)); }

/* Makes an installed VISA the preferred one; an empty guid clears the preference. */
EXPORT ViStatus VISACM_SetVisaPreferred(const char *guid)
{
    LOCKED(
        if (guid && *guid && !find_visa(guid)) { rc_ = VI_ERROR_RSRC_NFOUND; break; }
        copy(t.preferred, guid);
        dirty = 1);
}

EXPORT ViStatus VISACM_GetInstalledVisaCount(int *count) { LOCKED(if (count) *count = t.nvisa); }

EXPORT ViStatus VISACM_GetInstalledVisa(int index, short *vendorId, char *guid, char *path, char *name, char *comments)
{
    LOCKED(
        if (index < 0 || index >= t.nvisa) { rc_ = VI_ERROR_INV_PARAMETER; break; }
        struct visa *v = &t.visa[index];
        if (vendorId) *vendorId = v->vendor;
        out(guid, v->guid); out(path, v->path); out(name, v->name); out(comments, v->comments));
}

EXPORT ViStatus VISACM_GetVisaEnabled(const char *guid, short *enabled)
{
    LOCKED(
        struct visa *v = find_visa(guid);
        if (!v) { rc_ = VI_ERROR_RSRC_NFOUND; break; }
        if (enabled) *enabled = v->enabled);
}

EXPORT ViStatus VISACM_SetVisaEnabled(const char *guid, short enabled)
{
    LOCKED(
        struct visa *v = find_visa(guid);
        if (!v) { rc_ = VI_ERROR_RSRC_NFOUND; break; }
        v->enabled = enabled ? 1 : 0;
        dirty = 1);
}

/* Writes the table to the file. fileOnDiskWasNewer tells whether the file changed since it was loaded.
 * behavior selects which API's entries to write; VISA C and VISA.NET share this one table. */
EXPORT ViStatus VISACM_FlushConflictFile(short behavior, short *fileOnDiskWasNewer)
{
    (void)behavior;
    LOCKED(
        if (fileOnDiskWasNewer) *fileOnDiskWasNewer = (short)(file_mtime() > loaded_mtime);
        rc_ = save());
}
