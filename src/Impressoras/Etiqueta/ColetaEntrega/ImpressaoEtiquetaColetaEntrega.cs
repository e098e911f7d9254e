/*
 * Sends a base64-encoded label to a printer by one of two routes: writing the decoded bytes
 * straight to a port opened through CreateFile, or writing them to a temporary file and copying it
 * to a printer's network share. The share route first finds the printer through GetPrinter, which
 * searches the ListaImpressoras results by share name. Errors raised inside either route are
 * logged and rethrown as ErroImpressaoEtiqueta.
 */
using ModuloSeguranca.Impressoras.Exceptions;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ModuloSeguranca.Impressoras.Etiqueta.ColetaEntrega
{
    class ImpressaoEtiquetaColetaEntrega
    {
        /// <summary>
        /// Win32 CreateFile lets a port name passed as lpFileName be opened as a file handle, and
        /// SetLastError keeps the Win32 error available after a failed open.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
        string lpFileName,
        System.IO.FileAccess dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        System.IO.FileMode dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

        public void ImprimirEtiquetaSerial(string etiqueta, string portaImpressao)
        {
            // Decoding happens before the try, so invalid base64 throws FormatException directly,
            // without being logged or wrapped.
            byte[] bytesEtiqueta = Convert.FromBase64String(etiqueta);

            try
            {
                using SafeFileHandle handle = CreateFile(portaImpressao, System.IO.FileAccess.Write, 0,
                            IntPtr.Zero, System.IO.FileMode.OpenOrCreate, 0, IntPtr.Zero);

                if (handle.IsInvalid)
                {
                    // This error reaches the catch below and is passed on unchanged by the type
                    // check there.
                    throw new ErroImpressaoEtiqueta("E_erro_sem_permissao_porta_impressao",
                        "Sistema nao pode conectar na porta [" + portaImpressao + "] para fazer a impressão da etiqueta, verifique a permissão de acesso.");
                }

                using System.IO.FileStream fs = new System.IO.FileStream(handle, System.IO.FileAccess.ReadWrite);
                fs.Write(bytesEtiqueta, 0, bytesEtiqueta.Length);
                fs.Close();

            }
            catch(Exception e)
            {
                // An ErroImpressaoEtiqueta is rethrown as is, so its own code is not replaced.
                if(e is ErroImpressaoEtiqueta)
                {
                    throw e;
                }

                // Only an error that carries a StatusCode hands it on; any other gets the generic
                // print code.
                string statusCode = Convert.ToString(e.GetType().GetProperty("StatusCode")?.GetValue(e));

                BelbefenLogger.Log(statusCode + ": " + e.Message);
                throw new ErroImpressaoEtiqueta(statusCode, e.Message);
            }
            
        }

        public void ImprimirEtiqueta(string etiqueta, string nomeCompartilhamentoImpressora)
        {
            // The lookup runs outside the try, so a missing printer throws its error without being
            // logged.
            MyPrinter printer = GetPrinter(nomeCompartilhamentoImpressora);
            
            if(printer == null)
            {
                string mensagem = "Não conseguiu obter a impressora pelo nome do compartilhamento";
                throw new ErroImpressaoEtiqueta("E_erro_obterImpressoras", mensagem);
            }

            try
            {
                // Builds a UNC path. For example, Server "srv01" and ShareName "ZEBRA" give
                // \\srv01\ZEBRA.
                string caminhoCompartilhamento = string.Format("\\\\{0}\\{1}", printer.Server, printer.ShareName);
                BelbefenLogger.Log("Caminho compartilhamento: " + caminhoCompartilhamento + "Porta: " + printer.PortName);
                byte[] bytesEtiqueta = Convert.FromBase64String(etiqueta);
               
                if(!System.IO.Directory.Exists(@"C:\temp\"))
                {
                    System.IO.Directory.CreateDirectory(@"C:\temp\");
                }

                // The file name is fixed and File.Create overwrites any earlier file, so each call
                // reuses the same temporary file.
                System.IO.FileStream fs = System.IO.File.Create(@"C:\temp\arquivo.txt");
                fs.Write(bytesEtiqueta, 0, bytesEtiqueta.Length);
                fs.Flush();
                fs.Close();

                // Copying the file to the share path delivers the label bytes to the printer
                // share.
                System.IO.File.Copy(@"C:\temp\arquivo.txt", caminhoCompartilhamento);
                BelbefenLogger.Log("Arquivo copiado para o compartilhamento com sucesso.");
                // The delete only runs after a successful copy. If the copy throws, the file stays
                // until the next call overwrites it.
                System.IO.File.Delete(@"C:\temp\arquivo.txt");
            }
            catch (Exception e)
            {
                // Only an error that carries a StatusCode hands it on; any other gets the generic
                // print code.
                string statusCode = Convert.ToString(e.GetType().GetProperty("StatusCode")?.GetValue(e));

                BelbefenLogger.Log(statusCode + ": " + e.Message);
                throw new ErroImpressaoEtiqueta(statusCode, e.Message);
            }

        }

        protected MyPrinter GetPrinter(string nomeCompartilhamento)
        {
            ListaImpressoras listaImpressoras = new ListaImpressoras();
            List<MyPrinter> impressoras = listaImpressoras.GetAllPrinters(false);
            
            // A share named exactly so wins over one whose name only starts with it.
            MyPrinter exata = impressoras.Find(i => i.ShareName != null && i.ShareName.ToLower() == nomeCompartilhamento.ToLower());
            if (exata != null)
            {
                return exata;
            }
            
            // A prefix match returns the first printer in list order. For example, "zeb" matches
            // "ZEBRA1" or "ZEBRA2", whichever comes first.
            foreach(MyPrinter impressora in impressoras)
            {
                if(impressora.ShareName != null)
                {
                    if (impressora.ShareName.ToLower().StartsWith(nomeCompartilhamento.ToLower()))
                    {
                        return impressora;
                    }
                }
            }

            // A null result is turned into the E_erro_obterImpressoras error by ImprimirEtiqueta.
            return null;
           
        }
    }
}
