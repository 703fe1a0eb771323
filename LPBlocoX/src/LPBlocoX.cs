using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Beltaro.BlocoX;
using Beltaro.BlocoX.Transmissao;
using Beltaro.BlocoX.Transmissao.PriviNia;

namespace BlocoX
{
    public partial class LPBlocoX : Form
    {
        /// <summary>
        /// Keys of BX.cfg. Each line is a key immediately followed by its value and ended by
        /// cstCRLF, so a value cannot contain CRLF.
        /// </summary>
        public const string cstServidor = "[SERVIDOR]";
        public const string cstBD = "[BD]";
        public const string cstUsuario = "[USUARIO]";
        public const string cstSenha = "[SENHA]";
        public const string cstAW = "[AW]";
        public const string cstConString = "[CONSTR]";
        public const string cstCertSubject = "[CERTSUB]";
        public const string cstCodigoFilial = "[CODIGOFILIAL]";
        public const string cstDataIniBX = "[DATAINIBX]";
        public const string cstCertDb = "[CERTDB]";

        public const string cstCRLF = "\r\n";

        public struct sInfoConexao
        {
            public string Servidor;
            public string BD;
            public string Usuario;
            public string Senha;
            public bool AW;
            public string ConnectionString;
            public SqlConnection objCon;
        }
        public struct sConfigFile
        {
            public LPBlocoX.sInfoConexao InfoCon;
            public string CertSubject;
            public string CodigoFilial;
            public string CodigoFilialOld;
            public string CnpjFilial;
            public DateTime DataIniBX;
            public bool DataIniBXValida;
            public bool CertDb;

            /// <summary>
            /// Returns the text between the first occurrence of Campo and the next CRLF, or up to
            /// the end of the file when no CRLF follows. Returns "" when Campo is absent. With
            /// "[BD]Loja01\r\n[AW]True" and Campo "[AW]", the result is "True". The search covers
            /// the whole file, so a key that also appears inside an earlier value is matched there
            /// first.
            /// </summary>
            private string ObterConteudoCampo(string Campo, string ConteudoArquivo)
            {
                string Ret = "";
                int i0 = ConteudoArquivo.IndexOf(Campo);
                int i1;
                string aux;
                string sConteudo;

                if (i0 >= 0)
                {
                    sConteudo = ConteudoArquivo.Substring(i0);
                    i1 = sConteudo.IndexOf(cstCRLF);
                    if (i1 > 0)
                    {
                        aux = sConteudo.Substring(Campo.Length, i1 - Campo.Length);
                    }
                    else
                    {
                        aux = sConteudo.Substring(Campo.Length);
                    }

                    Ret = aux;
                }

                return Ret;
            }
            /// <summary>
            /// Without BX.cfg nothing changes, and the constructor defaults remain, including
            /// DataIniBX 2018-03-01 marked as valid.
            /// </summary>
            public void Ler()
            {
                string NomeArq = Application.StartupPath + "\\BX.cfg";
                if (File.Exists(NomeArq))
                {
                    string sConteudo = File.ReadAllText(NomeArq);
                    string aux;

                    this.InfoCon.Servidor = ObterConteudoCampo(LPBlocoX.cstServidor, sConteudo);
                    this.InfoCon.BD = ObterConteudoCampo(LPBlocoX.cstBD, sConteudo);
                    this.InfoCon.Usuario = ObterConteudoCampo(LPBlocoX.cstUsuario, sConteudo);
                    this.InfoCon.Senha = ObterConteudoCampo(LPBlocoX.cstSenha, sConteudo);
                    aux = ObterConteudoCampo(LPBlocoX.cstAW, sConteudo);
                    this.InfoCon.AW = (aux.ToLower() == "true");
                    this.InfoCon.ConnectionString = ObterConteudoCampo(LPBlocoX.cstConString, sConteudo);
                    this.CertSubject = ObterConteudoCampo(LPBlocoX.cstCertSubject, sConteudo);
                    this.CodigoFilial = ObterConteudoCampo(LPBlocoX.cstCodigoFilial, sConteudo);

                    this.CertDb = false;
                    aux = ObterConteudoCampo(LPBlocoX.cstCertDb, sConteudo);
                    this.CertDb = aux.ToLower() == "true";

                    aux = ObterConteudoCampo(LPBlocoX.cstDataIniBX, sConteudo);
                 
                    this.InfoCon.objCon = SqlUtil.RetornarConexaoDb(InfoCon);

                    // Only an exact eight-character yyyyMMdd value replaces DataIniBX; any other
                    // length keeps the current date. Non-digits make Convert.ToInt32 throw
                    // FormatException. An impossible date such as 20180230 makes the DateTime
                    // constructor throw ArgumentOutOfRangeException.
                    if (aux.Length == 8)
                    {
                        this.DataIniBX = new DateTime(
                            Convert.ToInt32(aux.Substring(0, 4)),
                            Convert.ToInt32(aux.Substring(4, 2)),
                            Convert.ToInt32(aux.Substring(6, 2)));
                        this.DataIniBXValida = true;
                    }
                }
            }
            /// <summary>
            /// Rewrites BX.cfg from scratch, so a key not emitted here does not stay in the file.
            /// The connection block is written only when Servidor is non-empty. CertSubject must
            /// not be null, because its Length is read.
            /// </summary>
            public void Gravar()
            {
                string NomeArq = Application.StartupPath + "\\BX.cfg";
                string Conteudo = "";

                if (this.InfoCon.Servidor.Length > 0)
                {
                    Conteudo = Conteudo + LPBlocoX.cstServidor + this.InfoCon.Servidor + LPBlocoX.cstCRLF;
                    Conteudo = Conteudo + LPBlocoX.cstBD + this.InfoCon.BD + LPBlocoX.cstCRLF;
                    Conteudo = Conteudo + LPBlocoX.cstUsuario + this.InfoCon.Usuario + LPBlocoX.cstCRLF;
                    Conteudo = Conteudo + LPBlocoX.cstSenha + this.InfoCon.Senha + LPBlocoX.cstCRLF;
                    Conteudo = Conteudo + LPBlocoX.cstAW + (this.InfoCon.AW).ToString() + LPBlocoX.cstCRLF;
                    Conteudo = Conteudo + LPBlocoX.cstConString + this.InfoCon.ConnectionString + LPBlocoX.cstCRLF;
                }

                if (this.CertSubject.Length > 0)
                    Conteudo = Conteudo + LPBlocoX.cstCertSubject + this.CertSubject + LPBlocoX.cstCRLF;


                // CertDb is always written, as "True" or "False"; Ler compares it
                // case-insensitively with "true".
                Conteudo = Conteudo + LPBlocoX.cstCertDb + this.CertDb.ToString() + LPBlocoX.cstCRLF;

                // The last field has no trailing CRLF; ObterConteudoCampo then reads it up to the
                // end of the file. The branch code, when there is one, follows the date on a line
                // of its own.
                if (this.DataIniBXValida)
                    Conteudo = Conteudo + LPBlocoX.cstDataIniBX + this.DataIniBX.ToString("yyyyMMdd");

                if (this.CodigoFilial.Length > 0)
                    Conteudo = Conteudo + LPBlocoX.cstCRLF + LPBlocoX.cstCodigoFilial + this.CodigoFilial;

                // Conteudo always holds at least the CertDb line at this point, so the file is
                // always written.
                if (Conteudo.Length > 0)
                    File.WriteAllText(NomeArq, Conteudo);
            }
        }
        /// <summary>
        /// Holds the pending item chosen by BuscarPendencias plus the counts. TipoArquivo is "RZ" or
        /// "EM" and must match m_TipoArquivo before processing is allowed.
        /// </summary>
        public struct sInfoPendencia
        {
            public int QtdePendente;
            public int QtdeECF;
            public int Situacao;
            public DateTime DataMes;
            public int CRO;
            public int CRZ;
            public string IdECF;
            public string TipoArquivo;
        }

