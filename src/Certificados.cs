/*
 * Lists and signs with the current user's personal certificates that carry a Brazilian CPF, so a
 * caller can pick one and then sign. Listar scans the store and, for each usable certificate,
 * builds a dictionary with the CPF and CNPJ numbers read from the SubjectAltName, a media guess
 * from the key provider name, and the issuer chain. Buscar later finds a certificate again by
 * thumbprint. AssinarDados and AssinarHash then try a chain of key APIs in a fixed order, from
 * managed RSA/ECDSA to the legacy CSP to direct CAPI calls, logging each failure and moving to the
 * next.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace Cdig
{
    static class Certificados
    {
        /// <summary>
        /// Byte patterns searched for inside the raw SubjectAltName extension; ValorOtherName reads
        /// the value that follows the first match of each.
        /// </summary>
        static readonly byte[] OidPF = { 0x06,0x05,0x60,0x4C,0x01,0x03,0x01 };
        static readonly byte[] OidPJResp = { 0x06,0x05,0x60,0x4C,0x01,0x03,0x04 };
        static readonly byte[] OidCnpj = { 0x06,0x05,0x60,0x4C,0x01,0x03,0x03 };

        // ---- CAPI nativo (fallback quando o CSP do .NET não consegue assinar) ----
        // Vai direto ao par de chaves CAPI do certificado.
        /// <summary>
        /// Signs through the certificate's CAPI key handle directly. Callers use it as a late
        /// fallback after the managed key APIs fail.
        /// </summary>
        static class CapiNativo
        {
            /// <summary>
            /// Algorithm ids passed to CryptCreateHash; HP_HASHVAL sets a ready-made digest on a
            /// hash object, and CERT_NCRYPT_KEY_SPEC is the key spec returned when the key is CNG
            /// rather than CAPI.
            /// </summary>
            const uint CALG_SHA1 = 0x00008004;
            const uint CALG_SHA_256 = 0x0000800C;
            const uint CALG_SHA_512 = 0x0000800E, HP_HASHVAL = 2, CERT_NCRYPT_KEY_SPEC = 0xFFFFFFFF;

            [DllImport("crypt32.dll", SetLastError = true)]
            static extern bool CryptAcquireCertificatePrivateKey(IntPtr pCert, uint dwFlags,
                IntPtr pvReserved, out IntPtr phProv, out uint pdwKeySpec, out bool pfCallerFree);
            [DllImport("advapi32.dll", SetLastError = true)]
            static extern bool CryptCreateHash(IntPtr hProv, uint algId, IntPtr hKey, uint dwFlags, out IntPtr phHash);
            [DllImport("advapi32.dll", SetLastError = true)]
            static extern bool CryptHashData(IntPtr hHash, byte[] pbData, uint dwDataLen, uint dwFlags);
            [DllImport("advapi32.dll", SetLastError = true)]
            static extern bool CryptSetHashParam(IntPtr hHash, uint dwParam, byte[] pbData, uint dwFlags);
            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            static extern bool CryptSignHash(IntPtr hHash, uint dwKeySpec, string sDescription,
                uint dwFlags, byte[] pbSignature, ref uint pdwSigLen);
            [DllImport("advapi32.dll", SetLastError = true)]
            static extern bool CryptDestroyHash(IntPtr hHash);
            [DllImport("advapi32.dll", SetLastError = true)]
            static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

            /// <summary>
            /// Builds the exception from the last Win32 error, so it must run right after the
            /// failing P/Invoke; the code is shown as eight hex digits, for example 0x80090016.
            /// </summary>
            static Exception Erro(string etapa)
            {
                int e = Marshal.GetLastWin32Error();
                return new CryptographicException(etapa + ": " + new Win32Exception(e).Message + " (0x" + e.ToString("X8") + ")");
            }

            // Assina pelo hash pronto ou pelo próprio dado, com o algoritmo pedido.
            // Retorna a assinatura em big-endian (a do Windows vem little-endian).
            public static byte[] Assinar(X509Certificate2 c, byte[] dados, byte[] hashPronto, string alg)
            {
                // livrar reports whether this caller owns hProv; the context is released in the
                // outer finally only in that case.
                IntPtr hProv; uint spec; bool livrar;
                if (!CryptAcquireCertificatePrivateKey(c.Handle,
                        0, IntPtr.Zero, out hProv, out spec, out livrar))
                    throw Erro("CryptAcquireCertificatePrivateKey");
                try
                {
                    // The CAPI hash and sign calls below cannot use a CNG handle, so this case
                    // fails early and the caller moves on.
                    if (spec == CERT_NCRYPT_KEY_SPEC)
                        throw new CryptographicException("chave CNG (não CAPI)");
                    // Any name other than "sha1" or "sha512" is treated as SHA-256.
                    uint algHash = alg == "sha1" ? CALG_SHA1 : (alg == "sha512" ? CALG_SHA_512 : CALG_SHA_256);
                    IntPtr hHash;
                    if (!CryptCreateHash(hProv, algHash, IntPtr.Zero, 0, out hHash)) throw Erro("CryptCreateHash " + alg);
                    try
                    {
                        // With a ready digest (signed attributes) nothing is hashed here;
                        // otherwise the data itself is fed to the provider.
                        if (hashPronto != null)
                        {   // atributos assinados: só o hash
                            if (!CryptSetHashParam(hHash, HP_HASHVAL, hashPronto, 0)) throw Erro("CryptSetHashParam");
                        }
                        else if (!CryptHashData(hHash, dados, (uint)dados.Length, 0))
                        {   // provedor não calculou o hash do dado: calculamos aqui
                            byte[] h = alg == "sha1" ? SHA1.Create().ComputeHash(dados)
                                                     : SHA256.Create().ComputeHash(dados);
                            if (!CryptSetHashParam(hHash, HP_HASHVAL, h, 0)) throw Erro("CryptSetHashParam");
                        }
                        // Two calls: the first with a null buffer only returns the signature size,
                        // the second fills it.
                        uint len = 0;
                        if (!CryptSignHash(hHash, spec, null, 0, null, ref len)) throw Erro("CryptSignHash (tamanho)");
                        byte[] sig = new byte[len];
                        if (!CryptSignHash(hHash, spec, null, 0, sig, ref len)) throw Erro("CryptSignHash");
                        // The second call may report a shorter length than the first, so the array
                        // is trimmed to it.
                        Array.Resize(ref sig, (int)len);
                        // A assinatura sai em little-endian (ordem do Windows); o
                        // PKCS#7 usa big-endian.
                        Array.Reverse(sig);
                        return sig;
                    }
                    finally { CryptDestroyHash(hHash); }
                }
                finally { if (livrar) CryptReleaseContext(hProv, 0); }
            }
        }

        /// <summary>
        /// Certificates without a private key, not yet valid, or without a CPF are skipped; expired
        /// ones are kept and flagged. A certificate that throws while being read is logged and left
        /// out, so one bad entry does not empty the list.
        /// </summary>
        public static List<Dictionary<string, object>> Listar()
        {
            var lista = new List<Dictionary<string, object>>();
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            try
            {
                foreach (var c in store.Certificates)
                {
                    try
                    {
                        if (!c.HasPrivateKey) continue;               // só os que podem assinar
                        if (DateTime.Now < c.NotBefore) continue;     // ainda não válido
                        var cpf = Cpf(c);
                        if (cpf == null) continue;
                        var cnpj = Cnpj(c);
                        var prov = Provedor(c);
                        lista.Add(new Dictionary<string, object>
                        {
                            ["id"] = c.Thumbprint,
                            ["thumbprint"] = c.Thumbprint,
                            ["nome"] = NomeCurto(c),
                            ["cpf"] = cpf,
                            ["cnpj"] = cnpj,
                            ["tipo"] = cnpj != null ? "e-CNPJ" : "e-CPF",
                            ["midia"] = EhSoftware(prov) ? "A1" : "A3",
                            ["emissor"] = c.GetNameInfo(X509NameType.SimpleName, true),
                            ["validade"] = c.NotAfter.ToString("dd/MM/yyyy"),
                            ["valido_ate"] = c.NotAfter.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
                            ["vencido"] = DateTime.Now > c.NotAfter,
                            ["provedor"] = prov ?? "",
                            ["certificado"] = Convert.ToBase64String(c.RawData),
                            ["cadeia"] = Cadeia(c)
                        });
                    }
                    catch (Exception e) { Program.Log("certificado ignorado: " + e.Message); }
                }
            }
            finally { store.Close(); }
            // false sorts before true, so valid certificates come first, each group ordered by
            // short name ignoring case.
            lista.Sort((a, b) =>
            {
                int v = ((bool)a["vencido"]).CompareTo((bool)b["vencido"]);
                return v != 0 ? v : string.Compare((string)a["nome"], (string)b["nome"], StringComparison.OrdinalIgnoreCase);
            });
            return lista;
        }

        // DER (em base64) dos certificados do caminho até a raiz, sem o próprio certificado.
        public static List<string> Cadeia(X509Certificate2 c)
        {
            var lista = new List<string>();
            try
            {
                // Builds the chain only to collect issuers: revocation is not checked and every
                // verification flag is set, so expired or untrusted issuers are still returned;
                // the Build result is ignored.
                using (var ch = new X509Chain())
                {
                    ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    ch.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
                    // Busca de emissores pela rede com timeout curto.
                    ch.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(5);
                    ch.Build(c);
                    foreach (X509ChainElement e in ch.ChainElements)
                    {
                        // The leaf is skipped by thumbprint; the rest keep the order of
                        // ChainElements, from the issuer up to the root.
                        if (e.Certificate.Thumbprint == c.Thumbprint) continue;
                        lista.Add(Convert.ToBase64String(e.Certificate.RawData));
                    }
                }
            }
            catch { }
            // Any failure yields whatever was collected so far, possibly an empty list, instead of
            // an exception.
            return lista;
        }

        // Devolve o certificado pelo id/thumbprint
        public static X509Certificate2 Buscar(string thumb)
        {
            // A null or empty thumbprint returns null without opening the store.
            if (string.IsNullOrEmpty(thumb)) return null;
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            try
            {
                // validOnly is false, so expired certificates are still found; with several
                // matches the first is returned.
                var r = store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false);
                return r.Count > 0 ? r[0] : null;
            }
            finally { store.Close(); }
        }

        public static string NomeCurto(X509Certificate2 c)
        {
            // Cuts the name at the first colon, for example "NAME:12345678901" gives "NAME"; a
            // colon at index 0 or none returns the whole name.
            var n = c.GetNameInfo(X509NameType.SimpleName, false) ?? c.Subject;
            int i = n.IndexOf(':');
            return i > 0 ? n.Substring(0, i) : n;
        }

        // SHA-256 primeiro; se o provedor não conseguir, cai para SHA-1.
        // Retorna também qual algoritmo de fato foi usado.
        public static byte[] AssinarDados(X509Certificate2 c, byte[] dados, out string algoritmo)
        {
            // erro keeps the last failure so the final exception carries its message; each step
            // catches its own error and falls through to the next.
            Exception erro = null;
            byte[] sig;

            RSA rsa = null;
            try { rsa = c.GetRSAPrivateKey(); }
            catch (Exception e) { erro = e; Program.Log("GetRSAPrivateKey falhou: " + e.Message); }
            try
            {
                if (rsa != null)
                {
                    // Step 1: managed RSA with SHA-256 and PKCS#1 v1.5 padding.
                    try { sig = rsa.SignData(dados, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); algoritmo = "sha256"; return sig; }
                    catch (Exception e) { erro = e; Program.Log("RSA SHA-256 falhou: " + e.Message); }
                }

                // Step 2: ECDSA is tried only when there is no RSA key; it signs a SHA-256 digest
                // computed here.
                ECDsa ecdsa = null;
                if (rsa == null)
                {
                    try { ecdsa = c.GetECDsaPrivateKey(); } catch { }
                }
                if (ecdsa != null)
                {
                    try { using (var h = SHA256.Create()) sig = ecdsa.SignHash(h.ComputeHash(dados)); algoritmo = "sha256"; return sig; }
                    catch (Exception e) { erro = e; Program.Log("ECDSA falhou: " + e.Message); }
                }

                // 3) CSP legado: SHA-256 e, se falhar, SHA-1
                var csp = rsa as RSACryptoServiceProvider;
                if (csp == null)
                {
                    try { csp = c.PrivateKey as RSACryptoServiceProvider; }
                    catch (Exception e) { erro = e; Program.Log("PrivateKey (CAPI) falhou: " + e.Message); }
                }
                if (csp != null)
                {
                    try { using (var h = SHA256.Create()) sig = csp.SignHash(h.ComputeHash(dados), CryptoConfig.MapNameToOID("SHA256")); algoritmo = "sha256"; return sig; }
                    catch (Exception e) { erro = e; Program.Log("CSP SHA-256 falhou: " + e.Message); }
                    try { using (var h = SHA1.Create()) sig = csp.SignHash(h.ComputeHash(dados), CryptoConfig.MapNameToOID("SHA1")); algoritmo = "sha1"; return sig; }
                    catch (Exception e) { erro = e; Program.Log("CSP SHA-1 falhou: " + e.Message); }
                }

                // 4) CAPI nativo
                foreach (var tentativa in new[] { "sha256", "sha1" })
                {
                    try { sig = CapiNativo.Assinar(c, dados, null, tentativa); algoritmo = tentativa; return sig; }
                    catch (Exception e) { erro = e; Program.Log("CAPI nativo " + tentativa + " falhou: " + e.Message); }
                }

                // 5) SHA-1 pela chave RSA (último recurso)
                if (rsa != null)
                {
                    // Step 5 is reached only when every SHA-256 route above has failed.
                    try { sig = rsa.SignData(dados, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1); algoritmo = "sha1"; return sig; }
                    catch (Exception e) { erro = e; Program.Log("RSA SHA-1 falhou: " + e.Message); }
                }

                // The out parameter must be set before throwing, so it is cleared here.
                algoritmo = null;
                throw new CryptographicException(erro != null ? erro.Message : "Não foi possível assinar.");
            }
            finally { if (rsa != null) rsa.Dispose(); }
        }

        // Assinatura a partir do HASH pronto (atributos assinados), sempre com o
        // algoritmo pedido.
        public static byte[] AssinarHash(X509Certificate2 c, byte[] hash, string alg)
        {
            // Only "sha512" selects SHA-512; every other name signs as SHA-256, and the hash is
            // passed as given, so it must already be the digest of that algorithm.
            var hn = alg == "sha512" ? HashAlgorithmName.SHA512 : HashAlgorithmName.SHA256;
            Exception erro = null;

            RSA rsa = null;
            try { rsa = c.GetRSAPrivateKey(); }
            catch (Exception e) { erro = e; Program.Log("GetRSAPrivateKey falhou: " + e.Message); }
            try
            {
                if (rsa != null)
                {
                    try { return rsa.SignHash(hash, hn, RSASignaturePadding.Pkcs1); }
                    catch (Exception e) { erro = e; Program.Log("RSA SignHash " + alg + " falhou: " + e.Message); }
                }

                ECDsa ecdsa = null;
                if (rsa == null)
                {
                    try { ecdsa = c.GetECDsaPrivateKey(); } catch { }
                }
                // An ECDSA failure here is not caught, so it leaves the method directly instead of
                // trying the later steps.
                if (ecdsa != null) return ecdsa.SignHash(hash);

                var csp = rsa as RSACryptoServiceProvider;
                if (csp == null)
                {
                    try { csp = c.PrivateKey as RSACryptoServiceProvider; }
                    catch (Exception e) { erro = e; }
                }
                if (csp != null)
                {
                    try { return csp.SignHash(hash, CryptoConfig.MapNameToOID(alg == "sha512" ? "SHA512" : "SHA256")); }
                    catch (Exception e) { erro = e; Program.Log("CSP SignHash " + alg + " falhou: " + e.Message); }
                }

                // The ready digest is set on the CAPI hash object with HP_HASHVAL instead of
                // hashing data.
                try { return CapiNativo.Assinar(c, null, hash, alg); }
                catch (Exception e) { erro = e; Program.Log("CAPI nativo " + alg + " falhou: " + e.Message); }

                // Sem recurso a SHA-1 para documentos.
                throw new CryptographicException((erro != null ? erro.Message : "Não foi possível assinar.")
                    + ". Este certificado/provedor pode não suportar " + alg.ToUpperInvariant()
                    + ", exigido pela ICP-Brasil para documentos.");
            }
            finally { if (rsa != null) rsa.Dispose(); }
        }

        /// <summary>
        /// Field order and types mirror the native key provider info structure, since Provedor
        /// reads it with PtrToStructure straight from unmanaged memory.
        /// </summary>
        struct CRYPT_KEY_PROV_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pwszContainerName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pwszProvName;
            public uint dwProvType, dwFlags, cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }

        [DllImport("crypt32.dll", SetLastError = true)]
        static extern bool CertGetCertificateContextProperty(IntPtr ctx, uint prop, IntPtr data, ref uint size);

        /// <summary>
        /// First looks for the value in the SubjectAltName under either pattern; a value of 19 or
        /// more characters holds the CPF at positions 8 to 18. If that gives no valid number, falls
        /// back to eleven digits after a colon at the end of the subject name.
        /// </summary>
        static string Cpf(X509Certificate2 c)
        {
            foreach (X509Extension e in c.Extensions)
            {
                if (e.Oid.Value != "2.5.29.17") continue;        // SubjectAltName
                var v = ValorOtherName(e.RawData, OidPF) ?? ValorOtherName(e.RawData, OidPJResp);
                if (v != null && v.Length >= 19)
                {
                    var cpf = v.Substring(8, 11);
                    // Eleven zeros count as no CPF and the search goes on.
                    if (Regex.IsMatch(cpf, "^[0-9]{11}$") && cpf != "00000000000") return cpf;
                }
            }
            var m = Regex.Match(c.GetNameInfo(X509NameType.SimpleName, false) ?? "", ":([0-9]{11})$");
            return m.Success ? m.Groups[1].Value : null;
        }

        static string Cnpj(X509Certificate2 c)
        {
            foreach (X509Extension e in c.Extensions)
            {
                if (e.Oid.Value != "2.5.29.17") continue;
                var v = ValorOtherName(e.RawData, OidCnpj);
                if (v == null) continue;
                // Every non-digit is removed and the first 14 digits are kept; fewer than 14 moves
                // on to the next extension.
                var d = Regex.Replace(v, "[^0-9]", "");
                if (d.Length >= 14) return d.Substring(0, 14);
            }
            return null;
        }

        /// <summary>
        /// Reads the value right after the pattern: it expects a context tag 0xA0, skips its
        /// length, then accepts an octet, printable, UTF8 or IA5 string and decodes its bytes as
        /// ASCII. Any unexpected byte or a length past the end returns null.
        /// </summary>
        static string ValorOtherName(byte[] der, byte[] oid)
        {
            int p = IndexOf(der, oid);
            if (p < 0) return null;
            p += oid.Length;
            if (p >= der.Length || der[p] != 0xA0) return null;
            p = PularTamanho(der, p + 1);
            if (p >= der.Length) return null;
            byte tag = der[p];
            if (tag != 0x04 && tag != 0x13 && tag != 0x0C && tag != 0x16) return null;
            int len; p = LerTamanho(der, p + 1, out len);
            if (p + len > der.Length) return null;
            return Encoding.ASCII.GetString(der, p, len);
        }

        static int PularTamanho(byte[] d, int p) { int l; return LerTamanho(d, p, out l); }
        /// <summary>
        /// Reads a DER length at p and returns the index after it. Short form: 0x0B gives len 11
        /// and p+1. Long form: 0x82 0x01 0x2C means two length bytes, len 0x012C = 300, and p+3.
        /// </summary>
        static int LerTamanho(byte[] d, int p, out int len)
        {
            int b = d[p];
            if (b < 0x80) { len = b; return p + 1; }
            int n = b & 0x7F; len = 0;
            for (int i = 1; i <= n; i++) len = (len << 8) | d[p + i];
            return p + 1 + n;
        }

        /// <summary>
        /// Plain byte search that returns the first match position or -1.
        /// </summary>
        static int IndexOf(byte[] h, byte[] n)
        {
            for (int i = 0; i <= h.Length - n.Length; i++)
            {
                bool ok = true;
                for (int j = 0; j < n.Length; j++) if (h[i + j] != n[j]) { ok = false; break; }
                if (ok) return i;
            }
            return -1;
        }

        /// <summary>
        /// Same two-call size pattern as CryptSignHash; a null return means the property is missing
        /// or could not be read.
        /// </summary>
        static string Provedor(X509Certificate2 c)
        {
            uint sz = 0;
            if (!CertGetCertificateContextProperty(c.Handle, 2 /* PROV_INFO */, IntPtr.Zero, ref sz)) return null;
            var ptr = Marshal.AllocHGlobal((int)sz);
            try
            {
                if (!CertGetCertificateContextProperty(c.Handle, 2, ptr, ref sz)) return null;
                return ((CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(ptr, typeof(CRYPT_KEY_PROV_INFO))).pwszProvName;
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        /// <summary>
        /// A missing provider name counts as software, so the certificate is shown as A1. The smart
        /// card test runs before the name prefixes, and any provider that matches neither is
        /// treated as hardware, A3.
        /// </summary>
        static bool EhSoftware(string prov)
        {
            if (string.IsNullOrEmpty(prov)) return true;
            var p = prov.ToLowerInvariant();
            if (p.Contains("smart card")) return false;          // provedor de token/cartão inteligente
            return p.StartsWith("microsoft software") || p.StartsWith("microsoft enhanced")
                || p.StartsWith("microsoft strong") || p.StartsWith("microsoft base cryptographic")
                || p.StartsWith("microsoft rsa schannel");
        }
    }
}
