/*
 * Appends timestamped messages to one log file in a hidden folder under the user's personal
 * folder, creating the folder when it is missing. Info, Fine, Severe and Log all write the same
 * way, so no level is recorded, and LimparLog empties the file.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using ModuloSeguranca.Exceptions;
using ModuloSeguranca.Generic;
using System.Security.Cryptography.Xml;

namespace ModuloSeguranca
{
    class BelbefenLogger
    {
        public BelbefenLogger()
        {

        }

        public static void LimparLog()
        {
            // Overwrites the file with empty text; getLogFolder makes sure the folder exists
            // first.
            File.WriteAllText(getLogFile(), "");
        }

        // Acessa o folder onde irá salvar o log da aplicação
        private static string getLogFile()
        {
           return getLogFolder() + "\\log.log";            
        }

        public static string getLogFolder()
        {
            string windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\JalbeVex\\ModuloSeguranca";
            if (!Directory.Exists(windowsPath))
            {
                DirectoryInfo dInfo = Directory.CreateDirectory(windowsPath);
                // Hidden is set only when the folder is created here, so a folder that already
                // exists keeps its attributes.
                dInfo.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }
            return windowsPath;
        }

        public static void Info(String logMessage)
        {
            Log(logMessage);
        }

        public static void Log(String logMessage)
        {
                // The file is opened in append mode and closed after each message, so entries from
                // successive calls accumulate.
                using (StreamWriter w = new StreamWriter(getLogFile(), true))
                {
                    w.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString());
                    w.WriteLine("  :");
                    w.WriteLine("  : {0}", logMessage);
                    w.WriteLine("------------------------");
                }            
        }

        public static void Fine(String logMessage)
        {
            Log(logMessage);
        }

        internal static void Severe(String logMessage)
        {
            Log(logMessage);
        }
    }
}
