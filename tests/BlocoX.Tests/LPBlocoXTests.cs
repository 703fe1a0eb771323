/*
 * Drives the LPBlocoX window end to end from xUnit, with each window running on one dedicated STA
 * thread that has its own message loop. A test may first register a dialog action with AoAbrir;
 * ComJanela then builds and shows the window there, runs the test body on that thread and rethrows
 * any failure on the test thread. While the body's handlers pump messages, a 200 ms timer on the
 * same loop (Vigiar) records and closes message boxes, passes expected dialogs to their action and
 * closes anything else. The shared static state (Mensagens, ganchos, vistas, erroNaTela, fechada)
 * is reset by ComJanela for each window, and every test starts with Reiniciar from Ambiente.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static BlocoX.Tests.Ambiente;

namespace BlocoX.Tests
{
    /// <summary>
    /// What the LPBlocoX window offers, through its own handlers on a shown form, all on one UI
    /// thread. A timer there closes the message boxes, keeping their texts in Mensagens, and hands the
    /// dialogs a test expects (AoAbrir) to the test's action; any other window is closed and noted.
    /// </summary>
    public class LPBlocoXTests
    {
        /// <summary>
        /// A control created on the UI thread; Invoke and BeginInvoke on it are how the test thread
        /// gets work onto that thread's loop.
        /// </summary>
        static readonly Control ui;
        /// <summary>
        /// Texts of the message boxes Vigiar closed, in the order they appeared, plus one "Janela
        /// inesperada:" note per unexpected window; cleared at the start of each window.
        /// </summary>
        static readonly List<string> Mensagens = new List<string>();
        /// <summary>
        /// One pending action per dialog type; it is used once and then removed, so a second dialog
        /// of the same type counts as unexpected, and registering the same type again replaces the
        /// earlier action.
        /// </summary>
        static readonly Dictionary<Type, Action<Form>> ganchos = new Dictionary<Type, Action<Form>>();
        /// <summary>
        /// Every form Vigiar has already handled in this window, so a form that stays open across
        /// ticks is handled once; ComJanela also disposes all of them at the end.
        /// </summary>
        static readonly HashSet<Form> vistas = new HashSet<Form>();
        /// <summary>
        /// Mono's private message box form, found by reflection; if it is not found this is null,
        /// no form matches it, and message boxes are then noted as unexpected windows.
        /// </summary>
        static readonly Type caixa = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic);
        const BindingFlags Privado = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// First exception from the UI thread: ThreadException keeps the first one, while a failing
        /// dialog action overwrites it; ComJanela rethrows it ahead of the test body's own error.
        /// </summary>
        static Exception erroNaTela;
        /// <summary>
        /// Set by the FormClosing handler that ComJanela puts in place of the program's own; reset
        /// for each window.
        /// </summary>
        static bool fechada;
        const string Ecf2 = "BE091410100011250002";
        /// <summary>
        /// Nineteen days after the same day in the month following Inicio; with Inicio on the 1st
        /// of a month, this is the 20th of the next month.
        /// </summary>
        static readonly DateTime Dia20 = Inicio.AddMonths(1).AddDays(19);

        /// <summary>
        /// Runs once for the class: starts the UI thread and blocks until its control and timer
        /// exist.
        /// </summary>
        static LPBlocoXTests()
        {
            // Signals that c has been assigned; without this wait, ui could be read while still
            // null.
            var pronta = new ManualResetEvent(false);
            Control c = null;
            var t = new Thread(() =>
            {
                // An exception a handler lets escape fails the test, instead of opening Mono's error dialog.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                // Keeps only the first exception when handlers fail more than once.
                Application.ThreadException += (s, e) => erroNaTela = erroNaTela ?? e.Exception;
                c = new Control();
                // Forces the handle onto this thread, so that Invoke and BeginInvoke through ui
                // run here; without a handle, Invoke throws.
                c.CreateControl();
                // Created on the UI thread, so it ticks on that loop only when messages are
                // pumped, for example inside a modal dialog or a message box opened by the code
                // under test.
                var relogio = new System.Windows.Forms.Timer { Interval = 200 };
                relogio.Tick += Vigiar;
                relogio.Start();
                pronta.Set();
                // Runs with no main form and never ends on its own; IsBackground lets the process
                // exit regardless.
                Application.Run();
            }) { IsBackground = true };
            // WinForms dialogs require a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            pronta.WaitOne();
            ui = c;
        }

        static void Vigiar(object s, EventArgs e)
        {
            // Copied with ToList because closing a form changes OpenForms while the loop runs.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                // Skips the main window, forms not yet visible and forms already seen; Add returns
                // false for a seen form, so a dialog left open by its action is not handed over
                // twice.
                if (f is LPBlocoX || !f.Visible || !vistas.Add(f))
                    continue;
                // The text comes from the private field msgbox_text; closing the box afterwards
                // makes the waiting MessageBox.Show return.
                if (f.GetType() == caixa)
                    Mensagens.Add((string)caixa.GetField("msgbox_text", Privado).GetValue(f));
                else if (ganchos.TryGetValue(f.GetType(), out var acao))
                {
                    // Removed before the action runs, so another dialog of this type that opens
                    // later is noted as unexpected.
                    ganchos.Remove(f.GetType());
                    // Posted, so that the action's own message boxes are closed by the next ticks.
                    ui.BeginInvoke(new MethodInvoker(() =>
                    {
                        // A failing action is recorded, and the dialog is closed so its modal loop
                        // returns; on success the action itself must end the dialog, because the
                        // continue below skips Close.
                        try { acao(f); }
                        catch (Exception ex) { erroNaTela = ex; f.Close(); }
                    }));
                    continue;
                }
                else
                    Mensagens.Add("Janela inesperada: " + f.Text);
                // Reached only for message boxes and unexpected windows.
                f.Close();
            }
        }

        /// <summary>
        /// Registered through Invoke because ganchos is only touched on the UI thread; the entry
        /// lasts until its dialog appears or until ComJanela's cleanup clears it, so it is made
        /// before ComJanela is called.
        /// </summary>
        static void AoAbrir<T>(Action<T> acao) where T : Form =>
            ui.Invoke(new MethodInvoker(() => ganchos[typeof(T)] = f => acao((T)f)));

        /// <summary>
        /// Shows a new LPBlocoX (its Load is the program's start) and runs the test on the UI thread. With ie,
        /// the store's state registration is another meanwhile: not digits, SEFAZ refuses the files; a new one
        /// each run (IeNova) makes files SEFAZ has not seen (a file sent before is answered at once with 3001).
        /// </summary>
        static void ComJanela(Action<LPBlocoX> teste, string ie = null)
        {
            // Set on the UI thread and read here only after the wait below.
            Exception erro = null;
            if (ie != null)
                Ie(ie);
            // BeginInvoke rather than Invoke, so that the wait on the test thread can time out.
            var feito = ui.BeginInvoke(new MethodInvoker(() =>
            {
                // Per-window state is reset on the UI thread, where Vigiar reads it.
                Mensagens.Clear();
                vistas.Clear();
                erroNaTela = null;
                fechada = false;
                var j = new LPBlocoX();
                // Closing the window ends the process (Environment.Exit); here it is only noted.
                j.FormClosing -= (FormClosingEventHandler)Delegate.CreateDelegate(typeof(FormClosingEventHandler), j,
                    typeof(LPBlocoX).GetMethod("LPBlocoX_FormClosing", Privado));
                j.FormClosing += (s, e) => fechada = true;
                try
                {
                    // Show runs Load, so the login and certificate dialogs that Load opens are
                    // handled by Vigiar before Show returns.
                    j.Show();
                    // The body calls handlers directly on the UI thread, after Load has finished.
                    teste(j);
                }
                catch (Exception ex) { erro = ex; }
                finally
                {
                    // The program leaves its dialogs, and Mono its message boxes, to the finalizer, where
                    // Form.Dispose lays out their owner: this window, disposed by then.
                    foreach (var f in vistas)
                        f.Dispose();
                    j.Dispose();
                    // Cleared so that an unused registration cannot catch a dialog in the next
                    // test.
                    ganchos.Clear();
                }
            }));
            // If five minutes pass, the UI thread is still busy with this window, and the
            // assertion below fails the test.
            bool terminou = feito.AsyncWaitHandle.WaitOne(TimeSpan.FromMinutes(5));
            // The registration is restored even after a timeout, before any assertion can throw.
            if (ie != null)
                Ie("251234567");
            Assert.True(terminou, "A janela não terminou em 5 minutos.");
            // The UI-thread error wins over the body's; Capture().Throw() keeps the original stack
            // trace.
            if ((erroNaTela ?? erro) != null)
                ExceptionDispatchInfo.Capture(erroNaTela ?? erro).Throw();
        }

        /// <summary>
        /// A literal 1 followed by month, day, hour, minute and second: eleven digits that change
        /// every second.
        /// </summary>
        static string IeNova => DateTime.Now.ToString("1MMddHHmmss");
        /// <summary>
        /// Changes the registration of the client record whose CGC_CPF is the branch's Cnpj.
        /// </summary>
        static void Ie(string ie) => Executar("UPDATE DBO.CADASTRO_CLI_FOR SET RG_IE = @IE WHERE CGC_CPF = @CNPJ", "@IE", ie, "@CNPJ", Cnpj);
        static T C<T>(object f, string nome) => Campo<T>(f, nome);
        /// <summary>
        /// Line breaks are normalized so that expected texts can use \n.
        /// </summary>
        static string Texto(object f, string nome) => C<Control>(f, nome).Text.Replace("\r\n", "\n");
        /// <summary>
        /// Invokes a private handler by name, with the form itself as the sender.
        /// </summary>
        static void Clicar(object f, string evento) => Chamar(f, evento, f, EventArgs.Empty);
        static string Cfg => File.ReadAllText(Path.Combine(Pasta, "BX.cfg"));
        /// <summary>
        /// A plain text replace that does nothing when the text is missing.
        /// </summary>
        static void TrocarNoCfg(string de, string para) => File.WriteAllText(Path.Combine(Pasta, "BX.cfg"), Cfg.Replace(de, para));
        static void Apagar(params string[] arquivos) { foreach (var a in arquivos.Where(File.Exists)) File.Delete(a); }
        static int Contar(string filtro, params object[] p) =>
            Convert.ToInt32(Escalar("SELECT COUNT(*) FROM DBO.LJ_BLOCOX_CONTROLE_GERA_XML WHERE ID_BLOCOX <> 1 AND " + filtro, p));

        /// <summary>Clicks a Resolver button; returns the seconds it took.</summary>
        static double Resolver(LPBlocoX j, string botao)
        {
            // The measure works because the Resolver handlers finish their work before Clicar
            // returns.
            var relogio = Stopwatch.StartNew();
            Clicar(j, botao);
            return relogio.Elapsed.TotalSeconds;
        }

        [Fact]
        public void InicioMostraConexaoFilialCertificadoDoCnpjEAmbiente()
        {
            Reiniciar();
            // With the [CERTSUB] line removed, the program has to find the certificate by the
            // branch's CNPJ.
            TrocarNoCfg("[CERTSUB]" + Subject + "\r\n", "");
            string lnx = Path.Combine(Pasta, "BX.lnx");
            // This file makes the window show the homologation environment; it is deleted in
            // finally.
            File.WriteAllText(lnx, "<CHAVE_HOMOLOGACAO>");
            try
            {
                ComJanela(j =>
                {
                    Assert.Empty(Mensagens);
                    // Of the certificate found for the CNPJ, only its subject is kept.
                    Assert.Equal("Servidor: " + Servidor + " BD: " + BD + "\nCertificado: " + Subject, Texto(j, "labelInfoGeral"));
                    // Checks both fields as one concatenated string.
                    Assert.Equal(CodigoFilial + Cnpj, Texto(j, "textBoxCodigoFilial") + Texto(j, "txtCnpjFilial"));
                    Assert.Equal("Ambiente: Homologação", Texto(j, "labelAmbiente"));
                    // The start-date picker opens at Inicio.
                    Assert.Equal(Inicio, C<DateTimePicker>(j, "dateTimePickerIniBX").Value.Date);
                });
            }
            finally { File.Delete(lnx); }
        }

        [Fact]
        public void LoginRecusaDadosErradosEOkGravaBXcfg()
        {
            Reiniciar();
            // With a wrong password, the connection fails in Load and the LoginBD dialog opens.
            TrocarNoCfg("[SENHA]" + Senha, "[SENHA]errada");
            string servidor = null;
            bool recusado = false;
            AoAbrir<LoginBD>(d =>
            {
                servidor = Texto(d, "textBoxServidor");
                Clicar(d, "buttonOk_Click");
                recusado = d.Visible && !d.Ok;
                C<TextBox>(d, "textBoxSenha").Text = Senha;
                Clicar(d, "buttonOk_Click");
            });
            ComJanela(j =>
            {
                Assert.Equal(Servidor, servidor);
                Assert.True(recusado);
                Assert.Equal(new[] { "Não foi possível conectar ao banco de dados com os dados informados." }, Mensagens);
                // A successful OK writes the corrected password back to BX.cfg.
                Assert.Contains("[SENHA]" + Senha + "\r\n", Cfg);
                Assert.StartsWith("Servidor: " + Servidor + " BD: " + BD, Texto(j, "labelInfoGeral"));
                Assert.False(fechada);
            });
        }

        [Fact]
        public void CancelarNoLoginFechaOPrograma()
        {
            Reiniciar();
            TrocarNoCfg("[SENHA]" + Senha, "[SENHA]errada");
            // Cancel must ask to close the window, and leave the wrong password in BX.cfg.
            AoAbrir<LoginBD>(d => Clicar(d, "buttonCancelar_Click"));
            ComJanela(j => Assert.True(fechada));
            Assert.Contains("[SENHA]errada", Cfg);
        }

        [Fact]
        public void ConfigCertFiltraRecusaSubjectVazioEOkGravaOEscolhido()
        {
            Reiniciar();
            bool soValidos = false;
            int outraLoja = -1;
            object[] lista = null;
            AoAbrir<ConfigCert>(d =>
            {
                soValidos = C<CheckBox>(d, "checkBoxValido").Checked;
                C<TextBox>(d, "textBoxCert").Text = "";
                Clicar(d, "buttonOk_Click");
                C<TextBox>(d, "textBoxFiltro").Text = "OUTRA LOJA";
                Clicar(d, "buttonBuscarCert_Click");
                outraLoja = C<ListBox>(d, "lbCertificados").Items.Count;
                C<TextBox>(d, "textBoxFiltro").Text = "loja centro ";
                Clicar(d, "buttonBuscarCert_Click");
                lista = C<ListBox>(d, "lbCertificados").Items.Cast<object>().ToArray();
                Clicar(d, "buttonOk_Click");
            });
            ComJanela(j =>
            {
                // With BX.cfg deleted first, the subject and [CERTDB] flag found afterwards can
                // only come from the dialog's OK.
                File.Delete(Path.Combine(Pasta, "BX.cfg"));
                Clicar(j, "buttonCCert_Click");
                Assert.True(soValidos);
                Assert.Equal(new[] { "Informe o subject de um certificado." }, Mensagens);
                Assert.Equal(0, outraLoja);
                Assert.Equal(new object[] { Subject }, lista);
                Assert.Contains("[CERTSUB]" + Subject + "\r\n[CERTDB]False", Cfg);
            });
        }

        [Fact]
        public void CertificadoDoBancoTerminaNoDispositivoDeLicencaEOkGravaCertDb()
        {
            Reiniciar();
            // An active certificate for the branch, valid from a year ago until a year ahead.
            Executar("INSERT INTO DBO.BLOCOX_CERTIFICADO_DIGITAL (CODIGO_FILIAL, CERTIFICADO, DATA_INI_VALIDADE, DATA_FIM_VALIDADE, INATIVO) " +
                "VALUES (@F, @C, @I, @V, 0)", "@F", CodigoFilial, "@C", "1027A1B2C3D4E5F60718293A1027102710271027",
                "@I", DateTime.Today.AddYears(-1), "@V", DateTime.Today.AddYears(1));
            // What the licence device's COM activation gives under Mono.
            string dispositivo = null;
            // If activation throws, its message is the only message box the test expects.
            try { Type.GetTypeFromProgID("Licenca.Dispositivo"); }
            catch (Exception e) { dispositivo = e.Message; }
            int itens = -1;
            AoAbrir<ConfigCert>(d =>
            {
                C<CheckBox>(d, "chkUsaCertDb").Checked = true;
                Clicar(d, "buttonBuscarCert_Click");
                // The database option lists no certificates in the list box.
                itens = C<ListBox>(d, "lbCertificados").Items.Count;
                Clicar(d, "buttonOk_Click");
            });
            ComJanela(j =>
            {
                Clicar(j, "buttonCCert_Click");
                // It reads the branch's certificate and stops at the device, not at a null connection.
                Assert.Equal(new[] { dispositivo }, Mensagens);
                Assert.Equal(0, itens);
                Assert.Contains("[CERTSUB]" + Subject + "\r\n[CERTDB]True", Cfg);
            });
        }

        [Fact]
        public void ExecutarScriptsRodaOsSqlEmOrdemDeNomeESemNenhumAvisa()
        {
            Reiniciar();
            // The files are written in reverse name order, so a final value of 2 shows that name
            // order, not creation order, decides which runs first.
            string a = Path.Combine(Pasta, "01_inserir.sql"), b = Path.Combine(Pasta, "02_atualizar.sql");
            File.WriteAllText(b, "UPDATE DBO.LJ_BLOCOX_LOG_ENVIO_RETORNO SET COD_OCORRENCIA = 2 WHERE DESCRICAO = 'scripts'");
            File.WriteAllText(a, "INSERT INTO DBO.LJ_BLOCOX_LOG_ENVIO_RETORNO (COD_OCORRENCIA, DESCRICAO) VALUES (1, 'scripts')");
            try
            {
                ComJanela(j =>
                {
                    Clicar(j, "buttonExeScript_Click");
                    Assert.Empty(Mensagens);
                    Assert.Equal(2, Convert.ToInt32(Escalar("SELECT COD_OCORRENCIA FROM DBO.LJ_BLOCOX_LOG_ENVIO_RETORNO WHERE DESCRICAO = @D", "@D", "scripts")));
                    Apagar(a, b);
                    Clicar(j, "buttonExeScript_Click");
                    // Once the .sql files are gone, the message names the folder that was
                    // searched.
                    Assert.Equal("Não há scripts para execução no diretório:\n" + Application.StartupPath, Assert.Single(Mensagens));
                });
            }
            finally { Apagar(a, b); }
        }

        [Fact]
        public void CodigoDaFilialDigitadoBuscaOCnpj()
        {
            Reiniciar();
            ComJanela(j =>
            {
                var codigo = C<TextBox>(j, "textBoxCodigoFilial");
                // An unknown branch code leaves the CNPJ field empty; Validating is called
                // directly, as it would be on leaving the box.
                codigo.Text = "999999";
                Chamar(j, "textBoxCodigoFilial_Validating", codigo, new CancelEventArgs());
                Assert.Equal("", Texto(j, "txtCnpjFilial"));
                codigo.Text = CodigoFilial;
                Chamar(j, "textBoxCodigoFilial_Validating", codigo, new CancelEventArgs());
                Assert.Equal(Cnpj, Texto(j, "txtCnpjFilial"));
            });
        }

        [Fact]
        public void BuscarPendenciasContaRZeEMDesdeADataEscolhidaEMostraAMaisAntiga()
        {
            Reiniciar();
            ComJanela(j =>
            {
                // From Inicio there are 11 pending Z reductions on 2 ECFs, and the oldest one is
                // listed.
                Clicar(j, "btnBuscarPendencias_Click");
                Assert.Equal("Quantidade Redução Z não transmitidas: 11\nReferentes a 2 ECFs.\n\nTipo: RZ\nECF: " + Ecf2 + "\nData: " +
                    Inicio.AddDays(2).ToString("dd/MM/yyyy") + "\nCRO: 2\nCRZ: 17\nSituação: gerar\n", Texto(j, "richTextBoxPend"));
                C<RadioButton>(j, "rbEstoqueMensal").Checked = true;
                // Another branch's accepted stock of that month leaves it pending here.
                Executar("INSERT INTO DBO.LJ_BLOCOX_CONTROLE_GERA_XML (ID_BLOCOX, CODIGO_FILIAL, TIPO_ARQUIVO, ID_EQUIPAMENTO, CRO, CRZ, DATA_MES, SITUACAO) " +
                    "VALUES (2, @F, 'EM', '', 0, 0, @D, 6)", "@F", "000002", "@D", Inicio.AddMonths(1).AddDays(-1));
                Clicar(j, "btnBuscarPendencias_Click");
                Assert.Equal("Quantidade Estoque Mensal não transmitidos: 2\n\nTipo: EM\nData: " +
                    Inicio.AddMonths(1).AddDays(-1).ToString("dd/MM/yyyy") + "\nSituação: gerar\n", Texto(j, "richTextBoxPend"));
                C<RadioButton>(j, "rbReducaoZ").Checked = true;
                // A later start date narrows the count to 2 and is saved as [DATAINIBX] in BX.cfg.
                C<DateTimePicker>(j, "dateTimePickerIniBX").Value = Dia20;
                Clicar(j, "btnBuscarPendencias_Click");
                Assert.StartsWith("Quantidade Redução Z não transmitidas: 2\n", Texto(j, "richTextBoxPend"));
                Assert.EndsWith("[DATAINIBX]" + Dia20.ToString("yyyyMMdd") + "\r\n[CODIGOFILIAL]" + CodigoFilial, Cfg);
            });
        }

        [Fact]
        public void ResolverUmaRegeraAReducaoZRejeitadaETerminaAprovadaComRecibo()
        {
            Reiniciar();
            DateTime data = Inicio.AddDays(2);
            // A rejected record (SITUACAO 5, code 2) for Ecf2 with CRO 2 and CRZ 17.
            Executar("INSERT INTO DBO.LJ_BLOCOX_CONTROLE_GERA_XML (ID_BLOCOX, CODIGO_FILIAL, TIPO_ARQUIVO, ID_EQUIPAMENTO, CRO, CRZ, DATA_MES, SITUACAO, COD_RET_SEFAZ) " +
                "VALUES (2, @F, 'RZ', @E, 2, 17, @D, 5, 2)", "@F", CodigoFilial, "@E", Ecf2, "@D", data);
            // The file name is made of the type, the ECF, the date and the CRZ padded to four
            // digits; any earlier copies are deleted, so the checks below only see this run.
            string xml = Path.Combine(Pasta, "BLOCOX", "RZ" + Ecf2 + data.ToString("yyyyMMdd") + "0017.xml");
            string resposta = Path.Combine(Pasta, "BLOCOX", "RECIBO", "R_" + Path.GetFileName(xml));
            Apagar(xml, resposta);
            ComJanela(j =>
            {
                Clicar(j, "btnBuscarPendencias_Click");
                Assert.EndsWith("Situação: erro\n", Texto(j, "richTextBoxPend"));
                // The visible "Forçar regerar" reaches Main; without it the rejected file stays as it is.
                C<CheckBox>(j, "cbFRegerar").Checked = true;
                Clicar(j, "btnResolverUmaPendencia_Click");
                string recibo = (string)Escalar("SELECT RECIBO FROM DBO.LJ_BLOCOX_CONTROLE_GERA_XML WHERE ID_BLOCOX = 2 AND SITUACAO = 6");
                // The receipt must have the form of a GUID.
                Assert.Matches("^[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}$", recibo);
                Assert.Contains("ECF: " + Ecf2 + "\nCRO: 2\nCRZ: 17\nSITUACAO: 6\nCOD SEFAZ: 1\n", Texto(j, "richTextBoxResult"));
                Assert.Contains("RECIBO: " + recibo + "\n", Texto(j, "richTextBoxResult"));
                Assert.Contains("<Signature", File.ReadAllText(xml));
                Assert.Contains(recibo, File.ReadAllText(resposta));
                // The resolved record brings the count from 11 down to 10.
                Assert.StartsWith("Quantidade Redução Z não transmitidas: 10\n", Texto(j, "richTextBoxPend"));
            }, IeNova);
        }

        [Fact]
        public void ValidacaoMarcadaRecusaNoWebServiceDeValidacaoEMostraOMotivo()
        {
            Reiniciar();
            ComJanela(j =>
            {
                Clicar(j, "btnBuscarPendencias_Click");
                // The visible "Usar web service de validação" reaches Main: refused at once,
                // where a file sent without validation is consulted only a minute later.
                C<CheckBox>(j, "cbUsarWSDeValidacao").Checked = true;
                // With validation, the refusal must come back within 40 seconds.
                Assert.InRange(Resolver(j, "btnResolverUmaPendencia_Click"), 0, 40);
                Assert.Contains("SITUACAO: 5\nCOD SEFAZ: 2\nMSG SEFAZ: 1201", Texto(j, "richTextBoxResult"));
                Assert.Contains("2002 - Inscrição estadual inválida (ISENTO)", Texto(j, "richTextBoxResult"));
                // Exactly one record ends up rejected.
                Assert.Equal(1, Contar("SITUACAO = 5"));
            }, "ISENTO");
        }

        [Fact]
        public void ResolverTodasTransmiteAFilaDesdeADataUmaVezPorExecucao()
        {
            Reiniciar();
            ComJanela(j =>
            {
                // Before any search, this click gives the first expected message.
                Clicar(j, "btnResolverTodasPendencias_Click");
                C<DateTimePicker>(j, "dateTimePickerIniBX").Value = Dia20;
                Clicar(j, "btnBuscarPendencias_Click");
                Clicar(j, "btnResolverTodasPendencias_Click");
                Assert.Equal(2, Contar("DATA_MES = @D AND SITUACAO = 6 AND RECIBO <> ''", "@D", Dia20));
                // Only the two records from Dia20 moved past SITUACAO 1, so earlier pending
                // records were not sent.
                Assert.Equal(2, Contar("SITUACAO > 1"));
                string resultado = Texto(j, "richTextBoxResult");
                Assert.StartsWith("Fim: ", resultado);
                Assert.Equal(2, Regex.Matches(resultado, "Arquivo RZ ECF BE09141010001125000[12] " + Regex.Escape(Dia20.ToString("dd/MM/yyyy")) + " aprovado\\. Recibo = ").Count);
                Assert.StartsWith("Quantidade Redução Z não transmitidas: 0\n", Texto(j, "richTextBoxPend"));
                // A second full run in the same window is refused, which gives the second message.
                Clicar(j, "btnResolverTodasPendencias_Click");
                Assert.Equal(new[] { "Não há pendência a tratar ou a função 'Buscar Pendências' não foi executada.",
                    "Não é permitido executar essa função duas vezes.\nSaia do programa e entre novamente para executar." }, Mensagens);
            }, IeNova);
        }

        [Fact]
        public void ResolverTodasComValidacaoParaNaPrimeiraRejeicao()
        {
            Reiniciar();
            ComJanela(j =>
            {
                C<DateTimePicker>(j, "dateTimePickerIniBX").Value = Dia20;
                Clicar(j, "btnBuscarPendencias_Click");
                C<CheckBox>(j, "cbUsarWSDeValidacao").Checked = true;
                // Stops at the first rejection, within 40 seconds, with no record waiting or
                // approved.
                Assert.InRange(Resolver(j, "btnResolverTodasPendencias_Click"), 0, 40);
                Assert.Contains(" rejeitado. 1201", Texto(j, "richTextBoxResult"));
                Assert.Equal(1, Contar("SITUACAO = 5"));
                Assert.Equal(0, Contar("SITUACAO IN (4, 6)"));
                Assert.StartsWith("Quantidade Redução Z não transmitidas: 2\n", Texto(j, "richTextBoxPend"));
            }, "ISENTO");
        }

        [Fact]
        public void InterromperEncerraResolverUmaDeEstoqueVazioPermitidoAposATransmissao()
        {
            Reiniciar();
            DateTime mes = Inicio.AddMonths(1).AddDays(-1);
            string xml = Path.Combine(Pasta, "BLOCOX", "EM" + mes.ToString("yyyyMM") + ".xml");
            Apagar(xml);
            const string estoque = "UPDATE DBO.ESTOQUE_PRODUTOS SET FILIAL = @PARA WHERE FILIAL = @DE";
            // Moving the branch's stock rows to another FILIAL value leaves the month empty;
            // finally moves them back.
            Executar(estoque, "@DE", "LOJA CENTRO", "@PARA", "SEM ESTOQUE");
            try
            {
                ComJanela(j =>
                {
                    C<RadioButton>(j, "rbEstoqueMensal").Checked = true;
                    Clicar(j, "btnBuscarPendencias_Click");
                    // "Permite enviar estoque vazio": without it the empty month is not generated at all.
                    C<CheckBox>(j, "cbEstoqueVazio").Checked = true;
                    // "Interromper Processamento" once the file waits at SEFAZ, or after 40 s.
                    var relogio = Stopwatch.StartNew();
                    // This timer ticks on the UI loop while the Resolver handler pumps messages,
                    // polls for a record waiting at SEFAZ (SITUACAO 4) and then clicks
                    // "Interromper Processamento".
                    var vigia = new System.Windows.Forms.Timer { Interval = 250, Enabled = true };
                    vigia.Tick += (s, e) =>
                    {
                        if (Contar("SITUACAO = 4") > 0 || relogio.Elapsed.TotalSeconds > 40)
                        {
                            vigia.Dispose();
                            Clicar(j, "btnInterromperProcessamento_Click");
                        }
                    };
                    // After the interruption, the handler must return within 30 seconds, leaving
                    // the record waiting and printing no result block.
                    Assert.InRange(Resolver(j, "btnResolverUmaPendencia_Click"), 0, 30);
                    Assert.Equal(1, Contar("TIPO_ARQUIVO = 'EM' AND DATA_MES = @D AND SITUACAO = 4", "@D", mes));
                    Assert.Contains("Fim: ", Texto(j, "richTextBoxResult"));
                    Assert.DoesNotContain("SITUACAO:", Texto(j, "richTextBoxResult"));
                    // The generated month file contains no products.
                    Assert.DoesNotContain("<Produto>", File.ReadAllText(xml));
                }, IeNova);
            }
            finally { Executar(estoque, "@DE", "SEM ESTOQUE", "@PARA", "LOJA CENTRO"); }
        }

        [Fact]
        public void VerificarPendenciasMostraOPainelEProcessoAutomaticoTravaOsControles()
        {
            Reiniciar();
            ComJanela(j =>
            {
                var painel = C<GroupBox>(j, "gbPendencias");
                // These controls must be disabled while the automatic process runs and enabled
                // again when it is finished.
                string[] travados = { "btnResolverUmaPendencia", "btnResolverTodasPendencias", "btnInterromperProcessamento", "cbFRegerar",
                    "cbUsarWSDeValidacao", "gbTipoDeArquivo", "buttonExeScript", "buttonCCert", "buttonIniciarProcessoAuto" };
                Assert.False(painel.Visible);
                Clicar(j, "buttonVerificarPendencias_Click");
                Assert.True(painel.Visible);
                Clicar(j, "buttonIniciarProcessoAuto_Click");
                Assert.All(travados, n => Assert.False(C<Control>(j, n).Enabled, n));
                Assert.True(C<Control>(j, "buttonFinalizarProcessoAuto").Enabled);
                Clicar(j, "buttonFinalizarProcessoAuto_Click");
                Assert.All(travados, n => Assert.True(C<Control>(j, n).Enabled, n));
                Assert.False(C<Control>(j, "buttonFinalizarProcessoAuto").Enabled);
                Clicar(j, "buttonVerificarPendencias_Click");
                Assert.False(painel.Visible);
            });
        }
    }
}
