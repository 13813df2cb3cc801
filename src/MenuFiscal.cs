/*
 * Data types for a signed fiscal-menu request: the raw request fields, a loaded wrapper exposing
 * them through IBridgeRequest, and the record returned after signing. The wrapper hashes and
 * copies the request bytes and reports fixed values for members that do not apply.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using GarsaNix;
using System.Security.Cryptography.X509Certificates;

namespace GarsaNix
{
    /// <summary>
    /// Plain public fields filled from the request JSON.
    /// </summary>
    public sealed class MenuFiscalRequest
    {
        public string format;
        public string id;
        public string nonce;
        public string operation;
        public string cnpj;
        public string xml;
        public string issuedAt;
        public string expiresAt;
    }

    public sealed class LoadedMenuFiscal : IBridgeRequest
    {
        internal LoadedMenuFiscal(MenuFiscalRequest r, byte[] bytes, string file)
        {
            // The bytes are cloned, so later changes to the caller's array do not alter Bytes;
            // Sha256 is computed from the same contents.
            Request = r; Bytes = (byte[])bytes.Clone(); Sha256 = FiscalCore.Hash(bytes); File = file;
        }
        public MenuFiscalRequest Request { get; private set; }
        public byte[] Bytes { get; private set; }
        public string Sha256 { get; private set; }
        public string File { get; private set; }
        public string RequestId { get { return Request.id; } }
        public string Operation { get { return "menufiscal"; } }
        public string Model { get { return "PAF"; } }
        /// <summary>
        /// A File value of "0" gives "Arquivo sem informações"; any other value is prefixed, e.g.
        /// "3" gives "Arquivo 3".
        /// </summary>
        public string Key { get { return File == "0" ? "Arquivo sem informações" : "Arquivo " + File; } }
        public string Cnpj { get { return Request.cnpj; } }
        /// <summary>
        /// These members return fixed empty or zero values because this request type has no
        /// certificate, protocol, reason, correction or sequence.
        /// </summary>
        public string CertificateSha256 { get { return string.Empty; } }
        public string Protocol { get { return string.Empty; } }
        public string Reason { get { return string.Empty; } }
        public string Correction { get { return string.Empty; } }
        public int Sequence { get { return 0; } }
        public string IssuedAt { get { return Request.issuedAt; } }
        public string ExpiresAt { get { return Request.expiresAt; } }
    }

    public sealed class MenuFiscalSignature
    {
        public string requestId;
        public string requestSha256;
        public string signedXml;
        public string certificateDer;
        /// <summary>
        /// Each new instance starts with this format tag unless it is overwritten.
        /// </summary>
        public string format = "ixdaria.menufiscal-signed.v1";
    }
}
