/*
 * Stand-in for the SICL I/O library's log entry point (sicl32.dll sicl_put_log), which Agilent.GartaLin.Connectivity's IoLog
 * calls on platforms other than Windows NT. Each entry is written to standard error as one line.
 * Built into libsicl32.so with the rest of stubs/sicl32 by Agilent.GartaLin.Connectivity's project; Agilent.GartaLin.Connectivity.dll.config maps it.
 */
#include <stdio.h>

void sicl_put_log(const char *msg)
{
    fprintf(stderr, "%s\n", msg);
    fflush(stderr);
}
