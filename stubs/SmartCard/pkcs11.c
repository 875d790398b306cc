/* Stand-in for the smart card's PKCS#11 module (Bit4id bit4xpki.dll) that Pkcs11Native loads,
 * built as "bit4xpki.dll" (SONAME bit4xpki.dll) with exactly the ABI of SmartCard/Pkcs11.cs,
 * i.e. the Windows cryptoki one: 32-bit CK_ULONG, CK_ATTRIBUTE and CK_MECHANISM packed to 1 byte.
 * C_Initialize, C_Finalize, C_GetSlotList, C_OpenSession, C_CloseSession, C_Login, C_Logout,
 * C_FindObjectsInit, C_FindObjects, C_FindObjectsFinal, C_GetAttributeValue, C_SignInit, C_Sign.
 * One slot (id 1), whose token is the card that InsertCard puts in $HOME/.daldaria-card/card:
 * each certificate and its RSA private key share CKA_ID (the certificate's SHA-1). The user PIN is
 * checked at C_Login by opening the keys sealed under it (CKR_PIN_INCORRECT when wrong); private
 * keys are visible only after login; CKM_RSA_PKCS signs the DigestInfo it is given. */
#include "card.h"

#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/crypto.h>
#include <openssl/err.h>
#include <openssl/rsa.h>

#define EXPORT __attribute__((visibility("default")))

typedef uint32_t CK_ULONG, CK_RV;

#pragma pack(push, 1)
typedef struct { CK_ULONG type; void *pValue; CK_ULONG ulValueLen; } CK_ATTRIBUTE;
typedef struct { CK_ULONG mechanism; void *pParameter; CK_ULONG ulParameterLen; } CK_MECHANISM;
#pragma pack(pop)

enum {
    CKR_OK = 0, CKR_SLOT_ID_INVALID = 0x3, CKR_GENERAL_ERROR = 0x5, CKR_ARGUMENTS_BAD = 0x7,
    CKR_ATTRIBUTE_SENSITIVE = 0x11, CKR_ATTRIBUTE_TYPE_INVALID = 0x12, CKR_DATA_LEN_RANGE = 0x21,
    CKR_DEVICE_REMOVED = 0x32, CKR_KEY_HANDLE_INVALID = 0x60, CKR_MECHANISM_INVALID = 0x70,
    CKR_MECHANISM_PARAM_INVALID = 0x71, CKR_OBJECT_HANDLE_INVALID = 0x82, CKR_OPERATION_ACTIVE = 0x90,
    CKR_OPERATION_NOT_INITIALIZED = 0x91, CKR_PIN_INCORRECT = 0xA0, CKR_PIN_LEN_RANGE = 0xA2,
    CKR_SESSION_COUNT = 0xB1, CKR_SESSION_HANDLE_INVALID = 0xB3, CKR_SESSION_PARALLEL_NOT_SUPPORTED = 0xB4,
    CKR_TOKEN_NOT_PRESENT = 0xE0, CKR_TOKEN_NOT_RECOGNIZED = 0xE1, CKR_USER_ALREADY_LOGGED_IN = 0x100,
    CKR_USER_NOT_LOGGED_IN = 0x101, CKR_USER_TYPE_INVALID = 0x103, CKR_BUFFER_TOO_SMALL = 0x150,
    CKR_CRYPTOKI_NOT_INITIALIZED = 0x190, CKR_CRYPTOKI_ALREADY_INITIALIZED = 0x191,
};
enum {
    CKA_CLASS = 0x0, CKA_TOKEN = 0x1, CKA_PRIVATE = 0x2, CKA_LABEL = 0x3, CKA_VALUE = 0x11,
    CKA_CERTIFICATE_TYPE = 0x80, CKA_KEY_TYPE = 0x100, CKA_SUBJECT = 0x101, CKA_ID = 0x102,
    CKA_SENSITIVE = 0x103, CKA_DECRYPT = 0x105, CKA_SIGN = 0x108, CKA_MODULUS = 0x120,
    CKA_PUBLIC_EXPONENT = 0x122, CKA_PRIVATE_EXPONENT = 0x123, CKA_COEFFICIENT = 0x128,
    CKA_EXTRACTABLE = 0x162, CKA_MODIFIABLE = 0x170, CKA_ALWAYS_AUTHENTICATE = 0x202,
};
enum { CKO_CERTIFICATE = 1, CKO_PRIVATE_KEY = 3, CKK_RSA = 0, CKC_X_509 = 0, CKM_RSA_PKCS = 1 };
enum { CKU_USER = 1, CKU_CONTEXT_SPECIFIC = 2, CKF_SERIAL_SESSION = 4, SLOT_ID = 1 };

