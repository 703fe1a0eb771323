namespace Beltaro.BlocoX.Transmissao.PriviNia.Interfaces
{
    using System.Security.Cryptography.X509Certificates;
    using Enums;

    /// <summary>
    /// Um arquivo do Bloco X (Redução Z ou Estoque Mensal): o XML enviado, o retorno da SEFAZ e o
    /// certificado que o assina.
    /// </summary>
    public interface IBlocoX
    {
        TipoAmbienteBlocoX TipoAmbiente { get; set; }
        string Recibo { get; set; }
        X509Certificate2 Certificado { get; set; }
        /// <summary>Caminho de um arquivo de certificado; quando informado, prevalece sobre Certificado.</summary>
        string CertificadoDigitalArquivo { get; set; }
        string XmlEnvio { get; set; }
        string XmlRecibo { get; set; }
        string Mensagem { get; set; }
        string CodMensagem { get; set; }
        StatusRetornoBlocoX Status { get; set; }
        string SituacaoProcessamentoDescricao { get; set; }

        string AssinarXml();
    }
}