        /// <summary>
        /// The default start date matches the designer value of dateTimePickerIniBX; Ler may
        /// replace it.
        /// </summary>
        public LPBlocoX()
        {
            InitializeComponent();

            m_CertSubject = "";
            m_InfoConexao.Servidor = "";
            m_InfoConexao.BD = "";
            m_InfoConexao.Usuario = "";
            m_InfoConexao.Senha = "";
            m_InfoConexao.AW = false;
            m_InfoConexao.ConnectionString = "";

            // sInfoConexao is a struct, so this copies its fields. m_ConfigFile.InfoCon does not
            // follow later changes to m_InfoConexao until it is reassigned, while objCon stays
            // shared by reference.
            m_ConfigFile.InfoCon = m_InfoConexao;
            m_ConfigFile.CertSubject = m_CertSubject;
            m_ConfigFile.DataIniBXValida = true;
            m_ConfigFile.DataIniBX = new DateTime(2018, 3, 1);
            m_ConfigFile.CodigoFilial = "";
            // Nothing looked up yet: closing the window validates the branch code, which must not
            // query the connection that only ObterInformacoesLoja opens.
            m_ConfigFile.CodigoFilialOld = "";

            m_InfoPend.IdECF = "";
            m_AmbienteProducao = true;
        }

        #region PROCESSO AUTO

        /// <summary>
        /// Cast from the library's AcaoAtual, so these numbers must stay equal to the ones it
        /// reports. Values with no case in the loops only blank the status text.
        /// </summary>
        private enum eAcaoAtual
        {
            BlocoXNaoIniciado = 0,
            IniciandoBlocoX = 1,
            StandBy = 2,
            GerandoArquivo = 3,
            AssinandoArquivo= 4,
            TransmitindoArquivo = 5,
            ConsultandoArquivo = 6,
            VerificandoPendencias = 7,
            ProcessandoArquivo =8,
        }

        public bool ProcessoAutoLigado { get; set; }

