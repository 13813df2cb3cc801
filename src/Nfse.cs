/*
 * Wraps an NFS-e request's parsed fields and its raw bytes so it can be handled as an
 * IBridgeRequest, and defines the result payload and the prepared call data. LoadedNfse maps its
 * members onto the request's fields, with fixed values where those fields have no counterpart.
 */
using System.Web.Script.Serialization;

namespace GarsaNix {
public sealed class NfseRequest {
    public string format, id, documentId, nonce, operation, environment, cnpj, dpsId, dpsXml, chave, eventXml, issuedAt, expiresAt;
}
public sealed class LoadedNfse : IBridgeRequest {
    /// <summary>
    /// Bytes is a clone, so later changes to the caller's array do not alter it; Sha256 is computed
    /// from that content at construction.
    /// </summary>
    internal LoadedNfse(NfseRequest r, byte[] bytes) { Request = r; Bytes = (byte[])bytes.Clone(); Sha256 = FiscalCore.Hash(bytes); }
    public NfseRequest Request { get; private set; }
    public byte[] Bytes { get; private set; }
    public string Sha256 { get; private set; }
    public string RequestId { get { return Request.id; } }
    public string Operation { get { return Request.operation; } }
    /// <summary>
    /// The comparison is exact and case-sensitive: "Production" or null gives "NFSe".
    /// </summary>
    public string Model { get { return Request.environment == "production" ? "NFSe-PROD" : "NFSe"; } }
    public string Key { get { return Request.dpsId; } }
    public string Cnpj { get { return Request.cnpj; } }
    /// <summary>
    /// These interface members have no NFS-e source field, so they return empty strings or zero.
    /// </summary>
    public string CertificateSha256 { get { return string.Empty; } }
    public string Protocol { get { return string.Empty; } }
    public string Reason { get { return string.Empty; } }
    public string Correction { get { return string.Empty; } }
    public int Sequence { get { return 0; } }
    public string IssuedAt { get { return Request.issuedAt; } }
    public string ExpiresAt { get { return Request.expiresAt; } }
}
public sealed class NfsePayload {
    public string requestId, nonce, requestSha256, operation, dpsId, receivedAt, transport;
    public string responseBody, nfseBody, eventBody, signedXml, signatureAlgorithm, message;
    public int httpStatus, nfseStatus, eventStatus;
    public ChainResult chain;
    /// <summary>
    /// Stays "restricted" unless set.
    /// </summary>
    public string environment = "restricted";
}
internal sealed class PreparedNfse {
    public bool Query;
    public string Url, Body, SignedXml, EventKey;
}
}
