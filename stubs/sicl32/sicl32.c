/* Stand-in for the native SICL library SICL32.DLL: the three
   exports that LegacyConnectionExpertLauncher calls by ordinal (#201, #202, #203; mapped in
   its LegacyConnectionExpertLauncher.exe.config). Built with the rest of stubs/sicl32 into libsicl32.so by LegacyConnectionExpertLauncher's project
   startConnectionExpert starts the client program named by the environment variable
   CONNECTION_EXPERT_CLIENT; the boolean attributes are kept in this process's memory. */
#include <spawn.h>
#include <stdlib.h>
#include <string.h>

extern char **environ;

enum { SUCCESS = 0, FAIL = 1 };

#define MAX_ATTRIBUTES 64

static struct { char name[512]; int value; } attributes[MAX_ATTRIBUTES];
static int attributeCount;

static int find(const char *visaName, const char *attribute, int add)
{
    char name[512];
    int i;
    if (visaName == NULL || attribute == NULL || strlen(visaName) + strlen(attribute) + 2 > sizeof(name))
        return -1;
    strcpy(name, visaName);
    strcat(name, "\n");
    strcat(name, attribute);
    for (i = 0; i < attributeCount; i++)
        if (strcmp(attributes[i].name, name) == 0)
            return i;
    if (!add || attributeCount == MAX_ATTRIBUTES)
        return -1;
    strcpy(attributes[attributeCount].name, name);
    return attributeCount++;
}

int setAttributeBoolean(const char *visaName, const char *attribute, int value)
{
    int i = find(visaName, attribute, 1);
    if (i < 0)
        return FAIL;
    attributes[i].value = value != 0;
    return SUCCESS;
}

int getAttributeBoolean(const char *visaName, const char *attribute, int *value)
{
    int i = find(visaName, attribute, 0);
    if (i < 0)
        return FAIL;
    *value = attributes[i].value;
    return SUCCESS;
}

int startConnectionExpert(int view)
{
    const char *program = getenv("CONNECTION_EXPERT_CLIENT");
    char *argv[2];
    pid_t pid;
    (void)view;
    if (program == NULL || *program == '\0')
        return FAIL;
    argv[0] = (char *)program;
    argv[1] = NULL;
    return posix_spawnp(&pid, program, NULL, NULL, argv, environ) == 0 ? SUCCESS : FAIL;
}
