/*
 * Validates a JSON financial-reconciliation event request (or its cancellation), builds and signs
 * the matching XML event, sends it over SOAP, and returns a signed attestation of the outcome.
 * Load is the entry gate: it checks size, encoding, exact field set, value formats and the time
 * window, then yields a LoadedEconf. Execute takes that object, checks the certificate chain, and
 * refuses a key/operation/sequence already present in the journal. It then calls Prepare, which
 * calls Sign, and logs the attempt before Transact posts it. Every Transact path ends in Attest
 * plus a journal result, keyed by the same "accessKey:operation:sequence" string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;
using System.Threading;
using System.Text.RegularExpressions;
using System.Globalization;
namespace GarsaNix
{
    public static class EconfCore
    {
        public const string Format = "ixdaria.nfe-econf-request.v1";
        public const string ResponseFormat = "ixdaria.econf-response.v1";
        public const int MaximumRequestBytes = 64 * 1024;
        /// <summary>
        /// No BOM is emitted, and decoding throws on invalid byte sequences, so malformed UTF-8
        /// surfaces as an exception instead of replacement characters.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        static readonly string[] PaymentFields = { "indPag", "tPag", "xPag", "vPag", "dPag", "CNPJPag", "UFPag", "CNPJIF", "tBand", "cAut", "CNPJReceb", "UFReceb" };
        /// <summary>
        /// The 27 state codes accepted for UFPag and UFReceb.
        /// </summary>
        static readonly string[] Ufs = { "AC", "AL", "AP", "AM", "BA", "CE", "DF", "ES", "GO", "MA", "MT", "MS", "MG", "PA", "PB", "PR", "PE", "PI", "RJ", "RN", "RS", "RO", "RR", "SC", "SP", "SE", "TO" };
        /// <summary>
        /// A fresh serializer is built per call, capping input at 8 MiB and nesting depth at 24.
        /// </summary>
        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 24 }; }
        static void Require(bool condition, string message) { if (!condition) throw new DiagnosticException(message); }
        /// <summary>
        /// Every "$" becomes "\z" because "$" also matches before a trailing newline; with "\z",
        /// "1234\n" fails "^[0-9]{4}$".
        /// </summary>
        static bool Match(string s, string expression) { return s != null && Regex.IsMatch(s, expression.Replace("$", "\\z"), RegexOptions.CultureInvariant); }
        /// <summary>
        /// Only a timestamp ending in "Z" is accepted, and it is parsed and returned as UTC;
        /// anything else throws the same diagnostic.
        /// </summary>
        static DateTime Date(string value) { DateTime parsed; if (value == null || !value.EndsWith("Z", StringComparison.Ordinal) || !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal, out parsed)) throw new DiagnosticException("Data da solicitação inválida."); return parsed; }
        /// <summary>
        /// Any failure, including invalid UTF-8, non-object JSON or a missing "format" key, yields
        /// false instead of an exception.
        /// </summary>
        public static bool IsEconf(byte[] bytes) { try { var d = Json().Deserialize<Dictionary<string, object>>(Utf8.GetString(bytes)); object f; return d != null && d.TryGetValue("format", out f) && Format.Equals(f); } catch { return false; } }
        /// <summary>
        /// Any operation other than "econf" gets the second code; Load admits only "econf" and
        /// "econf-cancel".
        /// </summary>
        public static string Type(string operation) { return operation == "econf" ? "110750" : "110751"; }

        public static LoadedEconf Load(byte[] bytes, DateTime now, bool checkTime = true)
        {
            // Null, empty and over-64 KiB input are all rejected before decoding.
            Require(bytes != null && bytes.Length > 0 && bytes.Length <= MaximumRequestBytes, "Solicitação de conciliação financeira vazia ou acima do limite.");
            string text;
            try { text = Utf8.GetString(bytes); } catch { throw new DiagnosticException("Solicitação não está em UTF-8 válido."); }
            // GetString keeps a leading byte-order mark as U+FEFF, so this check catches
            // BOM-prefixed files.
            Require(!text.StartsWith("\uFEFF", StringComparison.Ordinal), "Gere novamente a solicitação pelo ERP (UTF-8 sem BOM).");
            EconfRequest r;
            try
            {
                // The first pass reads an untyped dictionary to check shape; the typed
                // deserialization follows only after that passes.
                var raw = Json().Deserialize<Dictionary<string, object>>(text);
                var expected = new HashSet<string>(new[] { "format", "id", "documentId", "nonce", "operation", "model", "environment", "state", "cnpj", "accessKey", "protocol", "sequence", "payments", "issuedAt", "expiresAt" });
                // Exactly the 15 expected keys must appear, with sequence an int, payments an
                // array and all others strings; a JSON null fails the type test.
                Require(raw != null && raw.Count == expected.Count && raw.Keys.All(expected.Contains) &&
                    raw.All(p => p.Key == "sequence" ? p.Value is int : (p.Key == "payments" ? p.Value is ArrayList : p.Value is string)), "Campos inesperados, ausentes ou de tipo inválido na solicitação de conciliação.");
                var payments = (ArrayList)raw["payments"];
                // At most 100 payments, each of which must be a JSON object.
                Require(payments.Count <= 100 && payments.Cast<object>().All(p => p is Dictionary<string, object>), "Pagamentos da conciliação em formato inválido.");
                r = Json().Deserialize<EconfRequest>(text);
            }
            catch (DiagnosticException) { throw; } catch { throw new DiagnosticException("JSON de solicitação de conciliação inválido."); }
            Require(r.format == Format && r.environment == "homologation" && r.state == "SC" && (r.operation == "econf" || r.operation == "econf-cancel"), "Somente conciliação financeira (ou seu cancelamento) em homologação de Santa Catarina.");
            Require(r.model == "55" || r.model == "65", "Modelo não suportado.");
            Require(Match(r.id, "^[A-Za-z0-9:_-]{1,150}$") && Match(r.documentId, "^[A-Za-z0-9:_-]{1,150}$") && Match(r.nonce, "^[A-Za-z0-9_-]{16,150}$"), "Identificação da solicitação inválida.");
            // The access key must start with "42", carry the CNPJ at positions 6–19 and the model
            // at 20–21.
            Require(FiscalCore.ValidCnpj(r.cnpj) && ExchangeCore.ValidKey(r.accessKey) && r.accessKey.StartsWith("42", StringComparison.Ordinal) && r.accessKey.Substring(6, 14) == r.cnpj && r.accessKey.Substring(20, 2) == r.model, "Chave/CNPJ/modelo inválido ou fora de SC.");
            Require(r.sequence >= 1 && r.sequence <= 99, "Sequência do evento deve ficar entre 1 e 99.");
            if (r.operation == "econf")
            {
                // A reconciliation carries no protocol and at least one payment.
                Require(r.protocol == string.Empty && r.payments.Count >= 1, "A conciliação exige de 1 a 100 pagamentos e nenhum protocolo.");
                // The latest allowed payment date is the calendar day at UTC−3; at 01:00 UTC it is
                // still the previous day, so a payment dated the UTC day is rejected.
                string maximum = now.ToUniversalTime().AddHours(-3).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                foreach (var p in r.payments)
                {
                    Require(p.indPag == string.Empty || p.indPag == "0" || p.indPag == "1", "Indicador da forma de pagamento inválido.");
                    // xPag must be empty unless tPag is "99", in which case it needs 2–60
                    // characters with no surrounding whitespace.
                    Require(Match(p.tPag, "^[0-9]{2}$") && (p.tPag != "99" ? p.xPag == string.Empty : (p.xPag.Length >= 2 && p.xPag.Length <= 60 && p.xPag == p.xPag.Trim())), "Meio de pagamento inválido (descrição somente para 99 - Outros).");
                    // Amounts use a dot and exactly two decimals, e.g. "150.00"; "150" or "150,00"
                    // fail.
                    Require(Match(p.vPag, "^[0-9]{1,13}\\.[0-9]{2}$"), "Valor do pagamento inválido.");
                    // Ordinal comparison works because both strings are fixed-width yyyy-MM-dd;
                    // TryParseExact also rejects impossible dates such as month 13.
                    DateTime when; Require(Match(p.dPag, "^[0-9]{4}-[0-9]{2}-[0-9]{2}$") && DateTime.TryParseExact(p.dPag, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out when) && string.CompareOrdinal(p.dPag, maximum) <= 0, "Data do pagamento inválida ou futura.");
                    // CNPJPag and UFPag are both empty or both valid; one without the other fails.
                    // The same pairing applies to CNPJReceb and UFReceb below.
                    Require(p.CNPJPag == string.Empty && p.UFPag == string.Empty || (FiscalCore.ValidCnpj(p.CNPJPag) && Ufs.Contains(p.UFPag)), "CNPJ/UF onde o pagamento foi processado inválidos.");
                    Require(p.CNPJIF == string.Empty || FiscalCore.ValidCnpj(p.CNPJIF), "CNPJ da instituição de pagamento inválido.");
                    Require(p.tBand == string.Empty || Match(p.tBand, "^[0-9]{2}$"), "Bandeira inválida.");
                    // cAut may be empty; otherwise at most 128 characters, no control characters
                    // and no leading or trailing whitespace.
                    Require(p.cAut.Length <= 128 && p.cAut == p.cAut.Trim() && !p.cAut.Any(c => c < 32), "Autorização inválida.");
                    Require(p.CNPJReceb == string.Empty && p.UFReceb == string.Empty || (FiscalCore.ValidCnpj(p.CNPJReceb) && Ufs.Contains(p.UFReceb)), "CNPJ/UF do beneficiário inválidos.");
                }
            }
            else
            {
                // A cancellation needs the 15-digit protocol of the original event and an empty
                // payment list.
                Require(Match(r.protocol, "^[0-9]{15}$") && r.payments.Count == 0, "O cancelamento da conciliação exige o protocolo do evento ECONF e nenhum pagamento.");
            }
            var issued = Date(r.issuedAt); var expires = Date(r.expiresAt);
            // The window must be exactly 15 minutes; 14:59 or 15:01 fails.
            Require(expires - issued == TimeSpan.FromMinutes(15), "Prazo da solicitação inválido.");
            // Clock skew of up to five minutes before issuedAt is tolerated; after expiresAt
            // nothing is.
            if (checkTime) Require(now.ToUniversalTime() >= issued.AddMinutes(-5) && now.ToUniversalTime() <= expires, "Solicitação expirada ou relógio incorreto. Gere uma nova tarefa no ERP.");
            return new LoadedEconf(r, bytes);
        }

        /// <summary>
        /// Every element is created in the NF-e namespace and appended to parent; text is set only
        /// when a value is given, so containers pass none.
        /// </summary>
        static XmlElement Element(XmlDocument d, XmlNode parent, string name, string value = null)
        {
            var e = d.CreateElement(name, "http://www.portalfiscal.inf.br/nfe");
            if (value != null) e.InnerText = value; parent.AppendChild(e); return e;
        }

        /// <summary>
        /// The element order of the Element calls below is the order in the output XML. Optional
        /// payment fields are omitted when empty, not written as empty tags.
        /// </summary>
        public static string Sign(LoadedEconf loaded, X509Certificate2 cert, DateTime now)
        {
            var r = loaded.Request;
            // The certificate is checked against the request CNPJ before any XML is built.
            FiscalCore.CheckCertificate(cert, r.cnpj, now);
            string type = Type(r.operation);
            var xml = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            XmlElement ev = Element(xml, xml, "evento"); ev.SetAttribute("versao", "1.00");
            // The Id is "ID" + event code + 44-char key + two-digit sequence, so sequence 3 ends
            // in "03"; the signature reference points at this Id.
            XmlElement inf = Element(xml, ev, "infEvento"); inf.SetAttribute("Id", "ID" + type + r.accessKey + r.sequence.ToString("00", CultureInfo.InvariantCulture));
            Element(xml, inf, "cOrgao", "92"); Element(xml, inf, "tpAmb", "2"); Element(xml, inf, "CNPJ", r.cnpj); Element(xml, inf, "chNFe", r.accessKey);
            // The timestamp is shown at a fixed −03:00 offset, e.g. 15:00 UTC becomes
            // "12:00:00-03:00".
            Element(xml, inf, "dhEvento", new DateTimeOffset(now.ToUniversalTime()).ToOffset(TimeSpan.FromHours(-3)).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture));
            Element(xml, inf, "tpEvento", type); Element(xml, inf, "nSeqEvento", r.sequence.ToString(CultureInfo.InvariantCulture)); Element(xml, inf, "verEvento", "1.00");
            XmlElement det = Element(xml, inf, "detEvento"); det.SetAttribute("versao", "1.00");
            if (r.operation == "econf")
            {
                Element(xml, det, "descEvento", "ECONF"); Element(xml, det, "verAplic", "Ixdaria-0.8.1");
                foreach (var p in r.payments)
                {
                    XmlElement pay = Element(xml, det, "detPag");
                    if (p.indPag != string.Empty) Element(xml, pay, "indPag", p.indPag);
                    Element(xml, pay, "tPag", p.tPag);
                    if (p.xPag != string.Empty) Element(xml, pay, "xPag", p.xPag);
                    Element(xml, pay, "vPag", p.vPag); Element(xml, pay, "dPag", p.dPag);
                    if (p.CNPJPag != string.Empty) { Element(xml, pay, "CNPJPag", p.CNPJPag); Element(xml, pay, "UFPag", p.UFPag); }
                    if (p.CNPJIF != string.Empty) Element(xml, pay, "CNPJIF", p.CNPJIF);
                    if (p.tBand != string.Empty) Element(xml, pay, "tBand", p.tBand);
                    if (p.cAut != string.Empty) Element(xml, pay, "cAut", p.cAut);
                    if (p.CNPJReceb != string.Empty) { Element(xml, pay, "CNPJReceb", p.CNPJReceb); Element(xml, pay, "UFReceb", p.UFReceb); }
                }
            }
            else
            {
                Element(xml, det, "descEvento", "Cancelamento Conciliação Financeira"); Element(xml, det, "verAplic", "Ixdaria-0.8.1"); Element(xml, det, "nProtEvento", r.protocol);
            }
            // The private key is disposed after signing; a certificate without an accessible RSA
            // key aborts here.
            using (RSA key = cert.GetRSAPrivateKey())
            {
                Require(key != null, "O A1 selecionado não tem chave privada disponível neste computador.");
                var signed = new SignedXml(xml) { SigningKey = key };
                signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
                signed.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                // The enveloped-signature and C14N transforms let the Signature sit inside evento
                // after infEvento without affecting the digest.
                var reference = new Reference("#" + inf.GetAttribute("Id")) { DigestMethod = SignedXml.XmlDsigSHA1Url };
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform());
                signed.AddReference(reference);
                var info = new KeyInfo(); info.AddClause(new KeyInfoX509Data(cert)); signed.KeyInfo = info; signed.ComputeSignature();
                // The Signature element is appended to evento, as a sibling after infEvento.
                ev.AppendChild(xml.ImportNode(signed.GetXml(), true));
            }
            return xml.OuterXml;
        }

        /// <summary>
        /// Wraps the signed event in an envEvento batch and a SOAP 1.2 envelope, and picks the
        /// endpoint by model.
        /// </summary>
        internal static PreparedExchange Prepare(LoadedEconf loaded, X509Certificate2 cert, DateTime now)
        {
            var r = loaded.Request; string signedEvent = Sign(loaded, cert, now);
            string action = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4";
            var envelope = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            XmlElement lot = envelope.CreateElement("envEvento", "http://www.portalfiscal.inf.br/nfe"); envelope.AppendChild(lot); lot.SetAttribute("versao", "1.00");
            // The batch id is the tick count minus its first three digits; an 18-digit tick value
            // leaves 15 digits.
            XmlElement id = envelope.CreateElement("idLote", "http://www.portalfiscal.inf.br/nfe"); id.InnerText = now.Ticks.ToString(CultureInfo.InvariantCulture).Substring(3); lot.AppendChild(id);
            // The signed text is reparsed under the request size limit and imported, not moved
            // from the signing document.
            lot.AppendChild(envelope.ImportNode(ExchangeCore.Xml(signedEvent, ExchangeCore.MaximumRequestBytes).DocumentElement, true));
            string soap = "<Envelope xmlns=\"http://www.w3.org/2003/05/soap-envelope\"><Body><nfeDadosMsg xmlns=\"" + action + "\">" + envelope.OuterXml + "</nfeDadosMsg></Body></Envelope>";
            // Model "65" selects the nfce host; "55" selects the nfe host.
            return new PreparedExchange { Endpoint = "https://" + (r.model == "65" ? "nfce" : "nfe") + "-homologacao.svrs.rs.gov.br/ws/recepcaoevento/recepcaoevento4.asmx", Service = "NFeRecepcaoEvento4", Action = action + "/nfeRecepcaoEvento", SoapXml = soap, EventXml = signedEvent };
        }

        /// <summary>
        /// Serializes the outcome payload, signs those exact UTF-8 bytes with RSA-SHA256 PKCS#1,
        /// and returns base64 payload, certificate DER and signature together.
        /// </summary>
        internal static string Attest(LoadedEconf loaded, ChainResult chain, X509Certificate2 cert, string transport, string response, string eventXml)
        {
            var r = loaded.Request;
            // Only transport "response" gets the message saying the ERP checks the result; every
            // other transport gets the warning to query the key first.
            var payload = new EconfPayload { requestId = r.id, nonce = r.nonce, requestSha256 = loaded.Sha256, operation = r.operation, accessKey = r.accessKey, model = r.model, receivedAt = FiscalCore.Stamp(DateTime.UtcNow), transport = transport, responseXml = response, eventXml = eventXml, chain = chain, message = transport == "response" ? "Resposta da SEFAZ ao evento de conciliação financeira (homologação). O ERP confere o resultado." : "Tentativa sem resposta conclusiva. Consulte a chave no ERP antes de enviar outro evento." };
            byte[] bytes = Utf8.GetBytes(ExchangeCore.Serialize(payload));
            using (RSA key = cert.GetRSAPrivateKey()) return ExchangeCore.Serialize(new ExchangeEnvelope { format = ResponseFormat, payload = Convert.ToBase64String(bytes), certificateDer = Convert.ToBase64String(cert.RawData), signatureValue = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
        }

        public static async Task<string> Execute(LoadedEconf loaded, X509Certificate2 cert, ExchangeJournal journal, CancellationToken token)
        {
            // The chain check runs on a pool thread; its result is embedded later in every
            // attestation.
            ChainResult chain = await Task.Run(() => FiscalCore.CheckChain(cert)).ConfigureAwait(false); var r = loaded.Request;
            // The duplicate check happens before signing or sending, so a recorded outcome blocks
            // the same sequence.
            if (journal.Exists(r.accessKey + ":" + r.operation + ":" + r.sequence)) throw new DiagnosticException("Esta sequência de conciliação já tem um desfecho gravado neste computador. Consulte a chave antes de repetir.");
            // The attempt is journaled before the POST begins.
            var prepared = Prepare(loaded, cert, DateTime.UtcNow); journal.BeginAttempt(r.accessKey + ":" + r.operation + ":" + r.sequence, r.accessKey, prepared.Endpoint, prepared.Action, prepared.SoapXml);
            // No proxy, no redirects, the A1 certificate as TLS client certificate, and TLS
            // 1.1–1.3 only.
            using (var handler = new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false, ClientCertificates = { cert }, SslProtocols = System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13 })
            using (var client = new HttpClient(handler, true) { Timeout = TimeSpan.FromSeconds(90) })
            {
                // "Connection: close" is added unchecked so each exchange uses a fresh connection.
                client.DefaultRequestHeaders.UserAgent.ParseAdd("GarsaNix/0.8.10"); client.DefaultRequestHeaders.TryAddWithoutValidation("Connection", "close");
                return await Transact(loaded, cert, chain, journal, prepared, client, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Every path returns a signed envelope and records a journal result; nothing from the
        /// network propagates to the caller as an exception.
        /// </summary>
        internal static async Task<string> Transact(LoadedEconf loaded, X509Certificate2 cert, ChainResult chain, ExchangeJournal journal, PreparedExchange prepared, HttpClient client, CancellationToken token)
        {
            var r = loaded.Request; string eventXml = prepared.EventXml; string key = r.accessKey + ":" + r.operation + ":" + r.sequence;
            try
            {
                HttpResponseMessage response; string body;
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // A 60-second limit linked to the caller token; whichever fires first cancels,
                    // ahead of the client's 90-second timeout.
                    timeout.CancelAfter(TimeSpan.FromSeconds(60));
                    using (var content = new StringContent(prepared.SoapXml, Utf8, "application/soap+xml"))
                    {
                        response = await client.PostAsync(prepared.Endpoint, content, timeout.Token).ConfigureAwait(false);
                        body = ExchangeCore.ReadResponseBody(response);
                    }
                }
                // Success is judged only by the HTTP status; the SOAP body is passed on unparsed
                // for the ERP to interpret.
                string transport = response.IsSuccessStatusCode ? "response" : "http-error-indeterminate";
                string envelope = Attest(loaded, chain, cert, transport, body, eventXml); journal.RecordResult(key, r.accessKey, transport, response.IsSuccessStatusCode, body ?? string.Empty); return envelope;
            }
            catch (OperationCanceledException) { string envelope = Attest(loaded, chain, cert, "timeout-indeterminate", string.Empty, eventXml); journal.RecordResult(key, r.accessKey, "timeout-indeterminate", false, string.Empty); return envelope; }
            catch (Exception ex) { string envelope = Attest(loaded, chain, cert, "transport-indeterminate", ex.Message, eventXml); journal.RecordResult(key, r.accessKey, "transport-indeterminate", false, ex.Message); return envelope; }
        }
    }
}
