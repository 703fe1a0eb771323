/*
 * Creates or refreshes the control row for one BlocoX XML file in DBO.LJ_BLOCOX_CONTROLE_GERA_XML,
 * for either an "RZ" or an "EM" entry, and drives it to SITUACAO 2 or above. GerarUmXML looks the
 * row up, resets it to SITUACAO 1 when it must be regenerated, then either inserts and advances
 * the row itself (m_ETipo 1) or runs a type-specific stored procedure. It finally re-reads the row
 * to check the result. Each change to the in-memory record is passed to AtualizarPendencia, and
 * failures are sorted by marker text in the exception message.
 */
using System;
using Beltaro.BlocoX;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Drawing.Imaging;
using System.Security;
using Beltaro.BlocoX.Transmissao.PriviNia;
using Beltaro.BlocoX.Models;
using System.ServiceModel;

namespace Beltaro.BlocoX
{
    public partial class Main
    {
        /// <summary>
        /// Doubles single quotes so a value can sit inside a T-SQL string literal, e.g. a'b becomes
        /// a''b. A null stays null, and concatenation turns it into empty text. Numbers and dates
        /// are not passed through here because they are formatted with ToString.
        /// </summary>
        private static string EscaparSql(string valor)
        {
            return valor == null ? null : valor.Replace("'", "''");
        }

