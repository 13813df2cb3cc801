/*
 * Tests for the NFS-e exchange core: each test builds a signed-request JSON through Request, hands
 * it to NfseCore with a stubbed HttpClient from Support, and checks the signed envelope, the HTTP
 * calls and the journal. Emission must POST once and leave its envelope in the journal, while a
 * query makes GET calls and leaves none. The last test calls the validators directly and expects a
 * DiagnosticException for a CNPJ or event Id that does not match the request.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;
using Xunit;

namespace GarsaNix.Tests
{
    public class NfseTests
    {
        /// <summary>
        /// Built from fixed parts around Support.Cnpj; the query test strips the three-character
        /// "DPS" prefix with Substring(3) to form the /dps/ URL.
        /// </summary>
        const string DpsId = "DPS4205407" + "2" + Support.Cnpj + "00001" + "000000000000001";
        /// <summary>
        /// Fifty '1' characters, reused as the access key in URLs, in the fake POST answer and
        /// inside the cancel event.
        /// </summary>
        static readonly string Chave = new string('1', 50);

        /// <summary>
        /// Minimal DPS whose only variable part is the provider CNPJ, so a caller can pass a CNPJ
        /// other than Support.Cnpj to provoke the "prestador" refusal.
        /// </summary>
        static string Dps(string cnpj)
        {
            return "<DPS xmlns=\"" + NfseCore.Ns + "\" versao=\"1.01\"><infDPS Id=\"" + DpsId + "\"><tpAmb>2</tpAmb><dhEmi>2026-01-01T10:00:00-03:00</dhEmi><verAplic>1</verAplic><serie>1</serie><nDPS>1</nDPS>"
                + "<tpEmit>1</tpEmit><cLocEmi>4205407</cLocEmi><prest><CNPJ>" + cnpj + "</CNPJ></prest></infDPS></DPS>";
        }

        /// <summary>
        /// Fields an operation does not use are passed as empty strings; a new nonce is generated
        /// on each call.
        /// </summary>
        static LoadedNfse Request(string operation, string dpsXml, string chave, string eventXml)
        {
            // Starting one minute in the past with a 15-minute expiry keeps the request valid when
            // Load checks it against DateTime.UtcNow.
            var issued = DateTime.UtcNow.AddMinutes(-1);
            return NfseCore.Load(Support.Json(new Dictionary<string, string> {
                { "format", NfseCore.Format }, { "id", "req-" + operation }, { "documentId", "doc-1" }, { "nonce", Guid.NewGuid().ToString("N") },
                { "operation", operation }, { "environment", "restricted" }, { "cnpj", Support.Cnpj }, { "dpsId", DpsId }, { "dpsXml", dpsXml },
                { "chave", chave }, { "eventXml", eventXml }, { "issuedAt", Support.Stamp(issued) }, { "expiresAt", Support.Stamp(issued.AddMinutes(15)) } }), DateTime.UtcNow);
        }

        [Fact]
        public async Task EmitPostsSignedDpsAndJournalsTheEnvelope()
        {
            var cert = Support.A1();
            var journal = Support.Journal();
            var loaded = Request("emit", Dps(Support.Cnpj), "", "");
            // Counted so the test can require exactly one POST.
            int posts = 0;
            var client = Support.Client((request, body) =>
            {
                posts++;
                Assert.Equal(HttpMethod.Post, request.Method);
                Assert.Equal(NfseCore.BaseUrl + "/nfse", request.RequestUri.ToString());
                Assert.Contains("\"dpsXmlGZipB64\"", body);
                return Support.Answer(HttpStatusCode.Created, "{\"chaveAcesso\":\"" + Chave + "\"}", "application/json");
            });
            // A non-null ChainResult is supplied here, while the query test passes null.
            var envelope = await NfseCore.Transact(loaded, cert, new ChainResult { status = "test" }, journal, null, client, CancellationToken.None);
            var payload = Support.Payload<NfsePayload>(envelope, cert);
            Assert.Equal(1, posts);
            Assert.Equal("response", payload.transport);
            Assert.Equal(201, payload.httpStatus);
            Assert.Contains(Chave, payload.responseBody);
            // Whitespace is kept because the signature digests cover the exact bytes of signedXml.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(payload.signedXml);
            var signed = new SignedXml(doc);
            signed.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // With verifySignatureOnly true, only the XML signature is checked against the A1's
            // key; the certificate chain is not validated.
            Assert.True(signed.CheckSignature(cert, true));
            // An emission must be journaled under the request's SHA-256 so the same envelope can
            // be recovered.
            Assert.Equal(envelope, journal.Recover(loaded.Sha256));
        }

        [Fact]
        public async Task QueryFetchesDpsNfseAndEvents()
        {
            var loaded = Request("query", "", Chave, "");
            var client = Support.Client((request, body) =>
            {
                Assert.Equal(HttpMethod.Get, request.Method);
                var url = request.RequestUri.ToString();
                // Any URL besides these three throws, so an unexpected extra call fails the test.
                if (url == NfseCore.BaseUrl + "/dps/" + DpsId.Substring(3)) return Support.Answer(HttpStatusCode.OK, "{\"dps\":1}", "application/json");
                if (url == NfseCore.BaseUrl + "/nfse/" + Chave) return Support.Answer(HttpStatusCode.OK, "{\"nfse\":2}", "application/json");
                // A 404 on events must still come back as a response, with its status and body
                // recorded.
                if (url == NfseCore.BaseUrl + "/nfse/" + Chave + "/eventos") return Support.Answer(HttpStatusCode.NotFound, "{\"eventos\":3}", "application/json");
                throw new InvalidOperationException(url);
            });
            var journal = Support.Journal();
            var a1 = Support.A1(); var payload = Support.Payload<NfsePayload>(await NfseCore.Transact(loaded, a1, null, journal, null, client, CancellationToken.None), a1);
            Assert.Equal("response", payload.transport);
            Assert.Equal(200, payload.httpStatus);
            Assert.Equal("{\"dps\":1}", payload.responseBody);
            Assert.Equal(200, payload.nfseStatus);
            Assert.Equal("{\"nfse\":2}", payload.nfseBody);
            Assert.Equal(404, payload.eventStatus);
            Assert.Equal("{\"eventos\":3}", payload.eventBody);
            // Queries leave nothing in the journal.
            Assert.Null(journal.Recover(loaded.Sha256));
        }

        [Fact]
        public void DpsAndCancelRulesRefuseMismatches()
        {
            var cert = Support.A1();
            Assert.Contains("prestador", Assert.Throws<DiagnosticException>(() => NfseCore.ValidateDps(Request("emit", Dps("99888777000199"), "", ""), cert, DateTime.UtcNow)).Message);
            // The Id ends in 101102 while the event element is e101101, so the Id differs from the
            // rest of the event.
            var wrongId = "<pedRegEvento xmlns=\"" + NfseCore.Ns + "\" versao=\"1.01\"><infPedReg Id=\"PRE" + Chave + "101102\"><tpAmb>2</tpAmb><verAplic>1</verAplic><dhEvento>2026-01-01T10:00:00-03:00</dhEvento>"
                + "<CNPJAutor>" + Support.Cnpj + "</CNPJAutor><chNFSe>" + Chave + "</chNFSe><nPedRegEvento>1</nPedRegEvento><e101101><xDesc>Cancelamento de NFS-e</xDesc><cMotivo>1</cMotivo><xMotivo>Erro na emissao do documento</xMotivo></e101101></infPedReg></pedRegEvento>";
            var error = Assert.Throws<DiagnosticException>(() => NfseCore.ValidateCancel(Request("cancel", "", Chave, wrongId), cert, DateTime.UtcNow));
            Assert.Contains("difere da chave", error.Message);
        }
    }
}
