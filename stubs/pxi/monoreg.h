/*
 * Stand-in helper (not product code): reads values of HKEY_LOCAL_MACHINE keys from Mono's file-backed registry
 * ($MONO_REGISTRY_PATH/LocalMachine/<lower-cased key path>/values.xml, else /etc/mono/registry/LocalMachine),
 * the tree the tests and the README start seed. Shared by the PXI hardware stand-ins in this folder and by the
 * configuration-DLL stand-ins in ../cfgio.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>

static inline int monoreg_key_file(const char *key, char *out, size_t size)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    size_t n = (size_t)snprintf(out, size, "%s/LocalMachine/", root && *root ? root : "/etc/mono/registry");
    for (; *key && n + 1 < size; key++)
        out[n++] = *key == '\\' ? '/' : (char)tolower((unsigned char)*key);
    out[n] = 0;
    return strlen(out) + sizeof("/values.xml") < size ? (strcat(out, "/values.xml"), 0) : -1;
}

/* Copies the text of value <name> of the values.xml file <path> into buf (XML entities decoded); 0 on success,
   -1 if absent. */
static inline int monoreg_file_get(const char *path, const char *name, char *buf, size_t size)
{
    char pattern[512], text[65536];
    FILE *f = fopen(path, "r");
    if (!f) return -1;
    size_t len = fread(text, 1, sizeof text - 1, f);
    fclose(f);
    text[len] = 0;
    snprintf(pattern, sizeof pattern, "name=\"%s\"", name);
    char *p = strstr(text, pattern);
    if (!p || !(p = strchr(p, '>'))) return -1;
    p++;
    size_t n = 0;
    while (*p && *p != '<' && n + 1 < size) {
        if (*p == '&') {
            static const char *ent[][2] = {{"&amp;", "&"}, {"&lt;", "<"}, {"&gt;", ">"}, {"&quot;", "\""}, {"&apos;", "'"}};
            size_t k;
            for (k = 0; k < 5 && strncmp(p, ent[k][0], strlen(ent[k][0])) != 0; k++) ;
            if (k < 5) { buf[n++] = ent[k][1][0]; p += strlen(ent[k][0]); continue; }
        }
        buf[n++] = *p++;
    }
    buf[n] = 0;
    return 0;
}

/* Copies the text of value <name> of key <key> into buf (XML entities decoded); 0 on success, -1 if absent. */
static inline int monoreg_get(const char *key, const char *name, char *buf, size_t size)
{
    char path[2048];
    return monoreg_key_file(key, path, sizeof path) == 0 ? monoreg_file_get(path, name, buf, size) : -1;
}

/* Returns field <index> (0-based) of the <sep>-separated list in <list>, trimmed, into out; -1 if there are fewer. */
static inline int monoreg_field(const char *list, char sep, int index, char *out, size_t size)
{
    const char *p = list;
    for (int i = 0; i < index; i++) {
        p = strchr(p, sep);
        if (!p) return -1;
        p++;
    }
    while (*p == ' ') p++;
    size_t n = 0;
    while (*p && *p != sep && n + 1 < size) out[n++] = *p++;
    while (n > 0 && out[n - 1] == ' ') n--;
    out[n] = 0;
    return 0;
}

static inline int monoreg_count(const char *list, char sep)
{
    if (!*list) return 0;
    int n = 1;
    for (; *list; list++) if (*list == sep) n++;
    return n;
}
