/*
 * Validates a detached JSON request to sign one test NF-e or NFC-e XML, then returns a signature
 * envelope. Load checks the size, the encoding, the exact field set and the request rules: Santa
 * Catarina homologation, the model, the CNPJ and access-key consistency, and a 15-minute window.
 * It then parses the XML through Document. Sign checks the certificate, runs Document again, signs
 * infNFe by its Id and verifies the signature locally. For offline contingency it also signs the
 * QR Code text. Execute reloads from the stored bytes with the current time right before signing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;

namespace GarsaNix
{
  public static class SignCore
  {
    public const string Format = "ixdaria.nfe-sign-request.v1";
    public const string ResponseFormat = "ixdaria.nfe-signature.v1";
    public const int MaximumRequestBytes = 1_048_576, MaximumXmlChars = 250_000;
    public const string QrPlaceholder = "QVNTSU5BVFVSQV9QRU5ERU5URQ==";
    /// <summary>
    /// Emits no BOM and throws on invalid bytes, so a bad UTF-8 request fails inside GetString,
    /// where Load turns it into a diagnostic.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 24 }; }
    static void Require(bool condition, string message) { if (!condition) throw new DiagnosticException(message); }
    /// <summary>
    /// Swaps every "$" for "\z", so a pattern anchors at the true end of the text. With "$",
    /// "abc\n" would also match.
    /// </summary>
    static bool Match(string s, string expression) { return s != null && Regex.IsMatch(s, expression.Replace("$", "\\z"), RegexOptions.CultureInvariant); }
    /// <summary>
    /// Accepts only text ending in "Z", and returns it as UTC. A value without the Z is rejected
    /// even if it parses.
    /// </summary>
    static DateTime Date(string value) { DateTime parsed; if (value == null || !value.EndsWith("Z", StringComparison.Ordinal) || !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)) throw new DiagnosticException("Data da solicitação inválida."); return parsed; }
    /// <summary>
    /// Any parse failure yields false instead of throwing. Equals on the object means a format
    /// value that is not a string also yields false.
    /// </summary>
    public static bool IsSign(byte[] bytes) { try { var d = Json().Deserialize<Dictionary<string, object>>(Utf8.GetString(bytes)); object f; return d != null && d.TryGetValue("format", out f) && Format.Equals(f); } catch { return false; } }

    /// <summary>
    /// Validates the detached request without transmission. The validity window is verified a second
    /// time at confirmation, immediately before touching the certificate.
    /// </summary>
    public static LoadedSign Load(byte[] bytes, DateTime now, bool checkTime = true)
    {
      Require(bytes != null && bytes.Length > 0 && bytes.Length <= MaximumRequestBytes, "Solicitação de assinatura vazia ou maior que 1 MB.");
      string raw;
      try { raw = Utf8.GetString(bytes); } catch { throw new DiagnosticException("Solicitação não está em UTF-8 válido."); }
      Require(!raw.StartsWith("\uFEFF", StringComparison.Ordinal), "Peça a assinatura novamente pelo ERP (UTF-8 sem BOM).");
      SignRequest request;
      try
      {
        var d = Json().Deserialize<Dictionary<string, object>>(raw);
        var expected = new HashSet<string>(new[] { "format", "id", "documentId", "nonce", "operation", "model", "environment", "state", "cnpj", "accessKey", "xml", "issuedAt", "expiresAt" });
        // The key count must equal 13 and every key must be in the expected set, so the fields
        // match the set exactly. Because a null value is not a string, every field later read from
        // request is non-null.
        Require(d != null && d.Count == expected.Count && d.Keys.All(expected.Contains) && d.Values.All(v => v is string), "Campos inesperados, ausentes ou de tipo inválido na solicitação de assinatura.");
        request = Json().Deserialize<SignRequest>(raw);
      }
      catch (DiagnosticException) { throw; } catch { throw new DiagnosticException("JSON de solicitação de assinatura inválido."); }
      Require(request.format == Format && request.operation == "sign" && request.environment == "homologation" && request.state == "SC", "Somente XML de teste em homologação de Santa Catarina pode ser assinado pelo conector.");
      Require(request.model == "55" || request.model == "65", "Modelo não suportado.");
      Require(Match(request.id, "^[A-Za-z0-9:_-]{1,150}$") && Match(request.documentId, "^[A-Za-z0-9:_-]{1,150}$") && Match(request.nonce, "^[A-Za-z0-9_-]{16,150}$"), "Identificação da solicitação inválida.");
      // The && order makes ValidKey accept the key before its substrings are read. Characters 6–19
      // must equal the CNPJ, and 20–21 the model. Character 34 must be '1', or '9' for model 65
      // only.
      Require(FiscalCore.ValidCnpj(request.cnpj) && ExchangeCore.ValidKey(request.accessKey) && request.accessKey.Substring(6, 14) == request.cnpj && request.accessKey.Substring(20, 2) == request.model && request.accessKey.StartsWith("42", StringComparison.Ordinal) && (request.accessKey[34] == '1' || (request.model == "65" && request.accessKey[34] == '9')), "Chave/CNPJ/modelo inválido ou fora de SC (emissão normal ou contingência off-line de NFC-e).");
      Require(request.xml.Length > 0 && request.xml.Length <= MaximumXmlChars, "XML vazio ou acima do limite.");
      var issued = Date(request.issuedAt); var expires = Date(request.expiresAt);
      // The window must be exactly 15 minutes long; any other length is rejected.
      Require(expires - issued == TimeSpan.FromMinutes(15), "Prazo da solicitação inválido.");
      // Allows 5 minutes of clock skew before issue. With issued 10:00Z and expires 10:15Z, a now
      // of 09:56 passes, while 09:54 and 10:16 fail.
      if (checkTime) Require(now.ToUniversalTime() >= issued.AddMinutes(-5) && now.ToUniversalTime() <= expires, "Solicitação expirada ou relógio incorreto. Peça a assinatura novamente pelo ERP.");
      var loaded = new LoadedSign(request, bytes);
      Document(loaded); // fail before any possible private-key use when XML does not belong to the detached request
      return loaded;
    }
    /// <summary>
    /// Fails unless the path matches exactly one node, so a missing or repeated fiscal field cannot
    /// be read silently.
    /// </summary>
    static string Value(XmlNode parent, string path, XmlNamespaceManager ns) { var nodes = parent.SelectNodes(path, ns); Require(nodes.Count == 1, "Campo fiscal ausente ou duplicado: " + path); return nodes[0].InnerText; }
    internal static XmlDocument Document(LoadedSign loaded)
    {
      var request = loaded.Request;
      XmlDocument doc;
      // Any failure from the parser becomes one generic diagnostic.
      try { doc = ExchangeCore.Xml(request.xml, MaximumXmlChars); } catch { throw new DiagnosticException("XML de teste inválido ou com conteúdo proibido."); }
      var ns = ExchangeCore.Names(doc);
      Require(doc.DocumentElement.LocalName == "NFe" && doc.DocumentElement.NamespaceURI == FiscalCore.Nfe, "A solicitação deve conter uma única NFe.");
      // Exactly one element may carry any Id/ID/id attribute. That keeps the "#NFe…" signature
      // reference unambiguous.
      Require(doc.SelectNodes("//n:infNFe", ns).Count == 1 && doc.SelectNodes("//ds:Signature", ns).Count == 0 && doc.SelectNodes("//*[@Id or @ID or @id]").Count == 1, "XML já assinado, ambíguo ou com identificadores duplicados.");
      var inf = doc.SelectSingleNode("/n:NFe/n:infNFe", ns) as XmlElement;
      Require(inf != null && inf.GetAttribute("Id") == "NFe" + request.accessKey && inf.GetAttribute("versao") == "4.00", "Chave ou versão do XML não corresponde à solicitação.");
      // The root may hold only infNFe and infNFeSupl. Model 65 needs exactly one infNFeSupl, and
      // model 55 needs none.
      Require(doc.DocumentElement.ChildNodes.OfType<XmlElement>().All(e => e == inf || (e.LocalName == "infNFeSupl" && e.NamespaceURI == FiscalCore.Nfe)) && doc.SelectNodes("/n:NFe/n:infNFeSupl", ns).Count == (request.model == "65" ? 1 : 0), "Conteúdo inesperado na NFe.");
      // tpEmis in the XML must equal character 34 of the access key, tying the emission type to
      // the key.
      Require(Value(inf, "n:ide/n:cUF", ns) == "42" && Value(inf, "n:ide/n:tpAmb", ns) == "2" && Value(inf, "n:ide/n:mod", ns) == request.model && Value(inf, "n:ide/n:tpEmis", ns) == request.accessKey.Substring(34, 1) && Value(inf, "n:emit/n:CNPJ", ns) == request.cnpj, "XML fora de homologação SC ou divergente da solicitação.");
      if (request.accessKey[34] == '9') QrText(doc, ns, inf, request.accessKey);
      return doc;
    }
    internal static string QrText(XmlDocument doc, XmlNamespaceManager ns, XmlElement inf, string key)
    {
      // A contingency NFC-e needs a non-empty dhCont and a justification of at least 15 characters
      // after trimming.
      Require(Value(inf, "n:ide/n:dhCont", ns).Length > 0 && Value(inf, "n:ide/n:xJust", ns).Trim().Length >= 15, "NFC-e de contingência sem data ou justificativa de entrada em contingência.");
      var qr = Value(doc.DocumentElement, "n:infNFeSupl/n:qrCode", ns);
      var at = qr.IndexOf("?p=", StringComparison.Ordinal);
      Require(at > 0, "QR Code de contingência inválido.");
      // Splits the text after "?p=" on '|'; exactly 8 parts are expected.
      var p = qr.Substring(at + 3).Split('|');
      var dest = inf.SelectSingleNode("n:dest", ns);
      var cpf = dest == null ? string.Empty : dest.SelectSingleNode("n:CPF", ns)?.InnerText ?? string.Empty;
      var cnpj = dest == null ? string.Empty : dest.SelectSingleNode("n:CNPJ", ns)?.InnerText ?? string.Empty;
      // A recipient CNPJ gives "1" and wins over a CPF. A CPF alone gives "2". No recipient gives
      // empty strings for both.
      var id = cnpj.Length > 0 ? "1" : (cpf.Length > 0 ? "2" : string.Empty);
      var value = cnpj.Length > 0 ? cnpj : cpf;
      // p[3] must equal characters 8–9 of dhEmi, which is the day in a yyyy-MM-dd value. p[7] must
      // be the fixed QrPlaceholder.
      Require(p.Length == 8 && p[0] == key && p[1] == "3" && p[2] == "2" && p[3] == Value(inf, "n:ide/n:dhEmi", ns).Substring(8, 2) && p[4] == Value(inf, "n:total/n:ICMSTot/n:vNF", ns) && p[5] == id && p[6] == value && p[7] == QrPlaceholder, "Parâmetros do QR Code de contingência divergentes do XML.");
      // Returns the first seven parts joined with '|', dropping the placeholder. For
      // "k|3|2|17|10.00|1|c|P" it returns "k|3|2|17|10.00|1|c".
      return string.Join("|", p, 0, 7);
    }
    public static string Sign(LoadedSign loaded, X509Certificate2 cert, DateTime now)
    {
      var request = loaded.Request;
      // Checks the certificate before any XML work or key access.
      FiscalCore.CheckCertificate(cert, request.cnpj, now);
      // Parses and validates again, giving a fresh document to sign.
      var doc = Document(loaded);
      string signatureValue, digestValue = string.Empty;
      using (var key = cert.GetRSAPrivateKey())
      {
        Require(key != null, "O A1 selecionado não tem chave privada disponível neste computador.");
        var signed = new SignedXml(doc) { SigningKey = key };
        // Uses C14N with an RSA-SHA1 signature and a SHA-1 digest. The enveloped transform leaves
        // the Signature element out of the digest.
        signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
        signed.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
        var reference = new Reference("#NFe" + request.accessKey) { DigestMethod = SignedXml.XmlDsigSHA1Url };
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigC14NTransform());
        signed.AddReference(reference);
        var info = new KeyInfo();
        info.AddClause(new KeyInfoX509Data(cert));
        signed.KeyInfo = info;
        signed.ComputeSignature();
        // Imports the node so it belongs to doc before it is appended.
        var element = (XmlElement)doc.ImportNode(signed.GetXml(), true);
        // Local verification before emitting data. Keep NFe/infNFe untouched.
        doc.DocumentElement.AppendChild(element);
        var verifier = new SignedXml(doc);
        verifier.LoadXml(element);
        // The true argument checks only the signature value against this certificate, not the
        // certificate chain.
        Require(verifier.CheckSignature(cert, true), "A conferência local da assinatura falhou. Nada foi enviado ao ERP.");
        signatureValue = Convert.ToBase64String(signed.SignatureValue);
        digestValue = Convert.ToBase64String(reference.DigestValue);
        var qrSignature = string.Empty;
        // For contingency ('9'), the QR text is rebuilt from the document and signed with the same
        // key, SHA-1 and PKCS#1. This happens inside the using block, while the key is still open.
        if (request.accessKey[34] == '9')
        {
          var ns = ExchangeCore.Names(doc);
          qrSignature = Convert.ToBase64String(key.SignData(Utf8.GetBytes(QrText(doc, ns, (XmlElement)doc.SelectSingleNode("/n:NFe/n:infNFe", ns), request.accessKey)), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        }
        // Only the signature values, the certificate DER, the request hash and a timestamp are
        // returned, not the signed XML.
        return ExchangeCore.Serialize(new SignatureEnvelope { requestId = request.id, requestSha256 = loaded.Sha256, accessKey = request.accessKey, certificateDer = Convert.ToBase64String(cert.RawData), signatureValue = signatureValue, digestValue = digestValue, signedAt = FiscalCore.Stamp(now), qrSignature = qrSignature });
      }
    }
    public static Task<string> Execute(LoadedSign loaded, X509Certificate2 cert, CancellationToken token)
    {
      // Reloads from the original bytes with the current UTC time, so a request that has expired
      // while it waited is rejected here.
      loaded = Load(loaded.Bytes, DateTime.UtcNow, true);
      // Cancellation is checked once, before signing. The signing itself runs synchronously and
      // the result is wrapped in a completed task.
      token.ThrowIfCancellationRequested();
      return Task.FromResult(Sign(loaded, cert, DateTime.UtcNow));
    }
  }
}
