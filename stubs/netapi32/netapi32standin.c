/*
 * Stand-in for the two Windows netapi32.dll calls that the common library's DomainConfigUtil imports:
 * DsRoleGetPrimaryDomainInformation (level DsRolePrimaryDomainInfoBasic) and DsRoleFreeMemory.
 * The machine's role and domain names come from the environment:
 *
 * - DRASAVIO_MACHINE_ROLE: the DSROLE_MACHINE_ROLE number (0 standalone workstation,
 *   1 member workstation, 2 standalone server, 3 member server, 4 backup DC, 5 primary DC);
 *   default 2.
 * - DRASAVIO_DOMAIN: the flat (NetBIOS) domain name; default the host name up to its first
 *   dot, which is what Mono gives as Environment.UserDomainName.
 * - DRASAVIO_DOMAIN_DNS, DRASAVIO_FOREST: the DNS domain and forest names; default none.
 *
 * The strings are UTF-16 (LPWSTR), as the Unicode structure on Windows.
 *
 * Build: gcc -shared -fPIC -O2 -o libnetapi32standin.so netapi32standin.c
 * Mono maps netapi32.dll to it with <dllmap dll="i:netapi32.dll" target="libnetapi32standin.so"/>.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_SUCCESS           0u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_NOT_ENOUGH_MEMORY 8u

#define DSROLE_PRIMARY_DOMAIN_INFO_BASIC_LEVEL 1
#define DSROLE_ROLE_STANDALONE_SERVER 2

typedef struct
{
    int32_t MachineRole;
    uint32_t Flags;
    uint16_t *DomainNameFlat;
    uint16_t *DomainNameDns;
    uint16_t *DomainForestName;
    uint8_t DomainGuid[16];
} DSROLE_PRIMARY_DOMAIN_INFO_BASIC;

/* A UTF-16 copy of an ASCII/UTF-8 value (bytes above 127 are kept as single units), or NULL. */
static uint16_t *wide(const char *s)
{
    size_t i, n;
    uint16_t *w;

    if (s == NULL || *s == '\0')
    {
        return NULL;
    }
    n = strlen(s);
    w = calloc(n + 1, sizeof(uint16_t));
    if (w != NULL)
    {
        for (i = 0; i < n; i++)
        {
            w[i] = (unsigned char)s[i];
        }
    }
    return w;
}

uint32_t DsRoleGetPrimaryDomainInformation(const uint16_t *server, int32_t level, void **buffer)
{
    DSROLE_PRIMARY_DOMAIN_INFO_BASIC *info;
    const char *role = getenv("DRASAVIO_MACHINE_ROLE");
    const char *flat = getenv("DRASAVIO_DOMAIN");
    char host[256];

    (void)server;
    *buffer = NULL;
    if (level != DSROLE_PRIMARY_DOMAIN_INFO_BASIC_LEVEL)
    {
        return ERROR_INVALID_PARAMETER;
    }
    info = calloc(1, sizeof(*info));
    if (info == NULL)
    {
        return ERROR_NOT_ENOUGH_MEMORY;
    }
    info->MachineRole = role != NULL && *role != '\0' ? atoi(role) : DSROLE_ROLE_STANDALONE_SERVER;
    if (flat == NULL || *flat == '\0')
    {
        if (gethostname(host, sizeof(host) - 1) != 0)
        {
            host[0] = '\0';
        }
        host[sizeof(host) - 1] = '\0';
        host[strcspn(host, ".")] = '\0';
        flat = host;
    }
    info->DomainNameFlat = wide(flat);
    info->DomainNameDns = wide(getenv("DRASAVIO_DOMAIN_DNS"));
    info->DomainForestName = wide(getenv("DRASAVIO_FOREST"));
    *buffer = info;
    return ERROR_SUCCESS;
}

void DsRoleFreeMemory(void *buffer)
{
    DSROLE_PRIMARY_DOMAIN_INFO_BASIC *info = buffer;

    if (info != NULL)
    {
        free(info->DomainNameFlat);
        free(info->DomainNameDns);
        free(info->DomainForestName);
        free(info);
    }
}
