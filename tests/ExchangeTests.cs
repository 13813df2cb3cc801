/*
 * Runs the fiscal exchanges against fake services. Requests are built as JSON around an access key
 * with a valid check digit, then loaded, prepared and signed with a test A1. They are sent through
 * an HttpClient whose handler records the body and returns a canned SOAP answer, and each test
 * opens the signed envelope to check its transport, response and request hash. The journal tests
 * show an answered request replayed instead of sent again, and an unanswered attempt blocking any
 * repeat. The last test follows a sign request in BridgeQueue from awaiting to completed.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;
using Xunit;

namespace GarsaNix.Tests
{
    public class ExchangeTests
    {
        /// <summary>
        /// This chain result is invalid, and the exchanges below still reach the fake service with
        /// it.
        /// </summary>
        static readonly ChainResult Chain = new ChainResult { status = "invalid", rootFingerprint = "", issues = new[] { "UnrecognizedIcpRoot" } };
        /// <summary>
        /// Read once when the class is first used; every stamp is taken from it, with issuedAt one
        /// minute before and expiresAt fourteen minutes after, a 15-minute window.
        /// </summary>
        static readonly DateTime Now = DateTime.UtcNow;

        static string Key(string model)
        {
            // The prefix has 43 digits: six fixed digits, the 14-digit CNPJ, the 2-digit model and
            // a fixed 21-digit tail.
            var key = "422612" + Support.Cnpj + model + "001000000123112345678";
            // Tries 0, 1, 2 and onward as the final digit and returns the first key that ValidKey
            // accepts.
            for (int d = 0; ; d++) if (ExchangeCore.ValidKey(key + d)) return key + d;
        }

        /// <summary>
        /// A minimal NF-e whose infNFe Id is NFe followed by the key, the element the signature
        /// references.
        /// </summary>
        static string NFe(string key) { return "<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infNFe Id=\"NFe" + key + "\" versao=\"4.00\"><ide><cUF>42</cUF><mod>55</mod><tpEmis>1</tpEmis><tpAmb>2</tpAmb></ide><emit><CNPJ>" + Support.Cnpj + "</CNPJ></emit></infNFe></NFe>"; }

        // The ERP's signature of the NF-e, as SignCore makes it.
        static string Signed(string key, X509Certificate2 cert)
        {
            // Whitespace is preserved so the signed text is the loaded text unchanged.
            var doc = new XmlDocument { PreserveWhitespace = true }; doc.LoadXml(NFe(key));
            var signer = new SignedXml(doc) { SigningKey = cert.GetRSAPrivateKey() };
            signer.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl; signer.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            // The reference points at infNFe through its Id, with RSA-SHA1 and a SHA-1 digest set
            // explicitly.
            var reference = new Reference("#NFe" + key) { DigestMethod = SignedXml.XmlDsigSHA1Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform()); reference.AddTransform(new XmlDsigC14NTransform()); signer.AddReference(reference);
            signer.KeyInfo = new KeyInfo(); signer.KeyInfo.AddClause(new KeyInfoX509Data(cert)); signer.ComputeSignature();
            // The signature is appended to the root NFe element, after infNFe.
            doc.DocumentElement.AppendChild(doc.ImportNode(signer.GetXml(), true));
            return doc.OuterXml;
        }

        static byte[] Authorize(string key, X509Certificate2 cert, string operation = "authorize", string protocol = "", string correction = "", int sequence = 0)
        {
            // The defaults build an authorization; a correction passes a protocol, the correction
            // text and a sequence. certificateSha256 is the hash of the same A1 that signed
            // signedXml.
            return Support.Json(new { format = "ixdaria.fiscal-request.v1", id = "pedido-1", documentId = "nota-1", nonce = "nonce-0123456789abcdef", operation = operation, model = "55", environment = "homologation", state = "SC", cnpj = Support.Cnpj, accessKey = key, signedXml = Signed(key, cert), certificateSha256 = FiscalCore.Hash(cert.RawData), protocol = protocol, reason = "", correction = correction, sequence = sequence, issuedAt = Support.Stamp(Now.AddMinutes(-1)), expiresAt = Support.Stamp(Now.AddMinutes(14)) });
        }

        /// <summary>
        /// Wraps a service's answer element in a SOAP 1.2 envelope, under nfeResultMsg in that
        /// service's namespace.
        /// </summary>
        static string Sefaz(string service, string ret) { return "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body><nfeResultMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/" + service + "\">" + ret + "</nfeResultMsg></soap:Body></soap:Envelope>"; }

        /// <summary>
        /// Each request body is handed to sent before the same canned 200 answer is returned, so
        /// tests can count sends or inspect the body.
        /// </summary>
        static HttpClient Sefaz(string answer, Action<string> sent) { return Support.Client((request, body) => { sent(body); return Support.Answer(HttpStatusCode.OK, answer, "application/soap+xml"); }); }

        [Fact]
        public async Task AuthorizeIsSentOnceAndRecoveredFromTheJournal()
        {
            using (var cert = Support.A1())
            {
                var key = Key("55"); var bytes = Authorize(key, cert); var journal = Support.Journal(); int sent = 0;
                var loaded = ExchangeCore.Load(bytes, Now); var prepared = ExchangeCore.Prepare(loaded, cert, Now);
                var answer = Sefaz("NFeAutorizacao4", "<retEnviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><tpAmb>2</tpAmb><cStat>104</cStat><xMotivo>Lote processado</xMotivo></retEnviNFe>");
                // The attempt is reserved in the journal before Transact sends it.
                journal.Reserve(loaded, prepared);
                var envelope = await ExchangeCore.Transact(loaded, cert, Chain, journal, prepared, Sefaz(answer, body => { sent++; Assert.Contains("<enviNFe", body); Assert.Contains("NFe" + key, body); }), CancellationToken.None);
                var payload = Support.Payload<ExchangePayload>(envelope, cert);
                Assert.Equal("response", payload.transport); Assert.Equal(answer, payload.responseXml); Assert.Equal(loaded.Sha256, payload.requestSha256);
                // The queue recovers through journal.Recover. Its executor would count a send, but
                // Submit of the same bytes completes from the journal with the same envelope, and
                // sent stays at 1.
                var queue = new BridgeQueue(journal.Recover, (r, t) => { sent++; return Task.FromResult(""); });
                var task = queue.Submit(bytes);
                Assert.Equal("completed", task.status); Assert.Equal(envelope, task.envelope); Assert.Equal(1, sent);

                // A CC-e executed again is answered from the journal with the event the SEFAZ registered, not a newly signed one.
                var correct = ExchangeCore.Load(Authorize(key, cert, "correct", "142260000000001", "Correcao do endereco do destinatario", 1), Now); var registered = ExchangeCore.Prepare(correct, cert, Now.AddMinutes(-1));
                journal.Reserve(correct, registered);
                await ExchangeCore.Transact(correct, cert, Chain, journal, registered, Sefaz(answer, body => sent++), CancellationToken.None);
                // Execute of the same correction sends nothing: sent reaches 2 only through the
                // Transact above.
                var repeated = Support.Payload<ExchangePayload>(await ExchangeCore.Execute(correct, cert, journal, CancellationToken.None), cert);
                Assert.Equal(registered.EventXml, repeated.eventXml); Assert.Equal(answer, repeated.responseXml); Assert.Equal(2, sent);
            }
        }

        [Fact]
        public async Task InutilizationIsSignedAndSent()
        {
            using (var cert = Support.A1())
            {
                // The two-digit year of the current time taken three hours behind UTC, with a
                // leading zero.
                var year = (DateTime.UtcNow.AddHours(-3).Year % 100).ToString("00");
                // Numbers 10 to 12 of series 1, model 65, with a stated reason.
                var loaded = InutCore.Load(Support.Json(new { format = InutCore.Format, id = "inut-1", documentId = "faixa-1", nonce = "nonce-0123456789abcdef", operation = "inutilize", model = "65", environment = "homologation", state = "SC", cnpj = Support.Cnpj, year = year, series = 1, start = 10, end = 12, reason = "Falha no sistema de emissao", issuedAt = Support.Stamp(Now.AddMinutes(-1)), expiresAt = Support.Stamp(Now.AddMinutes(14)) }), Now);
                var answer = Sefaz("NFeInutilizacao4", "<retInutNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><infInut><cStat>102</cStat></infInut></retInutNFe>");
                string body = null;
                var envelope = await InutCore.Transact(loaded, cert, Chain, Support.Journal(), InutCore.Prepare(loaded, cert, Now), Sefaz(answer, b => body = b), CancellationToken.None);
                var payload = Support.Payload<InutPayload>(envelope, cert);
                Assert.Equal("response", payload.transport); Assert.Equal(answer, payload.responseXml);
                // The sent body holds the infInut Id that InutCore derives from the request, and
                // exactly the signed XML returned in the payload.
                Assert.Contains("<infInut Id=\"" + InutCore.Id(loaded.Request) + "\"", body); Assert.Contains(payload.signedXml, body);
            }
        }

        /// <summary>
        /// One payment entry dated the day before Now, with empty strings in the remaining text
        /// fields.
        /// </summary>
        static byte[] Econf(string key) { return Support.Json(new { format = EconfCore.Format, id = "econf-1", documentId = "nota-1", nonce = "nonce-0123456789abcdef", operation = "econf", model = "55", environment = "homologation", state = "SC", cnpj = Support.Cnpj, accessKey = key, protocol = "", sequence = 1, payments = new[] { new { indPag = "0", tPag = "03", xPag = "", vPag = "10.00", dPag = Now.AddDays(-1).ToString("yyyy-MM-dd"), CNPJPag = "", UFPag = "", CNPJIF = "", tBand = "01", cAut = "A1B2", CNPJReceb = "", UFReceb = "" } }, issuedAt = Support.Stamp(Now.AddMinutes(-1)), expiresAt = Support.Stamp(Now.AddMinutes(14)) }); }

        [Fact]
        public async Task EconfEventIsSignedAndSent()
        {
            using (var cert = Support.A1())
            {
                var loaded = EconfCore.Load(Econf(Key("55")), Now);
                var answer = Sefaz("NFeRecepcaoEvento4", "<retEnvEvento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\"><cStat>128</cStat></retEnvEvento>");
                string body = null;
                var envelope = await EconfCore.Transact(loaded, cert, Chain, Support.Journal(), EconfCore.Prepare(loaded, cert, Now), Sefaz(answer, b => body = b), CancellationToken.None);
                var payload = Support.Payload<EconfPayload>(envelope, cert);
                Assert.Equal("response", payload.transport); Assert.Equal(answer, payload.responseXml);
                // Event type 110750 must appear in the sent body, and the payment details in the
                // returned event XML.
                Assert.Contains("<tpEvento>110750</tpEvento>", body); Assert.Contains("<detPag>", payload.eventXml);
            }
        }

        [Fact]
        public async Task JournalRefusesRepeatingAnUnansweredAttemptOrAnEconfSequence()
        {
            using (var cert = Support.A1())
            {
                var bytes = Authorize(Key("55"), cert); var journal = Support.Journal();
                var loaded = ExchangeCore.Load(bytes, Now); var prepared = ExchangeCore.Prepare(loaded, cert, Now);
                journal.Reserve(loaded, prepared);
                // Every send throws, as when there is no network.
                var unanswered = Support.Client((request, body) => { throw new HttpRequestException("sem rede"); });
                // Transact still returns a signed envelope, with its transport marked
                // network-error.
                Assert.Equal("network-error", Support.Payload<ExchangePayload>(await ExchangeCore.Transact(loaded, cert, Chain, journal, prepared, unanswered, CancellationToken.None), cert).transport);
                // The reserved attempt has no answer, so the journal refuses to recover it and the
                // queue reports the same request as failed.
                Assert.Throws<DiagnosticException>(() => journal.Recover(loaded.Sha256));
                Assert.Equal("failed", new BridgeQueue(journal.Recover, (r, t) => Task.FromResult("")).Submit(bytes).status);

                var econf = EconfCore.Load(Econf(Key("55")), Now); var r2 = econf.Request;
                // An attempt is opened under the key accessKey:operation:sequence of this same
                // ECONF; with it open, Execute throws instead of sending.
                journal.BeginAttempt(r2.accessKey + ":" + r2.operation + ":" + r2.sequence, r2.accessKey, "", "", "<envEvento/>");
                await Assert.ThrowsAsync<DiagnosticException>(() => EconfCore.Execute(econf, cert, journal, CancellationToken.None));
            }
        }

        [Fact]
        public void SignRequestWaitsForTheMatchingA1ThenIsSigned()
        {
            using (var cert = Support.A1())
            {
                var key = Key("55"); X509Certificate2 selected = null;
                // Both lambdas capture the local selected, so assigning it later changes both the
                // CNPJ the queue sees and the certificate SignCore receives.
                var queue = new BridgeQueue(sha => null, (loaded, token) => SignCore.Execute((LoadedSign)loaded, selected, token)) { SelectedCnpj = () => selected == null ? null : FiscalRequests.CertificateCnpj(selected) };
                var task = queue.Submit(Support.Json(new { format = SignCore.Format, id = "assinar-1", documentId = "nota-1", nonce = "nonce-0123456789abcdef", operation = "sign", model = "55", environment = "homologation", state = "SC", cnpj = Support.Cnpj, accessKey = key, xml = NFe(key), issuedAt = Support.Stamp(Now.AddMinutes(-1)), expiresAt = Support.Stamp(Now.AddMinutes(14)) }));
                // A sign request waits for approval instead of running at once.
                Assert.Equal("awaiting", task.status);
                // Approving with no A1 selected is refused with 409, and the task can still be
                // approved afterwards.
                Assert.Equal(409, Assert.Throws<BridgeError>(() => queue.Approve(task.id)).Status);
                selected = cert; queue.Approve(task.id);
                // Polls up to 100 times, 100 ms apart (about ten seconds), while the task is
                // running in the background.
                for (int i = 0; i < 100 && queue.Get(task.id).status == "running"; i++) Thread.Sleep(100);
                task = queue.Get(task.id);
                Assert.Equal("completed", task.status);
                var signature = new JavaScriptSerializer().Deserialize<SignatureEnvelope>(task.envelope);
                // The envelope names the signed key and carries the selected certificate as Base64
                // DER.
                Assert.Equal(key, signature.accessKey); Assert.Equal(Convert.ToBase64String(cert.RawData), signature.certificateDer);
            }
        }
    }
}
