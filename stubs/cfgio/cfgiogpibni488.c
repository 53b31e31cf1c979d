/*
 * Stand-in for the third-party NI-488.2 board configuration DLL (intfcfg\CfgIoGpibNi488.dll, Cdecl), for ConnectionExpert.Server.Components.NI488.
 * A board is present when HKLM\SOFTWARE\Keysight\IO Libraries\CurrentVersion\GpibNi488Info\<board> exists (Mono's
 * registry, see monoreg.h), with int values BoardNumber, PrimaryAddress, SecondaryAddress, SystemController.
 *   gcc -shared -fPIC -o libcfgiogpibni488.so cfgiogpibni488.c
 */
#include "monoreg.h"

typedef struct { int boardNumber, primaryAddress, secondaryAddress, systemController; } GpibNi488InterfaceInfo;

void initializeDll(void) { }
void uninitializeDll(void) { }
int getVersion(void) { return 0x10000; }

int getInterfaceCount(void)
{
    char boards[MAX_CARDS][1024];
    return reg_cards("GpibNi488Info", boards);
}

int getInterfaceInfo(int index, GpibNi488InterfaceInfo *info)
{
    char boards[MAX_CARDS][1024];
    if (!info || index < 0 || index >= reg_cards("GpibNi488Info", boards)) return 0;
    info->boardNumber = (int)reg_int(boards[index], "BoardNumber", index);
    info->primaryAddress = (int)reg_int(boards[index], "PrimaryAddress", 0);
    info->secondaryAddress = (int)reg_int(boards[index], "SecondaryAddress", -1);
    info->systemController = (int)reg_int(boards[index], "SystemController", 1);
    return 1;
}
