using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

using Beltaro.BlocoX.Models;
using Beltaro.BlocoX.Transmissao.PriviNia;
using Beltaro.BlocoX.Transmissao.PriviNia.DTOs;
using Beltaro.BlocoX.Transmissao.PriviNia.TiposDeArquivoBlocoX;





namespace Beltaro.BlocoX
{ 
  public partial class Main
  {
    void AnalisarPendencias(bool blnExibirMensagem, eTipoArquivo Contexto)
    {
      int intMsgID = -1;
      int intMsgAcao = 0;
      int intContexto = 0;
      string strMsgMensagem = "";

      // Primeiro analisa a pendência referente à RZ
      if (m_UltQtdePendenciasRZ > 0)
      {
        bool blnExibir = blnExibirMensagem && (m_ContextoArq == eTipoArquivo.Todos || m_ContextoArq == eTipoArquivo.SohRZ);
        // An explicit Contexto other than Todos overrides the configured m_ContextoArq when
        // deciding whether to show the message.
        if (Contexto != eTipoArquivo.Todos)
          blnExibir = (blnExibirMensagem && (Contexto == eTipoArquivo.SohRZ  ||  Contexto == eTipoArquivo.EspecificoRZ));

        strMsgMensagem = "";
        if (m_lstMsgPendenciaRZ.Count() > 0)
        {
          foreach (dynamic msg in m_lstMsgPendenciaRZ)
          {
            // The last entry whose QTDE the count reaches wins, so list order matters. With
            // ascending thresholds 5 and 10 and 7 pending, the entry for 5 is used.
            if (m_UltQtdePendenciasRZ >= msg.QTDE)
            {
              // QTDE doubles as the match marker, and -1 means no threshold was reached.
              intMsgID = msg.QTDE;
              intMsgAcao = msg.ACAO;
              intContexto = msg.CONTEXTO;
              strMsgMensagem = msg.MENSAGEM;
            }
          }
        }

        if (intMsgID != -1)
        {
          // Action 2 blocks sales, action 1 only warns, and any other action does neither.
          if (intMsgAcao == 2)
            m_BloquearPAF_RZ = true;
          else
            m_BloquearPAF_RZ = false;

          if ((intMsgAcao == 1 || intMsgAcao == 2) && blnExibir)
          {
            strMsgMensagem = strMsgMensagem.Replace("<qtde>", m_UltQtdePendenciasRZ.ToString());
            strMsgMensagem = strMsgMensagem.Replace(@"\n", cstCRLF);
            ListMessage(strMsgMensagem);
          }
        }
        else
          m_BloquearPAF_RZ = false;
      }
      else if (m_UltQtdePendenciasRZ == 0)
        m_BloquearPAF_RZ = false;

      // Agora analisa a mensagem referente ao EM
      if (m_UltQtdePendenciasEM > 0)
      {
        bool blnExibir = blnExibirMensagem && (m_ContextoArq == eTipoArquivo.Todos || m_ContextoArq == eTipoArquivo.SohEM);
        if (Contexto != eTipoArquivo.Todos)
          blnExibir = (blnExibirMensagem && (Contexto == eTipoArquivo.SohEM ||  Contexto == eTipoArquivo.EspecificoEM));

        // Reset needed because the RZ pass leaves its match in these variables.
        intMsgID = -1;
        intMsgAcao = 0;
        intContexto = 0;
        strMsgMensagem = "";
        if (m_lstMsgPendenciaEM.Count() > 0)
        {
          foreach (dynamic msg in m_lstMsgPendenciaEM)
          {
            if (m_UltQtdePendenciasEM >= msg.QTDE)
            {
              intMsgID = msg.QTDE;
              intMsgAcao = msg.ACAO;
              intContexto = msg.CONTEXTO;
              strMsgMensagem = msg.MENSAGEM;
            }
          }
        }

        if (intMsgID != -1)
        {
          if (intMsgAcao == 2)
            m_BloquearPAF_EM = true;
          else
            m_BloquearPAF_EM = false;

          if ((intMsgAcao == 1 || intMsgAcao == 2) && blnExibir)
          {
            strMsgMensagem = strMsgMensagem.Replace("<qtde>", m_UltQtdePendenciasEM.ToString());
            strMsgMensagem = strMsgMensagem.Replace(@"\n", cstCRLF);
            ListMessage(strMsgMensagem);
          }
        }
        else
          m_BloquearPAF_EM = false;
      }
      else if (m_UltQtdePendenciasEM == 0)
        m_BloquearPAF_EM = false;


      // Aqui popula a flag de resumo que bloqueia o pag no PAF
      if (m_BloquearPAF_RZ || m_BloquearPAF_EM)
        m_blnBloquearPAF = true;
      else
        m_blnBloquearPAF = false;
    }


