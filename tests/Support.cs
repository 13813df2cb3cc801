/*
 * Fixtures shared by the tests: the test A1 certificate, timestamps in FiscalCore's format, a
 * fresh journal directory, BOM-less JSON request bytes, and an HttpClient whose handler passes
 * each request and its body to a test delegate. Payload checks an envelope's RSA signature with
 * the A1 before deserializing its payload.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

// Mono makes the user's ProtectedData key on first use, unsafely across threads: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarsaNix.Tests
{
    // The test A1 (tests/data/make-a1.sh) and an HttpClient whose handler answers as the remote service would.
    static class Support
    {
        public const string Cnpj = "11222333000181";
        /// <summary>
        /// Exportable key storage is requested; the file is read from data/ under the test output
        /// directory.
        /// </summary>
        public static X509Certificate2 A1() { return new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "a1.pfx"), "teste", X509KeyStorageFlags.Exportable); }
        public static string Stamp(DateTime d) { return FiscalCore.Stamp(d); }
        /// <summary>
        /// Each call gets its own GUID-named directory under the temp path, so tests never recover
        /// one another's entries.
        /// </summary>
        public static ExchangeJournal Journal() { return new ExchangeJournal(Path.Combine(Path.GetTempPath(), "garsanix-tests", Guid.NewGuid().ToString("N"))); }
        /// <summary>
        /// UTF-8 without a byte-order mark.
        /// </summary>
        public static byte[] Json(object value) { return new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(value)); }
        public static HttpClient Client(Func<HttpRequestMessage, string, HttpResponseMessage> answer) { return new HttpClient(new Answering(answer)); }
        public static HttpResponseMessage Answer(HttpStatusCode status, string body, string mediaType) { return new HttpResponseMessage(status) { Content = new StringContent(body, new UTF8Encoding(false), mediaType) }; }
        // Checks the envelope's signature with the A1 and gives its payload.
        public static T Payload<T>(string envelope, X509Certificate2 cert)
        {
            // The payload is base64 JSON; the signature is verified over the decoded bytes, not
            // the base64 text.
            var e = new JavaScriptSerializer().Deserialize<ExchangeEnvelope>(envelope); var raw = Convert.FromBase64String(e.payload);
            // RSA PKCS#1 v1.5 over SHA-256, checked with the certificate's public key.
            using (var key = cert.GetRSAPublicKey()) Assert.True(key.VerifyData(raw, Convert.FromBase64String(e.signatureValue), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            return new JavaScriptSerializer().Deserialize<T>(Encoding.UTF8.GetString(raw));
        }

        /// <summary>
        /// Handler that never reaches the network: the delegate's return value is the response.
        /// </summary>
        sealed class Answering : HttpMessageHandler
        {
            readonly Func<HttpRequestMessage, string, HttpResponseMessage> answer;
            public Answering(Func<HttpRequestMessage, string, HttpResponseMessage> answer) { this.answer = answer; }
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                // The body is read before the delegate runs so it can assert on it; null when the
                // request has no content.
                string body = request.Content == null ? null : await request.Content.ReadAsStringAsync();
                return answer(request, body);
            }
        }
    }
}
