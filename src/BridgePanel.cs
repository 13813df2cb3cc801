/*
 * A Windows Forms panel that pairs a local ERP through a short code, keeps the Windows A1
 * certificate used for signing, and lets the user approve, decline or interrupt the requests the
 * ERP queues. The constructor builds the layout first. It then opens the settings store, pairing
 * and queue, wires the queue's executor and callbacks to the selected certificate, and starts the
 * local server. If any of that setup fails, the related controls are disabled instead. The
 * selected certificate is shared state read by the queue callbacks and the server's status
 * callback, and its SHA-256 hash is saved in settings so LoadCertificate can find it again at the
 * next start. A five-second timer and the queue's Changed event both call Fill, which rebuilds the
 * list and then calls UpdateButtons.
 */
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace GarsaNix
{
    internal sealed class BridgePanel : UserControl
    {
        /// <summary>
        /// Stays null when opening the settings store fails; the checkbox handler and UpdateButtons
        /// test it before saving or enabling certificate selection.
        /// </summary>
        readonly BridgeStore store;
        readonly BridgePairing pairing;
        /// <summary>
        /// May stay null if setup throws before it is assigned; Fill, Current and Working all treat
        /// a null queue as having no tasks.
        /// </summary>
        readonly BridgeQueue queue;
        /// <summary>
        /// Set back to null when Start throws, so Dispose does not dispose it a second time.
        /// </summary>
        readonly BridgeServer server;
        /// <summary>
        /// Certificate used for every execution. Callbacks copy it into a local before testing it,
        /// so a test and its use see the same reference even if SelectCertificate replaces the
        /// field in between.
        /// </summary>
        X509Certificate2 selected;
        /// <summary>
        /// Raised while code sets auto.Checked, so the CheckedChanged handler neither asks for
        /// confirmation nor saves the value.
        /// </summary>
        bool loading;

        readonly Label code = new Label
        {
            AutoSize = true,
            Text = "—",
            Font = new Font("Segoe UI", 17, FontStyle.Bold),
            Margin = new Padding(12, 4, 0, 0),
        };
        readonly Label serverStatus = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            ForeColor = Color.DimGray,
        };
        readonly Label certificate = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            Text = "Nenhum A1 selecionado.",
        };
        readonly Label status = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            Text = "Selecione uma solicitação para ver os detalhes.",
        };
        readonly Button generate = new Button { Text = "Gerar código de conexão", AutoSize = true };
        readonly Button revoke = new Button { Text = "Revogar conexão", AutoSize = true };
        readonly Button select = new Button { Text = "Selecionar A1 do Windows", AutoSize = true };
        readonly Button approve = new Button { Text = "Executar em homologação", AutoSize = true, Enabled = false };
        readonly Button decline = new Button { Text = "Recusar", AutoSize = true, Enabled = false };
        readonly Button interrupt = new Button { Text = "Interromper espera", AutoSize = true, Enabled = false };
        readonly CheckBox auto = new CheckBox
        {
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            Text = "Executar automaticamente as solicitações do ERP conectado para este A1: assinar XMLs de teste e enviar os assinados com ele (somente homologação, sem validade fiscal).",
        };
        readonly ListView list = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            Dock = DockStyle.Fill,
            Height = 190,
        };
        /// <summary>
        /// Refreshes the list every 5000 ms by calling Fill, whether or not the queue raised
        /// Changed.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 5000 };
        /// <summary>
        /// Starts as a default instance, so handlers can read autoApprove and certificateSha256
        /// even when the store could not be read.
        /// </summary>
        BridgeSettings settings = new BridgeSettings();

        public BridgePanel()
        {
            Dock = DockStyle.Fill;
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20),
                ColumnCount = 1,
                RowCount = 11,
                AutoScroll = true,
            };
            Controls.Add(root);
            // Controls are added in order: title, instructions, code row, server status, signer
            // row, checkbox, list heading, list, action buttons, status and footer. Index 7 is
            // therefore the list, which takes all the remaining height while every other row sizes
            // to its content.
            for (int i = 0; i < 11; i++)
                root.RowStyles.Add(i == 7
                    ? new RowStyle(SizeType.Percent, 100)
                    : new RowStyle(SizeType.AutoSize));
            root.Controls.Add(new Label
            {
                AutoSize = true,
                Text = "Conexão direta com o ERP · homologação SC",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
            });
            root.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(760, 0),
                Margin = new Padding(0, 6, 0, 10),
                Text = "1. Gere o código e informe em Fiscal → Emissão e eventos → Configuração no ERP.  " +
                    "2. Selecione o A1 que assina os XMLs.  3. No ERP, use Enviar pelo conector. " +
                    "O retorno volta sozinho para a nota.",
            });
            var access = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            access.Controls.AddRange(new Control[] { generate, code, revoke });
            root.Controls.Add(access);
            root.Controls.Add(serverStatus);
            var signer = new FlowLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 10, 0, 0),
            };
            signer.Controls.AddRange(new Control[] { select, certificate });
            root.Controls.Add(signer);
            root.Controls.Add(auto);
            root.Controls.Add(new Label
            {
                AutoSize = true,
                Text = "Solicitações recebidas do ERP",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Margin = new Padding(0, 12, 0, 4),
            });
            list.Columns.Add("Recebida", 120);
            list.Columns.Add("Operação", 150);
            list.Columns.Add("Documento", 80);
            list.Columns.Add("Chave", 250);
            list.Columns.Add("Situação", 170);
            root.Controls.Add(list);
            var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            actions.Controls.AddRange(new Control[] { approve, decline, interrupt });
            root.Controls.Add(actions);
            root.Controls.Add(status);
            root.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(760, 0),
                ForeColor = Color.DimGray,
                Margin = new Padding(0, 12, 0, 0),
                Text = "Escuta somente 127.0.0.1:" + BridgeServer.Port + " enquanto este aplicativo estiver aberto e aceita apenas o endereço do ERP Ixdaria com o código de conexão. Minimizar mantém a conexão; fechar encerra. Cada solicitação é registrada no diário cifrado antes do envio e nunca é repetida automaticamente.",
            });

            // If anything in this block throws, the outer catch disables the code, revoke,
            // certificate and checkbox controls. Fields not reached yet stay null.
            try
            {
                store = BridgeStore.Default();
                settings = store.Get<BridgeSettings>("settings") ?? new BridgeSettings();
                pairing = new BridgePairing(store);
                // The executor reads selected once and fails with DiagnosticException when no A1
                // is chosen. Otherwise it dispatches on the runtime type of the loaded request.
                // Any type not matched earlier is cast to LoadedNfse, so an unknown type ends in
                // an InvalidCastException.
                queue = new BridgeQueue(sha => ExchangeJournal.Default().Recover(sha),
                    (loaded, token) =>
                    {
                        X509Certificate2 cert = selected;
                        if (cert == null)
                            throw new DiagnosticException("Selecione no conector o A1 da empresa.");
                        var request = loaded as LoadedRequest;
                        if (request != null)
                            return ExchangeCore.Execute(request, cert, ExchangeJournal.Default(), token);
                        var sign = loaded as LoadedSign;
                        if (sign != null)
                            return SignCore.Execute(sign, cert, token);
                        var inut = loaded as LoadedInut;
                        if (inut != null)
                            return InutCore.Execute(inut, cert, ExchangeJournal.Default(), token);
                        var econf = loaded as LoadedEconf;
                        if (econf != null)
                            return EconfCore.Execute(econf, cert, ExchangeJournal.Default(), token);
                        var menu = loaded as LoadedMenuFiscal;
                        if (menu != null)
                            return MenuFiscalCore.Execute(menu, cert, token);
                        return NfseCore.Execute((LoadedNfse)loaded, cert, ExchangeJournal.Default(), token);
                    }, null);
                // Both callbacks report on the currently selected certificate, or null when none
                // is chosen. SelectedCertificate returns the hash of its raw bytes; SelectedCnpj
                // returns the CNPJ read from it.
                queue.SelectedCertificate = () =>
                {
                    X509Certificate2 current = selected;
                    return current == null ? null : FiscalCore.Hash(current.RawData);
                };
                queue.SelectedCnpj = () =>
                {
                    X509Certificate2 current = selected;
                    return current == null ? null : FiscalRequests.CertificateCnpj(current);
                };
                // Reads the flag on each call, so toggling the checkbox takes effect without
                // recreating the queue.
                queue.AutoApprove = () => settings.autoApprove;
                // BeginInvoke posts the refresh to the UI thread. It is skipped before the handle
                // exists or after disposal, because BeginInvoke needs a live handle. Attention
                // fires only for awaiting tasks. For example, operation "cancel" with model "65"
                // produces "Cancelamento (NFC-e) aguardando confirmação no Conector Fiscal."
                queue.Changed += task =>
                {
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke((Action)(() =>
                        {
                            Fill();
                            Action<string> handler = Attention;
                            if (task.status == "awaiting" && handler != null)
                                handler(Capitalize(OperationName(task.operation)) + " (" +
                                    DocName(task.model) + ") aguardando confirmação no Conector Fiscal.");
                        }));
                };
                LoadCertificate();
                // Restoring the saved value under the loading guard keeps startup from showing the
                // auto-approve confirmation or writing settings back.
                loading = true;
                auto.Checked = settings.autoApprove;
                loading = false;
                // The third argument gives the server the selected certificate's hash, simple name
                // and expiry stamp, or null when none is chosen.
                server = new BridgeServer(pairing, queue,
                    () =>
                    {
                        X509Certificate2 current = selected;
                        return current == null
                            ? null
                            : new
                            {
                                sha256 = FiscalCore.Hash(current.RawData),
                                subject = current.GetNameInfo(X509NameType.SimpleName, false),
                                expiresAt = FiscalCore.Stamp(current.NotAfter),
                            };
                    });
                // A failed Start only disables pairing. The store, queue and certificate selection
                // stay usable.
                try
                {
                    server.Start();
                    serverStatus.Text = "Conector pronto para o ERP neste computador.";
                }
                catch (Exception)
                {
                    server.Dispose();
                    server = null;
                    serverStatus.Text = "A porta local " + BridgeServer.Port +
                        " está em uso por outro programa. A conexão direta está indisponível; use a aba Arquivo (manual).";
                    generate.Enabled = revoke.Enabled = false;
                }
            }
            catch (Exception)
            {
                serverStatus.Text = "Não foi possível abrir a configuração local da conexão direta. Use a aba Arquivo (manual) e preserve a pasta AppData\\Local\\Ixdaria\\Fiscal.";
                foreach (Control item in new Control[] { generate, revoke, select, auto })
                    item.Enabled = false;
            }

            // The displayed code is whatever Generate returns. These handlers are wired even after
            // a setup failure; the buttons are disabled in that case, so a null pairing is not
            // reached.
            generate.Click += delegate
            {
                code.Text = pairing.Generate();
                serverStatus.Text = "Código válido por 5 minutos para uma conexão. Conectar de novo substitui o acesso anterior.";
            };
            revoke.Click += delegate
            {
                pairing.Revoke();
                code.Text = "—";
                serverStatus.Text = "Acesso revogado. Os navegadores conectados precisarão de um novo código.";
            };
            select.Click += delegate { SelectCertificate(); };
            // Turning the option on requires a Yes, and the dialog defaults to No. Any other
            // answer reverts the box under the loading guard, so the handler does not run again.
            // Turning it off saves without asking. The in-memory flag changes before the save, so
            // the queue follows the new value even when the save fails.
            auto.CheckedChanged += delegate
            {
                if (loading || store == null)
                    return;
                if (auto.Checked && MessageBox.Show(this,
                        "Com esta opção, as solicitações do ERP conectado assinadas com o A1 selecionado serão transmitidas à SEFAZ em HOMOLOGAÇÃO sem nova confirmação neste computador.\n\nProdução continua bloqueada. Continuar?",
                        "Execução automática", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    loading = true;
                    auto.Checked = false;
                    loading = false;
                    return;
                }
                settings.autoApprove = auto.Checked;
                try
                {
                    store.Put("settings", settings);
                }
                catch (Exception)
                {
                    status.Text = "Não foi possível salvar a preferência neste computador.";
                }
            };
            list.SelectedIndexChanged += delegate { UpdateButtons(); };
            // The confirmation text depends on the task. Model "NFSe-PROD" is shown as production,
            // "NFSe" as restricted production, and any other model as homologation. For
            // "substitute", reason is shown as the justification and correction as the key of the
            // replacement NFC-e. The default button is No. A BridgeError refreshes the list, shows
            // its message, and returns before the second Fill.
            approve.Click += delegate
            {
                BridgeTask current = Current();
                if (current == null)
                    return;
                if (MessageBox.Show(this,
                        "Executar " + OperationName(current.operation) + " da " +
                        DocName(current.model) + " em " +
                        (current.model == "NFSe-PROD" ? "PRODUÇÃO — NFS-e COM VALOR FISCAL"
                         : current.model == "NFSe" ? "PRODUÇÃO RESTRITA (testes)" : "HOMOLOGAÇÃO") +
                        "?\n\nCNPJ: " + current.cnpj + "\nChave: " + current.accessKey +
                        (current.operation == "cancel" || current.operation == "inutilize" || current.operation == "substitute" ? "\nJustificativa: " + current.reason
                         : current.operation == "correct" ? "\nCorreção: " + current.correction : string.Empty) +
                        (current.operation == "substitute" ? "\nNFC-e substituta (contingência): " + current.correction : string.Empty) +
                        (current.operation == "econf-cancel" ? "\nProtocolo do EConf: " + current.protocol : string.Empty) +
                        (current.operation == "menufiscal" ? "\n\nO arquivo do Menu Fiscal é assinado com o e-CNPJ (A1) e volta ao ERP. Nada é transmitido."
                         : current.operation == "sign" ? "\n\nO XML é assinado com o A1 selecionado e volta ao ERP. Nada é transmitido à SEFAZ nesta etapa."
                         : "\n\nUma resposta perdida exige consulta antes de tentar novamente."),
                        "Confirmar operação fiscal de teste", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
                try
                {
                    queue.Approve(current.id);
                }
                catch (BridgeError error)
                {
                    Fill();
                    status.Text = error.Message;
                    return;
                }
                Fill();
            };
            // Same pattern as approve but without a confirmation dialog; only BridgeError is
            // caught and shown.
            decline.Click += delegate
            {
                BridgeTask current = Current();
                if (current == null)
                    return;
                try
                {
                    queue.Decline(current.id);
                }
                catch (BridgeError error)
                {
                    Fill();
                    status.Text = error.Message;
                    return;
                }
                Fill();
            };
            // The status text is set even when no task is selected, in which case nothing is sent
            // to the queue.
            interrupt.Click += delegate
            {
                BridgeTask current = Current();
                if (current != null)
                    queue.Interrupt(current.id);
                status.Text = "Interrupção solicitada. Se a transmissão já começou, a SEFAZ pode ter recebido a operação: consulte a chave no ERP.";
            };
            // Starts polling and fills the list once immediately, so it is not empty for the first
            // five seconds.
            timer.Tick += delegate { Fill(); };
            timer.Start();
            Fill();
        }

        /// <summary>
        /// Raised on the UI thread from the Changed handler, with a message for a task that awaits
        /// confirmation.
        /// </summary>
        public event Action<string> Attention;

        /// <summary>
        /// False when the queue was never created. It is used to block changing the certificate
        /// while the queue is busy.
        /// </summary>
        public bool Working
        {
            get { return queue != null && queue.Busy; }
        }

        /// <summary>
        /// Any value not listed, including "correct", maps to "carta de correção".
        /// </summary>
        static string OperationName(string operation)
        {
            return operation == "authorize" ? "autorização"
                : operation == "query" ? "consulta"
                : operation == "cancel" ? "cancelamento"
                : operation == "emit" ? "emissão"
                : operation == "sign" ? "assinatura do XML de teste"
                : operation == "inutilize" ? "inutilização de numeração"
                : operation == "substitute" ? "cancelamento por substituição"
                : operation == "econf" ? "conciliação financeira (EConf)"
                : operation == "econf-cancel" ? "cancelamento da conciliação financeira"
                : operation == "menufiscal" ? "assinatura de arquivo do Menu Fiscal"
                : "carta de correção";
        }

        /// <summary>
        /// "55" maps to NF-e and "65" to NFC-e; anything else, including "NFSe" and "NFSe-PROD",
        /// maps to NFS-e.
        /// </summary>
        static string DocName(string model)
        {
            return model == "55" ? "NF-e" : model == "65" ? "NFC-e" : "NFS-e";
        }

        /// <summary>
        /// Uppercases only the first character, for example "consulta" to "Consulta". An empty
        /// string is returned unchanged.
        /// </summary>
        static string Capitalize(string s)
        {
            return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Any status not listed falls through to "Vencida sem envio".
        /// </summary>
        static string Situation(string status)
        {
            return status == "awaiting" ? "Aguardando confirmação"
                : status == "running" ? "Em execução"
                : status == "completed" ? "Retorno disponível ao ERP"
                : status == "failed" ? "Não concluída"
                : status == "declined" ? "Recusada" : "Vencida sem envio";
        }

        /// <summary>
        /// Returns a task only when the queue exists and exactly one row is selected; each row's
        /// Tag holds the task id.
        /// </summary>
        BridgeTask Current()
        {
            return queue == null || list.SelectedItems.Count != 1
                ? null : queue.Get((string)list.SelectedItems[0].Tag);
        }

        /// <summary>
        /// Remembers the selected task id, rebuilds every row from queue.List(), and reselects the
        /// row with that id, so the selection survives the refresh. createdAt must parse under the
        /// invariant culture and is shown in local time. BeginUpdate and EndUpdate keep the list
        /// from redrawing once per row.
        /// </summary>
        void Fill()
        {
            if (queue == null)
                return;
            string selectedId = list.SelectedItems.Count == 1
                ? (string)list.SelectedItems[0].Tag : null;
            BridgeTask[] tasks = queue.List();
            list.BeginUpdate();
            list.Items.Clear();
            foreach (BridgeTask task in tasks)
            {
                var item = new ListViewItem(new[]
                {
                    DateTime.Parse(task.createdAt, System.Globalization.CultureInfo.InvariantCulture)
                        .ToLocalTime().ToString("dd/MM HH:mm:ss"),
                    OperationName(task.operation), DocName(task.model), task.accessKey,
                    Situation(task.status),
                });
                if (task.status == "awaiting")
                    item.BackColor = Color.FromArgb(255, 244, 214);
                item.Tag = task.id;
                list.Items.Add(item);
                if (task.id == selectedId)
                    item.Selected = true;
            }
            // Items are added in the same order as tasks, so tasks[0] describes Items[0]. With
            // nothing selected, an awaiting first task is selected so its details show at once.
            if (selectedId == null && list.Items.Count > 0 && tasks[0].status == "awaiting")
                list.Items[0].Selected = true;
            list.EndUpdate();
            UpdateButtons();
        }

        /// <summary>
        /// Approve and decline are enabled only for an awaiting task, and interrupt only for a
        /// running one. The status line is rewritten only when a task is selected, for example
        /// "CONSULTA · Em execução" followed by the task message on the next line.
        /// </summary>
        void UpdateButtons()
        {
            BridgeTask current = Current();
            approve.Enabled = decline.Enabled = current != null && current.status == "awaiting";
            interrupt.Enabled = current != null && current.status == "running";
            select.Enabled = store != null && !Working;
            if (current != null)
                status.Text = OperationName(current.operation).ToUpperInvariant() + " · " +
                    Situation(current.status) + "\r\n" + current.message;
        }

        /// <summary>
        /// With no saved hash, the method returns before Describe, so the label keeps its default
        /// text. Otherwise it takes the first certificate in CurrentUser\My that has a private key
        /// and a matching hash. It copies that certificate and disposes each enumerated one. Store
        /// errors are ignored and produce the "not found" text.
        /// </summary>
        void LoadCertificate()
        {
            if (string.IsNullOrEmpty(settings.certificateSha256))
                return;
            try
            {
                using (var stores = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    stores.Open(OpenFlags.OpenExistingOnly);
                    foreach (X509Certificate2 item in stores.Certificates)
                    {
                        if (selected == null && item.HasPrivateKey && FiscalCore.Hash(item.RawData) == settings.certificateSha256)
                            selected = new X509Certificate2(item);
                        item.Dispose();
                    }
                }
            }
            catch (Exception) { }
            Describe();
            if (selected == null)
                certificate.Text = "O A1 selecionado anteriormente não foi encontrado em Pessoal > Certificados deste usuário. Selecione novamente.";
        }

        /// <summary>
        /// Shows the simple name, the expiry as dd/MM/yyyy, and the SHA-256 hash on a second line,
        /// or the no-selection text.
        /// </summary>
        void Describe()
        {
            X509Certificate2 item = selected;
            certificate.Text = item == null ? "Nenhum A1 selecionado." :
                item.GetNameInfo(X509NameType.SimpleName, false) + " · vence " +
                item.NotAfter.ToString("dd/MM/yyyy") + "\nSHA-256: " + FiscalCore.Hash(item.RawData);
        }

        /// <summary>
        /// Does nothing while the queue is busy. Only certificates with a private key are offered;
        /// the rest are disposed at once. On a single choice, the chosen certificate is copied into
        /// selected before the previous one is disposed, and every offered one is disposed
        /// afterwards. A failed save lands in the catch after selected has already changed.
        /// </summary>
        void SelectCertificate()
        {
            if (Working)
                return;
            try
            {
                using (var stores = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    stores.Open(OpenFlags.OpenExistingOnly);
                    var source = new X509Certificate2Collection();
                    foreach (X509Certificate2 item in stores.Certificates)
                    {
                        if (item.HasPrivateKey)
                            source.Add(item);
                        else
                            item.Dispose();
                    }
                    X509Certificate2Collection chosen = X509Certificate2UI.SelectFromCollection(source,
                        "A1 da empresa", "Escolha o e-CNPJ A1 que assina os XMLs no ERP. A chave não será exportada.",
                        X509SelectionFlag.SingleSelection, Handle);
                    if (chosen.Count == 1)
                    {
                        X509Certificate2 previous = selected;
                        selected = new X509Certificate2(chosen[0]);
                        if (previous != null)
                            previous.Dispose();
                        settings.certificateSha256 = FiscalCore.Hash(selected.RawData);
                        store.Put("settings", settings);
                        Describe();
                    }
                    foreach (X509Certificate2 item in source)
                        item.Dispose();
                }
            }
            catch (Exception)
            {
                MessageBox.Show(this, "Não foi possível abrir ou salvar o certificado pessoal deste usuário do Windows.");
            }
            Fill();
        }

        /// <summary>
        /// Stops the timer and releases the server and the held certificate copy along with the
        /// control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                if (server != null)
                    server.Dispose();
                if (selected != null)
                    selected.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
