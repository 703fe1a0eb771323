using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace BlocoX.Tests
{
    /// <summary>
    /// What the tests share: the stand-ins started by stubs/start.sh (ports from BLOCOX_SQL_PORT), the
    /// program's folder (the test assembly's, where LPBlocoX and Beltaro.BlocoX keep BX.cfg) and the data
    /// of stubs/sqlserver/dados.sql.
    /// </summary>
    static class Ambiente
    {
        public static readonly string Servidor = "127.0.0.1," + (Environment.GetEnvironmentVariable("BLOCOX_SQL_PORT") ?? "14330");
        public const string BD = "ERPLOJA";
        public const string Usuario = "blocox";
        public const string Senha = "blocox123";
        public static readonly string Conexao = "data source=" + Servidor + ";initial catalog=" + BD + ";user id=" + Usuario + ";password=" + Senha + ";";
        public const string CodigoFilial = "000001";
        public const string Cnpj = "11222333000181";
        public const string Subject = "CN=LOJA CENTRO LTDA:11222333000181, OU=Teste, O=ICP-Brasil, C=BR";
        public static readonly string Pasta = Path.GetDirectoryName(typeof(Ambiente).Assembly.Location);
        /// <summary>Início do Bloco X nos testes: o primeiro dia de dois meses atrás, onde começam os dados.</summary>
        public static readonly DateTime Inicio = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-2);

        /// <summary>
        /// Puts the Bloco X tables back as the data has them (only the first Z reduction of ECF 1 sent) and
        /// writes the BX.cfg that points at the SQL Server stand-in, with the store's certificate.
        /// </summary>
        public static void Reiniciar()
        {
            Executar("DELETE FROM DBO.LJ_BLOCOX_XML");
            Executar("DELETE FROM DBO.LJ_BLOCOX_LOG_ENVIO_RETORNO");
            Executar("DELETE FROM DBO.BLOCOX_CERTIFICADO_DIGITAL");
            Executar("DELETE FROM DBO.LJ_BLOCOX_CONTROLE_GERA_XML WHERE ID_BLOCOX <> @ID", "@ID", 1);
            File.WriteAllText(Path.Combine(Pasta, "BX.cfg"),
                "[SERVIDOR]" + Servidor + "\r\n[BD]" + BD + "\r\n[USUARIO]" + Usuario + "\r\n[SENHA]" + Senha + "\r\n[AW]False\r\n" +
                "[CONSTR]" + Conexao + "\r\n[CERTSUB]" + Subject + "\r\n[CERTDB]False\r\n[DATAINIBX]" + Inicio.ToString("yyyyMMdd"));
        }

        /// <summary>Runs a statement with its values as parameters (name, value, name, value...).</summary>
        public static int Executar(string sql, params object[] parametros)
        {
            using (var conexao = new SqlConnection(Conexao))
            using (var comando = Comando(conexao, sql, parametros))
                return comando.ExecuteNonQuery();
        }

        public static object Escalar(string sql, params object[] parametros)
        {
            using (var conexao = new SqlConnection(Conexao))
            using (var comando = Comando(conexao, sql, parametros))
                return comando.ExecuteScalar();
        }

        static SqlCommand Comando(SqlConnection conexao, string sql, object[] parametros)
        {
            conexao.Open();
            var comando = new SqlCommand(sql, conexao);
            for (int i = 0; i < parametros.Length; i += 2)
                comando.Parameters.AddWithValue((string)parametros[i], parametros[i + 1]);
            return comando;
        }

        /// <summary>Waits up to the given seconds for the condition; returns whether it came true.</summary>
        public static bool Aguardar(Func<bool> condicao, int segundos)
        {
            var relogio = Stopwatch.StartNew();
            while (!condicao())
            {
                if (relogio.Elapsed.TotalSeconds > segundos)
                    return false;
                Thread.Sleep(250);
            }
            return true;
        }

        /// <summary>Calls a method of the object, public or not, as the program's own events and timer do.</summary>
        public static object Chamar(object alvo, string metodo, params object[] argumentos)
        {
            try
            {
                return alvo.GetType().GetMethod(metodo, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(alvo, argumentos);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>A field or property of the object, public or not.</summary>
        public static T Campo<T>(object alvo, string nome)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            var campo = alvo.GetType().GetField(nome, flags);
            return (T)(campo != null ? campo.GetValue(alvo) : alvo.GetType().GetProperty(nome, flags).GetValue(alvo));
        }
    }
}