        /// <summary>
        /// Returns true whenever the try block finishes, even if strMsg reports a missing row or an
        /// invalid situation. It returns false only when an exception was caught.
        /// </summary>
        private bool GerarUmXML(Md_BlocoXArquivo objArquivo, DadosAcesso objDA)
        {
            bool rv = false;
            string strMsg = "";
            string strOperacao = "Gerar arquivo XML";
            Log log = objDA.objLog;
            GetTable dal = new GetTable(objDA);

            try
            {
                // Evitando duplicidade de geração
                // Verificando se já existe o registro em controle
                string strSql;
                // Holds the lookup query of whichever branch ran so the same query can be re-run
                // after generation. If TIPO_ARQUIVO is neither "RZ" nor "EM", it stays empty.
                string strSqlConsulta = "";
                List<dynamic> loResult;

                // The RZ row is identified by branch, equipment, date, CRO and CRZ. The lookup
                // takes the branch from the _dadosAcesso field, while the later statements take it
                // from objDA.
                if (objArquivo.TIPO_ARQUIVO == "RZ")
                {
                    strOperacao += " do tipo 'Redução Z'";
                    // Verificando se já existe o registro em controle
                    strSqlConsulta = "SELECT SITUACAO, ISNULL(COD_RET_SEFAZ, -1) AS COD_RET_SEFAZ, "
                        + "ISNULL(MSG_RET_SEFAZ, '') AS MSG_RET_SEFAZ, "
                        + "ISNULL(RECIBO, '') AS RECIBO, ID_BLOCOX "
                        + "FROM DBO.LJ_BLOCOX_CONTROLE_GERA_XML "
                        + "WHERE CODIGO_FILIAL = '" + EscaparSql(_dadosAcesso.strCodigoFilial) + "' "
                        + "AND TIPO_ARQUIVO = 'RZ' "
                        + "AND ID_EQUIPAMENTO = '" + EscaparSql(objArquivo.ID_EQUIPAMENTO) + "' "
                        + "AND DATA_MES = '" + objArquivo.DATA_MES.ToString("yyyyMMdd") + "' "
                        + "AND CRO = " + objArquivo.CRO.ToString() + " "
                        + "AND CRZ = " + objArquivo.CRZ.ToString();
                    loResult = dal.LoadSelect(strSqlConsulta, -1);

                    bool novoRegistro = false;
                    // No rows means no control row exists yet. Otherwise the first row's values
                    // are copied into the object.
                    if (loResult.Count == 0)
                        novoRegistro = true;
                    else
                    {
                        // Recuperando o registro existente
                        objArquivo.ID_BLOCOX = loResult[0].ID_BLOCOX;
                        objArquivo.SITUACAO = loResult[0].SITUACAO;
                        objArquivo.COD_RET_SEFAZ = loResult[0].COD_RET_SEFAZ;
                        objArquivo.MSG_RET_SEFAZ = loResult[0].MSG_RET_SEFAZ;
                        objArquivo.RECIBO = loResult[0].RECIBO;
                        // Atualizando pendências de arquivos não obrigatórios para este computador
                        AtualizarPendencia(objArquivo);
                    }
                    // For example, an existing row at SITUACAO 3 without OBRIGA_REGERAR gives
                    // false, so nothing is generated and only the final re-read runs. A row at
                    // SITUACAO 1 gives true and is processed again.
                    bool regerar = novoRegistro || objArquivo.OBRIGA_REGERAR || objArquivo.SITUACAO < 2;
                    if (regerar)
                    {
                        // Caso já exista e iremos regerar precisa tornar disponível para geração novamente
                        if (!novoRegistro && objArquivo.SITUACAO > 1)
                        {
                            // Only an existing row already past situation 1 needs resetting. Its
                            // old values go to the log first because the UPDATE below nulls them.
                            // A COD_RET_SEFAZ below 0 prints as empty because the lookup maps NULL
                            // to -1.
                            string strDesc = "Situação antes de regerar: SITUACAO=" + objArquivo.SITUACAO.ToString() 
                                + ", COD_RET_SEFAZ=" + (objArquivo.COD_RET_SEFAZ < 0 ? "" : objArquivo.COD_RET_SEFAZ.ToString())
                                + ", MSG_RET_SEFAZ='" + objArquivo.MSG_RET_SEFAZ + "', RECIBO='" + objArquivo.RECIBO + "'.";
                            // The log entry and the reset run inside a transaction, so a failing
                            // UPDATE is undone by RollBackTran in the catch block.
                            dal.BeginTran(true);
                            log.RegistrarLog(Log.LogDestino.Ambos, Log.Ocorrencia.RegerarArquivo, strDesc, objArquivo.ID_BLOCOX);
                            strSql = "UPDATE DBO.LJ_BLOCOX_CONTROLE_GERA_XML "
                                + "SET SITUACAO = 1, COD_RET_SEFAZ = NULL, MSG_RET_SEFAZ = NULL, RECIBO = NULL "
                                + "WHERE ID_BLOCOX = " + objArquivo.ID_BLOCOX.ToString() + " "
                                + "AND CODIGO_FILIAL = '" + EscaparSql(objDA.strCodigoFilial) + "'";
                            dal.LoadUpdate(strSql, -1);
                            dal.CommitTran();
                            // Mirrors the reset in memory using the same -1 and "" defaults the
                            // lookup's ISNULL produces, so the object matches what a re-read would
                            // return.
                            objArquivo.SITUACAO = 1;
                            objArquivo.COD_RET_SEFAZ = -1;
                            objArquivo.MSG_RET_SEFAZ = "";
                            objArquivo.RECIBO = "";
                            AtualizarPendencia(objArquivo);
                        }
                        // In this mode no procedure runs here. The row is inserted if needed and
                        // moved straight to SITUACAO 2, which is what the final check requires.
                        if (m_ETipo == 1)
                        {
                            // Se não cria como nova
                            if (novoRegistro)
                            {
                                // The next ID is the branch's highest ID plus one, e.g. 41 gives
                                // 42. With no rows, ISNULL yields 0 and the first ID is 1. The
                                // read and the insert are not wrapped in a transaction.
                                strSql = "SELECT ISNULL(MAX(ID_BLOCOX), 0) AS ID FROM DBO.LJ_BLOCOX_CONTROLE_GERA_XML "
                                    + "WHERE CODIGO_FILIAL = '" + EscaparSql(objDA.strCodigoFilial) + "'";
                                loResult = dal.LoadSelect(strSql, -1);
                                objArquivo.ID_BLOCOX = loResult[0].ID + 1;

                                strSql = "INSERT INTO DBO.LJ_BLOCOX_CONTROLE_GERA_XML (ID_BLOCOX, CODIGO_FILIAL, "
                                    + "TIPO_ARQUIVO, ID_EQUIPAMENTO, CRO, CRZ, DATA_MES, SITUACAO, COD_RET_SEFAZ, "
                                    + "MSG_RET_SEFAZ, RECIBO, DATA_PARA_TRANSFERENCIA) "
                                    + "VALUES(" + objArquivo.ID_BLOCOX.ToString() + ", '" + EscaparSql(objDA.strCodigoFilial) + "', "
                                    + "'RZ', '" + EscaparSql(objArquivo.ID_EQUIPAMENTO) + "', " + objArquivo.CRO.ToString() + ", "
                                    + objArquivo.CRZ.ToString() + ", '" + objArquivo.DATA_MES.ToString("yyyyMMdd") + "', "
                                    + "1, NULL, NULL, NULL, GETDATE())";
                                // The new row starts at SITUACAO 1 with NULL return fields.
                                // DATA_PARA_TRANSFERENCIA takes the database server's clock.
                                dal.LoadInsert(strSql, -1);
                                objArquivo.SITUACAO = 1;
                                objArquivo.COD_RET_SEFAZ = -1;
                                objArquivo.MSG_RET_SEFAZ = "";
                                objArquivo.RECIBO = "";
                                AtualizarPendencia(objArquivo);
                            }

                            // aguarda 5 segundos para que o PDVX capture a geração e faça a trigger antes da geração
                            Aguardar(5);

                            // After the wait, the row is raised to 2, the lowest situation the
                            // check after generation accepts.
                            strSql = "UPDATE DBO.LJ_BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 2 WHERE ID_BLOCOX = "
                                + objArquivo.ID_BLOCOX.ToString() + " AND CODIGO_FILIAL = '" + EscaparSql(objDA.strCodigoFilial) + "'";
                            dal.LoadUpdate(strSql, -1);
                            objArquivo.SITUACAO = 2;
                            AtualizarPendencia(objArquivo);                            
                        }
                        else
                        {
                            // Chamando a procedure que executa a geração do XML
                            strSql = "EXEC DBO.LX_BLOCOX_GERA_XML_REDUCAOZ " + objArquivo.CRO.ToString() + ", "
                                + objArquivo.CRZ.ToString() + ", '" + objArquivo.DATA_MES.ToString("yyyyMMdd") + "', '" 
                                + EscaparSql(objArquivo.ID_EQUIPAMENTO) + "', '" + EscaparSql(objDA.strCodigoFilial) + "', '" + EscaparSql(objDA.strTerminal) + "', '" 
                                + EscaparSql(objDA.strNumeroCredenciamento) + "'";
                            // The procedure takes CRO, CRZ, the yyyyMMdd date, equipment, branch,
                            // terminal and credential number by position, so changing the
                            // concatenation order changes which parameter gets which value.
                            dal.LoadInsert(strSql, 120);
                        }
                    }

                }

                // A separate if rather than else, so exactly one branch matches a given
                // TIPO_ARQUIVO. EM rows are identified only by branch and month date, with no
                // equipment, CRO or CRZ.
                if (objArquivo.TIPO_ARQUIVO == "EM")
                {
                    strOperacao += " do tipo 'Estoque Mensal'";

                    // Verificando se já existe o registro em controle
                    strSqlConsulta = "SELECT SITUACAO, ISNULL(COD_RET_SEFAZ, -1) AS COD_RET_SEFAZ, "
                        + "ISNULL(MSG_RET_SEFAZ, '') AS MSG_RET_SEFAZ, "
                        + "ISNULL(RECIBO, '') AS RECIBO, ID_BLOCOX "
                        + "FROM DBO.LJ_BLOCOX_CONTROLE_GERA_XML "
                        + "WHERE CODIGO_FILIAL = '" + EscaparSql(_dadosAcesso.strCodigoFilial) + "' "
                        + "AND TIPO_ARQUIVO = 'EM' "
                        + "AND DATA_MES = '" + objArquivo.DATA_MES.ToString("yyyyMMdd") + "'";
                    loResult = dal.LoadSelect(strSqlConsulta, -1);

                    bool novoRegistro = false;
                    if (loResult.Count == 0)
                        novoRegistro = true;
                    else
                    {
                        // Recuperando o registro existente
                        objArquivo.ID_BLOCOX = loResult[0].ID_BLOCOX;
                        objArquivo.SITUACAO = loResult[0].SITUACAO;
                        objArquivo.COD_RET_SEFAZ = loResult[0].COD_RET_SEFAZ;
                        objArquivo.MSG_RET_SEFAZ = loResult[0].MSG_RET_SEFAZ;
                        objArquivo.RECIBO = loResult[0].RECIBO;
                        // Atualizando pendências de arquivos não obrigatórios para este computador
                        AtualizarPendencia(objArquivo);
                    }
                    // Same regeneration rule as the RZ branch: a new row, a forced regeneration,
                    // or a situation below 2.
                    bool regerar = novoRegistro || objArquivo.OBRIGA_REGERAR || objArquivo.SITUACAO < 2;
                    if (regerar)
                    {
                        // Caso já exista e iremos regerar precisa tornar disponível para geração novamente
                        if (!novoRegistro && objArquivo.SITUACAO > 1)
                        {
                            string strDesc = "Situação antes de regerar: SITUACAO=" + objArquivo.SITUACAO.ToString() 
                                + ", COD_RET_SEFAZ=" + (objArquivo.COD_RET_SEFAZ < 0 ? "" : objArquivo.COD_RET_SEFAZ.ToString())
                                + ", MSG_RET_SEFAZ='" + objArquivo.MSG_RET_SEFAZ + "', RECIBO='" + objArquivo.RECIBO + "'.";
                            dal.BeginTran(true);
                            log.RegistrarLog(Log.LogDestino.Ambos, Log.Ocorrencia.RegerarArquivo, strDesc, objArquivo.ID_BLOCOX);
                            strSql = "UPDATE DBO.LJ_BLOCOX_CONTROLE_GERA_XML "
                                + "SET SITUACAO = 1, COD_RET_SEFAZ = NULL, MSG_RET_SEFAZ = NULL, RECIBO = NULL "
                                + "WHERE ID_BLOCOX = " + objArquivo.ID_BLOCOX.ToString() + " "
                                + "AND CODIGO_FILIAL = '" + EscaparSql(objDA.strCodigoFilial) + "'";
                            dal.LoadUpdate(strSql, -1);
                            dal.CommitTran();
                            objArquivo.SITUACAO = 1;
                            objArquivo.COD_RET_SEFAZ = -1;
                            objArquivo.MSG_RET_SEFAZ = "";
                            objArquivo.RECIBO = "";
                            AtualizarPendencia(objArquivo);
                        }
                        if (m_ETipo == 1)
                        {
                            // Se não cria como nova
                            if (novoRegistro)
                            {
                                strSql = "SELECT ISNULL(MAX(ID_BLOCOX), 0) AS ID FROM DBO.LJ_BLOCOX_CONTROLE_GERA_XML "
                                    + "WHERE CODIGO_FILIAL = '" + EscaparSql(objDA.strCodigoFilial) + "'";
                                loResult = dal.LoadSelect(strSql, -1);
                                objArquivo.ID_BLOCOX = loResult[0].ID + 1;

                                // Unlike the RZ insert, ID_EQUIPAMENTO, CRO and CRZ are left out
                                // of the column list.
                                strSql = "INSERT INTO DBO.LJ_BLOCOX_CONTROLE_GERA_XML (ID_BLOCOX, CODIGO_FILIAL, "
                                    + "TIPO_ARQUIVO, DATA_MES, SITUACAO, COD_RET_SEFAZ, "
                                    + "MSG_RET_SEFAZ, RECIBO, DATA_PARA_TRANSFERENCIA) "
                                    + "VALUES(" + objArquivo.ID_BLOCOX.ToString() + ", '" + EscaparSql(objDA.strCodigoFilial) + "', "
                                    + "'EM', '" + objArquivo.DATA_MES.ToString("yyyyMMdd") + "', "
                                    + "1, NULL, NULL, NULL, GETDATE())";
                                dal.LoadInsert(strSql, -1);
                                objArquivo.SITUACAO = 1;
                                objArquivo.COD_RET_SEFAZ = -1;
                                objArquivo.MSG_RET_SEFAZ = "";
                                objArquivo.RECIBO = "";
                                AtualizarPendencia(objArquivo);
                            }

                            // aguarda 5 segundos para que o PDVX capture a geração e faça a trigger antes da geração
                            Aguardar(5);

                            strSql = "UPDATE DBO.LJ_BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 2 WHERE ID_BLOCOX = "
                                + objArquivo.ID_BLOCOX.ToString() + " AND CODIGO_FILIAL = '" + EscaparSql(objDA.strCodigoFilial) + "'";
                            dal.LoadUpdate(strSql, -1);
                            objArquivo.SITUACAO = 2;
                            AtualizarPendencia(objArquivo);
                        }
                        else
                        {
                            // Chamando a procedure que executa a geração do XML
                            strSql = "EXEC DBO.LX_BLOCOX_GERA_XML_ESTOQUE '" + EscaparSql(objDA.strCodigoFilial) + "', '"
                                + objArquivo.DATA_MES.ToString("yyyyMMdd") + "', '" + EscaparSql(objDA.strNumeroCredenciamento) + "', "
                                + (m_ValidarSchemaAntesTransmitir ? "1" : "0") + ", "
                                + (objArquivo.PermiteGerarVazio ? "1" : "0");
                            // Besides branch, date and credential number, the procedure gets two
                            // flags as 1 or 0: m_ValidarSchemaAntesTransmitir and
                            // PermiteGerarVazio.
                            dal.LoadInsert(strSql, 120);
                        }
                    }

                }

                // Runs even when nothing was regenerated, refreshing the object from whatever the
                // database now holds, including changes made by the stored procedure.
                loResult = dal.LoadSelect(strSqlConsulta, -1);
                if (loResult.Count == 0)
                {
                    strMsg = "Erro ao " + strOperacao + ". Dados não encontrados em LJ_BLOCOX_CONTROLE_GERA_XML.";
                }
                else
                {
                    // Recuperando o registro existente
                    objArquivo.ID_BLOCOX = loResult[0].ID_BLOCOX;
                    objArquivo.SITUACAO = loResult[0].SITUACAO;
                    objArquivo.COD_RET_SEFAZ = loResult[0].COD_RET_SEFAZ;
                    objArquivo.MSG_RET_SEFAZ = loResult[0].MSG_RET_SEFAZ;
                    objArquivo.RECIBO = loResult[0].RECIBO;
                    // Atualizando pendências de arquivos não obrigatórios para este computador
                    AtualizarPendencia(objArquivo);

                    // A situation below 2 means the row never advanced. The message is only shown,
                    // not logged, and rv still becomes true.
                    if (objArquivo.SITUACAO < 2)
                    {
                        strMsg = "Erro ao " + strOperacao + ". Situação " + objArquivo.SITUACAO.ToString() + " inválida após a geração.";
                        ListMessage(strMsg);
                    }
                }
                rv = true;
            }
            catch (Exception ex)
            {
                // Called for every exception, including ones raised outside the transaction opened
                // for the reset.
                dal.RollBackTran();

                // The "@LXNAOGERA" marker sets situation 999 on the object only, with no database
                // update. It is logged as a warning and not shown through ListMessage.
                if (ex.Message.Contains("@LXNAOGERA"))
                {
                    objArquivo.SITUACAO = 999;
                    objArquivo.objArqBX.Mensagem = "Interno: " + ex.Message;
                    AtualizarPendencia(objArquivo);
                    strMsg = strOperacao + ": " + ex.Message;
                    log.RegistrarLog(Log.LogDestino.Ambos, Log.Ocorrencia.Aviso, strMsg, objArquivo.ID_BLOCOX);
                }
                else
                {
                    // The "@LXDATAERR" marker sets situation 5 in memory, then falls through to
                    // the general path, which also writes 5 and -2 to the table.
                    if (ex.Message.Contains("@LXDATAERR"))
                    {
                        objArquivo.SITUACAO = 5;
                        objArquivo.objArqBX.Mensagem = "Interno: " + ex.Message;
                        AtualizarPendencia(objArquivo);
                    }
                    // Builds the final text: the operation prefix is added when nothing was
                    // recorded yet, otherwise the exception text is appended to the earlier
                    // message.
                    if (strMsg != ex.Message)
                    {
                        if (strMsg.Length == 0)
                            strMsg = "Erro ao " + strOperacao + ". " + ex.Message;
                        else
                            strMsg = strMsg + " " + ex.Message;
                        // Recording the failure has its own try with an empty catch so that a
                        // second failure does not replace the original error. It uses whatever
                        // ID_BLOCOX the object holds at this point.
                        try
                        {
                            // gravar em DBO.LJ_BLOCOX_CONTROLE_GERA_XML a situação 5 e o código de retorno -2
                            string strSqlErro = "UPDATE DBO.LJ_BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 5, COD_RET_SEFAZ = -2 WHERE ID_BLOCOX = "
                                + objArquivo.ID_BLOCOX.ToString() + " AND CODIGO_FILIAL = '" + EscaparSql(objDA.strCodigoFilial) + "'";
                            dal.LoadUpdate(strSqlErro, -1);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Reached both for "@LXDATAERR" and for any exception without a marker. The
                    // message is logged and then shown.
                    log.RegistrarLog(Log.LogDestino.Ambos, Log.Ocorrencia.GerarArqErro, strMsg, objArquivo.ID_BLOCOX);

                    // Mostrar a mensagem e encerrar a transmissão
                    ListMessage(strMsg);
                }


            }
            // False only after a caught exception, whatever the situation left on the object.
            return rv;
        }
    }
}
