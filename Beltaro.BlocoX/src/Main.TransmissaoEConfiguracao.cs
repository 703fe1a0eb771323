/*
 * Takes Bloco X files through signing, transmission to SEFAZ, status consultation and handling of
 * the answer, and reads and writes the BX.cfg settings file. GerarUmArquivoInterno generates and
 * signs a file, then sets m_objArquivoAtual and the timer fields. TransmitirUmXML and
 * ConsultarUmXML call ServicoBlocoX and leave the result on objArquivo.objArqBX.
 * TratarRetornoSEFAZ turns that result into a SITUACAO value, database updates, log entries and
 * the next m_AcaoAtual. Progress is kept in SITUACAO and mirrored in LJ_BLOCOX_CONTROLE_GERA_XML,
 * while the XML text lives in LJ_BLOCOX_XML and is copied to disk by GravarUmXMLDisco. Gravar
 * writes key-prefixed lines to BX.cfg, and Ler parses them back with ObterConteudoCampo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Timers;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Beltaro.BlocoX.Transmissao.PriviNia;
using Beltaro.BlocoX.Transmissao.PriviNia.DTOs;
using Beltaro.BlocoX.Transmissao.PriviNia.Interfaces;
using Beltaro.BlocoX.Transmissao.PriviNia.Resources;
using Beltaro.BlocoX.Models;
using Beltaro.BlocoX.Util;

namespace Beltaro.BlocoX
{
    public partial class Main
    {
        #region Métodos

        /// <summary>
        /// Moves a file from generated to signed (SITUACAO 3). It returns true on success, and also
        /// returns true without doing any work when SITUACAO is already 3 or more. When m_ETipo is
        /// 1 it only waits and marks the row as signed, leaving the XML untouched. Otherwise it
        /// reads XML_ARQUIVO, signs it, and writes the signed text to disk and back to
        /// LJ_BLOCOX_XML. Any exception rolls back, is logged, and sets SITUACAO 5 with an
        /// "Interno: " message.
        /// </summary>
        bool AssinarUmXML(Md_BlocoXArquivo objArquivo, DadosAcesso objDA)
        {
            bool b_Ret = false;
            string strErro = "";
            string strAcao = "Assinar arquivo XML";
            Log objLog = objDA.objLog;
            GetTable objGT = new GetTable(objDA);

            try
            {
                if (objArquivo.SITUACAO < 2)
                    ListMessage("O arquivo XML não foi gerado.");

                if (objArquivo.SITUACAO < 3)
                {
                    string strSQL;
                    // With m_ETipo 1 no signature is produced: after Aguardar(1) a transaction is
                    // opened, so the status UPDATE below is committed through the same objGT.
                    if (this.m_ETipo == 1)
                    {
                        this.Aguardar(1);
                        objGT.BeginTran(true);
                    }
                    else
                    {
                        strSQL = "SELECT XML_ARQUIVO FROM DBO.LJ_BLOCOX_XML WHERE ID_BLOCOX = " + objArquivo.ID_BLOCOX.ToString() +
                                " AND CODIGO_FILIAL = '" + EscaparValorSql(objDA.strCodigoFilial) + "'";

                        List<dynamic> objLista = objGT.LoadSelect(strSQL, 180);

                        if (objLista.Count() == 0)
                        {
                            strErro = "Erro ao " + strAcao + ". Dados não encontrados em LJ_BLOCOX_XML para ID_BLOCOX = " + objArquivo.ID_BLOCOX.ToString() + ".";
                            ListMessage(strErro);
                        }

                        X509Certificate2 curCertificado;
                        // The certificate is built from the database rows of the branch when
                        // bUsaCertDb is set, and is otherwise looked up by the CertSubject in
                        // m_objParamSvrBXdto.
                        if (bUsaCertDb)
                        {
                            curCertificado = Beltaro.BlocoX.Util.CertificadoDigitalUtil.ConstruirCertificadoDigital(_dadosAcesso.strCodigoFilial, _dadosAcesso.objCnx);
                            if (curCertificado == null)
                            {
                                strErro = "Erro ao " + strAcao + ". Não foram encontrados certificados no banco de dados. Por favor verifique ! = " + objArquivo.ID_BLOCOX.ToString() + ".";
                                ListMessage(strErro);
                            }
                        }
                        else
                        {
                            curCertificado = CertificadoDigital.BuscarCertificado(m_objParamSvrBXdto.CertSubject);
                        }

                        objArquivo.objArqBX.CertificadoDigitalArquivo = null;
                        objArquivo.objArqBX.Certificado = curCertificado;
                        // XmlEnvio holds the unsigned text while AssinarXml runs and is then
                        // replaced with the signed result, so GravarUmXMLDisco writes the signed
                        // version.
                        objArquivo.objArqBX.XmlEnvio = objLista[0].XML_ARQUIVO;
                        string xmlAssinado = objArquivo.objArqBX.AssinarXml();
                        objArquivo.objArqBX.XmlEnvio = xmlAssinado;

                        // The disk copy is written before the transaction starts, so it already
                        // holds the signed XML even if the database update below fails and is
                        // rolled back. A failure of the write itself is only logged inside
                        // GravarUmXMLDisco.
                        GravarUmXMLDisco(objArquivo, objDA);

                        objGT.BeginTran(true);

                        strSQL = "UPDATE DBO.LJ_BLOCOX_XML SET XML_ARQUIVO = '" + EscaparValorSql(xmlAssinado) + "' WHERE ID_BLOCOX = " + objArquivo.ID_BLOCOX.ToString() +
                                " AND CODIGO_FILIAL = '" + EscaparValorSql(objDA.strCodigoFilial) + "'";

                        objGT.LoadUpdate(strSQL, -1);
                    }

                    // Both branches meet here. The control row and the in-memory SITUACAO go to 3,
                    // AtualizarPendencia sees the new value before the UPDATE runs, and CommitTran
                    // closes the transaction opened in whichever branch ran.
                    strSQL = "UPDATE DBO.LJ_BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 3 WHERE ID_BLOCOX = " + objArquivo.ID_BLOCOX.ToString() +
                        " AND CODIGO_FILIAL = '" + EscaparValorSql(objDA.strCodigoFilial) + "'";

                    objArquivo.SITUACAO = 3;
                    AtualizarPendencia(objArquivo);
                    objGT.LoadUpdate(strSQL, -1);

                    objGT.CommitTran();

                    b_Ret = true;
                }
                else
                    b_Ret = true;
            }
            catch (Exception ex)
            {
                objGT.RollBackTran();

                // strErro already holds text when a lookup error was reported first. The exception
                // message is then appended to it. When strErro is empty the message is prefixed
                // with the action, and when the two are identical it is left as is.
                if (strErro != ex.Message)
                {
                    if ((strErro.Length) == 0)
                        strErro = "Erro ao " + strAcao + ". " + ex.Message;
                    else
                        strErro = strErro + " " + ex.Message;
                }

                objLog.RegistrarLog(Log.LogDestino.Ambos, Log.Ocorrencia.GerarArqErro, strErro, objArquivo.ID_BLOCOX);

                ListMessage(strErro);

                // SITUACAO 5 is set only in memory and passed to AtualizarPendencia. No UPDATE of
                // the control row is issued here, so the table keeps whatever value it has after
                // the rollback.
                objArquivo.SITUACAO = 5;
                objArquivo.objArqBX.Mensagem = "Interno: " + ex.Message;
                AtualizarPendencia(objArquivo);             
            }

            return b_Ret;
        }

        /// <summary>
        /// Writes XmlEnvio, or XmlRecibo when blnRecibo is true, to a file named after
        /// NOME_ARQUIVO. The recibo copy goes to PathBlocoXRecibo with an "R_" prefix. Folder and
        /// name are joined by plain concatenation, so the path settings must end with a separator.
        /// On any error it logs and returns false instead of throwing.
        /// </summary>
        private bool GravarUmXMLDisco(Md_BlocoXArquivo objArquivo, DadosAcesso objDA, bool blnRecibo = false)
        {
            bool b_Ret = false;
            string strNomeArq = "";
            Log objLog = objDA.objLog;

            try
            {
                if (blnRecibo)
                    strNomeArq = objDA.PathBlocoXRecibo + "R_" + objArquivo.NOME_ARQUIVO;
                else
                    strNomeArq = objDA.PathBlocoX + objArquivo.NOME_ARQUIVO;

                // File.Create replaces an existing file of the same name, so a later call for the
                // same file overwrites the earlier copy.
                using (System.IO.FileStream fs = System.IO.File.Create(strNomeArq))
                {
                    byte[] textoBytes;

                    // Encoding.GetBytes never emits the byte-order mark, even though the encoder
                    // is built with it enabled, so the file starts directly with the XML text.
                    if (blnRecibo)
                        textoBytes = (new System.Text.UTF8Encoding(true)).GetBytes(objArquivo.objArqBX.XmlRecibo);
                    else
                        textoBytes = (new System.Text.UTF8Encoding(true)).GetBytes(objArquivo.objArqBX.XmlEnvio);

                    fs.Write(textoBytes, 0, textoBytes.Length);
                }

                b_Ret = true;
            }
            catch (Exception ex)
            {
                string strErro = "Erro ao gravar arquivo " + strNomeArq + ". " + ex.Message;
                objLog.RegistrarLog(Log.LogDestino.Ambos, Log.Ocorrencia.Generico, strErro, objArquivo.ID_BLOCOX);
            }

            return b_Ret;
        }

        /// <summary>
        /// Sends one signed file through ServicoBlocoX and stores the resulting XmlEnvio in
        /// LJ_BLOCOX_XML and on disk. The service result is read afterwards from
        /// objArquivo.objArqBX, which is the object passed as param.BlocoX. Returns true only when
        /// every step completes. On an exception, status ERR and the message are put on objArqBX;
        /// when there is no objArqBX to carry them, the error is logged instead.
        /// </summary>
        private bool TransmitirUmXML(Md_BlocoXArquivo objArquivo)
        {
            bool b_Ret = false;

            try
            {
                ParametrosConfigBlocoX param = new ParametrosConfigBlocoX();

                param.BlocoX = objArquivo.objArqBX;
                param.CodigoFilial = this._dadosAcesso.strCodigoFilial;
                param.CertSubject = this.m_objParamSvrBXdto.CertSubject;
                // Same certificate choice as in AssinarUmXML: rows of the branch in the database
                // when bUsaCertDb is set, otherwise a lookup by CertSubject.
                X509Certificate2 curCertificado = bUsaCertDb ? Beltaro.BlocoX.Util.CertificadoDigitalUtil.ConstruirCertificadoDigital(param.CodigoFilial, _dadosAcesso.objCnx)
                                                             : CertificadoDigital.BuscarCertificado(param.CertSubject);

                if (curCertificado == null)
                {
                    string strErro = "Não foi possivel obter o certificado digital do banco de dados.";
                    ListMessage(strErro);
                }

                // Only an empty XmlEnvio makes the signed text be read back from LJ_BLOCOX_XML; a
                // non-empty value in memory is sent as it is.
                if (objArquivo.objArqBX.XmlEnvio.Length == 0)
                {
                    GetTable objGT = new GetTable(_dadosAcesso);

                    string strSQL;
                    strSQL = "SELECT XML_ARQUIVO FROM DBO.LJ_BLOCOX_XML WHERE ID_BLOCOX = " + objArquivo.ID_BLOCOX.ToString() +
                                " AND CODIGO_FILIAL = '" + EscaparValorSql(_dadosAcesso.strCodigoFilial) + "'";

                    List<dynamic> objLista = objGT.LoadSelect(strSQL, 180);

                    if (objLista.Count() == 0)
                    {
                        string strErro = "Erro ao transmitir XML. Dados não encontrados em LJ_BLOCOX_XML para ID_BLOCOX = " + objArquivo.ID_BLOCOX.ToString() + ".";
                        ListMessage(strErro);
                    }

                    objArquivo.objArqBX.XmlEnvio = objLista[0].XML_ARQUIVO;
                }

                // With TipoAmbiente 0, the reception return code in the shared m_objParamSvrBXdto
                // is forced to 0 before the service is built from it.
                if (m_objParamSvrBXdto.TipoAmbiente == 0)
                {
                     m_objParamSvrBXdto.ECodRetRecepcao = 0;
                }

                ServicoBlocoX objSvrBX = new ServicoBlocoX(param, m_objParamSvrBXdto);

                objSvrBX.Certificado = curCertificado;
                objSvrBX.TransmitirArquivo(m_ValidarAntesTransmitir);

                // A message containing "1009" is handled at once by
                // AtualizarStatusArquivoJaTransmitido, which extracts a recibo and writes SITUACAO
                // 4 to the control row.
                if (objArquivo.objArqBX.Mensagem.Contains("1009"))
                {
                    AtualizarStatusArquivoJaTransmitido(objArquivo);
                }

                // Both moments are set to the same instant, so ConsultarUmXML measures
                // ETempoRespostaConsulta from the most recent transmission.
                objArquivo.MomentoUltAcessoSEFAZ = DateTime.Now;
                objArquivo.MomentoPrimeiroAcessoSEFAZ = objArquivo.MomentoUltAcessoSEFAZ;

                string strSQLUpdate;
                GetTable objGTUpdate = new GetTable(_dadosAcesso);

                // XmlEnvio is saved after the service call, together with a new
                // DATA_PARA_TRANSFERENCIA.
                strSQLUpdate = "UPDATE DBO.LJ_BLOCOX_XML SET XML_ARQUIVO = '" + objArquivo.objArqBX.XmlEnvio.Replace("'", "''") + "', DATA_PARA_TRANSFERENCIA = GETDATE() WHERE ID_BLOCOX = " + objArquivo.ID_BLOCOX.ToString() +
                                " AND CODIGO_FILIAL = '" + EscaparValorSql(_dadosAcesso.strCodigoFilial) + "'";

                objGTUpdate.LoadUpdate(strSQLUpdate, -1);

                GravarUmXMLDisco(objArquivo, _dadosAcesso);  // atualizando arquivo xml com resposta

                b_Ret = true;
            }
            catch (Exception ex)
            {
                // b_Salvou_Ret tells whether the error could be kept on objArqBX. When it was
                // kept, nothing is logged here; TratarRetornoSEFAZ, when given this file, logs the
                // ERR status as TransmissaoErro. Without a positive ID, the log goes only to the
                // file.
                bool b_Salvou_Ret = false;
                int idBlocoX = 0;
                
                if (objArquivo != null)
                {
                    idBlocoX = objArquivo.ID_BLOCOX;

                    if (objArquivo.objArqBX != null)
                    {
                        objArquivo.objArqBX.Status = StatusRetornoBlocoX.ERR;
                        objArquivo.objArqBX.Mensagem = ex.Message;
                        b_Salvou_Ret = true;
                    }
                }

                if (!b_Salvou_Ret)
                    m_objLog.RegistrarLog(idBlocoX > 0 ? Log.LogDestino.Ambos : Log.LogDestino.Arquivo,
                                                Log.Ocorrencia.TransmissaoErro, ex.Message, idBlocoX);
            }

            return b_Ret;
        }
        /// <summary>
        /// Extracts a 36-character recibo from a message that contains "1009" or "3001". It returns
        /// "" when neither code is present or no match is found. It walks from dash to dash, and
        /// stops at the first dash where any of the characters 4, 9 or 14 places after it is a
        /// dash. The result is then cut to start 8 characters before that dash. Example: for "1009
        /// - recibo 12345678-aaaa-bbbb-cccc-123456789012" the dash in " - " fails the test, and the
        /// next one matches.
        /// </summary>
        public static string RetonarRecibo(string texto)
        {
            string textoRestante = texto;
            string recibo = "";
            bool saida = false;
            if(textoRestante.Contains("1009") || textoRestante.Contains("3001"))
            {
                while (!saida)
                {
                    var pos1 = textoRestante.IndexOf("-")+1;
                    // No dash left, or fewer than the 27 characters a recibo has after its first
                    // dash: the text carries no recibo.
                    if (pos1 == 0 || textoRestante.Length - pos1 < 27)
                        break;
                    var restoDaStr = textoRestante.Substring(pos1, textoRestante.Length - pos1);
                    var traco1 = restoDaStr.Substring(4,1);
                    var traco2 = restoDaStr.Substring(9,1);
                    var traco3 = restoDaStr.Substring(14,1);
                    // Only one of the three offsets has to hold a dash, because the test joins
                    // them with ||.
                    if (traco1 == "-" || traco2 == "-" || traco3 == "-")
                    {
                        saida = true;
                    }
                    if (saida)
                    {
                        // pos1 is one past the dash, so pos1 - 9 starts 8 characters before it. In
                        // " recibo 12345678-aaaa-bbbb-cccc-123456789012" the dash is at index 16,
                        // pos1 is 17, and the recibo is the 36 characters from index 8.
                        recibo = textoRestante.Substring(pos1 - 9, 36);
                    }
                    else
                    {
                        // On no match the search continues in the text after this dash, so each
                        // pass consumes one dash until a match or the length check ends the loop.
                        textoRestante = restoDaStr;
                    }
                }

            }
            
            return recibo;
                
        }
        /// <summary>
        /// Records a message that already carries a recibo as a final result, without a
        /// consultation. "1009" sets status AUT and writes SITUACAO 4. "3001" sets OK, clears the
        /// message fields and writes SITUACAO 6. objArquivo.SITUACAO itself is not changed here;
        /// TratarRetornoSEFAZ derives it later from Status and Recibo, and an empty recibo leads it
        /// to 5.
        /// </summary>
        private void AtualizarStatusArquivoJaTransmitido(Md_BlocoXArquivo objArquivo)
        {   
            if (objArquivo.objArqBX.Mensagem.Contains("1009"))
            {
                string strSQL;
                string recibo = RetonarRecibo(objArquivo.objArqBX.Mensagem);
                objArquivo.RECIBO = recibo;
                objArquivo.objArqBX.Recibo = recibo;
                objArquivo.objArqBX.SituacaoProcessamentoDescricao = "";
                objArquivo.objArqBX.Status = StatusRetornoBlocoX.AUT;
                GetTable objGT = new GetTable(_dadosAcesso);

                // COD_RET_SEFAZ stores the numeric value of the status enum, and the recibo is
                // trimmed before it is written.
                strSQL = "UPDATE DBO.LJ_BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 4, COD_RET_SEFAZ = " +
                ((int)objArquivo.objArqBX.Status).ToString() + ", COD_MSG_RET_SEFAZ = '" + EscaparValorSql(objArquivo.objArqBX.CodMensagem) +
                "', MSG_RET_SEFAZ = '" + objArquivo.objArqBX.Mensagem.Replace("'", "''") +
                "', RECIBO = '" + EscaparValorSql(objArquivo.objArqBX.Recibo.Trim()) +
                "', DATA_PARA_TRANSFERENCIA = GETDATE() WHERE ID_BLOCOX = " + objArquivo.ID_BLOCOX.ToString() +
                " AND CODIGO_FILIAL = '" + EscaparValorSql(_dadosAcesso.strCodigoFilial) + "'";
                objGT.LoadUpdate(strSQL, -1);
            
            }

            // TransmitirUmXML calls this method only for messages containing "1009". From there,
            // this block runs only when the text also holds "3001", and its values then overwrite
            // those written by the first block.
            if (objArquivo.objArqBX.Mensagem.Contains("3001"))
            {
                string strSQL;
                string recibo = RetonarRecibo(objArquivo.objArqBX.Mensagem);
                objArquivo.RECIBO = recibo;
                objArquivo.objArqBX.Recibo = recibo;
                // The message fields are cleared before the UPDATE, so COD_MSG_RET_SEFAZ and
                // MSG_RET_SEFAZ are written empty in this case.
                objArquivo.objArqBX.CodMensagem = "";
                objArquivo.objArqBX.Mensagem = "";
                objArquivo.objArqBX.SituacaoProcessamentoDescricao = "";
                objArquivo.objArqBX.Status = StatusRetornoBlocoX.OK;
                GetTable objGT = new GetTable(_dadosAcesso);

                strSQL = "UPDATE DBO.LJ_BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 6, COD_RET_SEFAZ = " +
                ((int)objArquivo.objArqBX.Status).ToString() + ", COD_MSG_RET_SEFAZ = '" + EscaparValorSql(objArquivo.objArqBX.CodMensagem) +
                "', MSG_RET_SEFAZ = '" + objArquivo.objArqBX.Mensagem.Replace("'", "''") +
                "', RECIBO = '" + EscaparValorSql(objArquivo.objArqBX.Recibo.Trim()) +
                "', DATA_PARA_TRANSFERENCIA = GETDATE() WHERE ID_BLOCOX = " + objArquivo.ID_BLOCOX.ToString() +
                " AND CODIGO_FILIAL = '" + EscaparValorSql(_dadosAcesso.strCodigoFilial) + "'";
                objGT.LoadUpdate(strSQL, -1);
            }

        }

        /// <summary>
        /// Asks SEFAZ for the result of an already transmitted file, using its RECIBO, and leaves
        /// the answer on objArquivo.objArqBX. Returns false, with status ERR and the exception
        /// text, when the call throws.
        /// </summary>
        private bool ConsultarUmXML(Md_BlocoXArquivo objArquivo)
        {
            bool b_Ret = false;

            try
            {
                ParametrosConfigBlocoX param = new ParametrosConfigBlocoX();

                param.BlocoX = objArquivo.objArqBX;
                param.CodigoFilial = this._dadosAcesso.strCodigoFilial;
                param.CertSubject = this.m_objParamSvrBXdto.CertSubject;

                // MinValue means no access time was recorded yet; the first consultation then
                // starts the clock used below.
                if (objArquivo.MomentoPrimeiroAcessoSEFAZ == DateTime.MinValue)
                    objArquivo.MomentoPrimeiroAcessoSEFAZ = DateTime.Now;

                if (m_objParamSvrBXdto.TipoAmbiente == 0)
                {
                    // With TipoAmbiente 0, the consultation return code stays 0 until
                    // ETempoRespostaConsulta seconds have passed since the first access. Example:
                    // a first access at 10:00:00 with 30 seconds gives 0 before 10:00:30 and
                    // ECodigoRetorno from then on.
                    DateTime MomentoMinimoRetorno = objArquivo.MomentoPrimeiroAcessoSEFAZ.AddSeconds(m_objParamSvrBXdto.ETempoRespostaConsulta);

                    if (MomentoMinimoRetorno <= DateTime.Now)
                        m_objParamSvrBXdto.ECodRetConsulta = m_objParamSvrBXdto.ECodigoRetorno;
                    else
                        m_objParamSvrBXdto.ECodRetConsulta = 0;
                }

                var objSvrBX = new ServicoBlocoX(param, m_objParamSvrBXdto);
                objSvrBX.ConsultarArquivo(objArquivo.RECIBO);

                objArquivo.MomentoUltAcessoSEFAZ = DateTime.Now;
                b_Ret = true;
            }
            catch (Exception ex)
            {
                objArquivo.objArqBX.Status = StatusRetornoBlocoX.ERR;
                objArquivo.objArqBX.Mensagem = ex.Message;
            }

            return b_Ret;
        }

        /// <summary>
        /// Converts the status on objArqBX into a SITUACAO and records it in the log, the control
        /// table, the recibo file and the objArquivo fields. It then selects the next m_AcaoAtual.
        /// Returns the status as an int, or 0 when an exception occurs.
        /// </summary>
        private int TratarRetornoSEFAZ(Md_BlocoXArquivo objArquivo)
        {
            int iRet = 0;

            try
            {
                Log.Ocorrencia eOco;
                string strMsg;
                string strSQL;
                GetTable objGT = new GetTable(_dadosAcesso);

                // Desconhecido and Rejeitado always end in SITUACAO 5. AUT and OK reach 4 or 6
                // only with a non-empty Recibo and fall to 5 without one. ERR and any other value
                // only choose the log occurrence and keep the current SITUACAO.
                switch (objArquivo.objArqBX.Status)
                {
                    case StatusRetornoBlocoX.Desconhecido:
                        eOco = Log.Ocorrencia.RetSEFAZdesconhecido;
                        objArquivo.SITUACAO = 5;
                        AtualizarPendencia(objArquivo);
                        break;
                    case StatusRetornoBlocoX.AUT:
                        eOco = Log.Ocorrencia.RetSEFAZaguardando;
                        if (objArquivo.objArqBX.Recibo.Length > 0)
                        {
                            objArquivo.SITUACAO = 4;
                        }
                        else
                        {
                            objArquivo.SITUACAO = 5;
                        }
                        AtualizarPendencia(objArquivo);
                        break;
                    case StatusRetornoBlocoX.OK:
                        eOco = Log.Ocorrencia.RetSEFAZok;
                        if (objArquivo.objArqBX.Recibo.Length > 0)
                        {
                            objArquivo.SITUACAO = 6;
                        }
                        else
                        {
                            objArquivo.SITUACAO = 5;
                        }
                        AtualizarPendencia(objArquivo);
                        break;
                    case StatusRetornoBlocoX.Rejeitado:
                        eOco = Log.Ocorrencia.RetSEFAZerro;
                        objArquivo.SITUACAO = 5;
                        AtualizarPendencia(objArquivo);
                        break;
                    case StatusRetornoBlocoX.ERR:
                        eOco = Log.Ocorrencia.TransmissaoErro;
                        break;
                    default:
                        eOco = Log.Ocorrencia.TransmissaoErro;
                        break;
                }

                // COD_RET_SEFAZ still holds the previous status at this point, because it is
                // updated further down. The log entry is therefore skipped only when AUT arrives
                // twice in a row, and every other result is logged.
                if (objArquivo.objArqBX.Status != StatusRetornoBlocoX.AUT || (int)objArquivo.objArqBX.Status != objArquivo.COD_RET_SEFAZ)
                {
                    strMsg = objArquivo.objArqBX.SituacaoProcessamentoDescricao;
                    // The " - " separator is added only when both parts are present, so a single
                    // part is logged without it.
                    if (objArquivo.objArqBX.SituacaoProcessamentoDescricao.Length > 0 && objArquivo.objArqBX.Mensagem.Length > 0)
                        strMsg = strMsg + " - ";
                    strMsg = strMsg + objArquivo.objArqBX.Mensagem;

                    m_objLog.RegistrarLog(Log.LogDestino.Ambos, eOco, strMsg, objArquivo.ID_BLOCOX);
                }                
                
                // Only SITUACAO 6, meaning status OK with a recibo, has its XmlRecibo saved: on
                // disk with the "R_" prefix, and in XML_RECIBO.
                if (objArquivo.SITUACAO == 6)
                {
                    objGT = new GetTable(_dadosAcesso);

                    GravarUmXMLDisco(objArquivo, _dadosAcesso, true);  // atualizando arquivo xml com retono de recibo

                    strSQL = "UPDATE DBO.LJ_BLOCOX_XML SET XML_RECIBO = '" + objArquivo.objArqBX.XmlRecibo.Replace("'", "''") + "', DATA_PARA_TRANSFERENCIA = GETDATE() WHERE ID_BLOCOX = " + objArquivo.ID_BLOCOX.ToString() +
                        " AND CODIGO_FILIAL = '" + EscaparValorSql(_dadosAcesso.strCodigoFilial) + "'";

                    objGT.LoadUpdate(strSQL, -1);
                }

                // Writes whatever SITUACAO the switch left, including an unchanged one for ERR,
                // along with the status code, message and recibo.
                strSQL = "UPDATE DBO.LJ_BLOCOX_CONTROLE_GERA_XML SET SITUACAO = " + objArquivo.SITUACAO.ToString() + ", COD_RET_SEFAZ = " +
                    ((int)objArquivo.objArqBX.Status).ToString() + ", COD_MSG_RET_SEFAZ = '" + EscaparValorSql(objArquivo.objArqBX.CodMensagem) +
                    "', MSG_RET_SEFAZ = '" + objArquivo.objArqBX.Mensagem.Replace("'", "''") +
                    "', RECIBO = '" + EscaparValorSql(objArquivo.objArqBX.Recibo) +
                    "', DATA_PARA_TRANSFERENCIA = GETDATE() WHERE ID_BLOCOX = " + objArquivo.ID_BLOCOX.ToString() +
                    " AND CODIGO_FILIAL = '" + EscaparValorSql(_dadosAcesso.strCodigoFilial) + "'";

                objGT.LoadUpdate(strSQL, -1);

                // The in-memory fields are copied only after the log check above, because that
                // check reads the old COD_RET_SEFAZ.
                objArquivo.COD_RET_SEFAZ = (int)objArquivo.objArqBX.Status;
                objArquivo.MSG_RET_SEFAZ = objArquivo.objArqBX.Mensagem;
                objArquivo.RECIBO = objArquivo.objArqBX.Recibo;

                AtualizarPendencia(objArquivo);

                iRet =  (int)objArquivo.objArqBX.Status;

                // The switch below picks the next action from the new situation, and leaves
                // m_AcaoAtual unchanged for situations it doesn't list.
                m_SituacaoUltArquivo = objArquivo.SITUACAO;

                switch (objArquivo.SITUACAO)
                {
                    case (int)Md_BlocoXArquivo.eStatus.EmEspera:
                    case (int)Md_BlocoXArquivo.eStatus.StandBy:
                        m_AcaoAtual = eAcaoAtual.GerandoArquivo;
                        break;

                    case (int)Md_BlocoXArquivo.eStatus.GeradoAguardandoAssinatura:
                        m_AcaoAtual = eAcaoAtual.AssinandoArquivo;
                        break;

                    case (int)Md_BlocoXArquivo.eStatus.AssinadoAguardandoTransmissao:
                        m_AcaoAtual = eAcaoAtual.TransmitindoArquivo;
                        break;

                    case (int)Md_BlocoXArquivo.eStatus.TransmitidoAguardandoAutorizacaoSEFAZ:
                        m_AcaoAtual = eAcaoAtual.ConsultandoArquivo;
                        break;

                    case (int)Md_BlocoXArquivo.eStatus.RejeitadoSEFAZ:
                    case (int)Md_BlocoXArquivo.eStatus.AutorizadoSEFAZ:

                        // The outcome is shown through ListMessage in every context except
                        // TransmissaoAutomatica. RZ files are named by equipment and day, and
                        // others by month. Both outcomes then move on to ProcessandoArquivo.
                        if (m_ContextoOperacao != eContextoOperacao.TransmissaoAutomatica)
                        {
                            string strRetMsg = "Arquivo ";

                            if (objArquivo.TIPO_ARQUIVO == "RZ")
                                strRetMsg = strRetMsg + "RZ ECF " + objArquivo.ID_EQUIPAMENTO + " " + objArquivo.DATA_MES.ToString("dd/MM/yyyy");
                            else
                                strRetMsg = strRetMsg + "EM " + objArquivo.DATA_MES.ToString("MM/yyyy");

                            if (objArquivo.SITUACAO == 6)
                                strRetMsg = strRetMsg + " aprovado. Recibo = " + objArquivo.RECIBO;
                            else
                                strRetMsg = strRetMsg + " rejeitado. " + objArquivo.MSG_RET_SEFAZ;

                            ListMessage(strRetMsg);
                        }
                        
                        m_AcaoAtual = eAcaoAtual.ProcessandoArquivo;
                        break;
                }
            }
            catch (Exception ex)
            {
                string strErro = "Erro ao tratar retorno da SEFAZ. " + ex.Message;
                m_objLog.RegistrarLog(Log.LogDestino.Ambos, Log.Ocorrencia.Generico, strErro, objArquivo.ID_BLOCOX);
                ListMessage(strErro + ex.Message);
            }

            return iRet;
        }

        /// <summary>
        /// Generates and signs one file and, on success, makes it m_objArquivoAtual and resets the
        /// timer counters. m_blnPodeProcTimer is held false during the run and set back to true at
        /// the end on every path. Uses _dadosAcesso when objDA is null.
        /// </summary>
        private bool GerarUmArquivoInterno(Md_BlocoXArquivo objArquivo, DadosAcesso objDA = null)
        {
            Log objLog;
            string strAcao = "";
            bool b_Ret = false;
            bool b_Sucesso = false;
            m_blnPodeProcTimer = false;

            if (objDA == null)
                objDA = this._dadosAcesso;

            objLog = objDA.objLog;

            // For EM files, when ProcessoEstoqueBloqueado is already true,
            // BloquearProcessamentoEstoque is called again and its result replaces the flag.
            if (objArquivo.TIPO_ARQUIVO == "EM" && ProcessoEstoqueBloqueado)
            {
                ProcessoEstoqueBloqueado = bloqueio.BloquearProcessamentoEstoque();
            }

            try
            {
                strAcao = "gerar um arquivo";
                GetTable objGT = new GetTable(objDA);               

                b_Sucesso = GerarUmXML(objArquivo, objDA);

                if (b_Sucesso)
                {
                    // Signing runs only after generation succeeded. AssinarUmXML itself returns
                    // true without work when the file is already signed.
                    b_Sucesso = AssinarUmXML(objArquivo, objDA);
                    if (b_Sucesso)
                    {
                        m_objArquivoAtual = objArquivo;
                        // lngExecucoesTimer restarts at 0, lngExecutarTimer becomes 1, and
                        // aTimer.Interval is set to 1000 ms for this file.
                        lngExecucoesTimer = 0L;
                        lngExecutarTimer = 1L;
                        m_blnPodeProcTimer = true;
                        aTimer.Interval = 1000;
                    }
                }
                
                // A failed generation or signature clears m_objArquivoAtual, so a file that didn't
                // complete both steps is not left current.
                if (!b_Sucesso)
                    m_objArquivoAtual = null;

          
                b_Ret = b_Sucesso;

            }
            catch (Exception ex)
            {
                string strErro = strAcao.Length > 0 ? "Erro ao " + strAcao + ". " + ex.Message : ex.Message;
                
                m_blnPodeProcTimer = true;
                // Logged to the file only and with ID 0.
                objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.GerarArqErro, strErro, 0);
                ListMessage(strErro);
            }
            m_blnPodeProcTimer = true;


            return b_Ret;
        }
        /// <summary>
        /// Writes the settings to BX.cfg beside the running assembly, replacing the file, one line
        /// per key: its cst prefix, the value, then cstCRLF. The connection block is written only
        /// when Servidor is set, and DataIniBX only when DataIniBXValida is true. CodigoFilial
        /// comes last without a trailing cstCRLF; ObterConteudoCampo reads such a value up to the
        /// end of the text. CertSubject is taken from this instance, not from configFile.
        /// </summary>
        public void Gravar(ConfigFile configFile)
        {
            string sArqConfig = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\BX.cfg";
            string sConteudo = "";

            if (configFile.InfoConexao.Servidor.Length > 0)
            {
                sConteudo = sConteudo + cstServidor + configFile.InfoConexao.Servidor + cstCRLF;
                sConteudo = sConteudo + cstBD + configFile.InfoConexao.BD + cstCRLF;
                sConteudo = sConteudo + cstUsuario + configFile.InfoConexao.Usuario + cstCRLF;
                sConteudo = sConteudo + cstSenha + configFile.InfoConexao.Senha + cstCRLF;
                sConteudo = sConteudo + cstAW + configFile.InfoConexao.AW.ToString() + cstCRLF;
                sConteudo = sConteudo + cstConString + configFile.InfoConexao.ConnectionString + cstCRLF;
            }

            if (CertSubject.Length > 0)
                sConteudo = sConteudo + cstCertSubject + CertSubject + cstCRLF;

            // CertDb is always written, as True or False from bool.ToString; Ler lowercases it
            // before comparing with "true".
            sConteudo = sConteudo + cstCertDb + configFile.CertDb.ToString() + cstCRLF;

            if (configFile.DataIniBXValida)
                sConteudo = sConteudo + cstDataIniBX + configFile.DataIniBX.ToString("yyyyMMdd") + cstCRLF;

            if (configFile.CodigoFilial.Length > 0)
                sConteudo = sConteudo + cstCodigoFilial + configFile.CodigoFilial;

            if (sConteudo.Length > 0)
                File.WriteAllText(sArqConfig, sConteudo);
        }

        /// <summary>
        /// Loads BX.cfg from the assembly folder into ConfigFile and CertSubject, and changes
        /// nothing when the file doesn't exist. Missing keys come back as empty strings.
        /// </summary>
        public void Ler()
        {
            string sArqConfig = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\BX.cfg";

            if (File.Exists(sArqConfig))
            {
                string cfgTemp;
                string sConteudo = File.ReadAllText(sArqConfig);

                this.ConfigFile.InfoConexao.Servidor = ObterConteudoCampo(cstServidor, sConteudo);
                this.ConfigFile.InfoConexao.BD = ObterConteudoCampo(cstBD, sConteudo);
                this.ConfigFile.InfoConexao.Usuario = ObterConteudoCampo(cstUsuario, sConteudo);
                this.ConfigFile.InfoConexao.Senha = ObterConteudoCampo(cstSenha, sConteudo);

                cfgTemp = ObterConteudoCampo(cstAW, sConteudo);
                // Only "true" in any letter case turns AW on; any other text, including a missing
                // key, gives false.
                this.ConfigFile.InfoConexao.AW = cfgTemp.ToLower() == "true";
                this.ConfigFile.InfoConexao.ConnectionString = ObterConteudoCampo(cstConString, sConteudo);

                CertSubject = ObterConteudoCampo(cstCertSubject, sConteudo);
                this.ConfigFile.CodigoFilial = ObterConteudoCampo(cstCodigoFilial, sConteudo);
                
                cfgTemp = ObterConteudoCampo(cstCertDb, sConteudo);
                this.ConfigFile.CertDb = cfgTemp.ToLower() == "true";

                cfgTemp = ObterConteudoCampo(cstDataIniBX, sConteudo);
                // DataIniBX is set only from exactly 8 characters, split into year, month and day.
                // Otherwise DataIniBX and DataIniBXValida keep their current values. Non-digit or
                // out-of-range parts throw from Convert.ToInt32 or the DateTime constructor, and
                // the exception leaves Ler.
                if (cfgTemp.Length == 8)
                {
                    this.ConfigFile.DataIniBX = new DateTime(Convert.ToInt32(cfgTemp.Substring(0, 4)), Convert.ToInt32(cfgTemp.Substring(4, 2)), Convert.ToInt32(cfgTemp.Substring(6, 2)));
                    this.ConfigFile.DataIniBXValida = true;
                }
            }
        }

        /// <summary>
        /// Returns the text after the first occurrence of Campo, up to the next cstCRLF or to the
        /// end of the content when none follows. Returns "" when Campo is absent. Campo is searched
        /// anywhere in the content, with the current culture's comparison used by
        /// string.IndexOf(string), not only at line starts. Example: for Campo "X=" and content
        /// "X=abc" followed by cstCRLF, i is 5 and the result is "abc".
        /// </summary>
        private static string ObterConteudoCampo(string Campo, string ConteudoArquivo)
        {
            string sRet = "";
            int i;
            string sLinha, sValor;

            int begin = ConteudoArquivo.IndexOf(Campo);
            if (begin >= 0)
            {
                sLinha = ConteudoArquivo.Substring(begin);
                i = sLinha.IndexOf(cstCRLF);

                if (i > 0)
                    sValor = sLinha.Substring(Campo.Length, i - Campo.Length);
                else
                {
                    sValor = sLinha.Substring(Campo.Length);
                }


                sRet = sValor;
            }

            return sRet;
        }

        /// <summary>
        /// Prepares a value for a single-quoted SQL literal by doubling each quote, so a'b becomes
        /// a''b; null becomes an empty string.
        /// </summary>
        private static string EscaparValorSql(string valor)
        {
            return (valor ?? "").Replace("'", "''");
        }
        #endregion Métodos
        /// <summary>
        /// Static, so a single list is shared by all Main instances.
        /// </summary>
        static List<string> msgList = new List<string>();
    }
}
