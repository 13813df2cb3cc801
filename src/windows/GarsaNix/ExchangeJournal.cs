using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace GarsaNix {
public sealed class ExchangeJournal {
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarsaNix.Exchange.v1");
    readonly string directory;
    public ExchangeJournal(string path) { directory = path; Directory.CreateDirectory(directory); }
    public static ExchangeJournal Default() { return new ExchangeJournal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixdaria", "Fiscal", "Exchange")); }
    string FilePath(string key, string suffix) {
        if (!Regex.IsMatch(key, "^[a-f0-9]{64}$")) throw new DiagnosticException("Identificador de diário inválido.");
        return Path.Combine(directory, key + suffix);
    }
    static byte[] Protect(string value) {
        return ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
    }
    public string Recover(string key) {
        string response = FilePath(key, ".response");
        if (File.Exists(response)) {
            if (new FileInfo(response).Length > 16777216) throw new DiagnosticException("Diário local excede o limite.");
            byte[] protectedData = File.ReadAllBytes(response);
            string json = new UTF8Encoding(false, true).GetString(ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser));
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16777216 };
            var values = serializer.Deserialize<Dictionary<string, string>>(json);
            if (!values.ContainsKey("envelope")) throw new DiagnosticException("Registro local inválido. Consulte a chave no ERP.");
            return values["envelope"];
        }
        if (File.Exists(FilePath(key, ".sent"))) throw new DiagnosticException("Esta solicitação já teve uma tentativa. O retorno não está disponível: solicite uma consulta da chave no ERP. O conector não repetirá a transmissão.");
        return null;
    }
    public void Begin(string key, string content) {
        byte[] protectedData = Protect(content);
        using (var stream = new FileStream(FilePath(key, ".sent"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
            stream.Write(protectedData, 0, protectedData.Length);
            stream.Flush(true);
        }
    }
    public void Complete(string key, string response, string originalResponseXml = "") {
        string final = FilePath(key, ".response");
        string temporary = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
        byte[] protectedData = Protect(ExchangeCore.Serialize(new { envelope = response, originalResponseXml = originalResponseXml }));
        try {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                stream.Write(protectedData, 0, protectedData.Length);
                stream.Flush(true);
            }
            File.Move(temporary, final);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
}
