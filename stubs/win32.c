/* Stand-in for Windows: the few functions of setupapi.dll, cfgmgr32.dll, kernel32.dll and advapi32.dll
   that src/Alvonix.Core.cs (Native) reaches under Mono on Linux. It is not Windows and asks no hardware:
   it serves the machine described in the text file named by WIN32_STUB_MACHINE (format in README.md),
   read anew when a device list, the ACPI directory or the token is opened. tests/run.sh builds it as
   libsetupapi.so beside the tests, links libcfgmgr32.so and libadvapi32.so to it (one copy, one state),
   and preloads it, since Mono looks for kernel32.dll's functions in its own process.
   Mono's Marshal.GetLastWin32Error reads errno, so the Win32 error codes are set there. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { ID, NAME, DESC, HWIDS, LOCATION, PATHS, BUS, ADDRESS, SPEED, WIDTH, MAXSPEED, MAXWIDTH, STATUS, PROBLEM, PARENT, NFIELDS };
static const char *keys[NFIELDS] = { "id", "name", "desc", "hardwareids", "location", "paths", "bus", "address",
                                     "speed", "width", "maxspeed", "maxwidth", "status", "problem", "parent" };
enum { MAXDEV = 256, MAXPRIV = 64, REG_SZ = 1, REG_DWORD = 4, REG_MULTI_SZ = 7 };
typedef struct { char *f[NFIELDS]; } Dev;
static struct { Dev dev[MAXDEV]; int ndev; char *acpi; char *priv[MAXPRIV]; uint32_t attr[MAXPRIV]; int npriv; int enumerror; } m;
typedef struct { uint32_t cbSize; uint8_t ClassGuid[16]; uint32_t DevInst; void *Reserved; } DevInfo;
typedef struct { uint8_t fmtid[16]; uint32_t pid; } PropKey;
typedef struct { uint32_t Low; int32_t High; } Luid;

static void load(void)
{
    for (int i = 0; i < m.ndev; i++) for (int k = 0; k < NFIELDS; k++) free(m.dev[i].f[k]);
    for (int i = 0; i < m.npriv; i++) free(m.priv[i]);
    free(m.acpi);
    memset(&m, 0, sizeof m);
    const char *path = getenv("WIN32_STUB_MACHINE");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file) return;
    char line[8192];
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!strcmp(line, "[device]")) { if (m.ndev < MAXDEV) m.ndev++; continue; }
        char *value = strchr(line, '=');
        if (line[0] == '#' || !value) continue;
        *value++ = 0;
        if (!strcmp(line, "acpi")) { free(m.acpi); m.acpi = strdup(value); }
        else if (!strcmp(line, "enumerror")) m.enumerror = (int)strtol(value, NULL, 0);
        else if (!strcmp(line, "privilege") && m.npriv < MAXPRIV) {
            char *attr = strchr(value, ' ');
            if (attr) *attr++ = 0;
            m.priv[m.npriv] = strdup(value);
            m.attr[m.npriv++] = attr ? (uint32_t)strtoul(attr, NULL, 0) : 0;
        } else if (m.ndev)
            for (int k = 0; k < NFIELDS; k++)
                if (!strcmp(line, keys[k])) { free(m.dev[m.ndev - 1].f[k]); m.dev[m.ndev - 1].f[k] = strdup(value); }
    }
    fclose(file);
}

/* UTF-8 text to UTF-16 units ending in NUL; with multi, each '|' ends one string and a second NUL ends
   the list. Returns the length in units; writes only within cap. */
