/*
 * Finds X.509 certificates in the Windows personal (My) stores, signs and verifies XML with them,
 * and converts certificates to and from Base64 text between BEGIN/END CERTIFICATE markers. Store
 * lookups try the current user's store first, then the local machine's. State is static and shared
 * by every caller: m_InfoLog collects step markers that AssinarXml puts into its error message.
 * Certificado, loaded from a file by SetarCertificado, is the certificate
 * GerarCadeiaDeCertificados builds its chain from, so SetarCertificado must run first.
 * GerarCadeiaDeCertificados appends each chain element as marker-wrapped Base64 to a daily file in
 * a Certificados folder beside the executing assembly.
 */
namespace Beltaro.BlocoX.Transmissao.PriviNia.Resources
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Xml;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Xml.XPath;
    using Interfaces;
    using DTO;


    public class CertificadoDigital : ICertificadoDigital
    {
        /// <summary>
        /// Day-first date with 24-hour time, used for the NotBefore and NotAfter columns that
        /// ObterCertificados writes.
        /// </summary>
        static string FormatoData = "dd/MM/yyyy HH:mm:ss";
        /// <summary>
        /// Holds the chain built by the last chain call on this instance.
        /// </summary>
        X509Chain certificateChains;

        public X509Chain CertificateChains
        {
            get { return certificateChains; }
            set { certificateChains = value; }
        }

        /// <summary>
        /// Static step log. AssinarXml resets it and BuscarCertificado appends to it, so every
        /// instance and thread writes into the same text.
        /// </summary>
        static string m_InfoLog = "";
        /// <summary>
        /// Set only by SetarCertificado and read by GerarCadeiaDeCertificados. It stays null until
        /// a file has been loaded.
        /// </summary>
        static X509Certificate2 Certificado { get; set; }

        string strRetorno = "";

        /// <summary>
        /// Matches certificateName against the whole subject distinguished name in the user store,
        /// then in the machine store. The machine store is searched only when the user store has no
        /// match. Returns the first match or null, and expired certificates can match because
        /// validOnly is false.
        /// </summary>
        public static X509Certificate2 BuscarCertificado(string certificateName)
        {
            try
            {
                X509Certificate2 certificado = null;
                X509Store store;
                X509Certificate2Collection collection;
                String strRetorno = "não encontrou";

                // Procurando pelo usuário
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // OpenExistingOnly makes a missing store an error instead of creating it; the
                // catch below rethrows that with the name in the message.
                store.Open(OpenFlags.OpenExistingOnly);
                collection = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, certificateName, false);
                // When several certificates share the name, the first in the store's enumeration
                // order is taken.
                certificado = collection.OfType<X509Certificate2>().AsEnumerable().FirstOrDefault();
                store.Close();
                if (certificado == null)
                {
                    // Procurando pelo computador
                    store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.OpenExistingOnly);
                    collection = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, certificateName, false);
                    certificado = collection.OfType<X509Certificate2>().AsEnumerable().FirstOrDefault();
                    store.Close();
                    if (certificado != null) strRetorno = "Encontrou para o computador";

                }
                else
                    strRetorno = "Encontrou para o usuário";
                // Appends an entry such as [BuscarCertificado(name)=Encontrou para o computador].
                // The result stays 'não encontrou' when neither store matched.
                m_InfoLog += string.Format("[BuscarCertificado({0})={1}]", certificateName, strRetorno);
                return certificado;
            }
            catch (Exception ex)
            {
                throw new Exception("Ocorreu um erro ao tentar buscar o certificado " + certificateName + ": " + ex.Message);
            }

        }

        /// <summary>
        /// Loads a certificate from a file path and replaces the static Certificado. If loading
        /// fails, the previous value is kept and the error is rethrown with the path.
        /// </summary>
        public static void SetarCertificado(string rootPath)
        {
            try
            {
                X509Certificate2 certificado = new X509Certificate2(rootPath);

                Certificado = certificado;

            }
            catch (Exception ex)
            {
                throw new Exception("Ocorreu um erro ao tentar buscar o certificado no caminho " + rootPath + ex.Message);
            }

        }

        /// <summary>
        /// Assina um XML usando o algoritmo SHA1
        /// </summary>
        /// <param name="xml">Xml para assinar</param>
        /// <param name="certificate">Certificado digital que deve ser usado</param>
        /// <returns>xml assinado</returns>
        public static string AssinarXml(string xml, X509Certificate2 certificate = null)
        {
            // Restarts the shared log so the error message lists the steps this signing reached.
            m_InfoLog = "AssinarXML=";
            // A key is taken only when a certificate carrying a private key is given; without one,
            // an unsigned XML fails in ComputeSignature below. The cast requires an RSA key exposed
            // through RSACryptoServiceProvider; any other key type makes the cast throw here,
            // before the try block, so that error does not get the log prefix.
            var rsaKey = certificate != null && certificate.HasPrivateKey
                             ? (RSACryptoServiceProvider)certificate.PrivateKey
                             : null;

            try
            {
                //Cria documento XML
                var xmlDoc = new XmlDocument { PreserveWhitespace = false };
                //Carrega o XML
                xmlDoc.LoadXml(xml);
                m_InfoLog += "[LoadXML]";
                // A document whose first SignedInfo element has text counts as already signed and
                // is returned as loaded, without insignificant whitespace. A SignedInfo with no
                // text does not stop a new signature.
                if (xmlDoc.GetElementsByTagName("SignedInfo").Count > 0 &&
                     !string.IsNullOrEmpty(xmlDoc.GetElementsByTagName("SignedInfo")[0].InnerText))
                {
                    m_InfoLog += "[já estava assinado]";
                    return xmlDoc.InnerXml;
                }
                else
                {
                    //Cria objeto de assinatura
                    var signedXml = new SignedXml(xmlDoc) { SigningKey = rsaKey };
                    m_InfoLog += "[SigningKey]";
                    //Cria a referencia para assinatura
                    var reference = new Reference
                    {
                        Uri = ""
                    };

                    //Adiciona uma transformação envelopada na referencia
                    var envelopeSignature = new XmlDsigEnvelopedSignatureTransform();
                    // The empty Uri makes the reference cover the whole document. The enveloped
                    // transform leaves the Signature element out of the digest, which lets the
                    // signature be appended inside the root it signs.
                    reference.AddTransform(envelopeSignature);

                    //Passa a referencia para o documento de assinatura
                    signedXml.AddReference(reference);
                    m_InfoLog += "[AddReference]";

                    //Pega a informação da chave publica do certificado
                    var keyInfo = new KeyInfo();
                    // Embeds the signer's certificate in KeyInfo so a receiver can read its public
                    // key from the signed XML.
                    keyInfo.AddClause(new KeyInfoX509Data(certificate));
                    m_InfoLog += "[AddClause]";
                    signedXml.KeyInfo = keyInfo;
                    m_InfoLog += "[KeyInfo]";
                    //Computa a assinatura
                    signedXml.ComputeSignature();
                    m_InfoLog += "[ComputeSignature]";
                    //Pega o XML da assinatura
                    var xmlDigitalSignature = signedXml.GetXml();
                    m_InfoLog += "[GetXml]";

                    // The signature element is imported into this document and appended as the
                    // root's last child.
                    if (xmlDoc.DocumentElement != null)
                        xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));
                    m_InfoLog += "[AppendChild]";

                    return xmlDoc.InnerXml;
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the try carries the log, which shows the last step reached.
                // For example, if KeyInfoX509Data fails, the message starts with
                // '(AssinarXML=[LoadXML][SigningKey][AddReference])' and ends with the original
                // message.
                throw new Exception("Erro ao tentar assinar um XML: (" + m_InfoLog + ") " + ex.Message);
            }
        }

        /// <summary>
        /// Lists certificates from the user store, then the machine store, one per line as subject,
        /// '\r', NotBefore, '\r', NotAfter, '\n', with dates in FormatoData. With blnValido, only
        /// certificates valid now are read, since validOnly true is passed. A non-blank filter
        /// keeps subjects whose upper-cased text contains the upper-cased filter with trailing
        /// spaces trimmed; a blank filter keeps all of them.
        /// </summary>
        public string ObterCertificados(string strFiltro, Boolean blnValido)
        {
            try
            {
                string strCertificados = "";
                string strAssunto, strFiltroMaiusculo;

                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection collection;
                if (blnValido) 
                    collection = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
                else
                    collection = store.Certificates;

                strFiltroMaiusculo = strFiltro.TrimEnd().ToUpper();
                foreach (X509Certificate2 x509 in collection)
                {
                    strAssunto = x509.Subject;
                    if (strFiltroMaiusculo.Length > 0)
                    {
                        if (strAssunto.ToUpper().Contains(strFiltroMaiusculo))
                           strCertificados += strAssunto + "\r" + x509.NotBefore.ToString(FormatoData) + "\r" +  x509.NotAfter.ToString(FormatoData) + "\n";
                        
                    }
                    else
                        strCertificados += strAssunto + "\r" + x509.NotBefore.ToString(FormatoData) + "\r" + x509.NotAfter.ToString(FormatoData) + "\n";
                }

                store.Close();

                store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.OpenExistingOnly);
                if (blnValido)
                    collection = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
                else
                    collection = store.Certificates;
                foreach (X509Certificate2 x509 in collection)
                {
                    strAssunto = x509.Subject;
                    if (strFiltroMaiusculo.Length > 0)
                    { 
                        if (strAssunto.ToUpper().Contains(strFiltroMaiusculo)){
                            // A machine-store subject already present in the text is not added
                            // again, so a certificate in both stores is listed once. User-store
                            // entries are not checked against each other.
                            if (!strCertificados.Contains(strAssunto))
                                strCertificados += strAssunto + "\r" + x509.NotBefore.ToString(FormatoData) + "\r" + x509.NotAfter.ToString(FormatoData) + "\n";
                        }
                    }
                    else
                    {
                        if (!strCertificados.Contains(strAssunto))
                            strCertificados += strAssunto + "\r" + x509.NotBefore.ToString(FormatoData) + "\r" + x509.NotAfter.ToString(FormatoData) + "\n";
                    }
                }
                store.Close();


                return strCertificados;
            }
            catch (Exception ex)
            {
                // The message names the options in effect. For example, blnValido true with filter
                // 'ABC' gives '...certificados válidos com o filtro 'ABC': ' followed by the
                // original message.
                string strFrase = "";
                if (blnValido)
                    strFrase = " válidos";
                if (strFiltro.Length > 0)
                    strFrase = strFrase + " com o filtro '" + strFiltro + "'";
                throw new Exception("Ocorreu um erro ao tentar buscar certificados" + strFrase + ": " + ex.Message);

            }
        }

        /// <summary>
        /// Builds the chain with online revocation checking, which can contact the network, and
        /// keeps it in CertificateChains. Build's true/false result is not checked: the chain is
        /// returned either way, and ChainStatus holds any problems found.
        /// </summary>
        public X509Chain ObterCadeiaDeCertificados(X509Certificate2 Certificado)
        {
            CertificateChains = new System.Security.Cryptography.X509Certificates.X509Chain();

            CertificateChains.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Online;
          
            CertificateChains.Build(Certificado);

            return CertificateChains;
        }

        /// <summary>
        /// Builds the chain for the static Certificado and writes each element, from the end
        /// certificate up to the root, to today's file. All elements of a run append to the same
        /// file.
        /// </summary>
        public void GerarCadeiaDeCertificados()
        {
            CertificateChains = ObterCadeiaDeCertificados(Certificado);
            
            foreach (X509ChainElement element in CertificateChains.ChainElements)
            {
                // Ensures the folder exists before each write.
                CriarDiretorioCertificado();

                string cert = ExportCertToBase64(element.Certificate);

                GerarArquivoDeCertificadoCriptografado(cert);
            }
        }

        public List<CertificadoDigitalDTO> RetornarListaDeCadeiaDeCertificados(X509Certificate2 certificado)
        {
            // Null is rejected before any chain work. Otherwise the chain is built with online
            // revocation into CertificateChains and the Certificados folder is created if needed.
            if (certificado == null)
                throw new Exception("Antes de prosseguir será necessário informar um certificado válido na pesquisa.");

            List<CertificadoDigitalDTO> listaDeCertificados = new List<CertificadoDigitalDTO>();
            CertificateChains = new System.Security.Cryptography.X509Certificates.X509Chain();
            
            CertificateChains.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Online;
            
            CertificateChains.Build(certificado);

            foreach (X509ChainElement element in CertificateChains.ChainElements)
            {
                CriarDiretorioCertificado();

                string cert = ExportCertToBase64(element.Certificate);
            }

            return listaDeCertificados;
        }

        private void CriarDiretorioCertificado()
        {
            // The folder is 'Certificados' in the directory of the executing assembly's file;
            // creation is skipped when it already exists.
            string strDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Certificados";

            bool isDirectoryExist = Directory.Exists(strDir);

            if (!isDirectoryExist)
                Directory.CreateDirectory(strDir);
        }

        private void GerarArquivoDeCertificadoCriptografado(string sConteudoArquivo)
        {
            string strDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Certificados";
            // One file per day, named Certificado_ followed by yyyyMMdd and .txt, so every write
            // on the same day appends to it.
            string strNomeArqCert = strDir + "\\Certificado_" + DateTime.Now.ToString("yyyyMMdd") + ".txt";

            if (!File.Exists(strNomeArqCert))
            {
                // Closes the handle File.Create returns so the StreamWriter below can open the
                // file.
                File.Create(strNomeArqCert).Close();
            }

            try
            {
                using (StreamWriter file = new StreamWriter(strNomeArqCert, append: true))
                {
                    // This call resolves to the format overload of WriteLine. true and
                    // Encoding.ASCII are format arguments, not settings, so the file is written in
                    // the StreamWriter's default UTF-8 encoding.
                    file.WriteLine(sConteudoArquivo, true, Encoding.ASCII);
                }
            }
            catch
            {
                // After a first failure, such as the file being held open elsewhere, it waits one
                // second and tries once more. A second failure is rethrown with only its message.
                Thread.Sleep(1000);
                try
                {
                    using (StreamWriter file = new StreamWriter(strNomeArqCert, append: true))
                    {
                        file.WriteLine(sConteudoArquivo, true, Encoding.ASCII);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }            
        }

        /// <summary>
        /// The user store wins; the machine store is searched only when the user store returns
        /// null.
        /// </summary>
        public X509Certificate2 FindClientCertificate(string strFiltro, Boolean blnValido)
        {
            return Find(strFiltro.ToUpper(), StoreLocation.CurrentUser) ??
                   Find(strFiltro.ToUpper(), StoreLocation.LocalMachine);
        }

        /// <summary>
        /// The store search result is narrowed by an ordinal, case-sensitive Contains on Subject
        /// using the already upper-cased filter. For example, filter 'loja' becomes 'LOJA', so a
        /// subject 'CN=Loja Centro' is dropped by the Where.
        /// </summary>
        static private X509Certificate2 Find(string filtro, StoreLocation location)
        {
            var store = new X509Store(StoreName.My, location);
            store.Open(OpenFlags.OpenExistingOnly);
            var collection = store.Certificates.Find(X509FindType.FindBySubjectName, filtro, false);
            store.Close();

            return collection.OfType<X509Certificate2>()
                .Where(a => a.Subject.Contains(filtro))
                .FirstOrDefault();
        }

        /// <summary>
        /// Exporta o certificado em Base64 entre os marcadores BEGIN/END CERTIFICATE
        /// </summary>
        public static string ExportCertToBase64(X509Certificate2 cert)
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("-----BEGIN CERTIFICATE-----");
            // Only the certificate (DER, without its private key) is exported, wrapped in lines of
            // 76 characters between the markers.
            builder.AppendLine(Convert.ToBase64String(cert.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks));
            builder.AppendLine("-----END CERTIFICATE-----");

            return builder.ToString();
        }

        /// <summary>
        /// Decodes the Base64 between the first BEGIN marker and the next END marker; line breaks
        /// inside it are ignored by FromBase64String. Without a BEGIN marker, IndexOf gives -1, so
        /// decoding starts at position 26 of the text. Without an END marker, Substring gets a
        /// negative length and throws.
        /// </summary>
        public static X509Certificate2 RetornarCertificadoDigitalConvertidoDeBase64(string certificadoDigitalBase64, Boolean ModoAutomatico = true)
        {
            string inicioCertificado = "-----BEGIN CERTIFICATE-----";
            string fimCertificado = "-----END CERTIFICATE-----";

            int posInicioCertificado = certificadoDigitalBase64.IndexOf(inicioCertificado) + inicioCertificado.Length;
            int posFimCertificado = certificadoDigitalBase64.IndexOf(fimCertificado, posInicioCertificado);

            String certificadoDigital = certificadoDigitalBase64.Substring(posInicioCertificado, posFimCertificado - posInicioCertificado);
            Byte[] bytes_certificate = Convert.FromBase64String(certificadoDigital);
            X509Certificate2 x509 = new X509Certificate2(bytes_certificate);
            
            return x509;
        }

        /// <summary>
        /// Reads the bytes as UTF-8 text and returns the certificate bytes decoded from between the
        /// markers, by the same position rules as the Base64 readers.
        /// </summary>
        private static byte[] GetPem(string type, byte[] data)
        {
            String pemText = System.Text.Encoding.UTF8.GetString(data);
            String header = "-----BEGIN CERTIFICATE-----";
            String footer = "-----END CERTIFICATE-----";


            int start = pemText.IndexOf(header) + header.Length;
            int end = pemText.IndexOf(footer, start);
            string base64 = pemText.Substring(start, (end - start));

            return Convert.FromBase64String(base64);
        }

        /// <summary>
        /// Instance counterpart of RetornarCertificadoDigitalConvertidoDeBase64, with the same
        /// marker handling. It reads text in the form ExportCertToBase64 produces.
        /// </summary>
        public X509Certificate2 RetornarCertificadoDigitalFromBase64(string certificadoDigital)
        {
            string inicioCertificado = "-----BEGIN CERTIFICATE-----";
            string fimCertificado = "-----END CERTIFICATE-----";

            int posInicioCertificado = certificadoDigital.IndexOf(inicioCertificado) + inicioCertificado.Length;
            int posFimCertificado = certificadoDigital.IndexOf(fimCertificado, posInicioCertificado);
            
            String certificado = certificadoDigital.Substring(posInicioCertificado, posFimCertificado - posInicioCertificado);
            Byte[] bytes_certificate = Convert.FromBase64String(certificado);
            X509Certificate2 x509 = new X509Certificate2(bytes_certificate);

            return x509; 
        }

        /// <summary>
        /// Signature is found with GetElementsByTagName, which matches the qualified name, so a
        /// prefixed ds:Signature is not counted. The check uses only the key passed in, not the
        /// certificate in KeyInfo, and CheckSignature returns false on a mismatch instead of
        /// throwing.
        /// </summary>
        public static bool VerifyXml(XmlDocument Doc, RSA Key)
        {
            // Check arguments.
            if (Doc == null)
                throw new ArgumentException("Doc");
            if (Key == null)
                throw new ArgumentException("Key");

            // Create a new SignedXml object and pass it
            // the XML document class.
            SignedXml signedXml = new SignedXml(Doc);

            // Find the "Signature" node and create a new
            // XmlNodeList object.
            XmlNodeList nodeList = Doc.GetElementsByTagName("Signature");

            // Throw an exception if no signature was found.
            if (nodeList.Count <= 0)
            {
                throw new CryptographicException("Verification failed: No Signature was found in the document.");
            }

            // Only one signature for the entire XML document
            // is supported.  Throw an exception 
            // if more than one signature was found.
            if (nodeList.Count >= 2)
            {
                throw new CryptographicException("Verification failed: More that one signature was found for the document.");
            }

            // Load the first <signature> node.  
            signedXml.LoadXml((XmlElement)nodeList[0]);

            // Check the signature and return the result.
            return signedXml.CheckSignature(Key);
        }
    }
}
