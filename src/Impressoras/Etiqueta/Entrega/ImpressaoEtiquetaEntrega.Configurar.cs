/*
 * Writes label-printer settings into ACBrLib.ini in the application's base directory, then starts
 * and activates the ACBr label library with that file. Only the port and model come from the
 * caller, and every other ETQ and ETQ_Device key is written as a fixed value.
 */
using System;

namespace ModuloSeguranca.Impressoras.Etiqueta.Entrega
{
    public partial class ImpressaoEtiquetaEntrega
    {
        private void Configurar(string PortaImpressora, string ModeloImpressora)
        {
            string caminhoBase = AppDomain.CurrentDomain.BaseDirectory;
            string localImpressora = caminhoBase + "ACBrLib.ini";
            IniFile ini = new IniFile(localImpressora);

            // The model text maps to a code by exact, case-sensitive match: "PPLA" gives 1, "ZPL"
            // 3 and "EPL" 4. Any other text, such as "zpl" or null, leaves 0.
            int ModeloImp = 0;
            if (ModeloImpressora == "PPLA")
            {
                ModeloImp = 1;
            }
            else if (ModeloImpressora == "ZPL")
            {
                ModeloImp = 3;
            }
            else if (ModeloImpressora == "EPL")
            {
                ModeloImp = 4;
            }

            // ETQ ==========================
            // [ETQ]
            string abaEtq = "ETQ";
            string abaEtqDevice = "ETQ_Device";
            ini.Write("ArqLog", "", abaEtq);
            ini.Write("Temperatura", "10", abaEtq);
            ini.Write("Velocidade", "-1", abaEtq);
            ini.Write("Avanco", "0", abaEtq);
            ini.Write("MargemEsquerda", "0", abaEtq);
            ini.Write("LimparMemoria", "1", abaEtq);
            ini.Write("Ativo", "0", abaEtq);
            ini.Write("Unidade", "0", abaEtq);
            ini.Write("BackFeed", "0", abaEtq);
            ini.Write("Origem", "0", abaEtq);
            ini.Write("DPI", "0", abaEtq);
            // The port string is written unchanged, with no check.
            ini.Write("Porta", PortaImpressora, abaEtq);
            ini.Write("Modelo", ModeloImp.ToString(), abaEtq);


            // ETQ Device ==========================
            ini.Write("Baud", "9600", abaEtqDevice);
            ini.Write("Data", "8", abaEtqDevice);
            ini.Write("Timeout", "3", abaEtqDevice);
            ini.Write("Parity", "0", abaEtqDevice);
            ini.Write("Stop", "0", abaEtqDevice);
            ini.Write("MaxBandwidth", "0", abaEtqDevice);
            ini.Write("SendBytesCount", "0", abaEtqDevice);
            ini.Write("SendBytesInterval", "0", abaEtqDevice);
            ini.Write("HandShake", "0", abaEtqDevice);
            ini.Write("SoftFlow", "0", abaEtqDevice);
            ini.Write("HardFlow", "0", abaEtqDevice);
            // The library gets the same path only after every key is written, so moving these
            // calls earlier would start it before the settings are in the file.
            ACBrETQ.CheckResult(ACBrETQ.ETQ_Inicializar(localImpressora, ""));
            ACBrETQ.CheckResult(ACBrETQ.ETQ_Ativar());
        }
    }
}
