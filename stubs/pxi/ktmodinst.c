/*
 * Stand-in for ktModInst.dll, the vendor's modular-instrument PCIe access library (cdecl), as KtPxiDeviceInfo calls it. The
 * "hardware" it finds is what the seeded Mono registry describes for the vendor's own peripheral modules
 * (SOFTWARE\PXISA\Services\Peripheral Modules\<vendor naming keysight or agilent>\<model>):
 *   StandInModules  = "<addressInfo>,<slot>,...;..."  one PCIe function per instance (see pxisa.c)
 *   PciVendorId, PciModelCode (int)                    the PCI ids, if given
 *   StandInBars     = "<type>:<base>:<size>,..."       BAR 0.. of each instance, if given
 * The PPI path is the Library of SOFTWARE\IVI\VisaPxiPlugin\Keysight Modular Instrument, if registered.
 */
#include "monoreg.h"
#include <dirent.h>
#include <stdint.h>

#define MODULE_KEY "SOFTWARE\\PXISA\\Services\\Peripheral Modules"
#define VI_ATTR_MANF_ID 0x3FFF00D9
#define VI_ATTR_MODEL_CODE 0x3FFF00DF
#define VI_ATTR_MANF_NAME ((int)0xBFFF0072)
#define VI_ATTR_MODEL_NAME ((int)0xBFFF0077)
#define VI_ATTR_PXI_SLOTPATH ((int)0xBFFF0207)
#define VI_ATTR_SLOT 0x3FFF00E8
#define VI_KTATTR_PXI_SIMULATED 0x0FFF0059
#define ERR_NODEV 1
#define ERR_ATTR 2

typedef struct { int intf, bus, dev, func, slot; char vendor[256], model[256], key[1024]; } device_t;
static device_t devices[256];
static int device_count;

static void parse_address(const char *a, device_t *d)
{
    const char *p = a;
    while (*p && (*p < '0' || *p > '9') && *p != ':') p++;
    d->intf = atoi(p);
    d->bus = d->dev = d->func = -1;
    int *out[] = {&d->bus, &d->dev, &d->func};
    for (int i = 0; i < 3 && (p = strstr(p, "::")) != NULL; i++) { p += 2; *out[i] = atoi(p); }
}

static void scan(void)
{
    char dir[2048];
    device_count = 0;
    monoreg_key_file(MODULE_KEY, dir, sizeof dir);
    dir[strlen(dir) - strlen("/values.xml")] = 0;
    DIR *vendors = opendir(dir);
    struct dirent *v, *m;
    while (vendors && (v = readdir(vendors)) != NULL) {
        if (v->d_name[0] == '.' || (!strstr(v->d_name, "keysight") && !strstr(v->d_name, "agilent"))) continue;
        char vdir[4096];
        snprintf(vdir, sizeof vdir, "%s/%s", dir, v->d_name);
        DIR *models = opendir(vdir);
        while (models && (m = readdir(models)) != NULL) {
            char key[1024], list[16384], record[1024], address[512], slot[32];
            if (m->d_name[0] == '.') continue;
            snprintf(key, sizeof key, "%s\\%s\\%s", MODULE_KEY, v->d_name, m->d_name);
            if (monoreg_get(key, "StandInModules", list, sizeof list) != 0) continue;
            for (int i = 0; i < monoreg_count(list, ';') && device_count < 256; i++) {
                device_t *d = &devices[device_count];
                monoreg_field(list, ';', i, record, sizeof record);
                monoreg_field(record, ',', 0, address, sizeof address);
                parse_address(address, d);
                d->slot = monoreg_field(record, ',', 1, slot, sizeof slot) == 0 ? atoi(slot) : -1;
                snprintf(d->vendor, sizeof d->vendor, "%s", v->d_name);
                snprintf(d->model, sizeof d->model, "%s", m->d_name);
                snprintf(d->key, sizeof d->key, "%s", key);
                device_count++;
            }
        }
        if (models) closedir(models);
    }
    if (vendors) closedir(vendors);
}

