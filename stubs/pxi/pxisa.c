/*
 * Stand-in for a vendor's PXISA chassis and peripheral-module driver DLLs (the "Library" the PXISA services tree
 * names; loaded through LoadLibrary). It reports the hardware the seeded Mono registry describes (see monoreg.h):
 *   ...\Services\Chassis\<vendor>\<model>            StandInChassis = "<root bus of segment 1>,<segment 2>,...;<next chassis>"
 *                                                     StandInEndpoints = "<address of chassis 1>;..." (optional)
 *   ...\Services\Peripheral Modules\<vendor>\<model> StandInModules = "<addressInfo>,<slot>,<max link>,<negotiated link>
 *                                                     [,<occupied slots>,<slot offset>];<next instance>"
 * Everything else (slots, bus segments, occupied slot lists, ...) the callers compute.
 * It also stands in for a chassis trigger manager (PXISA_ChassisTrig_*, registered as the Library of
 * ...\Services\Trigger Managers\<vendor>\<model>): line reservations and routes of each chassis' trigger buses,
 * held in memory for the life of the process, as the chassis hardware holds them while powered.
 */
#include "monoreg.h"

#define CHASSIS_KEY "SOFTWARE\\PXISA\\Services\\Chassis\\"
#define MODULE_KEY "SOFTWARE\\PXISA\\Services\\Peripheral Modules\\"

static int list_of(const char *root, const char *vendor, const char *model, const char *name, char *buf, size_t size)
{
    char key[1024];
    snprintf(key, sizeof key, "%s%s\\%s", root, vendor ? vendor : "", model ? model : "");
    return monoreg_get(key, name, buf, size);
}

/* ---- chassis ---- */

int PXISA_Chassis_GetCount(const char *vendor, const char *model, int *count)
{
    char list[8192];
    *count = list_of(CHASSIS_KEY, vendor, model, "StandInChassis", list, sizeof list) == 0 ? monoreg_count(list, ';') : 0;
    return 0;
}

int PXISA_Chassis_GetPCIRootBusNumber(const char *vendor, const char *model, int segment, int chassis, int *bus)
{
    char list[8192], buses[1024], value[64];
    *bus = -1;
    if (list_of(CHASSIS_KEY, vendor, model, "StandInChassis", list, sizeof list) != 0
        || monoreg_field(list, ';', chassis - 1, buses, sizeof buses) != 0
        || segment < 1 || monoreg_field(buses, ',', segment - 1, value, sizeof value) != 0)
        return -1;
    *bus = atoi(value);
    return 0;
}

int PXISA_Chassis_GetChassisEndpoint(const char *vendor, const char *model, int chassis, char *addressInfo)
{
    char list[8192], value[512];
    if (list_of(CHASSIS_KEY, vendor, model, "StandInEndpoints", list, sizeof list) != 0
        || monoreg_field(list, ';', chassis - 1, value, sizeof value) != 0)
        return -1;
    strcpy(addressInfo, value);
    return 0;
}

/* ---- peripheral modules ---- */

/* Instances handed out by GetName, so that the by-address queries find their record again. */
static struct { char address[512]; char record[1024]; } known[256];
static int known_count;

int PXISA_PeripheralModule_GetCount(const char *vendor, const char *model, int *count)
{
    char list[16384];
    *count = list_of(MODULE_KEY, vendor, model, "StandInModules", list, sizeof list) == 0 ? monoreg_count(list, ';') : 0;
    return 0;
}

int PXISA_PeripheralModule_GetName(const char *vendor, const char *model, int index, char *name, char *addressInfo)
{
    char list[16384], record[1024], address[512];
    if (list_of(MODULE_KEY, vendor, model, "StandInModules", list, sizeof list) != 0
        || monoreg_field(list, ';', index - 1, record, sizeof record) != 0
        || monoreg_field(record, ',', 0, address, sizeof address) != 0)
        return -1;
    sprintf(name, "%s_%d", model, index);
    strcpy(addressInfo, address);
    int i;
    for (i = 0; i < known_count && strcmp(known[i].address, address) != 0; i++) ;
    if (i < 256) {
        strcpy(known[i].address, address);
        strcpy(known[i].record, record);
        if (i == known_count) known_count++;
    }
    return 0;
}

static int field_of(const char *addressInfo, int index, int fallback, int *value)
{
    char text[64];
    for (int i = 0; i < known_count; i++)
        if (strcmp(known[i].address, addressInfo) == 0) {
            *value = monoreg_field(known[i].record, ',', index, text, sizeof text) == 0 && *text ? atoi(text) : fallback;
            return *value == -1 && fallback == -1 ? -1 : 0;
        }
    *value = -1;
    return -1;
}

/* The PCI bus number is the second "::" part of the address ("PXI0::5::0::0::INSTR"). */
static int bus_of(const char *addressInfo, int *value)
{
    const char *p = strstr(addressInfo, "::");
    *value = p ? atoi(p + 2) : -1;
    return p ? 0 : -1;
}

int PXISA_PeripheralModule_GetInformation(const char *name, const char *addressInfo, int field, int *value)
{
    switch (field) {
    case 0: return field_of(addressInfo, 2, -1, value);   /* maximum link width */
    case 100: return bus_of(addressInfo, value);          /* PCI bus number */
    case 101: return field_of(addressInfo, 3, -1, value); /* negotiated link width */
    case 102: return field_of(addressInfo, 1, -1, value); /* slot number */
    case 103: return field_of(addressInfo, 4, 1, value);  /* occupied slots */
    case 104: return field_of(addressInfo, 5, 0, value);  /* slot number offset */
    }
    *value = -1;
    return -1;
}

