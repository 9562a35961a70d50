/* Stand-in for macOS's sysctlbyname, which SystemChecks calls: answers machdep.cpu.features as an
   Intel Mac with AVX would, and nothing else. Built by Player/Player.csproj. */
#include <stddef.h>
#include <string.h>

int sysctlbyname(const char *name, void *oldp, size_t *oldlenp, void *newp, size_t newlen)
{
    static const char features[] = "FPU VME DE PSE TSC MSR PAE MCE CX8 APIC SEP MTRR PGE MCA CMOV PAT "
                                   "PSE36 CLFSH DS ACPI MMX FXSR SSE SSE2 SS HTT TM PBE SSE3 PCLMULQDQ "
                                   "SSSE3 FMA CX16 SSE4.1 SSE4.2 MOVBE POPCNT AES XSAVE OSXSAVE AVX1.0 F16C";
    (void)newp;
    (void)newlen;
    if (strcmp(name, "machdep.cpu.features") != 0)
        return -1;
    if (oldp != NULL)
    {
        if (*oldlenp < sizeof features)
            return -1;
        memcpy(oldp, features, sizeof features);
    }
    *oldlenp = sizeof features;
    return 0;
}
