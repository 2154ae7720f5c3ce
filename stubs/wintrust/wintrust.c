/*
 * A stand-in for Windows' wintrust.dll, which does not exist on Linux: the four functions that
 * src/Utilities/FileValidation/WinTrust.cs calls through its DllImports, written from those callers
 * on OpenSSL's libcrypto, with the structures laid out as WinTrust.cs declares them.
 * wintrust.targets builds it as libwintrust.dll.so, the name under which .NET finds "wintrust.dll".
 *
 * WinVerifyTrust checks a PE file's Authenticode signature: the PKCS#7 signature over its
 * SpcIndirectDataContent and the file's digest in that content. There is no Windows root store
 * here, so the certificate chain up to a trusted root is not checked (PKCS7_NOVERIFY), nor is the
 * time-stamp's own signature: its genTime is read as the signer's verify-as-of time. Where the caller
 * asks for revocation checks, a certificate is revoked when a CRL carried in the signature, signed by
 * its issuer, lists it: the CRL distribution points on the network can't be reached from here.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <openssl/err.h>
#include <openssl/evp.h>
#include <openssl/pkcs7.h>
#include <openssl/ts.h>
#include <openssl/x509.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef struct { DWORD dwLowDateTime, dwHighDateTime; } FILETIME;

typedef struct {
    DWORD cbStruct;
    const char *pcwszFilePath;
    void *hFile, *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    DWORD cbStruct, dwIndex, dwFlags, cSecondarySigs, dwVerifiedSigIndex;
    void *pCryptoPolicy;
} WINTRUST_SIGNATURE_SETTINGS;

typedef struct {
    DWORD cbStruct;
    void *pPolicyCallbackData, *pSIPClientData;
    DWORD dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    DWORD dwStateAction;
    void *hWVTStateData, *pwszURLReference;
    DWORD dwProvFlags, dwUIContext;
    WINTRUST_SIGNATURE_SETTINGS *pSignatureSettings;
} WINTRUST_DATA;

typedef struct {
    DWORD cbStruct;
    X509 *pCert;
    BOOL fCommercial, fTrustedRoot, fSelfSigned, fTestCert;
    DWORD dwRevokedReason, dwConfidence, dwError;
    void *pTrustListContext;
    BOOL fTrustListSignerCert;
    void *pCtlContext;
    DWORD dwCtlError;
    BOOL fIsCyclic;
    void *pChainElement;
} CRYPT_PROVIDER_CERT;

typedef struct {
    DWORD cbStruct;
    FILETIME sftVerifyAsOf;
    DWORD csCertChain;
    CRYPT_PROVIDER_CERT *pasCertChain;
    DWORD dwSignerType;
    void *psSigner;
    DWORD dwError, csCounterSigners;
    void *pasCounterSigners, *pChainContext;
} CRYPT_PROVIDER_SGNR;

typedef struct {
    DWORD cbStruct;
    WINTRUST_DATA *pWintrustData;
    BOOL fOpenedFile;
    void *hWndParent, *pgActionID, *hProv;
    DWORD dwError, dwRegSecuritySettings, dwRegPolicySettings;
    void *psPfns;
    DWORD cdwTrustStepErrors;
    void *padwTrustStepErrors;
    DWORD chStores;
    void *pahStores;
    DWORD dwEncoding;
    void *hMsg;
    DWORD csSigners;
    CRYPT_PROVIDER_SGNR *pasSigners;
    DWORD csProvPrivData;
    void *pasProvPrivData;
    DWORD dwSubjectChoice;
    void *pPDSip, *pszUsageOID;
    BOOL fRecallWithState;
    FILETIME sftSystemTime;
    void *pszCTLSignerUsageOID;
    DWORD dwProvFlags, dwFinalError;
    void *pRequestUsage;
    DWORD dwTrustPubSettings, dwUIStateFlags;
} CRYPT_PROVIDER_DATA;

/* What a successful WTD_STATEACTION_VERIFY leaves behind, until WTD_STATEACTION_CLOSE. */
typedef struct {
    CRYPT_PROVIDER_DATA data;
    CRYPT_PROVIDER_SGNR signer;
    CRYPT_PROVIDER_CERT cert;
} STATE;

