using System;
using System.Data.SqlClient;
using Beltaro.BlocoX;

namespace BlocoX
{
    public static class SqlUtil
    {
        /// <summary>
        /// Os valores de SITUACAO em LJ_BLOCOX_CONTROLE_GERA_XML.
        /// </summary>
        public enum enumBlocoXSituacao
        {
            btAguardandoProcessamento = 0,
            btAguardandoGeracao = 1,
            btGeradoAguardandoAssinatura = 2,
            btGeradoAguardandoTransmissao = 3,
            btGeradoTransmitidoAguardandoRetorno = 4,
            btErro = 5,
            btTransmitidoAprovado = 6
        }

        /// <summary>
        /// Conexão (não aberta) com os dados informados, na mesma string de conexão que o Bloco X usa.
        /// </summary>
        public static SqlConnection RetornarConexaoDb(LPBlocoX.sInfoConexao InfoConexao)
        {
            DadosAcesso dadosAcesso = new DadosAcesso
            {
                bWindowsAutentication = InfoConexao.AW,
                strUser = InfoConexao.Usuario,
                strPassword = InfoConexao.Senha,
                strSource = InfoConexao.Servidor,
                strCatalog = InfoConexao.BD
            };
            return new ConexaoPriviNia(dadosAcesso).Connection();
        }

        /// <summary>
        /// Indica se a conexão abre.
        /// </summary>
        public static bool ConexaoComSQL(string ConnectionString)
        {
            try
            {
                using (SqlConnection conexao = new SqlConnection(ConnectionString))
                {
                    conexao.Open();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
