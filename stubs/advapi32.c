/* Stand-in for the part of Windows' advapi32.dll CryptoAPI that DataToXML.Decrypt calls, for Mono on
 * Linux, built on OpenSSL's libcrypto: SHA-1 hashing, CryptDeriveKey's rule for AES-128 keys and
 * AES-128-CBC decryption with a zero IV. Only PROV_RSA_AES, CALG_SHA1 and CALG_AES_128 are served. */
#include <stdint.h>
#include <stdlib.h>
#include <openssl/evp.h>

#define PROV_RSA_AES 24
#define CALG_SHA1 32772
#define CALG_AES_128 26126

int CryptAcquireContext(void **hProv, const char *container, const char *provider, uint32_t provType, uint32_t flags)
{
	if (provType != PROV_RSA_AES || !(*hProv = malloc(1)))
		return 0;
	return 1;
}

int CryptReleaseContext(void *hProv, uint32_t flags)
{
	free(hProv);
	return 1;
}

int CryptCreateHash(void *hProv, uint32_t algid, void *hKey, uint32_t flags, void **phHash)
{
	EVP_MD_CTX *ctx;
	if (algid != CALG_SHA1 || !(ctx = EVP_MD_CTX_new()))
		return 0;
	if (!EVP_DigestInit_ex(ctx, EVP_sha1(), NULL)) {
		EVP_MD_CTX_free(ctx);
		return 0;
	}
	*phHash = ctx;
	return 1;
}

int CryptHashData(void *hHash, const unsigned char *data, uint32_t len, uint32_t flags)
{
	return EVP_DigestUpdate(hHash, data, len);
}

int CryptDestroyHash(void *hHash)
{
	EVP_MD_CTX_free(hHash);
	return 1;
}

/* The rule for AES keys from a SHA-1 hash: the hash is XORed into 64 bytes of 0x36 and into 64 bytes of
 * 0x5C, each buffer is hashed, and the key is the first bytes of the two results joined. A 16-byte key
 * lies wholly in the first result. */
int CryptDeriveKey(void *hProv, uint32_t algid, void *hBaseData, uint32_t flags, void **phKey)
{
	unsigned char hash[EVP_MAX_MD_SIZE], buffer[64], *key;
	unsigned int hashLen, i;
	if (algid != CALG_AES_128 || !EVP_DigestFinal_ex(hBaseData, hash, &hashLen) || !(key = malloc(EVP_MAX_MD_SIZE)))
		return 0;
	for (i = 0; i < 64; i++)
		buffer[i] = 0x36 ^ (i < hashLen ? hash[i] : 0);
	EVP_Digest(buffer, 64, key, NULL, EVP_sha1(), NULL);
	*phKey = key;
	return 1;
}

int CryptDestroyKey(void *hKey)
{
	free(hKey);
	return 1;
}

/* Decrypts pbData in place; with Final set, the PKCS#7 padding is checked and removed. */
int CryptDecrypt(void *hKey, void *hHash, int final, uint32_t flags, unsigned char *pbData, uint32_t *pdwDataLen)
{
	static const unsigned char iv[16];
	EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
	int len = 0, last = 0, ok;
	ok = ctx && *pdwDataLen % 16 == 0
		&& EVP_DecryptInit_ex(ctx, EVP_aes_128_cbc(), NULL, hKey, iv)
		&& EVP_CIPHER_CTX_set_padding(ctx, final)
		&& EVP_DecryptUpdate(ctx, pbData, &len, pbData, (int)*pdwDataLen)
		&& EVP_DecryptFinal_ex(ctx, pbData + len, &last);
	EVP_CIPHER_CTX_free(ctx);
	if (ok)
		*pdwDataLen = (uint32_t)(len + last);
	return ok;
}
