/*
 * Holds one Bloco X file for transmission: the XML to send, its reference date and compression
 * flag, plus the result fields that ServicoBlocoX fills in. ReducaoZ and Estoque add nothing
 * beyond their type.
 */
namespace Beltaro.BlocoX.Transmissao.PriviNia.TiposDeArquivoBlocoX
{
    using System;
    using System.Security.Cryptography.X509Certificates;
    using Enums;
    using Interfaces;
    using Resources;

    public abstract class ArquivoBlocoX : IBlocoX
    {
        protected ArquivoBlocoX(string xmlEnvio, DateTime dataReferencia, bool compactar)
        {
            // A null XML is stored as empty, so the constructor never leaves XmlEnvio null.
            XmlEnvio = xmlEnvio ?? "";
            DataReferencia = dataReferencia;
            Compactar = compactar;
        }

        public DateTime DataReferencia { get; set; }
        /// <summary>O XML segue compactado (zip) para a SEFAZ.</summary>
        public bool Compactar { get; set; }

        public TipoAmbienteBlocoX TipoAmbiente { get; set; }
        public string Recibo { get; set; } = "";
        public X509Certificate2 Certificado { get; set; }
        public string CertificadoDigitalArquivo { get; set; }
        public string XmlEnvio { get; set; }
        public string XmlRecibo { get; set; } = "";
        public string Mensagem { get; set; } = "";
        public string CodMensagem { get; set; } = "";
        /// <summary>
        /// The result fields start empty and Desconhecido until a transmission or consultation
        /// fills them.
        /// </summary>
        public StatusRetornoBlocoX Status { get; set; } = StatusRetornoBlocoX.Desconhecido;
        public string SituacaoProcessamentoDescricao { get; set; } = "";

        public string AssinarXml()
        {
            // A non-empty CertificadoDigitalArquivo takes precedence: the certificate is loaded
            // from that file path, and the Certificado property is then ignored.
            X509Certificate2 certificado = string.IsNullOrEmpty(CertificadoDigitalArquivo) ? Certificado : new X509Certificate2(CertificadoDigitalArquivo);
            return CertificadoDigital.AssinarXml(XmlEnvio, certificado);
        }
    }

    public class ReducaoZ : ArquivoBlocoX
    {
        public ReducaoZ(string xmlEnvio, DateTime dataReferencia, bool compactar) : base(xmlEnvio, dataReferencia, compactar) { }
    }

    public class Estoque : ArquivoBlocoX
    {
        public Estoque(string xmlEnvio, DateTime dataReferencia, bool compactar) : base(xmlEnvio, dataReferencia, compactar) { }
    }
}
