/* Substituto de crypt32.dll (CryptoAPI do Windows) para o Mono no Linux, que não a tem.
 * Só as duas funções que src/Certificados.cs importa. O Mono guarda a chave do certificado
 * no seu próprio repositório, que o caminho gerenciado lê; nenhum provedor CAPI a tem, então
 * aqui se responde como o Windows para uma chave assim. O Mono lê o último erro de um import
 * com SetLastError = true do errno. */
#include <errno.h>
#include <stdint.h>

#define CRYPT_E_NOT_FOUND       0x80092004u
#define CRYPT_E_NO_KEY_PROPERTY 0x8009200Bu

// Sem propriedade PROV_INFO: Provedor devolve null e a mídia conta como A1.
int CertGetCertificateContextProperty(void *ctx, uint32_t prop, void *data, uint32_t *size)
{
    errno = (int)CRYPT_E_NOT_FOUND;
    return 0;
}

// Sem chave CAPI: CapiNativo.Erro relata o código.
int CryptAcquireCertificatePrivateKey(void *cert, uint32_t flags, void *reserved,
    void **prov, uint32_t *spec, int *livrar)
{
    errno = (int)CRYPT_E_NO_KEY_PROPERTY;
    return 0;
}