static uint32_t utf16(const char *s, uint16_t *out, uint32_t cap, int multi)
{
    uint32_t n = 0;
#define PUT(u) do { if (n < cap) out[n] = (uint16_t)(u); n++; } while (0)
    while (*s) {
        const unsigned char *p = (const unsigned char *)s;
        uint32_t c = *p, len = c < 0x80 ? 1 : c < 0xE0 ? 2 : c < 0xF0 ? 3 : 4;
        if (len > 1) c &= 0x3F >> (len - 1);
        for (uint32_t i = 1; i < len && p[i]; i++) c = c << 6 | (p[i] & 0x3F);
        for (uint32_t i = 0; i < len && *s; i++) s++;
        if (multi && c == '|') PUT(0);
        else if (c >= 0x10000) { PUT(0xD800 + ((c - 0x10000) >> 10)); PUT(0xDC00 + ((c - 0x10000) & 0x3FF)); }
        else PUT(c);
    }
    PUT(0);
    if (multi) PUT(0);
#undef PUT
    return n;
}

static Dev *device(uint32_t inst) { return inst >= 1 && inst <= (uint32_t)m.ndev ? &m.dev[inst - 1] : NULL; }

/* Writes one field as the registry type asks; FALSE with ERROR_INVALID_DATA when the file leaves it out,
   ERROR_INSUFFICIENT_BUFFER when it does not fit. */
static int value(const char *v, uint32_t type, uint8_t *data, uint32_t size, uint32_t *needed)
{
    if (!v) { errno = 13; return 0; }
    uint32_t n;
    if (type == REG_DWORD) {
        uint32_t x = (uint32_t)strtoul(v, NULL, 0);
        n = 4;
        if (data && size >= n) memcpy(data, &x, n);
    } else
        n = 2 * utf16(v, (uint16_t *)data, data ? size / 2 : 0, type == REG_MULTI_SZ);
    if (needed) *needed = n;
    if (!data || size < n) { errno = 122; return 0; }
    return 1;
}

void *SetupDiGetClassDevs(void *cls, const uint16_t *enumerator, void *hwnd, uint32_t flags) { load(); return &m; }

int SetupDiEnumDeviceInfo(void *set, uint32_t index, DevInfo *info)
{
    if (index < (uint32_t)m.ndev) { info->DevInst = index + 1; return 1; }
    errno = m.enumerror ? m.enumerror : 259;
    return 0;
}

int SetupDiGetDeviceInstanceId(void *set, DevInfo *info, uint16_t *id, int size, int *needed)
{
    Dev *d = device(info->DevInst);
    uint32_t n;
    if (!value(d ? d->f[ID] : NULL, REG_SZ, (uint8_t *)id, (uint32_t)size * 2, &n)) return 0;
    if (needed) *needed = (int)(n / 2);
    return 1;
}

int SetupDiGetDeviceRegistryProperty(void *set, DevInfo *info, uint32_t prop, uint32_t *type, uint8_t *data, uint32_t size, uint32_t *needed)
{
    static const struct { uint32_t prop; int field; uint32_t type; } props[] = {
        { 0x00, DESC, REG_SZ }, { 0x01, HWIDS, REG_MULTI_SZ }, { 0x0C, NAME, REG_SZ }, { 0x0D, LOCATION, REG_SZ },
        { 0x15, BUS, REG_DWORD }, { 0x1C, ADDRESS, REG_DWORD }, { 0x23, PATHS, REG_MULTI_SZ } };
    Dev *d = device(info->DevInst);
    for (size_t i = 0; d && i < sizeof props / sizeof *props; i++)
        if (props[i].prop == prop) { *type = props[i].type; return value(d->f[props[i].field], props[i].type, data, size, needed); }
    errno = 13;
    return 0;
}

/* Only the PCI link keys of {3AB22E31-8264-4B4E-9AF5-A8D2D8E33E62}: 9 and 10 the current speed and width,
   11 and 12 the maximum ones, each a DEVPROP_TYPE_UINT32; any other key is ERROR_NOT_FOUND. */
