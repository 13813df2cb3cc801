/*
 * Keeps a per-user, DPAPI-encrypted record of each fiscal exchange in one directory, so a finished
 * exchange can be recovered and an unfinished one is not silently repeated. Reserve or Begin
 * creates a '.sent' marker before transmission, and a second Begin for the same key fails. Store
 * or Complete later adds a '.response' file holding the envelope and the raw reply, which Recover,
 * FindEvent and FindExisting read back. A '.sent' file without a '.response' file makes Recover
 * refuse instead of returning null. Every file is encrypted with the same fixed entropy under the
 * current Windows user's scope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace GarsaNix {
public sealed class ExchangeJournal {
    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect; the two must match, or existing journal
    /// files can no longer be decrypted.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarsaNix.Exchange.v1");
    readonly string directory;
    /// <summary>
    /// Creates the directory up front, so later FileStream and File.Move calls don't fail on a
    /// missing folder.
    /// </summary>
    public ExchangeJournal(string path) { directory = path; Directory.CreateDirectory(directory); }
    public static ExchangeJournal Default() { return new ExchangeJournal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixdaria", "Fiscal", "Exchange")); }
    string FilePath(string key, string suffix) {
        // Only 64 lowercase hex characters are accepted, so a key cannot carry path separators or
        // '..' and every file stays inside the journal directory.
        if (!Regex.IsMatch(key, "^[a-f0-9]{64}$")) throw new DiagnosticException("Identificador de diário inválido.");
        return Path.Combine(directory, key + suffix);
    }
    static byte[] Protect(string value) {
        // The throwing UTF8Encoding rejects strings with unpaired surrogates instead of writing
        // replacement characters. CurrentUser scope ties decryption to this Windows account.
        return ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
    }
    Dictionary<string, string> Read(string key) {
        string response = FilePath(key, ".response");
        // No reply has been recorded yet, and null tells callers there is nothing to recover.
        if (!File.Exists(response)) return null;
        // The size is checked before the file is read and decrypted, capping it at 16 MiB
        // (16,777,216 bytes), the same limit given to the serializer below.
        if (new FileInfo(response).Length > 16777216) throw new DiagnosticException("Diário local excede o limite.");
        byte[] protectedData = File.ReadAllBytes(response);
        // Unprotect throws when the file was written by another Windows user or with other
        // entropy, and that exception is not converted here.
        string json = new UTF8Encoding(false, true).GetString(ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser));
        var serializer = new JavaScriptSerializer { MaxJsonLength = 16777216 };
        return serializer.Deserialize<Dictionary<string, string>>(json);
    }
    public string Recover(string key) {
        var values = Read(key);
        if (values != null) {
            if (!values.ContainsKey("envelope")) throw new DiagnosticException("Registro local inválido. Consulte a chave no ERP.");
            return values["envelope"];
        }
        // A '.sent' marker without a '.response' file means an attempt began but its outcome was
        // never stored. The method throws here rather than returning null, so the caller does not
        // treat the request as new.
        if (File.Exists(FilePath(key, ".sent"))) throw new DiagnosticException("Esta solicitação já teve uma tentativa. O retorno não está disponível: solicite uma consulta da chave no ERP. O conector não repetirá a transmissão.");
        return null;
    }
    public void Begin(string key, string content) {
        byte[] protectedData = Protect(content);
        // FileMode.CreateNew throws IOException when '.sent' already exists, so a key can be
        // reserved only once. WriteThrough and Flush(true) push the bytes to disk before the call
        // returns.
        using (var stream = new FileStream(FilePath(key, ".sent"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
            stream.Write(protectedData, 0, protectedData.Length);
            stream.Flush(true);
        }
    }
    public void Complete(string key, string response, string originalResponseXml = "") {
        Write(FilePath(key, ".response"), ExchangeCore.Serialize(new { envelope = response, originalResponseXml = originalResponseXml }));
    }
    void Write(string final, string content) {
        // A random GUID in the temporary name keeps concurrent writers to the same final path from
        // sharing a temporary file.
        string temporary = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
        byte[] protectedData = Protect(content);
        try {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                stream.Write(protectedData, 0, protectedData.Length);
                stream.Flush(true);
            }
            // File.Move throws if the final file already exists, so each response, result or
            // marker is written once, and the final name appears only after the content is
            // complete. On any failure the finally block removes the leftover temporary file.
            File.Move(temporary, final);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    // Keys that are not request hashes (an EConf "chave:operação:sequência") are named by their SHA-256.
    static string Name(string key) { return Regex.IsMatch(key, "^[a-f0-9]{64}$") ? key : FiscalCore.Hash(new UTF8Encoding(false).GetBytes(key)); }
    /// <summary>
    /// Reserve, Store and StoreNetworkError key the journal by the request's Sha256, which FilePath
    /// requires to be 64 lowercase hex characters.
    /// </summary>
    internal void Reserve(IBridgeRequest loaded, PreparedExchange prepared) { Begin(loaded.Sha256, prepared.SoapXml); }
    public void Store(IBridgeRequest loaded, string envelope, string response) { Complete(loaded.Sha256, envelope, response); }
    /// <summary>
    /// Writes a '.unanswered' file holding only a UTC stamp, which marks an attempt that ended
    /// without a reply.
    /// </summary>
    public void StoreNetworkError(IBridgeRequest loaded) { Write(FilePath(loaded.Sha256, ".unanswered"), FiscalCore.Stamp(DateTime.UtcNow)); }
    // The event as it was sent with the journalled response (the payload of the stored envelope).
    public string FindEvent(string key) { var serializer = new JavaScriptSerializer { MaxJsonLength = 16777216 }; return serializer.Deserialize<ExchangePayload>(Encoding.UTF8.GetString(Convert.FromBase64String(serializer.Deserialize<ExchangeEnvelope>(Read(key)["envelope"]).payload))).eventXml; }
    /// <summary>
    /// An empty originalResponseXml (the default Complete stores) is reported as null, and so is a
    /// missing record.
    /// </summary>
    public string FindExisting(string key) { var values = Read(key); string response; return values != null && values.TryGetValue("originalResponseXml", out response) && response != string.Empty ? response : null; }
    public static void Validate(string response, LoadedRequest loaded, X509Certificate2 cert) {
        // A parse failure of any type becomes a DiagnosticException that tells the user to query
        // the access key in the ERP first.
        try { ExchangeCore.Xml(response, ExchangeCore.MaximumResponseBytes); }
        catch { throw new DiagnosticException("Retorno guardado no diário é inválido. Consulte a chave " + loaded.Request.accessKey + " no ERP antes de repetir."); }
    }
    /// <summary>
    /// The file name is derived from the response text through Name and carries the current UTC
    /// tick count, so each resend gets its own '.resent' file.
    /// </summary>
    public void ResendCached(string response) { Write(FilePath(Name(response), "." + DateTime.UtcNow.Ticks + ".resent"), FiscalCore.Stamp(DateTime.UtcNow)); }
    /// <summary>
    /// Unlike Reserve, this method and the two below accept keys of any shape: Name passes a 64-hex
    /// key through and hashes anything else.
    /// </summary>
    public bool Exists(string key) { return File.Exists(FilePath(Name(key), ".sent")); }
    public void BeginAttempt(string key, string accessKey, string endpoint, string action, string soapXml) { Begin(Name(key), soapXml); }
    /// <summary>
    /// Records the outcome of an attempt in a '.result' file; like every Write, it fails if a
    /// result for this key already exists.
    /// </summary>
    public void RecordResult(string key, string accessKey, string transport, bool success, string response) { Write(FilePath(Name(key), ".result"), ExchangeCore.Serialize(new { accessKey = accessKey, transport = transport, success = success, response = response })); }
}
}
