/*
 * Holds the data for a number-range "inutilize" request and the result sent back for it.
 * InutRequest is a plain bag of the request's fields. LoadedInut wraps a request together with its
 * raw bytes and their hash, and exposes them through IBridgeRequest. Properties that do not apply
 * to this operation return fixed empty or zero values. InutPayload carries the response, with the
 * operation and environment filled in by default.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace GarsaNix
{
  public sealed class InutRequest
  {
    public string format; public string id; public string documentId; public string nonce;
    public string operation; public string model; public string environment; public string state; public string cnpj;
    public int series; public int start; public int end; public string year; public string reason;
    public string issuedAt; public string expiresAt;
  }
  public sealed class LoadedInut : IBridgeRequest
  {
    /// <summary>
    /// Clones the bytes so that later changes to the caller's array cannot alter Bytes. Sha256 is
    /// computed from the same content.
    /// </summary>
    internal LoadedInut(InutRequest r, byte[] bytes) { Request = r; Bytes = (byte[])bytes.Clone(); Sha256 = FiscalCore.Hash(bytes); }
    public InutRequest Request { get; private set; }
    public byte[] Bytes { get; private set; }
    public string Sha256 { get; private set; }
    public string RequestId { get { return Request.id; } }
    public string Operation { get { return "inutilize"; } }
    public string Model { get { return Request.model; } }
    /// <summary>
    /// Builds a label for display. For series 1 with start 10 and end 12 it gives "Série 1 · nº 10
    /// a 12". When end equals start, the range part is left off: "Série 1 · nº 10". Invariant
    /// culture keeps the digits free of grouping separators.
    /// </summary>
    public string Key { get { return "Série " + Request.series.ToString(CultureInfo.InvariantCulture) + " · nº " + Request.start.ToString(CultureInfo.InvariantCulture) + (Request.end == Request.start ? "" : " a " + Request.end.ToString(CultureInfo.InvariantCulture)); } }
    public string Cnpj { get { return Request.cnpj; } }
    /// <summary>
    /// The fixed "" and 0 results on this and the next members mark interface fields that have no
    /// meaning for this operation.
    /// </summary>
    public string CertificateSha256 { get { return ""; } }
    public string Protocol { get { return ""; } }
    public string Reason { get { return Request.reason; } }
    public string Correction { get { return ""; } }
    public int Sequence { get { return 0; } }
    public string IssuedAt { get { return Request.issuedAt; } }
    public string ExpiresAt { get { return Request.expiresAt; } }
  }
  public sealed class InutPayload
  {
    /// <summary>
    /// Defaults mean a new payload already names this operation and the homologation environment.
    /// </summary>
    public string requestId; public string operation = "inutilize"; public string environment = "homologation";
    public string nonce; public string requestSha256; public string model; public string receivedAt; public string transport;
    public string responseXml; public string signedXml; public string message; public ChainResult chain;
  }
}
