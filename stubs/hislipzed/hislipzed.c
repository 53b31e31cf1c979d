/*
 * Stand-in for the vendor HiSLIP/ZED library HislipZEDCommon.dll (libhislipzedcommon.so), the seven exports ConnectionExpert.Server.Components.LAN calls by
 * ordinal (mapped in ConnectionExpert.Server.Components.LAN.dll.config): the HiSLIP servers registered on this machine,
 * their running instances, and the ZED LAN server configuration.
 *   gcc -shared -fPIC -o libhislipzedcommon.so hislipzed.c
 * Registrations and instances are subkeys in the seeded Mono registry (see ../cfgio/monoreg.h), read at every call:
 *   HKLM\SOFTWARE\Keysight\IO Libraries\CurrentVersion\HislipServers\<id>: ServerID (else <id>), Vendor, Manufacturer,
 *     Model, ModelRegEx, AdvertiseAs, IsSoftwareServer, ConnectionTimeout, HowToStop, WhenToStart
 *   ...\CurrentVersion\HislipInstances\<any>: DeviceName, PortNumber, ProcessID; an instance runs while its process lives
 * The configuration is the JSON object in <data folder>/HislipServerConfiguration.json ("{}" while there is none).
 * Text answers: *count is the buffer size the text needs, terminator included; a NULL buffer only asks for it, a
 * smaller buffer gets ERROR_BUFFER_OVERFLOW.
 */
#include <errno.h>
#include <regex.h>
#include <signal.h>
#include <strings.h>
#include "../cfgio/monoreg.h"

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_BUFFER_OVERFLOW 111
#define CONFIGURATION_FILE "/usr/share/Keysight/Keysight IO Libraries/HislipServerConfiguration.json"

struct text { char s[65536]; size_t n; };

static void add(struct text *t, const char *s, size_t k)
{
    if (t->n + k < sizeof t->s) { memcpy(t->s + t->n, s, k); t->n += k; t->s[t->n] = 0; }
}

static void add_str(struct text *t, const char *s) { add(t, s, strlen(s)); }

/* Adds the member "<field + 1>" of the key <dir> to the object being written; field[0] is its type: 's' string,
   'i' number, 'b' boolean (registry int). A missing string ServerID is the key's name. */
static void add_member(struct text *t, const char *dir, const char *field)
{
    char value[1024];
    reg_string(dir, field + 1, value, sizeof value);
    if (!*value && strcmp(field + 1, "ServerID") == 0) snprintf(value, sizeof value, "%s", strrchr(dir, '/') + 1);
    add_str(t, t->s[t->n - 1] == '{' ? "\"" : ",\"");
    add_str(t, field + 1);
    add_str(t, "\":");
    if (field[0] != 's') {
        long number = strtol(value, NULL, 0);
        snprintf(value, sizeof value, "%ld", number);
        add_str(t, field[0] == 'b' ? (number ? "true" : "false") : value);
        return;
    }
    add_str(t, "\"");
    for (const char *p = value; *p; p++) {
        if (*p == '"' || *p == '\\') add(t, "\\", 1);
        if ((unsigned char)*p >= 0x20) add(t, p, 1);
    }
    add_str(t, "\"");
}

/* Writes {"<list>":[{...},...]} with one object per subkey of <kind>, for which keep() holds. */
static void add_list(struct text *t, const char *kind, const char *list, const char *const *fields, int (*keep)(const char *))
{
    char dirs[MAX_CARDS][1024];
    int n = reg_cards(kind, dirs), first = 1;
    add_str(t, "{\"");
    add_str(t, list);
    add_str(t, "\":[");
    for (int i = 0; i < n; i++) {
        if (keep && !keep(dirs[i])) continue;
        add_str(t, first ? "{" : ",{");
        first = 0;
        for (const char *const *f = fields; *f; f++) add_member(t, dirs[i], *f);
        add_str(t, "}");
    }
    add_str(t, "]}");
}

static int answer(const struct text *t, char *buf, size_t size, size_t *count)
{
    if (count) *count = t->n + 1;
    if (!buf) return 0;
    if (size < t->n + 1) return ERROR_BUFFER_OVERFLOW;
    memcpy(buf, t->s, t->n + 1);
    return 0;
}

