/*
 * Holds fiscal requests in memory, keyed by the request's Sha256 value, and moves each one through
 * awaiting, running, completed, failed, declined or expired. Submit parses the bytes and answers
 * from the recover journal lookup when that yields a result; otherwise the task waits unless
 * auto-approval applies. Approve, or auto-approval, calls Begin under the gate lock and then Run,
 * which executes on the thread pool and writes the outcome back under the same lock. All task
 * state is read and written under gate, and callers and Changed observers only ever receive
 * copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GarsaNix
{
    /// <summary>
    /// Local fiscal job queue. The ERP and the signer share nothing but
    /// signed request bytes and the returned authorization envelope. After the
    /// journal commits the authorization state a later recovery is pure local
    /// query recovery: the fiscal authority is never asked to transmit again.
    /// </summary>
    public sealed class BridgeQueue
    {
        /// <summary>
        /// Upper bound on stored tasks: Submit evicts one finished task to make room, and throws a
        /// 429 BridgeError when every stored task is running or awaiting.
        /// </summary>
        public const int MaximumTasks = 100;

        /// <summary>
        /// Looks up a committed envelope by request hash. Null means nothing is committed; a
        /// DiagnosticException means the journal could not be read, which both Submit and Run turn
        /// into a failed task.
        /// </summary>
        private readonly Func<string, string> recover;
        /// <summary>
        /// Performs the actual operation for a loaded request; it is called only from Run, and only
        /// after a fresh journal lookup found nothing.
        /// </summary>
        private readonly Func<IBridgeRequest, CancellationToken, Task<string>> execute;

        /// <summary>
        /// Guards the dictionary and every field of every task in it; Raise copies under it, and
        /// Run holds it only while writing the final result.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Ordinal keys, so ids differing only in letter case are separate entries.
        /// </summary>
        private readonly Dictionary<string, BridgeTask> tasks = new Dictionary<string, BridgeTask>(StringComparer.Ordinal);
        private readonly SemaphoreSlim single = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Host-supplied selectors are read on each Matches call, so changing the chosen
        /// certificate or CNPJ affects the next approval without rebuilding the queue.
        /// </summary>
        public Func<string> SelectedCertificate = () => null;
        public Func<string> SelectedCnpj = () => null;
        /// <summary>
        /// Within the queue, only Submit reads this; it decides both the awaiting message and
        /// whether the task starts at once.
        /// </summary>
        public Func<bool> AutoApprove = () => false;

        public BridgeQueue(Func<string, string> recover, Func<IBridgeRequest, CancellationToken, Task<string>> execute, Func<DateTime> clock = null)
        {
            this.recover = recover;
            this.execute = execute;
            // Without a supplied clock the queue uses UTC now; the clock drives every timestamp
            // and the expiry check.
            this.clock = clock ?? (() => DateTime.UtcNow);
        }

        public event Action<BridgeTask> Changed;

        private static string Stamp(DateTime d)
        {
            return FiscalCore.Stamp(d);
        }

        /// <summary>
        /// Snapshots the task under gate and invokes observers outside the lock, so handler code
        /// never runs while gate is held and never sees later changes to the live object; any
        /// handler exception is swallowed.
        /// </summary>
        private void Raise(BridgeTask t)
        {
            var handler = Changed;
            if (handler != null)
            {
                BridgeTask copy;
                lock (gate) copy = t.Copy();
                try { handler(copy); }
                catch { /* observer never affects queue state */ }
            }
        }

        private readonly Func<DateTime> clock;

        /// <summary>
        /// expiresAt is parsed as UTC; for example, an expiry of 10:00Z counts as expired once the
        /// clock reads 10:00:01Z, and exact equality still counts as live.
        /// </summary>
        private bool Expired(BridgeTask t)
        {
            DateTime e = DateTime.Parse(t.expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            return e < clock().ToUniversalTime();
        }

        /// <summary>
        /// Expiry is applied lazily: only an awaiting task is changed, and only when it is read
        /// through Get, List, Submit or Approve.
        /// </summary>
        private void Refresh(BridgeTask t)
        {
            if (t.status == "awaiting" && Expired(t))
            {
                t.status = "expired";
                t.message = "Solicitação vencida sem transmissão. Crie uma nova solicitação no ERP.";
                t.updatedAt = Stamp(clock());
            }
        }

        /// <summary>
        /// Admits one canonical request. A committed journal is returned
        /// without user interaction; an uncommitted one waits for
        /// confirmation. Nothing about the bytes changes between admission
        /// and issuance.
        /// </summary>
        public BridgeTask Submit(byte[] bytes)
        {
            IBridgeRequest loaded;
            // This first parse, with the flag false, turns a malformed request into a 400 before
            // any lock is taken or any journal read happens.
            try { loaded = FiscalRequests.Load(bytes, clock(), false); }
            catch (DiagnosticException e) { throw new BridgeError(e.Message, 400); }

            BridgeTask task;
            bool approvedNow = false;
            lock (gate)
            {
                // Resubmitting the same bytes gives the same hash, so any task that is not
                // declined is returned unchanged after the expiry refresh; a declined task falls
                // through and is evaluated again as if it were new.
                if (tasks.TryGetValue(loaded.Sha256, out task))
                {
                    Refresh(task);
                    if (task.status != "declined") return task.Copy();
                }

                // Answering from the journal is pure recovery and needs no
                // interactive confirmation: the remote authority is never
                // contacted again. An unreadable journal is itself a
                // conclusive answer and marks the request as failed. The
                // full verification only runs when the journal holds nothing
                // for this request.
                string committed = null;
                string journalError = null;
                try { committed = recover(loaded.Sha256); }
                catch (DiagnosticException caught) { journalError = caught.Message; }
                if (committed == null && journalError == null)
                {
                    // The result is discarded: only a thrown DiagnosticException matters, and it
                    // aborts with a 400 before any task is stored or changed.
                    try { FiscalRequests.Load(bytes, clock(), true); }
                    catch (DiagnosticException e) { throw new BridgeError(e.Message, 400); }
                }

                if (task == null)
                {
                    // At capacity, the finished task with the smallest updatedAt, compared
                    // ordinally as a string, is dropped; if all stored tasks are running or
                    // awaiting, nothing is dropped and the caller gets 429.
                    if (tasks.Count >= MaximumTasks)
                    {
                        BridgeTask old = tasks.Values.Where(t => t.status != "running" && t.status != "awaiting")
                            .OrderBy(t => t.updatedAt, StringComparer.Ordinal).FirstOrDefault();
                        if (old == null) throw new BridgeError("Fila do conector cheia. Confirme ou recuse as solicitações pendentes.", 429);
                        tasks.Remove(old.id);
                    }
                    // A new task keeps the loaded request so that Run executes exactly what was
                    // admitted; its envelope starts empty rather than null.
                    BridgeTask fresh = new BridgeTask();
                    fresh.id = loaded.Sha256;
                    fresh.requestId = loaded.RequestId;
                    fresh.operation = loaded.Operation;
                    fresh.model = loaded.Model;
                    fresh.accessKey = loaded.Key;
                    fresh.cnpj = loaded.Cnpj;
                    fresh.certificateSha256 = loaded.CertificateSha256;
                    fresh.protocol = loaded.Protocol;
                    fresh.reason = loaded.Reason;
                    fresh.correction = loaded.Correction;
                    fresh.sequence = loaded.Sequence;
                    fresh.issuedAt = loaded.IssuedAt;
                    fresh.expiresAt = loaded.ExpiresAt;
                    fresh.createdAt = Stamp(clock());
                    fresh.envelope = string.Empty;
                    fresh.Loaded = loaded;
                    task = fresh;
                    tasks[task.id] = task;
                }

                // Reached both for a new task and for a declined one being evaluated again, so
                // status, message and updatedAt are overwritten while createdAt keeps its first
                // value.
                task.updatedAt = Stamp(clock());
                if (committed != null)
                {
                    task.status = "completed";
                    task.envelope = committed;
                    task.message = "Retorno recuperado do diário local. Nenhuma nova transmissão foi feita.";
                }
                else if (journalError != null)
                {
                    task.status = "failed";
                    task.message = journalError;
                }
                else
                {
                    task.status = "awaiting";
                    // Production NFS-e always asks for manual confirmation; with auto-approval on
                    // but the wrong certificate or company selected, the message tells the user
                    // what to select; otherwise it is a plain waiting note.
                    task.message = task.model == "NFSe-PROD"
                        ? "NFS-e de PRODUÇÃO (nota real): confira e confirme na janela do Conector Fiscal."
                        : (AutoApprove() && !Matches(task))
                            ? Mismatch(task) + " Depois confirme a operação."
                            : "Aguardando confirmação no Conector Fiscal.";
                    // Begin runs inside the lock, so the task is already running before anyone
                    // else can see it, and a concurrent Approve then gets 409 instead of starting
                    // a second run.
                    approvedNow = AutoApprove() && Matches(task) && task.model != "NFSe-PROD";
                    if (approvedNow) Begin(task);
                }
            }
            // Observers and Run are invoked after leaving gate; Run takes the lock again only when
            // it finishes.
            Raise(task);
            if (approvedNow) Run(task);
            // Returns a fresh copy; with auto-approval, the background run may already have moved
            // it past running.
            return Get(task.id);
        }

        /// <summary>
        /// A request that names a certificate hash must match the selected certificate exactly;
        /// otherwise both CNPJs must be 14 characters long and agree on their first eight, so two
        /// values differing only in the last six match, while a missing or shorter selection never
        /// does.
        /// </summary>
        private bool Matches(BridgeTask t)
        {
            if (!string.IsNullOrEmpty(t.certificateSha256)) return SelectedCertificate() == t.certificateSha256;
            string c = SelectedCnpj();
            return c != null && c.Length == 14 && t.cnpj != null && t.cnpj.Length == 14 && c.Substring(0, 8) == t.cnpj.Substring(0, 8);
        }

        private static string Mismatch(BridgeTask t)
        {
            return string.IsNullOrEmpty(t.certificateSha256) ? "Selecione no conector o A1 da empresa (CNPJ " + t.cnpj + ")." : "Selecione no conector o mesmo A1 que assinou o XML.";
        }

        /// <summary>
        /// The id is validated before the lock is taken; an unknown id yields null rather than an
        /// error.
        /// </summary>
        public BridgeTask Get(string id)
        {
            if (!BridgeText.Sha(id)) throw new BridgeError("Identificação inválida.", 400);
            lock (gate)
            {
                BridgeTask task;
                if (!tasks.TryGetValue(id, out task)) return null;
                Refresh(task);
                return task.Copy();
            }
        }

        public BridgeTask[] List()
        {
            lock (gate)
            {
                // Refreshes every entry, then sorts newest first by the ordinal order of
                // createdAt.
                foreach (BridgeTask task in tasks.Values) Refresh(task);
                return tasks.Values.OrderByDescending(t => t.createdAt, StringComparer.Ordinal)
                    .Select(t => t.Copy()).ToArray();
            }
        }

        /// <summary>
        /// True while any task is between Begin and the locked write at the end of Run.
        /// </summary>
        public bool Busy
        {
            get { lock (gate) return tasks.Values.Any(t => t.status == "running"); }
        }

        /// <summary>
        /// Refresh comes before the status check so an expired request cannot be approved; the
        /// certificate match is checked again because the selection may have changed since
        /// admission.
        /// </summary>
        public void Approve(string id)
        {
            BridgeTask task;
            lock (gate)
            {
                if (!tasks.TryGetValue(id, out task)) throw new BridgeError("Solicitação não encontrada.", 404);
                Refresh(task);
                if (task.status != "awaiting") throw new BridgeError("Esta solicitação não aguarda confirmação.", 409);
                if (!Matches(task)) throw new BridgeError(Mismatch(task), 409);
                Begin(task);
            }
            Raise(task);
            Run(task);
        }

        /// <summary>
        /// Only awaiting tasks can be declined; a declined task stays stored and is evaluated again
        /// if the same bytes are submitted.
        /// </summary>
        public void Decline(string id)
        {
            BridgeTask task;
            lock (gate)
            {
                if (!tasks.TryGetValue(id, out task)) throw new BridgeError("Solicitação não encontrada.", 404);
                if (task.status != "awaiting") throw new BridgeError("Somente solicitações aguardando confirmação podem ser recusadas.", 409);
                task.status = "declined";
                task.message = "Recusada no Conector Fiscal. Nenhuma transmissão foi feita.";
                task.updatedAt = Stamp(clock());
            }
            Raise(task);
        }

        /// <summary>
        /// Cancels the token handed to execute; for any other status, or for an unknown id, it does
        /// nothing and reports nothing.
        /// </summary>
        public void Interrupt(string id)
        {
            lock (gate)
            {
                BridgeTask task;
                if (tasks.TryGetValue(id, out task) && task.status == "running" && task.Cancellation != null)
                    task.Cancellation.Cancel();
            }
        }

        /// <summary>
        /// The caller must hold gate. A new token source is created for each run, so Interrupt
        /// reaches only the current execution.
        /// </summary>
        private void Begin(BridgeTask t)
        {
            t.status = "running";
            t.message = t.operation == "sign"
                ? "Assinando o XML de teste com o A1 selecionado. Nada é transmitido nesta etapa."
                : t.operation == "menufiscal"
                    ? "Assinando o arquivo do Menu Fiscal com o e-CNPJ (A1). Nada é transmitido."
                    : t.model == "NFSe-PROD"
                        ? "Validando o A1, a cadeia e a revogação antes de uma única tentativa em PRODUÇÃO (NFS-e real)."
                        : "Validando assinatura, cadeia e revogação antes de uma única tentativa em homologação.";
            t.updatedAt = Stamp(clock());
            t.Cancellation = new CancellationTokenSource();
        }

        /// <summary>
        /// Fire-and-forget on the thread pool: every outcome, including unexpected exceptions, ends
        /// in one locked write of status, message and envelope, followed by Raise.
        /// </summary>
        private void Run(BridgeTask t)
        {
            Task.Run(async () =>
            {
                string message;
                string status;
                string envelope = null;
                try
                {
                    string recovered = null;
                    // The journal is checked again right before executing, so a result committed
                    // after admission is returned instead of transmitting; an unreadable journal
                    // becomes a FiscalException and fails the task.
                    try { recovered = recover(t.id); }
                    catch (DiagnosticException caught) { throw new FiscalException("journal.unreadable", caught.Message); }
                    if (recovered != null)
                    {
                        envelope = recovered;
                        status = "completed";
                        message = "Retorno recuperado do diário local. Nenhuma nova transmissão foi feita.";
                    }
                    else
                    {
                        // Reached only when the journal had nothing; this token is the one
                        // Interrupt cancels.
                        envelope = await execute(t.Loaded, t.Cancellation.Token).ConfigureAwait(false);
                        status = "completed";
                        message = t.model == "NFSe-PROD" ? "NFS-e transmitida em PRODUÇÃO recebeu retorno válido. Guarde o número da nota no ERP."
                            : t.operation == "authorize" ? "Lote transmitido e recibo assinado recebido. Consulte o protocolo antes de autorizar o XML."
                            : t.operation != "sign" && t.operation != "menufiscal" ? "Resposta autenticada, assinada e validada recebida."
                            : "Assinatura gerada localmente com o A1 selecionado. Nada foi transmitido.";
                    }
                }
                catch (FiscalException e)
                {
                    status = "failed";
                    // Known failure kinds get fixed user messages, and remote.rejected puts the
                    // status and " - " before the message when a status is present; any other
                    // kind, including journal.unreadable, shows the exception's own message.
                    message = e.Kind == "remote.rejected" ? (string.IsNullOrEmpty(e.Status) ? "" : e.Status + " - ") + e.Message
                        : e.Kind == "remote.declined" ? "Consumo indevido rejeitado (" + e.Status + "): " + e.Message
                        : e.Kind == "authority.unauthorized" ? "A prefeitura recusou o certificado ou a conexão. Confirme o gerador de teste e o endereço do ambiente."
                        : e.Kind == "authority.tls" ? "A prefeitura usa uma cadeia de certificados diferente da configurada."
                        : e.Kind == "certificate.selection" || e.Kind == "certificate.absent" || e.Kind == "certificate.brittle" || e.Kind == "certificate.private"
                            ? "Este computador não encontrou o certificado A1 no Repositório Pessoal. Confirme a senha e tente novamente."
                        : e.Message;
                }
                catch (DiagnosticException e)
                {
                    status = "failed";
                    envelope = null;
                    message = e.Message;
                }
                catch (Exception)
                {
                    status = "failed";
                    message = "Falha inesperada ao transmitir. A consulta confirmou que não houve retorno utilizável.";
                }
                // On every failure path the envelope is still null, because it is assigned only
                // after recover or execute returns; View shows that as an empty string.
                lock (gate)
                {
                    t.status = status;
                    t.message = message;
                    t.envelope = envelope;
                    t.updatedAt = Stamp(clock());
                }
                Raise(t);
            });
        }
    }
}
