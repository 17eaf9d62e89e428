/*
 * Builds a throwaway certificate store with openssl and certmgr, then runs Program.Main in-process
 * and checks its JSON output, exit codes and error text. Repositorio is an xUnit class fixture, so
 * its constructor creates the folder, the CA and all leaf certificates once for every test in
 * ProgramaTeste, and Dispose deletes the folder afterwards. Rodar swaps the console writers to
 * capture both streams. Listar and Item decode the listing and pick an entry by thumbprint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using Cdig;
using Xunit;

namespace Cdig.Tests
{
    // Certificados de teste feitos com openssl a partir de chave.pem (uma chave cujos números
    // CRT têm todos o tamanho cheio: o Mono 6.8 perde a chave privada quando um é curto),
    // num repositório do Mono só deles (XDG_CONFIG_HOME numa pasta temporária).
    public class Repositorio : IDisposable
    {
        /// <summary>
        /// A unique folder per fixture keeps runs apart; it is also the working directory of every
        /// external command, so the relative file names in the openssl arguments resolve here.
        /// </summary>
        public readonly string Pasta = Path.Combine(Path.GetTempPath(), "cdig-" + Guid.NewGuid().ToString("N"));
        public X509Certificate2 Ac, Cpf, Cn, Cnpj, Vencido;

        public Repositorio()
        {
            Directory.CreateDirectory(Pasta);
            // This must happen before the first certmgr call so the imports land in the temporary
            // store; being process-wide, it also steers the Program.Main runs made by the tests.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Pasta);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "chave.pem"), Path.Combine(Pasta, "chave.pem"));
            // The livre policy only demands a commonName, copy_extensions carries the
            // subjectAltName from each request into its certificate, and unique_subject=no lets
            // certificates share a subject.
            File.WriteAllText(Path.Combine(Pasta, "ac.cnf"), "[ca]\ndefault_ca = ac\n[ac]\ndatabase = index.txt\n"
                + "new_certs_dir = .\nserial = serial\ndefault_md = sha256\npolicy = livre\n"
                + "copy_extensions = copy\nunique_subject = no\n[livre]\ncommonName = supplied\n");
            // openssl ca needs an existing index file and a serial file; the serial starts at 01
            // and grows with each certificate issued.
            File.WriteAllText(Path.Combine(Pasta, "index.txt"), "");
            File.WriteAllText(Path.Combine(Pasta, "serial"), "01\n");
            // The self-signed CA uses the same key and goes into the CA store, so the listing can
            // build the chain that the tests compare against Ac.RawData.
            Executar("openssl", "req -x509 -key chave.pem -subj \"/CN=AC Teste\" -days 3650 -addext basicConstraints=critical,CA:TRUE -out ac.crt");
            Executar("certmgr", "-add -c CA ac.crt");
            Ac = new X509Certificate2(Path.Combine(Pasta, "ac.crt"));
            const string ano = "-days 365";
            // The ano window starts at issuance, so these leaves are currently valid; Cpf carries
            // its CPF only inside the otherName value, while Cn carries it after the colon in the
            // common name.
            Cpf = Emitir("cpf", "FULANO DE TAL", "otherName:2.16.76.1.3.1;PRINTABLESTRING:0101198012345678909" + new string('0', 26) + "SSPSP", ano);
            Cn = Emitir("cn", "BELTRANO:11144477735", null, ano);
            Cnpj = Emitir("cnpj", "EMPRESA LTDA:11222333000181", "otherName:2.16.76.1.3.4;PRINTABLESTRING:0202197098765432100"
                + new string('0', 26) + "SSPSP,otherName:2.16.76.1.3.3;PRINTABLESTRING:11222333000181", ano);
            // Vencido and futuro get explicit windows lying wholly in the past and wholly in the
            // future; futuro and semcpf are imported but not kept, because the tests only check
            // that they are left out.
            Vencido = Emitir("vencido", "ANTIGO:12345678909", null, "-startdate 20200101000000Z -enddate 20210101000000Z");
            Emitir("futuro", "FUTURO:12345678909", null, "-startdate 20990101000000Z -enddate 20991231000000Z");
            Emitir("semcpf", "SEM CPF", null, ano);
        }

        X509Certificate2 Emitir(string nome, string cn, string san, string datas)
        {
            // Every leaf reuses chave.pem, so all of them share one key pair and differ only in
            // subject, extensions and validity.
            Executar("openssl", "req -new -key chave.pem -subj \"/CN=" + cn + "\"" + (san != null ? " -addext \"subjectAltName=" + san + "\"" : "") + " -out " + nome + ".csr");
            Executar("openssl", "ca -batch -config ac.cnf -cert ac.crt -keyfile chave.pem -notext -in " + nome + ".csr -out " + nome + ".crt " + datas);
            // The PKCS#12 file is protected with the fixed password senha, which the certmgr
            // import below must repeat.
            Executar("openssl", "pkcs12 -export -in " + nome + ".crt -inkey chave.pem -passout pass:senha -keypbe PBE-SHA1-3DES "
                + "-certpbe PBE-SHA1-3DES -macalg sha1 -out " + nome + ".pfx");
            // The private key is imported into the My store so the program can sign, while the
            // returned object is built from the .crt and holds only the public part.
            Executar("certmgr", "-add -c -p senha My " + nome + ".pfx");
            return new X509Certificate2(Path.Combine(Pasta, nome + ".crt"));
        }

        void Executar(string programa, string args)
        {
            // The output is only used in the exception message when the exit code is nonzero,
            // which aborts fixture construction and therefore every test.
            var si = new ProcessStartInfo(programa, args) { WorkingDirectory = Pasta, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(si))
            {
                string saida = p.StandardOutput.ReadToEnd(), erro = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(programa + " " + args + ": " + saida + erro);
            }
        }

        /// <summary>
        /// Deletes the whole temporary folder recursively, including the store that the certmgr
        /// imports wrote to.
        /// </summary>
        public void Dispose() { Directory.Delete(Pasta, true); }
    }

    public class ProgramaTeste : IClassFixture<Repositorio>
    {
        readonly Repositorio r;
        public ProgramaTeste(Repositorio r) { this.r = r; }

        // Roda o programa como o usuário: código de saída, saída padrão e saída de erro.
        static Tuple<int, string, string> Rodar(params string[] args)
        {
            // The original writers are restored in finally even when Main throws, so later tests
            // write to the real console again.
            TextWriter o = Console.Out, e = Console.Error;
            var saida = new StringWriter();
            var erro = new StringWriter();
            Console.SetOut(saida);
            Console.SetError(erro);
            // Tuple.Create evaluates its arguments left to right, so Main has finished before the
            // captured text is read.
            try { return Tuple.Create(Program.Main(args), saida.ToString(), erro.ToString()); }
            finally { Console.SetOut(o); Console.SetError(e); }
        }

        static T Json<T>(string s) { return new JavaScriptSerializer().Deserialize<T>(s); }

        List<Dictionary<string, object>> Listar()
        {
            var x = Rodar("listar");
            Assert.Equal(0, x.Item1);
            return Json<List<Dictionary<string, object>>>(x.Item2);
        }

        /// <summary>
        /// Single fails the test if the thumbprint is missing from the listing or appears more than
        /// once.
        /// </summary>
        Dictionary<string, object> Item(X509Certificate2 c) { return Listar().Single(i => (string)i["id"] == c.Thumbprint); }

        /// <summary>
        /// The chain arrives from JSON as an untyped list of Base64 strings, and the cast turns it
        /// into an array for comparison.
        /// </summary>
        string[] Cadeia(Dictionary<string, object> i) { return ((IEnumerable)i["cadeia"]).Cast<string>().ToArray(); }

        [Fact]
        public void ListarMostraOECpf()
        {
            var i = Item(r.Cpf);
            Assert.Equal("12345678909", i["cpf"]);
            Assert.Null(i["cnpj"]);
            Assert.Equal("e-CPF", i["tipo"]);
            Assert.Equal("A1", i["midia"]);
            Assert.Equal("", i["provedor"]);
            Assert.Equal(false, i["vencido"]);
            Assert.Equal(new[] { Convert.ToBase64String(r.Ac.RawData) }, Cadeia(i));
        }

        [Fact]
        public void ListarDeixaDeForaOsSemCpfEOsAindaNaoValidosEPoeOsVencidosPorUltimo()
        {
            var l = Listar();
            // The order is exact, with the expired certificate last, and futuro and semcpf do not
            // appear at all.
            Assert.Equal(new[] { r.Cn.Thumbprint, r.Cnpj.Thumbprint, r.Cpf.Thumbprint, r.Vencido.Thumbprint },
                l.Select(i => (string)i["id"]).ToArray());
            Assert.Equal(true, l.Last()["vencido"]);
        }

        [Fact]
        public void ListarLeOCpfDoCnEOCnpjDoECnpj()
        {
            Assert.Equal("11144477735", Item(r.Cn)["cpf"]);
            var i = Item(r.Cnpj);
            Assert.Equal("e-CNPJ", i["tipo"]);
            Assert.Equal("11222333000181", i["cnpj"]);
            // The e-CNPJ entry also reports a CPF, taken from the first otherName value and not
            // from the company entry in the common name.
            Assert.Equal("98765432100", i["cpf"]);
            Assert.Equal(new[] { Convert.ToBase64String(r.Ac.RawData) }, Cadeia(i));
        }

        [Fact]
        public void AssinarDados()
        {
            var arquivo = Path.Combine(r.Pasta, "dados.txt");
            File.WriteAllText(arquivo, "documento de teste");
            var x = Rodar("assinar", r.Cpf.Thumbprint, arquivo);
            Assert.Equal(0, x.Item1);
            var j = Json<Dictionary<string, string>>(x.Item2);
            Assert.Equal("sha256", j["algoritmo"]);
            // Verifying with the public key from the .crt shows that the signature came from the
            // key imported into the store, using PKCS#1 v1.5 and SHA-256.
            Assert.True(r.Cpf.GetRSAPublicKey().VerifyData(File.ReadAllBytes(arquivo), Convert.FromBase64String(j["assinatura"]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void AssinarHash()
        {
            // A 32-byte SHA-256 digest matches the algorithm used when no fourth argument is
            // given.
            var hash = SHA256.Create().ComputeHash(new byte[] { 1, 2, 3 });
            var x = Rodar("assinar-hash", r.Cpf.Thumbprint, Convert.ToBase64String(hash));
            Assert.Equal(0, x.Item1);
            var sig = Convert.FromBase64String(Json<Dictionary<string, string>>(x.Item2)["assinatura"]);
            Assert.True(r.Cpf.GetRSAPublicKey().VerifyHash(hash, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void AssinarHashComTamanhoErradoFalhaComAMensagemDoAssinarHash()
        {
            // Sixty-four bytes sent as sha256 make signing fail with exit code 1; only the last
            // line of standard error is checked.
            var x = Rodar("assinar-hash", r.Cpf.Thumbprint, Convert.ToBase64String(new byte[64]), "sha256");
            Assert.Equal(1, x.Item1);
            var ultima = x.Item3.Trim().Split('\n').Last();
            Assert.StartsWith("CryptAcquireCertificatePrivateKey: ", ultima);
            Assert.EndsWith("(0x8009200B). Este certificado/provedor pode não suportar SHA256, exigido pela ICP-Brasil para documentos.", ultima);
        }

        [Fact]
        public void ErrosDoComando()
        {
            // A thumbprint matching no stored certificate yields exit 1 with the not-found
            // message, while a missing file argument or no arguments at all yield the usage exit
            // code 2.
            var x = Rodar("assinar-hash", "0000", Convert.ToBase64String(new byte[32]));
            Assert.Equal(1, x.Item1);
            Assert.Equal("certificado não encontrado", x.Item3.Trim());
            Assert.Equal(2, Rodar("assinar", r.Cpf.Thumbprint).Item1);
            Assert.Equal(2, Rodar().Item1);
        }
    }
}
