/*
 * Holds the SQL texts for Bloco X configuration and stored digital certificates as plain strings.
 * Callers create the commands and bind the named parameters each text expects.
 */
namespace Beltaro.BlocoX.Transmissao.PriviNia.Repository
{
    public static class QueriesRepository
    {

        /// <summary>
        /// Reads the send and query URLs from every row of the configuration table, with no filter.
        /// </summary>
        public static string QueriesBuscaUrlBlocoX()
        {
            return "select url_envio ,URL_CONSULTA from dbo.lx_config_blocox ";
        }

        /// <summary>
        /// Joins the store to its registry record by name, then to the active Bloco X configuration
        /// for that record's state (UF). The three store parameters are left-joined and each null
        /// becomes an empty string, so CERT_SUBJECT is their concatenation in order; for example
        /// 'AB', missing, 'C' gives 'ABC'. A store whose UF has no active configuration yields no
        /// rows.
        /// </summary>
        public static string QuerieBuscarParametrosBlocoX()
        {
            return "SELECT CONFIG_BLOCOX.URL_ENVIO, CONFIG_BLOCOX.URL_CONSULTA, CLIFOR.CGC_CPF, " +
                   " ISNULL(PL1.VALOR_ATUAL, '') + ISNULL(PL2.VALOR_ATUAL, '') + ISNULL(PL3.VALOR_ATUAL, '') AS CERT_SUBJECT " +
                   ", CONFIG_BLOCOX.UF as UF" +
                   " FROM DBO.LOJAS_VAREJO (NOLOCK) LOJA " +
                   " INNER JOIN DBO.CADASTRO_CLI_FOR(NOLOCK) CLIFOR " +
                   " ON LOJA.FILIAL = CLIFOR.NOME_CLIFOR " +
                   " INNER JOIN DBO.LX_CONFIG_BLOCOX CONFIG_BLOCOX " +
                   " ON CONFIG_BLOCOX.UF = CLIFOR.UF " +
                   " LEFT JOIN PARAMETROS_LOJA PL1 " +
                   " ON LOJA.CODIGO_FILIAL = PL1.CODIGO_FILIAL AND PL1.PARAMETRO = 'ECNPJ_A1_1' " +
                   " LEFT JOIN PARAMETROS_LOJA PL2 " +
                   " ON LOJA.CODIGO_FILIAL = PL2.CODIGO_FILIAL AND PL2.PARAMETRO = 'ECNPJ_A1_2' " +
                   " LEFT JOIN PARAMETROS_LOJA PL3 " +
                   " ON LOJA.CODIGO_FILIAL = PL3.CODIGO_FILIAL AND PL3.PARAMETRO = 'ECNPJ_A1_3' " +
                   " WHERE LOJA.CODIGO_FILIAL = @CodigoFilial AND CONFIG_BLOCOX.INATIVO = 0 ";
        }

        public static string InserirOuAtualizarCertificadoQuery
        {
            get
            {
                return "IF NOT EXISTS(SELECT * FROM dbo.BLOCOX_CERTIFICADO_DIGITAL where SerialNumber = @SerialNumber) " +
                       "BEGIN " +
                       "INSERT INTO dbo.BLOCOX_CERTIFICADO_DIGITAL(ISSUER, CERTIFICADO, SERIALNUMBER, SUBJECT, DATA_PARA_TRANSFERENCIA) " +
                       "VALUES(@issuer, @certificado, @SerialNumber, @Subject, getdate()) " +
                       "SELECT ISSUER FROM dbo.BLOCOX_CERTIFICADO_DIGITAL where SerialNumber = @SerialNumber " +
                       "END " +
                       "ELSE " +
                       "BEGIN " +
                       "UPDATE dbo.BLOCOX_CERTIFICADO_DIGITAL SET certificado = @certificado, subject = @Subject, DATA_PARA_TRANSFERENCIA = getdate() " +
                       "WHERE SerialNumber = @SerialNumber " +
                       "SELECT ISSUER FROM dbo.BLOCOX_CERTIFICADO_DIGITAL where SerialNumber = @SerialNumber " +
                       "END ";
            }
        }

        /// <summary>
        /// Returns every stored certificate, unfiltered and with no ORDER BY.
        /// </summary>
        public static string RetornarCertificadosDigitaisQuery
        {
            get
            {
                return "SELECT SEQUENCIAL, ISSUER,CERTIFICADO, SERIALNUMBER, SUBJECT, DATA_PARA_TRANSFERENCIA FROM dbo.BLOCOX_CERTIFICADO_DIGITAL";
            }
        }
    }
}
