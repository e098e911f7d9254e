/*
 * Prints a Base64-encoded PDF on a named printer. The printer is found by a case-insensitive name
 * prefix among the machine's printers. The decoded bytes go to one fixed file.pdf in the log
 * folder. That file is handed to the shell's PrintTo verb, so whatever PDF program is registered
 * on the machine does the printing. Failures inside the decode, write and print steps leave as
 * ErroImpressaoEtiqueta.
 */
using ModuloSeguranca.Impressoras.Exceptions;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ModuloSeguranca.Impressoras
{
    class ImpressaoDacte
    {
        public void ImprimirDacte(string dacte, string nomeImpressora)
        {
            BelbefenLogger.Log("Tentando localizar impressora: " + nomeImpressora);
            // The name is lowered here because GetPrinter compares it against lowered printer
            // names by prefix; e.g. "etiq" matches "Etiquetas 01".
            var impressora = GetPrinter(nomeImpressora.ToLower());
            if (impressora == null)
            {
                BelbefenLogger.Log("Impressora não localizada");
                throw new ErroImpressaoEtiqueta("E_erro_obterImpressoras", "Impressora não localizada");
            }
            try
            {
                // Invalid Base64 throws FormatException here, which the catch below wraps.
                byte[] content = System.Convert.FromBase64String(dacte);
                // Every print reuses this same path, so the previous file is removed first; a copy
                // still open in the PDF program blocks the deletion.
                string file = BelbefenLogger.getLogFolder() + "\\file.pdf";
                if (File.Exists(file))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                        BelbefenLogger.Log("Não foi possível excluir o arquivo temporario. O arquivo está aberto em algum outro programa.");
                        throw new ErroImpressaoEtiqueta("E_erro_excluirArquivo", "Não foi possível excluir o arquivo temporario.");
                    }
                }
                using FileStream fs = new FileStream(file, FileMode.Create);
                using BinaryWriter bw = new BinaryWriter(fs);
                bw.Write(content, 0, content.Length);
                // Closing before printing flushes the bytes so the shell program reads a complete
                // file; the using declarations dispose the streams again at the end of the block.
                bw.Close();
                PrintPdfUsingProgramDefautlOfMachine(impressora, file);
            }
            catch (Exception e)
            {
                // Errors raised by this class, such as the deletion failure, pass through
                // unchanged so their specific codes survive.
                if (e is ErroImpressaoEtiqueta)
                {
                    throw;
                }

                // Only an error that carries a StatusCode hands it on; any other gets the generic
                // print code.
                string code = System.Convert.ToString(e.GetType().GetProperty("StatusCode")?.GetValue(e));
                BelbefenLogger.Log(code + ": " + e.Message);
                throw new ErroImpressaoEtiqueta(code, e.Message);
            }

        }

        /// <summary>
        /// Returns the first printer, in the order WMI lists them, whose lowered name starts with
        /// the given name, or null when none match. The caller must pass the name already lowered,
        /// and an empty name matches the first printer listed.
        /// </summary>
        protected MyPrinter GetPrinter(string name)
        {
            ListaImpressoras printers = new ListaImpressoras();
            foreach (var i in printers.GetAllPrinters(false))
            {
                if (i.Name.ToLower().StartsWith(name))
                {
                    return i;
                }
            }

            return null;
        }

        public void PrintPdfUsingProgramDefautlOfMachine(MyPrinter SelectablePrinter, string caminhoArquivo)
        {
            try
            {
                ProcessStartInfo Info = new ProcessStartInfo();
                // The printer name is quoted so a name with spaces reaches the PrintTo verb as a
                // single argument.
                Info.Arguments = "\"" + SelectablePrinter.Name + "\"";
                Info.Verb = "PrintTo";
                Info.FileName = caminhoArquivo;
                Info.CreateNoWindow = true;
                // Verbs such as PrintTo only work through the shell, so shell execution is
                // required here.
                Info.UseShellExecute = true;
                Info.WindowStyle = ProcessWindowStyle.Hidden;

                using Process p = new Process();
                p.StartInfo = Info;
                p.Start();

                // Once the program is idle it gets up to ten seconds to hand the document to the
                // spooler and end by itself; only then is its main window asked to close, and if
                // that fails, the process is killed.
                p.WaitForInputIdle();
                if (!p.WaitForExit(10000) && false == p.CloseMainWindow())
                    p.Kill();
            }
            catch (Exception e)
            {
                // Any failure to start or watch the program is reported with the same code as a
                // missing printer.
                throw new ErroImpressaoEtiqueta("E_erro_obterImpressoras", e.Message);
            }
        }
    }
}
