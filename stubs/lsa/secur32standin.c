/*
 * Stand-in for the Windows LSA (secur32.dll) with the DrasaVioAP authentication package,
 * which the Client (Melvator.DrasaVio.CSALnetClient) talks to. It has the five secur32
 * calls that Client.cs imports. LsaCallAuthenticationPackage does what the DrasaVioAP
 * package does for the client: it relays the request bytes unchanged to the DrasaVio
 * service's request socket on this machine and hands back the service's reply.
 *
 * - Service socket: TCP 127.0.0.1, port 7455, or the port in $DRASAVIO_SERVICE_PORT.
 *   One connection per call: send 4-byte little-endian length + request, read one reply
 *   framed the same way, close.
 * - Success: returns STATUS_SUCCESS with protocol status 2 (the package's "done").
 * - Service not reachable, or the connection breaks before a whole reply is read:
 *   returns STATUS_NO_LOGON_SERVERS (0xC000005E) and sets the protocol status to it too.
 * - Only the package name "DrasaVioAP" is known (else STATUS_NO_SUCH_PACKAGE 0xC00000FE).
 *
 * Build: gcc -shared -fPIC -O2 -o libsecur32standin.so secur32standin.c
 * Mono maps secur32.dll to it with <dllmap dll="i:secur32.dll" target="libsecur32standin.so"/>.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define STATUS_SUCCESS          0x00000000u
#define STATUS_INVALID_HANDLE   0xC0000008u
#define STATUS_NO_MEMORY        0xC0000017u
#define STATUS_NO_LOGON_SERVERS 0xC000005Eu
#define STATUS_NO_SUCH_PACKAGE  0xC00000FEu

#define DRASAVIO_SERVICE_PORT   7455
#define DRASAVIOAP_PACKAGE_ID   1u
#define DRASAVIOAP_DONE         2u
#define MAX_REPLY_LENGTH        (16u * 1024u * 1024u)

typedef struct
{
    uint16_t Length;
    uint16_t MaximumLength;
    char *Buffer;
} LSA_STRING;

/* The only connection handle there is; the LSA state lives in the service. */
static int lsa_connection;

uint32_t LsaConnectUntrusted(void **LsaHandle)
{
    *LsaHandle = &lsa_connection;
    return STATUS_SUCCESS;
}

uint32_t LsaDeregisterLogonProcess(void *LsaHandle)
{
    return LsaHandle == &lsa_connection ? STATUS_SUCCESS : STATUS_INVALID_HANDLE;
}

uint32_t LsaLookupAuthenticationPackage(void *LsaHandle, LSA_STRING *PackageName, uint32_t *AuthenticationPackage)
{
    static const char name[] = "DrasaVioAP";

    if (LsaHandle != &lsa_connection)
    {
        return STATUS_INVALID_HANDLE;
    }
    if (PackageName == NULL || PackageName->Buffer == NULL || PackageName->Length != sizeof(name) - 1
        || memcmp(PackageName->Buffer, name, sizeof(name) - 1) != 0)
    {
        return STATUS_NO_SUCH_PACKAGE;
    }
    *AuthenticationPackage = DRASAVIOAP_PACKAGE_ID;
    return STATUS_SUCCESS;
}

static int send_all(int fd, const void *data, size_t length)
{
    const char *p = data;
    while (length > 0)
    {
        ssize_t n = send(fd, p, length, MSG_NOSIGNAL);
        if (n <= 0)
        {
            return -1;
        }
        p += n;
        length -= (size_t)n;
    }
    return 0;
}

static int recv_all(int fd, void *data, size_t length)
{
    char *p = data;
    while (length > 0)
    {
        ssize_t n = recv(fd, p, length, 0);
        if (n <= 0)
        {
            return -1;
        }
        p += n;
        length -= (size_t)n;
    }
    return 0;
}

static int service_port(void)
{
    const char *s = getenv("DRASAVIO_SERVICE_PORT");
    if (s != NULL && *s != '\0')
    {
        char *end;
        long port = strtol(s, &end, 10);
        if (*end == '\0' && port > 0 && port < 65536)
        {
            return (int)port;
        }
    }
    return DRASAVIO_SERVICE_PORT;
}

uint32_t LsaCallAuthenticationPackage(void *LsaHandle, uint32_t AuthenticationPackage,
    const void *ProtocolSubmitBuffer, uint32_t SubmitBufferLength,
    void **ProtocolReturnBuffer, uint32_t *ReturnBufferLength, uint32_t *ProtocolStatus)
{
    uint32_t status = STATUS_NO_LOGON_SERVERS;
    unsigned char header[4];
    uint32_t length;
    unsigned char *reply = NULL;
    struct sockaddr_in address;
    int fd;

    *ProtocolReturnBuffer = NULL;
    *ReturnBufferLength = 0;
    if (LsaHandle != &lsa_connection)
    {
        *ProtocolStatus = STATUS_INVALID_HANDLE;
        return STATUS_INVALID_HANDLE;
    }
    if (AuthenticationPackage != DRASAVIOAP_PACKAGE_ID)
    {
        *ProtocolStatus = STATUS_NO_SUCH_PACKAGE;
        return STATUS_NO_SUCH_PACKAGE;
    }

    memset(&address, 0, sizeof(address));
    address.sin_family = AF_INET;
    address.sin_port = htons((uint16_t)service_port());
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);

    fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0)
    {
        *ProtocolStatus = status;
        return status;
    }
    header[0] = (unsigned char)SubmitBufferLength;
    header[1] = (unsigned char)(SubmitBufferLength >> 8);
    header[2] = (unsigned char)(SubmitBufferLength >> 16);
    header[3] = (unsigned char)(SubmitBufferLength >> 24);
    if (connect(fd, (struct sockaddr *)&address, sizeof(address)) == 0
        && send_all(fd, header, 4) == 0
        && send_all(fd, ProtocolSubmitBuffer, SubmitBufferLength) == 0
        && recv_all(fd, header, 4) == 0)
    {
        length = header[0] | (uint32_t)header[1] << 8 | (uint32_t)header[2] << 16 | (uint32_t)header[3] << 24;
        if (length == 0)
        {
            status = STATUS_SUCCESS;
        }
        else if (length <= MAX_REPLY_LENGTH)
        {
            reply = malloc(length);
            if (reply == NULL)
            {
                status = STATUS_NO_MEMORY;
            }
            else if (recv_all(fd, reply, length) == 0)
            {
                status = STATUS_SUCCESS;
            }
        }
    }
    close(fd);

    if (status != STATUS_SUCCESS)
    {
        free(reply);
        *ProtocolStatus = status;
        return status;
    }
    *ProtocolReturnBuffer = reply;
    *ReturnBufferLength = reply != NULL ? length : 0;
    *ProtocolStatus = DRASAVIOAP_DONE;
    return STATUS_SUCCESS;
}

uint32_t LsaFreeReturnBuffer(void *Buffer)
{
    free(Buffer);
    return STATUS_SUCCESS;
}