#define MAX_SESSIONS 16
#define MAX_OBJECTS (2 * CARD_MAX_CERTS)

/* The token: certificate i is object 2i+1, its private key object 2i+2. */
static struct entry {
    char thumb[41];
    unsigned char id[20];
    unsigned char *der, *subject, *modulus, *exponent;
    int der_len, subject_len, modulus_len, exponent_len;
    const char *label;
    EVP_PKEY *key; /* after C_Login */
} token[CARD_MAX_CERTS];
static int token_len;

static struct session {
    int open, finding, found_len, cursor;
    CK_ULONG found[MAX_OBJECTS];
    CK_ULONG sign_key; /* 0: no signature going */
} sessions[MAX_SESSIONS];

static int initialized, logged_in;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static unsigned char *bn_bytes(const EVP_PKEY *pub, const char *name, int *len)
{
    BIGNUM *bn = NULL;
    unsigned char *out = NULL;
    if (EVP_PKEY_get_bn_param(pub, name, &bn) && (out = malloc(BN_num_bytes(bn) + 1)))
        *len = BN_bn2bin(bn, out);
    BN_free(bn);
    return out;
}

static void logout(void)
{
    for (int i = 0; i < token_len; i++) {
        EVP_PKEY_free(token[i].key);
        token[i].key = NULL;
    }
    logged_in = 0;
}

static void token_unload(void)
{
    logout();
    for (int i = 0; i < token_len; i++) {
        free(token[i].der), free(token[i].subject), free(token[i].modulus), free(token[i].exponent);
        memset(&token[i], 0, sizeof token[i]);
    }
    token_len = 0;
}

static CK_RV token_load(void)
{
    char thumbs[CARD_MAX_CERTS][41];
    int n = card_list(thumbs, CARD_MAX_CERTS);
    if (n < 0)
        return CKR_TOKEN_NOT_PRESENT;
    for (int i = 0; i < n; i++) {
        X509 *x = card_cert(thumbs[i]);
        EVP_PKEY *pub = x ? X509_get0_pubkey(x) : NULL;
        struct entry *e = &token[token_len];
        if (!pub || EVP_PKEY_get_base_id(pub) != EVP_PKEY_RSA) {
            X509_free(x);
            continue;
        }
        memcpy(e->thumb, thumbs[i], sizeof e->thumb);
        unsigned int id_len = 0;
        X509_digest(x, EVP_sha1(), e->id, &id_len); /* CKA_ID: the thumbprint's bytes */
        e->der_len = i2d_X509(x, &e->der);
        e->subject_len = i2d_X509_NAME(X509_get_subject_name(x), &e->subject);
        e->modulus = bn_bytes(pub, "n", &e->modulus_len);
        e->exponent = bn_bytes(pub, "e", &e->exponent_len);
        e->label = card_key_spec(x) == 2 ? "firma" : "autenticazione";
        X509_free(x);
        token_len++;
        if (e->der_len <= 0 || e->subject_len <= 0 || !e->modulus || !e->exponent) {
            token_unload();
            ERR_clear_error();
            return CKR_GENERAL_ERROR;
        }
    }
    ERR_clear_error();
    return token_len ? CKR_OK : CKR_TOKEN_NOT_RECOGNIZED;
}

/* The object behind a handle, if this session may see it. */
static struct entry *object(CK_ULONG h, int *is_key)
{
    if (h == 0 || h > (CK_ULONG)(2 * token_len))
        return NULL;
    *is_key = h % 2 == 0;
    if (*is_key && !logged_in)
        return NULL;
    return &token[(h - 1) / 2];
}

enum { A_OK, A_INVALID, A_SENSITIVE };

