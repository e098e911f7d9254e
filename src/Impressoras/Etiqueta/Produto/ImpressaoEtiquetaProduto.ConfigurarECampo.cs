/*
 * Writes a fixed set of ETQ and ETQ_Device settings, plus the given port and model, into
 * ACBrLib.ini in the application directory, then initializes and activates the ETQ library from
 * that file. It also sends a single dynamic label field to the barcode, multi-line text or
 * single-line text printing routine.
 */
using System;


namespace ModuloSeguranca.Impressoras.Etiqueta.Produto
{
    public partial class ImpressaoEtiquetaProduto
    {
        private void Configurar(string PortaImpressora, string ModeloImpressora)
        {
            string arquivoIni = AppDomain.CurrentDomain.BaseDirectory + "ACBrLib.ini";
            IniFile iniFile = new IniFile(arquivoIni);
            // Any model string other than PPLA, ZPL or EPL keeps 0. The three known ones give 1, 3
            // and 4.
            int modelo = 0;
            if (ModeloImpressora == "PPLA")
            {
                modelo = 1;
            }
            else if (ModeloImpressora == "ZPL")
            {
                modelo = 3;
            }
            else if (ModeloImpressora == "EPL")
            {
                modelo = 4;
            }
            string abaEtq = "ETQ";
            string abaEtqDevice = "ETQ_Device";
            // Every call rewrites these keys with the same values, so earlier edits to them in the
            // file are overwritten. Only Porta and Modelo depend on the arguments.
            iniFile.Write("ArqLog", "", abaEtq);
            iniFile.Write("Temperatura", "10", abaEtq);
            iniFile.Write("Velocidade", "-1", abaEtq);
            iniFile.Write("Avanco", "0", abaEtq);
            iniFile.Write("MargemEsquerda", "0", abaEtq);
            iniFile.Write("LimparMemoria", "1", abaEtq);
            iniFile.Write("Ativo", "0", abaEtq);
            iniFile.Write("Unidade", "0", abaEtq);
            iniFile.Write("BackFeed", "0", abaEtq);
            iniFile.Write("Origem", "0", abaEtq);
            iniFile.Write("DPI", "0", abaEtq);
            iniFile.Write("Porta", PortaImpressora, abaEtq);
            iniFile.Write("Modelo", modelo.ToString(), abaEtq);
            // The device section always gets 9600 baud, 8 data bits and a timeout of 3, whatever
            // port was given.
            iniFile.Write("Baud", "9600", abaEtqDevice);
            iniFile.Write("Data", "8", abaEtqDevice);
            iniFile.Write("Timeout", "3", abaEtqDevice);
            iniFile.Write("Parity", "0", abaEtqDevice);
            iniFile.Write("Stop", "0", abaEtqDevice);
            iniFile.Write("MaxBandwidth", "0", abaEtqDevice);
            iniFile.Write("SendBytesCount", "0", abaEtqDevice);
            iniFile.Write("SendBytesInterval", "0", abaEtqDevice);
            iniFile.Write("HandShake", "0", abaEtqDevice);
            iniFile.Write("SoftFlow", "0", abaEtqDevice);
            iniFile.Write("HardFlow", "0", abaEtqDevice);
            // ETQ_Inicializar is given the path written above, so all the writes must come before
            // this call. Activation follows initialization.
            ACBrETQ.CheckResult(ACBrETQ.ETQ_Inicializar(arquivoIni, ""));
            ACBrETQ.CheckResult(ACBrETQ.ETQ_Ativar());
        }

        private void ImprimirCampo(string ModeloImpressora, int ColunasGap, dynamic Campo, string Value)
        {
            // A null field prints nothing and causes no error.
            if (Campo == null)
            {
                return;
            }
            if ((bool)Campo.imprime)
            {
                // When a field has a barcode type, it is printed as a barcode even if
                // quantidadeLinhas is also set.
                if (Campo.tipoCodigoBarras != null)
                {
                    ImprimirCampoCodigoBarras(ColunasGap, Campo, Value);

                }
                else
                {
                    if (Campo.quantidadeLinhas != null)
                    {
                        // Only a non-null quantidadeLinhas selects multi-line printing. Its value
                        // is cast to int and passed on as the line count.
                        int quantidadeLinhas = (int)Campo.quantidadeLinhas;
                        ImprimirCampoTextoMultiplasLinhas(ModeloImpressora, ColunasGap, Campo, Value, quantidadeLinhas);
                    }
                    else
                    {
                        ImprimirCampoTexto(ModeloImpressora, ColunasGap, Campo, Value);
                    }
                }
                    
            }
        }
    }
}
