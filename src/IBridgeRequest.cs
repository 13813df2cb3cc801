/*
 * Defines a read-only view of one bridge request: its raw bytes and SHA-256, identifiers, fiscal
 * operation fields, sequence number, and issue and expiry timestamps as strings.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
namespace GarsaNix {
 public interface IBridgeRequest { string Sha256{get;} byte[] Bytes{get;} string RequestId{get;} string Operation{get;} string Model{get;} string Key{get;} string Cnpj{get;} string CertificateSha256{get;} string Protocol{get;} string Reason{get;} string Correction{get;} int Sequence{get;} string IssuedAt{get;} string ExpiresAt{get;} }
}
