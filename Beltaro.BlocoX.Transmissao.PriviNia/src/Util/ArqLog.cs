namespace Beltaro.BlocoX.Transmissao.PriviNia.Util
{
    using System;
    using System.IO;

    /// <summary>
    /// Log em arquivo texto: uma linha datada por ocorrência, um arquivo por dia na pasta PathArq.
    /// </summary>
    public class ArqLog
    {
        public string PathArq { get; set; } = "";

        public void GravarArquivo(string strTexto)
        {
            string strArquivo = PathArq + "BlocoX_" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            lock (typeof(ArqLog))
            {
                File.AppendAllText(strArquivo, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + strTexto + "\r\n");
            }
        }
    }
}
