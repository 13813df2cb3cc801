/*
 * Tests the Menu Fiscal path. A well-formed request is loaded through the general FiscalRequests
 * entry, signed by Execute, and its enveloped signature is verified against the A1. Each single
 * change to an otherwise valid request is refused by Load.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;
using Xunit;

namespace GarsaNix.Tests
{
    public class MenuFiscalTests
    {
        /// <summary>
        /// Builds exactly the eight keys Load accepts, with expiresAt 15 minutes after issued; the
        /// default XML has two element children under its root.
        /// </summary>
        static Dictionary<string, object> Request(DateTime issued, string xml = "<Estoque><Produto><Codigo>1</Codigo></Produto><Produto><Codigo>2</Codigo></Produto></Estoque>")
        {
            return new Dictionary<string, object> { { "format", "ixdaria.menufiscal-request.v1" }, { "id", "menu:1" }, { "nonce", "abcdefghijklmnop1234" }, { "operation", "menufiscal" }, { "cnpj", Support.Cnpj }, { "xml", xml }, { "issuedAt", Support.Stamp(issued) }, { "expiresAt", Support.Stamp(issued.AddMinutes(15)) } };
        }

        [Fact]
        public async Task SignsTheFileEnvelopedWithTheA1()
        {
            var now = DateTime.UtcNow;
            // The time check is off here; Execute reloads with it on, which passes because now was
            // just taken.
            var loaded = Assert.IsType<LoadedMenuFiscal>(FiscalRequests.Load(Support.Json(Request(now)), now, false));
            // Two Produto elements sit under the root, so the count is "2".
            Assert.Equal("2", loaded.File);
            using (var a1 = Support.A1())
            {
                var answer = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(await MenuFiscalCore.Execute(loaded, a1, CancellationToken.None));
                Assert.Equal("ixdaria.menufiscal-signed.v1", answer["format"]);
                Assert.Equal(loaded.Sha256, answer["requestSha256"]);
                var doc = new XmlDocument { PreserveWhitespace = true };
                doc.LoadXml(answer["signedXml"]);
                var signature = (XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
                // The signature is enveloped: it is a direct child of the root element.
                Assert.Same(doc.DocumentElement, signature.ParentNode);
                var signed = new SignedXml(doc);
                signed.LoadXml(signature);
                Assert.True(signed.CheckSignature(a1, true));
                Assert.Equal(NfseCore.SignatureMethod, signed.SignedInfo.SignatureMethod);
                Assert.Equal(Convert.ToBase64String(a1.RawData), answer["certificateDer"]);
            }
        }

        [Fact]
        public void LoadRefusesMalformedRequests()
        {
            var now = DateTime.UtcNow;
            // Each change makes one thing wrong: an extra key, a number instead of a string, an
            // unsupported operation, an invalid CNPJ, an already signed file or an unclosed
            // element.
            var refusals = new List<Action<Dictionary<string, object>>>
            {
                r => r["extra"] = "x",
                r => r["cnpj"] = 11222333000181L,
                r => r["operation"] = "sign",
                r => r["cnpj"] = "11222333000182",
                r => r["xml"] = "<Estoque><Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"/></Estoque>",
                r => r["xml"] = "<Estoque>",
            };
            foreach (var change in refusals)
            {
                var r = Request(now); change(r);
                // The time check is off, so only the changed content can cause the refusal.
                Assert.Throws<DiagnosticException>(() => MenuFiscalCore.Load(Support.Json(r), now, false));
            }
            // A request issued 16 minutes ago expired one minute ago.
            Assert.Throws<DiagnosticException>(() => MenuFiscalCore.Load(Support.Json(Request(now.AddMinutes(-16))), now, true));
            // An empty root is valid and counts zero records.
            Assert.Equal("0", MenuFiscalCore.Load(Support.Json(Request(now, "<Estoque/>")), now, true).File);
        }
    }
}
