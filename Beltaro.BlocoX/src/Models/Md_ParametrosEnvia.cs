/*
 * Bundles the values passed along for sending: file type, XML text, ID_BLOCOX, status, start date
 * as a string, branch code and a connection string. The constructor only stores the given
 * DadosAcesso.
 */
namespace Beltaro.BlocoX.Models
{
    class Md_ParametrosEnvia
    {
        public string tipoArquivo { get; set; }
        public string xml { get; set; }
        public int idBlocoX { get; set; }
        public int situacao { get; set; }
        public string dtDataInicio { get; set; }
        public string codigoFilial { get; set; }
        public string connectionString { get; set; }
        private DadosAcesso DadosAcesso { get; set; }

        public Md_ParametrosEnvia(DadosAcesso dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        public Md_ParametrosEnvia dsMdParametrosEnvia(object lista)
        {
            return null;
        }
    }
}
