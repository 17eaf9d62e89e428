/*
 * Parses the command line into one of three commands: listing certificates, signing a file, or
 * signing a precomputed hash with the certificate found by thumbprint. The result is printed as
 * JSON on standard output. Usage and error text go to standard error through Log. The exit code
 * tells the outcome: 0 for success, 1 for a lookup or signing failure, and 2 for bad arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace Cdig
{
    static class Program
    {
        const string Uso = "uso: Cdig listar | assinar THUMBPRINT ARQUIVO | assinar-hash THUMBPRINT HASH_BASE64 [sha256|sha512]";

        public static void Log(string msg) { Console.Error.WriteLine(msg); }

        // Comandos: listar, assinar e assinar-hash; o resultado sai em JSON na saída padrão.
        public static int Main(string[] args)
        {
            string cmd = args.Length > 0 ? args[0] : "";
            bool dados = cmd == "assinar" && args.Length == 3;
            // An optional fourth argument is accepted only if it is sha256 or sha512, so for
            // example "assinar-hash T H sha1" falls through to the usage message.
            bool hash = cmd == "assinar-hash" && (args.Length == 3
                || args.Length == 4 && (args[3] == "sha256" || args[3] == "sha512"));
            if (!(cmd == "listar" && args.Length == 1) && !dados && !hash)
            {
                Log(Uso);
                return 2;
            }
            var json = new JavaScriptSerializer();
            try
            {
                if (cmd == "listar")
                {
                    Console.WriteLine(json.Serialize(Certificados.Listar()));
                    return 0;
                }
                // Both signing commands take the thumbprint from args[1]; a null result exits with
                // 1 before any signing starts.
                var c = Certificados.Buscar(args[1]);
                if (c == null) { Log("certificado não encontrado"); return 1; }
                var r = new Dictionary<string, object>();
                if (dados)
                {
                    string alg;
                    var sig = Certificados.AssinarDados(c, File.ReadAllBytes(args[2]), out alg);
                    r["algoritmo"] = alg;
                    r["assinatura"] = Convert.ToBase64String(sig);
                }
                else
                    r["assinatura"] = Convert.ToBase64String(Certificados.AssinarHash(c,
                        Convert.FromBase64String(args[2]), args.Length == 4 ? args[3] : "sha256"));
                Console.WriteLine(json.Serialize(r));
                return 0;
            }
            catch (Exception e) { Log(e.Message); return 1; }
        }
    }
}
