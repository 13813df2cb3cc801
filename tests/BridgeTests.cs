/*
 * Exercises pairing end to end. Each test starts a BridgeServer over a BridgePairing in its own
 * temporary folder and talks to it with hand-written HTTP/1.1 requests over TCP. The tests pair
 * with a generated code and read status with the returned token. They then build a new
 * BridgePairing on the same folder to show the device id, token and origin survive a restart, and
 * check the status codes for a wrong code, missing or revoked tokens and a foreign Host or Origin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace GarsaNix.Tests
{
    public class BridgeTests
    {
        const string Origin = "https://erp.cliente.example";

        /// <summary>
        /// A new GUID on each call gives each pairing its own store folder, so tests do not share
        /// saved state.
        /// </summary>
        static string Folder() { return Path.Combine(Path.GetTempPath(), "garsanix-tests", Guid.NewGuid().ToString("N")); }
        static BridgePairing Pairing(string folder = null) { return new BridgePairing(new BridgeStore(folder ?? Folder())); }

        // One raw HTTP/1.1 exchange with the bridge, as a browser sends it; returns the status and the JSON body.
        static Tuple<int, Dictionary<string, object>> Call(BridgeServer server, string method, string path, string token = null, string body = null, string origin = Origin, string host = null)
        {
            // Connects to ActualPort rather than the 0 passed to the constructor.
            using (var client = new TcpClient("127.0.0.1", server.ActualPort))
            {
                var data = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
                // Host defaults to the loopback address with the actual port; Content-Length
                // counts UTF-8 bytes, not characters.
                var head = method + " " + path + " HTTP/1.1\r\nHost: " + (host ?? "127.0.0.1:" + server.ActualPort) + "\r\nOrigin: " + origin + "\r\n"
                    + (token == null ? "" : "Authorization: Bearer " + token + "\r\n")
                    + (body == null ? "" : "Content-Type: application/json\r\nContent-Length: " + data.Length + "\r\n") + "\r\n";
                var stream = client.GetStream();
                var bytes = Encoding.ASCII.GetBytes(head); stream.Write(bytes, 0, bytes.Length); stream.Write(data, 0, data.Length);
                // ReadToEnd returns only once the server closes the connection.
                var answer = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                // The body starts after the first blank line, and the status is the second
                // space-separated token of the status line, as 200 in HTTP/1.1 200 OK.
                var text = answer.Substring(answer.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
                return Tuple.Create(int.Parse(answer.Split(' ')[1]), text.Length == 0 ? null : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text));
            }
        }

        static string Pair(BridgeServer server, BridgePairing pairing)
        {
            // Generate issues a fresh code just before it is posted, so the code is still inside
            // its five minutes.
            var paired = Call(server, "POST", "/v1/pair", body: "{\"code\":\"" + pairing.Generate() + "\"}");
            Assert.Equal(200, paired.Item1);
            return (string)paired.Item2["token"];
        }

        [Fact]
        public void PairedErpReadsStatusWithItsToken()
        {
            var folder = Folder();
            var pairing = Pairing(folder);
            string token;
            // The queue callbacks return empty results, because only pairing and status are
            // exercised; the empty array gives the server no built-in origins.
            using (var server = new BridgeServer(pairing, new BridgeQueue(sha => null, (r, t) => Task.FromResult("")), () => null, 0, new string[0]))
            {
                server.Start();
                token = Pair(server, pairing);
                var status = Call(server, "GET", "/v1/status", token);
                Assert.Equal(200, status.Item1);
                Assert.Equal(pairing.DeviceId, (string)status.Item2["deviceId"]);
            }
            // A new BridgePairing on the same folder reads back the saved identity and origin.
            var restarted = Pairing(folder);
            Assert.Equal(pairing.DeviceId, restarted.DeviceId);
            Assert.True(restarted.Authorize("Bearer " + token) && restarted.Trusts(Origin));
        }

        [Fact]
        public void PairingFromBuiltInOriginSurvivesRestart()
        {
            var folder = Folder();
            var pairing = Pairing(folder);
            string token;
            // This is the same flow with the ERP origin in the server's built-in list; the token
            // is still saved and accepted after a restart.
            using (var server = new BridgeServer(pairing, new BridgeQueue(sha => null, (r, t) => Task.FromResult("")), () => null, 0, new[] { Origin }))
            {
                server.Start();
                token = Pair(server, pairing);
            }
            Assert.True(Pairing(folder).Authorize("Bearer " + token));
        }

        [Fact]
        public void RefusesWrongCodeMissingOrRevokedTokenAndForeignHostOrOrigin()
        {
            var pairing = Pairing();
            using (var server = new BridgeServer(pairing, new BridgeQueue(sha => null, (r, t) => Task.FromResult("")), () => null, 0, new string[0]))
            {
                server.Start();
                pairing.Generate();
                // A code different from the generated one gets 403.
                Assert.Equal(403, Call(server, "POST", "/v1/pair", body: "{\"code\":\"00000000\"}").Item1);
                var token = Pair(server, pairing);
                // No Authorization header gives 401, while a valid token sent with a foreign Host
                // or Origin gives 403.
                Assert.Equal(401, Call(server, "GET", "/v1/status").Item1);
                Assert.Equal(403, Call(server, "GET", "/v1/status", token, host: "erp.cliente.example").Item1);
                Assert.Equal(403, Call(server, "GET", "/v1/status", token, origin: "https://outro.example").Item1);
                pairing.Revoke();
                // After Revoke the same token is refused.
                Assert.Equal(403, Call(server, "GET", "/v1/status", token).Item1);
            }
        }
    }
}
