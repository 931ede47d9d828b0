/* Stand-in for the three Windows calls of TeldeTia.Native on Linux: ntdll RtlGetVersion,
   kernel32 GetNativeSystemInfo and wintrust WinVerifyTrust. Windows is not rebuilt here:
   the version and processor come from WINDOWS_VERSION and WINDOWS_ARCH, and WinVerifyTrust
   only asks that a file be a PE with a certificate table; it does not judge the signature.
   The structs follow the layouts of Native. Built and loaded by stubs/host. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t Size, Major, Minor, Build, Platform; uint16_t ServicePack[128]; } VersionInfo;
typedef struct { uint16_t Architecture, Reserved; uint32_t PageSize; void *MinimumAddress, *MaximumAddress, *ProcessorMask; uint32_t ProcessorCount, ProcessorType, AllocationGranularity; uint16_t ProcessorLevel, ProcessorRevision; } SystemInfo;
typedef struct { uint32_t Size; uint16_t *Path; void *FileHandle, *KnownSubject; } TrustFile;
typedef struct { uint32_t Size; void *PolicyCallback, *SIPClient; uint32_t UIChoice, RevocationChecks, UnionChoice; TrustFile *File; uint32_t StateAction; void *StateData; uint16_t *URL; uint32_t ProviderFlags, UIContext; } TrustData;

int RtlGetVersion(VersionInfo *version)
{
    const char *value = getenv("WINDOWS_VERSION"); unsigned major, minor, build; char extra;
    if (sscanf(value ? value : "10.0.22631", "%u.%u.%u%c", &major, &minor, &build, &extra) != 3) return (int)0xC000000D;
    version->Major = major; version->Minor = minor; version->Build = build;
    return 0;
}

void GetNativeSystemInfo(SystemInfo *info)
{
    const char *value = getenv("WINDOWS_ARCH");
    memset(info, 0, sizeof *info);
#if defined(__x86_64__)
    info->Architecture = 9;
#elif defined(__aarch64__)
    info->Architecture = 12;
#else
    info->Architecture = 0;
#endif
    if (value) info->Architecture = (uint16_t)strtoul(value, NULL, 10);
}

static uint32_t read32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

/* Whether the file is a PE whose certificate table (data directory 4) is not empty. */
static int signed_pe(const char *path)
{
    unsigned char head[4096]; size_t n; FILE *f = fopen(path, "rb");
    if (!f) return 0;
    n = fread(head, 1, sizeof head, f); fclose(f);
    if (n < 256 || head[0] != 'M' || head[1] != 'Z') return 0;
    uint32_t pe = read32(head + 0x3C), opt = pe + 24;
    if (pe > n - 176 || memcmp(head + pe, "PE\0\0", 4)) return 0;
    uint16_t magic = head[opt] | head[opt + 1] << 8;
    uint32_t dirs = opt + (magic == 0x20b ? 112 : 96);
    if ((magic != 0x10b && magic != 0x20b) || read32(head + dirs - 4) < 5) return 0;
    return read32(head + dirs + 4 * 8 + 4) != 0;
}

int WinVerifyTrust(void *window, void *action, TrustData *data)
{
    char path[4096]; size_t n = 0;
    if (data->StateAction == 2) return 0;
    /* UTF-16 to UTF-8. */
    for (const uint16_t *w = data->File->Path; *w && n < sizeof path - 5; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        if (c < 0x80) path[n++] = c;
        else if (c < 0x800) { path[n++] = 0xC0 | c >> 6; path[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { path[n++] = 0xE0 | c >> 12; path[n++] = 0x80 | (c >> 6 & 63); path[n++] = 0x80 | (c & 63); }
        else { path[n++] = 0xF0 | c >> 18; path[n++] = 0x80 | (c >> 12 & 63); path[n++] = 0x80 | (c >> 6 & 63); path[n++] = 0x80 | (c & 63); }
    }
    path[n] = 0;
    return signed_pe(path) ? 0 : (int)0x800B0100;
}
