/* Stand-in for advapi32.dll (Windows CryptoAPI, through the smart card middleware's CSP) as
 * CapiPin P/Invokes it: CryptAcquireContext (that exact name: .NET on Linux adds no W suffix;
 * strings are UTF-16), CryptSetProvParam (PP_KEYEXCHANGE_PIN / PP_SIGNATURE_PIN: verifies the
 * PIN by opening the container's key on the card) and CryptReleaseContext.
 * Loaded by .NET as libadvapi32.dll.so. The container name is the certificate's thumbprint.
 * Errors are reported through errno, which .NET reads for SetLastError = true. */
#include "card.h"

#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

#define EXPORT __attribute__((visibility("default")))

#define PROV_RSA_FULL 1u
#define CRYPT_SILENT 0x40u
#define PP_KEYEXCHANGE_PIN 0x20u
#define PP_SIGNATURE_PIN 0x21u

#define NTE_BAD_UID ((int)0x80090001)
#define NTE_BAD_TYPE ((int)0x8009000A)
#define NTE_BAD_FLAGS ((int)0x80090009)
#define NTE_BAD_KEYSET ((int)0x80090016)
#define NTE_PROV_TYPE_NOT_DEF ((int)0x80090017)
#define NTE_KEYSET_NOT_DEF ((int)0x80090019)
#define SCARD_E_NO_SMARTCARD ((int)0x8010000C)
#define SCARD_W_REMOVED_CARD ((int)0x80100069)
#define SCARD_W_WRONG_CHV ((int)0x8010006B)
#define ERROR_INVALID_PARAMETER 87

static const char16_t Provider[] = u"Bit4id Universal Middleware Provider";

typedef struct prov {
    struct prov *next;
    char thumb[41];
    int unlocked;
} prov;

static prov *live;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int fail(int err)
{
    errno = err;
    return 0;
}

static prov *find(intptr_t h)
{
    for (prov *p = live; p; p = p->next)
        if ((intptr_t)p == h)
            return p;
    return NULL;
}

static int u16eq(const char16_t *a, const char16_t *b)
{
    while (*a && *a == *b)
        a++, b++;
    return *a == *b;
}

EXPORT int CryptAcquireContext(intptr_t *phProv, const char16_t *container, const char16_t *provider,
                               uint32_t provType, uint32_t flags)
{
    if (!phProv)
        return fail(ERROR_INVALID_PARAMETER);
    *phProv = 0;
    if (flags & ~CRYPT_SILENT)
        return fail(NTE_BAD_FLAGS);
    if (provider && !u16eq(provider, Provider))
        return fail(NTE_KEYSET_NOT_DEF);
    if (provType != PROV_RSA_FULL)
        return fail(NTE_PROV_TYPE_NOT_DEF);
    char thumb[41];
    size_t n = 0;
    for (; container && container[n] && n < 40; n++)
        thumb[n] = container[n] < 128 ? (char)container[n] : '?';
    thumb[n] = 0;
    if (!container || container[n])
        return fail(NTE_BAD_KEYSET);
    if (!card_present())
        return fail(SCARD_E_NO_SMARTCARD);
    X509 *x = card_cert(thumb);
    if (!x)
        return fail(NTE_BAD_KEYSET);
    X509_free(x);

    prov *p = calloc(1, sizeof *p);
    if (!p)
        return fail(ENOMEM);
    memcpy(p->thumb, thumb, sizeof p->thumb);
    pthread_mutex_lock(&lock);
    p->next = live;
    live = p;
    pthread_mutex_unlock(&lock);
    *phProv = (intptr_t)p;
    return 1;
}

EXPORT int CryptSetProvParam(intptr_t hProv, uint32_t param, const unsigned char *data, uint32_t flags)
{
    char thumb[41];
    pthread_mutex_lock(&lock);
    prov *p = find(hProv);
    if (p)
        memcpy(thumb, p->thumb, sizeof thumb);
    pthread_mutex_unlock(&lock);
    if (!p)
        return fail(NTE_BAD_UID);
    if (param != PP_KEYEXCHANGE_PIN && param != PP_SIGNATURE_PIN)
        return fail(NTE_BAD_TYPE);
    if (flags)
        return fail(NTE_BAD_FLAGS);
    if (!data || strnlen((const char *)data, CARD_PIN_MAX + 1) > CARD_PIN_MAX)
        return fail(SCARD_W_WRONG_CHV);
    if (!card_present())
        return fail(SCARD_W_REMOVED_CARD);
    int status;
    EVP_PKEY *k = card_key(thumb, (const char *)data, &status);
    if (!k)
        return fail(status == 2 ? SCARD_W_WRONG_CHV : SCARD_W_REMOVED_CARD);
    EVP_PKEY_free(k);
    pthread_mutex_lock(&lock);
    if ((p = find(hProv)))
        p->unlocked = 1;
    pthread_mutex_unlock(&lock);
    return p ? 1 : fail(NTE_BAD_UID);
}

EXPORT int CryptReleaseContext(intptr_t hProv, uint32_t flags)
{
    if (flags)
        return fail(NTE_BAD_FLAGS);
    pthread_mutex_lock(&lock);
    prov **pp = &live;
    while (*pp && (intptr_t)*pp != hProv)
        pp = &(*pp)->next;
    prov *p = *pp;
    if (p)
        *pp = p->next;
    pthread_mutex_unlock(&lock);
    free(p);
    return p ? 1 : fail(NTE_BAD_UID);
}

/* For the crypt32 stand-in (CERT_KEY_CONTEXT_PROP_ID): 1 if hProv is open, unlocked by its PIN,
 * on the container of the certificate with this thumbprint. Not a Windows API. */
EXPORT int DaldaRiaCardProvUnlocked(intptr_t hProv, const char *thumb)
{
    pthread_mutex_lock(&lock);
    prov *p = find(hProv);
    int ok = p && p->unlocked && strcmp(p->thumb, thumb) == 0;
    pthread_mutex_unlock(&lock);
    return ok;
}