static int running(const char *dir)
{
    long pid = reg_int(dir, "ProcessID", 0);
    return pid > 0 && (kill((pid_t)pid, 0) == 0 || errno == EPERM);
}

static const char *const server_fields[] = { "sVendor", "bIsSoftwareServer", "sModelRegEx", "sAdvertiseAs", "sModel",
    "sManufacturer", "iConnectionTimeout", "iHowToStop", "iWhenToStart", "sServerID", NULL };
static const char *const instance_fields[] = { "sDeviceName", "iPortNumber", "iProcessID", NULL };

/* #45 */
int GetHislipServerRegistration(char *buf, size_t size, size_t *count)
{
    struct text t = { .n = 0 };
    add_list(&t, "HislipServers", "HislipServerList", server_fields, NULL);
    return answer(&t, buf, size, count);
}

/* #47 */
int GetRunningHislipServerInstances(char *buf, size_t size, size_t *count)
{
    struct text t = { .n = 0 };
    add_list(&t, "HislipInstances", "RunningHislipInstanceList", instance_fields, running);
    return answer(&t, buf, size, count);
}

/* #48 */
int GetServerConfiguration(char *buf, size_t size, size_t *count)
{
    struct text t;
    FILE *f = fopen(CONFIGURATION_FILE, "r");
    t.n = f ? fread(t.s, 1, sizeof t.s - 1, f) : 0;
    if (f) fclose(f);
    while (t.n > 0 && (unsigned char)t.s[t.n - 1] <= ' ') t.n--;
    t.s[t.n] = 0;
    if (t.n == 0) add_str(&t, "{}");
    return answer(&t, buf, size, count);
}

/* #57: the configuration becomes <configuration> (replaced whole, so a reader never sees half of it). */
int UpdateServerConfiguration(const char *configuration)
{
    if (!configuration) return ERROR_INVALID_PARAMETER;
    FILE *f = fopen(CONFIGURATION_FILE ".new", "w");
    if (!f) return ERROR_ACCESS_DENIED;
    int failed = fputs(configuration, f) < 0;
    failed |= fclose(f) != 0;
    return failed || rename(CONFIGURATION_FILE ".new", CONFIGURATION_FILE) != 0 ? ERROR_ACCESS_DENIED : 0;
}

/* #49: a registered hardware server (IsSoftwareServer 0) serves the device "hislip_<name>" whose name its ModelRegEx
   matches whole. */
int IsExistPotentialHardwareHislipServer(const char *deviceName)
{
    char dirs[MAX_CARDS][1024], pattern[1100];
    int n = reg_cards("HislipServers", dirs), found = 0;
    const char *name = deviceName && strncmp(deviceName, "hislip_", 7) == 0 ? deviceName + 7 : deviceName;
    for (int i = 0; name && i < n && !found; i++) {
        regex_t re;
        strcpy(pattern, "^(");
        reg_string(dirs[i], "ModelRegEx", pattern + 2, sizeof pattern - 4);
        if (reg_int(dirs[i], "IsSoftwareServer", 0) || !pattern[2]) continue;
        strcat(pattern, ")$");
        if (regcomp(&re, pattern, REG_EXTENDED | REG_NOSUB) != 0) continue;
        found = regexec(&re, name, 0, NULL, 0) == 0;
        regfree(&re);
    }
    return found;
}

/* #50: a running instance serves <deviceName> on <port>. */
int IsLocalHislipServerAlive(const char *deviceName, int port)
{
    char dirs[MAX_CARDS][1024], name[256];
    int n = reg_cards("HislipInstances", dirs);
    for (int i = 0; deviceName && i < n; i++) {
        reg_string(dirs[i], "DeviceName", name, sizeof name);
        if (strcasecmp(name, deviceName) == 0 && reg_int(dirs[i], "PortNumber", 0) == port && running(dirs[i])) return 1;
    }
    return 0;
}

/* #55: the registrations are read afresh at every query, so there is nothing to search ahead. */
void SearchHislipServerRegistration(void) { }
