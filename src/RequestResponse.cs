/*
 * Reads one request from standard input and writes one response to standard output, in one of two
 * framings chosen by the first four bytes. Input starting with '{' is read as text to the end of
 * the stream and marked TIPO_PADRAO. Any other input is taken as a 32-bit length followed by that
 * many UTF-8 bytes and marked TIPO_NATIVE. OpenStandardStreamOut receives that tipo back and
 * answers in the matching framing, logging what it sends.
 */
namespace ModuloSeguranca
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Xml;
    using System.Text;
    using ModuloSeguranca.Exceptions;
    using ModuloSeguranca.Generic;
    
    class RequestResponse
    {
        public RequestResponse()
        {
        }

        public static RequestData OpenStandardStreamIn()
        {
            Stream stdin = Console.OpenStandardInput();      
            RequestData requestData = new RequestData();

            //verifica se é de origem do plugin
            byte[] mensagemBytes = new byte[4];
            // These four bytes are either the start of the JSON text or a length prefix; in the
            // JSON case they are kept and put back in front of the rest of the text.
            stdin.Read(mensagemBytes, 0, 4);
            string mensagem = System.Text.Encoding.UTF8.GetString(mensagemBytes);

            if(mensagem[0] == '{')
            {
                char[] buffer = new char[4081];
                StringBuilder textoLido = new StringBuilder();

                using (var stdInStreamReader = new StreamReader(stdin))
                {
                    // Reads in chunks until Peek reports the end of the stream.
                    while (stdInStreamReader.Peek() >= 0)
                    {
                        int lidos = stdInStreamReader.Read(buffer, 0, buffer.Length);
                        textoLido.Append(buffer, 0, lidos);
                    }
                }

                string textoChrome = textoLido.ToString();
                
                requestData.mensagem = mensagem + textoChrome;
                requestData.tipo = RequestData.TIPO_PADRAO;
                return requestData;
            } else
            {
                // BitConverter uses the machine's byte order, so on a little-endian machine the
                // bytes 05 00 00 00 give a length of 5.
                int msgLength = BitConverter.ToInt32(mensagemBytes, 0);
                byte[] corpoBytes = new byte[msgLength];
            
                for (var i = 0; i < msgLength; i++)
                {
                    corpoBytes[i] = (byte)stdin.ReadByte();
                }
                // The browser sends the message as UTF-8.
                string corpo = System.Text.Encoding.UTF8.GetString(corpoBytes);

                BelbefenLogger.Log("Mensagem recebida " + corpo);

                requestData.mensagem = corpo;
                requestData.tipo = RequestData.TIPO_NATIVE;

                return requestData;
            }

            
        }

        public static void OpenStandardStreamOut(string stringData, string tipo)
        {
            if(tipo == RequestData.TIPO_NATIVE)
            {
                byte[] data = Encoding.UTF8.GetBytes(stringData); 
            
                Stream stdout = Console.OpenStandardOutput();
                // The length is written low byte first, so 300 becomes 2C 01 00 00, the same order
                // the reader uses on a little-endian machine.
                stdout.WriteByte((byte)((data.Length >> 0) & 0xFF));
                stdout.WriteByte((byte)((data.Length >> 8) & 0xFF));
                stdout.WriteByte((byte)((data.Length >> 16) & 0xFF));
                stdout.WriteByte((byte)((data.Length >> 24) & 0xFF));
                stdout.Write(data, 0, data.Length);            
                stdout.Flush();

                BelbefenLogger.Log(stringData);
            }
            else
            {
                string data = stringData;
                // Plain mode writes the text with no length prefix.
                Console.Write(data);

                BelbefenLogger.Log(data);
            }
        }

    }
}
