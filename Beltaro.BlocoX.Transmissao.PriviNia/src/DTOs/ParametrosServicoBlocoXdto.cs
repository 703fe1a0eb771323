namespace Beltaro.BlocoX.Transmissao.PriviNia.DTOs
{
    using System;
    using System.Data.SqlClient;
    using Enums;

    /// <summary>
    /// Parâmetros do serviço Bloco X de uma filial: URLs, CNPJ, UF, certificado e, no ambiente
    /// restrito, os códigos de retorno emulados.
    /// </summary>
    public class ParametrosServicoBlocoXdto
    {
        public TipoAmbienteBlocoX TipoAmbiente { get; set; } = TipoAmbienteBlocoX.Producao;
        public int ECodigoRetorno { get; set; } = 1;
        public int ECodRetRecepcao { get; set; }
        public int ECodRetConsulta { get; set; }
        /// <summary>Segundos, no ambiente restrito, até a consulta responder ECodigoRetorno.</summary>
        public int ETempoRespostaConsulta { get; set; }
        public string UrlEnvio { get; set; } = "";
        public string UrlConsulta { get; set; } = "";
        public string Cnpj { get; set; } = "";
        public string UF { get; set; } = "";
        public string CertSubject { get; set; } = "";

        public ParametrosServicoBlocoXdto()
        {
        }

        public ParametrosServicoBlocoXdto(SqlDataReader reader)
        {
            Completar(reader);
        }

        public void Completar(SqlDataReader reader)
        {
            UrlEnvio = Convert.ToString(reader["URL_ENVIO"]).Trim();
            UrlConsulta = Convert.ToString(reader["URL_CONSULTA"]).Trim();
            Cnpj = Convert.ToString(reader["CGC_CPF"]).Trim();
            UF = Convert.ToString(reader["UF"]).Trim();
            CertSubject = Convert.ToString(reader["CERT_SUBJECT"]).Trim();
        }
    }
}