int PXISA_PeripheralModule_GetInformationEx(const char *addressInfo, int *slot, int *maxLink, int *negotiatedLink)
{
    if (field_of(addressInfo, 1, -1, slot) < 0 || field_of(addressInfo, 2, -1, maxLink) < 0
        || field_of(addressInfo, 3, -1, negotiatedLink) < 0)
        return -1;
    return 0;
}

/* ---- trigger manager ---- */

#define PXISA_Success 0
#define PXISA_ErrorInvalidParameter (-3)
#define PXISA_ErrorLineNotReserved (-4)
#define PXISA_ErrorLineAlreadyReserved (-5)
#define PXISA_ErrorConflictingRoute (-6)
#define PXISA_ErrorInvalidClient (-7)
#define MAX_CHASSIS 64
#define MAX_BUS 32
#define MAX_LINE 32

typedef struct { int reserved, src_bus, src_line; char owner[33]; } line_t;
static line_t lines[MAX_CHASSIS][MAX_BUS + 1][MAX_LINE];
typedef struct { int chassis; char label[33]; } session_t;

int PXISA_ChassisTrig_OpenChassis(int chassis, const char *label, session_t **session)
{
    *session = NULL;
    if (chassis < 1 || chassis >= MAX_CHASSIS || !label) return PXISA_ErrorInvalidParameter;
    *session = calloc(1, sizeof(session_t));
    (*session)->chassis = chassis;
    snprintf((*session)->label, sizeof (*session)->label, "%s", label);
    return PXISA_Success;
}

void PXISA_ChassisTrig_CloseChassis(session_t *session) { free(session); }

static line_t *line_of(session_t *s, int bus, int line)
{
    return s && bus >= 1 && bus <= MAX_BUS && line >= 0 && line < MAX_LINE ? &lines[s->chassis][bus][line] : NULL;
}

static int owned(session_t *s, line_t *l)
{
    if (!l) return PXISA_ErrorInvalidParameter;
    if (!l->reserved) return PXISA_ErrorLineNotReserved;
    return strcmp(l->owner, s->label) == 0 ? PXISA_Success : PXISA_ErrorInvalidClient;
}

int PXISA_ChassisTrig_SetReservation(session_t *s, int bus, int line, int reserve)
{
    line_t *l = line_of(s, bus, line);
    if (!l) return PXISA_ErrorInvalidParameter;
    if (reserve) {
        if (l->reserved) return strcmp(l->owner, s->label) == 0 ? PXISA_Success : PXISA_ErrorLineAlreadyReserved;
        l->reserved = 1;
        strcpy(l->owner, s->label);
        return PXISA_Success;
    }
    int rc = owned(s, l);
    if (rc == PXISA_Success) memset(l, 0, sizeof *l);
    return rc;
}

int PXISA_ChassisTrig_SetReservationMultiple(session_t *s, int n, const int *buses, const int *lns, int *failure)
{
    *failure = -1;
    for (int i = 0; i < n; i++) {
        line_t *l = line_of(s, buses[i], lns[i]);
        if (!l || (l->reserved && strcmp(l->owner, s->label) != 0)) {
            *failure = i;
            return l ? PXISA_ErrorLineAlreadyReserved : PXISA_ErrorInvalidParameter;
        }
    }
    for (int i = 0; i < n; i++) PXISA_ChassisTrig_SetReservation(s, buses[i], lns[i], 1);
    return PXISA_Success;
}

int PXISA_ChassisTrig_SetRoute(session_t *s, int src_bus, int src_line, int dest_bus, int dest_line)
{
    line_t *dest = line_of(s, dest_bus, dest_line);
    int rc = owned(s, dest);
    if (rc != PXISA_Success) return rc;
    if (!line_of(s, src_bus, src_line) || src_bus == dest_bus) return PXISA_ErrorInvalidParameter;
    if (dest->src_bus && (dest->src_bus != src_bus || dest->src_line != src_line)) return PXISA_ErrorConflictingRoute;
    dest->src_bus = src_bus;
    dest->src_line = src_line;
    return PXISA_Success;
}

int PXISA_ChassisTrig_ClearRoute(session_t *s, int dest_bus, int dest_line)
{
    line_t *dest = line_of(s, dest_bus, dest_line);
    int rc = owned(s, dest);
    if (rc == PXISA_Success) dest->src_bus = dest->src_line = 0;
    return rc;
}

int PXISA_ChassisTrig_GetLineInformation(session_t *s, int bus, int line, int *reserved, int *src_bus, int *src_line, char *owner)
{
    line_t *l = line_of(s, bus, line);
    if (!l) return PXISA_ErrorInvalidParameter;
    *reserved = l->reserved;
    *src_bus = l->src_bus;
    *src_line = l->src_line;
    strcpy(owner, l->owner);
    return PXISA_Success;
}

int PXISA_ChassisTrig_ClearAllRoutesAndReservations(session_t *s)
{
    if (!s) return PXISA_ErrorInvalidParameter;
    for (int b = 1; b <= MAX_BUS; b++)
        for (int i = 0; i < MAX_LINE; i++)
            if (lines[s->chassis][b][i].reserved && strcmp(lines[s->chassis][b][i].owner, s->label) == 0)
                memset(&lines[s->chassis][b][i], 0, sizeof(line_t));
    return PXISA_Success;
}
