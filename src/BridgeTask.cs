using System;
using System.Text.RegularExpressions;
using System.Threading;

namespace GarsaNix
{
    /// <summary>One request of the ERP as the queue keeps it; Copy() is what observers and the bridge see.</summary>
    public sealed class BridgeTask
    {
        public string id, requestId, operation, model, accessKey, cnpj, certificateSha256, protocol, reason, correction;
        public int sequence;
        public string issuedAt, expiresAt, createdAt, updatedAt, status, message, envelope;
        public IBridgeRequest Loaded;
        public CancellationTokenSource Cancellation;
        /// <summary>
        /// MemberwiseClone is shallow: the copy shares Loaded and Cancellation with the original.
        /// Strings are immutable, so changing a copy's string fields leaves the original unchanged.
        /// </summary>
        public BridgeTask Copy() { return (BridgeTask)MemberwiseClone(); }
    }

    /// <summary>A refusal of the bridge, answered with its HTTP status.</summary>
    public sealed class BridgeError : Exception
    {
        public BridgeError(string message, int status) : base(message) { Status = status; }
        public int Status { get; private set; }
    }

    /// <summary>A failure of a remote fiscal authority, classified by kind.</summary>
    public sealed class FiscalException : Exception
    {
        public FiscalException(string kind, string message) : base(message) { Kind = kind; }
        public string Kind { get; private set; }
        public string Status { get; set; }
    }

    public static class BridgeText
    {
        /// <summary>
        /// Exactly 64 hex digits, lowercase only; uppercase ids are refused.
        /// </summary>
        public static bool Sha(string id) { return id != null && Regex.IsMatch(id, "^[a-f0-9]{64}$", RegexOptions.CultureInvariant); }
    }
}
