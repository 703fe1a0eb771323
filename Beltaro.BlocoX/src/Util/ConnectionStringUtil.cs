/*
 * Reads the SQL connection string from a BX.cfg text file in the executing assembly's folder,
 * where the string follows the [CONSTR] tag on its line.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace Beltaro.BlocoX.Util
{
    public class ConnectionStringUtil
    {
        public const string cstConString = "[CONSTR]";
        public const string cstCRLF = "\r\n";

        public static string GetConnectionString()
        {
            string sPathApp = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string sPathFile = sPathApp + "\\BX.cfg";
            string sConteudo = String.Empty;
            string sConnectionString = String.Empty;

            // A missing file, or a file without the tag, yields an empty string rather than an
            // exception.
            if (File.Exists(sPathFile))
            {
                sConteudo = File.ReadAllText(sPathFile);
                sConnectionString = ObterConteudoCampo(cstConString, sConteudo);
            }

            return sConnectionString;
        }

        private static String ObterConteudoCampo(string Campo, string ConteudoArquivo)
        {
            string vp_retorno = "";
            int FimCampo, p;
            string Conteudo, ConteudoCampo;

            // Returns the text between the first occurrence of Campo and the next CRLF, without
            // trimming. For example, in "X\r\n[CONSTR]abc\r\n" p is 3, the slice "[CONSTR]abc\r\n"
            // has its CRLF at 11, and Substring(8, 3) gives "abc".
            p = ConteudoArquivo.IndexOf(Campo);
            if (!(p < 0))
            {
                // encontramos o campo
                Conteudo = ConteudoArquivo.Substring(p);
                // Only "\r\n" ends the value. A file with bare "\n" line ends has no match, so
                // everything from the tag to the end of the file is returned.
                FimCampo = Conteudo.IndexOf(cstCRLF);
                if (FimCampo > 0)
                {
                    ConteudoCampo = Conteudo.Substring(Campo.Length, FimCampo - Campo.Length);
                }
                else
                {
                    // (não achei o fim, pega a mensagem toda)
                    ConteudoCampo = Conteudo.Substring(Campo.Length);
                }
                vp_retorno = ConteudoCampo;
            }

            return vp_retorno;
        }
    }
}