static int attribute(const struct entry *e, int is_key, CK_ULONG type, const void **v, CK_ULONG *len,
                     unsigned char scratch[4])
{
    CK_ULONG ul = 0;
    int is_bool = 1, flag = 0;
    switch (type) {
    case CKA_CLASS: ul = is_key ? CKO_PRIVATE_KEY : CKO_CERTIFICATE; is_bool = 0; break;
    case CKA_TOKEN: flag = 1; break;
    case CKA_PRIVATE: flag = is_key; break;
    case CKA_MODIFIABLE: break;
    case CKA_LABEL: *v = e->label, *len = (CK_ULONG)strlen(e->label); return A_OK;
    case CKA_ID: *v = e->id, *len = sizeof e->id; return A_OK;
    case CKA_SUBJECT: *v = e->subject, *len = (CK_ULONG)e->subject_len; return A_OK;
    default:
        if (!is_key) {
            if (type == CKA_CERTIFICATE_TYPE) { ul = CKC_X_509; is_bool = 0; break; }
            if (type == CKA_VALUE) { *v = e->der, *len = (CK_ULONG)e->der_len; return A_OK; }
            return A_INVALID;
        }
        switch (type) {
        case CKA_KEY_TYPE: ul = CKK_RSA; is_bool = 0; break;
        case CKA_SIGN: case CKA_SENSITIVE: flag = 1; break;
        case CKA_DECRYPT: case CKA_EXTRACTABLE: case CKA_ALWAYS_AUTHENTICATE: break;
        case CKA_MODULUS: *v = e->modulus, *len = (CK_ULONG)e->modulus_len; return A_OK;
        case CKA_PUBLIC_EXPONENT: *v = e->exponent, *len = (CK_ULONG)e->exponent_len; return A_OK;
        case CKA_VALUE: return A_SENSITIVE;
        default:
            return type >= CKA_PRIVATE_EXPONENT && type <= CKA_COEFFICIENT ? A_SENSITIVE : A_INVALID;
        }
    }
    if (is_bool) {
        scratch[0] = (unsigned char)flag;
        *len = 1;
    } else {
        memcpy(scratch, &ul, sizeof ul);
        *len = sizeof ul;
    }
    *v = scratch;
    return A_OK;
}

static struct session *session(CK_ULONG h)
{
    return h >= 1 && h <= MAX_SESSIONS && sessions[h - 1].open ? &sessions[h - 1] : NULL;
}

/* Opens every key of the token under the PIN; all or none. */
static CK_RV check_pin(const unsigned char *pin, CK_ULONG len, EVP_PKEY **keys)
{
    char text[CARD_PIN_MAX + 1];
    if (!pin && len)
        return CKR_ARGUMENTS_BAD;
    if (len > CARD_PIN_MAX)
        return CKR_PIN_LEN_RANGE;
    if (!card_present())
        return CKR_DEVICE_REMOVED;
    memcpy(text, pin ? (const char *)pin : "", len);
    text[len] = 0;
    CK_RV rv = strlen(text) == len ? CKR_OK : CKR_PIN_INCORRECT;
    int i = 0;
    for (; rv == CKR_OK && i < token_len; i++) {
        int status;
        if (!(keys[i] = card_key(token[i].thumb, text, &status)))
            rv = status == 2 ? CKR_PIN_INCORRECT : CKR_DEVICE_REMOVED;
    }
    OPENSSL_cleanse(text, sizeof text);
    if (rv != CKR_OK)
        while (i-- > 0) {
            EVP_PKEY_free(keys[i]);
            keys[i] = NULL;
        }
    return rv;
}

#define ENTER                                   \
    pthread_mutex_lock(&lock);                  \
    CK_RV rv = CKR_OK;                          \
    if (!initialized) {                         \
        rv = CKR_CRYPTOKI_NOT_INITIALIZED;      \
        goto out;                               \
    }
#define SESSION(h)                              \
    struct session *s = session(h);             \
    if (!s) {                                   \
        rv = CKR_SESSION_HANDLE_INVALID;        \
        goto out;                               \
    }
#define LEAVE                                   \
    out:                                        \
    pthread_mutex_unlock(&lock);                \
    return rv

EXPORT CK_RV C_Initialize(void *initArgs)
{
    (void)initArgs; /* CK_C_INITIALIZE_ARGS: the module locks for itself */
    pthread_mutex_lock(&lock);
    CK_RV rv = initialized ? CKR_CRYPTOKI_ALREADY_INITIALIZED : CKR_OK;
    initialized = 1;
    pthread_mutex_unlock(&lock);
    return rv;
}

EXPORT CK_RV C_Finalize(void *reserved)
{
    ENTER;
    if (reserved) {
        rv = CKR_ARGUMENTS_BAD;
        goto out;
    }
    memset(sessions, 0, sizeof sessions);
    token_unload();
    initialized = 0;
    LEAVE;
}

EXPORT CK_RV C_GetSlotList(unsigned char tokenPresent, CK_ULONG *slotList, CK_ULONG *count)
{
    ENTER;
    if (!count) {
        rv = CKR_ARGUMENTS_BAD;
        goto out;
    }
    CK_ULONG n = tokenPresent && !card_present() ? 0 : 1;
    if (slotList && *count < n)
        rv = CKR_BUFFER_TOO_SMALL;
    else if (slotList && n)
        slotList[0] = SLOT_ID;
    *count = n;
    LEAVE;
}

