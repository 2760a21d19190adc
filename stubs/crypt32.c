/*
 * Stand-in for Windows' crypt32.dll under Mono, built into libcrypt32.so beside the library's assembly.
 * It holds the two functions that the library calls. A certificate handle is Mono's btls certificate
 * (X509Certificate2.Handle), read through libmono-btls-shared.so.
 * CertGetCertificateContextProperty reports the key container where Mono keeps a certificate's private key;
 * CertVerifyRevocation looks serial numbers up in ~/.certutil-revocations, the list that stubs/certutil keeps;
 * serial numbers are compared without their leading zeros.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef int BOOL;

#define TRUE 1
#define FALSE 0
#define CERT_KEY_PROV_INFO_PROP_ID 2
#define PROV_RSA_FULL 1
#define AT_KEYEXCHANGE 1
#define CRYPT_E_REVOKED 0x80092010u

extern int mono_btls_x509_get_hash(void *x509, const void **data);
extern int mono_btls_x509_get_serial_number(void *x509, char *buffer, int size, int mono_style);

typedef struct
{
    uint16_t *pwszContainerName;
    uint16_t *pwszProvName;
    uint32_t dwProvType;
    uint32_t dwFlags;
    uint32_t cProvParam;
    void *rgProvParam;
    uint32_t dwKeySpec;
} CRYPT_KEY_PROV_INFO;

typedef struct
{
    uint32_t cbSize;
    uint32_t dwIndex;
    uint32_t dwError;
    uint32_t dwReason;
    BOOL fHasFreshnessTime;
    uint32_t dwFreshnessTime;
} CERT_REVOCATION_STATUS;

static const char provider_name[] = "Microsoft Enhanced Cryptographic Provider v1.0";

/* Writes bytes as upper-case hex. */
static void to_hex(const unsigned char *bytes, int length, char *hex)
{
    for (*hex = 0; length > 0; length--)
    {
        hex += sprintf(hex, "%02X", *bytes++);
    }
}

/* Writes an ASCII string as UTF-16 and returns the place after its terminator. */
static uint16_t *copy_utf16(uint16_t *target, const char *source)
{
    do
    {
        *target++ = (unsigned char)*source;
    }
    while (*source++);

    return target;
}

BOOL CertGetCertificateContextProperty(void *cert, uint32_t prop_id, void *data, uint32_t *size)
{
    const void *hash;
    int length;
    char container[2 * 64 + 1];
    CRYPT_KEY_PROV_INFO *info = data;
    uint32_t needed;

    if (cert == NULL || prop_id != CERT_KEY_PROV_INFO_PROP_ID)
    {
        return FALSE;
    }

    length = mono_btls_x509_get_hash(cert, &hash);
    to_hex(hash, length, container);
    needed = sizeof(CRYPT_KEY_PROV_INFO) + 2 * (strlen(container) + 1 + sizeof provider_name);

    if (data == NULL || *size < needed)
    {
        *size = needed;
        return data == NULL;
    }

    memset(info, 0, sizeof *info);
    info->pwszContainerName = (uint16_t *)(info + 1);
    info->pwszProvName = copy_utf16(info->pwszContainerName, container);
    copy_utf16(info->pwszProvName, provider_name);
    info->dwProvType = PROV_RSA_FULL;
    info->dwKeySpec = AT_KEYEXCHANGE;
    *size = needed;
    return TRUE;
}

BOOL CertVerifyRevocation(uint32_t encoding, uint32_t rev_type, uint32_t count, void **contexts,
    uint32_t flags, void *para, CERT_REVOCATION_STATUS *status)
{
    char path[4096], line[512], listed[256], serial[2 * 64 + 1];
    unsigned char bytes[64];
    const char *home = getenv("HOME");
    unsigned int reason;

    snprintf(path, sizeof path, "%s/.certutil-revocations", home ? home : ".");

    for (uint32_t i = 0; i < count; i++)
    {
        FILE *list = fopen(path, "r");

        if (list == NULL)
        {
            return TRUE;
        }

        to_hex(bytes, mono_btls_x509_get_serial_number(contexts[i], (char *)bytes, sizeof bytes, 0), serial);

        while (fgets(line, sizeof line, list))
        {
            reason = 0;

            if (sscanf(line, "%255s %u", listed, &reason) >= 1
                && strcasecmp(listed + strspn(listed, "0"), serial + strspn(serial, "0")) == 0)
            {
                fclose(list);
                status->dwIndex = i;
                status->dwError = CRYPT_E_REVOKED;
                status->dwReason = reason;
                return FALSE;
            }
        }

        fclose(list);
    }

    return TRUE;
}
