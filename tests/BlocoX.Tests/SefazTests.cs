/*
 * Runs the transmission service over HTTP against a SEFAZ reception endpoint on the local port
 * from BLOCOX_SEFAZ_PORT (default 18080), signing with a certificate found by subject in the
 * store. ArquivoAssinado builds and signs a Reducao Z for yesterday. Servico wraps that file in a
 * new ServicoBlocoX, which writes its results back onto the same ReducaoZ, so tests read Status,
 * Recibo and Mensagem from the file after each call.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Beltaro.BlocoX.Transmissao.PriviNia;
using Beltaro.BlocoX.Transmissao.PriviNia.DTOs;
using Beltaro.BlocoX.Transmissao.PriviNia.Resources;
using Beltaro.BlocoX.Transmissao.PriviNia.TiposDeArquivoBlocoX;
using Xunit;

namespace BlocoX.Tests
{
    /// <summary>
    /// ServicoBlocoX against the SEFAZ stand-in (stubs/sefaz) with the test e-CNPJ certificate
    /// installed by stubs/certificados: the file is signed, transmitted and consulted.
    /// </summary>
    public class SefazTests
    {
        /// <summary>
        /// Used both to find the signing certificate and as CertSubject in the service settings, so
        /// the configured certificate and the signing one are the same.
        /// </summary>
        const string Subject = "CN=LOJA CENTRO LTDA:11222333000181, OU=Teste, O=ICP-Brasil, C=BR";
        static readonly string Url = "http://127.0.0.1:" +
            (Environment.GetEnvironmentVariable("BLOCOX_SEFAZ_PORT") ?? "18080") + "/wsDfeSiv/Recepcao.asmx";

        static ReducaoZ ArquivoAssinado()
        {
            X509Certificate2 cert = CertificadoDigital.BuscarCertificado(Subject);
            Assert.NotNull(cert);
            // A CRZ of its own makes each run's file new to the service.
            int crz = new Random().Next(1, 1000000);
            DateTime data = DateTime.Today.AddDays(-1);
            string xml = "<ReducaoZ Versao=\"1.0\"><Mensagem>" +
                "<Estabelecimento><Ie>251234567</Ie><Cnpj>11222333000181</Cnpj></Estabelecimento>" +
                "<PafEcf><NumeroCredenciamento>000123</NumeroCredenciamento></PafEcf>" +
                "<Ecf><NumeroFabricacao>BE091410100011250001</NumeroFabricacao><DadosReducaoZ>" +
                "<DataReferencia>" + data.ToString("yyyy-MM-dd") + "</DataReferencia><CRZ>" + crz + "</CRZ><CRO>1</CRO>" +
                "<COO>" + crz + "</COO><VendaBrutaDiaria>150.00</VendaBrutaDiaria><GT>1500.00</GT></DadosReducaoZ></Ecf>" +
                "</Mensagem></ReducaoZ>";
            var arquivo = new ReducaoZ(xml, data, true) { Certificado = cert };
            // The signed result must go into XmlEnvio, because that is the text the tests below
            // alter or copy before sending.
            arquivo.XmlEnvio = arquivo.AssinarXml();
            return arquivo;
        }

        /// <summary>
        /// Each call builds a new service around the given file, and the caller keeps the same
        /// ReducaoZ across transmit and consult; Certificado is set from the file's, the one that
        /// signed it.
        /// </summary>
        static ServicoBlocoX Servico(ReducaoZ arquivo)
        {
            var config = new ParametrosConfigBlocoX { BlocoX = arquivo, CodigoFilial = "000001", CertSubject = Subject };
            var parametros = new ParametrosServicoBlocoXdto
            {
                UrlEnvio = Url, UrlConsulta = Url, Cnpj = "11222333000181", UF = "SC", CertSubject = Subject
            };
            return new ServicoBlocoX(config, parametros) { Certificado = arquivo.Certificado };
        }

        [Fact]
        public void ReducaoZAssinadaEAceitaNaConsulta()
        {
            ReducaoZ arquivo = ArquivoAssinado();
            Servico(arquivo).TransmitirArquivo(false);
            // After transmission the file is AUT with a receipt in GUID D form, and Mensagem is
            // shown if that parse fails.
            Assert.Equal(StatusRetornoBlocoX.AUT, arquivo.Status);
            Assert.True(Guid.TryParseExact(arquivo.Recibo, "D", out _), arquivo.Mensagem);
            string recibo = arquivo.Recibo;

            // The service processes a file some seconds after receiving it (BLOCOX_SEFAZ_DELAY).
            DateTime limite = DateTime.Now.AddSeconds(30);
            // Polls every 500 ms for at most 30 seconds and stops as soon as the status leaves
            // AUT.
            do
            {
                Thread.Sleep(500);
                Servico(arquivo).ConsultarArquivo(recibo);
            } while (arquivo.Status == StatusRetornoBlocoX.AUT && DateTime.Now < limite);

            Assert.Equal(StatusRetornoBlocoX.OK, arquivo.Status);
            Assert.Equal(recibo, arquivo.Recibo);
            Assert.Contains(recibo, arquivo.XmlRecibo);
        }

        [Fact]
        public void AssinaturaQuebradaRejeitada()
        {
            ReducaoZ arquivo = ArquivoAssinado();
            // Changing CRO after signing no longer matches the signature, so the file must come
            // back Rejeitado with an empty receipt and 1002 in the message.
            arquivo.XmlEnvio = arquivo.XmlEnvio.Replace("<CRO>1</CRO>", "<CRO>2</CRO>");
            Servico(arquivo).TransmitirArquivo(false);
            Assert.Equal(StatusRetornoBlocoX.Rejeitado, arquivo.Status);
            Assert.Equal("", arquivo.Recibo);
            Assert.Contains("1002", arquivo.Mensagem);
        }

        [Fact]
        public void ArquivoEnviadoDuasVezesRecebe1009()
        {
            ReducaoZ primeiro = ArquivoAssinado();
            Servico(primeiro).TransmitirArquivo(false);
            Assert.Equal(StatusRetornoBlocoX.AUT, primeiro.Status);

            // The second file reuses the first's signed XML unchanged; it is still AUT, carries
            // 1009 and the first receipt, and RetonarRecibo must pull that same receipt out of
            // Mensagem.
            var segundo = new ReducaoZ(primeiro.XmlEnvio, primeiro.DataReferencia, true) { Certificado = primeiro.Certificado };
            Servico(segundo).TransmitirArquivo(false);
            Assert.Equal(StatusRetornoBlocoX.AUT, segundo.Status);
            Assert.Contains("1009", segundo.Mensagem);
            Assert.Equal(primeiro.Recibo, segundo.Recibo);
            Assert.Equal(primeiro.Recibo, Beltaro.BlocoX.Main.RetonarRecibo(segundo.Mensagem));
        }
    }
}
