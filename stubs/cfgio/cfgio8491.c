/*
 * Stand-in for the VXI-over-FireWire configuration DLLs (intfcfg\CfgIo8491.dll and cfg49132.dll), for ConnectionExpert.Server.Components.VxiFirewire.
 * A FireWire VXI interface is present when HKLM\SOFTWARE\Keysight\IO Libraries\CurrentVersion\VxiFirewireInfo\<intf>
 * exists (Mono's registry, see monoreg.h), with int values BoardNumber, CageIdLo, CageIdHi. The notify and refresh
 * calls have no driver to tell and succeed.
 *   gcc -shared -fPIC -o libcfgio8491.so cfgio8491.c
 */
#include "monoreg.h"

typedef struct { int boardNumber; unsigned cageIdLo, cageIdHi; } VxiFirewireInterfaceInfo;

void initialize_dll(void) { }
void uninitialize_dll(void) { }
int getVersion(void) { return 0x10000; }

int get_interface_count(void)
{
    char intfs[MAX_CARDS][1024];
    return reg_cards("VxiFirewireInfo", intfs);
}

int get_interface_info(int index, VxiFirewireInterfaceInfo *info)
{
    char intfs[MAX_CARDS][1024];
    if (!info || index < 0 || index >= reg_cards("VxiFirewireInfo", intfs)) return 0;
    info->boardNumber = (int)reg_int(intfs[index], "BoardNumber", index);
    info->cageIdLo = (unsigned)reg_int(intfs[index], "CageIdLo", 0);
    info->cageIdHi = (unsigned)reg_int(intfs[index], "CageIdHi", 0);
    return 1;
}

int validate_interface_status(const char *section) { (void)section; return 0; }
int refresh_resource_manager(void) { return 0; }
int notify_interface_added(void) { return 0; }
int notify_interface_deleted(int lu, unsigned lo, unsigned hi) { (void)lu; (void)lo; (void)hi; return 0; }
int notify_interface_updated(int failed, unsigned lo, unsigned hi, int changed) { (void)failed; (void)lo; (void)hi; (void)changed; return 0; }
