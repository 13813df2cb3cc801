/*
 * Validates a fiscal request file exported by the ERP, checks its signed NF-e against the chosen
 * A1 certificate, builds and sends the matching SOAP call, and returns a signed attestation of the
 * outcome. Load turns raw bytes into a LoadedRequest. Execute then checks the certificate chain
 * and calls Prepare, which runs ValidateSignedXml again and builds the envelope, signing an event
 * when the operation needs one. Execute then looks up the request hash in the journal. A response
 * already in the journal is sent back without network traffic; otherwise the request is reserved
 * in the journal before Transact sends it. Each outcome, network failure included, ends in Attest,
 * and if the journal cannot store it, an UnstoredResponseException carries the signed envelope
 * out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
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
    public static class ExchangeCore
    {
        /// <summary>
        /// Caps the request file at 1 MiB (1048576 bytes). Xml also uses this as its default
        /// character limit.
        /// </summary>
        public const int MaximumRequestBytes = 1048576;
        /// <summary>
        /// Caps the bytes read from a SEFAZ response body in Send and ReadResponseBody; reading
        /// stops with a DiagnosticException as soon as a chunk would cross this limit.
        /// </summary>
        public const int MaximumResponseBytes = 1048576;
        private const string Ds = "http://www.w3.org/2000/09/xmldsig#";
        /// <summary>
        /// Emits no BOM and throws on invalid byte sequences, so a malformed request or response
        /// fails to decode instead of being silently replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Fixed terms-of-use text written into the xCondUso element of every correction event
        /// built by Prepare.
        /// </summary>
        private const string Conditions = "A Carta de Correcao e disciplinada pelo paragrafo 1o-A do art. 7o do Convenio S/N, de 15 de dezembro de 1970 e pode ser utilizada para regularizacao de erro ocorrido na emissao de documento fiscal, desde que o erro nao esteja relacionado com: I - as variaveis que determinam o valor do imposto tais como: base de calculo, aliquota, diferenca de preco, quantidade, valor da operacao ou da prestacao; II - a correcao de dados cadastrais que implique mudanca do remetente ou do destinatario; III - a data de emissao ou de saida.";
        /// <summary>
        /// A new serializer is built per call with an 8 MiB character limit and nesting depth 24,
        /// bounding what Load and Serialize will process.
        /// </summary>
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 24 }; }
        public static string Serialize(object value) { return Json().Serialize(value); }
        /// <summary>
        /// Every validation failure in this class goes through here as a DiagnosticException
        /// carrying a user-facing message.
        /// </summary>
        private static void Require(bool condition, string message) { if (!condition) throw new DiagnosticException(message); }
        /// <summary>
        /// "$" is rewritten to "\z" so a pattern must match up to the true end of the string; plain
        /// "$" would also accept a single trailing newline. A null input never matches.
        /// </summary>
        private static bool Match(string s, string expression) { return s != null && Regex.IsMatch(s, expression.Replace("$", "\\z"), RegexOptions.CultureInvariant); }
        private static DateTime Date(string value)
        {
            // The value must end in "Z" and parse as UTC; for example "2030-01-01T10:00:00Z"
            // passes, while an offset form such as "+00:00" is rejected by the suffix check.
            DateTime parsed; Require(value != null && value.EndsWith("Z", StringComparison.Ordinal) && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed), "Data da solicitação inválida.");
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
        /// <summary>
        /// checkTime lets callers skip the clock window while keeping all structural checks.
        /// </summary>
        public static LoadedRequest Load(byte[] bytes, DateTime now, bool checkTime = true)
        {
            Require(bytes != null && bytes.Length > 0 && bytes.Length <= MaximumRequestBytes, "Arquivo de solicitação vazio ou maior que 1 MB.");
            // Strict decoding turns any invalid UTF-8 byte sequence into a diagnostic instead of
            // replacement characters.
            string text; try { text = Utf8.GetString(bytes); } catch { throw new DiagnosticException("Solicitação não está em UTF-8 válido."); }
            Require(!text.StartsWith("\uFEFF", StringComparison.Ordinal), "Exporte novamente a solicitação pelo ERP (UTF-8 sem BOM).");
            ExchangeRequest r; try
            {
                var raw = Json().Deserialize<Dictionary<string, object>>(text);
                // The request must have exactly these 18 fields.
                var names = new HashSet<string>(new[] { "format", "id", "documentId", "nonce", "operation", "model", "environment", "state", "cnpj", "accessKey", "signedXml", "certificateSha256", "protocol", "reason", "correction", "sequence", "issuedAt", "expiresAt" });
                // Dictionary keys are unique, so an equal count plus every key being known means
                // the key set matches exactly, with no extras and none missing.
                Require(raw != null && raw.Count == names.Count && raw.Keys.All(names.Contains), "Campos inesperados ou ausentes na solicitação.");
                // The serializer yields int for small whole numbers, so sequence must be an
                // integer and every other field a string; nulls fail this check.
                Require(raw.Where(p => p.Key != "sequence").All(p => p.Value is string) && raw["sequence"] is int, "Tipos de campos inválidos na solicitação.");
                // The text is deserialized a second time into the typed request, after the shape
                // checks above have passed.
                r = Json().Deserialize<ExchangeRequest>(text);
            }
            catch (DiagnosticException) { throw; }
            catch { throw new DiagnosticException("JSON de solicitação inválido."); }
            Require(r.format == "ixdaria.fiscal-request.v1" && r.environment == "homologation" && r.state == "SC", "Somente solicitações de homologação de Santa Catarina são aceitas.");
            Require(new[] { "authorize", "query", "cancel", "correct", "substitute" }.Contains(r.operation) && new[] { "55", "65" }.Contains(r.model), "Operação ou modelo não suportado.");
            Require(Match(r.id, "^[A-Za-z0-9:_-]{1,150}$") && Match(r.documentId, "^[A-Za-z0-9:_-]{1,150}$") && Match(r.nonce, "^[A-Za-z0-9_-]{16,150}$"), "Identificação da solicitação inválida.");
            // Within the 44-digit key, positions 6 to 19 must equal the CNPJ, 20 to 21 the model,
            // and 34 the emission digit. That digit is '1', or '9' only for model 65.
            Require(FiscalCore.ValidCnpj(r.cnpj) && ValidKey(r.accessKey) && r.accessKey.Substring(6, 14) == r.cnpj && r.accessKey.Substring(20, 2) == r.model && r.accessKey.StartsWith("42", StringComparison.Ordinal) && (r.accessKey[34] == '1' || (r.model == "65" && r.accessKey[34] == '9')), "Chave/CNPJ/modelo inválido ou fora de SC (emissão normal ou contingência off-line de NFC-e).");
            // This check and the next rely on the field type checks above, which guarantee the
            // strings are non-null.
            Require(Match(r.certificateSha256, "^[a-f0-9]{64}$") && r.signedXml.Length > 0 && r.signedXml.Length <= 800000, "Certificado ou XML inválido.");
            Require(r.protocol.Length <= 15 && r.reason.Length <= 255 && r.correction.Length <= 1000, "Dados de evento acima do limite.");
            // Each operation gets its own set of allowed event fields. Cancel and substitute use
            // sequence 1; substitute reuses correction to hold the key of the replacing NFC-e,
            // which must share positions 6 to 21 (CNPJ and model) and carry emission digit '9'.
            // Correct allows sequences 1 to 20. For authorize and query, all event fields must be
            // empty or zero, though a 15-digit protocol may be present.
            if (r.operation == "cancel") Require(r.sequence == 1 && Match(r.protocol, "^[0-9]{15}$") && r.reason.Trim().Length >= 15 && r.correction == string.Empty, "Cancelamento exige protocolo e justificativa de 15 a 255 caracteres.");
            else if (r.operation == "substitute") Require(r.model == "65" && r.accessKey[34] == '1' && r.sequence == 1 && Match(r.protocol, "^[0-9]{15}$") && r.reason.Trim().Length >= 15 && ValidKey(r.correction) && r.correction != r.accessKey && r.correction.Substring(6, 16) == r.accessKey.Substring(6, 16) && r.correction[34] == '9', "Cancelamento por substituição exige NFC-e normal autorizada, protocolo, justificativa e a chave da NFC-e de contingência substituta.");
            else if (r.operation == "correct") Require(r.model == "55" && r.sequence >= 1 && r.sequence <= 20 && Match(r.protocol, "^[0-9]{15}$") && r.correction.Trim().Length >= 15 && r.reason == string.Empty, "CC-e exige NF-e 55, protocolo, sequência 1 a 20 e correção de 15 a 1000 caracteres.");
            else Require(r.sequence == 0 && r.reason == string.Empty && r.correction == string.Empty && (r.protocol == string.Empty || Match(r.protocol, "^[0-9]{15}$")), "Campos de evento indevidos na operação.");
            // The validity window must be exactly 15 minutes. Now may fall up to 5 minutes before
            // issuedAt to allow for clock skew: with issuedAt 10:00Z, any time from 09:55Z to
            // 10:15Z is accepted.
            var issued = Date(r.issuedAt); var expires = Date(r.expiresAt); Require(expires - issued == TimeSpan.FromMinutes(15), "Prazo da solicitação inválido.");
            if (checkTime) Require(now.ToUniversalTime() >= issued.AddMinutes(-5) && now.ToUniversalTime() <= expires, "Solicitação expirada ou relógio incorreto. Gere uma nova tarefa no ERP; consulte antes de repetir uma transmissão incerta.");
            return new LoadedRequest(r, bytes);
        }
        /// <summary>
        /// Checks that the access key is 44 digits whose last digit is the mod-11 check digit over
        /// the first 43.
        /// </summary>
        internal static bool ValidKey(string key)
        {
            if (!Match(key, "^[0-9]{44}$")) return false;
            // Walks from digit 42 down to digit 0 with weights 2, 3, …, 9, then starting over at
            // 2; the digit at 42 gets weight 2 and the digit at 35 gets weight 9.
            int sum = 0, weight = 2; for (int i = 42; i >= 0; i--) { sum += (key[i] - '0') * weight; weight = weight == 9 ? 2 : weight + 1; }
            // A remainder of 0 or 1 gives 11 or 10, both mapped to 0; a remainder of 5 gives check
            // digit 6.
            int d = 11 - (sum % 11); if (d >= 10) d = 0; return key[43] - '0' == d;
        }
        /// <summary>
        /// Parses XML with DTDs prohibited, no external resolution and no entity expansion, and
        /// with at most limit characters.
        /// </summary>
        internal static XmlDocument Xml(string text, int limit = MaximumRequestBytes)
        {
            Require(text != null && text.Length <= limit, "XML excede o limite.");
            // Whitespace is kept so that the bytes covered by a signature stay the same after
            // loading.
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(text), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = limit, MaxCharactersFromEntities = 0 })) doc.Load(reader);
            return doc;
        }
        /// <summary>
        /// Prefix n is the NF-e namespace, ds is XML-DSig, and s is SOAP 1.2; all XPath queries in
        /// this class use these prefixes.
        /// </summary>
        internal static XmlNamespaceManager Names(XmlDocument doc) { var n = new XmlNamespaceManager(doc.NameTable); n.AddNamespace("n", "http://www.portalfiscal.inf.br/nfe"); n.AddNamespace("ds", Ds); n.AddNamespace("s", "http://www.w3.org/2003/05/soap-envelope"); return n; }
        /// <summary>
        /// Requires exactly one match, so a missing or duplicated fiscal field is rejected instead
        /// of reading the first one found.
        /// </summary>
        private static string Value(XmlNode parent, string path, XmlNamespaceManager ns) { var nodes = parent.SelectNodes(path, ns); Require(nodes.Count == 1, "Campo fiscal ausente ou duplicado: " + path); return nodes[0].InnerText; }
        public static void ValidateSignedXml(LoadedRequest loaded, X509Certificate2 cert, DateTime now)
        {
            // The certificate must be valid for the request's CNPJ at the given time, and its DER
            // hash must equal the certificateSha256 recorded by the ERP.
            var r = loaded.Request; FiscalCore.CheckCertificate(cert, r.cnpj, now); Require(FiscalCore.Hash(cert.RawData) == r.certificateSha256, "Selecione o mesmo A1 que assinou este XML no ERP.");
            XmlDocument doc; try { doc = Xml(r.signedXml); } catch { throw new DiagnosticException("XML assinado inválido ou com conteúdo proibido."); }
            var ns = Names(doc); Require(doc.DocumentElement.LocalName == "NFe" && doc.DocumentElement.NamespaceURI == "http://www.portalfiscal.inf.br/nfe", "A solicitação deve conter uma única NFe assinada.");
            // Exactly one element anywhere may carry an Id, ID or id attribute, so the signature
            // reference cannot resolve to any element other than infNFe.
            Require(doc.SelectNodes("//n:infNFe", ns).Count == 1 && doc.SelectNodes("//ds:Signature", ns).Count == 1 && doc.SelectNodes("//*[@Id or @ID or @id]").Count == 1, "XML ambíguo ou com identificadores duplicados.");
            var inf = doc.SelectSingleNode("/n:NFe/n:infNFe", ns) as XmlElement; var signature = doc.SelectSingleNode("/n:NFe/ds:Signature", ns) as XmlElement;
            Require(inf != null && signature != null && inf.GetAttribute("Id") == "NFe" + r.accessKey && inf.GetAttribute("versao") == "4.00", "Chave ou versão do XML não corresponde à solicitação.");
            // Besides infNFe and the signature, the root may hold at most one infNFeSupl and no
            // other element.
            Require(doc.DocumentElement.ChildNodes.OfType<XmlElement>().All(e => e == inf || e == signature || (e.LocalName == "infNFeSupl" && e.NamespaceURI == "http://www.portalfiscal.inf.br/nfe")) && doc.SelectNodes("/n:NFe/n:infNFeSupl", ns).Count <= 1, "Conteúdo inesperado na NFe.");
            // tpEmis must equal the key's emission digit, tying the XML to the checks already made
            // in Load.
            Require(Value(inf, "n:ide/n:cUF", ns) == "42" && Value(inf, "n:ide/n:tpAmb", ns) == "2" && Value(inf, "n:ide/n:mod", ns) == r.model && Value(inf, "n:ide/n:tpEmis", ns) == r.accessKey.Substring(34, 1) && Value(inf, "n:emit/n:CNPJ", ns) == r.cnpj, "XML fora de homologação SC ou divergente da solicitação.");
            Require(Value(signature, "ds:KeyInfo/ds:X509Data/ds:X509Certificate", ns) == Convert.ToBase64String(cert.RawData), "Certificado do XML difere do A1 selecionado.");
            try
            {
                // Only C14N canonicalization, RSA-SHA1 signing and a single reference are
                // accepted.
                var signed = new SignedXml(doc); signed.LoadXml(signature); Require(signed.SignedInfo.CanonicalizationMethod == SignedXml.XmlDsigC14NTransformUrl && signed.SignedInfo.SignatureMethod == SignedXml.XmlDsigRSASHA1Url && signed.SignedInfo.References.Count == 1, "Algoritmos da assinatura XML não suportados.");
                // The reference must point to the infNFe Id and use exactly the
                // enveloped-signature and C14N transforms, in that order.
                var reference = (Reference)signed.SignedInfo.References[0]; Require(reference.Uri == "#NFe" + r.accessKey && reference.DigestMethod == SignedXml.XmlDsigSHA1Url && reference.TransformChain.Count == 2 && reference.TransformChain[0].Algorithm == SignedXml.XmlDsigEnvelopedSignatureTransformUrl && reference.TransformChain[1].Algorithm == SignedXml.XmlDsigC14NTransformUrl, "Referência da assinatura XML inválida.");
                // The true argument verifies only the cryptographic signature against this
                // certificate; its validity and chain are checked separately by CheckCertificate
                // and CheckChain.
                Require(signed.CheckSignature(cert, true), "Assinatura XML ou resumo criptográfico inválido.");
            }
            catch (DiagnosticException) { throw; }
            catch { throw new DiagnosticException("Não foi possível verificar a assinatura original da NFe."); }
        }
        /// <summary>
        /// Creates an element in the NF-e namespace, sets its text only when value is non-null, and
        /// appends it to parent.
        /// </summary>
        private static XmlElement Element(XmlDocument d, XmlNode parent, string name, string value = null) { var e = d.CreateElement(name, "http://www.portalfiscal.inf.br/nfe"); if (value != null) e.InnerText = value; parent.AppendChild(e); return e; }
        /// <summary>
        /// Builds the SOAP exchange for one request. The signed XML is checked again here, so an
        /// exchange is never built from an unverified NFe.
        /// </summary>
        internal static PreparedExchange Prepare(LoadedRequest loaded, X509Certificate2 cert, DateTime now)
        {
            ValidateSignedXml(loaded, cert, now); var r = loaded.Request; XmlDocument envelope = new XmlDocument { PreserveWhitespace = true, XmlResolver = null }; string method, path, action; string eventXml = string.Empty;
            if (r.operation == "authorize")
            {
                // idLote is the current tick count with its first three digits dropped, so it
                // changes with the time of each call.
                var message = Element(envelope, envelope, "enviNFe", null); message.SetAttribute("versao", "4.00"); Element(envelope, message, "idLote", now.Ticks.ToString(CultureInfo.InvariantCulture).Substring(3)); Element(envelope, message, "indSinc", "1");
                // The signed NFe is parsed again from its original text, with whitespace kept, and
                // imported whole, so the digest its signature covers does not change.
                message.AppendChild(envelope.ImportNode(Xml(r.signedXml).DocumentElement, true)); method = "NFeAutorizacao4"; path = "NfeAutorizacao/NFeAutorizacao4.asmx"; action = "nfeAutorizacaoLote";
            }
            else if (r.operation == "query")
            {
                var message = Element(envelope, envelope, "consSitNFe", null); message.SetAttribute("versao", "4.00"); Element(envelope, message, "tpAmb", "2"); Element(envelope, message, "xServ", "CONSULTAR"); Element(envelope, message, "chNFe", r.accessKey); method = "NFeConsultaProtocolo4"; path = "NfeConsulta/NfeConsulta4.asmx"; action = "nfeConsultaNF";
            }
            else
            {
                var eventDocument = new XmlDocument { PreserveWhitespace = true, XmlResolver = null }; var evt = Element(eventDocument, eventDocument, "evento", null); evt.SetAttribute("versao", "1.00");
                // The event code depends on the operation, and the Id joins "ID", that code, the
                // 44-digit key and a two-digit sequence; sequence 1 becomes "01".
                var info = Element(eventDocument, evt, "infEvento", null); string tp = r.operation == "cancel" ? "110111" : r.operation == "substitute" ? "110112" : "110110"; info.SetAttribute("Id", "ID" + tp + r.accessKey + r.sequence.ToString("00", CultureInfo.InvariantCulture));
                // dhEvento is UTC moved to a fixed -03:00 offset; for example 12:30:00 UTC is
                // written as 09:30:00-03:00.
                Element(eventDocument, info, "cOrgao", "42"); Element(eventDocument, info, "tpAmb", "2"); Element(eventDocument, info, "CNPJ", r.cnpj); Element(eventDocument, info, "chNFe", r.accessKey); Element(eventDocument, info, "dhEvento", new DateTimeOffset(now.ToUniversalTime()).ToOffset(TimeSpan.FromHours(-3)).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)); Element(eventDocument, info, "tpEvento", tp); Element(eventDocument, info, "nSeqEvento", r.sequence.ToString(CultureInfo.InvariantCulture)); Element(eventDocument, info, "verEvento", "1.00");
                var det = Element(eventDocument, info, "detEvento", null); det.SetAttribute("versao", "1.00"); Element(eventDocument, det, "descEvento", r.operation == "cancel" ? "Cancelamento" : r.operation == "substitute" ? "Cancelamento por substituicao" : "Carta de Correcao");
                if (r.operation == "cancel") { Element(eventDocument, det, "nProt", r.protocol); Element(eventDocument, det, "xJust", r.reason); }
                else if (r.operation == "substitute") { Element(eventDocument, det, "cOrgaoAutor", "42"); Element(eventDocument, det, "tpAutor", "1"); Element(eventDocument, det, "verAplic", "Ixdaria-0.8.1"); Element(eventDocument, det, "nProt", r.protocol); Element(eventDocument, det, "xJust", r.reason); Element(eventDocument, det, "chNFeRef", r.correction); }
                else { Element(eventDocument, det, "xCorrecao", r.correction); Element(eventDocument, det, "xCondUso", Conditions); }
                // The signing key comes from the same certificate that passed ValidateSignedXml.
                // It is disposed when signing finishes.
                using (var key = RSACertificateExtensions.GetRSAPrivateKey(cert))
                {
                    var signer = new SignedXml(eventDocument) { SigningKey = key };
                    signer.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
                    signer.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                    // The event signature uses the same algorithms and transforms that
                    // ValidateSignedXml requires for the NFe signature.
                    var reference = new Reference("#" + info.GetAttribute("Id")) { DigestMethod = SignedXml.XmlDsigSHA1Url };
                    reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                    reference.AddTransform(new XmlDsigC14NTransform());
                    signer.AddReference(reference);
                    var keyInfo = new KeyInfo();
                    keyInfo.AddClause(new KeyInfoX509Data(cert));
                    signer.KeyInfo = keyInfo;
                    signer.ComputeSignature();
                    // The Signature element is placed inside evento, after infEvento, which is why
                    // the enveloped transform is needed.
                    evt.AppendChild(eventDocument.ImportNode(signer.GetXml(), true));
                }
                // The signed event is captured before being copied into envEvento, so Attest can
                // include it.
                eventXml = eventDocument.OuterXml;
                var envelopeEvent = Element(envelope, envelope, "envEvento", null); envelopeEvent.SetAttribute("versao", "1.00"); Element(envelope, envelopeEvent, "idLote", now.Ticks.ToString(CultureInfo.InvariantCulture).Substring(3)); envelopeEvent.AppendChild(envelope.ImportNode(evt, true));
                method = "NFeRecepcaoEvento4"; path = "recepcaoevento/recepcaoevento4.asmx"; action = "nfeRecepcaoEvento";
            }
            // The SOAP body is built by string concatenation, wrapping the message in nfeDadosMsg
            // under the namespace of the chosen web service method.
            string wsdl = "http://www.portalfiscal.inf.br/nfe/wsdl/" + method; string soap = "<Envelope xmlns=\"http://www.w3.org/2003/05/soap-envelope\"><Body><nfeDadosMsg xmlns=\"" + wsdl + "\">" + envelope.OuterXml + "</nfeDadosMsg></Body></Envelope>";
            // The host depends on the model: model 65 goes to the NFC-e homologation host and
            // model 55 to the NF-e one.
            return new PreparedExchange { Endpoint = "https://" + (r.model == "65" ? "nfce" : "nfe") + "-homologacao.svrs.rs.gov.br/ws/" + path, Service = method, Action = wsdl + "/" + action, SoapXml = soap, EventXml = eventXml };
        }
        internal static async Task<string> Send(HttpClient client, PreparedExchange prepared, CancellationToken token)
        {
            // ResponseHeadersRead lets the body be streamed in 8 KB chunks and cut off at
            // MaximumResponseBytes before it is fully buffered. The HTTP status is not inspected;
            // whatever body arrives is decoded as strict UTF-8 and returned.
            using (var request = new HttpRequestMessage(HttpMethod.Post, prepared.Endpoint)) { request.Headers.Add("SOAPAction", prepared.Action); request.Content = new StringContent(prepared.SoapXml, Encoding.UTF8, "application/soap+xml"); using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) using (var buffer = new MemoryStream()) { var data = new byte[8192]; int n; while ((n = await stream.ReadAsync(data, 0, data.Length, token).ConfigureAwait(false)) > 0) { if (buffer.Length + n > MaximumResponseBytes) throw new DiagnosticException("Resposta da SEFAZ maior que o limite seguro."); buffer.Write(data, 0, n); } return Utf8.GetString(buffer.ToArray()); } }
        }
        /// <summary>
        /// Reads a response body synchronously, in 8 KB chunks, with the same size cap and strict
        /// decoding as Send.
        /// </summary>
        internal static string ReadResponseBody(HttpResponseMessage response)
        {
            using (var stream = response.Content.ReadAsStreamAsync().Result) using (var buffer = new MemoryStream())
            {
                var data = new byte[8192]; int n;
                while ((n = stream.Read(data, 0, data.Length)) > 0) { if (buffer.Length + n > MaximumResponseBytes) throw new DiagnosticException("Resposta da SEFAZ maior que o limite seguro."); buffer.Write(data, 0, n); }
                return Utf8.GetString(buffer.ToArray());
            }
        }
        /// <summary>
        /// Builds the signed result file for the ERP. Transport "response" and any other value get
        /// different user messages.
        /// </summary>
        internal static string Attest(LoadedRequest loaded, ChainResult chain, X509Certificate2 cert, string transport, string response, string eventXml)
        {
            var request = loaded.Request; var payload = new ExchangePayload { requestId = request.id, nonce = request.nonce, requestSha256 = loaded.Sha256, operation = request.operation, accessKey = request.accessKey, model = request.model, receivedAt = FiscalCore.Stamp(DateTime.UtcNow), transport = transport, responseXml = response, eventXml = eventXml, chain = chain, message = transport == "response" ? "Resposta recebida da SEFAZ em homologação. Importe no ERP para conferir o resultado fiscal." : "Tentativa encerrada sem confirmação fiscal. Importe este retorno no ERP e consulte a chave antes de qualquer novo envio." };
            // The base64 size of the payload is estimated as ceil(n/3)*4; for example 1,425,000
            // bytes becomes exactly 1,900,000 characters, the largest size allowed. Anything over
            // that is rewritten as a network-error payload with no response XML. The RSA-SHA256
            // PKCS#1 signature covers these exact bytes, and the payload field carries the same
            // bytes in base64.
            var payloadBytes = Utf8.GetBytes(Serialize(payload)); if ((payloadBytes.Length + 2) / 3 * 4 > 1900000) { payload.transport = "network-error"; payload.responseXml = string.Empty; payload.message = "Resposta excede o limite de importação. O conteúdo ficou no diário local; consulte a chave pelo ERP antes de repetir a operação."; payloadBytes = Utf8.GetBytes(Serialize(payload)); } using (var key = RSACertificateExtensions.GetRSAPrivateKey(cert)) return Serialize(new ExchangeEnvelope { payload = Convert.ToBase64String(payloadBytes), certificateDer = Convert.ToBase64String(cert.RawData), signatureValue = Convert.ToBase64String(key.SignData(payloadBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
        }
        public static async Task<string> Execute(LoadedRequest loaded, X509Certificate2 cert, ExchangeJournal journal, CancellationToken token)
        {
            // The certificate chain is checked on the thread pool before anything is prepared or
            // sent.
            ChainResult chain = await Task.Run(() => FiscalCore.CheckChain(cert), token).ConfigureAwait(false);
            // Prepare runs before the journal lookup, so an invalid request fails without touching
            // the journal.
            var prepared = Prepare(loaded, cert, DateTime.UtcNow);
            string existing = journal.FindExisting(loaded.Sha256);
            // Redirects are refused, revocation lists are checked, and the A1 certificate is
            // offered for client authentication. The 50-second client timeout is longer than the
            // 45-second limit Transact sets per send.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false, CheckCertificateRevocationList = true, ClientCertificates = { cert } })
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(50) })
            {
                // A request whose hash is already in the journal is checked against the journal
                // entry and answered from that entry, with its stored event, without a new
                // transmission.
                if (existing != null) { ExchangeJournal.Validate(existing, loaded, cert); journal.ResendCached(existing); return ExchangeCore.Attest(loaded, chain, cert, "response", existing, journal.FindEvent(loaded.Sha256)); }
                // The request is reserved in the journal before any send, so an interrupted
                // transmission leaves a record of the attempt.
                journal.Reserve(loaded, prepared);
                return await Transact(loaded, cert, chain, journal, prepared, client, token).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Sends once and turns the result into a signed envelope. A journal failure never hides
        /// the outcome: the envelope travels inside an UnstoredResponseException.
        /// </summary>
        internal static async Task<string> Transact(LoadedRequest loaded, X509Certificate2 cert, ChainResult chain, ExchangeJournal journal, PreparedExchange prepared, HttpClient client, CancellationToken token)
        {
            string response = null;
            try
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // Any failure other than DiagnosticException, including timeout or caller
                    // cancellation, leaves response null and is treated as a network error.
                    timeout.CancelAfter(TimeSpan.FromSeconds(45)); try { response = await Send(client, prepared, timeout.Token).ConfigureAwait(false); }
                    catch (Exception caught) { if (caught is DiagnosticException) throw; }
                }
                // On a network error the outcome is journaled and attested as "network-error" with
                // no response XML. If journaling fails, a fresh attestation is carried out in
                // UnstoredResponseException.
                if (response == null) { try { journal.StoreNetworkError(loaded); return Attest(loaded, chain, cert, "network-error", null, prepared.EventXml); } catch (Exception caught) { if (caught is UnstoredResponseException) throw; throw new UnstoredResponseException(Attest(loaded, chain, cert, "network-error", null, prepared.EventXml)); } }
            }
            catch (DiagnosticException) { throw; }
            // The envelope is signed before it is stored, so the same text is both journaled and
            // returned.
            string envelope = Attest(loaded, chain, cert, "response", response, prepared.EventXml);
            try { journal.Store(loaded, envelope, response); return envelope; }
            catch (Exception caught) { if (caught is UnstoredResponseException) throw; throw new UnstoredResponseException(envelope); }
        }
    }
    /// <summary>
    /// Carries the signed envelope when the journal could not store it, so the caller can still
    /// hand the result to the user; its message tells the user not to repeat the send.
    /// </summary>
    public sealed class UnstoredResponseException : Exception
    {
        public UnstoredResponseException(string envelope) : base("Não foi possível guardar o retorno no diário. Salve o arquivo de resposta agora e importe no ERP. Não repita o envio.") { Envelope = envelope; }
        public string Envelope { get; private set; }
    }
}
