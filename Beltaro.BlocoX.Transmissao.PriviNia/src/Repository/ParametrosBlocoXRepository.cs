/*
 * Reads one branch's Bloco X service parameters from SQL Server. It runs the query from
 * QueriesRepository with the branch code bound to @CodigoFilial, then builds a
 * ParametrosServicoBlocoXdto from the reader row by row.
 */
using System;
using System.Data.SqlClient;
using Beltaro.BlocoX.Transmissao.PriviNia.DTOs;

namespace Beltaro.BlocoX.Transmissao.PriviNia.Repository
{
    public static class ParametrosBlocoXRepository
    {
        public static ParametrosServicoBlocoXdto BuscarParametrosBlocoX(string codigoFilial, string connectionString)
        {
            // If the query returns no rows, the caller gets this default-constructed DTO, not
            // null.
            var parametroServicoBlocoX = new ParametrosServicoBlocoXdto();

            try
            {
                using (SqlConnection oConexao = new SqlConnection(connectionString))
                {
                    SqlCommand cmdSelect = new SqlCommand(QueriesRepository.QuerieBuscarParametrosBlocoX(), oConexao);

                    oConexao.Open();
                    
                    cmdSelect.Parameters.AddWithValue("@CodigoFilial", codigoFilial);

                    SqlDataReader reader = cmdSelect.ExecuteReader();                  

                    // Each row replaces the DTO built from the previous one, so when several rows
                    // match, the last row read is returned.
                    while (reader.Read())
                    {
                        parametroServicoBlocoX = new ParametrosServicoBlocoXdto(reader);
                    }

                    reader.Close();
                    oConexao.Close();
                }
            }
            catch (System.IO.IOException)
            {
                // Only an IOException is mapped here, to an exception with no message. SQL errors
                // reach the caller unchanged.
                throw new Exception();
            }

            return parametroServicoBlocoX;
        }


    }
}
