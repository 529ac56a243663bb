/*
 * Stand-in for the native YubiKey helper CSALcClient.dll that the client library's Client
 * (Melvator.DrasaVio.CSALnetClient) imports: the same calls, over ONE emulated YubiKey.
 *
 * The key is the file named by $CSALC_YUBIKEY_FILE: it is plugged in while that file exists
 * (no variable or no file: no key). The file's first line is the key's serial (decimal);
 * ProgramYubiKey writes the programmed identity after it and UnprogramYubiKey removes it:
 *   1234567
 *   aes <32 hex>
 *   publicid <0..32 hex, even>
 *   privateid <12 hex>
 *   crsecret <40 hex>
 * GetYubiKeyState gives Client.KeyState: 0 no key, 1 serial only (unconfigured), 2 identity
 * written (configured), 3 file unreadable or first line not a serial (can't tell).
 * Program/Unprogram give Client.YKLIB_RC: 0 OK, 1 failure (no serial to keep), 3 bad hex
 * parameter, 4 no key, 6 file not written.
 *
 * Build: gcc -shared -fPIC -O2 -o libcsalcclientstandin.so csalcclientstandin.c
 * Mono maps CSALcClient.dll to it with <dllmap dll="i:CSALcClient.dll" target="libcsalcclientstandin.so"/>.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum KeyState { KEY_NOT_FOUND = 0, KEY_UNCONFIGURED = 1, KEY_CONFIGURED = 2, KEY_CANTTELL = 3 };

enum YKLIB_RC
{
    YKLIB_OK = 0x00,
    YKLIB_FAILURE = 0x01,
    YKLIB_INVALID_PARAMETER = 0x03,
    YKLIB_NO_DEVICE = 0x04,
    YKLIB_WRITE_ERROR = 0x06,
};

/* The real library starts its log under this name; the stand-in keeps no log. */
void CSALcClientInitialize(const uint16_t *logname)
{
    (void)logname;
}

void CSALcClientFinalize(void)
{
}

static const char *key_file(void)
{
    const char *path = getenv("CSALC_YUBIKEY_FILE");
    return path != NULL && *path != '\0' ? path : NULL;
}

/* Reads the key file: KEY_NOT_FOUND, KEY_CANTTELL, or (with *serial set) KEY_UNCONFIGURED
 * or KEY_CONFIGURED. */
static enum KeyState read_key(uint32_t *serial)
{
    const char *path = key_file();
    char line[256];
    char *end;
    unsigned long value;
    enum KeyState state = KEY_UNCONFIGURED;
    FILE *f;

    *serial = 0;
    if (path == NULL)
    {
        return KEY_NOT_FOUND;
    }
    f = fopen(path, "r");
    if (f == NULL)
    {
        return errno == ENOENT ? KEY_NOT_FOUND : KEY_CANTTELL;
    }
    errno = 0;
    if (fgets(line, sizeof(line), f) == NULL || line[0] < '0' || line[0] > '9'
        || (value = strtoul(line, &end, 10)) > UINT32_MAX || errno != 0
        || (*end != '\0' && *end != '\n' && *end != '\r'))
    {
        fclose(f);
        return KEY_CANTTELL;
    }
    while (fgets(line, sizeof(line), f) != NULL)
    {
        if (line[strspn(line, " \t\r\n")] != '\0')
        {
            state = KEY_CONFIGURED;
        }
    }
    fclose(f);
    *serial = (uint32_t)value;
    return state;
}

/* Writes the serial line and, when aes is given, the identity lines. */
static enum YKLIB_RC write_key(uint32_t serial, const char *aes, const char *publicid,
    const char *privateid, const char *crsecret)
{
    FILE *f = fopen(key_file(), "w");
    int bad;

    if (f == NULL)
    {
        return YKLIB_WRITE_ERROR;
    }
    bad = fprintf(f, "%u\n", serial) < 0;
    if (aes != NULL)
    {
        bad |= fprintf(f, "aes %s\npublicid %s\nprivateid %s\ncrsecret %s\n",
            aes, publicid, privateid, crsecret) < 0;
    }
    bad |= fclose(f) != 0;
    return bad ? YKLIB_WRITE_ERROR : YKLIB_OK;
}

/* Copies a UTF-16 hex string of min..max digits (even count) into out; 0 if it is not one. */
static int hex_param(const uint16_t *s, size_t min, size_t max, char *out)
{
    size_t n = 0;

    if (s == NULL)
    {
        return 0;
    }
    for (; s[n] != 0; n++)
    {
        uint16_t c = s[n];
        if (n >= max || !((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
        {
            return 0;
        }
        out[n] = (char)c;
    }
    out[n] = '\0';
    return n >= min && n % 2 == 0;
}

int GetYubiKeyState(void)
{
    uint32_t serial;
    return read_key(&serial);
}

uint32_t GetYubiKeySerial(void)
{
    uint32_t serial;
    read_key(&serial);
    return serial;
}

int ProgramYubiKey(const uint16_t *aesHex, const uint16_t *publicidHex, const uint16_t *privateidHex,
    const uint16_t *crSecretHex, uint32_t *serialOut)
{
    char aes[33], publicid[33], privateid[13], crsecret[41];
    uint32_t serial;
    enum KeyState state;
    enum YKLIB_RC rc;

    *serialOut = 0;
    if (!hex_param(aesHex, 32, 32, aes) || !hex_param(publicidHex, 0, 32, publicid)
        || !hex_param(privateidHex, 12, 12, privateid) || !hex_param(crSecretHex, 40, 40, crsecret))
    {
        return YKLIB_INVALID_PARAMETER;
    }
    state = read_key(&serial);
    if (state == KEY_NOT_FOUND)
    {
        return YKLIB_NO_DEVICE;
    }
    if (state == KEY_CANTTELL)
    {
        return YKLIB_FAILURE;
    }
    rc = write_key(serial, aes, publicid, privateid, crsecret);
    if (rc == YKLIB_OK)
    {
        *serialOut = serial;
    }
    return rc;
}

int UnprogramYubiKey(void)
{
    uint32_t serial;
    enum KeyState state = read_key(&serial);

    if (state == KEY_NOT_FOUND)
    {
        return YKLIB_NO_DEVICE;
    }
    if (state == KEY_CANTTELL)
    {
        return YKLIB_FAILURE;
    }
    return write_key(serial, NULL, NULL, NULL, NULL);
}
