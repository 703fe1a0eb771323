/*
 * Declares the certificate operations used by the transmission: finding a client certificate by
 * filter and validity, either as text or as an X509Certificate2; building a chain and exposing it
 * through CertificateChains; listing a chain as CertificadoDigitalDTO rows; and loading a
 * certificate from Base64 text.
 */
namespace Beltaro.BlocoX.Transmissao.PriviNia.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography.X509Certificates;
    using DTO;

    public interface ICertificadoDigital
    {
        X509Chain CertificateChains { get; set; }

        string ObterCertificados(string strFiltro, Boolean blnValido);

        X509Chain ObterCadeiaDeCertificados(X509Certificate2 Certificado);

        void GerarCadeiaDeCertificados();

        List<CertificadoDigitalDTO> RetornarListaDeCadeiaDeCertificados(X509Certificate2 certificado);

        X509Certificate2 FindClientCertificate(string strFiltro, Boolean blnValido);

        X509Certificate2 RetornarCertificadoDigitalFromBase64(string certificadoDigital);
    }
}
