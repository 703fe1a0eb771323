/*
 * Writes a log entry to a database table, to a text file through ArqLog, or to both. RegistrarLog
 * tries the database insert first through GetTable.LoadInsert using the access data in objAcesso.
 * Whenever the insert is not attempted, fails, or Ambos is chosen, the entry goes to the file
 * instead or as well. Insert failures are caught and written to the file rather than thrown.
 * PathArq passes straight through to the ArqLog built in the constructor.
 */
using System;
using Beltaro.BlocoX.Transmissao.PriviNia.Util;

namespace Beltaro.BlocoX
{
    internal class Log
    {
        /// <summary>
        /// The integer value goes into COD_OCORRENCIA in the table, while the file line uses the
        /// member name: RetSEFAZerro is stored as 4 but written as "CO[RetSEFAZerro]".
        /// </summary>
        public enum Ocorrencia
        {
            Generico = 0,
            BD = 1,
            RetSEFAZaguardando = 2,
            RetSEFAZok = 3,
            RetSEFAZerro = 4,
            RetSEFAZdesconhecido = 5,
            RegerarArquivo = 6,
            AssinaturaErro = 7,
            TransmissaoErro = 8,
            ParametroErro = 9,
            GravarLog = 10,
            Aviso = 11,
            GerarArqErro = 12,
            IniciarBXErro = 13,
            ControlarArquivosErro = 14
        }

        public enum LogDestino
        {
            BD = 0,
            Arquivo = 1,
            Ambos = 2
        }

        /// <summary>
        /// Created once in the constructor, so PathArq can be read or set right after construction.
        /// </summary>
        private ArqLog m_ArqLog;

        /// <summary>
        /// When this is null, or its objCnx is null, every entry goes to the file.
        /// </summary>
        public DadosAcesso objAcesso { get; set; }

        public string PathArq
        {
            get { return m_ArqLog.PathArq; }
            set { m_ArqLog.PathArq = value; }
        }

        public Log()
        {
            m_ArqLog = new ArqLog();
        }

        public void RegistrarLog(LogDestino Destino, Ocorrencia CodOcorrencia, string Descricao, int IdBlocoX = 0)
        {
            bool lErroGravar = false;
            string strErroGravar = "";

            try
            {
                // The database is written only for a positive IdBlocoX and a destination of BD or
                // Ambos; every other path falls back to the file.
                if (IdBlocoX > 0 && (Destino == LogDestino.BD || Destino == LogDestino.Ambos))
                {
                    if (objAcesso != null)
                    {
                        if (objAcesso.objCnx != null)
                        {
                            string strInsertTranslog;
                            // LoadInsert opens and closes its own connection built from objAcesso
                            // for this one insert.
                            GetTable objLoad = new GetTable(objAcesso);

                            // Single quotes are doubled because the values are embedded directly
                            // in the SQL text.
                            string strDescricao = Descricao.Replace("'", "''");
                            string strCodigoFilial = (objAcesso.strCodigoFilial ?? "").Replace("'", "''");

                            int ivCodOcorrencia = (int)CodOcorrencia;

                            // With IdBlocoX 7, filial "01" and RetSEFAZerro, the values become
                            // (7,'01', 4, GETDATE(),'...', GETDATE()).
                            strInsertTranslog = "INSERT INTO DBO.LJ_BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA) " +
                                                " VALUES (" + IdBlocoX + ",'" + strCodigoFilial + "', " + ivCodOcorrencia.ToString() + ", GETDATE()," +
                                                "'" + strDescricao + "', GETDATE())";

                            objLoad.LoadInsert(strInsertTranslog);

                            // Ambos still writes to the file after a successful insert.
                            lErroGravar = Destino == LogDestino.Ambos;
                        }
                        else
                        {
                            lErroGravar = true;
                        }
                    }
                    else
                    {
                        lErroGravar = true;
                    }
                }
                else
                {
                    lErroGravar = true;
                }
            }
            catch (Exception ex)
            {
                // On a database error the file gets both the original message and this error text.
                strErroGravar = "CO[" + Ocorrencia.GravarLog.ToString() + "] Erro ao gravar log no banco de dados." + ex.Message;
                lErroGravar = true;
            }

            // For Aviso with text "x", the file line is "CO[Aviso] x".
            if (lErroGravar)
                m_ArqLog.GravarArquivo("CO[" + CodOcorrencia.ToString() + "] " + Descricao);

            if (strErroGravar.Length > 0)
                m_ArqLog.GravarArquivo(strErroGravar);

        }
    }
}
