/*
 * Checks the transmission pieces one at a time: the emulated answers selected by
 * TipoAmbienteBlocoX.Contingencia, certificate listing, lookup, signing, verification, Base64
 * conversion and chain writing, a branch's parameters read from the database, and the service's
 * own checks before sending and on consulting. The tests share the certificate store, the Ambiente
 * settings, the database and the day's certificate file, and the assembly attribute runs them one
 * after another so they do not race over these.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Xml;
using Beltaro.BlocoX.Transmissao.PriviNia;
using Beltaro.BlocoX.Transmissao.PriviNia.DTOs;
using Beltaro.BlocoX.Transmissao.PriviNia.Enums;
using Beltaro.BlocoX.Transmissao.PriviNia.Repository;
using Beltaro.BlocoX.Transmissao.PriviNia.Resources;
using Beltaro.BlocoX.Transmissao.PriviNia.TiposDeArquivoBlocoX;
using Beltaro.BlocoX.Transmissao.PriviNia.WebServiceBlocoX;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlocoX.Tests
{
    public class TransmissaoTests
    {
        static ServicoBlocoX Servico(ReducaoZ arquivo, int recepcao, int consulta)
        {
            // No URL is set here; ECodRetRecepcao and ECodRetConsulta choose the emulated outcome.
            // Reception 0 gives AUT, and consultation 1, 2 and 7 give OK, Rejeitado and
            // Desconhecido.
            var parametros = new ParametrosServicoBlocoXdto { TipoAmbiente = TipoAmbienteBlocoX.Contingencia, ECodRetRecepcao = recepcao, ECodRetConsulta = consulta };
            return new ServicoBlocoX(new ParametrosConfigBlocoX { BlocoX = arquivo, CodigoFilial = "000001" }, parametros);
        }

        [Fact]
        public void AmbienteRestritoEmulaRecepcaoEConsulta()
        {
            var arquivo = new ReducaoZ("<ReducaoZ/>", DateTime.Today, true);
            Servico(arquivo, 0, 1).TransmitirArquivo(false);
            Assert.Equal(StatusRetornoBlocoX.AUT, arquivo.Status);
            // 36 is the length of a GUID written with hyphens.
            Assert.Equal(36, arquivo.Recibo.Length);
            string recibo = arquivo.Recibo;

            Servico(arquivo, 0, 1).ConsultarArquivo(recibo);
            Assert.Equal(StatusRetornoBlocoX.OK, arquivo.Status);
            Assert.Contains(recibo, arquivo.XmlRecibo);

            Servico(arquivo, 0, 2).ConsultarArquivo(recibo);
            Assert.Equal(StatusRetornoBlocoX.Rejeitado, arquivo.Status);
            Servico(arquivo, 0, 7).ConsultarArquivo(recibo);
            Assert.Equal(StatusRetornoBlocoX.Desconhecido, arquivo.Status);
        }
    
        static readonly string Url = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("BLOCOX_SEFAZ_PORT") ?? "18080") + "/wsDfeSiv/Recepcao.asmx";
        /// <summary>
        /// Unsigned stock message that the tests sign themselves; as it stands it has no signature,
        /// which is why VerifyXml throws on it.
        /// </summary>
        const string Xml = "<Estoque Versao=\"1.0\"><Mensagem><Estabelecimento><Ie>251234567</Ie><Cnpj>11222333000181</Cnpj></Estabelecimento></Mensagem></Estoque>";

        [Fact]
        public void CertificadoDaLojaListadoAssinaEConfere()
        {
            var certificados = new CertificadoDigital();
            // Filtering by the first eight digits of the CNPJ, the list starts with the store's
            // subject and a carriage return, and a filter that matches nothing gives an empty
            // string.
            string lista = certificados.ObterCertificados(Ambiente.Cnpj.Substring(0, 8), true);
            Assert.StartsWith(Ambiente.Subject + "\r", lista);
            Assert.Equal("", certificados.ObterCertificados("FILTRO QUE NAO EXISTE", false));

            X509Certificate2 certificado = CertificadoDigital.BuscarCertificado(Ambiente.Subject);
            // Subject, start and end of validity.
            Assert.StartsWith(Ambiente.Subject + "\r" + certificado.NotBefore.ToString("dd/MM/yyyy HH:mm:ss") + "\r" + certificado.NotAfter.ToString("dd/MM/yyyy HH:mm:ss") + "\n", lista);
            // Without a certificate nothing is signed, and the error says so.
            Assert.StartsWith("Erro ao tentar assinar um XML", Assert.Throws<Exception>(() => CertificadoDigital.AssinarXml(Xml)).Message);
            string assinado = CertificadoDigital.AssinarXml(Xml, certificado);
            // Signing an already signed XML returns it unchanged, so repeat calls add no second
            // signature.
            Assert.Equal(assinado, CertificadoDigital.AssinarXml(assinado, certificado));
            var documento = new XmlDocument();
            documento.LoadXml(assinado);
            Assert.True(CertificadoDigital.VerifyXml(documento, (RSA)certificado.PublicKey.Key));
            // One changed digit in the signed text makes VerifyXml return false, while XML with no
            // signature makes it throw instead.
            documento.LoadXml(assinado.Replace("251234567", "251234568"));
            Assert.False(CertificadoDigital.VerifyXml(documento, (RSA)certificado.PublicKey.Key));
            documento.LoadXml(Xml);
            Assert.Throws<CryptographicException>(() => CertificadoDigital.VerifyXml(documento, (RSA)certificado.PublicKey.Key));
        }

        [Fact]
        public void CadeiaDoCertificadoEBase64()
        {
            X509Certificate2 certificado = CertificadoDigital.BuscarCertificado(Ambiente.Subject);
            string base64 = CertificadoDigital.ExportCertToBase64(certificado);
            // Both the static and the instance conversion must give back a certificate with the
            // same thumbprint.
            Assert.Equal(certificado.Thumbprint, CertificadoDigital.RetornarCertificadoDigitalConvertidoDeBase64(base64).Thumbprint);
            Assert.Equal(certificado.Thumbprint, new CertificadoDigital().RetornarCertificadoDigitalFromBase64(base64).Thumbprint);
            // Only the certificate is exported, never its private key.
            Assert.False(CertificadoDigital.RetornarCertificadoDigitalConvertidoDeBase64(base64).HasPrivateKey);

            // The chain goes, one element after the other, into the day's file in Certificados.
            string arquivo = Path.Combine(Ambiente.Pasta, "Certificados", "Certificado_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
            // Counting the blocks already in today's file keeps the check right if earlier runs
            // appended to it.
            int antes = File.Exists(arquivo) ? Regex.Matches(File.ReadAllText(arquivo), "BEGIN CERTIFICATE").Count : 0;
            string cer = Path.Combine(Path.GetTempPath(), "blocox-teste.cer");
            File.WriteAllBytes(cer, certificado.Export(X509ContentType.Cert));
            // Points at a .cer holding only the public certificate; the chain built from it has
            // two elements, and both are appended to the day's file.
            CertificadoDigital.SetarCertificado(cer);
            var cadeia = new CertificadoDigital();
            cadeia.GerarCadeiaDeCertificados();
            Assert.Equal(2, cadeia.CertificateChains.ChainElements.Count);
            Assert.Equal(antes + 2, Regex.Matches(File.ReadAllText(arquivo), "BEGIN CERTIFICATE").Count);
        }

        [Fact]
        public void ParametrosDaFilialVemDoBanco()
        {
            // Looks the branch up by CodigoFilial; an unknown branch yields an object with an
            // empty Cnpj, not null or an exception.
            ParametrosServicoBlocoXdto parametros = ParametrosBlocoXRepository.BuscarParametrosBlocoX(Ambiente.CodigoFilial, Ambiente.Conexao);
            Assert.Equal(Url, parametros.UrlEnvio);
            Assert.Equal(Url, parametros.UrlConsulta);
            Assert.Equal(Ambiente.Cnpj, parametros.Cnpj);
            Assert.Equal(Ambiente.Subject, parametros.CertSubject);
            Assert.Equal("SC", parametros.UF);
            Assert.Equal("", ParametrosBlocoXRepository.BuscarParametrosBlocoX("999999", Ambiente.Conexao).Cnpj);
        }

        [Fact]
        public void ServicoValidaAntesERecusaReciboDesconhecido()
        {
            X509Certificate2 certificado = CertificadoDigital.BuscarCertificado(Ambiente.Subject);
            // A stock file whose period does not end on the last day of a month fails validation and is not sent.
            var arquivo = new Estoque(CertificadoDigital.AssinarXml(Xml, certificado), DateTime.Today, true);
            var parametros = new ParametrosServicoBlocoXdto { UrlEnvio = Url, UrlConsulta = Url };
            var servico = new ServicoBlocoX(new ParametrosConfigBlocoX { BlocoX = arquivo }, parametros);
            // With true the file is checked first; the failure leaves Rejeitado, an empty receipt
            // and a message starting with 1201.
            servico.TransmitirArquivo(true);
            Assert.Equal(StatusRetornoBlocoX.Rejeitado, arquivo.Status);
            Assert.Equal("", arquivo.Recibo);
            Assert.StartsWith("1201", arquivo.Mensagem);

            // A receipt the service never issued makes the query throw, with a message starting
            // 1101, rather than setting a status.
            Exception erro = Assert.ThrowsAny<Exception>(() => servico.ConsultarArquivo(Guid.NewGuid().ToString()));
            Assert.StartsWith("1101", erro.Message);

            // Calls the SOAP client directly with a bare request and expects
            // SituacaoOperacaoCodigo in the reply.
            using (var cliente = new RecepcaoSoapClient(new BasicHttpBinding(), new EndpointAddress(Url)))
                Assert.Contains("<SituacaoOperacaoCodigo>", cliente.ConsultarSituacaoPafEcf("<Pedido/>"));
        }
    }
}
