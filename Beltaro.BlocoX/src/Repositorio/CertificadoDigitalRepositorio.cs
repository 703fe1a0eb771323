/*
 * Stores and reads certificate rows of BLOCOX_CERTIFICADO_DIGITAL per branch code and builds a
 * branch's identification string. The two write methods open a fresh connection from
 * ConnectionStringUtil for each statement and add each affected-row count to the shared static
 * contador. The two read methods use the caller's connection, opening it only if needed and
 * leaving it open. Caught SqlExceptions are re-thrown as plain Exceptions that carry only the
 * message.
 */
using System;
using System.Data.SqlClient;
using Dapper;
using Beltaro.BlocoX.Models;
using Beltaro.BlocoX.Transmissao.PriviNia.DTO;
using Beltaro.BlocoX.Util;

namespace Beltaro.BlocoX.Repositorio
{
    public class CertificadoDigitalRepositorio
    {
        /// <summary>
        /// Shared across all callers and never reset here, so a caller wanting a per-call count
        /// must zero it through Contador first.
        /// </summary>
        private static int contador = 0;

        public static int Contador { get => contador; set => contador = value; }

        /// <summary>
        /// Inserts a row when the branch has no active row with exactly these start and end dates.
        /// Otherwise it updates every active row of the branch, but only when the current server
        /// time lies between the new start date and one day past the new end date. The rows from
        /// the trailing SELECT are dropped by ExecuteNonQuery.
        /// </summary>
        public static void InserirCadeiaDeCertificadoNoBancoDeDados(CertificadoDigitalModel certificadoDigitalModel)
        {
            // A null certificate fails before any connection opens; a null Codigo_filial instead
            // throws NullReferenceException at the Replace below.
            if (certificadoDigitalModel.CertificadoCripto == null)
            {
                throw new Exception("Antes de prosseguir será necessário informar um certificado válido na pesquisa.");
            }
            string cnx = ConnectionStringUtil.GetConnectionString();

            try
            {
                using (SqlConnection sqlCon = new SqlConnection(cnx))
                {
                    // DateAdd moves the window's upper bound one day later, so an end date stored
                    // at midnight keeps matching until midnight of the following day.
                    string strQuery = "IF NOT EXISTS(SELECT TOP 1 * FROM DBO.BLOCOX_CERTIFICADO_DIGITAL "
                              + "WHERE DATA_INI_VALIDADE = @DATA_INI_VALIDADE AND DATA_FIM_VALIDADE = @DATA_FIM_VALIDADE AND INATIVO = 0 AND CODIGO_FILIAL = @CODIGO_FILIAL) "
                              + "BEGIN "
                              + "INSERT INTO dbo.BLOCOX_CERTIFICADO_DIGITAL(CODIGO_FILIAL, "
                              + "                                           CERTIFICADO, "
                              + "                                           DATA_INI_VALIDADE, "
                              + "                                           DATA_FIM_VALIDADE, "
                              + "                                           INATIVO, "
                              + "                                           DATA_PARA_TRANSFERENCIA) VALUES(@codigo_filial, @certificado, @data_ini_validade, @data_fim_validade, @inativo, getdate()) "
                              + "SELECT TOP 1 * FROM dbo.BLOCOX_CERTIFICADO_DIGITAL where getdate() between @data_ini_validade and DateAdd(day, 1, @data_fim_validade ) AND INATIVO = 0 and CODIGO_FILIAL = @codigo_filial "
                              + "END "
                              + "ELSE "
                              + "BEGIN "
                              + "UPDATE dbo.BLOCOX_CERTIFICADO_DIGITAL SET CODIGO_FILIAL = @codigo_filial, CERTIFICADO = @certificado, DATA_INI_VALIDADE = @data_ini_validade, DATA_FIM_VALIDADE = @data_fim_validade , INATIVO = @inativo, DATA_PARA_TRANSFERENCIA = getdate()  where getdate() between @data_ini_validade and DateAdd(day,1, @data_fim_validade) AND INATIVO = 0  and CODIGO_FILIAL = @codigo_filial "
                              + "SELECT TOP 1 * FROM dbo.BLOCOX_CERTIFICADO_DIGITAL where getdate() between @data_ini_validade and DateAdd(day, 1, @data_fim_validade ) AND INATIVO = 0 and CODIGO_FILIAL = @codigo_filial "
                              + "END ";

                    SqlCommand sqlCommand = new SqlCommand(strQuery, sqlCon);
                    // Single quotes are stripped from the branch code, so a code containing them
                    // is stored and matched without them.
                    sqlCommand.Parameters.AddWithValue("@codigo_filial", System.Data.SqlDbType.NVarChar).Value = certificadoDigitalModel.Codigo_filial.Replace("'", "");
                    sqlCommand.Parameters.AddWithValue("@certificado", System.Data.SqlDbType.Text).Value = certificadoDigitalModel.CertificadoCripto;
                    sqlCommand.Parameters.AddWithValue("@data_ini_validade", System.Data.SqlDbType.DateTime).Value = certificadoDigitalModel.Data_ini_validade;
                    sqlCommand.Parameters.AddWithValue("@data_fim_validade", System.Data.SqlDbType.DateTime).Value = certificadoDigitalModel.Data_fim_validade;
                    sqlCommand.Parameters.AddWithValue("@inativo", System.Data.SqlDbType.Bit).Value = certificadoDigitalModel.Inativo == false ? 0 : 1;
                    sqlCommand.Parameters.AddWithValue("@data_para_transferencia", System.Data.SqlDbType.DateTime).Value = DateTime.Now;

                    sqlCon.Open();

                    contador += sqlCommand.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Treats id as a comma-separated list of row IDs and sets INATIVO on each one in its own
        /// connection, so "12,15" runs two updates. The branch is not checked; only the IDs given
        /// are used.
        /// </summary>
        public static void InativarCertificadosPorFilial(string id)
        {
            string cnx = ConnectionStringUtil.GetConnectionString();
            // Items are not trimmed, so "12, 15" binds " 15" with its leading space.
            string[] ids = id.Split(',');
            foreach(string valor in ids)
            {
                // The catch re-throws, so the first failing ID ends the loop while earlier updates
                // stay applied, since no transaction spans them.
                try
                {
                    using (SqlConnection sqlCon = new SqlConnection(cnx))
                    {
                        string strQuery = "UPDATE dbo.BLOCOX_CERTIFICADO_DIGITAL SET INATIVO = 1 "
                              + "WHERE ID = @Id";

                        SqlCommand sqlCommand = new SqlCommand(strQuery, sqlCon);
                        sqlCommand.Parameters.AddWithValue("@Id", System.Data.SqlDbType.Int).Value = valor.Replace("'", "");

                        sqlCon.Open();

                        contador += sqlCommand.ExecuteNonQuery();
                    }
                }
                catch (SqlException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// Each row read replaces the DTO, so only the last row's values are returned. With no
        /// rows, the DTO from the parameterless constructor comes back, so the result is never
        /// null. bExibirInativos picks which Queries text runs.
        /// </summary>
        public static CertificadoDigitalDTO ObterListaCadeiaDeCertificados(string codigoFilial, SqlConnection sqlConnection, bool bExibirInativos = false)
        {
            CertificadoDigitalDTO certificadoDigitalDTO = new CertificadoDigitalDTO();
            try
            {
                string strQuery = string.Empty;
                if (!bExibirInativos)
                {
                    strQuery = Queries.RetornarCertificadosDigitaisQuery;
                }
                else
                {
                    strQuery = Queries.RetornarCertificadosDigitaisInativosQuery;
                }

                SqlCommand sqlCommand = new SqlCommand(strQuery, sqlConnection);
                sqlCommand.Parameters.AddWithValue("@codigo_filial", System.Data.SqlDbType.NVarChar).Value = codigoFilial;

                if (!(sqlConnection.State == System.Data.ConnectionState.Open))
                {
                    sqlConnection.Open();
                }

                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();

                while (sqlDataReader.Read())
                {
                    certificadoDigitalDTO = new CertificadoDigitalDTO(sqlDataReader);
                }

                sqlDataReader.Close();
            }
            catch (SqlException ex)
            {
                throw new Exception(ex.Message);
            }
            return certificadoDigitalDTO;
        }

        /// <summary>
        /// The query joins the store to its branch and that branch's MATRIZ, then concatenates the
        /// store code with both trimmed CGC_CPF values: code "01", branch "11" and matrix "22" give
        /// "011122".
        /// </summary>
        public static string ObterInformacoesAdicionais(string codigoFilial, SqlConnection sqlConnection)
        {
            string informacoesAdicionaisXML = string.Empty;

            string strQuery = " SELECT L.CODIGO_FILIAL + RTRIM(F.CGC_CPF) + RTRIM(M.CGC_CPF) "
                             + "FROM LOJAS_VAREJO L "
                             + "INNER JOIN FILIAIS F "
                             + "ON L.FILIAL = F.FILIAL "
                             + "INNER JOIN FILIAIS M "
                             + "ON F.MATRIZ = M.FILIAL "
                             + "WHERE L.CODIGO_FILIAL = @CodigoFilial";

            SqlCommand sqlCommand = new SqlCommand(strQuery, sqlConnection);
            sqlCommand.Parameters.AddWithValue("@CodigoFilial", System.Data.SqlDbType.VarChar).Value = codigoFilial.Replace("'", "");

            if (!(sqlConnection.State == System.Data.ConnectionState.Open))
            {
                sqlConnection.Open();
            }
            // ExecuteScalar returns null when no store matches, and the cast passes that through;
            // a SQL NULL result arrives as DBNull, and the cast throws InvalidCastException.
            informacoesAdicionaisXML = (string)sqlCommand.ExecuteScalar();

            return informacoesAdicionaisXML;
        }
    }
}
