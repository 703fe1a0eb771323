// Stand-in for the state tax office's (SEFAZ) Bloco X reception web service (wsDfeSiv/Recepcao.asmx):
// a SOAP 1.1 endpoint on 127.0.0.1 answering Enviar, Consultar, Validar and ConsultarSituacaoPafEcf.
// Settings: BLOCOX_SEFAZ_PORT (default 18080), BLOCOX_SEFAZ_DELAY (seconds until a received file is processed, default 5).
// State is kept in memory: every answer is computed from the file received.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;

static class Program
{
    const string Ns = "http://webservices.sef.sc.gov.br/wsDfeSiv/";
    const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
    const string Caminho = "/wsDfeSiv/Recepcao.asmx";

    class Arquivo
    {
        public string Recibo;
        public XmlDocument Xml;
        public X509Certificate2 Certificado;
        public DateTime Recebido;
        public List<(string, string)> Motivos; // null while waiting; empty when accepted
    }

    static readonly Dictionary<string, Arquivo> PorHash = new();
    static readonly Dictionary<string, Arquivo> PorRecibo = new(StringComparer.OrdinalIgnoreCase);
    static double Espera;

    static void Main()
    {
        string porta = Environment.GetEnvironmentVariable("BLOCOX_SEFAZ_PORT") is { Length: > 0 } p ? p : "18080";
        string espera = Environment.GetEnvironmentVariable("BLOCOX_SEFAZ_DELAY");
        Espera = string.IsNullOrEmpty(espera) ? 5 : double.Parse(espera, CultureInfo.InvariantCulture);
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{porta}/");
        listener.Start();
        Console.WriteLine($"SEFAZ Bloco X: http://127.0.0.1:{porta}{Caminho} (processamento após {Espera}s)");
        while (true)
        {
            var ctx = listener.GetContext();
            try { Atender(ctx); }
            catch (Exception ex) { Console.WriteLine(ex); try { ctx.Response.Abort(); } catch { } }
        }
    }

    static void Atender(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        if (!string.Equals(req.Url.AbsolutePath, Caminho, StringComparison.OrdinalIgnoreCase))
        { Responder(ctx, 404, "text/plain; charset=utf-8", "Not found"); return; }
        if (req.HttpMethod != "POST")
        { Responder(ctx, 405, "text/plain; charset=utf-8", "Method not allowed"); return; }

        string corpo;
        using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) corpo = r.ReadToEnd();
        string acao = (req.Headers["SOAPAction"] ?? "").Trim().Trim('"');
        XElement op = null;
        try { op = XDocument.Parse(corpo).Root?.Element(XName.Get("Body", SoapNs))?.Elements().FirstOrDefault(); }
        catch (XmlException) { }
        // The operation is the body's element; the SOAPAction header names it when the body does not.
        string nome = op?.Name.LocalName ?? acao.Substring(acao.LastIndexOf('/') + 1);
        string P(string n) => op?.Elements().FirstOrDefault(e => e.Name.LocalName == n)?.Value;

