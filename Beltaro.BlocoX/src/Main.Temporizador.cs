/*
 * Runs the timer-driven Bloco X loop and its helpers. Each tick of OnTimedEvent either moves the
 * current file one step along its situation (generate, sign, transmit, consult, handle the result)
 * or, with no current file, picks the next pending one from the queue or the database. The step
 * counters lngExecucoesTimer and lngExecutarTimer, the guard flags and aTimer are shared across
 * ticks. When ETipo is 1 or 2, the outcome comes from EmulaAtualizaSituacaoArquivo instead of
 * TratarRetornoSEFAZ. ObterContextoOperacao sets m_ContextoOperacao from a token or a schedule
 * file, and ListMessage collects text for the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.IO;
using Beltaro.BlocoX.Models;
using Beltaro.BlocoX.Transmissao.PriviNia;
using Beltaro.BlocoX.Transmissao.PriviNia.DTOs;

namespace Beltaro.BlocoX
{
    public partial class Main
    {
        /// <summary>
        /// Obtém o contexto da operação, com base no período agendado em arquivo de recuperação, no CNPJ da filial
        /// e na data atual
        /// Implementação de 21/08/2017
        /// </summary>
        /// <remarks></remarks>
        private void ObterContextoOperacao(Boolean CriarPendencias)
        {
            string CertificadosInfo;
            Boolean temCertificados = false;
            // A non-empty m_strInfo is compared with a token made of a fixed prefix, the product
            // of 1 through 9 and a fixed suffix; a match turns recovery on, and the schedule file
            // is then not read.
            if (m_strInfo.Length > 0)
            {
                int fatorial = 1;
                for (int i = 1; i < 10; i++)
                {
                    fatorial *= i;
                }

                string Str1 = fatorial.ToString();
                Str1 = "CX" + Str1 + "OP";
                temCertificados = m_strInfo == Str1;
            }
            try
            {
                // The schedule file sits in the log folder and is read only when the token did not
                // match; a missing file leaves recovery off.
                CertificadosInfo = m_objLog.PathArq + "BXCO.DAT";
                if (System.IO.File.Exists(CertificadosInfo) && !temCertificados)
                {
                    var inf_temp = File.ReadAllText(CertificadosInfo);
                    // Only content of exactly 60 characters is decoded, as 30 pairs of hex digits
                    // giving one character each; any other length leaves recovery off.
                    if (inf_temp.Length == 60)
                    {
                        string codigo = "MjOy62684456nPeB:'7qptCM1D1.21";
                        char[] charCodigo;
                        char[] arrchArray2 = new char[0x1e];
                        char[] charDados = new char[0x1e];
                        int TamArray;
                        string Hexa;
                        string descript = "";

                        charCodigo = codigo.ToCharArray();
                        TamArray = charCodigo.Count<char>();

                        // Every key character is shifted down by one before use.
                        for (int j = 0; j < TamArray; j++)
                        {
                            charCodigo[j] = (char)(charCodigo[j] - 1);
                        }

                        for (int i = 0; i < 0x1e; i++)
                        {
                            // Convert.ToInt16 with base 16 throws on a pair that is not hex, and
                            // the catch below then leaves recovery off.
                            Hexa = inf_temp.Substring(i * 2, 2);
                            arrchArray2[i] = (char)Convert.ToInt16(Hexa, 0x10);
                        }

                        for (int i = 0; i < 0x1e; i++)
                        {
                            // Each character is combined by XOR with the key character at the same
                            // position.
                            charDados[i] = (char)(arrchArray2[i] ^ charCodigo[i]);
                        }

                        foreach (char ch2 in charDados)
                        {
                            descript = descript + ch2.ToString();
                        }

                        // The 30 characters are fixed fields: the start date as yyyyMMdd in
                        // positions 0 to 7, a 14-digit CNPJ in 8 to 21 and the end date as
                        // yyyyMMdd in 22 to 29.
                        string DtIni = descript.Substring(0, 8);
                        string Cnpj = descript.Substring(8, 14);
                        string DtFin = descript.Substring(22, 8);

                        // The file counts only when its CNPJ equals the one configured in
                        // m_objParamSvrBXdto; another branch's file is ignored.
                        if (Cnpj == m_objParamSvrBXdto.Cnpj)
                        {
                            DateTime DtProgramadaIni = new DateTime(Convert.ToInt32(DtIni.Substring(0, 4)), Convert.ToInt32(DtIni.Substring(4, 2)), Convert.ToInt32(DtIni.Substring(6, 2)));
                            DateTime DtProgramadaFin = new DateTime(Convert.ToInt32(DtFin.Substring(0, 4)), Convert.ToInt32(DtFin.Substring(4, 2)), Convert.ToInt32(DtFin.Substring(6, 2)));
                            DateTime DtAgora = System.DateTime.Now;
                            // The end date is moved one day forward and compared with <, so the
                            // window covers the whole end day; equal start and end dates enable
                            // exactly that one day. An impossible date throws and is caught.
                            DtProgramadaFin = DtProgramadaFin.AddDays(1);

                            if (DtAgora >= DtProgramadaIni && DtAgora < DtProgramadaFin)
                            {
                                temCertificados = true;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // temCertificados becomes true only as the last decoding step, so an exception leaves
            // the token result unchanged. Recovery gives Recuperacao2 with CriarPendencias and
            // Recuperacao1 without it; otherwise the context is reset to Normal on every call.
            if (temCertificados)
            {
                if (CriarPendencias)
                    m_ContextoOperacao = eContextoOperacao.Recuperacao2;
                else
                    m_ContextoOperacao = eContextoOperacao.Recuperacao1;
            }
            else
                m_ContextoOperacao = eContextoOperacao.Normal;
        }

        private void ListMessage(string msg)
        {
            // An empty list is replaced by a new one holding only msg; otherwise msg is appended,
            // so messages keep their arrival order.
            var msgCount = msgList.Count();
            if (msgCount == 0)
            {
                msgList = new List<string>() { msg };
            }
            else
            {
                msgList.Add(msg);
            }
        }

        /// <summary>
        /// Emula(simula) a atualização dos arquivos gerados. Somente utilizado quando ETipo for diferente de 0 e menor que 3, ou seja: para testes/debug da aplicação
        /// </summary>
        /// <returns></returns>
        private int EmulaAtualizaSituacaoArquivo() // Simula operação retorno de sefaz
        {
            // Ret is the returned code, and OnTimedEvent treats any non-zero value as the end of
            // the file's processing.
            int Ret = 0;
            int NewStatus;
            string Msg = "";
            string update;
            // Recibo holds SQL text, either NULL or a quoted literal, and is placed into the
            // UPDATE as is.
            string Recibo = "NULL";

            try
            {
                var getTable = new GetTable(_dadosAcesso);
                // Below 4 the situation only advances one step per call with code 0: 2 becomes 3
                // with an empty message and RECIBO NULL, and 3 becomes 4 with the waiting message
                // and a receipt.
                if (m_objArquivoAtual.SITUACAO < 4)
                {
                    Ret = 0;
                    NewStatus = m_objArquivoAtual.SITUACAO + 1;
                    if (NewStatus == 4)
                    {
                        Msg = "Aguardando processamento.";
                        // The ID is padded to four digits, so ID_BLOCOX 12 gives SCRECIBO0012.
                        Recibo = "'SCRECIBO" + m_objArquivoAtual.ID_BLOCOX.ToString("0000") + "'";
                    }
                }
                else
                {
                    // From situation 4 on, the absolute value of ECodigoRetorno picks the outcome,
                    // so -2 behaves like 2. A value of 0 keeps the file waiting at 4, 1 accepts it
                    // as 6 and 2 rejects it as 5 with a receipt. Any other value rejects it as 5
                    // with RECIBO NULL and is still returned as Ret.
                    Ret = ECodigoRetorno < 0 ? -1 * ECodigoRetorno : ECodigoRetorno;
                    switch (Ret)
                    {
                        case 0:
                            Msg = "Aguardando processamento.";
                            Recibo = "'SCRECIBO" + m_objArquivoAtual.ID_BLOCOX.ToString("0000") + "'";
                            NewStatus = 4;
                            break;
                        case 1:
                            Msg = "Aceito.";
                            NewStatus = 6;
                            Recibo = "'SCRECIBO" + m_objArquivoAtual.ID_BLOCOX.ToString("0000") + "'";
                            // After a final outcome ECodigoRetorno is set back to 1, so later
                            // emulated files are accepted unless it is changed again.
                            ECodigoRetorno = 1;
                            ListMessage("Arquivo com Informações da Redução Z do PAF-ECF transmitido com sucesso.");
                            break;
                        case 2:
                            Msg = "Rejeitado por erro proposital de emulação.";
                            NewStatus = 5;
                            Recibo = "'SCRECIBO" + m_objArquivoAtual.ID_BLOCOX.ToString("0000") + "'";
                            ECodigoRetorno = 1;
                            ListMessage("HÁ 1 ARQUIVOS COM INFORMAÇÕES DA REDUÇÃO Z DO PAF-ECF PENDENTES DE TRANSMISSÃO AO FISCO. O CONTRIBUINTE PODE TRANSMITIR OS ARQUIVOS PELO MENU FISCAL POR MEIO DO COMANDO ‘TRANSMITIR ARQUIVOS COM INFORMAÇÕES DA REDUÇÃO Z DO PAF-ECF’.");
                            break;
                        default:
                            Msg = "Rejeitado por erro de retorno.";
                            NewStatus = 5;
                            ECodigoRetorno = 1;
                            ListMessage("HÁ 1 ARQUIVOS COM INFORMAÇÕES DA REDUÇÃO Z DO PAF-ECF PENDENTES DE TRANSMISSÃO AO FISCO. O CONTRIBUINTE PODE TRANSMITIR OS ARQUIVOS PELO MENU FISCAL POR MEIO DO COMANDO ‘TRANSMITIR ARQUIVOS COM INFORMAÇÕES DA REDUÇÃO Z DO PAF-ECF’.");
                            break;
                    }
                }
                // Single quotes in the branch code are doubled, the messages are fixed texts and
                // the numbers come from ints; the row is matched by both ID_BLOCOX and
                // CODIGO_FILIAL.
                update = "UPDATE DBO.LJ_BLOCOX_CONTROLE_GERA_XML SET SITUACAO = " + NewStatus.ToString() + "," +
                         "    COD_RET_SEFAZ = " + Ret.ToString() + "," +
                         "    MSG_RET_SEFAZ = '" + Msg + "'," +
                         "    RECIBO = " + Recibo + " WHERE ID_BLOCOX = " + m_objArquivoAtual.ID_BLOCOX.ToString() + " AND CODIGO_FILIAL = '" + (_dadosAcesso.strCodigoFilial ?? "").Replace("'", "''") + "'";
                getTable.LoadUpdate(update, -1);
                // The in-memory situation and the pending entry change only after LoadUpdate
                // returns. If it throws, the catch logs and queues the error, and Ret keeps the
                // value already chosen.
                m_objArquivoAtual.SITUACAO = NewStatus;
                AtualizarPendencia(m_objArquivoAtual);
            }
            catch (Exception e)
            {
                string Rotina = "Erro atualizar situação de arquivo. " + e.Message;

                m_objLog.RegistrarLog(Log.LogDestino.Ambos, Log.Ocorrencia.ControlarArquivosErro, Rotina, m_objArquivoAtual.ID_BLOCOX);
                ListMessage(Rotina);
            }

            return Ret;
        }


        private void Aguardar(Int32 Segundos)
        {
            // Busy-waits on whole seconds and blocks the calling thread. Because both readings are
            // truncated, the wait can be almost a second shorter: starting at 10.9 s with Segundos
            // 1, it ends at 11.0 s.
            long Agora = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
            do
            {
            } while ((DateTime.Now.Ticks / TimeSpan.TicksPerSecond) - Agora < Segundos);
        }

        /// <summary>
        /// Método que é chamado a cada XXX segundos
        /// Controla as Ações a serem realizadas durante a execução (Gerar e Assinar XML, Transmitir e Consultar XML etc)
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            Int32 RetSEFAZ = 0;
            Boolean blnTratarRetorno = false;
            eTipoPendencia TendenciaProx = eTipoPendencia.Nenhum;
            // A tick does nothing while another tick runs or while m_blnPodeProcTimer is false;
            // the timer is stopped during the work so ticks cannot overlap, and it is restarted at
            // the end.
            if (!blnExecutandoEventoTimer && m_blnPodeProcTimer)
            {
                blnExecutandoEventoTimer = true;
                aTimer.Enabled = false;
                try
                {
                    // lngExecucoesTimer counts ticks, and the state step below runs only when the
                    // count reaches lngExecutarTimer; each step resets the count to 0, and with
                    // lngExecutarTimer at 1 the next tick steps again.
                    lngExecucoesTimer += 1;
                    // When VerificarInterrupcao returns true the whole body is skipped, and the
                    // timer is still re-enabled below unless the context is Nenhum.
                    if (!VerificarInterrupcao()) // Verifica se deve continuar a executar
                    {

                        if (m_objArquivoAtual != null)
                        {
                            // Está processando um arquivo (ou XML)
                            Int32 IdBlocoX = m_objArquivoAtual.ID_BLOCOX;
                            // For an EM file, stock processing is blocked once, and the flag keeps
                            // the result so the block is not repeated; an RZ file releases it.
                            if (m_objArquivoAtual.TIPO_ARQUIVO == "EM" && !ProcessoEstoqueBloqueado)
                            {
                                ProcessoEstoqueBloqueado = bloqueio.BloquearProcessamentoEstoque();
                            }

                            //Desbloqueando o processo de estoque quando o arquivo for do tipo "RZ"
                            if (ProcessoEstoqueBloqueado && m_objArquivoAtual.TIPO_ARQUIVO == "RZ")
                            {
                                bloqueio.DesbloquearProcessamentoEstoque();
                                ProcessoEstoqueBloqueado = false;
                            }

                            m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.Aviso, "Processando arquivo de blocoX" + IdBlocoX, IdBlocoX);
                            if (lngExecucoesTimer >= lngExecutarTimer)
                            {
                                switch (m_objArquivoAtual.SITUACAO)
                                {
                                    // Waiting and stand-by files are generated; with m_ETipo 1 the
                                    // step only waits, 5 seconds for RZ and 10 otherwise.
                                    case (Int32)Md_BlocoXArquivo.eStatus.EmEspera:
                                    case (Int32)Md_BlocoXArquivo.eStatus.StandBy:
                                        m_AcaoAtual = eAcaoAtual.GerandoArquivo;
                                        if (m_ETipo == 1)
                                            Aguardar((m_objArquivoAtual.TIPO_ARQUIVO == "RZ") ? 5 : 10);
                                        else
                                            GerarUmArquivoInterno(m_objArquivoAtual, null);
                                        lngExecucoesTimer = 0;
                                        m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.Aviso, "Processando arquivo de blocoX, ação atual " + m_AcaoAtual,
                                        0);
                                        break;
                                    case (Int32)Md_BlocoXArquivo.eStatus.GeradoAguardandoAssinatura:
                                        m_AcaoAtual = eAcaoAtual.AssinandoArquivo;
                                        if (m_ETipo == 1)
                                            Aguardar(1);
                                        else
                                            AssinarUmXML(m_objArquivoAtual, _dadosAcesso);
                                        lngExecucoesTimer = 0;
                                        m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.Aviso, "Processando arquivo de blocoX, ação atual " + m_AcaoAtual,
                                        0);
                                        break;
                                    case (Int32)Md_BlocoXArquivo.eStatus.AssinadoAguardandoTransmissao:
                                        m_AcaoAtual = eAcaoAtual.TransmitindoArquivo;
                                        // With ETipo 1 or 2, transmission is only simulated by a
                                        // wait. Otherwise a successful TransmitirUmXML resets the
                                        // interval, and either outcome goes to result handling
                                        // with Consultar as the next pending type.
                                        if (ETipo != 0 && ETipo < 3)
                                            Aguardar((m_objArquivoAtual.TIPO_ARQUIVO == "RZ") ? 2 : 10);
                                        else
                                        {
                                            if (TransmitirUmXML(m_objArquivoAtual))
                                            {
                                                aTimer.Interval = m_IntervaloSegundos * 1000;
                                            }
                                            blnTratarRetorno = true;
                                            TendenciaProx = eTipoPendencia.Consultar;
                                        }
                                        lngExecucoesTimer = 0;
                                        lngExecutarTimer = 1;
                                        m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.Aviso, "Processando arquivo de blocoX, ação atual " + m_AcaoAtual,
                                        0);
                                        break;
                                    case (Int32)Md_BlocoXArquivo.eStatus.TransmitidoAguardandoAutorizacaoSEFAZ:
                                        m_AcaoAtual = eAcaoAtual.ConsultandoArquivo;
                                        // Before m_IntervaloConsulta seconds have passed since the
                                        // last SEFAZ access, a file that allows switching lets
                                        // another Consultar pending file be taken meanwhile. Once
                                        // the interval has passed, the file is consulted: with 60
                                        // seconds, no earlier than one minute after the last
                                        // access.
                                        if (DateTime.Now < m_objArquivoAtual.MomentoUltAcessoSEFAZ.AddSeconds(m_IntervaloConsulta) && m_objArquivoAtual.PermiteTrocarArquivo)
                                            ObterPendencia(eTipoPendencia.Consultar);
                                        if (DateTime.Now >= m_objArquivoAtual.MomentoUltAcessoSEFAZ.AddSeconds(m_IntervaloConsulta))
                                        {
                                            if (ETipo != 0 && ETipo < 3)
                                                Aguardar(2);
                                            else
                                            {
                                                ConsultarUmXML(m_objArquivoAtual);
                                                AtualizarStatusArquivoJaTransmitido(m_objArquivoAtual);
                                                blnTratarRetorno = true;
                                                TendenciaProx = eTipoPendencia.AntesConsultar;
                                            }
                                        }
                                        aTimer.Interval = m_IntervaloSegundos * 1000;
                                        ProcessoEstoqueBloqueado = false;
                                        lngExecucoesTimer = 0;
                                        lngExecutarTimer = 1;
                                        m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.Aviso, "Processando arquivo de blocoX, ação atual " + m_AcaoAtual,
                                        0);
                                        break;
                                    // Rejected and authorised files trigger no new action and only
                                    // go to result handling below.
                                    case (Int32)Md_BlocoXArquivo.eStatus.RejeitadoSEFAZ:
                                        aTimer.Interval = m_IntervaloSegundos * 1000;
                                        blnTratarRetorno = true;
                                        m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.Aviso, "Processando arquivo de blocoX, ação atual " + m_AcaoAtual,
                                        0);
                                        break;
                                    case (Int32)Md_BlocoXArquivo.eStatus.AutorizadoSEFAZ:
                                        aTimer.Interval = m_IntervaloSegundos * 1000;
                                        blnTratarRetorno = true;
                                        m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.Aviso, "Processando arquivo de blocoX, ação atual " + m_AcaoAtual,
                                        0);
                                        break;
                                    // Other situations only reset the interval; outside emulation,
                                    // blnTratarRetorno stays false, RetSEFAZ is 0 and the file
                                    // stays current.
                                    default:
                                        aTimer.Interval = m_IntervaloSegundos * 1000;
                                        break;

                                }
                                // With ETipo 1 or 2 the emulation runs after every executed step,
                                // whatever the situation, in place of TratarRetornoSEFAZ.
                                if (ETipo != 0 && ETipo < 3)
                                    RetSEFAZ = EmulaAtualizaSituacaoArquivo();
                                else if (blnTratarRetorno)
                                {
                                    RetSEFAZ = TratarRetornoSEFAZ(m_objArquivoAtual);
                                    // A non-zero result ends the file, and its pending entry is
                                    // cleared.
                                    if (RetSEFAZ != 0)
                                        LimparPendencia(m_objArquivoAtual);
                                    // Processa a Tendência para obter o próximo arquivo mesmo que pendente atual esteja finalizado
                                    if (m_objArquivoAtual != null)
                                    {
                                        // If a file is still current and allows switching, the
                                        // next pending file of TendenciaProx is tried; when none
                                        // is found, Consultar falls back to AntesConsultar and
                                        // AntesConsultar falls back to AposConsultar.
                                        if (TendenciaProx != eTipoPendencia.Nenhum)
                                            if (m_objArquivoAtual.PermiteTrocarArquivo)
                                                if (!ObterPendencia(TendenciaProx))
                                                {
                                                    ObterPendencia(TendenciaProx == eTipoPendencia.Consultar ? eTipoPendencia.AntesConsultar : eTipoPendencia.AposConsultar);
                                                }
                                    }
                                }
                                else
                                    RetSEFAZ = 0;




                                if (RetSEFAZ != 0)
                                {
                                    lngExecucoesTimer = 0;
                                    lngExecutarTimer = 1;
                                    if (m_ContextoProc == eTipoArquivo.EspecificoRZ || m_ContextoProc == eTipoArquivo.EspecificoEM)
                                        m_ContextoProc = eTipoArquivo.Todos;
                                    aTimer.Interval = m_IntervaloSegundos * 1000;
                                    m_AcaoAtual = eAcaoAtual.StandBy;
                                }
                            }
                        }
                        else
                        {
                            // Não está processando um arquivo
                            m_AcaoAtual = eAcaoAtual.VerificandoPendencias;
                            // Without a current file, the in-memory queue is served first. The
                            // database is checked only when the queue is empty and
                            // m_IntervaloMinVerificaBD minutes have passed since the last check: a
                            // check at 10:00 with 5 minutes allows the next from 10:05.
                            if (m_lstArquivo.Count > 0) // Cabeça da Fila
                                ObterPendencia(eTipoPendencia.Todas);
                            else
                            {
                                if (System.DateTime.Now >= m_DataHoraUltVerPendencias.AddMinutes(m_IntervaloMinVerificaBD))
                                    VerificarPendencias(false, m_ContextoArq, true);
                            }
                            if (m_objArquivoAtual != null)
                            {
                                lngExecucoesTimer = 0;
                                lngExecutarTimer = 1;
                            }
                            else
                                m_ContextoProc = eTipoArquivo.Todos;
                            m_AcaoAtual = eAcaoAtual.StandBy;
                        }
                        m_blnPodeProcTimer = true;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the step is only logged; processing stays allowed and the
                    // guard is released below, so later ticks carry on.
                    m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.Generico, ex.Message, 0);
                    m_blnPodeProcTimer = true;
                }
                blnExecutandoEventoTimer = false;
                // EncerrarBlocoX (context Nenhum) may have run during this tick: the timer stays stopped.
                aTimer.Enabled = m_ContextoArq != eTipoArquivo.Nenhum;
            }
        }

    }
}
