/*
 * Builds a throwaway install of the program in a fresh temp folder, runs it once per request under
 * mono with that folder's HOME and the chosen proxy, and removes the folder on Dispose. Enviar and
 * EnviarNativo both go through Executar, which starts a new process, writes the whole request,
 * closes input and collects all output. EnviarNativo adds the 4-byte length prefix on the way in
 * and checks it on the way out. Proxy can change between calls, and the next process picks it up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ModuloSeguranca.Tests
{
    /// <summary>
    /// Starts the built ModuloSeguranca.exe under mono, as the browser extension does (in the
    /// executable's folder), from a copy
    /// in a folder of its own with its own HOME, so the log, ACBrLib.ini, the printers file and
    /// Mono's stores belong to one test alone.
    /// </summary>
    public sealed class Programa : IDisposable
    {
        public string Pasta { get; }
        public string Bin { get; }
        public string Home { get; }

        /// <summary>When set, the program's http_proxy and https_proxy (the portals stand-in).</summary>
        public string Proxy { get; set; }

        public Programa()
        {
            // The Guid in "N" form is 32 hex digits without dashes, giving each instance its own
            // folder.
            Pasta = Path.Combine(Path.GetTempPath(), "ms-teste-" + Guid.NewGuid().ToString("N"));
            Bin = Path.Combine(Pasta, "bin");
            Home = Path.Combine(Pasta, "home");
            Directory.CreateDirectory(Bin);
            Directory.CreateDirectory(Home);
            foreach (string arquivo in new[] { "ModuloSeguranca.exe", "ModuloSeguranca.exe.config", "Newtonsoft.Json.dll", "HtmlAgilityPack.dll" })
            {
                // File.Copy throws if any of the four files is missing from the test output
                // folder.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivo), Path.Combine(Bin, arquivo));
            }
        }

        public string PastaLog
        {
            get { return Path.Combine(Home, "JalbeVex", "ModuloSeguranca"); }
        }

        /// <summary>Sends raw JSON and returns the text the program writes.</summary>
        public string Enviar(string json)
        {
            return Encoding.UTF8.GetString(Executar(Encoding.UTF8.GetBytes(json)));
        }

        /// <summary>Sends JSON in the browser's 4-byte length framing and returns the framed reply, unframed.</summary>
        public JObject EnviarNativo(string json)
        {
            byte[] corpo = Encoding.UTF8.GetBytes(json);
            byte[] entrada = new byte[corpo.Length + 4];
            // BitConverter writes the length in the machine's byte order, as the browser framing
            // uses; for "{}" the input is 6 bytes, 02 00 00 00 and then the body, on a
            // little-endian machine.
            BitConverter.GetBytes(corpo.Length).CopyTo(entrada, 0);
            corpo.CopyTo(entrada, 4);
            byte[] saida = Executar(entrada);
            int tamanho = BitConverter.ToInt32(saida, 0);
            // The prefix must cover exactly the rest of the output: a second frame or any text
            // after the first one makes the lengths differ, and the raw output goes into the
            // exception.
            if (tamanho != saida.Length - 4)
            {
                throw new InvalidDataException("Resposta sem o enquadramento esperado: " + Encoding.UTF8.GetString(saida));
            }
            return JObject.Parse(Encoding.UTF8.GetString(saida, 4, tamanho));
        }

        public Process Iniciar(string nome, string argumentos)
        {
            ProcessStartInfo inicio = new ProcessStartInfo(nome, argumentos)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Bin,
            };
            inicio.EnvironmentVariables["HOME"] = Home;
            // MONO_IOMAP=all lets Windows-style paths used by the program resolve on this file
            // system.
            inicio.EnvironmentVariables["MONO_IOMAP"] = "all";
            // An empty value overrides any proxy inherited from the test runner when none is set.
            inicio.EnvironmentVariables["http_proxy"] = Proxy ?? "";
            inicio.EnvironmentVariables["https_proxy"] = Proxy ?? "";
            return Process.Start(inicio);
        }

        private byte[] Executar(byte[] entrada)
        {
            using (Process processo = Iniciar("mono", "\"" + Path.Combine(Bin, "ModuloSeguranca.exe") + "\""))
            {
                processo.StandardInput.BaseStream.Write(entrada, 0, entrada.Length);
                // Closing input gives the program end-of-file, so it stops reading after the
                // single request.
                processo.StandardInput.Close();
                MemoryStream saida = new MemoryStream();
                // Stderr is drained in the background while stdout is copied, so a full stderr
                // pipe cannot stall the program and deadlock the copy.
                var erros = processo.StandardError.ReadToEndAsync();
                processo.StandardOutput.BaseStream.CopyTo(saida);
                // Reached only once stdout closes; the 120-second wait then covers a process that
                // closed its output but keeps running.
                if (!processo.WaitForExit(120000))
                {
                    processo.Kill();
                    throw new TimeoutException("O programa não terminou");
                }
                // An empty reply is reported together with whatever the program wrote to stderr.
                if (saida.Length == 0)
                {
                    throw new InvalidDataException("Sem resposta; stderr: " + erros.Result);
                }
                return saida.ToArray();
            }
        }

        public void Dispose()
        {
            try
            {
                // Recursive delete; an IOException, such as from a file still open, is ignored so
                // cleanup does not fail a test.
                Directory.Delete(Pasta, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
