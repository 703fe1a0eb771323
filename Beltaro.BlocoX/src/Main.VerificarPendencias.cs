/*
 * Asks the database which Bloco X files (RZ and EM) are still pending for this branch and
 * equipment, then updates the pending counts and, if asked, rebuilds the in-memory pending list. A
 * stored procedure runs when a forced refresh is due, and a table function is read otherwise. In
 * the Normal operation context, it then hands the result to AnalisarPendencias.
 */
namespace Beltaro.BlocoX
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Beltaro.BlocoX.Models;

    public partial class Main
    {
        #region Métodos Auxiliares

        /// <summary>
        /// With blnAtribuirPendencia false, only the two pending counts are refreshed and
        /// m_lstArquivo is left as it was.
        /// </summary>
        private void VerificarPendencias(bool blnExibirMensagem, eTipoArquivo Contexto, bool blnAtribuirPendencia = true)
        {

            GetTable objQuery = new GetTable(this._dadosAcesso);
            try
            {
                string strQuery;
                List<dynamic> lstArquivo;

                bool blnForcarNovasPendencias = false;
                // A forced check happens at start-up or once more than one day has passed since
                // the last forced check.
                if (m_AcaoAtual == eAcaoAtual.IniciandoBlocoX || DateTime.Now > m_DataHoraUltVerNovasPendencias.AddDays(1))
                    blnForcarNovasPendencias = true;

                // In the Recuperacao1 context the procedure never runs, and the forced timestamp
                // stays unchanged, so a forced check is still due on the next call.
                if (blnForcarNovasPendencias && !(m_ContextoOperacao == eContextoOperacao.Recuperacao1))
                {
                    strQuery = "DBO.LX_LJ_VERIFICAR_BLOCOX " +
                              "'" + EscaparSql(this._dadosAcesso.strCodigoFilial) + "', " +
                              "'" + EscaparSql(this._dadosAcesso.stIdEquipamento) + "', " +
                              "'" + this._dadosAcesso.dtInicio.ToString("yyyyMMdd") + "', 1, " + ((int)m_ContextoArq).ToString() + ", " +
                              ""+m_intDiasRZNaoPendencia.ToString()+ ", " + m_intDiasEMNaoPendencia.ToString() + ", 0";
                    // The timestamp is set here, before the query runs, so a query that throws
                    // still postpones the next forced check by a day.
                    m_DataHoraUltVerNovasPendencias = DateTime.Now;
                }
                else
                {
                    // For example, if m_ContextoArq is SohRZ this starts at 1, but a Contexto of
                    // SohEM then changes it to 2. Only the default Contexto keeps the value taken
                    // from m_ContextoArq.
                    int intTipoArq = m_ContextoArq == eTipoArquivo.SohEM ? 2 : (m_ContextoArq == eTipoArquivo.SohRZ ? 1 : 0);
                    if (Contexto == eTipoArquivo.EspecificoRZ || Contexto == eTipoArquivo.SohRZ) intTipoArq = 1;
                    else if (Contexto != default(eTipoArquivo)) intTipoArq = 2;
                    
                    strQuery = "SELECT * " +
                               "  FROM DBO.FX_LJ_VERIFICAR_PENDENCIAS_BLOCOX" +
                               "('" + EscaparSql(this._dadosAcesso.strCodigoFilial) + "', " + intTipoArq.ToString() + ", '" + EscaparSql(this._dadosAcesso.stIdEquipamento) + "', "+
                               "" + m_intDiasRZNaoPendencia.ToString() + ", " + m_intDiasEMNaoPendencia.ToString() + ", 0)";
                }
                lstArquivo = objQuery.LoadSelect(strQuery, 120);
                m_DataHoraUltVerPendencias = DateTime.Now;

                if (lstArquivo.Count() > 0) // TEM QUE VERIFICAR PENDÊNCIAS DE RZ OU EM (PENDÊNCIA)
                {
                    // Both counts come from the first row only, and a negative value keeps the
                    // previous count.
                    if (lstArquivo[0].QTDE_PENDENCIAS_EM >= 0) m_UltQtdePendenciasEM = lstArquivo[0].QTDE_PENDENCIAS_EM;
                    if (lstArquivo[0].QTDE_PENDENCIAS_RZ >= 0) m_UltQtdePendenciasRZ = lstArquivo[0].QTDE_PENDENCIAS_RZ;
                    if (blnAtribuirPendencia == true)
                    {
                        // The list is cleared only when rows came back, so an empty result keeps
                        // the old list and counts.
                        this.m_lstArquivo.Clear(); // limpa a listagem global sempre antes de ler as pendências.
                        foreach (var registro in lstArquivo)
                        {
                            // Rows whose ID_BLOCOX is zero or less are not added to the list,
                            // although the counts above are still read from the first row.
                            if (registro.ID_BLOCOX > 0)
                            {
                                Md_BlocoXArquivo objR = new Md_BlocoXArquivo{
                                    ID_BLOCOX = registro.ID_BLOCOX,
                                    TIPO_ARQUIVO = registro.TIPO_ARQUIVO,
                                    SITUACAO = registro.SITUACAO,
                                    DATA_MES = registro.DATA_MES,
                                    ID_EQUIPAMENTO = registro.ID_EQUIPAMENTO,
                                    CRO = registro.CRO,
                                    CRZ = registro.CRZ,
                                    RECIBO = registro.RECIBO
                                };

                                this.m_lstArquivo.Add(objR);
                            }
                        }
                        // Recupera o primeiro da Lista
                        if (m_objArquivoAtual == null && (this.m_lstArquivo.Count > 0))
                        {
                            // A file that is already current is kept, and the first pending one is
                            // used only when none is set.
                            SetArquivoAtual(this.m_lstArquivo.FirstOrDefault());
                        }
                    }
                    if (m_ContextoOperacao == eContextoOperacao.Normal) AnalisarPendencias(blnExibirMensagem, Contexto);
                } // fim qdo existe pendência... só então prossegue!!!
            }
            catch (Exception e)
            {
                // The error is only listed and never rethrown, so the caller carries on with the
                // earlier state.
                ListMessage("Erro ao verificar pendências. " + e.Message);
            }
        }
        #endregion
    }
}
