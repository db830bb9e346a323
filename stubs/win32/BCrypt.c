/*
 * Stand-in for the Windows CNG calls (BCrypt.dll) that Microsoft.Bcl.Cryptography's AesGcm makes
 * on .NET Framework, so the workbench's image and dictionary encryption runs under Mono on Linux
 * (built as libBCrypt.so beside the assemblies). It hands the work on to OpenSSL: AES-GCM with the
 * nonce, associated data and tag as BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO passes them. Only the
 * AES algorithm in GCM chaining mode is offered.
 */
#include <openssl/evp.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define API __attribute__((visibility("default")))
#define STATUS_SUCCESS 0
#define STATUS_INVALID_PARAMETER ((int32_t)0xC000000D)
#define STATUS_NOT_SUPPORTED ((int32_t)0xC00000BB)
#define STATUS_AUTH_TAG_MISMATCH ((int32_t)0xC000A002)

typedef struct {
    uint32_t size, version;
    uint8_t *nonce; uint32_t nonce_length;
    uint8_t *data; uint32_t data_length;
    uint8_t *tag; uint32_t tag_length;
    uint8_t *mac_context; uint32_t mac_context_length;
    uint32_t aad_length; uint64_t processed; uint32_t flags;
} AuthenticatedInfo;

typedef struct { int gcm; } Algorithm;
typedef struct { int length; uint8_t key[32]; } Key;

static int equals(const uint16_t *wide, const char *text) {
    if (!wide) return 0;
    while (*text && *wide == (uint16_t)*text) { wide++; text++; }
    return *text == 0 && *wide == 0;
}

API int32_t BCryptOpenAlgorithmProvider(Algorithm **handle, const uint16_t *algorithm, const uint16_t *implementation, uint32_t flags) {
    (void)implementation; (void)flags;
    if (!equals(algorithm, "AES")) return STATUS_NOT_SUPPORTED;
    *handle = calloc(1, sizeof(Algorithm));
    return *handle ? STATUS_SUCCESS : STATUS_INVALID_PARAMETER;
}

API int32_t BCryptSetProperty(Algorithm *handle, const uint16_t *property, const uint16_t *value, uint32_t size, uint32_t flags) {
    (void)size; (void)flags;
    if (!handle || !equals(property, "ChainingMode")) return STATUS_NOT_SUPPORTED;
    if (!equals(value, "ChainingModeGCM")) return STATUS_NOT_SUPPORTED;
    handle->gcm = 1;
    return STATUS_SUCCESS;
}

API int32_t BCryptCloseAlgorithmProvider(Algorithm *handle, uint32_t flags) {
    (void)flags;
    free(handle);
    return STATUS_SUCCESS;
}

/* algorithm may also be CNG's AES-GCM pseudo-handle (0x1e1), which needs no provider. */
API int32_t BCryptGenerateSymmetricKey(uintptr_t algorithm, Key **key, void *object, uint32_t object_length,
                                       const uint8_t *secret, uint32_t secret_length, uint32_t flags) {
    (void)object; (void)object_length; (void)flags;
    if (!algorithm || (algorithm != 0x1e1 && !((Algorithm *)algorithm)->gcm)) return STATUS_NOT_SUPPORTED;
    if (secret_length != 16 && secret_length != 24 && secret_length != 32) return STATUS_INVALID_PARAMETER;
    *key = calloc(1, sizeof(Key));
    if (!*key) return STATUS_INVALID_PARAMETER;
    (*key)->length = (int)secret_length;
    memcpy((*key)->key, secret, secret_length);
    return STATUS_SUCCESS;
}

/* A KeyDataBlob: magic "KDBM", version 1, key length, then the key. */
API int32_t BCryptImportKey(uintptr_t algorithm, void *import_key, const uint16_t *blob_type, Key **key, void *object,
                            uint32_t object_length, const uint8_t *blob, uint32_t blob_length, uint32_t flags) {
    (void)import_key;
    uint32_t header[3];
    if (!equals(blob_type, "KeyDataBlob") || blob_length < sizeof header) return STATUS_INVALID_PARAMETER;
    memcpy(header, blob, sizeof header);
    if (header[0] != 0x4d42444b || header[1] != 1 || header[2] != blob_length - sizeof header) return STATUS_INVALID_PARAMETER;
    return BCryptGenerateSymmetricKey(algorithm, key, object, object_length, blob + sizeof header, header[2], flags);
}

API int32_t BCryptDestroyKey(Key *key) {
    if (key) { memset(key, 0, sizeof *key); free(key); }
    return STATUS_SUCCESS;
}

static const EVP_CIPHER *cipher(const Key *key) {
    return key->length == 16 ? EVP_aes_128_gcm() : key->length == 24 ? EVP_aes_192_gcm() : EVP_aes_256_gcm();
}

static int32_t run(Key *key, const uint8_t *input, int32_t length, AuthenticatedInfo *info, uint8_t *output,
                   int32_t output_length, int32_t *written, int encrypt) {
    if (!key || !info || length < 0 || output_length < length) return STATUS_INVALID_PARAMETER;
    EVP_CIPHER_CTX *context = EVP_CIPHER_CTX_new();
    uint8_t scratch[16];
    int part = 0, ok = context &&
        EVP_CipherInit_ex(context, cipher(key), NULL, NULL, NULL, encrypt) &&
        EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_SET_IVLEN, (int)info->nonce_length, NULL) &&
        EVP_CipherInit_ex(context, NULL, NULL, key->key, info->nonce, encrypt) &&
        (info->data_length == 0 || EVP_CipherUpdate(context, NULL, &part, info->data, (int)info->data_length)) &&
        (length == 0 || EVP_CipherUpdate(context, output, &part, input, length)) &&
        (encrypt || EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_SET_TAG, (int)info->tag_length, info->tag));
    int32_t status = ok ? STATUS_SUCCESS : STATUS_INVALID_PARAMETER;
    if (ok && EVP_CipherFinal_ex(context, length ? output + length : scratch, &part) != 1)
        status = encrypt ? STATUS_INVALID_PARAMETER : STATUS_AUTH_TAG_MISMATCH;
    if (status == STATUS_SUCCESS && encrypt && !EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_GET_TAG, (int)info->tag_length, info->tag))
        status = STATUS_INVALID_PARAMETER;
    if (status != STATUS_SUCCESS && !encrypt && length) memset(output, 0, (size_t)length);
    EVP_CIPHER_CTX_free(context);
    *written = status == STATUS_SUCCESS ? length : 0;
    return status;
}

API int32_t BCryptEncrypt(Key *key, const uint8_t *input, int32_t length, AuthenticatedInfo *info, uint8_t *iv,
                          int32_t iv_length, uint8_t *output, int32_t output_length, int32_t *written, int32_t flags) {
    (void)iv; (void)iv_length; (void)flags;
    return run(key, input, length, info, output, output_length, written, 1);
}

API int32_t BCryptDecrypt(Key *key, const uint8_t *input, int32_t length, AuthenticatedInfo *info, uint8_t *iv,
                          int32_t iv_length, uint8_t *output, int32_t output_length, int32_t *written, int32_t flags) {
    (void)iv; (void)iv_length; (void)flags;
    return run(key, input, length, info, output, output_length, written, 0);
}
