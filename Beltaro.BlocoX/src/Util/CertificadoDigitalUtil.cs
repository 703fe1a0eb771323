/*
 * Rebuilds a branch's X509 certificate from what is stored in the database. The repository returns
 * the branch's certificate record and ProcessorClass.BuidInfo derives two strings from it.
 * VerificaChave turns those strings into Base64 text, and CertificadoDigital converts that text
 * into the returned certificate.
 */
using System;
using System.Data.SqlClient;
using Beltaro.BlocoX.Repositorio;
using Beltaro.BlocoX.Transmissao.PriviNia.DTO;
using Beltaro.BlocoX.Transmissao.PriviNia.Resources;
using System.Security.Cryptography.X509Certificates;

namespace Beltaro.BlocoX.Util
{
    public class CertificadoDigitalUtil
    {
        public static X509Certificate2 ConstruirCertificadoDigital(string sCodigoFilial, SqlConnection sqlConnection)
        {
            CertificadoDigitalDTO listacertificadosdigitais = CertificadoDigitalRepositorio.ObterListaCadeiaDeCertificados(sCodigoFilial, sqlConnection, false);

            // A missing stored certificate ends the call with an exception before ProcessorClass
            // is reached, rather than returning null.
            if (listacertificadosdigitais.Certificado == null)
            {
                throw new Exception("Não existem certificados digitais importados no banco de dados para esta filial.");
            }

            var pvkKeyData = string.Empty;
            var pvkBinary = string.Empty;
            var certanterior = string.Empty;

            // The two out strings from BuidInfo are the only input VerificaChave receives, so the
            // two calls must run in this order.
            global::BlocoX.Utils.ProcessorClass.BuidInfo(listacertificadosdigitais, out pvkKeyData, out pvkBinary, sqlConnection);
            global::BlocoX.Utils.ProcessorClass.VerificaChave(pvkKeyData, pvkBinary, out certanterior);

            return CertificadoDigital.RetornarCertificadoDigitalConvertidoDeBase64(certanterior, true);
        }

    }
}
