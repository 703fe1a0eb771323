/*
 * Integration tests that drive the POS's Main object through its public members against a database
 * that Ambiente resets, then check the control rows in LJ_BLOCOX_CONTROLE_GERA_XML, the files in a
 * per-test folder, the PDV messages and the log. A test usually calls Ambiente.Reiniciar, starts
 * Main through Iniciar, then either waits for the timer or calls GerarUmArquivo or GerarArquivos
 * itself. It reads results through Id, Controle, XmlGravado and Mensagens. Situations as asserted
 * here: 1 pending, 3 generated and signed, 4 sent and waiting, 5 rejected or failed, 6 accepted.
 * Dispose calls Encerrar, so a running tick ends and the stock lock is released before the next
 * test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using Beltaro.BlocoX;
using Beltaro.BlocoX.Models;
using Beltaro.BlocoX.Repositorio;
using Beltaro.BlocoX.Transmissao.PriviNia;
using Beltaro.BlocoX.Transmissao.PriviNia.DTO;
using Beltaro.BlocoX.Transmissao.PriviNia.DTOs;
using Beltaro.BlocoX.Transmissao.PriviNia.Enums;
using Beltaro.BlocoX.Transmissao.PriviNia.TiposDeArquivoBlocoX;
using Beltaro.BlocoX.Util;
using Beltaro.Inventory.Core.Domain;
using global::BlocoX.Utils;
using Xunit;

namespace BlocoX.Tests
{
    /// <summary>
    /// Main as the POS uses it, against the stand-ins: started over the data's pending files from a start
    /// date (which keeps the queue short), driven through its public members, stopped in Dispose.
    /// Its message list and log are static: each start drains the list.
    /// </summary>
    public class MainTests : IDisposable
    {
        /// <summary>
        /// Equipment numbers of the data's two fiscal printers; NomeRZ puts them into RZ file
        /// names.
        /// </summary>
        const string Ecf1 = "BE091410100011250001", Ecf2 = "BE091410100011250002";
        /// <summary>
        /// The month after Ambiente.Inicio, with FimMesPassado its last day when Inicio is a first
        /// of month: an Inicio of 2019-01-01 gives 2019-02-01, and FimMesPassado is 2019-03-01
        /// minus one day, 2019-02-28.
        /// </summary>
        static readonly DateTime MesPassado = Ambiente.Inicio.AddMonths(1);
        /// <summary>
        /// EM control rows are keyed by this date, as Id("EM", "", FimMesPassado) and the EMyyyyMM
        /// file name show.
        /// </summary>
        static readonly DateTime FimMesPassado = MesPassado.AddMonths(1).AddDays(-1);

        /// <summary>
        /// Eight hex characters of a new Guid give each test instance its own LOG and BLOCOX
        /// folders, so file and log checks never see another test's output.
        /// </summary>
        readonly string pasta = Path.Combine(Ambiente.Pasta, "PDV" + Guid.NewGuid().ToString("N").Substring(0, 8));
        // A credential number of its own makes this test's files new to the SEFAZ stand-in.
        readonly string credenciamento = (Guid.NewGuid().GetHashCode() & 0xFFFFF).ToString("000000");
        /// <summary>
        /// Set by Iniciar and read by Encerrar and Dispose, so only the last instance started
        /// through Iniciar is stopped at the end.
        /// </summary>
        Main main;

        /// <summary>IniciarBlocoX as the POS calls it; "segurar" then holds the timer so the test drives the next step.</summary>
        Main Iniciar(DateTime inicio, int tipo, string equipamento, bool segurar = false, Main novo = null)
        {
            // novo lets a test set properties such as ETipo or UsaCertDb before the start; the
            // default reads no certificate from the database.
            main = novo ?? new Main { UsaCertDb = false };
            // A one-second interval makes the first ticks follow the start quickly.
            main.IntervaloSegundos = 1;
            main.IntervaloConsulta = 2;
            // The list is static, so messages left by earlier tests are drained first and
            // assertions see only what this start adds.
            Mensagens();
            // Asserting true makes a failed start stop the test here, before any helper reads
            // Main's private fields.
            Assert.True(main.IniciarBlocoX(false, Ambiente.Usuario, Ambiente.Senha, Ambiente.Servidor, Ambiente.BD, pasta,
                Ambiente.CodigoFilial, "001", equipamento, "7.6", credenciamento, inicio, tipo));
            // The interval is raised only after IniciarBlocoX has listed the pending files; a test
            // that sets it back to 1 resumes the timer.
            if (segurar)
                main.IntervaloSegundos = 600;
            return main;
        }

        void Encerrar()
        {
            // Stops the timer first, so no new tick can begin while the wait below runs.
            main.EncerrarBlocoX();
            // A tick already under way finishes before the next test touches the data.
            Ambiente.Aguardar(() => !Ambiente.Campo<bool>(main, "blnExecutandoEventoTimer"), 20);
            // The stock lock lives as long as the program's session: its end is the end of this POS.
            Ambiente.Campo<Bloqueio>(main, "bloqueio").DesbloquearProcessamentoEstoque();
        }

        public void Dispose()
        {
            // Only a Main that reached the point of holding _dadosAcesso is stopped; tests that
            // never start one, or that build a local Main, skip Encerrar.
            if (main != null && Ambiente.Campo<DadosAcesso>(main, "_dadosAcesso") != null)
                Encerrar();
        }

        List<string> Mensagens()
        {
            var lista = new List<string>();
            // MessagePdv hands out one message per call and an empty string when none is left, so
            // the loop ends at the first empty string.
            for (string m = main.MessagePdv(); m.Length > 0; m = main.MessagePdv())
                lista.Add(m);
            return lista;
        }

        /// <summary>
        /// Every file in the LOG folder is concatenated; callers only use Contains, so the order
        /// GetFiles returns does not matter.
        /// </summary>
        string Log() => string.Concat(Directory.GetFiles(Path.Combine(pasta, "LOG")).Select(File.ReadAllText));

        /// <summary>
        /// ISNULL turns a missing equipment into an empty string, so EM rows, which have none,
        /// match when "" is passed.
        /// </summary>
        static int Id(string tipo, string equipamento, DateTime data) => Convert.ToInt32(Ambiente.Escalar(
            "SELECT ID_BLOCOX FROM DBO.LJ_BLOCOX_CONTROLE_GERA_XML WHERE CODIGO_FILIAL = @F AND TIPO_ARQUIVO = @T " +
            "AND ISNULL(ID_EQUIPAMENTO, '') = @E AND DATA_MES = @D", "@F", Ambiente.CodigoFilial, "@T", tipo, "@E", equipamento, "@D", data));

        /// <summary>SITUACAO, COD_RET_SEFAZ, MSG_RET_SEFAZ and RECIBO of a control row.</summary>
        static (int Situacao, int Cod, string Msg, string Recibo) Controle(int id)
        {
            using (var c = new SqlConnection(Ambiente.Conexao))
            {
                c.Open();
                // ISNULL keeps GetInt32 and GetString from meeting DBNull; a missing row reads as
                // (0, 0, "", ""), so Aguardar keeps polling instead of throwing.
                var cmd = new SqlCommand("SELECT SITUACAO, ISNULL(COD_RET_SEFAZ, 0), ISNULL(MSG_RET_SEFAZ, ''), ISNULL(RECIBO, '') " +
                    "FROM DBO.LJ_BLOCOX_CONTROLE_GERA_XML WHERE CODIGO_FILIAL = @F AND ID_BLOCOX = @ID", c);
                cmd.Parameters.AddWithValue("@F", Ambiente.CodigoFilial);
                cmd.Parameters.AddWithValue("@ID", id);
                using (var r = cmd.ExecuteReader())
                    return r.Read() ? (r.GetInt32(0), r.GetInt32(1), r.GetString(2), r.GetString(3)) : (0, 0, "", "");
            }
        }

        /// <summary>
        /// Polls Controle until the row reaches the given situation, returning false after the
        /// timeout; callers assert the result.
        /// </summary>
        static bool Aguardar(int id, int situacao, int segundos = 30) => Ambiente.Aguardar(() => Controle(id).Situacao == situacao, segundos);

        /// <summary>
        /// The column name is concatenated into the SQL while the filial and id are parameters;
        /// callers pass XML_ARQUIVO or XML_RECIBO.
        /// </summary>
        static object XmlGravado(int id, string coluna) => Ambiente.Escalar(
            "SELECT " + coluna + " FROM DBO.LJ_BLOCOX_XML WHERE CODIGO_FILIAL = @F AND ID_BLOCOX = @ID", "@F", Ambiente.CodigoFilial, "@ID", id);

        /// <summary>
        /// Example: equipment "E1", 2019-03-05 and CRZ 7 give "RZE1201903050007.xml", the same name
        /// Md_BlocoXArquivo builds.
        /// </summary>
        static string NomeRZ(string ecf, DateTime data, int crz) => "RZ" + ecf + data.ToString("yyyyMMdd") + crz.ToString("0000") + ".xml";

        /// <summary>
        /// The SC send URL from the store's configuration; tests compare it with the service
        /// parameters and use it for a direct transmission.
        /// </summary>
        static string Url => (string)Ambiente.Escalar("SELECT URL_ENVIO FROM DBO.LX_CONFIG_BLOCOX WHERE UF = @UF", "@UF", "SC");

        // The store's IE; the data's is 251234567.
        static void Ie(string ie) => Ambiente.Executar("UPDATE DBO.CADASTRO_CLI_FOR SET RG_IE = @IE WHERE CGC_CPF = @C", "@IE", ie, "@C", Ambiente.Cnpj);

        // Start over the data; the pending counts against the thresholds (RZ warn 3 / block 10, EM warn 1 / block 3).
        [Fact]
        public void IniciarBlocoXListaPendenciasAvisaEBloqueiaPeloLimite()
        {
            // The restored data has a known set of pending files, which the counts and messages
            // below depend on.
            Ambiente.Reiniciar();
            Iniciar(Ambiente.Inicio, 0, "", segurar: true);

            foreach (string sub in new[] { "LOG", "BLOCOX", Path.Combine("BLOCOX", "RECIBO") })
                Assert.True(Directory.Exists(Path.Combine(pasta, sub)), sub);
            // 13 is the 11 RZ files plus the 2 EM files named in the messages below.
            Assert.Equal(13, main.QtdeArquivosFilaProcessamento);
            Assert.Equal(13, Convert.ToInt32(Ambiente.Escalar("SELECT COUNT(*) FROM DBO.LJ_BLOCOX_CONTROLE_GERA_XML WHERE SITUACAO = @S", "@S", 1)));
            Assert.Equal(Id("RZ", Ecf2, Ambiente.Inicio.AddDays(2)), main.IdArquivoAtual);   // the oldest pending file
            // 11 pending Z reductions exceed the RZ block threshold of 10, so sales are blocked.
            Assert.True(main.BloquearPAF);
            Assert.Equal(new[] {
                "HÁ 11 ARQUIVOS COM INFORMAÇÕES DA REDUÇÃO Z DO PAF-ECF PENDENTES DE TRANSMISSÃO AO FISCO.\r\nVENDAS BLOQUEADAS ATÉ A TRANSMISSÃO.",
                "HÁ 2 ARQUIVOS COM INFORMAÇÕES DO ESTOQUE MENSAL PENDENTES DE TRANSMISSÃO AO FISCO." }, Mensagens());
            // After the drain the list is empty and MessagePdv returns "".
            Assert.Equal("", main.MessagePdv());
            Assert.Contains("Bloco X iniciado.", Log());

            // The scripts' executor logs a failing script in Main's log.
            using (var c = new SqlConnection(Ambiente.Conexao))
            {
                c.Open();
                // A failing script returns 0 and its error goes to the static log, which writes
                // into this test's LOG folder because this Main started last.
                Assert.Equal(0, Beltaro.BlocoX.Util.SqlUtil.ExecuteScripts(c, "SELECT * FROM DBO.TABELA_INEXISTENTE"));
            }
            Assert.Contains("tabela_inexistente", Log().ToLowerInvariant());

            // Stock alone, 2 pending: warned, not blocked.
            Encerrar();
            // Tipo 2 counts only stock: 2 pending EM files reach the warning threshold of 1 but
            // stay below the block threshold of 3.
            Iniciar(Ambiente.Inicio, 2, "", segurar: true);
            Assert.False(main.BloquearPAF);
            Assert.Equal(new[] { "HÁ 2 ARQUIVOS COM INFORMAÇÕES DO ESTOQUE MENSAL PENDENTES DE TRANSMISSÃO AO FISCO." }, Mensagens());

            // A wrong password is logged and told, and the start ends there.
            var recusado = new Main { UsaCertDb = false };
            // The refused start is on another Main, yet Mensagens reads its error through main,
            // because the message list is shared by all instances.
            Assert.False(recusado.IniciarBlocoX(false, Ambiente.Usuario, "errada", Ambiente.Servidor, Ambiente.BD, pasta,
                Ambiente.CodigoFilial, "001", "", "7.6", credenciamento, Ambiente.Inicio, 0));
            Assert.Contains(Mensagens(), m => m.StartsWith("Erro ao tentar conectar com o banco de dados."));
        }

        // The timer alone takes each pending file, signed with the store's certificate, to the SEFAZ's acceptance;
        // the stock lock is held while the stock file is generated and sent.
        [Fact]
        public void TemporizadorLevaCadaPendenciaAteOAceite()
        {
            Ambiente.Reiniciar();
            // Starting on day 19 with Ecf2 leaves that day's RZ and the month's EM pending, and
            // the timer sends both without being held.
            Iniciar(MesPassado.AddDays(19), 0, Ecf2);
            int rz = Id("RZ", Ecf2, MesPassado.AddDays(19)), em = Id("EM", "", FimMesPassado);

            // Situation 3 or more means the stock file is being generated or sent, which is when
            // the lock is held, so a second Bloqueio is refused.
            Assert.True(Ambiente.Aguardar(() => Controle(em).Situacao >= 3, 30));
            var outra = new Bloqueio();
            Assert.False(outra.BloquearProcessamentoEstoque());
            // Both files must reach 6, accepted, within 30 seconds each.
            Assert.True(Aguardar(em, 6) && Aguardar(rz, 6));

            var mensagens = Mensagens();
            // For each file: the recibo is a hyphenated Guid, the PDV message names it, the stored
            // and written XML are signed, the R_ receipt file carries it, and at least one
            // send/return log row exists.
            foreach (var (id, nome, texto) in new[] {
                (rz, NomeRZ(Ecf2, MesPassado.AddDays(19), 22), "Arquivo RZ ECF " + Ecf2 + " " + MesPassado.AddDays(19).ToString("dd/MM/yyyy")),
                (em, "EM" + FimMesPassado.ToString("yyyyMM") + ".xml", "Arquivo EM " + FimMesPassado.ToString("MM/yyyy")) })
            {
                string recibo = Controle(id).Recibo;
                Assert.True(Guid.TryParseExact(recibo, "D", out _), recibo);
                Assert.Contains(texto + " aprovado. Recibo = " + recibo, mensagens);
                Assert.Contains("<Signature", (string)XmlGravado(id, "XML_ARQUIVO"));
                Assert.Contains(recibo, (string)XmlGravado(id, "XML_RECIBO"));
                Assert.Contains("<Signature", File.ReadAllText(Path.Combine(pasta, "BLOCOX", nome)));
                Assert.Contains(recibo, File.ReadAllText(Path.Combine(pasta, "BLOCOX", "RECIBO", "R_" + nome)));
                Assert.True(Convert.ToInt32(Ambiente.Escalar("SELECT COUNT(*) FROM DBO.LJ_BLOCOX_LOG_ENVIO_RETORNO WHERE ID_BLOCOX = @ID", "@ID", id)) > 0);
            }
        }

        // One month's stock through an interruption of the timer; empty stock (@LXNAOGERA) is generated only when allowed.
        [Fact]
        public void GerarUmArquivoDeEstoqueVazioSoQuandoPermitido()
        {
            Ambiente.Reiniciar();
            // Moving this store's stock rows to another FILIAL value leaves the month with no
            // products; the finally block moves them back.
            Ambiente.Executar("UPDATE DBO.ESTOQUE_PRODUTOS SET FILIAL = @OUTRA WHERE FILIAL = @F", "@OUTRA", "OUTRA LOJA", "@F", "LOJA CENTRO");
            try
            {
                // Starting today leaves no older file pending, so the queue is empty and only the
                // explicit requests below produce files.
                Iniciar(DateTime.Today, 2, "");
                Assert.Equal(0, main.QtdeArquivosFilaProcessamento);

                // Without blnPermiteVazio the empty month is refused: 0 is returned,
                // SituacaoUltArquivo is 999, no PDV message, @LXNAOGERA in the log and no EM row
                // created.
                Assert.Equal(0, main.GerarUmArquivo(2, FimMesPassado, 0, 0, ""));
                Assert.Equal(999, main.SituacaoUltArquivo);
                Assert.Empty(Mensagens());
                Assert.Contains("@LXNAOGERA", Log());
                // The refused request's stock context lasts until the next tick.
                Assert.True(Ambiente.Aguardar(() => Ambiente.Campo<object>(main, "m_ContextoProc").ToString() == "Todos", 5));
                Assert.Equal(0, Convert.ToInt32(Ambiente.Escalar("SELECT COUNT(*) FROM DBO.LJ_BLOCOX_CONTROLE_GERA_XML WHERE TIPO_ARQUIVO = @T", "@T", "EM")));

                // With blnPermiteVazio the control row is created and its id returned, already at
                // situation 3 for the timer to send.
                int id = main.GerarUmArquivo(2, FimMesPassado, 0, 0, "", blnPermiteVazio: true);
                Assert.Equal(Id("EM", "", FimMesPassado), id);
                Assert.Equal(3, main.SituacaoUltArquivo);
                // A second request while that file is on its way is refused.
                Assert.False(main.GerarArquivos(2));
                Assert.Equal(0, main.GerarUmArquivo(2, FimMesPassado, 0, 0, "", blnPermiteVazio: true));
                Assert.Contains("Ação não realizada. Existe arquivo de Estoque Mensal sendo gerado ou transmitido no momento.", Mensagens());
                Assert.True(Aguardar(id, 6));
                // The accepted file has no Produto element, since the month had no stock rows.
                Assert.DoesNotContain("<Produto>", File.ReadAllText(Path.Combine(pasta, "BLOCOX", "EM" + FimMesPassado.ToString("yyyyMM") + ".xml")));
                Assert.Contains("Arquivo EM " + FimMesPassado.ToString("MM/yyyy") + " aprovado. Recibo = " + Controle(id).Recibo, Mensagens());
            }
            finally
            {
                // Runs even when an assertion fails, so later tests see the store's stock again.
                Ambiente.Executar("UPDATE DBO.ESTOQUE_PRODUTOS SET FILIAL = @F WHERE FILIAL = @OUTRA", "@OUTRA", "OUTRA LOJA", "@F", "LOJA CENTRO");
            }
        }

        // The oldest pending Z reduction is generated and signed, for the timer to carry on.
        [Fact]
        public void GerarArquivosGeraAReducaoZPendenteMaisAntiga()
        {
            Ambiente.Reiniciar();
            // Starting on day 11 with tipo 1 and Ecf1 leaves two Z reductions pending for Ecf1, on
            // days 11 and 19; the timer is held.
            Iniciar(MesPassado.AddDays(11), 1, Ecf1, segurar: true);
            int antiga = Id("RZ", Ecf1, MesPassado.AddDays(11)), nova = Id("RZ", Ecf1, MesPassado.AddDays(19));

            // One call generates only the oldest pending file; the newer one stays at situation 1.
            Assert.True(main.GerarArquivos(1));
            Assert.Equal(antiga, main.IdArquivoAtual);
            Assert.Equal(3, Controle(antiga).Situacao);
            Assert.Equal(1, Controle(nova).Situacao);
            // CRZ 45 belongs to day 11 of Ecf1; day 19 uses 46 in the later tests.
            Assert.Contains("<Signature", File.ReadAllText(Path.Combine(pasta, "BLOCOX", NomeRZ(Ecf1, MesPassado.AddDays(11), 45))));
        }

        // The store's certificates, filtered; the database's certificate is in the licence test below.
        [Fact]
        public void ObterCertificadosListaOsDaLojaPeloFiltro()
        {
            var pdv = new Main();
            // The list starts with the store certificate's subject followed by a carriage return;
            // a filter matching nothing gives an empty string.
            Assert.StartsWith(Ambiente.Subject + "\r", pdv.ObterCertificados(Ambiente.Cnpj, true));
            Assert.Equal("", pdv.ObterCertificados("NENHUM CERTIFICADO", false));
        }

        // The restricted environment (ETipo 3) answers from ECodigoRetorno; the parameters come from the store's
        // settings; EncerrarBlocoX stops the timer, even in the middle of a tick.
        [Fact]
        public void AmbienteRestritoEmulaORetornoEEncerrarPara()
        {
            Ambiente.Reiniciar();
            // ETipo and ECodigoRetorno are set before the start because the start fixes them.
            var restrito = new Main { UsaCertDb = false, ETipo = 3, ECodigoRetorno = 2 };
            Assert.Equal(0, restrito.SetarTipoAmbiente());   // no environment marker beside the library: production
            Iniciar(MesPassado.AddDays(11), 1, Ecf1, novo: restrito);
            // Assigning after the start has no effect, as the next assertion shows.
            restrito.ETipo = 0;
            Assert.Equal(3, restrito.ETipo);                   // fixed once started
            // Reads the private service parameters through Ambiente.Campo, by field name.
            var p = Ambiente.Campo<ParametrosServicoBlocoXdto>(restrito, "m_objParamSvrBXdto");
            // ETipo 3 becomes the Contingencia environment, and the CNPJ, UF and subject come from
            // the store's settings.
            Assert.Equal((TipoAmbienteBlocoX.Contingencia, 2, Ambiente.Cnpj, "SC", Ambiente.Subject), (p.TipoAmbiente, p.ECodigoRetorno, p.Cnpj, p.UF, p.CertSubject));
            Assert.Equal(Url, p.UrlEnvio);

            int primeiro = Id("RZ", Ecf1, MesPassado.AddDays(11)), segundo = Id("RZ", Ecf1, MesPassado.AddDays(19));
            // The first file ends at situation 5 with a message naming the restricted environment,
            // the outcome ECodigoRetorno 2 produces.
            Assert.True(Aguardar(primeiro, 5));
            Assert.Contains("ambiente restrito", Controle(primeiro).Msg);

            // Waits up to 5000 ms for a tick to be running, so Encerrar is called in the middle of
            // one.
            Assert.True(SpinWait.SpinUntil(() => Ambiente.Campo<bool>(restrito, "blnExecutandoEventoTimer"), 5000));
            Encerrar();
            // The second file's situation is taken after the stop and must stay the same through
            // two seconds, two timer intervals, of no ticks.
            int situacao = Controle(segundo).Situacao;
            Thread.Sleep(2000);
            Assert.Equal(situacao, Controle(segundo).Situacao);
            Assert.False(Ambiente.Campo<System.Timers.Timer>(restrito, "aTimer").Enabled);
            // Stopping also closes the data-access connection.
            Assert.Equal(ConnectionState.Closed, Ambiente.Campo<DadosAcesso>(restrito, "_dadosAcesso").objCnx.State);
        }

        // The branch's certificate kept in the database: inserted once, read, deactivated; the store's additional information.
        [Fact]
        public void RepositorioDeCertificadosGravaLeEInativa()
        {
            Ambiente.Reiniciar();
            var modelo = new CertificadoDigitalModel { Codigo_filial = Ambiente.CodigoFilial, CertificadoCripto = "0A1B2C3D4E5F",
                Data_ini_validade = DateTime.Today.AddDays(-1), Data_fim_validade = DateTime.Today.AddYears(1) };
            // The second insert with another value leaves one row, and the read returns the later
            // value, so a branch keeps a single row.
            CertificadoDigitalRepositorio.InserirCadeiaDeCertificadoNoBancoDeDados(modelo);
            modelo.CertificadoCripto = "ABCDEF012345";
            CertificadoDigitalRepositorio.InserirCadeiaDeCertificadoNoBancoDeDados(modelo);
            Assert.Equal(1, Convert.ToInt32(Ambiente.Escalar("SELECT COUNT(*) FROM DBO.BLOCOX_CERTIFICADO_DIGITAL")));

            using (var c = new SqlConnection(Ambiente.Conexao))
            {
                Assert.Equal("ABCDEF012345", CertificadoDigitalRepositorio.ObterListaCadeiaDeCertificados(Ambiente.CodigoFilial, c).Certificado);
                // The additional information is the filial code followed by the CNPJ twice.
                Assert.Equal(Ambiente.CodigoFilial + Ambiente.Cnpj + Ambiente.Cnpj, CertificadoDigitalRepositorio.ObterInformacoesAdicionais(Ambiente.CodigoFilial, c));

                // The deactivation is called with the row's ID, read back from the table.
                CertificadoDigitalRepositorio.InativarCertificadosPorFilial(Ambiente.Escalar("SELECT ID FROM DBO.BLOCOX_CERTIFICADO_DIGITAL").ToString());
                // Once deactivated, no certificate is returned, and building the certificate
                // throws with the message checked next.
                Assert.Null(CertificadoDigitalRepositorio.ObterListaCadeiaDeCertificados(Ambiente.CodigoFilial, c).Certificado);
                var ex = Assert.Throws<Exception>(() => CertificadoDigitalUtil.ConstruirCertificadoDigital(Ambiente.CodigoFilial, c));
                Assert.Contains("Não existem certificados digitais", ex.Message);
            }
        }

        // The helpers of ProcessorClass that need no device, Conversao and DapperExtensions.Query.
        [Fact]
        public void AuxiliaresSemDispositivo()
        {
            ProcessorClass.ObtemDadosAdicionais(out string info, out string ini, out string rz, 1.0m, 0.5m);
            Assert.Equal(("1027", "8813", 196), (ini, rz, info.Length));        // 10000 and 5000, little-endian
            // The same four-character values sit at positions 19 and 113 of the 196-character info
            // string.
            Assert.Equal((ini, rz), (info.Substring(19, 4), info.Substring(113, 4)));
            // ConvertHexaDecimalToDecimal reverses the encoding back to 1.0 and 0.5.
            Assert.Equal((1.0m, 0.5m), (ProcessorClass.ConvertHexaDecimalToDecimal(ini), ProcessorClass.ConvertHexaDecimalToDecimal(rz)));

            using (var c = new SqlConnection(Ambiente.Conexao))
            {
                // The string follows the layout BuidInfo reads: a four-character marker, a
                // 16-character body, a second marker, then two four-character groups.
                var dto = new CertificadoDigitalDTO { CODIGO_FILIAL = Ambiente.CodigoFilial, Certificado = "1027" + "0123456789ABCDEF" + "8813" + "AAAA" + "BBBB" };
                ProcessorClass.BuidInfo(dto, out string cert, out string chave, c);
                // BuidInfo drops both markers and puts the group after the second marker in front
                // of the body, keeping the last group at the end.
                Assert.Equal("AAAA" + "0123456789ABCDEF" + "BBBB", cert);
                // The key is the additional information followed by the same info string
                // ObtemDadosAdicionais built from 1.0 and 0.5.
                Assert.Equal(Ambiente.CodigoFilial + Ambiente.Cnpj + Ambiente.Cnpj + info, chave);

                // Columns map to Linha by name; strings are trimmed, a null stays null and the
                // integer comes through as 7.
                var linha = DapperExtensions.Query<Linha>(c, "SELECT @T AS TEXTO, @N AS NULO, @V AS VALOR", new { T = "  LOJA CENTRO  ", N = (string)null, V = 7 }).Single();
                Assert.Equal(("LOJA CENTRO", null, 7), (linha.TEXTO, linha.NULO, linha.VALOR));
            }

            // 10 gives two uppercase digits, "0A"; -1 gives its 32-bit pattern, "FFFFFFFF".
            Assert.Equal(("0A", "FFFFFFFF"), (Conversao.IntToHexaDecimal(10), Conversao.IntToHexaDecimal(-1)));
            // 0x1234 becomes two bytes, low byte first, and ConvertByteArrayToInt reads them back
            // in the same order.
            byte[] bytes = Conversao.ConvertIntToByteArray(0x1234);
            Assert.Equal(new byte[] { 0x34, 0x12 }, bytes);
            Assert.Equal(0x1234, Conversao.ConvertByteArrayToInt(bytes));
            // Bytes become uppercase hex pairs with no separator, in array order.
            Assert.Equal("34120A", Conversao.ConvertByteArrayToString(new byte[] { 0x34, 0x12, 0x0A }));
        }

        /// <summary>
        /// Property names must match the column aliases of the query above for the mapping to fill
        /// them.
        /// </summary>
        class Linha { public string TEXTO { get; set; } public string NULO { get; set; } public int VALOR { get; set; } }

        // A file the SEFAZ rejects (an IE that is not digits) ends in situation 5 with the reason.
        [Fact]
        public void RejeicaoDaSefazDeixaOArquivoNaSituacao5()
        {
            Ambiente.Reiniciar();
            // An IE that is not digits makes the SEFAZ reject the file; the finally block restores
            // the data's IE.
            Ie("ISENTO");
            try
            {
                Iniciar(MesPassado.AddDays(19), 1, Ecf1);
                int id = Id("RZ", Ecf1, MesPassado.AddDays(19));
                // The rejection gives situation 5, code 2 and a message containing 2002.
                Assert.True(Aguardar(id, 5));
                var linha = Controle(id);
                Assert.Equal(2, linha.Cod);
                Assert.Contains("2002", linha.Msg);
                Assert.Contains(Mensagens(), m => m.StartsWith("Arquivo RZ ECF " + Ecf1) && m.Contains("rejeitado.") && m.Contains("2002"));
            }
            finally
            {
                Ie("251234567");
            }
        }

        // @LXDATAERR: the stock's data refused by its procedure (the same IE) leaves the file in situation 5.
        [Fact]
        public void ErroDeDadosDoProcedimentoDeixaOArquivoNaSituacao5()
        {
            Ambiente.Reiniciar();
            Ie("ISENTO");
            try
            {
                // Tipo 2 with the timer held, so the stock file's outcome comes only from this
                // explicit request.
                Iniciar(MesPassado, 2, "", segurar: true);
                int id = Id("EM", "", FimMesPassado);
                // The id is returned even though the procedure refuses the data; the row ends at
                // situation 5 with code -2.
                Assert.Equal(id, main.GerarUmArquivo(2, FimMesPassado, 0, 0, ""));
                Assert.Equal(5, main.SituacaoUltArquivo);
                Assert.Equal((5, -2), (Controle(id).Situacao, Controle(id).Cod));
                Assert.Contains(Mensagens(), m => m.Contains("@LXDATAERR"));
            }
            finally
            {
                Ie("251234567");
            }
        }

        // 1009 (sent before, waiting) and 3001 (processed before): the recibo in the message reaches the control row.
        [Fact]
        public void ReciboDe1009EDe3001ChegaAoControle()
        {
            Ambiente.Reiniciar();
            DateTime data = MesPassado.AddDays(19);
            Iniciar(data, 1, Ecf1, segurar: true);
            int id = Id("RZ", Ecf1, data);
            // A Z reduction without its equipment is refused.
            Assert.Equal(0, main.GerarUmArquivo(1, data, 46, 1, null));
            Assert.Equal(new[] { "Parâmetro IdEquipamento é obrigatório quando Tipo = 1." }, Mensagens());
            Assert.Equal(id, main.GerarUmArquivo(1, data, 46, 1, Ecf1));
            // Holding the timer lets the direct transmission below reach the SEFAZ before the
            // timer's own send.
            main.IntervaloSegundos = 600;

            // The same signed file reaches the SEFAZ first by another way.
            var antes = new ReducaoZ(File.ReadAllText(Path.Combine(pasta, "BLOCOX", NomeRZ(Ecf1, data, 46))), data, true);
            // Only UrlEnvio is given; the service sends the already signed file and marks it AUT.
            new ServicoBlocoX(new ParametrosConfigBlocoX { BlocoX = antes }, new ParametrosServicoBlocoXdto { UrlEnvio = Url }).TransmitirArquivo(false);
            Assert.Equal(StatusRetornoBlocoX.AUT, antes.Status);
            // Resuming the timer makes it send the same file, which the SEFAZ answers with 1009.
            main.IntervaloSegundos = 1;

            Assert.True(Ambiente.Aguardar(() => Controle(id).Msg.Contains("1009"), 10));
            // The recibo taken from the 1009 message is stored while the row waits at situation 4.
            Assert.Equal((4, antes.Recibo), (Controle(id).Situacao, Controle(id).Recibo));
            Assert.True(Aguardar(id, 6));
            Assert.Equal(antes.Recibo, Controle(id).Recibo);

            // Forced to generate again, the same file comes back as processed.
            Assert.Equal(id, main.GerarUmArquivo(1, data, 46, 1, Ecf1, blnForcaGerar: true));
            Assert.True(Aguardar(id, 6));
            Assert.StartsWith("3001", Controle(id).Msg);
            Assert.Equal(antes.Recibo, Controle(id).Recibo);
        }

        /// <summary>
        /// Same layout as in AuxiliaresSemDispositivo: marker, 32-character body, marker, eight
        /// characters.
        /// </summary>
        const string Certificado = "1027" + "00112233445566778899AABBCCDDEEFF" + "8813" + "AAAABBBB";

        // The database's certificate (UsaCertDb) stops at the licence device: the file is not signed.
        [Fact]
        public void CertificadoDoBancoRecusadoNoDispositivoDeLicenca()
        {
            Ambiente.Reiniciar();
            // An active certificate valid from yesterday to a year ahead, so the dates do not make
            // it skip.
            Ambiente.Executar("INSERT INTO DBO.BLOCOX_CERTIFICADO_DIGITAL (CODIGO_FILIAL, CERTIFICADO, DATA_INI_VALIDADE, DATA_FIM_VALIDADE, INATIVO) " +
                "VALUES (@F, @C, @I, @FIM, 0)", "@F", Ambiente.CodigoFilial, "@C", Certificado, "@I", DateTime.Today.AddDays(-1), "@FIM", DateTime.Today.AddYears(1));
            DateTime data = MesPassado.AddDays(19);
            Iniciar(data, 1, Ecf1, segurar: true, novo: new Main { UsaCertDb = true });
            Assert.Equal(Certificado, main.ObterCertificadosDoBanco(Ambiente.CodigoFilial));

            int id = Id("RZ", Ecf1, data);
            // Signing fails: SituacaoUltArquivo reports 5 while the control row stays at 2, the
            // stored XML has no signature and no file is written.
            Assert.Equal(id, main.GerarUmArquivo(1, data, 46, 1, Ecf1));
            Assert.Equal(5, main.SituacaoUltArquivo);
            Assert.Contains(Mensagens(), m => m.StartsWith("Erro ao Assinar arquivo XML.") && m.Contains("Unmanaged activation"));
            Assert.Equal(2, Controle(id).Situacao);
            Assert.DoesNotContain("Signature", (string)XmlGravado(id, "XML_ARQUIVO"));
            Assert.False(File.Exists(Path.Combine(pasta, "BLOCOX", NomeRZ(Ecf1, data, 46))));
        }

        [Fact]
        public void RetonarReciboTiraOReciboDaMensagem()
        {
            string recibo = "0a1b2c3d-4e5f-6071-8293-a4b5c6d7e8f9";
            // Only 1009 and 3001 messages yield a recibo, with a trailing period removed; a 1008
            // message or a value that is not a recibo gives "".
            Assert.Equal(recibo, Main.RetonarRecibo("1009 - Arquivo já recebido anteriormente. Recibo: " + recibo));
            Assert.Equal(recibo, Main.RetonarRecibo("3001 - Arquivo já processado anteriormente. Recibo: " + recibo + "."));
            Assert.Equal("", Main.RetonarRecibo("1008 - Arquivo recebido. Recibo: " + recibo));
            Assert.Equal("", Main.RetonarRecibo("3001 - Recibo: x"));
        }

        [Fact]
        public void NomeDoArquivoSegueTipoEquipamentoDataECrz()
        {
            // An RZ name stays empty while CRZ is unset; EM names use only the year and month.
            var rz = new Md_BlocoXArquivo { TIPO_ARQUIVO = "RZ", ID_EQUIPAMENTO = "E1", DATA_MES = new DateTime(2019, 3, 5) };
            Assert.Equal("", rz.NOME_ARQUIVO);
            rz.CRZ = 7;
            Assert.Equal("RZE1201903050007.xml", rz.NOME_ARQUIVO);
            var em = new Md_BlocoXArquivo { DATA_MES = new DateTime(2019, 3, 31), TIPO_ARQUIVO = "EM" };
            Assert.Equal("EM201903.xml", em.NOME_ARQUIVO);
        }

        [Fact]
        public void BXcfgGravadoPelaBibliotecaELidoPeloPrograma()
        {
            // This local main hides the field, so Dispose does not try to stop it.
            var main = new Main { CertSubject = "CN=LOJA CENTRO LTDA:11222333000181" };
            var config = new ConfigFile
            {
                InfoConexao = new InfoConexaoModel { Servidor = "127.0.0.1,14330", BD = "ERPLOJA", Usuario = "blocox", Senha = "blocox123", AW = false, ConnectionString = "data source=127.0.0.1,14330;" },
                CodigoFilial = "000001",
                CertDb = true,
                DataIniBX = new DateTime(2026, 1, 1),
                DataIniBXValida = true
            };
            // Main writes the configuration file and sConfigFile reads the same file, so both
            // sides must agree on its layout.
            main.Gravar(config);

            var lido = new global::BlocoX.LPBlocoX.sConfigFile();
            lido.Ler();
            Assert.Equal("127.0.0.1,14330", lido.InfoCon.Servidor);
            Assert.Equal("blocox123", lido.InfoCon.Senha);
            Assert.Equal("CN=LOJA CENTRO LTDA:11222333000181", lido.CertSubject);
            Assert.True(lido.CertDb);
            Assert.Equal(new DateTime(2026, 1, 1), lido.DataIniBX);
            Assert.Equal("000001", lido.CodigoFilial);

            lido.CertDb = false;
            // Saving from the library side keeps CertSubject, which a new Main reads back.
            lido.Gravar();
            var outro = new Main();
            outro.Ler();
            Assert.Equal("CN=LOJA CENTRO LTDA:11222333000181", outro.CertSubject);
        }

        // The stock-processing lock between sessions: taken, refused to a second session, released, taken by another.
        [Fact]
        public void BloqueioDoProcessamentoDeEstoqueEntreSessoes()
        {
            // Bloqueio asks for MARS and unlocks on the connection whose locking reader it never closed.
            string cfg = Path.Combine(Path.GetDirectoryName(typeof(Bloqueio).Assembly.Location), "BX.cfg");
            // BX.cfg beside the assembly is saved and replaced with the test's connection string,
            // then restored or deleted in the finally block.
            string antes = File.Exists(cfg) ? File.ReadAllText(cfg) : null;
            File.WriteAllText(cfg, "[CONSTR]" + Ambiente.Conexao);
            try
            {
                // A POS started earlier in this run keeps its lock while its session lasts: the test starts without it.
                Ambiente.Executar(" IF OBJECT_ID(N'TEMPDB..##TB_PROCESSAMENTO_ESTOQUE') IS NOT NULL begin; drop table ##TB_PROCESSAMENTO_ESTOQUE end;");
                var dona = new Bloqueio();
                Assert.True(dona.BloquearProcessamentoEstoque());
                var outra = new Bloqueio();
                Assert.False(outra.BloquearProcessamentoEstoque());
                // A repeated attempt is refused too, so a refusal does not take the lock by a
                // second try.
                Assert.False(outra.BloquearProcessamentoEstoque());
                dona.DesbloquearProcessamentoEstoque();
                // Once the owner releases the lock, the other session can take it.
                Assert.True(outra.BloquearProcessamentoEstoque());
                outra.DesbloquearProcessamentoEstoque();
            }
            finally
            {
                if (antes != null) File.WriteAllText(cfg, antes); else File.Delete(cfg);
            }
        }
    }
}
