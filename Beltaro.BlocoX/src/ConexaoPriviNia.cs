/*
 * Builds SQL Server connection strings from the settings in a DadosAcesso and wraps them in new,
 * unopened SqlConnection objects, which GetTable then opens.
 */
using System.Data.SqlClient;

namespace Beltaro.BlocoX
{
    public class ConexaoPriviNia
    {
        #region Construtor
        public ConexaoPriviNia(DadosAcesso dadosAcesso)
        {
            this.DadosAcesso = dadosAcesso;
        }
        #endregion

        #region Propriedades
        private DadosAcesso DadosAcesso { get; set; }
        #endregion
        #region Métodos
        /// <summary>
        /// Método que retorna uma conexão.
        /// </summary>
        /// <returns></returns>
        public SqlConnection Connection()
        {
            // Each call returns a new connection, and opening and disposing it is left to the
            // caller.
            SqlConnection connection = new SqlConnection();

            string strConnectionString = this.ConnectionString(this.DadosAcesso.bWindowsAutentication, this.DadosAcesso.strUser, this.DadosAcesso.strPassword, this.DadosAcesso.strSource, this.DadosAcesso.strCatalog);
            connection.ConnectionString = strConnectionString;

            return connection;
        }

        /// <summary>
        /// Método que monta a string de conexão.
        /// </summary>
        /// <param name="bWindowsAutentication"></param>
        /// <param name="strUser"></param>
        /// <param name="strPassword"></param>
        /// <param name="strSource"></param>
        /// <param name="strCatalog"></param>
        /// <returns></returns>
        public string ConnectionString(bool bWindowsAutentication, string strUser, string strPassword, string strSource, string strCatalog)
        {
            string strConnectionString = "";

            // With Windows authentication, strUser and strPassword are ignored; for example,
            // source SRV and catalog DB give "packet size=4096; Integrated Security=SSPI ;data
            // source=SRV;persist security info=false; initial catalog=DB;".
            if (bWindowsAutentication)
            {
                strConnectionString = "packet size=4096; Integrated Security=SSPI ;" +
                                      "data source=" + strSource +
                                      ";persist security info=false; initial catalog=" + strCatalog + ";";
            }
            else
            {
                // SQL login form; persist security info=false keeps the password from being
                // returned by the connection's ConnectionString once it has been opened.
                strConnectionString =
                    "packet size=4096;user id=" + strUser + ";password=" + strPassword + ";" +
                    "data source=" + strSource + ";persist security info=false; initial catalog=" + strCatalog + ";";
            }

            return strConnectionString;
        }
        #endregion
    }
}
