/*
 * Serves a small JSON HTTP API on the loopback interface that lets a browser page pair with this
 * machine, read its status, submit fiscal requests to the BridgeQueue and poll their results.
 * Start runs an accept thread that hands each connection to the thread pool, with at most eight
 * handled at once. Handle reads one request and checks the request line, Host, Origin, pairing
 * state, Authorization value and body in that order. It then dispatches by path and method and
 * writes a single JSON response before the connection closes, and Dispose stops the accept loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace GarsaNix
{
    /// <summary>
    /// Loopback-only bridge.
    ///
    /// HTTP/1.1 only, one request per connection, no chunked encoding and no
    /// TLS. The bound endpoint is always 127.0.0.1. Host and Origin are
    /// checked on every request, and every route except pairing requires a
    /// pairing token.
    /// </summary>
    public sealed class BridgeServer : IDisposable
    {
        public const int Port = 17844;
        public const string SiteOrigin = "https://sistema.distribuidora.example";
        public const string Version = "0.8.1";

        private readonly BridgePairing pairing;
        private readonly BridgeQueue queue;
        /// <summary>
        /// Produces the certificate summary, which is placed as-is in the status response.
        /// </summary>
        private readonly Func<object> certificate;
        private readonly TcpListener listener;
        /// <summary>
        /// Built-in origins are always accepted, count as paired, and are passed to Pair as null.
        /// </summary>
        private readonly HashSet<string> origins;
        /// <summary>
        /// Written by Dispose and read by the accept thread, hence volatile.
        /// </summary>
        private volatile bool running;
        private Thread thread;
        public BridgeServer(BridgePairing pairing, BridgeQueue queue, Func<object> certificate)
            : this(pairing, queue, certificate, Port, new[] { SiteOrigin }) { }

        /// <summary>
        /// Caps concurrent handlers at eight; a connection that arrives while all slots are busy is
        /// closed without any response.
        /// </summary>
        private readonly Semaphore slots = new Semaphore(8, 8);

        /// <summary>
        /// With port 0 the system picks a free port, which ActualPort then reports and the Host
        /// check compares against.
        /// </summary>
        internal BridgeServer(BridgePairing pairing, BridgeQueue queue, Func<object> certificate, int port, string[] allowedOrigins)
        {
            this.pairing = pairing;
            this.queue = queue;
            this.certificate = certificate;
            listener = new TcpListener(IPAddress.Loopback, port);
            origins = new HashSet<string>(allowedOrigins, StringComparer.Ordinal);
        }

        /// <summary>
        /// Accepts only an HTTPS origin of the exact form scheme://host[:port]
        /// with a lowercase ASCII hostname of at least two labels. Anything
        /// not in exactly this form is rejected.
        /// </summary>
        public static bool ValidOrigin(string o)
        {
            return o != null && o.Length <= 200 &&
                Regex.IsMatch(o, @"\Ahttps://[a-z0-9]([a-z0-9-]*[a-z0-9])?(\.[a-z0-9]([a-z0-9-]*[a-z0-9])?)+(:[0-9]{1,5})?\z");
        }

        public int ActualPort { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        private static JavaScriptSerializer Json()
        {
            // Creates a new serializer on each call, with an 8 MiB JSON limit and a nesting depth
            // of 12; request bodies are already capped at 5 MiB before they are deserialized.
            return new JavaScriptSerializer { MaxJsonLength = 8388608, RecursionLimit = 12 };
        }

        public void Start()
        {
            // Allows a backlog of eight pending connections.
            listener.Start(8);
            running = true;
            thread = new Thread(() =>
            {
                while (running)
                {
                    try
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        // A zero-timeout wait, so the accept loop never stalls on busy handlers.
                        if (!slots.WaitOne(0))
                        {
                            client.Close();
                            continue;
                        }

                        // The slot is released in finally, so a failing handler never leaks
                        // capacity; I/O and socket errors from clients that disappear are dropped.
                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            try { Handle(client); }
                            catch (IOException) { /* abandoned client; nothing to recover */ }
                            catch (SocketException) { }
                            finally
                            {
                                client.Close();
                                slots.Release();
                            }
                        });
                    }
                    catch (SocketException) { if (!running) break; }
                    catch (ObjectDisposedException) { break; }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Shapes what the browser sees: identifiers, status, message, envelope and timestamps, but
        /// not the CNPJ, certificate hash or other request fields held in the task.
        /// </summary>
        private static object View(BridgeTask t)
        {
            return t == null ? null : new
            {
                id = t.id,
                requestId = t.requestId,
                operation = t.operation,
                model = t.model,
                accessKey = t.accessKey,
                status = t.status,
                message = t.message,
                envelope = t.envelope ?? string.Empty,
                createdAt = t.createdAt,
                updatedAt = t.updatedAt
            };
        }

        private void Handle(TcpClient client)
        {
            // Fifteen-second timeouts bound how long a slow client can hold one of the eight
            // slots.
            client.ReceiveTimeout = 15000;
            client.SendTimeout = 15000;
            // origin stays null until the Host, Origin and pairing checks pass, so earlier errors
            // are sent without CORS headers and a page cannot read them.
            string origin = null;
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    string head = ReadHeaders(stream);
                    string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    // The request line must have exactly three space-separated parts, end in
                    // HTTP/1.1 and use one of three methods.
                    string[] request = lines[0].Split(' ');
                    if (request.Length != 3 || request[2] != "HTTP/1.1" || !new[] { "GET", "POST", "OPTIONS" }.Contains(request[0]))
                        throw new BridgeError("Requisição inválida.", 400);
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string line in lines.Skip(1))
                    {
                        if (line == string.Empty) continue;
                        int colon = line.IndexOf(':');
                        // A line with no colon or starting with one is rejected, as is any header
                        // name repeated in any letter case.
                        if (colon <= 0 || headers.ContainsKey(line.Substring(0, colon))) throw new BridgeError("Cabeçalho inválido.", 400);
                        headers.Add(line.Substring(0, colon), line.Substring(colon + 1).Trim());
                    }

                    string value;
                    if (!headers.TryGetValue("Host", out value) || value != "127.0.0.1:" + ActualPort) throw new BridgeError("Destino inválido.", 403);
                    if (!headers.TryGetValue("Origin", out value) || (!origins.Contains(value) && !ValidOrigin(value))) throw new BridgeError("Origem não autorizada.", 403);
                    string trustedOrigin = value;
                    // An origin counts as connected when it is one of the
                    // built-in origins or one the pairing trusts; the token
                    // checked below still decides whether a request is accepted.
                    bool paired = origins.Contains(value) || pairing.Trusts(value);
                    // Bodies are read by Content-Length only, so chunked transfer and 100-continue
                    // requests are refused outright.
                    if (headers.ContainsKey("Transfer-Encoding") || headers.ContainsKey("Expect")) throw new BridgeError("Formato HTTP não aceito.", 400);

                    string path = request[1];
                    // Query strings, fragments and percent-escapes are refused, so the path
                    // compared below is exactly the raw text sent.
                    if (!path.StartsWith("/v1/", StringComparison.Ordinal) || path.Length > 200 || path.Contains("%") || path.Contains("#") || path.Contains("?"))
                        throw new BridgeError("Rota inválida.", 404);
                    // An origin that is well-formed but not paired can reach only /v1/pair.
                    if (!paired && path != "/v1/pair") throw new BridgeError("Este endereço do sistema não está conectado a este computador. Conecte pelo código mostrado no Conector Fiscal.", 403);

                    origin = trustedOrigin;
                    // Preflight is answered before the Authorization check because browsers send
                    // preflights without credentials; the response still carries allow headers for
                    // the checked origin only.
                    if (request[0] == "OPTIONS")
                    {
                        Respond(stream, 204, origin, null);
                        return;
                    }

                    if (path != "/v1/pair")
                    {
                        // Pairing is the only route reachable without a valid Authorization value.
                        if (!headers.TryGetValue("Authorization", out value) || !pairing.Authorize(value))
                            throw new BridgeError("Conexão não autorizada. Conecte novamente pelo código do Conector Fiscal.", 401);
                    }

                    byte[] body = null;
                    if (request[0] == "POST")
                    {
                        int size;
                        // Content-Type must be exactly application/json, with no charset
                        // parameter; NumberStyles.None accepts only digits, so values such as
                        // "+10" or " 10" fail, and sizes from 2 bytes to 5 MiB pass.
                        if (!headers.TryGetValue("Content-Type", out value) || value != "application/json" ||
                            !headers.TryGetValue("Content-Length", out value) || !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out size) || size < 2 || size > 5242880)
                            throw new BridgeError("Conteúdo inválido ou maior que 5 MB.", 400);
                        body = new byte[size];
                        int read = 0;
                        // Loops because one Read may return fewer bytes than requested; a zero
                        // read means the client closed early.
                        while (read < size)
                        {
                            int next = stream.Read(body, read, size - read);
                            if (next == 0) throw new BridgeError("Conteúdo incompleto.", 400);
                            read += next;
                        }
                    }
                    else if (headers.TryGetValue("Content-Length", out value) && value != "0")
                    {
                        // GET and OPTIONS must not carry a body; only an absent Content-Length or
                        // the literal "0" passes.
                        throw new BridgeError("Consulta com conteúdo inválido.", 400);
                    }

                    object result;
                    if (path == "/v1/pair" && request[0] == "POST")
                    {
                        Dictionary<string, object> data;
                        // Strict UTF-8 decoding throws on invalid bytes, and that or any JSON
                        // error becomes a 400.
                        try { data = Json().Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(body)); }
                        catch { throw new BridgeError("Código inválido.", 400); }
                        // The object must hold exactly one key, code, with a string value.
                        if (data == null || data.Count != 1 || !data.ContainsKey("code") || !(data["code"] is string))
                            throw new BridgeError("Código inválido.", 400);
                        // Built-in origins pair with null; any other origin is handed to Pair
                        // along with the code.
                        BridgeIdentity identity = pairing.Pair((string)data["code"], origins.Contains(trustedOrigin) ? null : trustedOrigin);
                        result = new { token = identity.token, deviceId = identity.deviceId };
                    }
                    else if (path == "/v1/status" && request[0] == "GET")
                    {
                        result = new
                        {
                            deviceId = pairing.DeviceId,
                            version = Version,
                            mode = "homologation",
                            certificate = certificate(),
                            autoApprove = queue.AutoApprove()
                        };
                    }
                    else if (path == "/v1/exchanges" && request[0] == "POST")
                    {
                        // BridgeErrors from Submit, such as 400 for a bad request or 429 for a
                        // full queue, reach the catch below with their own status.
                        result = new { exchange = View(queue.Submit(body)) };
                    }
                    else if (request[0] == "GET" && path.StartsWith("/v1/exchanges/", StringComparison.Ordinal))
                    {
                        string id = path.Substring("/v1/exchanges/".Length);
                        if (!BridgeText.Sha(id)) throw new BridgeError("Identificação inválida.", 400);
                        // An unknown id still answers 200, with exchange set to null.
                        result = new { exchange = View(queue.Get(id)) };
                    }
                    else
                    {
                        // Any other combination of path and method, such as GET /v1/pair, gets a
                        // 404.
                        throw new BridgeError("Rota não encontrada.", 404);
                    }
                    Respond(stream, 200, origin, result);
                }
                catch (BridgeError error) { TryRespond(stream, error.Status, origin, new { message = error.Message }); }
                catch (Exception) { TryRespond(stream, 500, origin, new { message = "Não foi possível concluir. Consulte a chave no ERP antes de repetir uma transmissão." }); }
            }
        }

        /// <summary>
        /// Reads one complete header block (up to "\r\n\r\n"). Unlike a single
        /// Read call this never mistakes an early record for the whole request.
        /// </summary>
        private static string ReadHeaders(Stream stream)
        {
            // Reads one byte at a time so nothing past the blank line is consumed, and the body
            // read in Handle starts at its first byte. state keeps the last four bytes in an int,
            // so it equals 0x0D0A0D0A exactly when CR LF CR LF has just arrived. Non-ASCII or NUL
            // bytes, end of stream, or 8192 bytes without a terminator all give a 400.
            var buffer = new List<byte>();
            int state = 0;
            while (buffer.Count < 8192)
            {
                int current = stream.ReadByte();
                if (current < 0) throw new BridgeError("Cabeçalho incompleto.", 400);
                if (current > 127 || current == 0) throw new BridgeError("Cabeçalho inválido.", 400);
                buffer.Add((byte)current);
                state = ((state << 8) | current);
                if (state == 0x0D0A0D0A) return Encoding.ASCII.GetString(buffer.ToArray());
            }
            throw new BridgeError("Cabeçalho muito grande.", 400);
        }

        private static void TryRespond(Stream s, int status, string origin, object body)
        {
            try { Respond(s, status, origin, body); }
            catch (IOException) { /* The client vanished; there is no one to answer. */ }
            catch (ObjectDisposedException) { }
        }

        private static void Respond(Stream s, int status, string origin, object body)
        {
            // A null body yields an empty payload, as for the 204 preflight.
            byte[] data = body == null ? new byte[0] : new UTF8Encoding(false).GetBytes(Json().Serialize(body));
            // Every response closes the connection and forbids caching; the reason phrase is
            // always Result, whatever the status.
            string head = "HTTP/1.1 " + status + " Result\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + data.Length +
                "\r\nCache-Control: no-store\r\nConnection: close\r\nX-Content-Type-Options: nosniff\r\n";
            // CORS headers echo the single checked origin and are left out when it is unknown.
            if (origin != null)
            {
                head += "Access-Control-Allow-Origin: " + origin + "\r\nVary: Origin\r\nAccess-Control-Allow-Methods: GET, POST, OPTIONS\r\nAccess-Control-Allow-Headers: Authorization, Content-Type\r\nAccess-Control-Allow-Private-Network: true\r\n";
            }

            byte[] headBytes = Encoding.ASCII.GetBytes(head + "\r\n");
            s.Write(headBytes, 0, headBytes.Length);
            s.Write(data, 0, data.Length);
            s.Flush();
        }

        public void Dispose()
        {
            // Clearing running first lets the accept loop exit when Stop makes the blocked accept
            // throw; Join then waits at most one second.
            running = false;
            listener.Stop();
            if (thread != null) thread.Join(1000);
        }
    }
}
