/*
 * Lets COM callers generate Bloco X files of Redução Z (Tipo 1) or Estoque Mensal (Tipo 2) from a
 * SQL Server database, and query the component's state. The constructor sets defaults, including
 * the environment picked by SetarTipoAmbiente, the timer interval and the timeouts. _dadosAcesso
 * must already hold the connection and context before GerarUmArquivo, GerarArquivos,
 * AtualizarParametros, ObterCertificadosDoBanco or EncerrarBlocoX are useful. Both generating
 * methods first check Tipo against that context and then ask SolicitarInterrupcao to process a
 * file. They generate it with GerarUmArquivoInterno, close with FinalizarSolicitacaoProc, and then
 * set m_blnPodeProcTimer so timer-driven processing can resume. AtualizarParametros fills
 * m_objParamSvrBXdto and the message fields from per-UF configuration.
 */
namespace Beltaro.BlocoX
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;

    using Dapper;
    using Beltaro.BlocoX.Models;
    using Beltaro.BlocoX.Repositorio;
    using Beltaro.BlocoX.Transmissao;
    using Beltaro.BlocoX.Transmissao.PriviNia;
    using Beltaro.BlocoX.Transmissao.PriviNia.DTO;
    using Beltaro.BlocoX.Transmissao.PriviNia.DTOs;
    using Beltaro.BlocoX.Transmissao.PriviNia.Enums;
    using Beltaro.BlocoX.Transmissao.PriviNia.Resources;

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public partial class Main
    {


        private const string cstServidor = "[SERVIDOR]";
        private const string cstBD = "[BD]";
        private const string cstUsuario = "[USUARIO]";
        private const string cstSenha = "[SENHA]";
        private const string cstAW = "[AW]";
        private const string cstConString = "[CONSTR]";
        private const string cstCertSubject = "[CERTSUB]";
        private const string cstCodigoFilial = "[CODIGOFILIAL]";
        private const string cstDataIniBX = "[DATAINIBX]";
        private const string cstCertDb = "[CERTDB]";
        private const string cstCRLF = "\r\n";

        
        /// <summary>
        /// The IntervaloSegundos setter writes its interval in milliseconds, and EncerrarBlocoX
        /// disables it.
        /// </summary>
        private System.Timers.Timer aTimer = new System.Timers.Timer();
        private bool m_ValidarSchemaAntesTransmitir = true;

        private bool m_ValidarAntesTransmitir = false;

        #region BlocoXBase

        ConfigFile ConfigFile { get; set; }

        private bool m_AmbienteProducao;
        DadosAcesso _dadosAcesso { get; set; }
        /// <summary>
        /// These four are static, so every Main instance in the process shares them; each
        /// constructor resets lngExecucoesTimer and m_blnPodeProcTimer and replaces m_objLog.
        /// </summary>
        static long lngExecucoesTimer;
        static long lngExecutarTimer;
        static bool m_blnPodeProcTimer;
        static Log m_objLog;
        ServicoBlocoX m_objServicoBX;
        /// <summary>
        /// Set by the constructor to 30 plus IntervaloSegundos; with the default interval of 10
        /// that gives 40.
        /// </summary>
        int m_intTimeoutAposGerarRZ;
        /// <summary>
        /// Set by the constructor to 60 plus IntervaloSegundos; with the default interval of 10
        /// that gives 70.
        /// </summary>
        int m_intTimeoutAposGerarEM;
        ParametrosServicoBlocoXdto m_objParamSvrBXdto;
        /// <summary>
        /// Rows from the type 2 message query for RZ, loaded only when the operating context is
        /// Normal.
        /// </summary>
        List<object> m_lstMsgPendenciaRZ;
        List<object> m_lstMsgPendenciaEM;
        string m_strMensagemSucessoRZ;
        string m_strMensagemSucessoEM;
        /// <summary>
        /// QTDE from the type 3 message query, or 0 when that query returns no row or the context
        /// is not Normal.
        /// </summary>
        int m_intDiasRZNaoPendencia;
        int m_intDiasEMNaoPendencia;
        sInterrupcao m_SInterrupt;
        /// <summary>
        /// GerarUmArquivo uses this right after a successful SolicitarInterrupcao. GerarArquivos
        /// clears it and treats a non-null value after VerificarPendencias as the file to generate.
        /// </summary>
        Md_BlocoXArquivo m_objArquivoAtual;

        Bloqueio bloqueio = new Bloqueio();

        public string CertSubject { get; set; }
        static Beltaro.BlocoX.Transmissao.PriviNia.Resources.CertificadoDigital CertificadoDigital { get; set; }
        bool blnExecutandoEventoTimer;

        eContextoOperacao m_ContextoOperacao;
        eTipoArquivo m_ContextoArq;
        eTipoArquivo m_ContextoProc;
        eTipoArquivo m_BloqueioPAF;

        int m_UltQtdePendenciasRZ;
        int m_UltQtdePendenciasEM;

        bool m_BloquearPAF_RZ;
        bool m_BloquearPAF_EM;

        eAcaoAtual m_AcaoAtual;
        int m_SituacaoUltArquivo = 0;

        bool ProcessoEstoqueBloqueado { get; set; }

        /// <summary>
        /// Its count is reported by QtdeArquivosFilaProcessamento; the constructor starts it empty.
        /// </summary>
        List<Md_BlocoXArquivo> m_lstArquivo;
        DateTime m_DataHoraUltVerNovasPendencias;
        DateTime m_DataHoraUltVerPendencias;
        int m_IntervaloMinVerificaBD;
        int m_IntervaloConsulta;
        bool m_blnBloquearPAF;
        int m_IntervaloSegundos;
        int m_ECodigoRetorno;
        int m_ETipo;
        string m_strInfo = "";

        public bool ValidarSchemaAntesTransmitir
        {
            get { return this.m_ValidarSchemaAntesTransmitir; }
            set { this.m_ValidarSchemaAntesTransmitir = value; }
        }
        public bool ValidarAntesTransmitir { get => m_ValidarAntesTransmitir; set => m_ValidarAntesTransmitir = value; }

        /// <summary>
        /// Returns 0 when the queue list is null instead of failing.
        /// </summary>
        public int QtdeArquivosFilaProcessamento
        {
            get
            {
                int iRetorno = 0;
                if (m_lstArquivo != null)
                    iRetorno = m_lstArquivo.Count();
                return iRetorno;
            }
        }

        public int IntervaloMinVerificaBD
        {
            get { return m_IntervaloMinVerificaBD; }
            set { m_IntervaloMinVerificaBD = value; }
        }

        public int IntervaloConsulta
        {
            get { return m_IntervaloConsulta; }
            set { m_IntervaloConsulta = value; }
        }

        
        
        /// <summary>
        /// Returns 0 while no file is current; otherwise the ID_BLOCOX of the file being handled.
        /// </summary>
        public int IdArquivoAtual
        {
            get
            {
                if (m_objArquivoAtual == null)
                    return 0;
                else
                    return m_objArquivoAtual.ID_BLOCOX;
            }
        }

        /// <summary>
        /// Exposes the eAcaoAtual value as an int so COM callers can read it.
        /// </summary>
        public int AcaoAtual
        {
            get { return (int)m_AcaoAtual; }
        }

        /// <summary>
        /// Holds the SITUACAO of the last file that GerarUmArquivo finalized; 0 until then.
        /// </summary>
        public int SituacaoUltArquivo
        {
            get { return m_SituacaoUltArquivo; }
        }

        /// <remarks> Usar -1 p/ utilizar o valor padrão. </remarks>
        public int TimeoutAposGerarArquivo { get; set; }
        

        public bool BloquearPAF
        {
            get { return m_blnBloquearPAF; }
        }

        /// <summary>
        /// Returns -1 before access data exists. A stored value of 0 lets GerarUmArquivo and
        /// GerarArquivos accept either Tipo; 1 or 2 restricts them to that Tipo.
        /// </summary>
        public int TipoArquivo
        {
            get
            {
                if (_dadosAcesso == null)
                    return -1;
                else
                    return _dadosAcesso.intTipoArquivo;
            }
        }

        string m_strConString;
        public string StrConnectionString
        {
            get
            {
                return m_strConString;
            }

            set
            {
                m_strConString = value;
            }
        }

        /// <summary>
        /// The setter converts seconds to the milliseconds Timer.Interval expects; for example, 10
        /// becomes 10000. System.Timers.Timer rejects an interval of zero or less with an
        /// ArgumentException.
        /// </summary>
        public int IntervaloSegundos
        {
            get { return m_IntervaloSegundos; }
            set
            {
                m_IntervaloSegundos = value;
                aTimer.Interval = (m_IntervaloSegundos * 1000);
            }
        }

        
        
        /// <summary>
        /// The setter mirrors the value into the parameters DTO once that exists.
        /// AtualizarParametros also copies it there when the environment maps to Contingencia.
        /// </summary>
        public int ECodigoRetorno
        {
            get { return m_ECodigoRetorno; }
            set
            {
                m_ECodigoRetorno = value;
                if (m_objParamSvrBXdto != null)
                    m_objParamSvrBXdto.ECodigoRetorno = m_ECodigoRetorno;
            }
        }

        /// <summary>
        /// Corrige a conexão com o serviço para: 0 - Produção, 3 - Restrita 
        /// </summary>
        public int ETipo
        {
            get
            {
                return m_ETipo;
            }

            // Accepted only while _dadosAcesso is null, and only for the production or
            // homologation constants; any other value is ignored without a message.
            set
            {
                if (_dadosAcesso == null)
                {
                    switch (value)
                    {
                        case TipoAmbiente.eTAProducao:
                        case TipoAmbiente.eTAHomologacao:
                            m_ETipo = value;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        public string ExecucaoEventoTimer { get; set; }

        /// <summary>
        /// Retorna informações de uso geral do componente. (ex. licença expirando)
        /// </summary>
        public string Info
        {
            get
            {
                return m_strInfo;
            }

            // A new value is stored only while _dadosAcesso is null; afterwards the current text
            // is kept.
            set
            {
                if (_dadosAcesso == null)
                {
                    m_strInfo = value;
                }
                else
                {
                    m_strInfo = m_strInfo;
                }
            }
        }

        /// <summary>
        /// Defaults to true and is set to true again by the constructor.
        /// </summary>
        bool bUsaCertDb = true;
        public bool UsaCertDb
        {
            get { return bUsaCertDb; }
            set { bUsaCertDb = value; }
        }

        #endregion

        #region Métodos COM

        /// <summary>
        /// Order matters here. aTimer already exists from its field initializer when
        /// IntervaloSegundos is assigned, and the two timeouts below read IntervaloSegundos, so
        /// they must follow it. ECodigoRetorno is assigned while m_objParamSvrBXdto is still null,
        /// so only the field changes.
        /// </summary>
        public Main()
        {
            ConfigFile = new ConfigFile() { InfoConexao = new InfoConexaoModel() };
            // The certificate helper is static, so a new instance replaces the one used by every
            // other instance.
            CertificadoDigital = new CertificadoDigital();
            m_objLog = new Log();
            IntervaloSegundos = 10;
            ExecucaoEventoTimer = "";
            lngExecucoesTimer = 0;
            m_ETipo = SetarTipoAmbiente();
            m_blnPodeProcTimer = false;
            ECodigoRetorno = 1;
            m_blnBloquearPAF = false;
            m_objArquivoAtual = null;
            blnExecutandoEventoTimer = false;
            m_ContextoArq = eTipoArquivo.Todos;
            m_ContextoOperacao = eContextoOperacao.Normal;
            m_BloqueioPAF = eTipoArquivo.Todos;

            m_AcaoAtual = eAcaoAtual.BlocoXNaoIniciado;
            m_intTimeoutAposGerarEM = 60 + IntervaloSegundos;
            m_intTimeoutAposGerarRZ = 30 + IntervaloSegundos;
            TimeoutAposGerarArquivo = -1;
            CertSubject = "";
            m_IntervaloConsulta = 60;
            m_lstArquivo = new List<Md_BlocoXArquivo>();
            m_DataHoraUltVerNovasPendencias = DateTime.MinValue;
            m_IntervaloMinVerificaBD = 30;
            m_DataHoraUltVerPendencias = DateTime.MinValue;
            bUsaCertDb = true;
        }

        /// <summary>
        /// Runs when the garbage collector finalizes the object. It writes to the shared static log
        /// only if that log exists.
        /// </summary>
        ~Main()
        {
            m_objLog?.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.Aviso, "Bloco X encerrado.", 0);
        }

        /// <summary>
        /// Also sets m_AmbienteProducao as a side effect. The result is production unless BX.lnx
        /// exists in the assembly's folder and its whole content equals the fixed text exactly.
        /// </summary>
        public int SetarTipoAmbiente()
        {
            string CaminhoDLL = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string CaminhoPastaDLL = System.IO.Path.GetDirectoryName(CaminhoDLL);
            string CaminhoArqEmTeste = System.IO.Path.Combine(CaminhoPastaDLL, "BX.lnx");

            m_AmbienteProducao = true;
            if (System.IO.File.Exists(CaminhoArqEmTeste))
            {
                string strConteudo = System.IO.File.ReadAllText(CaminhoArqEmTeste);
                // The comparison is exact, with no trimming, so a file that adds a trailing
                // newline still yields production.
                if (strConteudo == "TEST_ENVIRONMENT_KEY_PLACEHOLDER")
                    m_AmbienteProducao = false;
            }

            return (m_AmbienteProducao ? TipoAmbiente.eTAProducao : TipoAmbiente.eTAHomologacao);
        }

        /// <summary>
        /// Utilizado por código COM.
        /// </summary>
        /// <param name="strFiltro"></param>
        /// <param name="blnValido"></param>
        public string ObterCertificados(string strFiltro, bool blnValido)
        {
            return CertificadoDigital.ObterCertificados(strFiltro, blnValido);
        }

        /// <summary>
        /// Needs _dadosAcesso to supply the connection. Returns an empty string when the stored
        /// certificate is null or has length zero.
        /// </summary>
        public string ObterCertificadosDoBanco(string codigoFilial)
        {
            CertificadoDigitalDTO certificadoDb = CertificadoDigitalRepositorio.ObterListaCadeiaDeCertificados(codigoFilial, _dadosAcesso.objCnx, false);

            if (certificadoDb.Certificado == null || certificadoDb.Certificado.Length == 0)
                return "";
            return certificadoDb.Certificado;
        }

        /// <summary>
        /// Utilizado apenas por código COM.
        /// Cria pendencias, forca gerar para o tipo.
        /// </summary>
        /// <param name="Tipo">1 - REDUÇÃO Z, 2 - ESTOQUE MENSAL</param>
        /// <param name="Referencia">Data Hora</param>
        /// <param name="CRZ">Somente RZ</param>
        /// <param name="CRO"> Usar quando interromper um intervalo de vários CROs (C0200)</param>
        /// <param name="IdEquipamento"> Usar quando interromper um intervalo de vários Equipamentos (C0200)</param>
        public int GerarUmArquivo(int Tipo, DateTime Referencia, int CRZ, int CRO, string IdEquipamento, bool blnForcaGerar = false, bool blnPermiteVazio = false)
        {
            string strProcedimento = "";
            int intIDArquivo = 0;
            bool blnProcessamento = false;
            bool blnSolicitouProcessamento = false;

            // Each check below logs and reports, and a failed one returns 0: nothing is requested.
            if (_dadosAcesso == null)
            {
                var strMsg = "Bloco X não iniciado.";
                m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.GerarArqErro, strMsg, 0);
                ListMessage(strMsg);
                return intIDArquivo;
            }

            if (Tipo != 1 && Tipo != 2)
            {
                var strMsg = "Parâmetro Tipo (" + Tipo + ") com conteúdo inválido.";
                m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.GerarArqErro, strMsg, 0);
                ListMessage(strMsg);
                return intIDArquivo;
            }

            if (_dadosAcesso.intTipoArquivo != 0 && _dadosAcesso.intTipoArquivo != Tipo)
            {
                var strMsg = "Parâmetro Tipo (" + Tipo + ") com conteúdo inválido para o contexto (" + _dadosAcesso.intTipoArquivo + ").";
                m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.GerarArqErro, strMsg, 0);
                ListMessage(strMsg);
                return intIDArquivo;
            }

            if (Tipo == 1 && string.IsNullOrEmpty(IdEquipamento))
            {
                var strMsg = "Parâmetro IdEquipamento é obrigatório quando Tipo = 1.";
                m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.GerarArqErro, strMsg, 0);
                ListMessage(strMsg);
                return intIDArquivo;
            }

            // Maps Tipo to a specific-file context (EspecificoRZ or EspecificoEM) and passes the
            // reference, CRO, CRZ, equipment and force flag so the request targets one file.
            blnSolicitouProcessamento = SolicitarInterrupcao((Tipo == 1) ? eTipoArquivo.EspecificoRZ : eTipoArquivo.EspecificoEM, 0, IdEquipamento, Referencia, CRO, CRZ, 0, blnForcaGerar, true);

            if (blnSolicitouProcessamento)
            {
                try
                {
                    // Keeps this request on the requested file and applies the caller's choice on
                    // empty output before generation starts.
                    m_objArquivoAtual.PermiteTrocarArquivo = false;
                    m_objArquivoAtual.PermiteGerarVazio = blnPermiteVazio;

                    // The local reference is used for the ID read and the finalization, so both
                    // act on the same object the generation received.
                    var objArquivo = m_objArquivoAtual;

                    strProcedimento = "gerar um arquivo";
                    var contextoProc = (Tipo == 1 ? eTipoArquivo.EspecificoRZ : eTipoArquivo.EspecificoEM);
                    m_ContextoProc = contextoProc;
                    m_AcaoAtual = eAcaoAtual.GerandoArquivo;
                    blnProcessamento = GerarUmArquivoInterno(m_objArquivoAtual, null);
                    intIDArquivo = objArquivo.ID_BLOCOX;
                    // When GerarUmArquivoInterno returns false, AcaoAtual stays GerandoArquivo;
                    // FinalizarSolicitacaoProc runs either way.
                    if (blnProcessamento == true)
                    {
                        m_AcaoAtual = eAcaoAtual.ProcessandoArquivo;
                    }
                    FinalizarSolicitacaoProc(objArquivo, contextoProc);
                    m_SituacaoUltArquivo = objArquivo.SITUACAO;
                }
                catch (Exception e)
                {
                    // Prefixes the step name when one was set. The message is logged and listed,
                    // and the method still returns whatever ID was captured before the failure.
                    var strMsg = (strProcedimento.Length > 0 ? "Erro ao " + strProcedimento + ". " + e.Message : e.Message);
                    m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.GerarArqErro, strMsg, 0);
                    ListMessage(strMsg);
                }
                // Sits outside the try, so the timer flag is re-enabled even after an exception,
                // but only when SolicitarInterrupcao granted the request.
                m_blnPodeProcTimer = true; /*Reabilitar Thread NormalOperation*/
            }

            return intIDArquivo;
        }


        /// <summary>
        /// Utilizado apenas por código COM.
        /// Gera o próximo arquivo pendente do tipo.
        /// </summary>
        /// <param name="Tipo">1 - REDUÇÃO Z, 2 - ESTOQUE MENSAL</param>
        public bool GerarArquivos(int Tipo)
        {
            string strProcedimento = "";
            bool blnRetorno = false;
            bool blnSolicitouProcessamento = false;
            bool blnProcessamento = false;
            eTipoArquivo contextoProc;

            if (_dadosAcesso == null)
            {
                var strMsg = "Bloco X não iniciado.";
                m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.GerarArqErro, strMsg, 0);
                ListMessage(strMsg);
                return blnRetorno;
            }

            if (Tipo != 1 && Tipo != 2)
            {
                var strMsg = "Parâmetro Tipo (" + Tipo + ") com conteúdo inválido.";
                m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.GerarArqErro, strMsg, 0);
                ListMessage(strMsg);
                return blnRetorno;
            }

            if (_dadosAcesso.intTipoArquivo != 0 && _dadosAcesso.intTipoArquivo != Tipo)
            {
                var strMsg = "Parâmetro Tipo (" + Tipo + ") com conteúdo inválido para o contexto (" + _dadosAcesso.intTipoArquivo + ").";
                m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.GerarArqErro, strMsg, 0);
                ListMessage(strMsg);
                return blnRetorno;
            }

            try
            {
                strProcedimento = "verificar pendências";

                // Uses the type-only contexts (SohRZ, SohEM), so VerificarPendencias picks the
                // next pending file of that type instead of a given one.
                contextoProc = (Tipo == 1 ? eTipoArquivo.SohRZ : eTipoArquivo.SohEM);
                blnSolicitouProcessamento = SolicitarInterrupcao(contextoProc, 0, "", DateTime.Now, 0, 0, 0, false, true);
                if (blnSolicitouProcessamento == true)
                {
                    // Cleared so the null check after VerificarPendencias shows whether it
                    // selected a file.
                    m_objArquivoAtual = null;

                    VerificarPendencias(false, contextoProc, true);

                    if (m_objArquivoAtual != null)
                    {
                        var objArquivo = m_objArquivoAtual;

                        m_ContextoProc = contextoProc;
                        m_AcaoAtual = eAcaoAtual.GerandoArquivo;
                        blnProcessamento = GerarUmArquivoInterno(m_objArquivoAtual, null);
                        // Unlike GerarUmArquivo, this moves to ProcessandoArquivo whatever
                        // GerarUmArquivoInterno returned.
                        m_AcaoAtual = eAcaoAtual.ProcessandoArquivo;
                        FinalizarSolicitacaoProc(objArquivo, contextoProc);
                        blnRetorno = true;
                    }
                    else
                    {
                        ListMessage("Não existem arquivos de " + ((Tipo == 1) ? "Redução Z" : "Estoque Mensal") + " pendentes ou em condições de serem gerados.");
                        blnRetorno = true;
                    }
                }
            }
            catch (Exception e)
            {
                var strMsg = (strProcedimento.Length > 0 ? "Erro ao " + strProcedimento + ". " + e.Message : e.Message);
                m_objLog.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.GerarArqErro, strMsg, 0);
                ListMessage(strMsg);
            }
            // Unlike GerarUmArquivo, the timer flag is set here even when SolicitarInterrupcao
            // refused the request.
            m_blnPodeProcTimer = true; /*Reabilitar Thread NormalOperation*/

            return blnRetorno;
        }

        /// <summary>
        /// Builds the service parameters, then lets ObterContextoOperacao decide the context.
        /// Message settings are loaded from the database only in the Normal context; other contexts
        /// get the built-in defaults. Only IOException is caught, so database or other errors reach
        /// the caller.
        /// </summary>
        public void AtualizarParametros(bool CriarPendencias)
        {
            string strProcedimento = "carregar configurações";

            if (m_objParamSvrBXdto == null)
                m_objParamSvrBXdto = new ParametrosServicoBlocoXdto();

            // Any environment other than production maps to Contingencia.
            m_objParamSvrBXdto.TipoAmbiente = (ETipo == TipoAmbiente.eTAProducao ? TipoAmbienteBlocoX.Producao : TipoAmbienteBlocoX.Contingencia);

            if (m_objParamSvrBXdto.TipoAmbiente == TipoAmbienteBlocoX.Contingencia)
                m_objParamSvrBXdto.ECodigoRetorno = this.ECodigoRetorno;

            try
            {
                GetTable objGetTable = new GetTable(_dadosAcesso);

                strProcedimento = "carregar configurações de URLs, CNPJ e certificado digital";
                string strSQL = "SELECT CONFIG_BLOCOX.URL_ENVIO, CONFIG_BLOCOX.URL_CONSULTA, CLIFOR.CGC_CPF, " +
                                "       CLIFOR.UF, DBO.FX_LJ_OBTER_ECNPJ_A1(@CodigoFilial) AS CERT_SUBJECT " +
                                " FROM DBO.LOJAS_VAREJO (NOLOCK) LOJA " +
                                " INNER JOIN DBO.CADASTRO_CLI_FOR(NOLOCK) CLIFOR " +
                                " ON LOJA.FILIAL = CLIFOR.NOME_CLIFOR " +
                                " INNER JOIN DBO.LX_CONFIG_BLOCOX CONFIG_BLOCOX " +
                                " ON CONFIG_BLOCOX.UF = CLIFOR.UF " +
                                " WHERE LOJA.CODIGO_FILIAL = @CodigoFilial AND CONFIG_BLOCOX.INATIVO = 0 ";

                SqlCommand objCmd = new SqlCommand(strSQL, _dadosAcesso.objCnx);
                objCmd.Parameters.AddWithValue("@CodigoFilial", _dadosAcesso.strCodigoFilial);
                SqlDataReader objDt = objCmd.ExecuteReader();
                // Each row returned for the branch's UF is passed to Completar, so every active
                // configuration row for that UF is applied in turn.
                while (objDt.Read())
                {
                    m_objParamSvrBXdto.Completar(objDt);
                }
                objDt.Close();


                // A non-empty CertSubject set by the caller replaces the subject the query
                // returned.
                if (CertSubject.Length > 0)
                    m_objParamSvrBXdto.CertSubject = CertSubject;

                ObterContextoOperacao(CriarPendencias);

                if (m_ContextoOperacao == eContextoOperacao.Normal)
                {
                    strProcedimento = "configurações de mensagens";

                    // A null UF becomes empty, and single quotes are doubled so the value fits
                    // inside the SQL string literal of the function calls below.
                    string strUF = (m_objParamSvrBXdto.UF ?? "").Replace("'", "''");
                    
                    // The second argument selects the setting: 1 is the success message, 2 the
                    // pending-message rows, 3 the QTDE day count. The third argument selects RZ or
                    // EM.
                    strSQL = "SELECT * FROM DBO.FX_LJ_OBTER_CONFIG_BLOCOX_MENSAGEM('" + strUF + "', 1, 'RZ')";

                    List<object> lstRetorno = objGetTable.LoadSelect(strSQL, -1);
                    // With no configured row, a built-in success message is used whose
                    // angle-bracket tags are left in the text.
                    if (lstRetorno.Count() == 0)
                        m_strMensagemSucessoRZ = @"Arquivo com Informações da Redução Z do PAF-ECF transmitido com sucesso." + "\n" +
                                                 @"Data: <rzdata>, CRO: <rzcro>, CRZ: <crz>.";
                    else
                        m_strMensagemSucessoRZ = ((dynamic)lstRetorno[0]).MENSAGEM;

                    strSQL = "SELECT * FROM DBO.FX_LJ_OBTER_CONFIG_BLOCOX_MENSAGEM('" + strUF + "', 2, 'RZ')";

                    // An empty result is kept as an empty list and only reported, not replaced by
                    // defaults.
                    m_lstMsgPendenciaRZ = objGetTable.LoadSelect(strSQL, -1);
                    if (m_lstMsgPendenciaRZ.Count() == 0)
                    {
                        ListMessage("Não encontrou informações sobre mensagens de pendência de Redução Z.");
                    }

                    strSQL = "SELECT * FROM DBO.FX_LJ_OBTER_CONFIG_BLOCOX_MENSAGEM('" + strUF + "', 3, 'RZ')";

                    lstRetorno = objGetTable.LoadSelect(strSQL, -1);
                    if (lstRetorno.Count() == 0)
                        m_intDiasRZNaoPendencia = 0;
                    else
                        m_intDiasRZNaoPendencia = ((dynamic)lstRetorno[0]).QTDE;

                    strSQL = "SELECT * FROM DBO.FX_LJ_OBTER_CONFIG_BLOCOX_MENSAGEM('" + strUF + "', 1, 'EM')";

                    lstRetorno = objGetTable.LoadSelect(strSQL, -1);
                    if (lstRetorno.Count() == 0)
                        m_strMensagemSucessoEM = @"Arquivo com Informações do Estoque Mensal do Estabelecimento transmitido com sucesso." + "\n" +
                                                  @"Período: <emperiodo>.";
                    else
                        m_strMensagemSucessoEM = ((dynamic)lstRetorno[0]).MENSAGEM;

                    strSQL = "SELECT * FROM DBO.FX_LJ_OBTER_CONFIG_BLOCOX_MENSAGEM('" + strUF + "', 2, 'EM')";
                    m_lstMsgPendenciaEM = objGetTable.LoadSelect(strSQL, -1);
                    if (m_lstMsgPendenciaEM.Count() == 0)
                    {
                        ListMessage("Não encontrou informações sobre mensagens de pendência de Estoque Mensal.");
                    }

                    strSQL = "SELECT * FROM DBO.FX_LJ_OBTER_CONFIG_BLOCOX_MENSAGEM('" + strUF + "', 3, 'EM')";

                    lstRetorno = objGetTable.LoadSelect(strSQL, -1);
                    if (lstRetorno.Count() == 0)
                        m_intDiasEMNaoPendencia = 0;
                    else
                        m_intDiasEMNaoPendencia = ((dynamic)lstRetorno[0]).QTDE;
                }
                else
                {
                    // Outside the Normal context the success messages and day counts reset to
                    // built-in values, while the pending-message lists keep whatever they held
                    // before.
                    m_strMensagemSucessoRZ = @"Arquivo com Informações da Redução Z do PAF-ECF transmitido com sucesso." + "\n" +
                                                 @"Data: <rzdata>, CRO: <rzcro>, CRZ: <crz>.";
                    m_intDiasRZNaoPendencia = 0;

                    m_strMensagemSucessoEM = @"Arquivo com Informações do Estoque Mensal do Estabelecimento transmitido com sucesso." + "\n" +
                                                  @"Período: <emperiodo>.";
                    m_intDiasEMNaoPendencia = 0;
                }
            }
            catch (System.IO.IOException e)
            {
                var strMsg = "Não foi possível " + strProcedimento + ". " + e.Message;
                ListMessage(strMsg);
            }
        }

        /// <summary>
        /// Chamado pelo VB6 no ROUTINE
        /// </summary>
        public void EncerrarBlocoX()
        {
            aTimer.Enabled = false;
            m_AcaoAtual = eAcaoAtual.EncerrandoBlocoX;
            m_ContextoArq = eTipoArquivo.Nenhum;
            _dadosAcesso.objCnx.Close();
        }
        #endregion
    }
}
