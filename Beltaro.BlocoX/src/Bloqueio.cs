/*
 * Serializes stock processing across processes by using a SQL Server global temporary table as a
 * lock. BloquearProcessamentoEstoque tries to create ##TB_PROCESSAMENTO_ESTOQUE on a connection
 * the instance keeps open, and DesbloquearProcessamentoEstoque drops that table and closes the
 * connection. A global temporary table lives as long as its creating session stays open, so the
 * lock is held while the connection stays open. A second creator's error becomes a false result.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Beltaro.BlocoX.Util;

namespace Beltaro.BlocoX
{
    public class Bloqueio
    {
        private SqlConnection conn;
        /// <summary>
        /// True between a successful lock and the next unlock. Repeated lock calls return early
        /// while it is set, and unlock does nothing when it is clear.
        /// </summary>
        private bool BloqueioRealizado { get; set; }
        private string ConnectionString { get; set; }
        public Bloqueio()
        {
            ConnectionString = ConnectionStringUtil.GetConnectionString();
            ConnectionString += "MultipleActiveResultSets = True";
            conn = new SqlConnection(ConnectionString);
        }
        public bool BloquearProcessamentoEstoque()
        {
            if (BloqueioRealizado)
                return true;
            // Unlock sets the connection to null, so a lock taken after an unlock builds a new
            // connection from the stored connection string.
            if (conn == null)
                conn = new SqlConnection(ConnectionString);
            string sCommand = "";


            // Objecto para bloquear o processamento das NFCs ao mesmo tempo para evitar duplicação dos 
            // Registros de movimentações duplicadas

            sCommand = sCommand + "DECLARE @OBJECT_ID INT;" + Environment.NewLine;
            sCommand = sCommand + " DECLARE @HOSTNAME VARCHAR(25) " + Environment.NewLine;
            sCommand = sCommand + " SET @HOSTNAME = HOST_NAME() " + Environment.NewLine;
            sCommand = sCommand + " SET @OBJECT_ID = OBJECT_ID(N'TEMPDB..##TB_PROCESSAMENTO_ESTOQUE');  " + Environment.NewLine;

            // Plain CREATE with no existence check: if another session already holds the table,
            // this statement fails, and that failure is what makes the table act as a lock.
            sCommand = sCommand + "     CREATE TABLE ##TB_PROCESSAMENTO_ESTOQUE(TERMINAL CHAR(3), HOSTNAME VARCHAR(25))" + Environment.NewLine;

            sCommand = sCommand + "     INSERT INTO ##TB_PROCESSAMENTO_ESTOQUE" + Environment.NewLine;
            sCommand = sCommand + "     VALUES('001', @HOSTNAME) ";
            // Open is outside the try, so a connection failure propagates instead of returning
            // false. A connection left open by a refused attempt is used again.
            if (conn.State != ConnectionState.Open)
                conn.Open();
            try
            {
                using (SqlCommand cmd = new SqlCommand(sCommand, conn))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.ExecuteReader();
                }
                // Set only after the command ran without error; any exception, including the table
                // already existing, goes to the catch and yields false.
                BloqueioRealizado = true;
            }
            catch (Exception)
            {
                BloqueioRealizado = false;
            }
            return BloqueioRealizado;
        }
        public void DesbloquearProcessamentoEstoque()
        {
            if (BloqueioRealizado)
            {
                string sCommand = " DECLARE @OBJECT_ID INT;" + "\r" + "\n" +
                                  " DECLARE @HOSTNAME VARCHAR(25) " + "\r" + "\n" +
                                  " SET @HOSTNAME = HOST_NAME() " + "\r" + "\n" +
                                  " SET @OBJECT_ID = OBJECT_ID(N'TEMPDB..##TB_PROCESSAMENTO_ESTOQUE');  " + "\r" + "\n" +
                                  " IF @OBJECT_ID IS NOT NULL " + "\r" + "\n" + " begin; " + "\r" + "\n" +
                                  " drop table ##TB_PROCESSAMENTO_ESTOQUE " + "\r" + "\n" + " end;";
                try
                {
                    using (SqlCommand cmd = new SqlCommand(sCommand, conn))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.ExecuteReader();
                    }
                }
                catch (Exception)
                {
                    // A failure here propagates before the close and the flag reset below, so the
                    // instance still reports the lock as held and keeps its connection.
                    throw;
                }
                if (conn.State == ConnectionState.Open)
                    conn.Close();
                conn = null;
            }
            BloqueioRealizado = false;
        }
    }
}
