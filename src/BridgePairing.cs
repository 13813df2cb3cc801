/*
 * Keeps the pairing between the ERP and this computer. BridgeStore saves small values as JSON
 * files encrypted with Windows DPAPI for the current user. BridgePairing holds the device
 * identity, the bearer token, the trusted origin and a short-lived code: Generate issues the code,
 * and Pair spends it and writes a new token and origin to disk before changing memory. Revoke
 * clears the token and origin, and Authorize and Trusts answer from memory, all under one lock.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace GarsaNix
{
    public sealed class BridgeSettings { public bool autoApprove; public string certificateSha256; }
    /// <summary>
    /// A null token means not paired: Authorize refuses every header, and the constructor then
    /// skips loading the origin.
    /// </summary>
    public sealed class BridgeIdentity { public string token, deviceId; }

    /// <summary>Local settings of the connection, encrypted for this user as the exchange journal is.</summary>
    public sealed class BridgeStore
    {
        /// <summary>
        /// Extra DPAPI entropy: a file written with it unprotects only with the same bytes under
        /// the same Windows user.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarsaNix.Bridge.v1");
        readonly string directory;
        public BridgeStore(string path) { directory = path; Directory.CreateDirectory(directory); }
        public static BridgeStore Default() { return new BridgeStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixdaria", "Fiscal")); }
        string FilePath(string name) { return Path.Combine(directory, "bridge-" + name + ".dat"); }
        public T Get<T>(string name) where T : class
        {
            string path = FilePath(name);
            if (!File.Exists(path)) return null;
            // The strict decoder throws on invalid UTF-8 instead of substituting characters.
            string text = new UTF8Encoding(false, true).GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser));
            // Put(name, null) writes the JSON text null, which comes back here as null, as the
            // origin does after Revoke.
            return text == "null" ? null : new JavaScriptSerializer().Deserialize<T>(text);
        }
        public void Put(string name, object value)
        {
            // Writing to a uniquely named temporary file first means an interrupted write leaves
            // the previous file untouched; Replace or Move then puts the new file in its place.
            string path = FilePath(name), temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, ProtectedData.Protect(new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(value)), Entropy, DataProtectionScope.CurrentUser));
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }
    }

    /// <summary>
    /// Pairing of the ERP with this computer: a one-time code shown in the panel, valid 5 minutes,
    /// exchanged for a token. Pairing again replaces the previous access; Revoke ends it.
    /// </summary>
    public sealed class BridgePairing
    {
        readonly BridgeStore store;
        readonly object gate = new object();
        BridgeIdentity identity;
        string origin, code;
        DateTime codeExpires;

        public BridgePairing(BridgeStore store)
        {
            this.store = store;
            identity = store.Get<BridgeIdentity>("identity");
            origin = identity == null || identity.token == null ? null : store.Get<string>("origin");
            // On first run this creates a 16-byte device id (32 hex characters) with no token, and
            // saves it at once so later runs keep the same DeviceId.
            if (identity == null) { identity = new BridgeIdentity { deviceId = Random(16) }; store.Put("identity", identity); }
        }

        public string DeviceId { get { return identity.deviceId; } }

        static string Random(int bytes)
        {
            var data = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(data);
            // Lowercase hex, two characters per byte: Random(4) gives 8 characters and Random(32)
            // a 64-character token.
            return BitConverter.ToString(data).Replace("-", string.Empty).ToLowerInvariant();
        }

        public string Generate()
        {
            lock (gate)
            {
                // A new code replaces any earlier one and restarts the five-minute window.
                code = Random(4).ToUpperInvariant();
                codeExpires = DateTime.UtcNow.AddMinutes(5);
                return code;
            }
        }

        public BridgeIdentity Pair(string candidate, string trusted)
        {
            lock (gate)
            {
                // A wrong candidate throws but leaves the code valid until it expires; only a
                // successful match clears it below.
                if (code == null || DateTime.UtcNow > codeExpires || candidate != code)
                    throw new BridgeError("Código de conexão inválido, já usado ou vencido. Gere um novo código no Conector Fiscal.", 403);
                // The code is cleared before the writes, so it is spent even if a Put throws; the
                // fields in memory change only after both writes succeed.
                code = null;
                // The device id is carried into each replacement identity, so it stays the same
                // after the first run.
                var next = new BridgeIdentity { token = Random(32), deviceId = identity.deviceId };
                store.Put("origin", trusted);
                store.Put("identity", next);
                identity = next;
                origin = trusted;
                return next;
            }
        }

        public bool Authorize(string header)
        {
            lock (gate) return identity.token != null && header == "Bearer " + identity.token;
        }

        public bool Trusts(string candidate)
        {
            lock (gate) return origin != null && candidate == origin;
        }

        public void Revoke()
        {
            lock (gate)
            {
                code = null;
                // The device id is kept, but the token and origin are dropped on disk and in
                // memory, so the old bearer token and origin stop being accepted.
                var next = new BridgeIdentity { deviceId = identity.deviceId };
                store.Put("identity", next);
                store.Put("origin", null);
                identity = next;
                origin = null;
            }
        }
    }
}
