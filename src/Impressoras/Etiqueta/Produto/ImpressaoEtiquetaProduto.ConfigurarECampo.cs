using System;


namespace ModuloSeguranca.Impressoras.Etiqueta.Produto
{
    public partial class ImpressaoEtiquetaProduto
    {
        private void Configurar(string PortaImpressora, string ModeloImpressora)
        {
            // The file sits beside the executable, and every call rewrites all keys below, so any
            // manual edits to these keys are lost.
            string str = AppDomain.CurrentDomain.BaseDirectory + "ACBrLib.ini";
            IniFile iniFile = new IniFile(str);
            // Any model other than the exact, case-sensitive strings PPLA, ZPL or EPL leaves this
            // at 0, and 0 is what gets written as Modelo.
            int num = 0;
            if (ModeloImpressora == "PPLA")
            {
                num = 1;
            }
            else if (ModeloImpressora == "ZPL")
            {
                num = 3;
            }
            else if (ModeloImpressora == "EPL")
            {
                num = 4;
            }
            string section = "ETQ";
            string section2 = "ETQ_Device";
            iniFile.Write("ArqLog", "", section);
            iniFile.Write("Temperatura", "10", section);
            iniFile.Write("Velocidade", "-1", section);
            iniFile.Write("Avanco", "0", section);
            iniFile.Write("MargemEsquerda", "0", section);
            iniFile.Write("LimparMemoria", "1", section);
            iniFile.Write("Ativo", "0", section);
            iniFile.Write("Unidade", "0", section);
            iniFile.Write("BackFeed", "0", section);
            iniFile.Write("Origem", "0", section);
            iniFile.Write("DPI", "0", section);
            iniFile.Write("Porta", PortaImpressora, section);
            // The numeric code is stored, not the model name.
            iniFile.Write("Modelo", num.ToString(), section);
            iniFile.Write("Baud", "9600", section2);
            iniFile.Write("Data", "8", section2);
            iniFile.Write("Timeout", "3", section2);
            iniFile.Write("Parity", "0", section2);
            iniFile.Write("Stop", "0", section2);
            iniFile.Write("MaxBandwidth", "0", section2);
            iniFile.Write("SendBytesCount", "0", section2);
            iniFile.Write("SendBytesInterval", "0", section2);
            iniFile.Write("HandShake", "0", section2);
            iniFile.Write("SoftFlow", "0", section2);
            iniFile.Write("HardFlow", "0", section2);
            ACBrETQ.CheckResult(ACBrETQ.ETQ_Inicializar(str, ""));
            ACBrETQ.CheckResult(ACBrETQ.ETQ_Ativar());
        }

        private void ImprimirCampo(string ModeloImpressora, int ColunasGap, dynamic Campo, string Value)
        {
            if (Campo == null)
            {
                return;
            }
            // A null imprime makes this cast throw at runtime, because Campo is dynamic; only a
            // missing Campo is skipped quietly.
            if ((bool)Campo.imprime)
            {
                // A barcode type takes precedence, so any line-count setting on the same field is
                // ignored.
                if (Campo.tipoCodigoBarras != null)
                {
                    ImprimirCampoCodigoBarras(ColunasGap, Campo, Value);

                }
                else
                {
                    // Without quantidadeLinhas the value prints as a single text line.
                    if (Campo.quantidadeLinhas != null)
                    {
                        int numberCaracteresPorLinha = (int)Campo.quantidadeLinhas;
                        ImprimirCampoTextoMultiplasLinhas(ModeloImpressora, ColunasGap, Campo, Value, numberCaracteresPorLinha);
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
