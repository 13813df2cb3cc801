/*
 * Turns an ERP JSON request to void a range of NF-e or NFC-e numbers into a signed SOAP call and a
 * signed result. IsInut only sniffs the format field. Load validates the request strictly and
 * returns a LoadedInut, which every later step takes as input. Execute runs Prepare, which calls
 * Sign and so checks the certificate first. It then runs a chain check and hands off to Transact.
 * Transact posts under a deadline tied to the request's expiry and always passes the outcome to
 * Attest, which wraps it in an RSA-signed JSON envelope.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;

namespace GarsaNix
{
    public static class InutCore
    {
        public const string Format = "ixdaria.nfe-inut-request.v1";
        public const string ResponseFormat = "ixdaria.inut-response.v1";
        public const string Service = "NFeInutilizacao4";
        /// <summary>
        /// Checked in Load before any decoding, so oversized input is rejected without being
        /// parsed.
        /// </summary>
        public const int MaximumRequestBytes = 16 * 1024;
        /// <summary>
        /// Load demands end - start &lt; MaximumRange. So start 1 with end 1000 passes (1000
        /// numbers), and end 1001 fails.
        /// </summary>
        public const int MaximumRange = 1000;
        /// <summary>
        /// Any decoding or parsing failure yields false rather than an exception. Format.Equals(f)
        /// is true only when f is a string with exactly this content.
        /// </summary>
        public static bool IsInut(byte[] bytes) { try { var v = Json().Deserialize<Dictionary<string, object>>(Utf8.GetString(bytes)); object f; return v != null && v.TryGetValue("format", out f) && Format.Equals(f); } catch { return false; } }
        /// <summary>
        /// A new serializer is built per call, with an 8 MiB text limit and a nesting limit of 24.
        /// </summary>
        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 24 }; }
        static void Require(bool condition, string message) { if (!condition) throw new DiagnosticException(message); }
        /// <summary>
        /// Replaces "$" with "\z" so a trailing newline cannot satisfy the end anchor. With "$",
        /// "abc\n" would match "^[a-z]+$"; with "\z" it does not.
        /// </summary>
        static bool Match(string s, string expression) { return s != null && Regex.IsMatch(s, expression.Replace("$", "\\z"), RegexOptions.CultureInvariant); }
        /// <summary>
        /// Accepts only text ending in "Z", read and returned as UTC. A missing value, a missing
        /// "Z" and an unparsable value all give the same message.
        /// </summary>
        static DateTime Date(string value) { DateTime parsed; if (value == null || !value.EndsWith("Z", StringComparison.Ordinal) || !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed)) throw new DiagnosticException("Data da solicitação inválida."); return parsed; }
        public static LoadedInut Load(byte[] bytes, DateTime now, bool checkTime = true)
        {
            Require(bytes != null && bytes.Length > 0 && bytes.Length <= MaximumRequestBytes, "Solicitação de inutilização vazia ou acima do limite.");
            // Utf8 was built to throw on invalid bytes, so malformed input is reported here
            // instead of being silently replaced.
            string raw; try { raw = Utf8.GetString(bytes); } catch { throw new DiagnosticException("Solicitação não está em UTF-8 válido."); }
            // The decoder keeps a leading byte-order mark as the character U+FEFF, so it is
            // rejected explicitly.
            Require(!raw.StartsWith("\uFEFF", StringComparison.Ordinal), "Gere novamente a solicitação pelo ERP (UTF-8 sem BOM).");
            InutRequest r;
            try
            {
                // First pass as a dictionary: exactly these 16 keys must be present, series, start
                // and end must be JSON integers that deserialize as int, and everything else must
                // be a string. This enforces what the typed pass below would silently tolerate.
                var d = Json().Deserialize<Dictionary<string, object>>(raw);
                var numbers = new[] { "series", "start", "end" };
                var expected = new HashSet<string>(new[] { "format", "id", "documentId", "nonce", "operation", "model", "environment", "state", "cnpj", "year", "series", "start", "end", "reason", "issuedAt", "expiresAt" });
                Require(d != null && d.Count == expected.Count && d.Keys.All(expected.Contains)
                    && d.All(p => numbers.Contains(p.Key) ? p.Value is int : p.Value is string), "Campos inesperados, ausentes ou de tipo inválido na solicitação de inutilização.");
                r = Json().Deserialize<InutRequest>(raw);
            }
            catch (DiagnosticException) { throw; } catch { throw new DiagnosticException("JSON de solicitação de inutilização inválido."); }
            Require(r.format == Format && r.operation == "inutilize" && r.environment == "homologation" && r.state == "SC", "Somente inutilização em homologação de Santa Catarina é aceita.");
            Require(r.model == "55" || r.model == "65", "Modelo não suportado.");
            Require(Match(r.id, "^[A-Za-z0-9:_-]{1,150}$") && Match(r.documentId, "^[A-Za-z0-9:_-]{1,150}$") && Match(r.nonce, "^[A-Za-z0-9_-]{16,150}$"), "Identificação da solicitação inválida.");
            Require(FiscalCore.ValidCnpj(r.cnpj), "CNPJ inválido.");
            // Reads DateTime.UtcNow shifted back three hours, not the now argument, so
            // checkTime=false leaves this check untouched. For three hours after the UTC year
            // change, the shifted clock still reports the previous year.
            var currentYear = (DateTime.UtcNow.AddHours(-3)).Year % 100;
            // A two-digit year equal to the current one or the one before: if currentYear is 30,
            // only "29" and "30" pass.
            Require(Match(r.year, "^[0-9]{2}$") && int.Parse(r.year, CultureInfo.InvariantCulture) <= currentYear && int.Parse(r.year, CultureInfo.InvariantCulture) >= currentYear - 1, "Ano da inutilização inválido.");
            Require(r.series >= 0 && r.series <= 999 && r.start >= 1 && r.end >= r.start && r.end <= 999999999 && r.end - r.start < MaximumRange, "Série ou faixa de números inválida (até " + MaximumRange + " números por pedido).");
            // Needs at least 15 characters after trimming, at most 255 in total, no leading or
            // trailing whitespace, and no character below space.
            Require(r.reason != null && r.reason.Trim().Length >= 15 && r.reason.Length <= 255 && r.reason == r.reason.Trim() && !r.reason.Any(c => c < ' '), "Justificativa da inutilização deve ter de 15 a 255 caracteres.");
            var issued = Date(r.issuedAt); var expires = Date(r.expiresAt);
            // The window must be exactly 15 minutes; any other length is rejected even when now
            // falls inside it.
            Require(expires - issued == TimeSpan.FromMinutes(15), "Prazo da solicitação inválido.");
            // Accepts now from 5 minutes before issuedAt up to expiresAt, which allows for a slow
            // local clock.
            if (checkTime) Require(now.ToUniversalTime() >= issued.AddMinutes(-5) && now.ToUniversalTime() <= expires, "Solicitação expirada ou relógio incorreto. Gere uma nova tarefa no ERP.");
            return new LoadedInut(r, bytes);
        }
        /// <summary>
        /// Fixed-width fields concatenated: a two-digit year, series padded to 3 digits and both
        /// range ends padded to 9. For series 1, start 5 and end 9, the tail is
        /// "001000000005000000009".
        /// </summary>
        public static string Id(InutRequest r) { return "ID42" + r.year + r.cnpj + r.model + r.series.ToString("000", CultureInfo.InvariantCulture) + r.start.ToString("000000000", CultureInfo.InvariantCulture) + r.end.ToString("000000000", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Every element goes into the NF-e namespace; InnerText escapes the value, so reason text
        /// cannot inject markup.
        /// </summary>
        static XmlElement Element(XmlDocument d, XmlNode parent, string name, string value = null) { var e = d.CreateElement(name, "http://www.portalfiscal.inf.br/nfe"); if (value != null) e.InnerText = value; parent.AppendChild(e); return e; }
        public static string Sign(LoadedInut loaded, X509Certificate2 cert, DateTime now)
        {
            var r = loaded.Request; FiscalCore.CheckCertificate(cert, r.cnpj, now);
            // Whitespace is preserved so the signed bytes are not reflowed, and a null XmlResolver
            // stops any external resource from being fetched.
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            var req = Element(doc, doc, "inutNFe", null); req.SetAttribute("versao", "4.00");
            var inf = Element(doc, req, "infInut", null); inf.SetAttribute("Id", Id(r));
            Element(doc, inf, "tpAmb", "2"); Element(doc, inf, "xServ", "INUTILIZAR"); Element(doc, inf, "cUF", "42"); Element(doc, inf, "ano", r.year);
            Element(doc, inf, "CNPJ", r.cnpj); Element(doc, inf, "mod", r.model); Element(doc, inf, "serie", r.series.ToString(CultureInfo.InvariantCulture));
            Element(doc, inf, "nNFIni", r.start.ToString(CultureInfo.InvariantCulture)); Element(doc, inf, "nNFFin", r.end.ToString(CultureInfo.InvariantCulture)); Element(doc, inf, "xJust", r.reason);
            using (var key = cert.GetRSAPrivateKey())
            {
                Require(key != null, "O A1 selecionado não tem chave privada disponível neste computador.");
                // The reference "#Id" points at infInut through its Id attribute. The enveloped
                // transform excludes the signature from its own digest. Digest and signature use
                // SHA-1 under C14N.
                var signer = new SignedXml(doc) { SigningKey = key };
                signer.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl; signer.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                var reference = new Reference("#" + Id(r)) { DigestMethod = SignedXml.XmlDsigSHA1Url }; reference.AddTransform(new XmlDsigEnvelopedSignatureTransform()); reference.AddTransform(new XmlDsigC14NTransform()); signer.AddReference(reference);
                // GetXml returns an element that doc does not own, so ImportNode copies it in. It
                // is appended after infInut, inside inutNFe.
                var info = new KeyInfo(); info.AddClause(new KeyInfoX509Data(cert)); signer.KeyInfo = info; signer.ComputeSignature(); req.AppendChild(doc.ImportNode(signer.GetXml(), true));
            }
            return doc.OuterXml;
        }
        internal static PreparedExchange Prepare(LoadedInut loaded, X509Certificate2 cert, DateTime now)
        {
            var r = loaded.Request; var xml = Sign(loaded, cert, now);
            var ns = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeInutilizacao4";
            // A SOAP 1.2 envelope built by string concatenation. The signed XML is inserted
            // verbatim so its signed content stays unchanged.
            var soap = "<Envelope xmlns=\"http://www.w3.org/2003/05/soap-envelope\"><Body><nfeDadosMsg xmlns=\"" + ns + "\">" + xml + "</nfeDadosMsg></Body></Envelope>";
            // Model "65" selects the nfce host; every other model, which Load limits to "55",
            // selects the nfe host.
            return new PreparedExchange { Endpoint = "https://" + (r.model == "65" ? "nfce" : "nfe") + "-homologacao.svrs.rs.gov.br/ws/nfeinutilizacao/nfeinutilizacao4.asmx", Service = Service, Action = ns + "/nfeInutilizacaoNF", SoapXml = soap, EventXml = xml };
        }
        internal static string Attest(LoadedInut loaded, ChainResult chain, X509Certificate2 cert, string transport, string response, string signedXml)
        {
            var r = loaded.Request;
            var payload = new InutPayload { requestId = r.id, nonce = r.nonce, requestSha256 = loaded.Sha256, model = r.model, receivedAt = FiscalCore.Stamp(DateTime.UtcNow), transport = transport, responseXml = response, signedXml = signedXml, chain = chain, message = transport == "response" ? "Resposta da SEFAZ ao pedido de inutilização (homologação). O ERP confere o resultado." : "Tentativa sem resposta conclusiva. O ERP permite um novo pedido: a SEFAZ não inutiliza a mesma faixa duas vezes." };
            // The signature covers exactly these UTF-8 bytes, and the envelope carries them
            // base64-encoded. A verifier must check the decoded bytes, not a re-serialized object.
            var json = Utf8.GetBytes(ExchangeCore.Serialize(payload));
            using (var rsa = cert.GetRSAPrivateKey()) return ExchangeCore.Serialize(new ExchangeEnvelope { format = ResponseFormat, payload = Convert.ToBase64String(json), certificateDer = Convert.ToBase64String(cert.RawData), signatureValue = Convert.ToBase64String(rsa.SignData(json, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
        }
        public static async Task<string> Execute(LoadedInut loaded, X509Certificate2 cert, ExchangeJournal journal, CancellationToken token)
        {
            var prepared = Prepare(loaded, cert, DateTime.UtcNow);
            // The token only stops the chain check if it is cancelled before the check starts;
            // once running, it completes.
            var chain = await Task.Run(() => FiscalCore.CheckChain(cert), token).ConfigureAwait(false);
            // The certificate is attached as the TLS client certificate; handler and client are
            // disposed after the single exchange.
            using (var handler = new HttpClientHandler { ClientCertificates = { cert } })
            using (var client = new HttpClient(handler))
                return await Transact(loaded, cert, chain, journal, prepared, client, token).ConfigureAwait(false);
        }
        /// <summary>
        /// No byte-order mark is emitted, and decoding throws on invalid input.
        /// </summary>
        static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
        internal static async Task<string> Transact(LoadedInut loaded, X509Certificate2 cert, ChainResult chain, ExchangeJournal journal, PreparedExchange prepared,HttpClient client, CancellationToken token)
        {
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Cancels when either the caller's token fires or the span FiscalCore.Remaining
                // gives for expiresAt elapses, whichever comes first.
                deadline.CancelAfter(FiscalCore.Remaining(loaded.Request.expiresAt));
                try
                {
                    Require(journal != null, "Diário de segurança não inicializado. Feche o Inutilize NFe e abra novamente.");
                    var response = await FiscalCore.PostSoap(client, prepared.Endpoint, prepared.Service, prepared.Action, prepared.SoapXml, cert, deadline.Token).ConfigureAwait(false);
                    return Attest(loaded, chain, cert, "response", response, prepared.EventXml);
                }
                catch (Exception caught)
                {
                    // Validation failures propagate to the caller. Every other failure, including
                    // timeout, cancellation and network errors, is attested as an unanswered
                    // attempt with an empty response.
                    if (caught is DiagnosticException) throw;
                    return Attest(loaded, chain, cert, "attempt-unanswered", string.Empty, prepared.EventXml);
                }
            }
        }
    }
}
