/*
 * Holds the settings and shared state for one database session: the login and server values read
 * by ConexaoPriviNia, terminal and equipment identifiers, file paths, a log object, and the
 * transaction flags that GetTable reads and changes. Every property simply wraps a private backing
 * field. GetTable instances built with the same DadosAcesso therefore see the same transaction
 * state.
 */
using System;
using System.Data.SqlClient;

namespace Beltaro.BlocoX
{
    public class DadosAcesso
    {
        public int intTipoArquivo { get { return m_intTipoArquivo; } set { m_intTipoArquivo = value; } }
        /// <summary>
        /// Chooses between the two connection-string forms in ConexaoPriviNia; it is false by
        /// default, so user and password are used unless this is set.
        /// </summary>
        public bool bWindowsAutentication { get { return m_bWindowsAutentication; } set { m_bWindowsAutentication = value; } }
        public DateTime dtInicio { get { return m_dtInicio; } set { m_dtInicio = value; } }
        public string strUser { get { return m_strUser; } set { m_strUser = value; } }
        public string strPassword { get { return m_strPassword; } set { m_strPassword = value; } }
        public string strSource { get { return m_strSource; } set { m_strSource = value; } }
        public string strCatalog { get { return m_strCatalog; } set { m_strCatalog = value; } }
        public string strCodigoFilial { get { return m_strCodigoFilial; } set { m_strCodigoFilial = value; } }
        
        public string strTerminal { get { return m_strTerminal; } set { m_strTerminal = value; } }
        public string stIdEquipamento { get { return m_idEquipamento; } set { m_idEquipamento = value; } }
        public string strVersaoApp { get { return m_versaoApp; } set { m_versaoApp = value; } }
        public string strNumeroCredenciamento { get { return m_NumeroCredenciamento; } set { m_NumeroCredenciamento = value; } }
        //Relacionado: Configuração de Paths
        public string PathPriviNia { get { return m_PathPriviNia; } set { m_PathPriviNia = value; } }
        public string PathBlocoX { get { return m_PathBlocoX; } set { m_PathBlocoX = value; } }

        public string PathBlocoXRecibo { get{ return m_strPathBlocoXRecibo; } set { m_strPathBlocoXRecibo = value; } }

        /// <summary>
        /// Internal, so only code in this assembly can assign the log; it starts as null.
        /// </summary>
        internal Log objLog { get { return this.m_objLog; } set { this.m_objLog = value; } }

        /// <summary>
        /// Starts as a new SqlConnection with no connection string; GetTable opens its own
        /// connections through ConexaoPriviNia instead of this one.
        /// </summary>
        public SqlConnection objCnx { get { return m_cnx; } set { m_cnx = value; } }
        /// <summary>
        /// Set by GetTable.BeginTran and cleared by CommitTran and RollBackTran; while true, a
        /// failing Load call may trigger RollBackTran.
        /// </summary>
        public bool EmTransacao { get { return this.m_blnEmTransacao; } set { this.m_blnEmTransacao = value; } }
        public bool RollBackAutomatico { get { return this.m_blnRollBackAutomatico; } set { this.m_blnRollBackAutomatico = value; } }

        private int m_intTipoArquivo = 0;
        private bool m_bWindowsAutentication = false;
        /// <summary>
        /// No initializer, so dtInicio is DateTime.MinValue until it is set.
        /// </summary>
        private DateTime m_dtInicio;
        private string m_strUser = "";
        private string m_strPassword = "";
        private string m_strSource = "";
        private string m_strCatalog = "";
        private string m_strCodigoFilial = "";

        private string m_strTerminal  = "";
        private string m_idEquipamento  = "";
        private string m_versaoApp  = "";
        private string m_NumeroCredenciamento = "";

        private string m_PathPriviNia = "";
        private string m_PathBlocoX = "";

        private string m_strPathBlocoXRecibo = "";

        private Log m_objLog;

        private SqlConnection m_cnx = new SqlConnection();
        private bool m_blnEmTransacao = false;
        /// <summary>
        /// Default true, so an error inside a transaction rolls back unless BeginTran(false) is
        /// called; CommitTran and RollBackTran set it back to true.
        /// </summary>
        private bool m_blnRollBackAutomatico = true;
    }
}
