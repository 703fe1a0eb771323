/*
 * Carries a stored certificate and its branch code, read from a result row by column name.
 */
namespace Beltaro.BlocoX.Transmissao.PriviNia.DTO
{
    using System;
    using System.Data.SqlClient;

    /// <summary>
    /// Uma linha de BLOCOX_CERTIFICADO_DIGITAL: o certificado guardado da filial.
    /// </summary>
    public class CertificadoDigitalDTO
    {
        public string Certificado { get; set; }
        public string CODIGO_FILIAL { get; set; }

        public CertificadoDigitalDTO()
        {
        }

        /// <summary>
        /// Both columns are read with as string, so a database null or a non-string value leaves
        /// the property null instead of throwing.
        /// </summary>
        public CertificadoDigitalDTO(SqlDataReader reader)
        {
            Certificado = reader["CERTIFICADO"] as string;
            CODIGO_FILIAL = reader["CODIGO_FILIAL"] as string;
        }
    }
}
