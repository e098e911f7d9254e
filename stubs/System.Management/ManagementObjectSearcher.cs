// Stand-in for WMI (System.Management), which Mono does not implement. It answers the one query
// the program makes, "SELECT * FROM Win32_Printer", from the printers file of this machine:
// ~/.config/ModuloSeguranca/impressoras.json, a JSON array of objects with Name, PortName,
// ShareName and Default (see README).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public static readonly string ArquivoImpressoras = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ModuloSeguranca", "impressoras.json");

        private readonly string consulta;

        public ManagementObjectSearcher(string consulta)
        {
            this.consulta = consulta;
        }

        public ManagementObjectCollection Get()
        {
            if (!string.Equals(consulta.Trim(), "SELECT * FROM Win32_Printer", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Consulta não suportada: " + consulta);
            }

            List<ManagementObject> impressoras = new List<ManagementObject>();
            if (File.Exists(ArquivoImpressoras))
            {
                foreach (JObject item in JArray.Parse(File.ReadAllText(ArquivoImpressoras)))
                {
                    impressoras.Add(ManagementObject.Impressora(item));
                }
            }
            return new ManagementObjectCollection(impressoras);
        }

        /// <summary>Holds no system resource here, so there is nothing to release.</summary>
        public void Dispose()
        {
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string mensagem) : base(mensagem)
        {
        }
    }
}