        // ConsultarSituacaoPafEcf ignores its parameters here and always answers code 1001 with an
        // unknown situation, whereas the tax office's service reports the situation of the PAF-ECF
        // it is asked about.
        XElement resposta = nome switch
        {
            "Enviar" => Enviar(P("pXmlZipado")),
            "Consultar" => Consultar(P("pRecibo")),
            "Validar" => Validar(P("pXml"), P("pValidarAssinaturaDigital")),
            "ConsultarSituacaoPafEcf" => Resposta("1001", "Situação do PAF-ECF desconhecida", "", null),
            _ => null
        };
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {nome} (SOAPAction \"{acao}\") -> {resposta?.Element("SituacaoOperacaoCodigo")?.Value ?? "fault"}" +
                          (resposta?.Element("SituacaoProcessamentoCodigo") is XElement sp ? "/" + sp.Value : ""));
        if (resposta == null)
        {
            var fault = new XElement(XName.Get("Fault", SoapNs),
                new XElement("faultcode", "soap:Client"),
                new XElement("faultstring", $"Operação desconhecida: '{nome}'"));
            Responder(ctx, 500, "text/xml; charset=utf-8", Envelope(fault));
            return;
        }
        var conteudo = new XElement(XName.Get(nome + "Response", Ns),
            new XElement(XName.Get(nome + "Result", Ns), resposta.ToString(SaveOptions.DisableFormatting)));
        Responder(ctx, 200, "text/xml; charset=utf-8", Envelope(conteudo));
    }

    static XElement Enviar(string base64)
    {
        string texto;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(base64 ?? "")), ZipArchiveMode.Read);
            var entrada = zip.Entries.FirstOrDefault() ?? throw new InvalidDataException("arquivo zip vazio");
            using var r = new StreamReader(entrada.Open(), Encoding.UTF8, true);
            texto = r.ReadToEnd();
        }
        catch (Exception ex) { return Resposta("1001", "Arquivo zip inválido: " + ex.Message, "", null); }

        var doc = Carregar(texto, out string erro);
        if (doc == null) return Resposta("1001", erro, "", null);
        string falha = VerificarAssinatura(doc, out var cert);
        if (falha != null) return Resposta("1002", falha, "", null);

        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto)));
        if (PorHash.TryGetValue(hash, out var anterior))
        {
            Processar(anterior);
            if (anterior.Motivos == null)
                return Resposta("1009", "1009 - Arquivo já recebido anteriormente. Recibo: " + anterior.Recibo, anterior.Recibo, null);
            if (anterior.Motivos.Count == 0)
                return Resposta("3001", "3001 - Arquivo já processado anteriormente. Recibo: " + anterior.Recibo, anterior.Recibo, null);
            // A file rejected before is received again as a new one.
        }
        var a = new Arquivo { Recibo = Guid.NewGuid().ToString("D"), Xml = doc, Certificado = cert, Recebido = DateTime.Now };
        PorHash[hash] = a;
        PorRecibo[a.Recibo] = a;
        return Resposta("1008", "Arquivo recebido com sucesso", a.Recibo, null);
    }

    static XElement Consultar(string recibo)
    {
        recibo = (recibo ?? "").Trim();
        if (!PorRecibo.TryGetValue(recibo, out var a))
            return Resposta("1101", "Recibo não encontrado: " + recibo, recibo, null);
        Processar(a);
        if (a.Motivos == null)
            return Resposta("1100", "Consulta realizada com sucesso", a.Recibo, null, "0", "Arquivo aguardando processamento");
        return a.Motivos.Count == 0
            ? Resposta("1100", "Consulta realizada com sucesso", a.Recibo, null, "1", "Arquivo processado e aceito")
            : Resposta("1100", "Consulta realizada com sucesso", a.Recibo, a.Motivos, "2", "Arquivo processado e rejeitado");
    }

    static XElement Validar(string xml, string validarAssinatura)
    {
        var motivos = new List<(string, string)>();
        var doc = Carregar(xml ?? "", out string erro);
        if (doc == null) motivos.Add(("1001", erro));
        else
        {
            string falha = VerificarAssinatura(doc, out var cert);
            bool checar = validarAssinatura != null && XmlConvert.ToBoolean(validarAssinatura.Trim().ToLowerInvariant());
            if (checar && falha != null) motivos.Add(("1002", falha));
            motivos.AddRange(Verificar(doc, cert));
        }
        return motivos.Count == 0
            ? Resposta("1200", "Arquivo válido", "", null)
            : Resposta("1201", "Arquivo inválido", "", motivos);
    }

    // A received file is processed once the delay has passed since its receipt.
    static void Processar(Arquivo a)
    {
        if (a.Motivos == null && (DateTime.Now - a.Recebido).TotalSeconds >= Espera)
            a.Motivos = Verificar(a.Xml, a.Certificado);
    }

    static XmlDocument Carregar(string texto, out string erro)
    {
        erro = null;
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        try { doc.LoadXml(texto.TrimStart('\uFEFF')); }
        catch (XmlException ex) { erro = "XML inválido: " + ex.Message; return null; }
        string raiz = doc.DocumentElement.LocalName;
        if (raiz != "ReducaoZ" && raiz != "Estoque") { erro = $"Tipo de arquivo desconhecido: elemento raiz '{raiz}'"; return null; }
        return doc;
    }

    // Returns null when the enveloped signature over the whole document checks against the certificate it carries.
    static string VerificarAssinatura(XmlDocument doc, out X509Certificate2 cert)
    {
        cert = null;
        var nos = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
        if (nos.Count == 0) return "Assinatura digital não encontrada";
        if (nos.Count > 1) return "Mais de uma assinatura digital no arquivo";
        try
        {
            var sx = new SignedXml(doc);
            sx.LoadXml((XmlElement)nos[0]);
            cert = sx.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
            if (cert == null) return "Certificado não encontrado na assinatura digital";
            if (sx.SignedInfo.References.Count != 1 || ((Reference)sx.SignedInfo.References[0]).Uri != "")
                return "A assinatura digital não abrange o documento inteiro";
            return sx.CheckSignature(cert, true) ? null : "Assinatura digital inválida";
        }
        catch (CryptographicException ex) { return "Assinatura digital inválida: " + ex.Message; }
    }

    // Content checks made at processing (Consultar) and by Validar.
    static List<(string, string)> Verificar(XmlDocument doc, X509Certificate2 cert)
    {
        var m = new List<(string, string)>();
        var raiz = doc.DocumentElement;
        string T(string caminho) => raiz.SelectSingleNode(caminho)?.InnerText.Trim() ?? "";

        string cnpj = T("Mensagem/Estabelecimento/Cnpj");
        if (cert != null)
        {
            string cn = cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
            string cnpjCert = cn.Contains(':') ? cn[(cn.LastIndexOf(':') + 1)..].Trim() : "";
            if (cnpj != cnpjCert) m.Add(("2001", $"CNPJ do estabelecimento ({cnpj}) difere do CNPJ do certificado ({cnpjCert})"));
        }
        else if (cnpj.Length != 14 || !cnpj.All(char.IsAsciiDigit))
            m.Add(("2001", $"CNPJ do estabelecimento inválido ({cnpj})"));
        string ie = T("Mensagem/Estabelecimento/Ie");
        if (ie.Length == 0 || !ie.All(char.IsAsciiDigit)) m.Add(("2002", $"Inscrição estadual inválida ({ie})"));

        if (raiz.LocalName == "ReducaoZ")
        {
            Data(T("Mensagem/Ecf/DadosReducaoZ/DataReferencia"), "DataReferencia", false, m);
            string crz = T("Mensagem/Ecf/DadosReducaoZ/CRZ"), cro = T("Mensagem/Ecf/DadosReducaoZ/CRO");
            if (!int.TryParse(crz, out int n) || n <= 0) m.Add(("2004", $"CRZ deve ser maior que zero ({crz})"));
            if (!int.TryParse(cro, out n) || n <= 0) m.Add(("2005", $"CRO deve ser maior que zero ({cro})"));
        }
        else
            Data(T("Mensagem/DadosEstoque/DataReferenciaFinal"), "DataReferenciaFinal", true, m);
        return m;
    }

    static void Data(string valor, string campo, bool fimDoMes, List<(string, string)> m)
    {
        if (!DateTime.TryParseExact(valor, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        { m.Add(("2003", $"{campo} inválida ({valor})")); return; }
        if (d > DateTime.Today) m.Add(("2003", $"{campo} no futuro ({valor})"));
        if (fimDoMes && d.Day != DateTime.DaysInMonth(d.Year, d.Month))
            m.Add(("2006", $"{campo} não é o último dia do mês ({valor})"));
    }

    static XElement Resposta(string codigo, string descricao, string recibo, List<(string, string)> mensagens,
                             string procCodigo = null, string procDescricao = null)
    {
        var r = new XElement("Resposta", new XAttribute("Versao", "1.0"),
            new XElement("SituacaoOperacaoCodigo", codigo),
            new XElement("SituacaoOperacaoDescricao", descricao),
            new XElement("Recibo", recibo ?? ""));
        if (procCodigo != null)
            r.Add(new XElement("SituacaoProcessamentoCodigo", procCodigo), new XElement("SituacaoProcessamentoDescricao", procDescricao));
        r.Add(new XElement("Mensagens", (mensagens ?? new()).Select(x =>
            new XElement("Mensagem", new XElement("Codigo", x.Item1), new XElement("Descricao", x.Item2)))));
        return r;
    }

    static string Envelope(XElement conteudo) =>
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
        new XElement(XName.Get("Envelope", SoapNs), new XAttribute(XNamespace.Xmlns + "soap", SoapNs),
            new XElement(XName.Get("Body", SoapNs), conteudo)).ToString(SaveOptions.DisableFormatting);

    static void Responder(HttpListenerContext ctx, int status, string tipo, string texto)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(texto);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = tipo;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }
}
