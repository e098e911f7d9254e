/*
 * Queries WMI's Win32_Printer class for the machine's printers. It copies each result's name,
 * port, default flag, share name, server and object path into a MyPrinter. Share name, server and
 * path are copied only when WMI returns a value, so otherwise they stay null.
 */
using System.Collections.Generic;
using System.Management;

namespace ModuloSeguranca.Impressoras
{
    class ListaImpressoras
    {
        public List<MyPrinter> GetAllPrinters(bool ShowProperties)
        {
            List<MyPrinter> list = new List<MyPrinter>();
            using ManagementObjectSearcher results = new ManagementObjectSearcher("SELECT * FROM Win32_Printer");
            using ManagementObjectCollection objetos = results.Get();

            foreach (ManagementObject manObj in objetos)
            {
                // The default flag is read through its string form, e.g. "True", which bool.Parse
                // accepts regardless of letter case.
                bool Default = bool.Parse(manObj.Properties["Default"].Value.ToString());
                string Name = manObj.Properties["Name"].Value.ToString();
                string Port = manObj.Properties["PortName"].Value.ToString();

                MyPrinter printer = new MyPrinter(Default);

                PropertyData shareData = manObj.Properties["ShareName"];
                if (shareData.Value != null)
                {
                    printer.ShareName = shareData.Value.ToString();
                }
                // __SERVER and __PATH are WMI system properties, so they come from
                // SystemProperties rather than Properties.
                PropertyData serverData = manObj.SystemProperties["__SERVER"];
                if (serverData.Value != null)
                {
                    printer.Server = serverData.Value.ToString();
                }

                printer.Name = Name;
                printer.PortName = Port;

                PropertyData pathData = manObj.SystemProperties["__PATH"];
                if (pathData.Value != null)
                {
                    printer.Path = pathData.Value.ToString();
                }

                list.Add(printer);
                // Each object is disposed once copied; the searcher and the collection are
                // disposed when the method returns.
                manObj.Dispose();
            }

            return list;
        }

    }
    /// <summary>
    /// Plain holder for one printer's WMI data; the parameterless constructor marks the printer as
    /// not default.
    /// </summary>
    class MyPrinter
    {
        public string Name { set; get; }
        public string ShareName { set; get; }
        public string Server { set; get; }
        public string PortName { set; get; }
        public bool PrinterDefault { set; get; }
        public string Path { set; get; }

        public MyPrinter(bool PrinterDefault)
        {
            this.PrinterDefault = PrinterDefault;
        }

        public MyPrinter()
        {
            PrinterDefault = false;
        }
    }
}
