/*
 * Stand-in for the GPIB-VXI command-module configuration DLL (intfcfg\CfgIoGpibVxi.dll), for ConnectionExpert.Server.Components.GpibVxi.
 * A command module is present when a key HKLM\SOFTWARE\Keysight\IO Libraries\CurrentVersion\GpibVxiInfo\<module>
 * (Mono's registry, see monoreg.h) names its GPIB interface and address: Interface (string, e.g. "GPIB0"; compared
 * without case) and PrimaryAddress (int). No VXI device answers behind it: getDevices finds none.
 *   gcc -shared -fPIC -o libcfgiogpibvxi.so cfgiogpibvxi.c
 */
#include <strings.h>
#include "monoreg.h"

typedef struct {
    unsigned short manufId, modelCode, devClass, addrSpace;
    void *memOffset, *memSize;
    unsigned short slotNumber, mainFrameLa, cmdrLa;
    char immServ;
    unsigned short gpibPAddr, gpibSAddr;
} GpibVxiInfo;

/* 1 + the index of the module at (intf, pa), or 0. */
static int find_module(const char *intf, int pa)
{
    char modules[MAX_CARDS][1024], name[64];
    int n = reg_cards("GpibVxiInfo", modules);
    for (int i = 0; intf && i < n; i++) {
        reg_string(modules[i], "Interface", name, sizeof name);
        if (strcasecmp(name, intf) == 0 && reg_int(modules[i], "PrimaryAddress", -1) == pa) return i + 1;
    }
    return 0;
}

void *initializeDll(const char *cmdModIntf, int pa) { return (void *)(long)find_module(cmdModIntf, pa); }
int uninitializeDll(void *handle) { (void)handle; return 0; }

int openGpibVxi(const char *cmdModIntf, int pa, int *vi)
{
    int module = find_module(cmdModIntf, pa);
    if (vi) *vi = module ? 0x100 + module : 0;
    return module ? 0 : -1;
}

void closeGpibVxi(int vi) { (void)vi; }
int getVersion(void) { return 0x10000; }

int getDevices(int vi, unsigned short *numDevs, unsigned char *las)
{
    (void)las;
    if (numDevs) *numDevs = 0;
    return vi > 0x100 ? 0 : -1;
}

int getDeviceInfo(int vi, GpibVxiInfo *info, int la)
{
    (void)vi; (void)la;
    if (info) memset(info, 0, sizeof *info);
    return -1;  /* no device at any logical address */
}