        /// <summary>
        /// Busy wait that keeps the window responsive through Application.DoEvents. This is what
        /// lets the Interromper buttons clear m_ContinuarProcessamento while a processing loop
        /// runs. Time is counted in whole seconds (Ticks / TicksPerSecond), so Aguardar(1) returns at
        /// the next second boundary: starting at 12.9 s it ends at 13.0 s, after only 0.1 s.
        /// </summary>
        private void Aguardar(int Segundos)
        {
            long Start = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
            long Fim;

            do
            {
                Application.DoEvents();
                Fim = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
            } while (Fim - Start < Segundos);

            return;
        }
        /// <summary>
        /// Hands the whole queue of the selected type to the library and polls it once per second.
        /// Polling stops when the queue empties, when a message contains "REJEITADO", or when
        /// processing is interrupted. The returned value reflects only whether IniciarBlocoX
        /// succeeded.
        /// </summary>
        private bool ProcessarArquivosBlocoX()
        {
            bool Sucesso = false;
            LPBlocoX.eAcaoAtual StatusAtual = eAcaoAtual.StandBy;
            string StatusBase, sInfoAcao;

            // Runs at most once per program run, because m_BloquearResolverTodas is never cleared.
            // QtdePendente is also zero before the first search, since only BuscarPendencias fills it.
            // The type checks refuse to run when pendings were searched for one type and the user
            // then switched to the other.
            if (this.m_BloquearResolverTodas)
            {
                MessageBox.Show("Não é permitido executar essa função duas vezes.\nSaia do programa e entre novamente para executar.");
                return Sucesso;
            }
            else if (m_InfoPend.QtdePendente == 0)
            {
                MessageBox.Show("Não há pendência a tratar ou a função 'Buscar Pendências' não foi executada.");
                return Sucesso;
            }
            else if (m_InfoPend.TipoArquivo == "RZ" && m_TipoArquivo == 2)
            {
                MessageBox.Show("Consulte as pendências de Estoque Mensal antes de resolvê-las.");
                return Sucesso;
            }
            else if (m_InfoPend.TipoArquivo == "EM" && m_TipoArquivo == 1)
            {
                MessageBox.Show("Consulte as pendências de Redução Z antes de resolvê-las.");
                return Sucesso;
            }
                


            // Set before starting, so a second click during the DoEvents-driven loop hits the
            // guard above.
            this.m_BloquearResolverTodas = true;

            StatusBase = "Início: " + DateTime.Now.ToString();
            sInfoAcao = StatusBase + "\n";

            Beltaro.BlocoX.Main objLX = new Beltaro.BlocoX.Main { UsaCertDb = this.bUsaCertDb, CertSubject = m_CertSubject, ETipo = m_AmbienteProducao ? TipoAmbiente.eTAProducao : TipoAmbiente.eTAHomologacao, ValidarAntesTransmitir = this.cbUsarWSDeValidacao.Checked };
            // Passes an empty equipment id and true as the last argument. The single-file path
            // passes the pending equipment and false instead.
            Sucesso = objLX.IniciarBlocoX(this.m_InfoConexao.AW, this.m_InfoConexao.Usuario, this.m_InfoConexao.Senha,
                                    this.m_InfoConexao.Servidor, this.m_InfoConexao.BD, Application.StartupPath,
                                    this.m_ConfigFile.CodigoFilial, "001", "", "7.6", "<NUMERO_CREDENCIAMENTO>",
                                    this.m_ConfigFile.DataIniBX, this.m_TipoArquivo, -1, true);

            if (Sucesso)
            {
                bool Executar = true;
                string sMsgPdv = "";
                string sAux = "";

                this.m_ContinuarProcessamento = true;
                while (Executar && this.m_ContinuarProcessamento)
                {
                    StatusAtual = (LPBlocoX.eAcaoAtual)objLX.AcaoAtual;
                    switch (StatusAtual)
                    {
                        case eAcaoAtual.GerandoArquivo:
                        sAux = "Gerando arquivo...";
                        break;
                        case eAcaoAtual.AssinandoArquivo:
                        sAux = "Assinando arquivo...";
                        break;
                        case eAcaoAtual.TransmitindoArquivo:
                        sAux = "Transmitindo arquivo...";
                        break;
                        case eAcaoAtual.ConsultandoArquivo:
                        sAux = "Aguardando retorno da SEFAZ...";
                        break;
                        default:
                        sAux = "";
                        break;
                    }
                    if (sAux.Length > 0)
                    {
                        this.labelAcao.Text = StatusBase + String.Format("[Pendências={0}] {1}", objLX.QtdeArquivosFilaProcessamento.ToString(), sAux);
                        this.Refresh();
                    }

                    sMsgPdv = objLX.MessagePdv();

                    if (sMsgPdv.Length > 0)
                    {
                        // A rejection ends the whole batch, even when more files remain queued.
                        if (sMsgPdv.ToUpper().Contains("REJEITADO"))
                            Executar = false;

                        // The newest message goes on top of the log.
                        sInfoAcao = sMsgPdv + "\n" + sInfoAcao;
                        this.richTextBoxResult.Text = sInfoAcao;
                        this.Refresh();
                    }
                    else
                        Executar = objLX.QtdeArquivosFilaProcessamento > 0;
                    

                    Aguardar(1);
                }
            }
            this.m_ContinuarProcessamento = false;
            this.richTextBoxResult.Text = "Fim: " + DateTime.Now.ToString() + "\n" + sInfoAcao;
            // Called whether or not IniciarBlocoX succeeded.
            objLX.EncerrarBlocoX();
            objLX = null;
            GC.Collect();

            // Refreshes m_InfoPend so the next guard check and the pending panel reflect what was
            // just sent.
            this.BuscarPendencias();

            this.labelAcao.Text = "";
            this.Refresh();

            return Sucesso;
        }
        /// <summary>
        /// Generates, signs and sends only the item loaded by BuscarPendencias (DataMes, CRZ, CRO,
        /// IdECF), then waits for its final state. Unlike the batch method, it has no once-per-run
        /// lock. Returns true only when the control table shows the approved situation, or when no
        /// control row exists for the file id.
        /// </summary>
        private bool ProcessaUmArquivoBlocoX()
        {
            bool Sucesso = false;
            string sMensagem = "";
            LPBlocoX.eAcaoAtual StatusAtual = eAcaoAtual.StandBy;
            int IdBlocoXRetorno = 0, IdBlocoXAtual = 0, SituacaoBlocoX = 0, SituacaoBlocoXAtual = 0;
            bool FRegerar = cbFRegerar.Checked;
            bool AceitarEstoqueVazio = false;

            if (this.m_InfoPend.QtdePendente == 0)
            {
                MessageBox.Show("Não há pendência a tratar.");

                return Sucesso;
            }
            else if (m_InfoPend.TipoArquivo == "RZ" && m_TipoArquivo == 2)
            {
                MessageBox.Show("Consulte as pendências de Estoque Mensal antes de resolvê-la.");
                return Sucesso;
            }
            else if (m_InfoPend.TipoArquivo == "EM" && m_TipoArquivo == 1)
            {
                MessageBox.Show("Consulte as pendências de Redução Z antes de resolvê-la.");
                return Sucesso;
            }

                

            string StatusBase = "Início: " + DateTime.Now.ToString();
            string sInfoAcao = StatusBase + "\n";
            this.labelAcao.Text = StatusBase + " - Iniciando o processo do Bloco X...";
            this.Refresh();

            Beltaro.BlocoX.Main objLX = new Beltaro.BlocoX.Main { UsaCertDb = this.bUsaCertDb, Info = "<INFO_CHAVE>", CertSubject = m_CertSubject, ETipo = m_AmbienteProducao ? TipoAmbiente.eTAProducao : TipoAmbiente.eTAHomologacao, ValidarAntesTransmitir = cbUsarWSDeValidacao.Checked };
            Sucesso = objLX.IniciarBlocoX(this.m_InfoConexao.AW, this.m_InfoConexao.Usuario, this.m_InfoConexao.Senha,
                                    this.m_InfoConexao.Servidor, this.m_InfoConexao.BD, Application.StartupPath,
                                    this.m_ConfigFile.CodigoFilial, "001", this.m_InfoPend.IdECF, "7.6", "<NUMERO_CREDENCIAMENTO>",
                                    this.m_ConfigFile.DataIniBX, this.m_TipoArquivo, -1, false);

            if (Sucesso)
            {
                // Acceptance of an empty stock applies only to monthly stock files; it stays false
                // for RZ.
                if(m_TipoArquivo == 2)
                    AceitarEstoqueVazio = this.cbEstoqueVazio.Checked;

                string sAux = "";

                this.labelAcao.Text = StatusBase + " - Gerando e transmitindo arquivo...";
                this.Refresh();
                // A return of zero or less means no file id, which skips both wait loops.
                IdBlocoXRetorno = objLX.GerarUmArquivo(this.m_TipoArquivo, this.m_InfoPend.DataMes, this.m_InfoPend.CRZ, this.m_InfoPend.CRO, this.m_InfoPend.IdECF, FRegerar, AceitarEstoqueVazio);
                IdBlocoXAtual = objLX.IdArquivoAtual;
                SituacaoBlocoX = objLX.SituacaoUltArquivo;
                
                this.m_ContinuarProcessamento = true;
                // Waits while the library is still on this same file and the file is neither in
                // error nor approved. A change in IdArquivoAtual means the library moved to another
                // file, which also ends the wait.
                while (IdBlocoXRetorno > 0 && SituacaoBlocoX != (int)SqlUtil.enumBlocoXSituacao.btErro && SituacaoBlocoX != (int)SqlUtil.enumBlocoXSituacao.btTransmitidoAprovado && IdBlocoXAtual == IdBlocoXRetorno && this.m_ContinuarProcessamento)
                {
                    StatusAtual = (LPBlocoX.eAcaoAtual)objLX.AcaoAtual;
                    switch (StatusAtual)
                    {
                        case eAcaoAtual.GerandoArquivo:
                        sAux = "Gerando arquivo...";
                        break;
                        case eAcaoAtual.AssinandoArquivo:
                        sAux = "Assinando arquivo...";
                        break;
                        case eAcaoAtual.TransmitindoArquivo:
                        sAux = "Transmitindo arquivo...";
                        break;
                        case eAcaoAtual.ConsultandoArquivo:
                        sAux = "Aguardando retorno da SEFAZ...";
                        break;
                        default:
                        sAux = "";
                        break;
                    }

                    if (sAux.Length > 0)
                    { 
                        this.labelAcao.Text = StatusBase + " - " + sAux;
                        this.Refresh();
                    }

                    SituacaoBlocoX = objLX.SituacaoUltArquivo;
                    IdBlocoXAtual = objLX.IdArquivoAtual;

                    Aguardar(1);
                }

                sMensagem = objLX.MessagePdv();
            }
            else
            {
                sMensagem = objLX.MessagePdv();
                sInfoAcao = sInfoAcao + "Erro ao iniciar Processo do Bloco X.\n";
            }

            // Drains every queued message into the log, not just the first.
            while (sMensagem.Length > 0)
            {
                sInfoAcao = sInfoAcao + sMensagem + "\n";
                sMensagem = objLX.MessagePdv();
            }
             
            // SituacaoBlocoXAtual starts at 0. This loop runs while the situation stored in the
            // control table is behind the last one the library reported, and it rechecks once per
            // second.
            while (IdBlocoXRetorno > 0 && SituacaoBlocoX > SituacaoBlocoXAtual && this.m_ContinuarProcessamento)
            {
                Aguardar(1);

                this.labelAcao.Text = StatusBase + " - Consultando situação final do arquivo...";
                this.Refresh();

                string sSqlCmd = "SELECT ID_EQUIPAMENTO, CRO, CRZ, DATA_MES, TIPO_ARQUIVO, SITUACAO, ISNULL(CAST(COD_RET_SEFAZ AS VARCHAR), '') AS COD_RET_SEFAZ, ISNULL(MSG_RET_SEFAZ, '') AS MSG_RET_SEFAZ, ISNULL(RECIBO, '') AS RECIBO "
                    + "FROM LJ_BLOCOX_CONTROLE_GERA_XML "
                    + "WHERE CODIGO_FILIAL = @pCodigoFilial "
                    + "AND ID_BLOCOX = " + IdBlocoXRetorno.ToString();

                using (SqlCommand objCmdAux = new SqlCommand(sSqlCmd, this.m_InfoConexao.objCon))
                {
                    objCmdAux.CommandType = CommandType.Text;
                    objCmdAux.Parameters.AddWithValue("@pCodigoFilial", this.m_ConfigFile.CodigoFilial ?? "");
                    SqlDataReader PdvDataReader = objCmdAux.ExecuteReader();

                    PdvDataReader.Read();

                    if (PdvDataReader.HasRows)
                    {

                        // A stored situation equal to or higher than the reported one ends the
                        // loop. A lower one means the table has not caught up yet, and the next
                        // pass reads it again.
                        SituacaoBlocoXAtual = PdvDataReader.GetInt32(PdvDataReader.GetOrdinal("SITUACAO"));
                        if (SituacaoBlocoX <= SituacaoBlocoXAtual)
                        {
                            sInfoAcao = sInfoAcao + "TIPO: " + PdvDataReader.GetString(PdvDataReader.GetOrdinal("TIPO_ARQUIVO")) + "\n";
                            sInfoAcao = sInfoAcao + "DATA: " + PdvDataReader.GetDateTime(PdvDataReader.GetOrdinal("DATA_MES")) + "\n";

                            // Equipment, CRO and CRZ apply only to Z reduction files. CRO and CRZ
                            // are read with GetInt16, so those columns must be smallint.
                            if (this.m_TipoArquivo == 1)
                            {
                                sInfoAcao = sInfoAcao + "ECF: " + PdvDataReader.GetString(PdvDataReader.GetOrdinal("ID_EQUIPAMENTO")) + "\n";
                                sInfoAcao = sInfoAcao + "CRO: " + PdvDataReader.GetInt16(PdvDataReader.GetOrdinal("CRO")) + "\n";
                                sInfoAcao = sInfoAcao + "CRZ: " + PdvDataReader.GetInt16(PdvDataReader.GetOrdinal("CRZ")) + "\n";
                            }

                            sInfoAcao = sInfoAcao + "SITUACAO: " + PdvDataReader.GetInt32(PdvDataReader.GetOrdinal("SITUACAO")) + "\n";
                            sInfoAcao = sInfoAcao + "COD SEFAZ: " + PdvDataReader.GetString(PdvDataReader.GetOrdinal("COD_RET_SEFAZ")) + "\n";
                            sInfoAcao = sInfoAcao + "MSG SEFAZ: " + PdvDataReader.GetString(PdvDataReader.GetOrdinal("MSG_RET_SEFAZ")) + "\n";
                            sInfoAcao = sInfoAcao + "RECIBO: " + PdvDataReader.GetString(PdvDataReader.GetOrdinal("RECIBO")) + "\n";

                            Sucesso = PdvDataReader.GetInt32(PdvDataReader.GetOrdinal("SITUACAO")) == (int)SqlUtil.enumBlocoXSituacao.btTransmitidoAprovado;

                        }

                        PdvDataReader.Close();
                    }
                    else
                    {
                        // With no control row for this id, the loop ends and the call counts as a
                        // success.
                        SituacaoBlocoXAtual = SituacaoBlocoX;
                        Sucesso = true;
                        PdvDataReader.Close();
                    }
                }
                
            }
            this.m_ContinuarProcessamento = false;

            this.richTextBoxResult.Text = sInfoAcao + "Fim: " + DateTime.Now.ToString() + "\n";
            this.BuscarPendencias();

            this.labelAcao.Text = "";
            this.Refresh();
            objLX.EncerrarBlocoX();
            objLX = null;
            GC.Collect();

            return Sucesso;
        }   
        #endregion
        /// <summary>
        /// Only when BX.lnx exists and its whole content equals the key exactly does the program
        /// use homologation; a trailing newline or space keeps production. Without the file,
        /// m_AmbienteProducao keeps its current value.
        /// </summary>
        private void LerOutrasConfiguracoes()
        {
            string nomeArq = Application.StartupPath + "\\BX.lnx";

            if (File.Exists(nomeArq))
            {
                string conteudo = File.ReadAllText(nomeArq);
                
                if (conteudo == "<CHAVE_HOMOLOGACAO>")
                    m_AmbienteProducao = false;
                else
                    m_AmbienteProducao = true;
            }
        }
        /// <summary>
        /// Counts pending files of the selected type from DataIniBX on, and loads the oldest one
        /// into m_InfoPend for the Resolver methods. A file is pending when it has no row in
        /// LJ_BLOCOX_CONTROLE_GERA_XML or its row has SITUACAO other than 6. Depends on the
        /// connection opened in ObterInformacoesLoja.
        /// </summary>
        private void BuscarPendencias()
        {
            string sSqlCmd;
            this.labelAcao.Text = "Verificando pendêcias...";
            this.Refresh();

            if (m_TipoArquivo == 1)
            {
                // One Z reduction per distinct filial, equipment, CRO, CRZ and fiscal date, so
                // repeated fiscal rows are counted once. The start date goes in as yyyyMMdd, which
                // SQL Server reads the same under any language setting.
                sSqlCmd = "SELECT COUNT(*) QTDE_PENDENTE, COUNT(DISTINCT LCF.ID_EQUIPAMENTO) QTDE_ECF "
                    + "FROM (SELECT DISTINCT CODIGO_FILIAL, ID_EQUIPAMENTO, CONTADOR_REINICIO_OPERACAO, QTDE_REDUCOES_Z, DATA_FISCAL FROM LOJA_CONTROLE_FISCAL WHERE CODIGO_FILIAL = @pCodigoFilial AND DATA_FISCAL >= '" + this.m_ConfigFile.DataIniBX.ToString("yyyyMMdd") + "') LCF " 
                    + "LEFT JOIN LJ_BLOCOX_CONTROLE_GERA_XML BX ON LCF.CODIGO_FILIAL = BX.CODIGO_FILIAL AND LCF.DATA_FISCAL = BX.DATA_MES AND LCF.CONTADOR_REINICIO_OPERACAO = BX.CRO AND LCF.QTDE_REDUCOES_Z = BX.CRZ AND 'RZ' = BX.TIPO_ARQUIVO "
                    + "WHERE (BX.CODIGO_FILIAL IS NULL OR BX.SITUACAO <> 6) ";

            }
            else
            {
                // Builds the month-end dates from the month of DataIniBX up to, but not including,
                // today, and counts those without an accepted EM row; a month with no control row
                // counts as pending. Each pass goes back to the first of the current month, adds
                // two months and subtracts a day, so short months never shift the day: 2018-03-31
                // gives 2018-03-01, then 2018-05-01, then 2018-04-30. Starting at 2018-03-15 with
                // today 2018-06-10, the list is 03-31, 04-30 and 05-31. @CODIGO_FILIAL is CHAR(6),
                // so a longer filial code is cut to six characters.
                sSqlCmd = "DECLARE @DATA_INI_BX DATETIME, @CODIGO_FILIAL CHAR(6) "
                    + "SET @DATA_INI_BX = '" + this.m_ConfigFile.DataIniBX.ToString("yyyyMMdd") + "' "
                    + "SET @CODIGO_FILIAL = @pCodigoFilial "
                    + "DECLARE @MES_ATUAL DATE, @MES DATE, @ID_BX INT "
                    + "DECLARE @DATAS TABLE(MES DATE, SEQ INT IDENTITY) "
                    + "SET @MES_ATUAL = GETDATE() "
                    + "SET @MES = CAST(LEFT(CONVERT(VARCHAR, @DATA_INI_BX, 112), 6) + '01' AS DATE) "
                    + "SET @MES = DATEADD(DAY, -1, DATEADD(MONTH, 1, @MES)) "
                    + "WHILE @MES < @MES_ATUAL    "
                    + "BEGIN    "
                    + "    INSERT INTO @DATAS VALUES(@MES)    "
                    + "    SET @MES = CAST(LEFT(CONVERT(VARCHAR, @MES, 112), 6) + '01' AS DATE)    "
                    + "    SET @MES = DATEADD(DAY, -1, DATEADD(MONTH, 2, @MES))    "
                    + "END    "
                    + "SELECT COUNT(*) QTDE_PENDENTE, 0 QTDE_ECF "
                    + "FROM @DATAS D "
                    + "LEFT JOIN LJ_BLOCOX_CONTROLE_GERA_XML C "
                    + "ON D.MES = C.DATA_MES AND C.TIPO_ARQUIVO = 'EM' AND C.CODIGO_FILIAL = @CODIGO_FILIAL "
                    + "WHERE (C.CODIGO_FILIAL = @CODIGO_FILIAL OR C.CODIGO_FILIAL IS NULL) "
                    + "AND ISNULL(C.SITUACAO, 1) <> 6 ";
            }

            using (SqlCommand objCmdAux = new SqlCommand(sSqlCmd, this.m_InfoConexao.objCon))
            {
                objCmdAux.CommandType = CommandType.Text;
                objCmdAux.Parameters.AddWithValue("@pCodigoFilial", m_ConfigFile.CodigoFilial ?? "");
                SqlDataReader PdvDataReader = objCmdAux.ExecuteReader();

                // COUNT always returns exactly one row, so the read needs no HasRows check.
                PdvDataReader.Read();

                this.m_InfoPend.QtdeECF = PdvDataReader.GetInt32(PdvDataReader.GetOrdinal("QTDE_ECF"));
                this.m_InfoPend.QtdePendente = PdvDataReader.GetInt32(PdvDataReader.GetOrdinal("QTDE_PENDENTE"));
                // Recorded so the Resolver methods can refuse to run after the user switches type.
                this.m_InfoPend.TipoArquivo = m_TipoArquivo == 1 ? "RZ" : "EM";
                PdvDataReader.Close();
            }
            
            if (m_TipoArquivo == 1)
            {
                richTextBoxPend.Text = "Quantidade Redução Z não transmitidas: " + this.m_InfoPend.QtdePendente.ToString() + "\n";
                richTextBoxPend.Text = richTextBoxPend.Text + "Referentes a " + this.m_InfoPend.QtdeECF.ToString() + " ECFs.\n";
            }
            else
            {
                richTextBoxPend.Text = "Quantidade Estoque Mensal não transmitidos: " + this.m_InfoPend.QtdePendente.ToString() + "\n";
            }

            if (this.m_InfoPend.QtdePendente > 0)
            {
                if (m_TipoArquivo == 1)
                {
                    // Same filter as the count, ordered so the oldest Z reduction is taken first.
                    // SITUACAO is 0 when there is no control row.
                    sSqlCmd = "SELECT  TOP 1 LCF.CODIGO_FILIAL, LCF.ID_EQUIPAMENTO, LCF.CONTADOR_REINICIO_OPERACAO AS CRO, LCF.QTDE_REDUCOES_Z AS CRZ, DATA_FISCAL AS DATA_MES, 'RZ' AS TIPO_ARQUIVO, ISNULL(BX.SITUACAO, 0) AS SITUACAO "
                        + "FROM (SELECT DISTINCT CODIGO_FILIAL, ID_EQUIPAMENTO, CONTADOR_REINICIO_OPERACAO, QTDE_REDUCOES_Z, DATA_FISCAL FROM LOJA_CONTROLE_FISCAL WHERE CODIGO_FILIAL = @pCodigoFilial AND DATA_FISCAL >= '" + this.m_ConfigFile.DataIniBX.ToString("yyyyMMdd") + "') LCF "
                        + "LEFT JOIN LJ_BLOCOX_CONTROLE_GERA_XML BX ON LCF.CODIGO_FILIAL = BX.CODIGO_FILIAL AND LCF.DATA_FISCAL = BX.DATA_MES AND LCF.CONTADOR_REINICIO_OPERACAO = BX.CRO AND LCF.QTDE_REDUCOES_Z = BX.CRZ AND 'RZ' = BX.TIPO_ARQUIVO "
                        + "WHERE (BX.CODIGO_FILIAL IS NULL OR BX.SITUACAO <> 6) "
                        + "ORDER BY DATA_MES, CRO, CRZ, ID_EQUIPAMENTO ";
                }
                else
                {
                    // Uses the same month list as the count and takes the earliest pending month.
                    // The constant columns ('' and SMALLINT 0) give the row the same shape as the
                    // RZ query, so the GetString and GetInt16 reads below work for both types.
                    sSqlCmd = "DECLARE @DATA_INI_BX DATETIME, @CODIGO_FILIAL CHAR(6) "
                    + "SET @DATA_INI_BX = '" + this.m_ConfigFile.DataIniBX.ToString("yyyyMMdd") + "' "
                    + "SET @CODIGO_FILIAL = @pCodigoFilial "
                    + "DECLARE @MES_ATUAL DATE, @MES DATE, @ID_BX INT "
                    + "DECLARE @DATAS TABLE(MES DATE, SEQ INT IDENTITY) "
                    + "SET @MES_ATUAL = GETDATE() "
                    + "SET @MES = CAST(LEFT(CONVERT(VARCHAR, @DATA_INI_BX, 112), 6) + '01' AS DATE) "
                    + "SET @MES = DATEADD(DAY, -1, DATEADD(MONTH, 1, @MES)) "
                    + "WHILE @MES < @MES_ATUAL    "
                    + "BEGIN    "
                    + "    INSERT INTO @DATAS VALUES(@MES)    "
                    + "    SET @MES = CAST(LEFT(CONVERT(VARCHAR, @MES, 112), 6) + '01' AS DATE)    "
                    + "    SET @MES = DATEADD(DAY, -1, DATEADD(MONTH, 2, @MES))    "
                    + "END    "
                    + "SELECT TOP 1 @CODIGO_FILIAL AS CODIGO_FILIAL, '' AS ID_EQUIPAMENTO, CAST(0 AS SMALLINT) AS CRO, CAST(0  AS SMALLINT) AS CRZ, MES AS DATA_MES, 'EM' AS TIPO_ARQUIVO, ISNULL(C.SITUACAO, 0) AS SITUACAO "
                    + "FROM @DATAS D "
                    + "LEFT JOIN LJ_BLOCOX_CONTROLE_GERA_XML C "
                    + "ON D.MES = C.DATA_MES AND C.TIPO_ARQUIVO = 'EM' AND C.CODIGO_FILIAL = @CODIGO_FILIAL "
                    + "WHERE (C.CODIGO_FILIAL = @CODIGO_FILIAL OR C.CODIGO_FILIAL IS NULL) "
                    + "AND ISNULL(C.SITUACAO, 1) <> 6 "
                    + "ORDER BY D.MES";
                }



                using (SqlCommand objCmdAux = new SqlCommand(sSqlCmd, this.m_InfoConexao.objCon))
                {
                    objCmdAux.CommandType = CommandType.Text;
                    objCmdAux.Parameters.AddWithValue("@pCodigoFilial", m_ConfigFile.CodigoFilial ?? "");
                    SqlDataReader PdvDataReader = objCmdAux.ExecuteReader();
                    string aux;

                    // The count above used the same filter, so a row exists here unless the data
                    // changed in between.
                    PdvDataReader.Read();

                    this.m_InfoPend.IdECF = PdvDataReader.GetString(PdvDataReader.GetOrdinal("ID_EQUIPAMENTO"));
                    this.m_InfoPend.CRO = PdvDataReader.GetInt16(PdvDataReader.GetOrdinal("CRO"));
                    this.m_InfoPend.CRZ = PdvDataReader.GetInt16(PdvDataReader.GetOrdinal("CRZ"));
                    this.m_InfoPend.DataMes = PdvDataReader.GetDateTime(PdvDataReader.GetOrdinal("DATA_MES"));
                    this.m_InfoPend.TipoArquivo = PdvDataReader.GetString(PdvDataReader.GetOrdinal("TIPO_ARQUIVO"));
                    this.m_InfoPend.Situacao = PdvDataReader.GetInt32(PdvDataReader.GetOrdinal("SITUACAO"));
                    PdvDataReader.Close();

                    richTextBoxPend.Text = richTextBoxPend.Text + "\nTipo: " + this.m_InfoPend.TipoArquivo + "\n";
                    if (m_TipoArquivo == 1)
                        richTextBoxPend.Text = richTextBoxPend.Text + "ECF: " + this.m_InfoPend.IdECF + "\n";
                   

                    richTextBoxPend.Text = richTextBoxPend.Text + "Data: " + this.m_InfoPend.DataMes.ToString("dd/MM/yyyy") + "\n";
                    if (m_TipoArquivo == 1)
                    {
                        richTextBoxPend.Text = richTextBoxPend.Text + "CRO: " + this.m_InfoPend.CRO.ToString() + "\n";
                        richTextBoxPend.Text = richTextBoxPend.Text + "CRZ: " + this.m_InfoPend.CRZ + "\n";
                    }
                    // Situations not listed are shown as "desconhecida" followed by their number.
                    switch (this.m_InfoPend.Situacao)
                    {
                        case (int)SqlUtil.enumBlocoXSituacao.btAguardandoProcessamento:
                        case (int)SqlUtil.enumBlocoXSituacao.btAguardandoGeracao:
                        aux = "gerar";
                        break;
                        case (int)SqlUtil.enumBlocoXSituacao.btGeradoAguardandoAssinatura:
                        aux = "assinar";
                        break;
                        case (int)SqlUtil.enumBlocoXSituacao.btGeradoAguardandoTransmissao:
                        aux = "transmitir";
                        break;
                        case (int)SqlUtil.enumBlocoXSituacao.btGeradoTransmitidoAguardandoRetorno:
                        aux = "consultar resultado";
                        break;
                        case (int)SqlUtil.enumBlocoXSituacao.btErro:
                        aux = "erro";
                        break;
                        case (int)SqlUtil.enumBlocoXSituacao.btTransmitidoAprovado:
                        aux = "transmitido e aprovado";
                        break;
                        default:
                        aux = "desconhecida (" + this.m_InfoPend.Situacao + ")";
                        break;
                    }
                    richTextBoxPend.Text = richTextBoxPend.Text + "Situação: " + aux + "\n";
                }
            }
            else
            {
                // With nothing pending, the item fields are reset, while DataMes and TipoArquivo
                // keep their last values.
                this.m_InfoPend.IdECF = "";
                this.m_InfoPend.CRO = 0;
                this.m_InfoPend.CRZ = 0;
                this.m_InfoPend.Situacao = 0;
            }

            this.labelAcao.Text = "";
            this.Refresh();
        }
        /// <summary>
        /// Applies the login values, builds the connection, saves BX.cfg and then reloads the
        /// branch and certificate. Because the save comes before ObterInformacoesLoja, a
        /// certificate found there is written only on a later Gravar, such as Buscar Pendências or
        /// the certificate dialog.
        /// </summary>
        private void ConfigurarAmbiente(LoginBD loginBD)
        {
            m_InfoConexao.Servidor = loginBD.Servidor;
            m_InfoConexao.BD = loginBD.BD;
            m_InfoConexao.Usuario = loginBD.Usuario;
            m_InfoConexao.Senha = loginBD.Senha;
            m_InfoConexao.AW = loginBD.AutenticacaoWindows;
            m_InfoConexao.ConnectionString = loginBD.ConnectionString;

            //gerar DbConnection
            m_InfoConexao.objCon = SqlUtil.RetornarConexaoDb(this.m_InfoConexao);

            m_ConfigFile.InfoCon = m_InfoConexao;
            m_ConfigFile.Gravar();

            ObterInformacoesLoja();
            ExibirInfoGeral();
        }
        /// <summary>
        /// Takes the filial of the most recent Z reduction in LOJA_CONTROLE_FISCAL, whatever filial
        /// was configured. It also opens the shared connection that every later query in this form
        /// uses. The joined query must return a row; with none, GetString throws
        /// InvalidOperationException.
        /// </summary>
        private void ObterInformacoesLoja()
        {
            //Obtém dados da loja vinculada
            string sSqlCmd = "SELECT TOP 1 LV.CODIGO_FILIAL, LV.FILIAL, C.CGC_CPF FROM LOJA_CONTROLE_FISCAL LCF "
                + "INNER JOIN LOJAS_VAREJO LV "
                + "   ON LCF.CODIGO_FILIAL = LV.CODIGO_FILIAL "
                + "INNER JOIN FILIAIS F "
                + "   ON LV.FILIAL = F.FILIAL "
                + "INNER JOIN CADASTRO_CLI_FOR C "
                + "   ON F.CLIFOR = C.CLIFOR "
                + "ORDER BY LCF.DATA_HORA_REDUCAO_Z DESC";

            using (SqlCommand objCmdAux = new SqlCommand(sSqlCmd, this.m_InfoConexao.objCon))
            {
                // Open is called only here in this form, and the other queries need it to have
                // run.
                this.m_InfoConexao.objCon.Open();
                objCmdAux.CommandType = CommandType.Text;
                SqlDataReader PdvDataReader = objCmdAux.ExecuteReader();

                PdvDataReader.Read();

                this.m_ConfigFile.CodigoFilial = PdvDataReader.GetString(PdvDataReader.GetOrdinal("CODIGO_FILIAL")).Trim();
                this.m_ConfigFile.CodigoFilialOld = this.m_ConfigFile.CodigoFilial;
                this.m_ConfigFile.CnpjFilial = PdvDataReader.GetString(PdvDataReader.GetOrdinal("CGC_CPF")).Trim();

                this.textBoxCodigoFilial.Text = this.m_ConfigFile.CodigoFilial;
                this.txtCnpjFilial.Text = this.m_ConfigFile.CnpjFilial;

                PdvDataReader.Close();
            }

            Beltaro.BlocoX.Main objLX = new Beltaro.BlocoX.Main();
            string CertCnpj = "", Msg = "Será necessário configurar um certificado digital válido !";
            bool ObterCertificado = true;
            // When a subject is configured, it is looked up in the certificate store or, with
            // CertDb set, built from the database for this filial. Only when nothing is found does
            // the user decide whether to search again.
            bool UsaCertDb = this.m_ConfigFile.CertDb;

            if (!String.IsNullOrEmpty(m_CertSubject))
            {
                if(!UsaCertDb) CertCnpj = objLX.ObterCertificados(m_CertSubject, m_AmbienteProducao);
                else
                {
                    try
                    {
                        X509Certificate2 x509 = Beltaro.BlocoX.Util.CertificadoDigitalUtil.ConstruirCertificadoDigital(this.m_ConfigFile.CodigoFilial, this.m_InfoConexao.objCon);
                        CertCnpj = x509.Subject;
                    }
                    catch (Exception ex)
                    {
                         MessageBox.Show(ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        CertCnpj = "";
                    }
                }

                if (String.IsNullOrEmpty(CertCnpj))
                {
                    string Msg1 = "O certificado configurado não foi encontrado.\nDeseja encontrar um novo certificado?";
                    // A hit from the lookup with false selects the message saying the certificate
                    // is no longer valid.
                    if (m_AmbienteProducao)
                    {
                        CertCnpj = objLX.ObterCertificados(m_CertSubject, false);
                        if (!String.IsNullOrEmpty(CertCnpj))
                            Msg1 = "O certificado configurado não é mais válido.\nDeseja encontrar um novo certificado válido?";
                    }

                    ObterCertificado = MessageBox.Show(Msg1, "Atenção", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                }
                else
                {
                    ObterCertificado = false;
                }
            }

            if (ObterCertificado)
            {
                if (!String.IsNullOrEmpty(this.m_ConfigFile.CnpjFilial))
                {
                    // The certificate search uses the first eight characters of the CNPJ, e.g.
                    // "12345678000190" gives "12345678". A CNPJ shorter than eight characters
                    // makes Substring throw.
                    CertCnpj = objLX.ObterCertificados(this.m_ConfigFile.CnpjFilial.Substring(0, 8), m_AmbienteProducao);
                
                    if (!String.IsNullOrEmpty(CertCnpj))
                    {
                        // Only the subject, the first field of the first certificate listed.
                        CertCnpj = CertCnpj.Split('\r', '\n')[0];
                        this.m_ConfigFile.CertSubject = CertCnpj;
                        m_CertSubject = CertCnpj;
                    }
                }
                else
                {
                    MessageBox.Show(String.Format("O código do CNPJ para a filial {0} não foi encontrado !\n" + Msg, this.m_ConfigFile.CodigoFilial)
                        , "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

            }

            if (String.IsNullOrEmpty(CertCnpj))
            {
                MessageBox.Show(Msg, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

        }
        /// <summary>
        /// Setting the picker raises ValueChanged, which marks DataIniBX as valid. Setting the
        /// radio buttons raises CheckedChanged, which sets m_TipoArquivo again.
        /// </summary>
        private void ExibirInfoGeral()
        {
            if (m_InfoConexao.ConnectionString.Length > 0)
                labelInfoGeral.Text = "Servidor: " + m_InfoConexao.Servidor + " BD: " + m_InfoConexao.BD;
            else
                labelInfoGeral.Text = "Conexão não configurada";

            if(m_CertSubject.Length > 0)
                labelInfoGeral.Text = labelInfoGeral.Text + "\nCertificado: " + m_CertSubject;
            else
                labelInfoGeral.Text = labelInfoGeral.Text + "\nCertificado não configurado.";

            this.textBoxCodigoFilial.Text = this.m_ConfigFile.CodigoFilial;
            if(m_ConfigFile.DataIniBXValida)
                this.dateTimePickerIniBX.Value = this.m_ConfigFile.DataIniBX;

            
            if (this.m_AmbienteProducao)
                this.labelAmbiente.Text = "Ambiente: Produção";
            else
                this.labelAmbiente.Text = "Ambiente: Homologação";

            if (this.m_TipoArquivo == 1)
            {
                radioButtonTA_EM.Checked = false;
                radioButtonTA_RZ.Checked = true;
            }
            else
            {
                radioButtonTA_RZ.Checked = false;
                radioButtonTA_EM.Checked = true;
            }
            
        }
        /// <summary>
        /// Runs every *.sql file in the program folder in full-path order, so a numeric prefix
        /// fixes the order, e.g. 01_a.sql before 02_b.sql. Each file is sent as one batch, so GO
        /// separators are not accepted. An error throws, and the remaining files are not run.
        /// </summary>
        private void ExecutarScripts()
        {
            string SqlCmd;
            this.labelAcao.Text = "Verificando arquivos...";
            this.Refresh();


            string diretorio = Application.StartupPath;
            DirectoryInfo d = new DirectoryInfo(diretorio);

            FileInfo[] Arq = d.GetFiles("*.sql").OrderBy(p => p.FullName).ToArray();

            foreach (FileInfo file in Arq)
            {
                this.labelAcao.Text = "Executando arquivo " + file.ToString();
                this.Refresh();

                SqlCmd = File.ReadAllText(file.ToString());
                
                    using (SqlCommand objCmdAux = new SqlCommand(SqlCmd, this.m_InfoConexao.objCon))
                    {
                        objCmdAux.CommandType = CommandType.Text;
                        objCmdAux.ExecuteScalar();
                        objCmdAux.Dispose();
                    }
                
            }

            if (Arq.Length == 0)
            {
                MessageBox.Show("Não há scripts para execução no diretório:\n" + d, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            this.labelAcao.Text = "";
        }
        /// <summary>
        /// Ler must run before the copies below, which take the connection and certificate settings
        /// from the file.
        /// </summary>
        private void LPBlocoX_Load(object sender, EventArgs e)
        {
            LoginBD loginBD = new LoginBD();

            m_ConfigFile.Ler();
            LerOutrasConfiguracoes();

            m_InfoConexao = m_ConfigFile.InfoCon;
            m_CertSubject = m_ConfigFile.CertSubject;
            bUsaCertDb = m_ConfigFile.CertDb;

            loginBD.Servidor = m_InfoConexao.Servidor;
            loginBD.BD = m_InfoConexao.BD;
            loginBD.Usuario = m_InfoConexao.Usuario;
            loginBD.Senha = m_InfoConexao.Senha;
            loginBD.AutenticacaoWindows = m_InfoConexao.AW;
            loginBD.ConnectionString = SqlUtil.RetornarConexaoDb(m_InfoConexao).ConnectionString;

            bool ConexaoOk = false;
            // An exception during the connection test shows the login dialog; cancelling it closes
            // the form.
            try
            {
                ConexaoOk = SqlUtil.ConexaoComSQL(loginBD.ConnectionString);
            }
            catch (Exception)
            {
                loginBD.ShowDialog(this);
                if (loginBD.Ok)
                {
                    ConexaoOk = true;
                    ConfigurarAmbiente(loginBD);
                }
                else
                    Close();
                return;
            }

            if (!ConexaoOk)
            {
                loginBD.ShowDialog(this);
                if (loginBD.Ok)
                {
                    ConfigurarAmbiente(loginBD);
                }
                else
                    Close();
            }
            else
            {
                ConfigurarAmbiente(loginBD);
            }
        }
        private void labelInfoGeral_Click(object sender, EventArgs e)
        {
        }
        private void buttonCCert_Click(object sender, EventArgs e)
        {
            ConfigCert configCert = new ConfigCert(m_AmbienteProducao, bUsaCertDb);
            configCert.CertSubject = m_CertSubject;
            configCert.sCodigoFilial = m_ConfigFile.CodigoFilial;
            configCert.ShowDialog();

            if (configCert.Ok)
            {
                m_CertSubject = configCert.CertSubject;
                m_ConfigFile.CertSubject = m_CertSubject;
                m_ConfigFile.CertDb = configCert.bCertificadoDoBancoDeDados;
                bUsaCertDb = configCert.bCertificadoDoBancoDeDados;
                m_ConfigFile.Gravar();
                ExibirInfoGeral();
            }
        }
        private void buttonExeScript_Click(object sender, EventArgs e)
        {
            ExecutarScripts();
        }
        private void lblTipoArq_Click(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Updated on every keystroke; the CNPJ lookup waits for Validating.
        /// </summary>
        private void textBoxCodigoFilial_TextChanged(object sender, EventArgs e)
        {
            m_ConfigFile.CodigoFilial = textBoxCodigoFilial.Text;
        }
        private void richTextBoxPend1_TextChanged(object sender, EventArgs e)
        {
        }
        private void buttonBuscarPendencias_Click(object sender, EventArgs e)
        {
            m_ConfigFile.Gravar();
            BuscarPendencias();
        }
        private void dateTimePickerIniBX_ValueChanged(object sender, EventArgs e)
        {
            m_ConfigFile.DataIniBX = dateTimePickerIniBX.Value;
            m_ConfigFile.DataIniBXValida = true;
        }
        private void buttonResolverUma_Click(object sender, EventArgs e)
        {
            ProcessaUmArquivoBlocoX();
        }
        private void buttonResolverTodas_Click(object sender, EventArgs e)
        {
            ProcessarArquivosBlocoX();
        }
        /// <summary>
        /// Environment.Exit ends the process at once, including a processing loop still pumping
        /// messages in Aguardar.
        /// </summary>
        private void LPBlocoX_FormClosing(object sender, FormClosingEventArgs e)
        {
            Environment.Exit(0);
        }
        private void txtCnpjFilial_TextChanged(object sender, EventArgs e)
        {
        }
        private void txtCnpjFilial_Validating(object sender, CancelEventArgs e)
        {
        }
        /// <summary>
        /// Looks up the CNPJ only when the code differs from the last one looked up. The CNPJ is
        /// cleared first, so an unknown code leaves it empty.
        /// </summary>
        private void textBoxCodigoFilial_Validating(object sender, CancelEventArgs e)
        {
            if (m_ConfigFile.CodigoFilialOld != m_ConfigFile.CodigoFilial)
            {
                m_ConfigFile.CnpjFilial = "";
                txtCnpjFilial.Text = "";
                m_ConfigFile.CodigoFilialOld = m_ConfigFile.CodigoFilial;

                string sSqlCmd = "SELECT LV.CODIGO_FILIAL, LV.FILIAL, C.CGC_CPF FROM LOJAS_VAREJO LV "
                    + "INNER JOIN FILIAIS F "
                    + "   ON LV.FILIAL = F.FILIAL "
                    + "INNER JOIN CADASTRO_CLI_FOR C "
                    + "   ON F.CLIFOR = C.CLIFOR "
                    + "WHERE LV.CODIGO_FILIAL = @pCodigoFilial";

                using (SqlCommand objCmdAux = new SqlCommand(sSqlCmd, this.m_InfoConexao.objCon))
                {
                    objCmdAux.CommandType = CommandType.Text;
                    objCmdAux.Parameters.AddWithValue("@pCodigoFilial", m_ConfigFile.CodigoFilial ?? "");
                    SqlDataReader PdvDataReader = objCmdAux.ExecuteReader();

                    PdvDataReader.Read();

                    if (PdvDataReader.HasRows)
                    {
                        m_ConfigFile.CnpjFilial = PdvDataReader.GetString(PdvDataReader.GetOrdinal("CGC_CPF")).Trim();
                        txtCnpjFilial.Text = m_ConfigFile.CnpjFilial;
                    }

                    PdvDataReader.Close();
                }
            }
        }
        private void groupBoxPendencias_Enter(object sender, EventArgs e)
        {
        }
        private void buttonInterromper_Click(object sender, EventArgs e)
        {
            m_ContinuarProcessamento = false;
        }
        private void LPBlocoX_Click(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// m_TipoArquivo 1 means Z reduction. The empty stock option is only read for monthly stock
        /// files, so it is cleared and disabled here.
        /// </summary>
        private void radioButtonTA_RZ_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonTA_RZ.Checked)
            {
                m_TipoArquivo = 1;
                lblTipoArq.Text = "Tipo de Arquivo: Redução Z";
                cbEstoqueVazio.Checked = false;
                cbEstoqueVazio.Enabled = false;
            }
        }
        private void radioButtonTA_EM_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonTA_EM.Checked)
            {
                m_TipoArquivo = 2;
                lblTipoArq.Text = "Tipo de Arquivo: Estoque Mensal";
                cbEstoqueVazio.Enabled = true;
            }
        }
        private void btnBuscarPendencias_Click(object sender, EventArgs e)
        {
            m_ConfigFile.Gravar();
            BuscarPendencias();
        }
        private void btnResolverUmaPendencia_Click(object sender, EventArgs e)
        {
            ProcessaUmArquivoBlocoX();
        }
        private void btnResolverTodasPendencias_Click(object sender, EventArgs e)
        {
            ProcessarArquivosBlocoX();
        }
        private void btnInterromperProcessamento_Click(object sender, EventArgs e)
        {
            m_ContinuarProcessamento = false;
        }
        /// <summary>
        /// This method and DesabilitarCamposDePendencias both set every control to
        /// !ProcessoAutoLigado. The outcome therefore depends only on the flag, not on which of the
        /// two is called.
        /// </summary>
        public void HabilitarCamposDePendencias()
        {
            btnResolverUmaPendencia.Enabled = !ProcessoAutoLigado;
            btnResolverTodasPendencias.Enabled = !ProcessoAutoLigado;
            btnInterromperProcessamento.Enabled = !ProcessoAutoLigado;
            cbEstoqueVazio.Enabled = !ProcessoAutoLigado;
            cbFRegerar.Enabled = !ProcessoAutoLigado;
            cbUsarWSDeValidacao.Enabled = !ProcessoAutoLigado;
            gbTipoDeArquivo.Enabled = !ProcessoAutoLigado;
        }
        public void DesabilitarCamposDePendencias()
        {
            btnResolverUmaPendencia.Enabled = !ProcessoAutoLigado;
            btnResolverTodasPendencias.Enabled = !ProcessoAutoLigado;
            btnInterromperProcessamento.Enabled = !ProcessoAutoLigado;
            cbEstoqueVazio.Enabled = !ProcessoAutoLigado;
            cbFRegerar.Enabled = !ProcessoAutoLigado;
            cbUsarWSDeValidacao.Enabled = !ProcessoAutoLigado;
            gbTipoDeArquivo.Enabled = !ProcessoAutoLigado;
        }
        /// <summary>
        /// Toggles the pending panel and aligns its controls with the automatic-mode flag.
        /// </summary>
        private void buttonVerificarPendencias_Click(object sender, EventArgs e)
        {
            if (ProcessoAutoLigado)
                DesabilitarCamposDePendencias();
            else
                HabilitarCamposDePendencias();

            if (gbPendencias.Visible)
                gbPendencias.Visible = false;
            else
                gbPendencias.Visible = true;
        }
        private void buttonIniciarProcessoAuto_Click(object sender, EventArgs e)
        {
            // The flag is set before the call because DesabilitarCamposDePendencias reads it.
            ProcessoAutoLigado = true;
            DesabilitarCamposDePendencias();
            buttonExeScript.Enabled = false;
            buttonCCert.Enabled = false;
            buttonFinalizarProcessoAuto.Enabled = true;
            buttonIniciarProcessoAuto.Enabled = false;
        }
        private void buttonFinalizarProcessoAuto_Click(object sender, EventArgs e)
        {
            ProcessoAutoLigado = false;
            HabilitarCamposDePendencias();
            buttonExeScript.Enabled = true;
            buttonCCert.Enabled = true;
            buttonFinalizarProcessoAuto.Enabled = false;
            buttonIniciarProcessoAuto.Enabled = true;
        }
        private void rbReducaoZ_CheckedChanged(object sender, EventArgs e)
        {
            if (rbReducaoZ.Checked)
            {
                m_TipoArquivo = 1;
                lblTipoArq.Text = "Tipo de Arquivo: Redução Z";
                cbEstoqueVazio.Checked = false;
                cbEstoqueVazio.Enabled = false;
            }
        }
        private void rbEstoqueMensal_CheckedChanged(object sender, EventArgs e)
        {
            if (rbEstoqueMensal.Checked)
            {
                m_TipoArquivo = 2;
                lblTipoArq.Text = "Tipo de Arquivo: Estoque Mensal";
                cbEstoqueVazio.Enabled = true;
            }
        }
        private string m_CertSubject = "";
        private bool bUsaCertDb = false;
        private sInfoConexao m_InfoConexao = new sInfoConexao();
        private sConfigFile m_ConfigFile = new sConfigFile();
        private bool m_AmbienteProducao = true;
        private sInfoPendencia m_InfoPend = new sInfoPendencia();
        /// <summary>
        /// Starts at 1 to match rbReducaoZ, which the designer checks by default.
        /// </summary>
        private int m_TipoArquivo = 1; //1-RZ 2-EM
        private bool m_ContinuarProcessamento = false;
        /// <summary>
        /// Set by ProcessarArquivosBlocoX and never cleared, which limits the batch run to once per
        /// program run.
        /// </summary>
        private bool m_BloquearResolverTodas = false;
    }
}
