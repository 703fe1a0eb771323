using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using Beltaro.BlocoX;
using Xunit;

namespace BlocoX.Tests
{
    /// <summary>
    /// The SQL Server stand-in (stubs/sqlserver, started by stubs/start.sh) through SqlConnection, with the
    /// T-SQL forms the program sends. BLOCOX_SQL_CONNECTION overrides the connection string.
    /// </summary>
    public class ServidorSqlTests
    {
        static readonly string Conexao = Environment.GetEnvironmentVariable("BLOCOX_SQL_CONNECTION")
            ?? "data source=127.0.0.1," + (Environment.GetEnvironmentVariable("BLOCOX_SQL_PORT") ?? "14330")
               + ";initial catalog=ERPLOJA;user id=blocox;password=blocox123;";

        static SqlConnection Abrir(string extra = "")
        {
            var c = new SqlConnection(Conexao + extra);
            c.Open();
            return c;
        }

        [Fact]
        public void SenhaErradaRecusadaNoLogin()
        {
            var ex = Assert.Throws<SqlException>(() => Abrir("password=errada;"));
            Assert.Contains("Login failed", ex.Message);
        }

        [Fact]
        public void TopDevolveUmaLinhaComOsTiposDoSqlServer()
        {
            using (var c = Abrir())
            {
                var cmd = new SqlCommand("SELECT TOP 1 LCF.CODIGO_FILIAL, LCF.CONTADOR_REINICIO_OPERACAO AS CRO, "
                    + "LCF.QTDE_REDUCOES_Z AS CRZ, DATA_FISCAL AS DATA_MES, C.CGC_CPF FROM LOJA_CONTROLE_FISCAL LCF "
                    + "INNER JOIN LOJAS_VAREJO LV ON LCF.CODIGO_FILIAL = LV.CODIGO_FILIAL "
                    + "INNER JOIN FILIAIS F ON LV.FILIAL = F.FILIAL "
                    + "INNER JOIN CADASTRO_CLI_FOR C ON F.CLIFOR = C.CLIFOR "
                    + "WHERE LCF.CODIGO_FILIAL = @pCodigoFilial ORDER BY LCF.DATA_HORA_REDUCAO_Z DESC", c);
                cmd.Parameters.AddWithValue("@pCodigoFilial", "000001");
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal("000001", r.GetString(r.GetOrdinal("CODIGO_FILIAL")).Trim());
                    Assert.Equal("11222333000181", r.GetString(r.GetOrdinal("CGC_CPF")).Trim());
                    Assert.True(r.GetInt16(r.GetOrdinal("CRO")) > 0);
                    Assert.True(r.GetInt16(r.GetOrdinal("CRZ")) > 0);
                    Assert.True(r.GetDateTime(r.GetOrdinal("DATA_MES")) < DateTime.Today);
                    Assert.False(r.Read());
                }
            }
        }

