/*
 * Validates a Menu Fiscal request from the ERP and returns its XML file signed with the company's
 * A1 certificate. Load checks the size, the encoding, the exact set of JSON fields, the
 * identifiers, the CNPJ and the 15-minute window, then parses the XML and counts the elements
 * under its root. Sign parses the XML again from the request, checks the certificate against the
 * CNPJ, adds an enveloped signature over the whole document, verifies it locally and serializes
 * the result. Execute repeats Load with the current clock before signing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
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
    /// <summary>
    /// Signs the Menu Fiscal files of the PAF-NFC-e of Santa Catarina with the e-CNPJ A1
    /// (XMLDSig enveloped over the whole document). Nothing is transmitted.
    /// </summary>
    public static class MenuFiscalCore
    {
        public const string Format = "ixdaria.menufiscal-request.v1";
        /// <summary>
        /// The raw request is capped at 1,048,576 bytes (1 MiB), and the XML text separately at
        /// 250,000 characters.
        /// </summary>
        public const int MaximumRequestBytes = 1_048_576, MaximumXmlChars = 250_000;
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 24 }; }
        static void Require(bool condition, string message) { if (!condition) throw new DiagnosticException(message); }
        /// <summary>
        /// Each $ in the pattern becomes \z, so a trailing newline cannot pass the end anchor: abc
        /// followed by a newline matches ^[a-z]+$ but not ^[a-z]+\z.
        /// </summary>
        static bool Match(string s, string expression) { return s != null && Regex.IsMatch(s, expression.Replace("$", "\\z"), RegexOptions.CultureInvariant); }
        /// <summary>
        /// Only stamps ending in Z are accepted; they are parsed and kept as UTC.
        /// </summary>
        static DateTime Date(string value) { DateTime parsed; if (value == null || !value.EndsWith("Z", StringComparison.Ordinal) || !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)) throw new DiagnosticException("Data da solicitação inválida."); return parsed; }
        /// <summary>
        /// Any failure to decode or parse counts as not a Menu Fiscal request; Equals is true only
        /// when format is a string equal to Format.
        /// </summary>
        public static bool IsMenuFiscal(byte[] bytes) { try { var d = Json().Deserialize<Dictionary<string, object>>(Utf8.GetString(bytes)); object f; return d != null && d.TryGetValue("format", out f) && Format.Equals(f); } catch { return false; } }

        public static LoadedMenuFiscal Load(byte[] bytes, DateTime now, bool checkTime = true)
        {
            Require(bytes != null && bytes.Length > 0 && bytes.Length <= MaximumRequestBytes, "Solicitação do Menu Fiscal vazia ou maior que 1 MB.");
            string raw; try { raw = Utf8.GetString(bytes); } catch { throw new DiagnosticException("Solicitação não está em UTF-8 válido."); }
            // The strict decoder keeps a byte order mark as U+FEFF at the start of the text, so it
            // is caught here.
            Require(!raw.StartsWith("\uFEFF", StringComparison.Ordinal), "Gere novamente o arquivo do Menu Fiscal pelo ERP (UTF-8 sem BOM).");
            MenuFiscalRequest r;
            try
            {
                var d = Json().Deserialize<Dictionary<string, object>>(raw);
                var expected = new HashSet<string>(new[] { "format", "id", "nonce", "operation", "cnpj", "xml", "issuedAt", "expiresAt" });
                // Exactly the eight expected keys are allowed, each with a string value; a numeric
                // cnpj or an extra key fails here, before the typed deserialization.
                Require(d != null && d.Count == expected.Count && d.Keys.All(expected.Contains) && d.Values.All(v => v is string), "Campos inesperados, ausentes ou de tipo inválido na solicitação do Menu Fiscal.");
                r = Json().Deserialize<MenuFiscalRequest>(raw);
            }
            catch (DiagnosticException) { throw; } catch { throw new DiagnosticException("JSON de solicitação do Menu Fiscal inválido."); }
            Require(r.format == Format && r.operation == "menufiscal", "Operação não suportada na solicitação do Menu Fiscal.");
            // The id is 1 to 150 letters, digits, colons, underscores or hyphens; the nonce is 16
            // to 150 of the same characters without colons.
            Require(Match(r.id, "^[A-Za-z0-9:_-]{1,150}$") && Match(r.nonce, "^[A-Za-z0-9_-]{16,150}$"), "Identificação da solicitação inválida.");
            Require(FiscalCore.ValidCnpj(r.cnpj), "CNPJ inválido.");
            var issued = Date(r.issuedAt); var expires = Date(r.expiresAt);
            // The window must be exactly 15 minutes long.
            Require(expires - issued == TimeSpan.FromMinutes(15), "Prazo da solicitação inválido.");
            // This allows the local clock to run up to five minutes behind issuedAt: with issuedAt
            // 10:00 and expiresAt 10:15, now must fall between 09:55 and 10:15 UTC. With checkTime
            // false only the content is checked.
            if (checkTime) Require(now.ToUniversalTime() >= issued.AddMinutes(-5) && now.ToUniversalTime() <= expires, "Solicitação expirada ou relógio incorreto. Gere o arquivo do Menu Fiscal novamente pelo ERP.");
            // Only direct element children of the root are counted: two Produto elements give "2",
            // and an empty root gives "0".
            var records = Document(r).DocumentElement.ChildNodes.OfType<XmlElement>().Count();
            return new LoadedMenuFiscal(r, bytes, records.ToString(CultureInfo.InvariantCulture));
        }

        static XmlDocument Document(MenuFiscalRequest r)
        {
            Require(r.xml.Length > 0 && r.xml.Length <= MaximumXmlChars, "XML do Menu Fiscal vazio ou acima do limite.");
            XmlDocument doc;
            // Every parse failure from ExchangeCore.Xml, including content it refuses, becomes
            // this one message.
            try { doc = ExchangeCore.Xml(r.xml, MaximumXmlChars); } catch { throw new DiagnosticException("XML do Menu Fiscal inválido ou com conteúdo proibido."); }
            // A file that already carries a ds:Signature element is refused, so a second signature
            // is never added.
            Require(doc.SelectNodes("//ds:Signature", ExchangeCore.Names(doc)).Count == 0, "O arquivo do Menu Fiscal já está assinado.");
            return doc;
        }

        internal static string Sign(LoadedMenuFiscal loaded, X509Certificate2 cert, DateTime now)
        {
            var r = loaded.Request;
            // The certificate is checked against the request's CNPJ before its private key is
            // used.
            FiscalCore.CheckCertificate(cert, r.cnpj, now);
            // The document is parsed again from the request text; Load kept only the element
            // count.
            var doc = Document(r);
            using (var key = cert.GetRSAPrivateKey())
            {
                Require(key != null, "O A1 selecionado não tem chave privada disponível neste computador.");
                var signed = new SignedXml(doc) { SigningKey = key };
                signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
                signed.SignedInfo.SignatureMethod = NfseCore.SignatureMethod;
                // An empty URI references the whole document. The enveloped transform leaves the
                // signature out of its own digest, and C14N then canonicalizes the rest.
                var reference = new Reference(string.Empty) { DigestMethod = NfseCore.DigestMethod };
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform());
                signed.AddReference(reference);
                var info = new KeyInfo();
                // The signature carries the certificate inside KeyInfo.
                info.AddClause(new KeyInfoX509Data(cert));
                signed.KeyInfo = info;
                signed.ComputeSignature();
                var element = (XmlElement)doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
                // The appended signature is read back and checked against the same certificate
                // with signature-only verification, without building a chain. A mismatch throws
                // before any result is returned.
                var verifier = new SignedXml(doc);
                verifier.LoadXml(element);
                Require(verifier.CheckSignature(cert, true), "A conferência local da assinatura do Menu Fiscal falhou. Nada foi devolvido ao ERP.");
            }
            // The reply ties the signature to the request through its id and the SHA-256 of the
            // loaded request, and adds the signed XML and the certificate as Base64 DER.
            return ExchangeCore.Serialize(new MenuFiscalSignature { requestId = r.id, requestSha256 = loaded.Sha256, signedXml = doc.OuterXml, certificateDer = Convert.ToBase64String(cert.RawData) });
        }

        public static Task<string> Execute(LoadedMenuFiscal loaded, X509Certificate2 cert, CancellationToken token)
        {
            // The original bytes are validated again with the current clock and the time check on.
            // A request that expired while waiting is refused here, even if it was first loaded
            // without the time check.
            loaded = Load(loaded.Bytes, DateTime.UtcNow, true);
            // Cancellation is observed only here; signing then runs synchronously and is wrapped
            // in a completed task.
            token.ThrowIfCancellationRequested();
            return Task.FromResult(Sign(loaded, cert, DateTime.UtcNow));
        }
    }
}
