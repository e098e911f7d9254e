// Stand-in for WMI's ManagementObject (see ManagementObjectSearcher.cs): one Win32_Printer.
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementObject : IDisposable
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public PropertyDataCollection SystemProperties { get; } = new PropertyDataCollection();

        internal static ManagementObject Impressora(JObject item)
        {
            // Only Name, PortName, ShareName and Default are set, so reading any other
            // Win32_Printer property, such as DriverName, throws ManagementException here, where
            // WMI would return it.
            ManagementObject impressora = new ManagementObject();
            string nome = (string)item["Name"];
            impressora.Properties.Definir("Name", nome);
            impressora.Properties.Definir("PortName", (string)item["PortName"]);
            impressora.Properties.Definir("ShareName", (string)item["ShareName"]);
            impressora.Properties.Definir("Default", (bool?)item["Default"] ?? false);
            impressora.SystemProperties.Definir("__SERVER", Environment.MachineName);
            impressora.SystemProperties.Definir("__PATH", "\\\\" + Environment.MachineName + "\\root\\cimv2:Win32_Printer.DeviceID=\"" + nome + "\"");
            return impressora;
        }

        /// <summary>Holds no system resource here, so there is nothing to release.</summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objetos;

        internal ManagementObjectCollection(List<ManagementObject> objetos)
        {
            this.objetos = objetos;
        }

        public IEnumerator GetEnumerator()
        {
            return objetos.GetEnumerator();
        }

        /// <summary>Holds no system resource here, so there is nothing to release.</summary>
        public void Dispose()
        {
        }
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> propriedades = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        public PropertyData this[string nome]
        {
            get
            {
                PropertyData propriedade;
                if (!propriedades.TryGetValue(nome, out propriedade))
                {
                    throw new ManagementException("Propriedade não encontrada: " + nome);
                }
                return propriedade;
            }
        }

        internal void Definir(string nome, object valor)
        {
            propriedades[nome] = new PropertyData { Value = valor };
        }
    }
}