        [Fact]
        public void ParametrosDaFilialComNolockEFuncao()
        {
            using (var c = Abrir())
            {
                var cmd = new SqlCommand("SELECT CONFIG_BLOCOX.URL_ENVIO, CLIFOR.UF, DBO.FX_LJ_OBTER_ECNPJ_A1(@CodigoFilial) AS CERT_SUBJECT "
                    + " FROM DBO.LOJAS_VAREJO (NOLOCK) LOJA "
                    + " INNER JOIN DBO.CADASTRO_CLI_FOR(NOLOCK) CLIFOR ON LOJA.FILIAL = CLIFOR.NOME_CLIFOR "
                    + " INNER JOIN DBO.LX_CONFIG_BLOCOX CONFIG_BLOCOX ON CONFIG_BLOCOX.UF = CLIFOR.UF "
                    + " WHERE LOJA.CODIGO_FILIAL = @CodigoFilial AND CONFIG_BLOCOX.INATIVO = 0 ", c);
                cmd.Parameters.AddWithValue("@CodigoFilial", "000001");
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal("SC", r.GetString(1).Trim());
                    Assert.Equal("CN=LOJA CENTRO LTDA:11222333000181, OU=Teste, O=ICP-Brasil, C=BR", r.GetString(2));
                    Assert.StartsWith("http://127.0.0.1:", r.GetString(0));
                }
            }
        }

        [Fact]
        public void TransacaoDesfeitaEConfirmada()
        {
            string descricao = "teste " + Guid.NewGuid();
            using (var c = Abrir())
            {
                Func<SqlTransaction, int> inserir = tr =>
                {
                    var cmd = new SqlCommand("INSERT INTO DBO.LJ_BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, "
                        + "DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA) VALUES (@id, @filial, 1, GETDATE(), @descricao, GETDATE())", c, tr);
                    cmd.Parameters.AddWithValue("@id", 1);
                    cmd.Parameters.AddWithValue("@filial", "000001");
                    cmd.Parameters.AddWithValue("@descricao", descricao);
                    return cmd.ExecuteNonQuery();
                };
                Func<int> contar = () =>
                {
                    var cmd = new SqlCommand("SELECT COUNT(*) FROM DBO.LJ_BLOCOX_LOG_ENVIO_RETORNO WHERE DESCRICAO = @descricao", c);
                    cmd.Parameters.AddWithValue("@descricao", descricao);
                    return (int)cmd.ExecuteScalar();
                };

                using (SqlTransaction tr = c.BeginTransaction())
                {
                    Assert.Equal(1, inserir(tr));
                    tr.Rollback();
                }
                Assert.Equal(0, contar());

                using (SqlTransaction tr = c.BeginTransaction())
                {
                    Assert.Equal(1, inserir(tr));
                    tr.Commit();
                }
                Assert.Equal(1, contar());
            }
        }

        [Fact]
        public void ErroLXNAOGERADoProcedimentoChegaComoSqlException()
        {
            // The stock of the current month is not closed yet: the procedure refuses to generate it.
            using (var c = Abrir())
            {
                var cmd = new SqlCommand("EXEC DBO.LX_BLOCOX_GERA_XML_ESTOQUE '000001', '" + DateTime.Today.ToString("yyyyMMdd") + "', '000123', 0, 0", c);
                var ex = Assert.Throws<SqlException>(() => cmd.ExecuteNonQuery());
                Assert.Contains("@LXNAOGERA", ex.Message);
            }
        }

        [Fact]
        public void TabelaGlobalViveEnquantoASessaoQueACriou()
        {
            // Bloqueio's lock: the CREATE of a ## table that exists fails, and the table goes with its session.
            string tabela = "##TB_TESTE_" + Guid.NewGuid().ToString("N");
            string bloquear = "DECLARE @OBJECT_ID INT;" + Environment.NewLine
                + " DECLARE @HOSTNAME VARCHAR(25) " + Environment.NewLine
                + " SET @HOSTNAME = HOST_NAME() " + Environment.NewLine
                + " SET @OBJECT_ID = OBJECT_ID(N'TEMPDB.." + tabela + "');  " + Environment.NewLine
                + "     CREATE TABLE " + tabela + "(TERMINAL CHAR(3), HOSTNAME VARCHAR(25))" + Environment.NewLine
                + "     INSERT INTO " + tabela + Environment.NewLine
                + "     VALUES('001', @HOSTNAME) ";
            using (SqlConnection outra = Abrir("Pooling=false;"))
            {
                using (SqlConnection dona = Abrir("Pooling=false;"))
                {
                    new SqlCommand(bloquear, dona).ExecuteNonQuery();
                    Assert.Throws<SqlException>(() => new SqlCommand(bloquear, outra).ExecuteNonQuery());
                    Assert.Equal("001", new SqlCommand("SELECT TERMINAL FROM " + tabela, outra).ExecuteScalar());
                }
                // The stand-in, like SQL Server, drops it once it has seen the session end.
                var existe = new SqlCommand("SELECT OBJECT_ID(N'TEMPDB.." + tabela + "')", outra);
                for (int i = 0; i < 50 && existe.ExecuteScalar() != DBNull.Value; i++) Thread.Sleep(100);
                Assert.Equal(1, new SqlCommand(bloquear, outra).ExecuteNonQuery());
                new SqlCommand(" IF OBJECT_ID(N'TEMPDB.." + tabela + "') IS NOT NULL begin; drop table " + tabela + " end;", outra).ExecuteNonQuery();
                Assert.Equal(DBNull.Value, existe.ExecuteScalar());
            }
        }

        [Fact]
        public void BloqueioDoProcessamentoDeEstoqueEntreSessoes()
        {
            // Bloqueio asks for MARS and unlocks on the connection whose locking reader it never closed.
            string cfg = Path.Combine(Path.GetDirectoryName(typeof(Bloqueio).Assembly.Location), "BX.cfg");
            string antes = File.Exists(cfg) ? File.ReadAllText(cfg) : null;
            File.WriteAllText(cfg, "[CONSTR]" + Conexao);
            try
            {
                // A POS started earlier in this run keeps its lock while its session lasts: the test starts without it.
                Ambiente.Executar(" IF OBJECT_ID(N'TEMPDB..##TB_PROCESSAMENTO_ESTOQUE') IS NOT NULL begin; drop table ##TB_PROCESSAMENTO_ESTOQUE end;");
                var dona = new Bloqueio();
                Assert.True(dona.BloquearProcessamentoEstoque());
                Assert.False(new Bloqueio().BloquearProcessamentoEstoque());
                dona.DesbloquearProcessamentoEstoque();
                var outra = new Bloqueio();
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