EXPORT CK_RV C_OpenSession(CK_ULONG slotId, CK_ULONG flags, void *application, void *notify, CK_ULONG *session)
{
    (void)application, (void)notify;
    ENTER;
    int i = 0, open = 0;
    if (!session) {
        rv = CKR_ARGUMENTS_BAD;
        goto out;
    }
    if (slotId != SLOT_ID) {
        rv = CKR_SLOT_ID_INVALID;
        goto out;
    }
    if (!(flags & CKF_SERIAL_SESSION)) {
        rv = CKR_SESSION_PARALLEL_NOT_SUPPORTED;
        goto out;
    }
    if (!card_present()) {
        rv = CKR_TOKEN_NOT_PRESENT;
        goto out;
    }
    for (int j = 0; j < MAX_SESSIONS; j++)
        open += sessions[j].open;
    if (!open && (rv = token_load()) != CKR_OK)
        goto out;
    while (i < MAX_SESSIONS && sessions[i].open)
        i++;
    if (i == MAX_SESSIONS) {
        rv = CKR_SESSION_COUNT;
        goto out;
    }
    sessions[i] = (struct session){.open = 1};
    *session = (CK_ULONG)i + 1;
    LEAVE;
}

EXPORT CK_RV C_CloseSession(CK_ULONG h)
{
    ENTER;
    SESSION(h);
    memset(s, 0, sizeof *s);
    int open = 0;
    for (int j = 0; j < MAX_SESSIONS; j++)
        open += sessions[j].open;
    if (!open) /* the login lasts while the application has a session */
        token_unload();
    LEAVE;
}

EXPORT CK_RV C_Login(CK_ULONG h, CK_ULONG userType, const unsigned char *pin, CK_ULONG pinLength)
{
    ENTER;
    SESSION(h);
    EVP_PKEY *keys[CARD_MAX_CERTS] = {0};
    if (userType == CKU_USER) {
        if (logged_in) {
            rv = CKR_USER_ALREADY_LOGGED_IN;
            goto out;
        }
        if ((rv = check_pin(pin, pinLength, keys)) == CKR_OK) {
            for (int i = 0; i < token_len; i++)
                token[i].key = keys[i];
            logged_in = 1;
        }
    } else if (userType == CKU_CONTEXT_SPECIFIC) {
        if (!logged_in)
            rv = CKR_USER_NOT_LOGGED_IN;
        else if (!s->sign_key)
            rv = CKR_OPERATION_NOT_INITIALIZED;
        else if ((rv = check_pin(pin, pinLength, keys)) == CKR_OK)
            for (int i = 0; i < token_len; i++)
                EVP_PKEY_free(keys[i]);
    } else /* CKU_SO: the card's PUK is not for this module */
        rv = CKR_USER_TYPE_INVALID;
    LEAVE;
}

EXPORT CK_RV C_Logout(CK_ULONG h)
{
    ENTER;
    SESSION(h);
    if (!logged_in)
        rv = CKR_USER_NOT_LOGGED_IN;
    else {
        logout();
        for (int j = 0; j < MAX_SESSIONS; j++)
            sessions[j].sign_key = 0;
    }
    LEAVE;
}

EXPORT CK_RV C_FindObjectsInit(CK_ULONG h, const CK_ATTRIBUTE *tmpl, CK_ULONG count)
{
    ENTER;
    SESSION(h);
    if (!tmpl && count) {
        rv = CKR_ARGUMENTS_BAD;
        goto out;
    }
    if (s->finding) {
        rv = CKR_OPERATION_ACTIVE;
        goto out;
    }
    s->found_len = s->cursor = 0;
    for (CK_ULONG o = 1; o <= (CK_ULONG)(2 * token_len); o++) {
        int is_key, match = 1;
        struct entry *e = object(o, &is_key);
        for (CK_ULONG a = 0; e && match && a < count; a++) {
            const void *v;
            CK_ULONG len;
            unsigned char scratch[4];
            match = attribute(e, is_key, tmpl[a].type, &v, &len, scratch) == A_OK &&
                    len == tmpl[a].ulValueLen && (!len || memcmp(v, tmpl[a].pValue, len) == 0);
        }
        if (e && match)
            s->found[s->found_len++] = o;
    }
    s->finding = 1;
    LEAVE;
}

EXPORT CK_RV C_FindObjects(CK_ULONG h, CK_ULONG *objects, CK_ULONG maxCount, CK_ULONG *count)
{
    ENTER;
    SESSION(h);
    if (!count || (!objects && maxCount)) {
        rv = CKR_ARGUMENTS_BAD;
        goto out;
    }
    if (!s->finding) {
        rv = CKR_OPERATION_NOT_INITIALIZED;
        goto out;
    }
    *count = 0;
    while (*count < maxCount && s->cursor < s->found_len)
        objects[(*count)++] = s->found[s->cursor++];
    LEAVE;
}

