/*
 * Runs SQL text against the database described by a DadosAcesso, opening a fresh connection for
 * each call and closing it afterwards. LoadSelect returns Dapper rows, while LoadUpdate and
 * LoadInsert execute a statement and return null. Transactions are tracked only as the EmTransacao
 * and RollBackAutomatico flags on DadosAcesso: BeginTran sets them, and CommitTran and
 * RollBackTran clear them. Each Load method calls RollBackTran when it fails while both flags are
 * true. No SqlTransaction is created here, so each statement runs on its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Dapper;
using Beltaro.Inventory.Core.Domain;

namespace Beltaro.BlocoX
{
    internal class GetTable
    {
        #region Construtor
        /// <summary>        
        /// Checa dados de acesso 
        /// </summary>
        /// <param name="dadosAcesso"></param>
        public GetTable(DadosAcesso dadosAcesso)
        {
            this.DadosAcesso = dadosAcesso;
        }
        #endregion

        #region Propriedades
        private DadosAcesso DadosAcesso { get; set; }
        public Boolean EmTransacao
        {
            get
            {
                return this.DadosAcesso.EmTransacao;
            }
        }
        #endregion
        #region Métodos

        /// <summary>
        /// Método que retorna uma conexão ao banco de dados.
        /// </summary>
        /// <returns></returns>
        private SqlConnection CriarConexao()
        {
            // Any failure while building or opening the connection is swallowed and reported only
            // as a null return; the open error itself is not passed on.
            try
            {
                ConexaoPriviNia conexao = new ConexaoPriviNia(this.DadosAcesso);
                SqlConnection cnx = conexao.Connection();

                if (cnx.State != ConnectionState.Open)
                    cnx.Open();
                return cnx;
            }
            catch (Exception)
            {
            }
            return null;
        }


        /// <summary>
        /// Método que retorna o resultado de uma consulta.
        /// </summary>
        /// <param name="strInstrucaoSql"></param>
        /// <returns></returns>
        public List<object> LoadSelect(string strInstrucaoSql, int Timeout = -1)
        {
            string strMetodo = "";

            var cnx = CriarConexao(); // conexão aberta
            try
            {
                strMetodo = "Query";

                // A negative Timeout, including the default -1, becomes 120 seconds; zero and
                // positive values pass through unchanged, and in ADO.NET zero means no time limit.
                if (Timeout < 0) 
                    Timeout = 120;

                // Resolves to Dapper's non-generic Query, since the generic trimming Query in
                // DapperExtensions cannot infer its type argument here. Each item is therefore a
                // Dapper dynamic row, and the buffered result is fully read before Close.
                List<object> lista = cnx.Query(strInstrucaoSql, commandTimeout: Timeout).ToList<object>();
                cnx.Close();
                cnx.Dispose();
                return lista;
            }
            catch (Exception ex)
            {
                string strErroRollback = "";
                // Rollback runs only inside a transaction with automatic rollback, and a rollback
                // error is appended to the message instead of replacing the original exception.
                if (this.DadosAcesso.EmTransacao && this.DadosAcesso.RollBackAutomatico)
                {
                    try { this.RollBackTran(); }
                    catch (Exception ex1) { strErroRollback = " Erro rollback: " + ex1.Message; }
                }
                try
                {
                    cnx.Close();
                    cnx.Dispose();
                }
                catch (Exception) { }
                // Wraps the error with the step reached, the SQL text and the message, e.g.
                // "LoadSelect(Query)[SELECT 1] <message>", and keeps the original as
                // InnerException.
                throw new Exception("LoadSelect(" + strMetodo + ")[" + strInstrucaoSql + "] " + ex.Message + strErroRollback, ex);
            }

        }

        /// <summary>
        /// Método que executa um comando update.
        /// </summary>
        /// <returns></returns>
        public List<object> LoadUpdate(string strInstrucaoSql, int Timeout = -1)
        {
            string strMetodo = "";
            SqlConnection cnx = null;

            cnx = CriarConexao();
            try
            {
                // strMetodo records the last step reached so the wrapped error can name it; for
                // example, a failing execute yields "LoadUpdate(ExecuteScalar)[...]".
                strMetodo = "new SqlCommand";
                using (SqlCommand cmd = new SqlCommand(strInstrucaoSql, cnx))
                {
                    strMetodo = "CommandType";
                    cmd.CommandType = CommandType.Text;
                    if (Timeout < 0) Timeout = 120;
                    if (Timeout >= 0) cmd.CommandTimeout = Timeout;

                    strMetodo = "ExecuteScalar";
                    // The scalar result is discarded; on success the method returns null.
                    cmd.ExecuteScalar();
                    cmd.Dispose();
                }
                cnx.Close();
                cnx.Dispose();
                //Retorna sem o retorno do comando.
                return null;
            }
            catch (Exception ex)
            {
                string strErroRollback = "";
                if (this.DadosAcesso.EmTransacao && this.DadosAcesso.RollBackAutomatico)
                {
                    try { this.RollBackTran(); }
                    catch (Exception ex1) { strErroRollback = " Erro rollback: " + ex1.Message; }
                }
                try
                {
                    // cnx is null here when CriarConexao failed, hence the check before closing.
                    if (cnx != null)
                    {
                        cnx.Close();
                        cnx.Dispose();
                    }
                }
                catch (Exception) { }
                throw new Exception("LoadUpdate(" + strMetodo + ")[" + strInstrucaoSql + "] " + ex.Message + strErroRollback, ex);
            }
        }

        /// <summary>
        /// Retorna a carga do Insert
        /// </summary>
        /// <returns></returns>
        public List<object> LoadInsert(string strInstrucaoSql, int Timeout = -1)
        {
            string strMetodo = "";
            SqlConnection cnx = null;

            cnx = CriarConexao();
            try
            {
                strMetodo = "new StringBuilder";
                StringBuilder strInsertInto = new StringBuilder(strInstrucaoSql);

                strMetodo = "new SqlCommand";
                using (SqlCommand cmd = new SqlCommand(strInsertInto.ToString(), cnx))
                {
                    strMetodo = "CommandType.Text";
                    cmd.CommandType = CommandType.Text;
                    if (Timeout < 0) Timeout = 120;
                    if (Timeout >= 0) cmd.CommandTimeout = Timeout;

                    strMetodo = "ExecuteNonQuery()";
                    // The affected-row count is discarded; on success control falls through to the
                    // null return after the try.
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();
                }
                cnx.Close();
                cnx.Dispose();
            }
            catch (Exception ex)
            {
                string strErroRollback = "";
                if (this.DadosAcesso.EmTransacao && this.DadosAcesso.RollBackAutomatico)
                {
                    try { this.RollBackTran(); }
                    catch (Exception ex1) { strErroRollback = " Erro rollback: " + ex1.Message; }
                }
                try
                {
                    if (cnx != null)
                    {
                        cnx.Close();
                        cnx.Dispose();
                    }
                }
                catch (Exception) { }
                throw new Exception("LoadInsert(" + strMetodo + ")[" + strInstrucaoSql + "] " + ex.Message + strErroRollback, ex);
            }
            return null;
        }
        #endregion

        #region Métodos BDTranL
        /// <summary>
        /// Método que inicia uma transação com o banco de dados.
        /// </summary>
        /// <param name="RollBackAutomatico">Indica se ocorrer erro, se deve ser efetuado o Roolback automaticamente.</param>
        public void BeginTran(bool RollBackAutomatico = true)
        {
            try
            {
                // A nested call while a transaction is already flagged leaves the existing
                // RollBackAutomatico choice unchanged.
                if (!this.DadosAcesso.EmTransacao)
                {
                    this.DadosAcesso.EmTransacao = true;
                    this.DadosAcesso.RollBackAutomatico = RollBackAutomatico;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Método que dá Commit na transação aberta.
        /// </summary>
        public void CommitTran()
        {
            try
            {
                // Only clears the flag; nothing is sent to the database, because each statement
                // already ran and finished on its own connection.
                if (this.DadosAcesso.EmTransacao)
                {
                    this.DadosAcesso.EmTransacao = false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // Runs even when no transaction was open, so RollBackAutomatico is true afterwards.
            this.DadosAcesso.RollBackAutomatico = true;
        }

        /// <summary>
        /// Método que dá RolBack na transação aberta.
        /// </summary>
        public void RollBackTran()
        {
            try
            {
                // Same effect on the flags as CommitTran; the Load methods call this on failure,
                // which ends the transaction state before they throw.
                if (this.DadosAcesso.EmTransacao)
                {
                    this.DadosAcesso.EmTransacao = false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            this.DadosAcesso.RollBackAutomatico = true;
        }

        #endregion
    }
}
