/*
 * Stand-in for the GPIB PCI/PCIe card configuration DLL (intfcfg\CfgIoGpibPci.dll, Cdecl), for ConnectionExpert.Server.Components.GpibPci.
 * A card is present when HKLM\SOFTWARE\Keysight\IO Libraries\CurrentVersion\GpibPciPnpInfo\<card> exists (Mono's
 * registry, see monoreg.h), with int values VendorID, ProductID, SecondaryID, SerialNumber, SerialNumberPrefix.
 *   gcc -shared -fPIC -o libcfgiogpibpci.so cfgiogpibpci.c
 */
#include "monoreg.h"

typedef struct { int found; unsigned vid, model, secId, sn, snPrefix; } GpibPciInterfaceInfo;

int initializeDll(void) { return 1; }
void uninitializeDll(void) { }
int getVersion(void) { return 0x10000; }

int getInterfaceCount(void)
{
    char cards[MAX_CARDS][1024];
    return reg_cards("GpibPciPnpInfo", cards);
}

int getInterfaceInfo(int index, GpibPciInterfaceInfo *info)
{
    char cards[MAX_CARDS][1024];
    if (!info || index < 0 || index >= reg_cards("GpibPciPnpInfo", cards)) return 0;
    info->found = 1;
    info->vid = (unsigned)reg_int(cards[index], "VendorID", 0);
    info->model = (unsigned)reg_int(cards[index], "ProductID", 0);
    info->secId = (unsigned)reg_int(cards[index], "SecondaryID", 0);
    info->sn = (unsigned)reg_int(cards[index], "SerialNumber", 0);
    info->snPrefix = (unsigned)reg_int(cards[index], "SerialNumberPrefix", 0);
    return 1;
}
