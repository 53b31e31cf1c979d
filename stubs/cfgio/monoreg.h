/*
 * Part of the stand-ins for the vendor interface configuration DLLs (CfgIoGpibPci, CfgIoGpibNi488, CfgIoGpibVxi,
 * CfgIo8491/cfg49132): a reader of Mono's file-backed registry, where the stand-ins look up which cards this machine
 * has. HKLM lives in $MONO_REGISTRY_PATH/LocalMachine (else /etc/mono/registry/LocalMachine); each key is a
 * directory (lower case) holding values.xml: <values><value name="N" type="int|string">V</value>...</values>.
 * Values are read by ../pxi/monoreg.h. The cards are the subkeys of
 * HKLM\SOFTWARE\Keysight\IO Libraries\CurrentVersion\<kind>, in name order.
 * ../hislipzed reads its HiSLIP server registrations and instances the same way.
 */
#include <dirent.h>
#include "../pxi/monoreg.h"

#define CARD_ROOT "software/keysight/io libraries/currentversion/"
#define MAX_CARDS 16

/* The directories of the cards of one kind (e.g. "GpibPciPnpInfo"), sorted; returns their number. */
static int reg_cards(const char *kind, char paths[MAX_CARDS][1024])
{
    const char *base = getenv("MONO_REGISTRY_PATH");
    char dir[768];
    int n = snprintf(dir, sizeof dir, "%s/LocalMachine/" CARD_ROOT "%s", base && *base ? base : "/etc/mono/registry", kind);
    for (char *p = dir + n - strlen(kind); *p; p++) *p = (char)tolower((unsigned char)*p);
    DIR *d = opendir(dir);
    if (!d) return 0;
    int count = 0;
    struct dirent *e;
    while ((e = readdir(d)) != NULL && count < MAX_CARDS) {
        if (e->d_name[0] == '.') continue;
        snprintf(paths[count++], 1024, "%s/%s", dir, e->d_name);
    }
    closedir(d);
    for (int i = 1; i < count; i++)
        for (int j = i; j > 0 && strcmp(paths[j - 1], paths[j]) > 0; j--) {
            char t[1024];
            strcpy(t, paths[j]); strcpy(paths[j], paths[j - 1]); strcpy(paths[j - 1], t);
        }
    return count;
}

/* A value of a card key as text (empty when missing). */
static void reg_string(const char *keydir, const char *name, char *out, size_t size)
{
    char file[1100];
    snprintf(file, sizeof file, "%.1023s/values.xml", keydir);
    if (monoreg_file_get(file, name, out, size) != 0) out[0] = 0;
}

static long reg_int(const char *keydir, const char *name, long def)
{
    char text[64];
    reg_string(keydir, name, text, sizeof text);
    return text[0] ? strtol(text, NULL, 0) : def;
}
