/* Stand-in for crypt32.dll (Windows certificate store properties that the smart card middleware
 * keeps for its certificates) as CapiPin and CertificateCatalog P/Invoke it:
 *   CertGetCertificateContextProperty  CERT_KEY_PROV_INFO_PROP_ID: the CRYPT_KEY_PROV_INFO of a
 *       registered card certificate (UTF-16 container = thumbprint and provider name, PROV_RSA_FULL,
 *       key spec AT_SIGNATURE with non-repudiation, else AT_KEYEXCHANGE), laid out in one buffer as
 *       Windows does; CERT_KEY_CONTEXT_PROP_ID: the bound provider handle.
 *   CertSetCertificateContextProperty  CERT_KEY_CONTEXT_PROP_ID: binds a provider handle unlocked by
 *       CryptSetProvParam to the certificate; the certificate owns it from then on.
 * Loaded by .NET as libcrypt32.dll.so. On Linux X509Certificate2.Handle is OpenSSL's X509*, which
 * is what pCertContext receives here; the certificate is known by its SHA-1 thumbprint.
 * Errors are reported through errno, which .NET reads for SetLastError = true. */
#include "card.h"

#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <uchar.h>

#define EXPORT __attribute__((visibility("default")))

#define CERT_KEY_PROV_INFO_PROP_ID 2u
#define CERT_KEY_CONTEXT_PROP_ID 5u
#define CERT_STORE_NO_CRYPT_RELEASE_FLAG 0x1u
#define PROV_RSA_FULL 1u
#define CRYPT_E_NOT_FOUND ((int)0x80092004)
#define NTE_BAD_UID ((int)0x80090001)
#define E_INVALIDARG ((int)0x80070057)
#define ERROR_MORE_DATA 234
#define ERROR_NOT_SUPPORTED 50

typedef struct {
    char16_t *pwszContainerName;
    char16_t *pwszProvName;
    uint32_t dwProvType;
    uint32_t dwFlags;
    uint32_t cProvParam;
    void *rgProvParam;
    uint32_t dwKeySpec;
} CRYPT_KEY_PROV_INFO;

typedef struct {
    uint32_t cbSize;
    intptr_t hCryptProv;
    uint32_t dwKeySpec;
} CERT_KEY_CONTEXT;

static const char16_t Provider[] = u"Bit4id Universal Middleware Provider";

/* from the advapi32 stand-in (libadvapi32.dll.so) */
int CryptReleaseContext(intptr_t hProv, uint32_t flags);
int DaldaRiaCardProvUnlocked(intptr_t hProv, const char *thumb);

static struct { char thumb[41]; CERT_KEY_CONTEXT ctx; int own; } bound[32];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int fail(int err)
{
    errno = err;
    return 0;
}

/* The Windows size protocol: 1 if pvData has room for size bytes, else 0 with *rc to return. */
static int fits(const void *pvData, uint32_t *pcbData, uint32_t size, int *rc)
{
    uint32_t room = *pcbData;
    *pcbData = size;
    if (pvData && room >= size)
        return 1;
    *rc = pvData ? fail(ERROR_MORE_DATA) : 1;
    return 0;
}

EXPORT int CertGetCertificateContextProperty(X509 *cert, uint32_t propId, void *pvData, uint32_t *pcbData)
{
    char thumb[41];
    if (!cert || !pcbData || card_thumbprint(cert, thumb) != 0)
        return fail(E_INVALIDARG);

    if (propId == CERT_KEY_PROV_INFO_PROP_ID) {
        if (!card_registered(thumb))
            return fail(CRYPT_E_NOT_FOUND);
        uint32_t size = sizeof(CRYPT_KEY_PROV_INFO) + 41 * sizeof(char16_t) + sizeof Provider;
        int rc;
        if (!fits(pvData, pcbData, size, &rc))
            return rc;
        CRYPT_KEY_PROV_INFO *info = pvData;
        char16_t *container = (char16_t *)(info + 1), *name = container + 41;
        for (int i = 0; i < 41; i++)
            container[i] = (unsigned char)thumb[i];
        memcpy(name, Provider, sizeof Provider);
        *info = (CRYPT_KEY_PROV_INFO){container, name, PROV_RSA_FULL, 0, 0, NULL, card_key_spec(cert)};
        return 1;
    }

    if (propId == CERT_KEY_CONTEXT_PROP_ID) {
        CERT_KEY_CONTEXT ctx = {0};
        pthread_mutex_lock(&lock);
        for (size_t i = 0; i < sizeof bound / sizeof bound[0]; i++)
            if (strcmp(bound[i].thumb, thumb) == 0)
                ctx = bound[i].ctx;
        pthread_mutex_unlock(&lock);
        if (!ctx.cbSize)
            return fail(CRYPT_E_NOT_FOUND);
        int rc;
        if (!fits(pvData, pcbData, sizeof ctx, &rc))
            return rc;
        memcpy(pvData, &ctx, sizeof ctx);
        return 1;
    }
    return fail(CRYPT_E_NOT_FOUND);
}

EXPORT int CertSetCertificateContextProperty(X509 *cert, uint32_t propId, uint32_t flags, const void *pvData)
{
    char thumb[41];
    if (!cert || card_thumbprint(cert, thumb) != 0)
        return fail(E_INVALIDARG);
    if (propId != CERT_KEY_CONTEXT_PROP_ID)
        return fail(ERROR_NOT_SUPPORTED);

    CERT_KEY_CONTEXT ctx = {0};
    if (pvData) {
        memcpy(&ctx.cbSize, pvData, sizeof ctx.cbSize);
        if (ctx.cbSize != sizeof ctx)
            return fail(E_INVALIDARG);
        memcpy(&ctx, pvData, sizeof ctx);
        if (!DaldaRiaCardProvUnlocked(ctx.hCryptProv, thumb))
            return fail(NTE_BAD_UID);
    }

    intptr_t release = 0;
    int ok = 1;
    size_t n = sizeof bound / sizeof bound[0], slot = n, i;
    pthread_mutex_lock(&lock);
    for (i = 0; i < n && slot == n; i++)
        if (strcmp(bound[i].thumb, thumb) == 0)
            slot = i;
    if (slot < n) { /* replaced or deleted: the old handle goes, as on Windows */
        if (bound[slot].own && bound[slot].ctx.hCryptProv != ctx.hCryptProv)
            release = bound[slot].ctx.hCryptProv;
        memset(&bound[slot], 0, sizeof bound[slot]);
    }
    for (i = 0; i < n && slot == n; i++)
        if (!bound[i].thumb[0])
            slot = i;
    if (pvData && slot < n) {
        memcpy(bound[slot].thumb, thumb, sizeof thumb);
        bound[slot].ctx = ctx;
        bound[slot].own = !(flags & CERT_STORE_NO_CRYPT_RELEASE_FLAG);
    } else if (pvData)
        ok = fail(ERROR_NOT_SUPPORTED);
    pthread_mutex_unlock(&lock);
    if (release)
        CryptReleaseContext(release, 0);
    return ok;
}
