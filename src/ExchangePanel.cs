/*
 * Provides the Windows Forms screen that walks a user through one NF-e/NFC-e exchange: open an ERP
 * request file, pick a personal certificate with a private key, confirm, run the exchange and save
 * the signed reply for import. Open loads and displays the request and asks the journal for a
 * stored reply, so a finished request can be saved again without sending. Send requires a loaded
 * request, a selected certificate and the ticked confirmation, then awaits ExchangeCore.Execute
 * with a cancellable token. The envelope field holds the reply to save, and SetBusy keeps the
 * buttons consistent with it while an exchange runs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GarsaNix {
internal sealed class ExchangePanel : UserControl {
    readonly Button open = new Button { Text = "1. Abrir solicitação do ERP", AutoSize = true };
    readonly Button select = new Button { Text = "2. Selecionar A1 do Windows", AutoSize = true };
    readonly Button send = new Button { Text = "3. Executar em homologação", AutoSize = true };
    readonly Button save = new Button { Text = "4. Salvar resposta para o ERP", AutoSize = true, Enabled = false };
    readonly Button cancel = new Button { Text = "Interromper espera", AutoSize = true, Enabled = false };
    /// <summary>
    /// Read-only pane that shows the introductory text and, after Open, the request details to
    /// review.
    /// </summary>
    readonly TextBox review = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.White };
    readonly Label certificate = new Label { AutoSize = true, MaximumSize = new Size(710, 0), Text = "Nenhum A1 selecionado." };
    /// <summary>
    /// Open and every certificate change untick this box, so the consent always refers to the
    /// current request and certificate.
    /// </summary>
    readonly CheckBox confirm = new CheckBox { AutoSize = true, MaximumSize = new Size(710, 0), Text = "Revisei CNPJ, chave, modelo e operação. Autorizo esta única tentativa no ambiente de homologação da SEFAZ (sem validade fiscal)." };
    readonly Label status = new Label { AutoSize = true, MaximumSize = new Size(710, 0), Text = "Exporte uma tarefa no módulo Fiscal do ERP. Após executar, importe o arquivo de resposta no mesmo ERP." };
    /// <summary>
    /// Owned copy of the chosen certificate, disposed when it is replaced or when the panel is
    /// disposed.
    /// </summary>
    X509Certificate2 selected;
    LoadedRequest loaded;
    /// <summary>
    /// Reply JSON ready to save. It stays null until it is recovered from the journal or returned
    /// by Send, and it decides whether Save is enabled.
    /// </summary>
    string envelope;
    /// <summary>
    /// Source of the token passed to Execute; it is replaced on each Send and disposed with the
    /// panel.
    /// </summary>
    CancellationTokenSource cancellation;
    public ExchangePanel() {
        Dock = DockStyle.Fill;
        // Eight rows: the title and action buttons size to content, the review box in row 2 takes
        // all remaining height, and the five rows below size to content. Controls fill the cells
        // in the order they are added.
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 8 };
        Controls.Add(body);
        for (int i = 0; i < 2; i++) body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        for (int i = 3; i < 8; i++) body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.Controls.Add(new Label { AutoSize = true, Text = "NF-e 55 / NFC-e 65 · Santa Catarina · homologação", Font = new Font("Segoe UI", 16, FontStyle.Bold) });
        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        actions.Controls.AddRange(new Control[] { open, select });
        body.Controls.Add(actions);
        body.Controls.Add(review);
        body.Controls.Add(certificate);
        body.Controls.Add(confirm);
        var final = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        final.Controls.AddRange(new Control[] { send, cancel, save });
        body.Controls.Add(final);
        body.Controls.Add(status);
        body.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(710, 0), Text = "O diário local é cifrado para este usuário do Windows e preservado ao desinstalar. Reabra uma solicitação concluída para recuperar a resposta; tarefas já tentadas não são reenviadas. Não apague o diário para repetir uma operação.", ForeColor = Color.DimGray, Margin = new Padding(0, 12, 0, 0) });
        review.Text = "Operações disponíveis: autorização, consulta por chave, cancelamento e carta de correção (somente NF-e 55).\r\n\r\nEste piloto não emite documentos em produção. A resposta só define o resultado fiscal depois de ser validada pelo ERP.\r\n\r\nO certificado A1 deve estar instalado em Pessoal > Certificados do usuário atual. A chave privada permanece no Windows. O diagnóstico da outra aba ajuda a conferir a cadeia ICP-Brasil antes de transmitir.";
        open.Click += (s,e)=>Open(); select.Click += (s,e)=>SelectCertificate(); save.Click += (s,e)=>Save(); send.Click += (s,e)=>Send();
        // Cancelling only signals the token. The status text warns that a request already
        // transmitted may have reached the server.
        cancel.Click += (s,e)=>{if(cancellation!=null)cancellation.Cancel(); cancel.Enabled=false; status.Text="Interrupção solicitada. Se a tentativa já começou, a operação pode ter sido recebida pela SEFAZ. Aguarde o arquivo de retorno e consulte a chave no ERP.";};
    }
    /// <summary>
    /// True while Send runs; other code can read it, but only SetBusy sets it.
    /// </summary>
    public bool Working { get; private set; }
    static string OperationName(string operation) {
        // Any operation other than the three named ones is shown as a correction letter.
        return operation == "authorize" ? "autorização" : operation == "query" ? "consulta por chave" : operation == "cancel" ? "cancelamento" : "carta de correção";
    }
    void SetBusy(bool busy) {
        Working = busy;
        open.Enabled=select.Enabled=send.Enabled=confirm.Enabled=!busy;
        // Save is enabled only when the panel is idle and a reply exists, so after Send the button
        // shows whether a reply came back.
        cancel.Enabled=busy; save.Enabled=!busy && envelope!=null;
    }
    void Open() {
        using (var dialog = new OpenFileDialog { Filter = "Solicitação fiscal (*.json)|*.json", CheckFileExists = true, Multiselect = false }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // State is cleared before loading, so a rejected file leaves no earlier request or
            // reply usable with Send or Save.
            loaded = null; envelope = null; confirm.Checked = false; save.Enabled = false;
            try {
                // The size comes from file metadata, so an oversized file is refused before its
                // bytes are read.
                if (new FileInfo(dialog.FileName).Length > ExchangeCore.MaximumRequestBytes) throw new DiagnosticException("Arquivo acima do limite de 1 MB.");
                loaded = ExchangeCore.Load(File.ReadAllBytes(dialog.FileName), DateTime.UtcNow, false);
                envelope = null;
                confirm.Checked = false;
                save.Enabled = false;
                ExchangeRequest r = loaded.Request;
                // Builds the review summary. The last part shows protocol and reason for a
                // cancellation, sequence and text for a correction, and nothing for other
                // operations.
                review.Text = "Operação: " + OperationName(r.operation).ToUpperInvariant() + "\r\nModelo: " + (r.model=="55"?"NF-e 55":"NFC-e 65") + "\r\nAmbiente: HOMOLOGAÇÃO / SC — SEM VALIDADE FISCAL\r\nCNPJ: " + r.cnpj + "\r\nChave: " + r.accessKey + "\r\nSolicitação: " + r.id + "\r\nCriada: " + r.issuedAt + "\r\nExpira: " + r.expiresAt + "\r\nCertificado SHA-256: " + r.certificateSha256 + "\r\n\r\n" + (r.operation=="cancel"?"Protocolo: "+r.protocol+"\r\nJUSTIFICATIVA: "+r.reason:r.operation=="correct"?"Sequência: "+r.sequence+"\r\nCORREÇÃO: "+r.correction:string.Empty);
                status.Text = "Solicitação carregada. Confira todos os dados antes de executar.";
                // The journal is keyed by loaded.Sha256. Recover returns a stored reply, returns
                // null when nothing was sent, or throws when an attempt exists without a reply,
                // and that message goes to the status label through the first catch.
                string recovered = ExchangeJournal.Default().Recover(loaded.Sha256);
                if (recovered != null) { envelope = recovered; save.Enabled = true; status.Text = "Esta solicitação já foi concluída neste computador. A resposta guardada foi recuperada; salve e importe no ERP. Nenhuma nova transmissão foi feita."; }
            } catch (DiagnosticException error) { status.Text = error.Message; }
            catch { status.Text = "Não foi possível abrir a solicitação ou recuperar o diário. Confira o arquivo e as permissões deste usuário. Não repita uma transmissão incerta."; }
        }
    }
    void SelectCertificate() {
        try {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser)) {
                store.Open(OpenFlags.OpenExistingOnly);
                var valid = new X509Certificate2Collection();
                // Only certificates with a private key are offered; the rest are disposed at once.
                foreach (X509Certificate2 c in store.Certificates) if (c.HasPrivateKey) valid.Add(c); else c.Dispose();
                X509Certificate2Collection selection = X509Certificate2UI.SelectFromCollection(valid, "A1 que assinou o XML", "Escolha o mesmo e-CNPJ A1 utilizado no ERP. A chave não será exportada.", X509SelectionFlag.SingleSelection, Handle);
                // The choice is copied into a new X509Certificate2 because every certificate in
                // the valid collection is disposed right after. The label shows the subject name,
                // the expiry date and the hash computed by FiscalCore.Hash.
                if (selection.Count == 1) { if (selected != null) selected.Dispose(); selected = new X509Certificate2(selection[0]); certificate.Text = selected.GetNameInfo(X509NameType.SimpleName, false) + " · vence " + selected.NotAfter.ToString("dd/MM/yyyy") + "\nSHA-256: " + FiscalCore.Hash(selected.RawData); confirm.Checked = false; }
                foreach (X509Certificate2 c in valid) c.Dispose();
            }
        } catch { MessageBox.Show(this, "Não foi possível abrir os certificados pessoais deste usuário do Windows."); }
    }
    /// <summary>
    /// A click handler, so every exception is caught inside; one escaping an async void method
    /// would be raised on the UI thread.
    /// </summary>
    async void Send() {
        if (loaded == null) { status.Text = "Abra uma solicitação do ERP antes de executar."; return; }
        if (selected == null) { status.Text = "Selecione o A1 que assinou o XML no ERP."; return; }
        if (!confirm.Checked) { status.Text = "Revise os dados e marque a autorização desta única tentativa."; return; }
        // The previous source is disposed only here, once the last run has finished, because the
        // buttons stay disabled while busy.
        if (cancellation != null) cancellation.Dispose();
        // envelope is cleared before the attempt, so a reply from an earlier run cannot be saved
        // as this run's result.
        cancellation = new CancellationTokenSource(); envelope = null; SetBusy(true);
        status.Text = "Validando assinatura, cadeia e revogação antes de uma única tentativa em homologação...";
        // UnstoredResponseException still carries an envelope, which is kept so Save can write it;
        // its message replaces the status text.
        try { envelope = await ExchangeCore.Execute(loaded, selected, ExchangeJournal.Default(), cancellation.Token); status.Text = "Retorno assinado disponível. Salve a resposta e importe no ERP."; }
        catch (UnstoredResponseException error) { envelope = error.Envelope; status.Text = error.Message; }
        catch (DiagnosticException error) { status.Text = error.Message; }
        catch (OperationCanceledException) { status.Text = "Interrompida antes da transmissão. Nenhuma resposta foi registrada."; }
        catch { status.Text = "Falha inesperada. Consulte a chave no ERP antes de repetir uma transmissão incerta."; }
        finally { SetBusy(false); }
    }
    void Save() {
        if (envelope == null) return;
        // The suggested file name embeds the request id. loaded is set whenever envelope is
        // non-null, because both come from Open or a later Send.
        using (var dialog = new SaveFileDialog { Filter = "Resposta fiscal (*.json)|*.json", FileName = "resposta-fiscal-" + loaded.Request.id + ".json", OverwritePrompt = true }) {
            // Written as UTF-8 without a byte order mark.
            if (dialog.ShowDialog(this) == DialogResult.OK) try { File.WriteAllText(dialog.FileName, envelope, new UTF8Encoding(false)); status.Text = "Resposta salva. Importe este arquivo em Fiscal no ERP; confira o resultado antes de qualquer nova ação."; } catch { MessageBox.Show(this, "Não foi possível salvar. Escolha uma pasta com permissão de escrita."); }
        }
    }
    /// <summary>
    /// Disposes the owned certificate copy and the token source together with the control.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { if (selected!=null) selected.Dispose(); if(cancellation!=null)cancellation.Dispose(); } base.Dispose(disposing); }
}
}
