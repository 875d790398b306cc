/* Stand-in for the smart card and its reader: reads the card state kept under
 * $HOME/.daldaria-card (layout in card.h). Shared by the CAPI and PKCS#11 stand-ins. */
#include "card.h"

#include <dirent.h>
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/err.h>
#include <openssl/pem.h>
#include <openssl/x509v3.h>

int card_path(char *buf, size_t n, const char *sub)
{
    const char *home = getenv("HOME");
    if (!home || !*home) {
        struct passwd *pw = getpwuid(getuid());
        home = pw ? pw->pw_dir : NULL;
    }
    if (!home)
        return -1;
    int len = snprintf(buf, n, "%s/.daldaria-card/%s", home, sub);
    return len < 0 || (size_t)len >= n ? -1 : 0;
}

static int card_file(char *buf, size_t n, const char *dir, const char *thumb, const char *ext)
{
    char sub[128];
    snprintf(sub, sizeof sub, "%s/%s%s", dir, thumb, ext);
    return card_path(buf, n, sub);
}

int card_present(void)
{
    char p[4096];
    struct stat st;
    return card_path(p, sizeof p, "card") == 0 && stat(p, &st) == 0 && S_ISDIR(st.st_mode);
}

int card_thumbprint(X509 *x, char hex[41])
{
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int n = 0;
    if (!x || !X509_digest(x, EVP_sha1(), md, &n) || n != 20) {
        ERR_clear_error();
        return -1;
    }
    for (unsigned i = 0; i < n; i++)
        sprintf(hex + 2 * i, "%02X", md[i]);
    return 0;
}

static int is_thumb(const char *s)
{
    if (strlen(s) != 40)
        return 0;
    for (; *s; s++)
        if (!((*s >= '0' && *s <= '9') || (*s >= 'A' && *s <= 'F')))
            return 0;
    return 1;
}

int card_registered(const char *thumb)
{
    char p[4096];
    return is_thumb(thumb) && card_file(p, sizeof p, "provinfo", thumb, "") == 0 && access(p, F_OK) == 0;
}

static int cmp_thumb(const void *a, const void *b) { return strcmp(a, b); }

int card_list(char thumbs[][41], int max)
{
    char p[4096];
    if (card_path(p, sizeof p, "card") != 0)
        return -1;
    DIR *d = opendir(p);
    if (!d)
        return -1;
    int n = 0;
    struct dirent *e;
    while ((e = readdir(d)) && n < max) {
        size_t len = strlen(e->d_name);
        if (len != 44 || strcmp(e->d_name + 40, ".crt") != 0)
            continue;
        memcpy(thumbs[n], e->d_name, 40);
        thumbs[n][40] = 0;
        if (is_thumb(thumbs[n]))
            n++;
    }
    closedir(d);
    qsort(thumbs, n, sizeof thumbs[0], cmp_thumb);
    return n;
}

X509 *card_cert(const char *thumb)
{
    char p[4096];
    if (!is_thumb(thumb) || card_file(p, sizeof p, "card", thumb, ".crt") != 0)
        return NULL;
    FILE *f = fopen(p, "rb");
    if (!f)
        return NULL;
    X509 *x = d2i_X509_fp(f, NULL);
    fclose(f);
    char check[41];
    if (x && (card_thumbprint(x, check) != 0 || strcmp(check, thumb) != 0)) {
        X509_free(x);
        x = NULL;
    }
    ERR_clear_error();
    return x;
}

unsigned card_key_spec(X509 *x)
{
    uint32_t ku = X509_get_key_usage(x);
    ERR_clear_error();
    return ku != UINT32_MAX && (ku & KU_NON_REPUDIATION) ? 2 : 1;
}

EVP_PKEY *card_key(const char *thumb, const char *pin, int *status)
{
    char p[4096];
    *status = 1;
    if (!is_thumb(thumb) || card_file(p, sizeof p, "card", thumb, ".key") != 0)
        return NULL;
    FILE *f = fopen(p, "r");
    if (!f)
        return NULL;
    /* Only a key sealed under the PIN counts: a clear key would take any PIN. */
    char head[64] = "";
    if (!fgets(head, sizeof head, f) || strncmp(head, "-----BEGIN ENCRYPTED PRIVATE KEY-----", 37) != 0) {
        fclose(f);
        return NULL;
    }
    rewind(f);
    /* With no callback OpenSSL takes the last argument as the passphrase: never NULL, or it
     * would prompt on the terminal. */
    EVP_PKEY *k = PEM_read_PrivateKey(f, NULL, NULL, (void *)(pin ? pin : ""));
    fclose(f);
    ERR_clear_error(); /* leave .NET's OpenSSL error queue clean */
    if (!k)
        *status = 2;
    else if (EVP_PKEY_get_base_id(k) != EVP_PKEY_RSA) {
        EVP_PKEY_free(k);
        k = NULL;
    } else
        *status = 0;
    return k;
}
