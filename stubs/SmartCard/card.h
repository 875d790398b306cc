/* Stand-in for the smart card and its reader: the card state that "InsertCard" writes under
 * $HOME/.daldaria-card, read by the CAPI (advapi32/crypt32) and PKCS#11 (bit4xpki) stand-ins.
 *   card/<THUMBPRINT>.crt   the card's certificates (DER)
 *   card/<THUMBPRINT>.key   their RSA keys, PKCS#8 encrypted under the PIN (PEM)
 *   card/ca.crt             the issuing CA (PEM)
 *   provinfo/<THUMBPRINT>   the CERT_KEY_PROV_INFO the middleware registers for a certificate of
 *                           the user's store; it stays when the card is removed.
 *   estratta/               the card taken out of the reader (InsertCard --rimuovi): no card/. */
#ifndef DALDARIA_CARD_H
#define DALDARIA_CARD_H

#include <stddef.h>
#include <openssl/evp.h>
#include <openssl/x509.h>

#define CARD_MAX_CERTS 8
#define CARD_PIN_MAX 64

/* $HOME/.daldaria-card/<sub> (sub may be ""), 0 on success. */
int card_path(char *buf, size_t n, const char *sub);
/* 1 if the card is in the reader. */
int card_present(void);
/* Upper-case hex SHA-1 of the certificate's DER, as X509Certificate2.Thumbprint. */
int card_thumbprint(X509 *x, char hex[41]);
/* 1 if the middleware registered the certificate with this thumbprint. */
int card_registered(const char *thumb);
/* Thumbprints of the certificates on the card, sorted; count or -1. */
int card_list(char thumbs[][41], int max);
/* The certificate on the card, or NULL. */
X509 *card_cert(const char *thumb);
/* Key spec of a card certificate: AT_SIGNATURE (2) with non-repudiation, else AT_KEYEXCHANGE (1). */
unsigned card_key_spec(X509 *x);
/* Opens the key under the PIN. NULL and *status: 1 no such key/card, 2 wrong PIN. */
EVP_PKEY *card_key(const char *thumb, const char *pin, int *status);

#endif
