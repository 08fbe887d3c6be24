/*
 * Stand-in for Windows' setupapi.dll and advapi32.dll, so that ListPorts runs off Windows.
 * Only the calls that ComPortInfo makes, with Windows' layouts: the reserved fields are
 * pointer-sized, and a structure whose cbSize is not its size here is refused. The present
 * device interfaces come from the file named by SERIAL_DEVICES, read by SetupDiGetClassDevs:
 * one line per interface, tab-separated: interface class GUID, PortName, friendly name.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAX_HANDLES 64
#define SPDRP_FRIENDLYNAME 12
#define REG_SZ 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { int cbSize; GUID classGuid; int devInst; uintptr_t reserved; } SP_DEVINFO_DATA;
typedef struct { int cbSize; GUID interfaceClassGuid; int flags; uintptr_t reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { char *port, *friendly; } DEVICE;
typedef struct { DEVICE *devices; int count; } DEVICE_SET;

static DEVICE_SET *sets[MAX_HANDLES];
static DEVICE *keys[MAX_HANDLES];

static int take_slot(void **table, void *item)
{
    for (int i = 0; i < MAX_HANDLES; i++)
        if (!table[i]) { table[i] = item; return i + 1; }
    return -1;
}

/* A device is its index in its set: devInst in SP_DEVINFO_DATA, reserved in SP_DEVICE_INTERFACE_DATA. */
static DEVICE *device_of(intptr_t set, int index)
{
    DEVICE_SET *s = set > 0 && set <= MAX_HANDLES ? sets[set - 1] : NULL;
    return s && index >= 0 && index < s->count ? &s->devices[index] : NULL;
}

static DEVICE *device_in(intptr_t set, const SP_DEVINFO_DATA *devinfo)
{
    return devinfo->cbSize == sizeof *devinfo ? device_of(set, devinfo->devInst) : NULL;
}

intptr_t SetupDiGetClassDevs(const GUID *g, int enumerator, void *hwnd, int flags)
{
    char guid[37], line[1024];
    snprintf(guid, sizeof guid, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->d1, g->d2, g->d3,
             g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
    DEVICE_SET *set = calloc(1, sizeof *set);
    const char *path = getenv("SERIAL_DEVICES");
    FILE *f = path ? fopen(path, "r") : NULL;
    while (f && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *port = strchr(line, '\t'), *friendly = port ? strchr(port + 1, '\t') : NULL;
        if (!friendly) continue;
        *port++ = 0;
        *friendly++ = 0;
        if (strcasecmp(line, guid) != 0) continue;
        set->devices = realloc(set->devices, (set->count + 1) * sizeof *set->devices);
        set->devices[set->count++] = (DEVICE){ strdup(port), strdup(friendly) };
    }
    if (f) fclose(f);
    return take_slot((void **)sets, set);
}

int SetupDiEnumDeviceInterfaces(intptr_t set, void *devinfo, const GUID *g, int index,
                                SP_DEVICE_INTERFACE_DATA *iface)
{
    if (iface->cbSize != sizeof *iface) return 0;
    iface->interfaceClassGuid = *g;
    iface->flags = 1; /* SPINT_ACTIVE */
    iface->reserved = index;
    return device_of(set, index) != NULL;
}

int SetupDiGetDeviceInterfaceDetail(intptr_t set, const SP_DEVICE_INTERFACE_DATA *iface, void *detail,
                                    int size, int *required, SP_DEVINFO_DATA *devinfo)
{
    if (iface->cbSize != sizeof *iface || devinfo->cbSize != sizeof *devinfo) return 0;
    devinfo->devInst = iface->reserved;
    *required = 4 + 2 * 256;
    return 0;
}

int SetupDiGetDeviceRegistryProperty(intptr_t set, const SP_DEVINFO_DATA *devinfo, int property, int *type,
                                     char *buffer, int size, int *required)
{
    DEVICE *d = device_in(set, devinfo);
    if (!d || property != SPDRP_FRIENDLYNAME || !*d->friendly) return 0;
    *type = REG_SZ;
    *required = strlen(d->friendly) + 1;
    if (*required > size) return 0;
    memcpy(buffer, d->friendly, *required);
    return 1;
}

intptr_t SetupDiOpenDevRegKey(intptr_t set, const SP_DEVINFO_DATA *devinfo, int scope, int profile, int kind, int sam)
{
    DEVICE *d = device_in(set, devinfo);
    return d ? take_slot((void **)keys, d) : -1;
}

int RegQueryValueExW(intptr_t key, const uint16_t *name, int reserved, unsigned *type, uint16_t *data,
                     unsigned *cbData)
{
    DEVICE *d = key > 0 && key <= MAX_HANDLES ? keys[key - 1] : NULL;
    const char *want = "portname";
    while (*want && *name && (*name | 0x20) == *want) name++, want++;
    if (!d || *want || *name || !*d->port) return ERROR_FILE_NOT_FOUND;
    unsigned needed = 2 * (strlen(d->port) + 1);
    if (needed > *cbData) { *cbData = needed; return ERROR_MORE_DATA; }
    for (size_t i = 0; i <= strlen(d->port); i++) data[i] = (unsigned char)d->port[i];
    *type = REG_SZ;
    *cbData = needed;
    return 0;
}

int RegCloseKey(intptr_t key)
{
    if (key > 0 && key <= MAX_HANDLES) keys[key - 1] = NULL;
    return 0;
}

unsigned SetupDiDestroyDeviceInfoList(intptr_t set)
{
    DEVICE_SET *s = set > 0 && set <= MAX_HANDLES ? sets[set - 1] : NULL;
    if (!s) return 0;
    for (int i = 0; i < s->count; i++) free(s->devices[i].port), free(s->devices[i].friendly);
    free(s->devices);
    free(s);
    sets[set - 1] = NULL;
    return 1;
}