#define WTD_REVOKE_WHOLECHAIN 1
#define WTD_REVOCATION_CHECK_NONE 16
#define WTD_REVOCATION_CHECK_CHAIN 64
#define WTD_STATEACTION_VERIFY 1
#define WTD_STATEACTION_CLOSE 2
#define WSS_VERIFY_SPECIFIC 1
#define WSS_GET_SECONDARY_SIG_COUNT 2
#define TRUST_E_NOSIGNATURE ((int)0x800B0100)
#define TRUST_E_SUBJECT_FORM_UNKNOWN ((int)0x800B0003)
#define TRUST_E_BAD_DIGEST ((int)0x80096010)
#define CERT_E_REVOKED ((int)0x800B010C)
#define CRYPT_E_FILE_ERROR ((int)0x80092003)
#define OID_NESTED_SIGNATURE "1.3.6.1.4.1.311.2.4.1"
#define OID_RFC3161_TIMESTAMP "1.3.6.1.4.1.311.3.3.1"
/* 100-nanosecond intervals from 1601-01-01, FILETIME's epoch, to 1970-01-01. */
#define UNIX_EPOCH_AS_FILETIME 116444736000000000LL

static uint32_t read_u32(const unsigned char *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

static FILETIME to_filetime(int64_t seconds, long nanoseconds)
{
    int64_t t = UNIX_EPOCH_AS_FILETIME + seconds * 10000000 + nanoseconds / 100;
    FILETIME ft = { (DWORD)t, (DWORD)(t >> 32) };
    return ft;
}

/* Decodes the value at index of a signer's unauthenticated attribute oid, each value a PKCS#7
   ContentInfo; count, when given, gets how many values there are. */
static PKCS7 *unauthenticated_pkcs7(PKCS7_SIGNER_INFO *si, const char *oid, int index, DWORD *count)
{
    ASN1_OBJECT *obj = OBJ_txt2obj(oid, 1);
    PKCS7 *found = NULL;
    int n = 0, pos = -1;
    while ((pos = X509at_get_attr_by_OBJ(si->unauth_attr, obj, pos)) >= 0) {
        X509_ATTRIBUTE *attr = X509at_get_attr(si->unauth_attr, pos);
        for (int i = 0; i < X509_ATTRIBUTE_count(attr); i++, n++) {
            ASN1_TYPE *value = X509_ATTRIBUTE_get0_type(attr, i);
            if (n == index && value->type == V_ASN1_SEQUENCE) {
                const unsigned char *p = value->value.sequence->data;
                found = d2i_PKCS7(NULL, &p, value->value.sequence->length);
            }
        }
    }
    ASN1_OBJECT_free(obj);
    if (count)
        *count = n;
    return found;
}

static PKCS7_SIGNER_INFO *first_signer_info(PKCS7 *p7)
{
    return p7 && PKCS7_type_is_signed(p7) ? sk_PKCS7_SIGNER_INFO_value(PKCS7_get_signer_info(p7), 0) : NULL;
}

/* True when the signature over the SpcIndirectDataContent checks out and the digest in it equals
   the file's Authenticode digest: the file less its checksum field, the certificate-table
   directory entry and the table. */
static int verify_signature(PKCS7 *p7, const unsigned char *file, size_t len, size_t checksum,
                            size_t entry, size_t table, size_t table_len)
{
    ASN1_TYPE *content = first_signer_info(p7) ? p7->d.sign->contents->d.other : NULL;
    if (!content || content->type != V_ASN1_SEQUENCE)
        return 0;
    /* SpcIndirectDataContent ::= SEQUENCE { data, messageDigest DigestInfo }; the PKCS#7 signature
       covers its contents without the SEQUENCE header. */
    const unsigned char *p = content->value.sequence->data, *end = p + content->value.sequence->length;
    long n;
    int tag, cls;
    if (ASN1_get_object(&p, &n, &tag, &cls, end - p) & 0x80)
        return 0;
    BIO *signed_content = BIO_new_mem_buf(p, (int)(end - p));
    int ok = PKCS7_verify(p7, NULL, NULL, signed_content, NULL, PKCS7_NOVERIFY) == 1;
    BIO_free(signed_content);
    if (!ok || ASN1_get_object(&p, &n, &tag, &cls, end - p) & 0x80)
        return 0;
    p += n;
    if (ASN1_get_object(&p, &n, &tag, &cls, end - p) & 0x80)
        return 0;
    X509_ALGOR *algorithm = d2i_X509_ALGOR(NULL, &p, n);
    ASN1_OCTET_STRING *digest = d2i_ASN1_OCTET_STRING(NULL, &p, end - p);
    const EVP_MD *md = algorithm ? EVP_get_digestbyobj(algorithm->algorithm) : NULL;
    unsigned char hash[EVP_MAX_MD_SIZE];
    unsigned int hash_len = 0;
    if (md && digest) {
        EVP_MD_CTX *ctx = EVP_MD_CTX_new();
        EVP_DigestInit_ex(ctx, md, NULL);
        EVP_DigestUpdate(ctx, file, checksum);
        EVP_DigestUpdate(ctx, file + checksum + 4, entry - checksum - 4);
        EVP_DigestUpdate(ctx, file + entry + 8, table - entry - 8);
        EVP_DigestUpdate(ctx, file + table + table_len, len - table - table_len);
        EVP_DigestFinal_ex(ctx, hash, &hash_len);
        EVP_MD_CTX_free(ctx);
    }
    ok = digest && hash_len == (unsigned int)digest->length && memcmp(hash, digest->data, hash_len) == 0;
    X509_ALGOR_free(algorithm);
    ASN1_OCTET_STRING_free(digest);
    return ok;
}

/* True when the caller asks for revocation checks and a CRL in the signature, whose signature its
   issuer's key verifies, lists one of the signature's certificates. */
static int revoked(WINTRUST_DATA *data, PKCS7 *p7)
{
    if (data->dwProvFlags & WTD_REVOCATION_CHECK_NONE ||
        (data->fdwRevocationChecks != WTD_REVOKE_WHOLECHAIN && !(data->dwProvFlags & WTD_REVOCATION_CHECK_CHAIN)))
        return 0;
    STACK_OF(X509) *certs = p7->d.sign->cert;
    for (int i = 0; i < sk_X509_CRL_num(p7->d.sign->crl); i++) {
        X509_CRL *crl = sk_X509_CRL_value(p7->d.sign->crl, i);
        X509 *issuer = X509_find_by_subject(certs, X509_CRL_get_issuer(crl));
        if (!issuer || X509_CRL_verify(crl, X509_get0_pubkey(issuer)) != 1)
            continue;
        for (int j = 0; j < sk_X509_num(certs); j++) {
            X509_REVOKED *entry;
            if (X509_CRL_get0_by_cert(crl, &entry, sk_X509_value(certs, j)) == 1)
                return 1;
        }
    }
    return 0;
}

/* The state of a verified signature: its signer's certificate, and as the signer's verify-as-of
   time the genTime of its RFC 3161 time-stamp, or the system time where it has none. */
static STATE *new_state(WINTRUST_DATA *data, PKCS7 *p7)
{
    STATE *state = calloc(1, sizeof *state);
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    state->data.cbStruct = sizeof state->data;
    state->data.pWintrustData = data;
    state->data.csSigners = 1;
    state->data.pasSigners = &state->signer;
    state->data.sftSystemTime = to_filetime(now.tv_sec, now.tv_nsec);
    state->signer.cbStruct = sizeof state->signer;
    state->signer.sftVerifyAsOf = state->data.sftSystemTime;
    state->signer.csCertChain = 1;
    state->signer.pasCertChain = &state->cert;
    state->cert.cbStruct = sizeof state->cert;
    STACK_OF(X509) *signers = PKCS7_get0_signers(p7, NULL, 0);
    state->cert.pCert = sk_X509_value(signers, 0);
    X509_up_ref(state->cert.pCert);
    sk_X509_free(signers);

    PKCS7 *token = unauthenticated_pkcs7(first_signer_info(p7), OID_RFC3161_TIMESTAMP, 0, NULL);
    TS_TST_INFO *info = token ? PKCS7_to_TS_TST_INFO(token) : NULL;
    struct tm tm;
    if (info && ASN1_TIME_to_tm(TS_TST_INFO_get_time(info), &tm))
        state->signer.sftVerifyAsOf = to_filetime(timegm(&tm), 0);
    TS_TST_INFO_free(info);
    PKCS7_free(token);
    return state;
}

/* Verifies the signature that pSignatureSettings selects (the primary one without it) of the PE
   file in data->pFile. */
static int verify_file(WINTRUST_DATA *data, const unsigned char *file, size_t len)
{
    if (len < 64 || memcmp(file, "MZ", 2) != 0)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    size_t pe = read_u32(file + 60), optional = pe + 24;
    if (optional + 2 > len || memcmp(file + pe, "PE\0\0", 4) != 0)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    unsigned magic = file[optional] | file[optional + 1] << 8;
    /* The certificate table is data directory 4; the directories start at 96 (PE32) or 112 (PE32+). */
    size_t checksum = optional + 64, entry = optional + (magic == 0x20b ? 112 : 96) + 4 * 8;
    if ((magic != 0x10b && magic != 0x20b) || entry + 8 > len)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    size_t table = read_u32(file + entry), table_len = read_u32(file + entry + 4);
    if (table_len < 8 || table < entry + 8 || table + table_len > len)
        return TRUST_E_NOSIGNATURE;
    /* WIN_CERTIFICATE: dwLength, wRevision, wCertificateType, then the PKCS#7 SignedData. */
    size_t certificate_len = read_u32(file + table);
    if (certificate_len < 8 || certificate_len > table_len)
        return TRUST_E_NOSIGNATURE;
    const unsigned char *p = file + table + 8;
    PKCS7 *primary = d2i_PKCS7(NULL, &p, (long)(certificate_len - 8));
    PKCS7_SIGNER_INFO *si = first_signer_info(primary);
    if (!si) {
        PKCS7_free(primary);
        return TRUST_E_NOSIGNATURE;
    }

    WINTRUST_SIGNATURE_SETTINGS *settings = data->pSignatureSettings;
    DWORD index = settings && (settings->dwFlags & WSS_VERIFY_SPECIFIC) ? settings->dwIndex : 0, nested;
    unauthenticated_pkcs7(si, OID_NESTED_SIGNATURE, -1, &nested);
    if (settings && (settings->dwFlags & WSS_GET_SECONDARY_SIG_COUNT))
        settings->cSecondarySigs = nested;
    PKCS7 *selected = index == 0 ? primary : index <= nested ? unauthenticated_pkcs7(si, OID_NESTED_SIGNATURE, (int)index - 1, NULL) : NULL;
    int result = !selected ? TRUST_E_NOSIGNATURE
                 : !verify_signature(selected, file, len, checksum, entry, table, table_len) ? TRUST_E_BAD_DIGEST
                 : revoked(data, selected) ? CERT_E_REVOKED : 0;
    if (result == 0 && settings)
        settings->dwVerifiedSigIndex = index;
    if (result == 0 && data->dwStateAction == WTD_STATEACTION_VERIFY)
        data->hWVTStateData = new_state(data, selected);
    if (selected != primary)
        PKCS7_free(selected);
    PKCS7_free(primary);
    return result;
}

int WinVerifyTrust(void *hwnd, void *pgActionID, WINTRUST_DATA *data)
{
    if (data->dwStateAction == WTD_STATEACTION_CLOSE) {
        STATE *state = data->hWVTStateData;
        if (state) {
            X509_free(state->cert.pCert);
            free(state);
        }
        data->hWVTStateData = NULL;
        return 0;
    }

    FILE *f = fopen(data->pFile->pcwszFilePath, "rb");
    if (!f)
        return CRYPT_E_FILE_ERROR;
    unsigned char *file = NULL;
    size_t len = 0, read;
    do {
        file = realloc(file, len + 65536);
        read = fread(file + len, 1, 65536, f);
        len += read;
    } while (read > 0);
    fclose(f);
    int result = verify_file(data, file, len);
    free(file);
    ERR_clear_error();
    return result;
}

CRYPT_PROVIDER_DATA *WTHelperProvDataFromStateData(void *hStateData)
{
    return hStateData ? &((STATE *)hStateData)->data : NULL;
}

CRYPT_PROVIDER_SGNR *WTHelperGetProvSignerFromChain(CRYPT_PROVIDER_DATA *pProvData, DWORD idxSigner,
                                                    BOOL fCounterSigner, DWORD idxCounterSigner)
{
    return pProvData && !fCounterSigner && idxSigner < pProvData->csSigners ? &pProvData->pasSigners[idxSigner] : NULL;
}

CRYPT_PROVIDER_CERT *WTHelperGetProvCertFromChain(CRYPT_PROVIDER_SGNR *pSgnr, DWORD idxCert)
{
    return pSgnr && idxCert < pSgnr->csCertChain ? &pSgnr->pasCertChain[idxCert] : NULL;
}
