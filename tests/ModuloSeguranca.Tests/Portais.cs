using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace ModuloSeguranca.Tests
{
    /// <summary>
    /// Runs stubs/portais/servidor.py, the stand-in for the portals, on a free loopback port with
    /// the test CA, for the tests of one class.
    /// </summary>
    public sealed class Portais : IDisposable
    {
        private readonly Process servidor;

        public string Proxy { get; }

        public Portais()
        {
            string pasta = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(pasta, "stubs", "portais", "servidor.py")))
            {
                pasta = Path.GetDirectoryName(pasta.TrimEnd(Path.DirectorySeparatorChar));
            }
            string ca = CertificadoTeste.Pasta;
            ProcessStartInfo inicio = new ProcessStartInfo("python3",
                "\"" + Path.Combine(pasta, "stubs", "portais", "servidor.py") + "\" --porta 0 --ca \"" + Path.Combine(ca, "ca.pem") + "\" --ca-chave \"" + Path.Combine(ca, "ca.key") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            servidor = Process.Start(inicio);
            string linha = servidor.StandardOutput.ReadLine();
            Proxy = "http://127.0.0.1:" + linha.Split(' ')[1];
        }

        /// <summary>A program with the test certificate, the test CA trusted and the stand-in as its proxy.</summary>
        public Programa Programa()
        {
            Programa programa = new Programa { Proxy = Proxy };
            CertificadoTeste.Instalar(programa);
            CertificadoTeste.Executar(programa, "cert-sync", "--user \"" + Path.Combine(CertificadoTeste.Pasta, "ca.pem") + "\"");
            return programa;
        }

        /// <summary>Fetches a captcha image from the stand-in and reads its text, as a person would.</summary>
        public string LerCaptcha(string url)
        {
            HttpWebRequest pedido = (HttpWebRequest)WebRequest.Create(url);
            pedido.Proxy = new WebProxy(Proxy);
            using (WebResponse resposta = pedido.GetResponse())
            {
                return TextoDaImagem(new StreamReader(resposta.GetResponseStream()).ReadToEnd());
            }
        }

        public static string TextoDaImagem(string svg)
        {
            return Regex.Match(svg, "<text[^>]*>([^<]+)</text>").Groups[1].Value;
        }

        public void Dispose()
        {
            servidor.Kill();
            servidor.Dispose();
        }
    }
}
