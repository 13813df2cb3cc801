/*
 * Wraps one bridge request together with its raw bytes, and defines the plain data records around
 * it. LoadedEconf keeps its own copy of the bytes and their hash. It answers each IBridgeRequest
 * property either from the wrapped EconfRequest or with a fixed empty string. EconfRequest and
 * EconfPayment are public-field records. EconfPayload is an outgoing result record whose
 * environment starts as "homologation".
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Web.Script.Serialization;
using System.Xml.Schema;

namespace GarsaNix
{
    /// <summary>
    /// Read-only view of one request: every setter is private, so all values are fixed once the
    /// constructor returns.
    /// </summary>
    public sealed class LoadedEconf : IBridgeRequest
    {
        /// <summary>
        /// Clone gives the instance its own array, so later writes to the caller's buffer do not
        /// change Bytes. The hash is computed from the argument while both arrays still hold the
        /// same content. A null bytes argument fails at Clone before any property is set.
        /// </summary>
        internal LoadedEconf(EconfRequest r, byte[] bytes)
        {
            Request = r;
            Bytes = (byte[])bytes.Clone();
            Sha256 = FiscalCore.Hash(bytes);
        }

        public EconfRequest Request
        {
            get;
            private set;
        }

        public byte[] Bytes
        {
            get;
            private set;
        }

        public string Sha256
        {
            get;
            private set;
        }

        /// <summary>
        /// The pass-through properties read Request on every call and do no checks, so they return
        /// whatever the deserialized request held, including null.
        /// </summary>
        public string RequestId
        {
            get { return Request.id; }
        }

        public string Operation
        {
            get { return Request.operation; }
        }

        public string Model
        {
            get { return Request.model; }
        }

        public string Key
        {
            get { return Request.accessKey; }
        }

        public string Cnpj
        {
            get { return Request.cnpj; }
        }

        /// <summary>
        /// CertificateSha256, Reason and Correction return an empty string for every instance,
        /// whatever the request contains.
        /// </summary>
        public string CertificateSha256
        {
            get { return string.Empty; }
        }

        public string Protocol
        {
            get { return Request.protocol; }
        }

        public string Reason
        {
            get { return string.Empty; }
        }

        public string Correction
        {
            get { return string.Empty; }
        }

        public int Sequence
        {
            get { return Request.sequence; }
        }

        public string IssuedAt
        {
            get { return Request.issuedAt; }
        }

        public string ExpiresAt
        {
            get { return Request.expiresAt; }
        }
    }

    public sealed class EconfRequest
    {
        public string accessKey;
        public string cnpj;
        public string documentId;
        public string environment;
        public string expiresAt;
        public string format;
        public string id;
        public string issuedAt;
        public string model;
        public string nonce;
        public string operation;
        public List<EconfPayment> payments;
        public string protocol;
        public int sequence;
        public string state;
    }

    public sealed class EconfPayment
    {
        public string CNPJIF;
        public string CNPJPag;
        public string CNPJReceb;
        public string UFPag;
        public string UFReceb;
        public string cAut;
        public string dPag;
        public string indPag;
        public string tBand;
        public string tPag;
        public string vPag;
        public string xPag;
    }

    public sealed class EconfPayload
    {
        public string requestId;
        public string nonce;
        public string requestSha256;
        public string operation;
        public string accessKey;
        public string model;
        public string receivedAt;
        public string transport;
        public string responseXml;
        public string eventXml;
        public string message;
        public ChainResult chain;
        /// <summary>
        /// Starts as "homologation" unless the caller assigns another value.
        /// </summary>
        public string environment = "homologation";
    }
}