int SetupDiGetDeviceProperty(void *set, DevInfo *info, const PropKey *key, uint32_t *type, uint8_t *data, uint32_t size, uint32_t *needed, uint32_t flags)
{
    static const uint8_t pci[16] = { 0x31, 0x2E, 0xB2, 0x3A, 0x64, 0x82, 0x4E, 0x4B, 0x9A, 0xF5, 0xA8, 0xD2, 0xD8, 0xE3, 0x3E, 0x62 };
    Dev *d = device(info->DevInst);
    const char *v = d && !memcmp(key->fmtid, pci, 16) && key->pid >= 9 && key->pid <= 12 ? d->f[SPEED + key->pid - 9] : NULL;
    if (!v) { errno = 1168; return 0; }
    *type = 7;
    return value(v, REG_DWORD, data, size, needed);
}

int SetupDiDestroyDeviceInfoList(void *set) { return 1; }

/* Config Manager calls return CR_SUCCESS (0), or CR_NO_SUCH_DEVNODE (0x0D) where the file gives no value.
   A parent is the handle of its child with bit 16 set. */
uint32_t CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t inst, uint32_t flags)
{
    Dev *d = device(inst);
    if (!d || !d->f[STATUS]) return 0x0D;
    *status = (uint32_t)strtoul(d->f[STATUS], NULL, 0);
    *problem = d->f[PROBLEM] ? (uint32_t)strtoul(d->f[PROBLEM], NULL, 0) : 0;
    return 0;
}

uint32_t CM_Get_Parent(uint32_t *parent, uint32_t inst, uint32_t flags)
{
    Dev *d = device(inst);
    if (!d || !d->f[PARENT]) return 0x0D;
    *parent = inst | 0x10000;
    return 0;
}

uint32_t CM_Get_Device_ID(uint32_t inst, uint16_t *id, int size, uint32_t flags)
{
    Dev *d = device(inst & 0xFFFF);
    const char *v = d ? d->f[inst & 0x10000 ? PARENT : ID] : NULL;
    if (!v) return 0x0D;
    return utf16(v, id, (uint32_t)size, 0) <= (uint32_t)size ? 0 : 0x1A;
}

/* The ACPI directory: the signatures of the file's acpi line, packed 4 bytes each. With no acpi line
   there is no directory: 0 and ERROR_NOT_FOUND. */
uint32_t EnumSystemFirmwareTables(uint32_t provider, uint8_t *data, uint32_t size)
{
    load();
    uint32_t n = 0;
    for (char *t = m.acpi ? strtok(m.acpi, " ") : NULL; provider == 0x41435049 && t; t = strtok(NULL, " ")) {
        if (data && n + 4 <= size) memcpy(data + n, t, 4);
        n += 4;
    }
    if (!n) errno = 1168;
    return n;
}

void *GetCurrentProcess(void) { return (void *)-1; }
int CloseHandle(void *handle) { return 1; }
int OpenProcessToken(void *process, uint32_t access, void **token) { load(); *token = &m; return 1; }

/* A privilege's LUID is the FNV-1a hash of its UTF-16 name, so that a name and its LUID always agree. */
static uint32_t luid_of(const uint16_t *name)
{
    uint32_t h = 2166136261u;
    for (; *name; name++) h = (h ^ *name) * 16777619u;
    return h;
}

int LookupPrivilegeValue(const uint16_t *system, const uint16_t *name, Luid *luid)
{
    luid->Low = luid_of(name);
    luid->High = 0;
    return 1;
}

/* TokenPrivileges (3) only: a count, then LUID low, LUID high and attributes for each privilege of the file. */
int GetTokenInformation(void *token, int cls, uint8_t *data, int size, int *needed)
{
    if (cls != 3) { errno = 87; return 0; }
    *needed = 4 + 12 * m.npriv;
    if (!data || size < *needed) { errno = 122; return 0; }
    memcpy(data, &m.npriv, 4);
    for (int i = 0; i < m.npriv; i++) {
        uint16_t name[256];
        uint32_t entry[3] = { 0, 0, m.attr[i] };
        utf16(m.priv[i], name, 256, 0);
        name[255] = 0;
        entry[0] = luid_of(name);
        memcpy(data + 4 + 12 * i, entry, 12);
    }
    return 1;
}
