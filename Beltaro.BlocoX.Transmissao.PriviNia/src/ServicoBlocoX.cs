/*
 * Both public calls read the current file from m_Config.BlocoX and open a short-lived SOAP client
 * for that call. They parse the returned text as XML and map SituacaoOperacaoCodigo or
 * SituacaoProcessamentoCodigo to a status through Preencher, which also fills the code and the
 * message text built by Mensagem. Campo is the only reader of response fields and turns a missing
 * element into an empty string, so every comparison works on text. Transmission can validate first
 * and stops when validation fails. Sending compresses with Compactar unless the file is an
 * ArquivoBlocoX whose Compactar flag is off.
 */
namespace Beltaro.BlocoX.Transmissao.PriviNia
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.ServiceModel;
    using System.Text;
    using System.Xml.Linq;
    using DTOs;
    using Enums;
    using Interfaces;
    using TiposDeArquivoBlocoX;
    using WebServiceBlocoX;

    /// <summary>
    /// Transmite e consulta um arquivo do Bloco X no web service de recepção da SEFAZ e preenche
    /// no arquivo o retorno (Status, Recibo, CodMensagem, Mensagem, SituacaoProcessamentoDescricao
    /// e, quando aceito, XmlRecibo). No ambiente restrito (Contingencia) nada é chamado: o retorno
    /// vem de ECodRetRecepcao / ECodRetConsulta. Falhas de comunicação são lançadas.
    /// </summary>
    public class ServicoBlocoX
    {
        /// <summary>
        /// The codes are compared as trimmed text, so a response without SituacaoOperacaoCodigo
        /// yields an empty string and falls to the rejected branch or to the exception.
        /// </summary>
        const string cstRecebido = "1008";
        const string cstJaRecebido = "1009";
        const string cstJaProcessado = "3001";
        /// <summary>
        /// cstConsultaOk is checked only by ConsultarArquivo and cstValido only after Validar; the
        /// other three codes map send results.
        /// </summary>
        const string cstConsultaOk = "1100";
        const string cstValido = "1200";

        /// <summary>
        /// Only m_Config.BlocoX is read, and it is read on each call, so results go into whichever
        /// file the configuration holds at that moment.
        /// </summary>
        ParametrosConfigBlocoX m_Config;
        ParametrosServicoBlocoXdto m_Parametros;

        /// <summary>Certificado do cliente, apresentado quando a URL é https.</summary>
        public X509Certificate2 Certificado { get; set; }

        public ServicoBlocoX(ParametrosConfigBlocoX config, ParametrosServicoBlocoXdto parametros)
        {
            m_Config = config;
            m_Parametros = parametros;
        }

        public void TransmitirArquivo(bool validarAntes)
        {
            IBlocoX arquivo = m_Config.BlocoX;

            // In contingency a receipt is generated only when the file has none, so an existing
            // receipt is kept for the emulated result.
            if (m_Parametros.TipoAmbiente == TipoAmbienteBlocoX.Contingencia)
            {
                if (string.IsNullOrEmpty(arquivo.Recibo))
                    arquivo.Recibo = Guid.NewGuid().ToString();
                Emular(arquivo, m_Parametros.ECodRetRecepcao);
                return;
            }

            // The client is disposed at the end of the block on every path, including the early
            // return after a failed validation; exceptions from the call or from XElement.Parse
            // propagate to the caller.
            using (RecepcaoSoapClient cliente = CriarCliente(m_Parametros.UrlEnvio))
            {
                XElement resposta;
                if (validarAntes)
                {
                    // Both validation flags are passed as true; any code other than cstValido
                    // marks the file rejected with the validation response, and nothing is sent.
                    resposta = XElement.Parse(cliente.Validar(true, true, arquivo.XmlEnvio));
                    if (Campo(resposta, "SituacaoOperacaoCodigo") != cstValido)
                    {
                        Preencher(arquivo, resposta, StatusRetornoBlocoX.Rejeitado);
                        return;
                    }
                }

                // Files that are not ArquivoBlocoX are always compressed; an ArquivoBlocoX follows
                // its own Compactar flag and otherwise sends the plain XML as UTF-8 bytes.
                bool compactar = !(arquivo is ArquivoBlocoX) || ((ArquivoBlocoX)arquivo).Compactar;
                resposta = XElement.Parse(cliente.Enviar(compactar ? Compactar(arquivo.XmlEnvio) : Encoding.UTF8.GetBytes(arquivo.XmlEnvio)));

                switch (Campo(resposta, "SituacaoOperacaoCodigo"))
                {
                    case cstRecebido:
                    case cstJaRecebido:
                        Preencher(arquivo, resposta, StatusRetornoBlocoX.AUT);
                        break;
                    case cstJaProcessado:
                        Preencher(arquivo, resposta, StatusRetornoBlocoX.OK);
                        // Only the already-processed case stores the full response as XmlRecibo;
                        // received and already-received leave it untouched.
                        arquivo.XmlRecibo = resposta.ToString();
                        break;
                    default:
                        Preencher(arquivo, resposta, StatusRetornoBlocoX.Rejeitado);
                        break;
                }
            }
        }

        public void ConsultarArquivo(string recibo)
        {
            IBlocoX arquivo = m_Config.BlocoX;
            // The receipt is written to the file before either branch, so the emulated path
            // reports it too.
            arquivo.Recibo = recibo ?? "";

            if (m_Parametros.TipoAmbiente == TipoAmbienteBlocoX.Contingencia)
            {
                Emular(arquivo, m_Parametros.ECodRetConsulta);
                return;
            }

            using (RecepcaoSoapClient cliente = CriarCliente(m_Parametros.UrlConsulta))
            {
                XElement resposta = XElement.Parse(cliente.Consultar(recibo));
                // Any operation code other than cstConsultaOk aborts with an exception whose text
                // comes from Mensagem, and the status fields are not filled.
                if (Campo(resposta, "SituacaoOperacaoCodigo") != cstConsultaOk)
                    throw new Exception(Mensagem(resposta));

                // The processing code decides the status: 0 gives AUT, 1 gives OK and keeps the
                // response as XmlRecibo, and 2 gives Rejeitado; anything else, including a missing
                // element, becomes Desconhecido.
                switch (Campo(resposta, "SituacaoProcessamentoCodigo"))
                {
                    case "0":
                        Preencher(arquivo, resposta, StatusRetornoBlocoX.AUT);
                        break;
                    case "1":
                        Preencher(arquivo, resposta, StatusRetornoBlocoX.OK);
                        arquivo.XmlRecibo = resposta.ToString();
                        break;
                    case "2":
                        Preencher(arquivo, resposta, StatusRetornoBlocoX.Rejeitado);
                        break;
                    default:
                        Preencher(arquivo, resposta, StatusRetornoBlocoX.Desconhecido);
                        break;
                }
            }
        }

        RecepcaoSoapClient CriarCliente(string url)
        {
            // The scheme test ignores case, so HTTPS also selects transport security; the size
            // limit is raised to int.MaxValue so large responses are not refused.
            bool https = url.StartsWith("https", StringComparison.OrdinalIgnoreCase);
            BasicHttpBinding binding = new BasicHttpBinding(https ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue
            };
            RecepcaoSoapClient cliente = new RecepcaoSoapClient(binding, new EndpointAddress(url));
            // A client certificate is attached only for https and only when one was set; otherwise
            // transport security runs without client credentials.
            if (https && Certificado != null)
            {
                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
                cliente.ClientCredentials.ClientCertificate.Certificate = Certificado;
            }
            return cliente;
        }

        static byte[] Compactar(string xml)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The archive is opened with leaveOpen true and disposed before ms.ToArray,
                // because ZipArchive writes its central directory on dispose; reading the stream
                // earlier would give an incomplete zip with its single entry BlocoX.xml.
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                using (Stream entrada = zip.CreateEntry("BlocoX.xml").Open())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(xml);
                    entrada.Write(bytes, 0, bytes.Length);
                }
                return ms.ToArray();
            }
        }

        static string Campo(XElement resposta, string nome)
        {
            // Only a direct child is read, not a deeper descendant; a missing element gives an
            // empty string, so callers never see null.
            XElement e = resposta.Element(nome);
            return e == null ? "" : e.Value.Trim();
        }

        /// <summary>
        /// O código e a descrição da operação, seguidos dos motivos (Mensagens) quando houver.
        /// </summary>
        static string Mensagem(XElement resposta)
        {
            string codigo = Campo(resposta, "SituacaoOperacaoCodigo");
            string texto = Campo(resposta, "SituacaoOperacaoDescricao");
            // The code is prefixed only when the description does not already start with it: code
            // 1009 with description abc gives "1009 - abc". Each Mensagem found anywhere in the
            // response then appends " Codigo - Descricao.".
            if (!texto.StartsWith(codigo))
                texto = codigo + " - " + texto;
            foreach (XElement m in resposta.Descendants("Mensagem"))
                texto += " " + Campo(m, "Codigo") + " - " + Campo(m, "Descricao") + ".";
            return texto;
        }

        static void Preencher(IBlocoX arquivo, XElement resposta, StatusRetornoBlocoX status)
        {
            // The first Mensagem anywhere in the response supplies CodMensagem; without one, the
            // operation code is used.
            XElement motivo = resposta.Descendants("Mensagem").FirstOrDefault();
            arquivo.Status = status;
            // Recibo is replaced only when the response carries a non-empty one, so an earlier
            // receipt survives responses that omit it.
            if (Campo(resposta, "Recibo").Length > 0)
                arquivo.Recibo = Campo(resposta, "Recibo");
            arquivo.CodMensagem = motivo == null ? Campo(resposta, "SituacaoOperacaoCodigo") : Campo(motivo, "Codigo");
            arquivo.Mensagem = Mensagem(resposta);
            arquivo.SituacaoProcessamentoDescricao = Campo(resposta, "SituacaoProcessamentoDescricao");
        }

        /// <summary>
        /// Ambiente restrito: 0 aguardando, 1 aceito, 2 rejeitado; outro código é desconhecido.
        /// </summary>
        static void Emular(IBlocoX arquivo, int codigo)
        {
            // Codes outside 0..2, including negatives, map to Desconhecido while CodMensagem still
            // holds the raw number; for example, 7 gives Desconhecido and "7".
            arquivo.Status = codigo >= 0 && codigo <= 2 ? (StatusRetornoBlocoX)codigo : StatusRetornoBlocoX.Desconhecido;
            arquivo.CodMensagem = codigo.ToString();
            arquivo.Mensagem = "Retorno emulado " + codigo + " (ambiente restrito).";
            arquivo.SituacaoProcessamentoDescricao = arquivo.Status.ToString();
            // Only an OK status gets a synthetic XmlRecibo, carrying the current receipt and the
            // code.
            if (arquivo.Status == StatusRetornoBlocoX.OK)
                arquivo.XmlRecibo = new XElement("Resposta", new XAttribute("Versao", "1.0"), new XElement("Recibo", arquivo.Recibo),
                    new XElement("SituacaoProcessamentoCodigo", codigo)).ToString();
        }
    }
}
