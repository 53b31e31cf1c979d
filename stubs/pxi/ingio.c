/*
 * Stand-in for the vendor's USB-attached PXI chassis (Ingot) driver IngIO.dll (libingio.so): the five exports ConnectionExpert.Server.Components.PXI's
 * IngotChassis resolves by name after loading the library that HKLM\SOFTWARE\Keysight\RemotePxi\USBPxi\CurrentVersion,
 * value IngotLibraryPath, names. The attached chassis are value StandInChassis of the same key (seeded registry, see
 * monoreg.h):
 *   "<chassis id>,<serial number>,<vendor>,<model>,<vendor id>,<product id>,<firmware up to date: 1|0>;<next chassis>"
 * Firmware that ingUpdateFW wrote is up to date from then on, for the life of the process (the chassis keeps it).
 * Returns 0, or INGMSI_ERROR_NOCHASSIS for a chassis id that is not attached.
 *   gcc -shared -fPIC -o libingio.so ingio.c
 */
#include "monoreg.h"

#define KEY "SOFTWARE\\Keysight\\RemotePxi\\USBPxi\\CurrentVersion"
#define INGMSI_ERROR_NOCHASSIS (-2)
#define STRING_LENGTH 500 /* the callers' buffers */

static char updated[64][128];
static int updated_count;

static void field(const char *record, int index, char *out)
{
    if (monoreg_field(record, ',', index, out, STRING_LENGTH) != 0) *out = 0;
}

/* The record of the attached chassis <id>; -1 when there is none. */
static int find(const char *id, char record[1024])
{
    char list[8192], first[STRING_LENGTH];
    if (!id || monoreg_get(KEY, "StandInChassis", list, sizeof list) != 0) return -1;
    for (int i = 0; monoreg_field(list, ';', i, record, 1024) == 0; i++) {
        field(record, 0, first);
        if (*first && strcmp(first, id) == 0) return 0;
    }
    return -1;
}

int ingSearchForAttachedChassis(int *count)
{
    char list[8192];
    *count = monoreg_get(KEY, "StandInChassis", list, sizeof list) == 0 ? monoreg_count(list, ';') : 0;
    return 0;
}

int ingGetChassisInfo(const char *id, char *serial, char *vendor, char *model, int *vid, int *pid)
{
    char record[1024], text[STRING_LENGTH];
    if (find(id, record) != 0) return INGMSI_ERROR_NOCHASSIS;
    field(record, 1, serial);
    field(record, 2, vendor);
    field(record, 3, model);
    field(record, 4, text);
    *vid = (int)strtol(text, NULL, 0);
    field(record, 5, text);
    *pid = (int)strtol(text, NULL, 0);
    return 0;
}

int ingFWUpToDate(const char *id, int *upToDate)
{
    char record[1024], text[STRING_LENGTH];
    if (find(id, record) != 0) return INGMSI_ERROR_NOCHASSIS;
    field(record, 6, text);
    *upToDate = atoi(text) != 0;
    for (int i = 0; i < updated_count; i++) *upToDate |= strcmp(updated[i], id) == 0;
    return 0;
}

int ingUpdateFW(const char *id)
{
    char record[1024];
    if (find(id, record) != 0) return INGMSI_ERROR_NOCHASSIS;
    if (updated_count < 64) snprintf(updated[updated_count++], sizeof updated[0], "%s", id);
    return 0;
}

int ingSetChassisIdentify(const char *id, int turnOn)
{
    char record[1024];
    (void)turnOn; /* the chassis' identify light; nothing here shows it */
    return find(id, record) == 0 ? 0 : INGMSI_ERROR_NOCHASSIS;
}