EXPORT CK_RV C_FindObjectsFinal(CK_ULONG h)
{
    ENTER;
    SESSION(h);
    if (!s->finding)
        rv = CKR_OPERATION_NOT_INITIALIZED;
    s->finding = 0;
    LEAVE;
}

EXPORT CK_RV C_GetAttributeValue(CK_ULONG h, CK_ULONG obj, CK_ATTRIBUTE *tmpl, CK_ULONG count)
{
    ENTER;
    SESSION(h);
    (void)s;
    int is_key;
    struct entry *e = object(obj, &is_key);
    if (!e) {
        rv = CKR_OBJECT_HANDLE_INVALID;
        goto out;
    }
    if (!tmpl && count) {
        rv = CKR_ARGUMENTS_BAD;
        goto out;
    }
    for (CK_ULONG a = 0; a < count; a++) {
        const void *v;
        CK_ULONG len;
        unsigned char scratch[4];
        int r = attribute(e, is_key, tmpl[a].type, &v, &len, scratch);
        if (r != A_OK) {
            tmpl[a].ulValueLen = (CK_ULONG)-1;
            rv = r == A_SENSITIVE ? CKR_ATTRIBUTE_SENSITIVE : CKR_ATTRIBUTE_TYPE_INVALID;
        } else if (!tmpl[a].pValue)
            tmpl[a].ulValueLen = len;
        else if (tmpl[a].ulValueLen < len) {
            tmpl[a].ulValueLen = (CK_ULONG)-1;
            rv = CKR_BUFFER_TOO_SMALL;
        } else {
            memcpy(tmpl[a].pValue, v, len);
            tmpl[a].ulValueLen = len;
        }
    }
    LEAVE;
}

EXPORT CK_RV C_SignInit(CK_ULONG h, const CK_MECHANISM *mechanism, CK_ULONG key)
{
    ENTER;
    SESSION(h);
    int is_key = 0;
    if (!mechanism) {
        rv = CKR_ARGUMENTS_BAD;
        goto out;
    }
    if (s->sign_key) {
        rv = CKR_OPERATION_ACTIVE;
        goto out;
    }
    if (!logged_in) {
        rv = CKR_USER_NOT_LOGGED_IN;
        goto out;
    }
    if (!object(key, &is_key) || !is_key) {
        rv = CKR_KEY_HANDLE_INVALID;
        goto out;
    }
    if (mechanism->mechanism != CKM_RSA_PKCS) {
        rv = CKR_MECHANISM_INVALID;
        goto out;
    }
    if (mechanism->pParameter || mechanism->ulParameterLen) {
        rv = CKR_MECHANISM_PARAM_INVALID;
        goto out;
    }
    s->sign_key = key;
    LEAVE;
}

EXPORT CK_RV C_Sign(CK_ULONG h, const unsigned char *data, CK_ULONG dataLength, unsigned char *signature,
                    CK_ULONG *signatureLength)
{
    ENTER;
    SESSION(h);
    int is_key;
    struct entry *e = s->sign_key ? object(s->sign_key, &is_key) : NULL;
    if (!e) {
        rv = CKR_OPERATION_NOT_INITIALIZED;
        goto out;
    }
    if ((!data && dataLength) || !signatureLength) {
        rv = CKR_ARGUMENTS_BAD;
        goto out;
    }
    CK_ULONG k = (CK_ULONG)EVP_PKEY_get_size(e->key);
    if (!signature || *signatureLength < k) { /* size query: the operation goes on */
        rv = signature ? CKR_BUFFER_TOO_SMALL : CKR_OK;
        *signatureLength = k;
        goto out;
    }
    s->sign_key = 0;
    if (!card_present())
        rv = CKR_DEVICE_REMOVED;
    else if (dataLength > k - 11)
        rv = CKR_DATA_LEN_RANGE;
    else {
        EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(e->key, NULL);
        size_t len = k;
        if (!ctx || EVP_PKEY_sign_init(ctx) <= 0 || EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) <= 0 ||
            EVP_PKEY_sign(ctx, signature, &len, data, dataLength) <= 0)
            rv = CKR_GENERAL_ERROR;
        else
            *signatureLength = (CK_ULONG)len;
        EVP_PKEY_CTX_free(ctx);
        ERR_clear_error();
    }
    LEAVE;
}
