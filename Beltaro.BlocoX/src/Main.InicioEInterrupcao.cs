/*
 * Starts the component and coordinates the handoff between callers and a timer-driven worker
 * through shared fields of Main. IniciarBlocoX prepares the folders, access data and database,
 * loads parameters and pending files, and then arms aTimer with OnTimedEvent. Messages for the
 * cashier are queued through ListMessage and handed out one per call by MessagePdv. An
 * interruption moves the shared m_SInterrupt record through a fixed sequence: SolicitarInterrupcao
 * fills it and marks it Solicitada, then polls. VerificarInterrupcao moves it to EmAtendimento,
 * installs a new current file, and ends with Atendida or Rejeitada. The requester then resets it
 * to SemSolicitacao.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Policy;

using System.Timers;

using Dapper;
using Beltaro.BlocoX.Models;
using Beltaro.BlocoX.Repositorio;
using Beltaro.BlocoX.Transmissao.PriviNia.DTOs;
using Beltaro.BlocoX.Transmissao.PriviNia.TiposDeArquivoBlocoX;


namespace Beltaro.BlocoX
{
    public partial class Main
    {

        /// <summary>
        /// Starts the component: builds the working folders, stores the access data, opens the
        /// database and runs the scripts, loads parameters and pending files, then arms the timer.
        /// Returns true whenever it reaches the end; a failure in the folder or connection step is
        /// logged, queued for the cashier and returns false, a failure in the timer step is only
        /// logged and queued, while a failure in the parameter or pending-file step is rethrown.
        /// </summary>
        public bool IniciarBlocoX(bool bWindowsAutentication, string strUser, string strPassword, string strSource,
            string strCatalog, string strPathPriviNia, string strCodigoFilial, string strTerminal, string stIdEquipamento,
            string strVersaoApp, string strNumeroCredenciamento, DateTime dtINicio, int TipoArquivo, int BloqueioPAF = 0, 
            bool CriarPendencias = true)
        {

            InfoConexaoModel objInfoCon;

            // Changes to StandBy only after parameters and pending files are loaded, so a start
            // that returns false early leaves it at IniciandoBlocoX.
            m_AcaoAtual = eAcaoAtual.IniciandoBlocoX;

            try
            {

                string strPathPriviNiaBD;
                string strPathLog;
                string strPathArquivosBlocoX;
                string PathBlocoXRecibo;

                // The root is trimmed and given a trailing backslash so that subfolder names can
                // be appended directly; for example, "C:\PriviNia" becomes "C:\PriviNia\" and the
                // log folder becomes "C:\PriviNia\LOG\".
                strPathPriviNiaBD = strPathPriviNia.Trim();

                if (!strPathPriviNiaBD.EndsWith("\\"))
                {
                    strPathPriviNiaBD += "\\";
                }

                strPathLog = strPathPriviNiaBD + "LOG\\";

                if (!Directory.Exists(strPathLog))
                {
                    Directory.CreateDirectory(strPathLog);
                }

                // The log folder is set before the first RegistrarLog call, so the "Iniciando"
                // entry already goes to the new LOG folder.
                m_objLog.PathArq = strPathPriviNiaBD + "LOG\\";

                strPathArquivosBlocoX = strPathPriviNiaBD + "BLOCOX\\";

                if (!Directory.Exists(strPathArquivosBlocoX))
                {
                    Directory.CreateDirectory(strPathArquivosBlocoX);
                }

                // The receipt folder sits inside BLOCOX, giving the layout root\BLOCOX\RECIBO\;
                // both paths end in a backslash for later concatenation.
                PathBlocoXRecibo = strPathArquivosBlocoX + "RECIBO\\";

                if (!Directory.Exists(PathBlocoXRecibo))
                {
                    Directory.CreateDirectory(PathBlocoXRecibo);
                }


                m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.Aviso, "Iniciando Bloco X.", 0);


                // An out-of-range TipoArquivo only queues a message. The switch below then matches
                // no case, so m_ContextoArq keeps its previous value while the raw number is still
                // stored in intTipoArquivo.
                if (TipoArquivo < 0 || TipoArquivo > 2)
                {
                    string msgTipo = "Parâmetro TipoArquivo com conteúdo inválido (" + TipoArquivo.ToString() + ").";
                    ListMessage(msgTipo);
                }

                switch (TipoArquivo)
                {
                    case 0:
                        m_ContextoArq = eTipoArquivo.Todos;
                        break;
                    case 1:
                        m_ContextoArq = eTipoArquivo.SohRZ;
                        break;
                    case 2:
                        m_ContextoArq = eTipoArquivo.SohEM;
                        break;
                }

                // Unlike TipoArquivo, an invalid BloqueioPAF throws. The exception is caught by
                // the block below, which ends the start before the access data is built.
                switch((eTipoArquivo) BloqueioPAF)
                {
                    case eTipoArquivo.Todos:
                    case eTipoArquivo.SohEM:
                    case eTipoArquivo.SohRZ:
                    case eTipoArquivo.Nenhum:
                        break;
                    default:
                        string msgBloqueio = "Parâmetro BloqueioPAF com conteúdo inválido (" + BloqueioPAF.ToString() + ").";
                        ListMessage(msgBloqueio);
                        throw new Exception(msgBloqueio);
                }

                // Stored only after the switch above has accepted the value.
                m_BloqueioPAF = (eTipoArquivo) BloqueioPAF;

                // All text fields are trimmed, so a null argument throws NullReferenceException
                // here and is reported by the catch below as a connection-information error.
                // PathPriviNia gets the normalized root, not the raw argument.
                _dadosAcesso = new DadosAcesso()
                {
                    strUser = strUser.Trim(),
                    strPassword = strPassword.Trim(),
                    strSource = strSource.Trim(),
                    strCatalog = strCatalog.Trim(),
                    PathPriviNia = strPathPriviNiaBD,
                    strCodigoFilial = strCodigoFilial.Trim(),
                    strTerminal = strTerminal.Trim(),
                    stIdEquipamento = stIdEquipamento.Trim(),
                    strVersaoApp = strVersaoApp.Trim(),
                    strNumeroCredenciamento = strNumeroCredenciamento.Trim(),
                    dtInicio = dtINicio,
                    bWindowsAutentication = bWindowsAutentication,
                    intTipoArquivo = TipoArquivo,
                    PathBlocoX = strPathArquivosBlocoX,
                    PathBlocoXRecibo = PathBlocoXRecibo,
                    objLog = m_objLog,
                };

                // Links the shared logger back to the access data, so the two objects refer to
                // each other.
                m_objLog.objAcesso = _dadosAcesso;

            }
            catch (Exception ex)
            {
                // Reached on folder-creation errors, on a null argument and on an invalid
                // BloqueioPAF. No connection has been attempted yet.
                string msg = "Erro nas informações de conexão. " + ex.Message;
                m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.IniciarBXErro, msg, 0);
                ListMessage(msg);
                return false;
            }
            

            // If this step fails, the start ends here: the steps below need the open connection.
            try
            {
                // The connection is stored in _dadosAcesso before it is opened. The scripts then
                // run on that same open connection, which the later steps reuse.
                var conexao = new ConexaoPriviNia(_dadosAcesso);
                var conn =  conexao.Connection();

                _dadosAcesso.objCnx = conn;

                _dadosAcesso.objCnx.Open();

                // The shared logger is assigned to Util.SqlUtil before the scripts run.
                Util.SqlUtil.Log = m_objLog;
                var scripts = new ScriptsSQL();
                scripts.ExecutarScripts(_dadosAcesso.objCnx);
            }
            catch (Exception e)
            {
                string msg = "Erro ao tentar conectar com o banco de dados. " + e.Message;
                m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.IniciarBXErro, msg, 0);
                ListMessage(msg);
                return false;
            }

            // This record takes the raw, untrimmed credentials, unlike _dadosAcesso, together with
            // the already-open connection.
            objInfoCon = new InfoConexaoModel()
            {
                AW = bWindowsAutentication,
                Usuario = strUser,
                Senha = strPassword,
                Servidor = strSource,
                BD = strCatalog,
                ConnectionString = _dadosAcesso.objCnx.ConnectionString,
                objCon = _dadosAcesso.objCnx
            };

            try
            {

                // Parameters are loaded before the pending-file check. A failure in either one is
                // logged and rethrown, so the caller gets an exception instead of false, and the
                // timer is never armed.
                AtualizarParametros(CriarPendencias);

                VerificarPendencias(true, m_ContextoArq, true);

                m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.Aviso, "Processo assistido atualizou a lista de pendencias.", 0);

            }
            catch (Exception e1)
            {

                m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.IniciarBXErro, e1.Message, 0);

                throw e1;
            }
            

            m_ContextoProc = eTipoArquivo.Todos;
            m_AcaoAtual = eAcaoAtual.StandBy;


            try
            {
                // With no current file, the first tick waits the configured period (for example,
                // m_IntervaloSegundos = 30 gives 30000 ms). If a file is already current, the
                // first tick comes after one second.
                if (m_objArquivoAtual == null)
                    aTimer.Interval = m_IntervaloSegundos * 1000;
                else
                    aTimer.Interval = 1000;

                // Each call adds another OnTimedEvent subscription, and none is removed here, so
                // this start is meant to run once per instance.
                aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);

                aTimer.AutoReset = true;
                // Set before Enabled so the flag already holds when the first Elapsed fires.
                // VerificarInterrupcao clears it after serving a request.
                m_blnPodeProcTimer = true;
                aTimer.Enabled = true;

            }
            catch (Exception e2)
            {
                // A timer failure does not stop the start: the method still logs "Bloco X
                // iniciado." and returns true.
                string msg = "Erro ao iniciar temporizador. " + e2.Message;
                m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.IniciarBXErro, msg, 0);
                ListMessage(msg);
            }



            m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.Aviso, "Bloco X iniciado.", 0);

            return true;
        }

        /// <summary>
        /// Hands out queued cashier messages oldest first, one per call, and returns an empty
        /// string when none are left. Remove takes out the first entry equal to the one just read,
        /// so duplicate messages still come out one per call.
        /// </summary>
        public string MessagePdv()
        {
            string RetMessage = "";

            int CountMessageList = msgList.Count();

            if (CountMessageList > 0)
            {
                RetMessage = msgList[0];

                msgList.Remove(RetMessage);
            }
            
            return RetMessage;

        }

        /// <summary>
        /// Cria uma nova instância de objeto de dados acesso e conexão, baseando-se nos campos do objeto passado por parâmetro.
        /// </summary>
        /// <param name="objDA"></param>
        /// <returns></returns>
        private DadosAcesso CriarNovoDadosAcesso(DadosAcesso objDA)
        {
            // The copy gets its own new Log and its own connection instead of sharing m_objLog and
            // _dadosAcesso.objCnx.
            Log objLog = new Log();

            DadosAcesso objRetDA = new DadosAcesso()
            {
                strUser = objDA.strUser,
                strPassword =  objDA.strPassword,
                strSource = objDA.strSource,
                strCatalog = objDA.strCatalog,
                PathPriviNia = objDA.PathPriviNia,
                strCodigoFilial = objDA.strCodigoFilial,
                strTerminal = objDA.strTerminal,
                stIdEquipamento = objDA.stIdEquipamento,
                strVersaoApp = objDA.strVersaoApp,
                strNumeroCredenciamento = objDA.strNumeroCredenciamento,
                dtInicio = objDA.dtInicio,
                bWindowsAutentication = objDA.bWindowsAutentication,
                intTipoArquivo = objDA.intTipoArquivo,
                PathBlocoX = objDA.PathBlocoX,
                PathBlocoXRecibo = objDA.PathBlocoXRecibo,
                objLog = objLog
            };

            objLog.objAcesso = objRetDA;

            try
            {
                var conexao = new ConexaoPriviNia(objRetDA);
                var conn = conexao.Connection();

                objRetDA.objCnx = conn;

                objRetDA.objCnx.Open();
            }

            catch (Exception e)
            {
                // An error while creating or opening the connection is logged to the shared
                // logger. The copy is still returned, so its objCnx may be unopened or null.
                string msg = "Erro ao criar cópia de objeto de dados de acesso. " + e.Message;
                m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.ControlarArquivosErro, msg, 0);
                ListMessage(msg);
            }

            return objRetDA;

        }

        /// <summary>
        /// Registra encerramento de um arquivo de REDUÇÃO Z ou ESTOQUE, com base na informações do arquivo passado como parâmetro.
        /// Se a execução resultou em sucesso, registra mensagem de sucesso.
        /// </summary>
        /// <param name="objArquivo"></param>
        private void FinalizarSolicitacaoProc(Md_BlocoXArquivo objArquivo, eTipoArquivo Contexto)
        {
            string strMensagemSucesso = "";

            // A success message is queued only when SITUACAO is 6. The pending-file refresh below
            // runs in every case.
            if (objArquivo.SITUACAO == 6)
            {
                if (objArquivo.TIPO_ARQUIVO == "RZ")
                {
                    // Fills the RZ template by replacing <rzdata> with the date as dd/MM/yyyy,
                    // <rzcro> with CRO and <crz> with CRZ. The two-character sequence \n in the
                    // stored text becomes a real line break. Any TIPO_ARQUIVO other than "RZ" uses
                    // the EM template.
                    strMensagemSucesso = m_strMensagemSucessoRZ.Replace("<rzdata>", objArquivo.DATA_MES.ToString("dd/MM/yyyy")).Replace("<rzcro>", objArquivo.CRO.ToString()).Replace("<crz>", objArquivo.CRZ.ToString()).Replace(@"\n", "\n");
                }
                else
                {
                    strMensagemSucesso = m_strMensagemSucessoEM.Replace("<emperiodo>", objArquivo.DATA_MES.ToString("dd/MM/yyyy")).Replace(@"\n", "\n");
                }

                ListMessage(strMensagemSucesso);
            }

            // The third argument is false here, whereas the startup call passes true.
            VerificarPendencias(true, Contexto, false);
        }

        private void AguardarUmArquivo(Md_BlocoXArquivo objArquivo, int TimeOut)
        {
            // Time is counted in whole seconds by truncating ticks. With TimeOut = 5 and a start
            // at x.9 s, the loop can end after about 4.1 s, so the real wait lies between TimeOut
            // - 1 and TimeOut seconds.
            long t1 = System.DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
            long t2;
            do
            {
                // Compares by reference. The wait ends early when the current file is replaced by
                // any other object, or when the watched file reaches SITUACAO 5 or 6. The loop has
                // no pause between checks.
                if (objArquivo == m_objArquivoAtual)
                {
                    if (objArquivo.SITUACAO == 5 || objArquivo.SITUACAO == 6)
                    {
                        return;
                    }
                }
                else
                {
                    // Muda para outro arquivo
                    break;
                }
                t2 = System.DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
            } while (t2 - t1 < TimeOut);
        }

        private void AguardarInterrupcao(int TimeOut)
        {
            long t1;
            long t2;
            bool blnEmAtendimento = false;
            t1 = System.DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
            do
            {
                // Saindo, por que houve atendimento ou rejeição
                if (m_SInterrupt.Status == eInterrupStatus.Atendida || m_SInterrupt.Status == eInterrupStatus.Rejeitada || m_SInterrupt.Status == eInterrupStatus.SemSolicitacao)
                    return;

                // Se a requisição entrou em tratamento, acrescenta um segundo ao tempo
                if ((m_SInterrupt.Status == eInterrupStatus.EmAtendimento) && !blnEmAtendimento)
                {
                    // Done only once, on the first EmAtendimento seen, so TimeOut = 5 can stretch
                    // to at most 6 seconds.
                    TimeOut += 1;
                    blnEmAtendimento = true;
                }
                t2 = System.DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
            } while (t2 - t1 < TimeOut);

        }
              
        private bool SolicitarInterrupcao(eTipoArquivo TipoProc, int Situacao, string IdEquipamento, DateTime DataMes, int CRO, int CRZ, int IdArquivo, bool ObrigaRegerar, bool MensagemUsuario = true)
        {

            bool blnRet = false;
            bool blnContextoIncompativel = false;

            string strMensagemErro = "";

            Log.Ocorrencia fTipoOcorrencia = Log.Ocorrencia.Generico;

            // A new request is posted only while no other request is in the shared record.
            if (m_SInterrupt.Status == eInterrupStatus.SemSolicitacao)
            {

                switch (TipoProc)
                {
                    case eTipoArquivo.EspecificoRZ:
                        blnContextoIncompativel = (m_ContextoProc != eTipoArquivo.EspecificoRZ);
                        break;
                    case eTipoArquivo.EspecificoEM:
                        blnContextoIncompativel = (m_ContextoProc != eTipoArquivo.EspecificoEM);
                        break;
                    case eTipoArquivo.SohRZ:
                    case eTipoArquivo.SohEM:
                        blnContextoIncompativel = (m_ContextoProc != eTipoArquivo.EspecificoRZ && m_ContextoProc != eTipoArquivo.EspecificoEM);
                        break;
                    case eTipoArquivo.Todos:
                        blnContextoIncompativel = false;
                        break;
                }

                if (blnContextoIncompativel)
                {

                    // The record is kept at SemSolicitacao while its fields are filled. Solicitada
                    // is written last, so the serving side never sees a half-filled request.
                    m_SInterrupt.Status = eInterrupStatus.SemSolicitacao;
                    m_SInterrupt.IdArquivo = IdArquivo;
                    // The file kind reduces to SohRZ or SohEM, and NovoContextoProc keeps the
                    // exact requested value for VerificarInterrupcao to apply.
                    if (TipoProc == eTipoArquivo.EspecificoRZ || TipoProc == eTipoArquivo.SohRZ)
                    {
                        m_SInterrupt.TipoArquivo = eTipoArquivo.SohRZ;
                    }
                    else
                    {
                        m_SInterrupt.TipoArquivo = eTipoArquivo.SohEM;
                    }
                    m_SInterrupt.NovoContextoProc = TipoProc;
                    m_SInterrupt.DataMes = DataMes;
                    m_SInterrupt.ObrigaRegerar = ObrigaRegerar;
                    m_SInterrupt.Situacao = Situacao;

                    // RZ
                    if (m_SInterrupt.TipoArquivo == eTipoArquivo.SohRZ)
                    {
                        m_SInterrupt.IdEquipamento = IdEquipamento;
                        m_SInterrupt.CRO = CRO;
                        m_SInterrupt.CRZ = CRZ;
                    }
                    else
                    {
                        // EM requests carry no equipment, CRO or CRZ, so these are cleared to
                        // avoid leftovers from an earlier RZ request.
                        m_SInterrupt.IdEquipamento = "";
                        m_SInterrupt.CRO = 0;
                        m_SInterrupt.CRZ = 0;
                    }

                    m_SInterrupt.Status = eInterrupStatus.Solicitada;

                    // Faz o temporizador disparar imediatamente
                    aTimer.Enabled = false;
                    aTimer.Interval = 1000;
                    aTimer.Enabled = true;

                    // Waits up to 5 seconds, or 6 if service began, and then reads the final
                    // status.
                    AguardarInterrupcao(5);

                    if (m_SInterrupt.Status == eInterrupStatus.Atendida)
                    {
                        blnRet = true;
                    }
                    else if (m_SInterrupt.Status == eInterrupStatus.Rejeitada)
                    {
                        strMensagemErro = "Interrupção rejeitada por " + m_SInterrupt.MotivoRejeicao;
                        fTipoOcorrencia = Log.Ocorrencia.ControlarArquivosErro;
                    }
                    else if (m_SInterrupt.Status == eInterrupStatus.Solicitada || m_SInterrupt.Status == eInterrupStatus.EmAtendimento)
                    {
                        strMensagemErro = "Excedido tempo de espera.";
                        fTipoOcorrencia = Log.Ocorrencia.Generico;
                    }
                    else
                    {
                        strMensagemErro = "Status inexperado na solicitação de interrupção: " + m_SInterrupt.Status.ToString() + ".";
                        fTipoOcorrencia = Log.Ocorrencia.ControlarArquivosErro;
                    }
                }
                else
                {

                    string strTipoArquivo = "";

                    try
                    {
                        // m_objArquivoAtual may be null. The exception is swallowed and the empty
                        // name selects the generic message.
                        strTipoArquivo = (m_objArquivoAtual.TIPO_ARQUIVO == "RZ" ? "Redução Z" : "Estoque Mensal");
                    }
                    catch (Exception)
                    {

                    }
                    

                    if (strTipoArquivo.Length > 0)
                        strMensagemErro = "Não foi possível interromper, pois existe uma geração ou transmissão de arquivo de " + strTipoArquivo + " em andamento.";
                    else
                        strMensagemErro = "Não foi possível interromper, pois existe uma geração ou transmissão de arquivo em andamento.";

                    fTipoOcorrencia = Log.Ocorrencia.Generico;

                }
                                          
            }
            else
            {
                strMensagemErro = "Já existe outra interrupção em tratamento.";
                fTipoOcorrencia = Log.Ocorrencia.Generico;
            }

            if (!blnRet)
            {
                Log.LogDestino LogDestino;
                // An error tied to a real file id goes to both log destinations; otherwise it goes
                // only to the file log.
                if (IdArquivo > 0)
                    LogDestino = Log.LogDestino.Ambos;
                else
                    LogDestino = Log.LogDestino.Arquivo;

                m_objLog.RegistrarLog(LogDestino, fTipoOcorrencia, strMensagemErro, IdArquivo);
                if (MensagemUsuario)
                {
                    string strMensagemUsuario = "Ação não realizada. Existem arquivo de ";
                    string strTipoArquivo = "";
                    try
                    {
                        strTipoArquivo = (m_objArquivoAtual.TIPO_ARQUIVO == "RZ" ? "Redução Z" : "Estoque Mensal");
                    }
                    catch (Exception)
                    {

                    }

                    if (strTipoArquivo.Length > 0)
                        strMensagemUsuario = "Ação não realizada. Existe arquivo de " + strTipoArquivo + " sendo gerado ou transmitido no momento.";
                    else
                        strMensagemUsuario = "Não foi possível realizar a operação.";

                    ListMessage(strMensagemUsuario);
                }

            }

            // Runs on every path, so the shared record is SemSolicitacao after each call, whatever
            // the outcome.
            m_SInterrupt.Status = eInterrupStatus.SemSolicitacao;

            return blnRet;

        }

        /// <summary>
        /// Serves a posted request: marks it EmAtendimento, builds a new Md_BlocoXArquivo from the
        /// record, and makes it current. Returns true only when the request was accepted.
        /// </summary>
        private bool VerificarInterrupcao()
        {                       
            bool blnRet = false;

            if (m_SInterrupt.Status == eInterrupStatus.Solicitada)
            {              
                m_SInterrupt.Status = eInterrupStatus.EmAtendimento;
                m_SInterrupt.MotivoRejeicao = "";

                try
                {                    
                    Md_BlocoXArquivo objNovoArq = new Md_BlocoXArquivo();
                    // Negative or zero ids both become 0.
                    if (m_SInterrupt.IdArquivo > 0)
                        objNovoArq.ID_BLOCOX = m_SInterrupt.IdArquivo;
                    else
                        objNovoArq.ID_BLOCOX = 0;

                   if (m_SInterrupt.TipoArquivo == eTipoArquivo.SohEM)
                    {
                        objNovoArq.TIPO_ARQUIVO = "EM";
                        objNovoArq.SITUACAO = m_SInterrupt.Situacao;
                        objNovoArq.ID_EQUIPAMENTO = "";
                        objNovoArq.DATA_MES = m_SInterrupt.DataMes;
                        objNovoArq.CRO = 0;
                        objNovoArq.CRZ = 0;
                        objNovoArq.OBRIGA_REGERAR = m_SInterrupt.ObrigaRegerar;                                                                    
                        objNovoArq.objArqBX = new Estoque("", objNovoArq.DATA_MES, true);
                        // If m_objParamSvrBXdto is null, this throws, and the catch below turns
                        // the request into a rejection carrying that message.
                        objNovoArq.objArqBX.TipoAmbiente = m_objParamSvrBXdto.TipoAmbiente;
                    }
                    else
                    {
                        objNovoArq.TIPO_ARQUIVO = "RZ";
                        objNovoArq.SITUACAO = m_SInterrupt.Situacao;
                        objNovoArq.ID_EQUIPAMENTO = m_SInterrupt.IdEquipamento;                        
                        objNovoArq.DATA_MES = m_SInterrupt.DataMes;
                        objNovoArq.CRO = m_SInterrupt.CRO;
                        objNovoArq.CRZ = m_SInterrupt.CRZ;
                        objNovoArq.OBRIGA_REGERAR = m_SInterrupt.ObrigaRegerar;
                        objNovoArq.objArqBX = new ReducaoZ("", objNovoArq.DATA_MES, true);
                        objNovoArq.objArqBX.TipoAmbiente = m_objParamSvrBXdto.TipoAmbiente;
                    }

                    // The new context is applied and the file installed before Atendida is
                    // written, so a waiting SolicitarInterrupcao sees success only once the new
                    // file is in place.
                    m_ContextoProc = m_SInterrupt.NovoContextoProc;
                    SetArquivoAtual(objNovoArq);                

                    m_SInterrupt.Status = eInterrupStatus.Atendida;
                    blnRet = true;

                    // Cleared after serving, undoing the value set when the timer was armed.
                    m_blnPodeProcTimer = false;

                }
                catch (Exception e)
                {
                    m_SInterrupt.MotivoRejeicao = e.Message;
                    m_SInterrupt.Status = eInterrupStatus.Rejeitada;

                    m_objLog.RegistrarLog(Log.LogDestino.Ambos, Log.Ocorrencia.ControlarArquivosErro, "Erro em interrupção: " + e.Message, m_SInterrupt.IdArquivo);
                }               
            }
            else
            {
                // EmAtendimento found on entry means an earlier service never reached Atendida or
                // Rejeitada, so it is rejected to let the waiting requester stop.
                if (m_SInterrupt.Status == eInterrupStatus.EmAtendimento)
                {
                    m_SInterrupt.MotivoRejeicao = "Falha no processamento da interrupção.";
                    m_SInterrupt.Status = eInterrupStatus.Rejeitada;

                    m_objLog.RegistrarLog(Log.LogDestino.Ambos, Log.Ocorrencia.ControlarArquivosErro, m_SInterrupt.MotivoRejeicao, m_SInterrupt.IdArquivo);

                }
            }

            // Logged on every call, whether or not anything was served.
            m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.Aviso, "Processo assistido atualizou verifica interrupção. ", 0);

           
            return blnRet;


        }
    }
}