    /// <summary>
    /// Seta o arquivo atual de pendência.
    /// </summary>
    /// <param name="objArquivo">Objeto do arquivo atual.</param>
    void SetArquivoAtual(Md_BlocoXArquivo objArquivo)
    {
      m_objArquivoAtual = objArquivo; // Volta para Main o link para o objeto

      // Cria o objeto da transmissão com os dados retornados do DB
      if (m_objArquivoAtual.objArqBX == null)
      {
        // Cria o objeto apropriado de acordo com a pendência (RZ ou EM)
        if (m_objArquivoAtual.TIPO_ARQUIVO == "RZ")
          m_objArquivoAtual.objArqBX = new ReducaoZ("", m_objArquivoAtual.DATA_MES, true);
        else
          m_objArquivoAtual.objArqBX = new Estoque("", m_objArquivoAtual.DATA_MES, true);

        // Configura o arquivo BlocoX de acordo com o parametrizado na filial atual
        m_objArquivoAtual.objArqBX.TipoAmbiente = m_objParamSvrBXdto.TipoAmbiente;
        // Recibo and TipoAmbiente are filled only when the transmission object is created. An
        // existing objArqBX keeps its own values.
        m_objArquivoAtual.objArqBX.Recibo = objArquivo.RECIBO;
      }
    }


    void LimparPendencia(Md_BlocoXArquivo objArquivo)
    {
      int numReg = m_lstArquivo.Count;
      // Remove matches by Equals first. If nothing was removed, the fallback looks for a record
      // with the same ID_BLOCOX.
      m_lstArquivo.Remove(objArquivo);
      if (numReg == m_lstArquivo.Count)
      {
        foreach (var item in m_lstArquivo)
        {
          if (item.ID_BLOCOX == objArquivo.ID_BLOCOX)
          {
            m_lstArquivo.Remove(item);
            // Break is required because removing from the list while enumerating it would make the
            // foreach throw.
            break;
          }
        }
      }

      // Se o arquivo atual estiver sendo tratado, nulificar a variável para
      //   não dar pau na LOC.
      if (objArquivo == m_objArquivoAtual)
        m_objArquivoAtual = null;
    }


    void AtualizarPendencia(Md_BlocoXArquivo objArquivo)
    {
      // Only the first record with a matching ID is updated. If no record matches, nothing
      // changes.
      foreach (var item in m_lstArquivo)
      {
        if (item.ID_BLOCOX == objArquivo.ID_BLOCOX)
        {
          // Informa ao objeto atual qual o retorno obtido da SEFAZ (pode ser transitório ou definitivo)
          item.COD_RET_SEFAZ = objArquivo.COD_RET_SEFAZ;
          item.MSG_RET_SEFAZ = objArquivo.MSG_RET_SEFAZ;
          item.RECIBO        = objArquivo.RECIBO;
          item.SITUACAO      = objArquivo.SITUACAO;
          break;
        }
      }
    }


    bool ObterPendencia(eTipoPendencia Tipo)
    {
      bool blnRetorno = false;
      Md_BlocoXArquivo objArquivo = null;
      bool blnTrataPendencia = false;

      // Faz uma limpeza de todos os registros inválidos antes de analisar as pendências.
      m_lstArquivo.RemoveAll(item => item.SITUACAO == 999);

      // Procura pela pendência mais antiga dentro da lista de arquivos
      foreach (var item in m_lstArquivo)
      {
        // Não considera o arquivo atual pois o mesmo já foi executado
        if (item != m_objArquivoAtual)
        {
          // Define de acordo com a forma de uso qual o tipo de pendência para tratamento
          blnTrataPendencia = false;
          // Todas accepts every situation except 999, which was removed above.
          if (Tipo == eTipoPendencia.Todas)
            blnTrataPendencia = true;
          else if (Tipo == eTipoPendencia.AntesTransmitir && item.SITUACAO < 3)
            blnTrataPendencia = true;
          else if (Tipo == eTipoPendencia.AntesConsultar && item.SITUACAO < 4)
            blnTrataPendencia = true;
          else if (Tipo == eTipoPendencia.Consultar && item.SITUACAO == 4)
            blnTrataPendencia = true;

          // Prioriza o tratamento dos arquivos recibados em relação aos com status de devolvido
          if (blnTrataPendencia)
          {
            // Any eligible item not in situation 4 is taken at once and ends the search, even if a
            // situation 4 item was picked earlier. Situation 4 items only win when nothing else
            // qualifies.
            if (item.SITUACAO == 4)
            {
              if (objArquivo == null)
                objArquivo = item;
              else
              {
                // Among situation 4 items, the one with the oldest MomentoUltAcessoSEFAZ is
                // chosen.
                if (objArquivo.MomentoUltAcessoSEFAZ > item.MomentoUltAcessoSEFAZ)
                  objArquivo = item;
              }
            }
            else
            {
              objArquivo = item;
              break;
            }
          }
        }
      }

      // Returns false and leaves m_objArquivoAtual unchanged when nothing qualifies.
      if (objArquivo != null)
      {
        // Predispõe o objeto LxTransm para tratar os dados da nova pendência
        SetArquivoAtual(objArquivo);

        blnRetorno = true;
      }

      return blnRetorno;
    }
  }
}
