/*
 * Runs a SQL text batch as one transaction on a connection that is already open and returns the
 * number of rows affected.
 */
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;

namespace Beltaro.BlocoX.Util
{
    public class SqlUtil
    {
        /// <summary>
        /// Must be set before ExecuteScripts meets a SqlException, because the catch block logs
        /// through it.
        /// </summary>
        internal static Log Log { get; set; }
        public static int ExecuteScripts(SqlConnection sqlCon, string command)
        {
            int rowsAffected = 0;
            // A null or closed connection returns 0 without running anything, which is the same
            // value as a batch rolled back after ExecuteNonQuery fails.
            if (sqlCon == null || sqlCon.State != ConnectionState.Open) return rowsAffected;

            using (SqlTransaction sqlTransaction = sqlCon.BeginTransaction())
            {
                SqlCommand sqlCommand = sqlCon.CreateCommand();
                sqlCommand.Connection = sqlCon;

                if (command != null)
                    sqlCommand.CommandText = command;

                sqlCommand.CommandType = CommandType.Text;

                try
                {
                    sqlCommand.Transaction = sqlTransaction;
                    rowsAffected = sqlCommand.ExecuteNonQuery();
                    sqlTransaction.Commit();
                } catch (SqlException e)
                {
                    sqlTransaction.Rollback();
                    Log.RegistrarLog(Log.LogDestino.Arquivo, Log.Ocorrencia.IniciarBXErro, e.Message, 0);
                }
            }

            return rowsAffected;
        }
    }
}