int PxiGetDeviceIDs(int n, int64_t *ids, int *count)
{
    scan();
    *count = device_count < n ? device_count : n;
    for (int i = 0; i < *count; i++)
        ids[i] = ((int64_t)(devices[i].intf & 0xffff) << 48) | ((int64_t)(devices[i].bus & 0xffff) << 32)
               | ((int64_t)(devices[i].dev & 0xffff) << 16) | (devices[i].func & 0xffff);
    return 0;
}

/* The path strings and the array are malloc'ed: the caller frees them with Marshal.FreeCoTaskMem (free on Mono). */
int PxiGetDeviceIDsAndPpiFilePath(int n, int pathSize, int64_t *ids, char ***paths, int *count)
{
    char ppi[4096] = "";
    PxiGetDeviceIDs(n, ids, count);
    monoreg_get("SOFTWARE\\IVI\\VisaPxiPlugin\\Keysight Modular Instrument", "Library", ppi, sizeof ppi);
    *paths = malloc(sizeof(char *) * (*count > 0 ? *count : 1));
    for (int i = 0; i < *count; i++) {
        (*paths)[i] = malloc(pathSize);
        snprintf((*paths)[i], pathSize, "%s", ppi);
    }
    return 0;
}

int ktPcieOpen(int intf, int bus, int dev, int func, intptr_t *handle)
{
    *handle = 0;
    for (int i = 0; i < device_count; i++)
        if (devices[i].intf == intf && devices[i].bus == bus && devices[i].dev == dev && devices[i].func == func) {
            *handle = i + 1;
            return 0;
        }
    return ERR_NODEV;
}

int ktPcieClose(intptr_t handle) { return handle > 0 && handle <= device_count ? 0 : ERR_NODEV; }

int ktPcieGetSpaceInfo(intptr_t handle, int bar, short *type, uint64_t *base, uint64_t *size)
{
    char bars[4096], item[256];
    if (handle <= 0 || handle > device_count) return ERR_NODEV;
    *type = 0;
    if (monoreg_get(devices[handle - 1].key, "StandInBars", bars, sizeof bars) == 0 && monoreg_field(bars, ',', bar, item, sizeof item) == 0) {
        char *p = item;
        *type = (short)strtol(p, &p, 0);
        if (*p == ':') *base = strtoull(p + 1, &p, 0);
        if (*p == ':') *size = strtoull(p + 1, &p, 0);
    }
    return 0;
}

/* One entry point for the three managed overloads: 16-bit values or a string buffer, by attribute. */
int ktPcieGetDeviceAttribute(intptr_t handle, int attribute, void *value)
{
    char text[256];
    if (handle <= 0 || handle > device_count) return ERR_NODEV;
    device_t *d = &devices[handle - 1];
    switch (attribute) {
    case VI_ATTR_MANF_ID:
    case VI_ATTR_MODEL_CODE:
    case VI_KTATTR_PXI_SIMULATED:
        if (monoreg_get(d->key, attribute == VI_ATTR_MANF_ID ? "PciVendorId" : attribute == VI_ATTR_MODEL_CODE ? "PciModelCode" : "Simulated", text, sizeof text) != 0)
            return ERR_ATTR;
        *(uint16_t *)value = (uint16_t)strtol(text, NULL, 0);
        return 0;
    case VI_ATTR_SLOT: *(int16_t *)value = (int16_t)d->slot; return 0;
    case VI_ATTR_MANF_NAME: strcpy(value, d->vendor); return 0;
    case VI_ATTR_MODEL_NAME: strcpy(value, d->model); return 0;
    case VI_ATTR_PXI_SLOTPATH: sprintf(value, "%d.%d", d->dev, d->func); return 0;
    }
    return ERR_ATTR;
}
