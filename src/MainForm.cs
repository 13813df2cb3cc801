/*
 * A Windows Forms window with three tabs: an ERP bridge panel, a manual file panel, and a
 * diagnostic tab. On the diagnostic tab the user enters a CNPJ, picks a Current User certificate
 * that has a private key, ticks an authorization box, and runs FiscalCore.Check with a 45-second
 * limit. The result is shown as text and can be saved as JSON. Minimizing hides the window to the
 * tray. A bridge Attention event brings it back, and closing is refused while any of the three
 * workflows is busy.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
namespace GarsaNix {
 internal sealed class MainForm : Form {
  readonly TextBox document, output;
  readonly Label certificate;
  readonly Button select, run, save, cancel;
  readonly CheckBox confirm;
  readonly ExchangePanel exchange;
  readonly BridgePanel bridge;
  readonly NotifyIcon tray;
  /// <summary>
  /// Owned by the form: it is disposed when another certificate replaces it or when the form closes
  /// while idle.
  /// </summary>
  X509Certificate2 selected;
  /// <summary>
  /// Stays null until a check completes. It is cleared whenever the CNPJ text changes or a new
  /// certificate is chosen, which also disables saving.
  /// </summary>
  Report report;
  CancellationTokenSource cancellation;
  bool working;
  public MainForm() {
   // A CNPJ has 14 digits, so MaxLength 14 allows digits only, with no punctuation.
   document = new TextBox { Width=240, MaxLength=14, AccessibleName="CNPJ da empresa" };
   certificate = new Label { AutoSize=true, MaximumSize=new Size(680,0), Text="Nenhum certificado selecionado." };
   output = new TextBox { Multiline=true, ReadOnly=true, ScrollBars=ScrollBars.Vertical, Dock=DockStyle.Fill, BackColor=System.Drawing.Color.White };
   select = new Button { Text="Selecionar A1 do Windows", AutoSize=true };
   run = new Button { Text="Consultar homologação", AutoSize=true };
   save = new Button { Text="Salvar relatório JSON", AutoSize=true, Enabled=false };
   cancel = new Button { Text="Cancelar consulta", AutoSize=true, Enabled=false };
   confirm = new CheckBox { AutoSize=true, MaximumSize=new Size(680,0), Text="Autorizo consultar o certificado e o status da SEFAZ/SVRS em homologação. Nenhuma nota será enviada." };
   exchange = new ExchangePanel();
   bridge = new BridgePanel();
   var direct = new TabPage("Conexão com o ERP");
   // The ERP tab is added to the TabControl first, so it is the tab selected at startup.
   direct.Controls.Add(bridge);
   tray = new NotifyIcon { Icon=SystemIcons.Application, Text="Ixdaria · Conector Fiscal", Visible=true };
   Text="Ixdaria · Conector Fiscal (homologação)"; ClientSize=new Size(850,760); MinimumSize=new Size(780,700);
   Font=new System.Drawing.Font("Segoe UI",10f); BackColor=System.Drawing.Color.FromArgb(244,247,248); AutoScaleMode=AutoScaleMode.Dpi;
   var layout=new TableLayoutPanel { Dock=DockStyle.Fill, Padding=new Padding(24), ColumnCount=1, RowCount=9 };
   var tabs=new TabControl { Dock=DockStyle.Fill };
   var manual=new TabPage("Arquivo (manual)"); manual.Controls.Add(exchange);
   var diagnostic=new TabPage("Diagnóstico da conexão"); diagnostic.Controls.Add(layout);
   tabs.TabPages.Add(direct); tabs.TabPages.Add(manual); tabs.TabPages.Add(diagnostic); Controls.Add(tabs);
   // Nine controls are added below: eight auto-sized rows and a final percent row so the output
   // box takes the remaining height.
   for (int i=0;i<8;i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
   layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
   tray.DoubleClick += delegate { Restore(); };
   // Minimizing removes the window from the screen. After that, only a tray double-click or a
   // bridge Attention event calls Restore.
   Resize += delegate { if (WindowState==FormWindowState.Minimized) { Hide(); tray.ShowBalloonTip(3000,"Conector Fiscal","A conexão com o ERP continua ativa. Clique duas vezes no ícone para abrir.",ToolTipIcon.Info); } };
   FormClosed += delegate { tray.Dispose(); };
   // A bridge message switches to the ERP tab and brings the window forward, even from the tray.
   bridge.Attention += message => { tabs.SelectedTab=direct; Restore(); tray.ShowBalloonTip(5000,"Conector Fiscal",message,ToolTipIcon.Info); };
   layout.Controls.Add(new Label { Text="Conexão fiscal · Santa Catarina", Font=new System.Drawing.Font("Segoe UI",19f,FontStyle.Bold), AutoSize=true });
   layout.Controls.Add(new Label { AutoSize=true, MaximumSize=new Size(700,0), Text="Piloto 0.8.1 · diagnóstico de conexão · ambiente de testes\nUse um A1 instalado em Pessoal > Certificados do usuário atual. Este aplicativo não importa PFX, não pede a senha e não exporta a chave privada. Se necessário, use o assistente de certificados do Windows antes de continuar.", Margin=new Padding(0,8,0,16) });
   layout.Controls.Add(new Label { Text="CNPJ da empresa (somente números)", AutoSize=true });
   layout.Controls.Add(document);
   layout.Controls.Add(select);
   layout.Controls.Add(certificate);
   layout.Controls.Add(confirm);
   var actions=new FlowLayoutPanel { AutoSize=true, Dock=DockStyle.Fill }; actions.Controls.AddRange(new Control[]{run,cancel,save}); layout.Controls.Add(actions);
   layout.Controls.Add(output);
   output.Text="O diagnóstico verifica o certificado e consulta somente a disponibilidade do serviço.\r\n\r\nNão comprova credenciamento, não autoriza vendas e não altera notas. A consulta de revogação usa a política online do Windows, incluindo respostas válidas em cache.\r\n\r\nA chave fica sob proteção do Windows. A SEFAZ recebe o certificado público na autenticação TLS. O relatório contém somente dados públicos do diagnóstico e não é enviado automaticamente ao ERP.";
   select.Click += delegate { SelectCertificate(); };
   // Any edit to the CNPJ invalidates the last report, so a saved JSON file cannot name a
   // different CNPJ than the box shows.
   document.TextChanged += delegate { ResetReport(); };
   run.Click += async delegate {
    // Without the authorization tick, nothing is created or queried.
    if (!confirm.Checked) { output.Text="Marque a autorização para consultar o certificado e o status da SEFAZ/SVRS em homologação."; return; }
    try {
     if (cancellation!=null) cancellation.Dispose();
     // The previous run's source is disposed before it is replaced. The new source also cancels
     // itself after 45 seconds, in addition to the cancel button.
     cancellation=new CancellationTokenSource(TimeSpan.FromSeconds(45)); SetBusy(true); output.Text="Consultando a SEFAZ/SVRS em homologação...";
     // The selected certificate is evaluated first, and that result is passed to Check together
     // with the raw CNPJ text.
     report=await FiscalCore.Check(document.Text,HomologationCertificateValidator.Evaluate(selected),cancellation.Token);
     output.Text=Describe(report);
    } catch (OperationCanceledException) { output.Text="Consulta cancelada. Nenhuma resposta foi registrada como confirmação de nota."; }
    finally { SetBusy(false); }
   };
   // The button disables itself after one request. SetBusy re-enables it on the next run.
   cancel.Click += delegate { if (cancellation!=null) cancellation.Cancel(); cancel.Enabled=false; output.Text="Cancelamento solicitado. A verificação nativa de cadeia pode levar alguns segundos para terminar."; };
   save.Click += delegate { Save(); };
   // Closing is refused while this tab, the file panel or the bridge is working, and only this
   // tab's check is asked to cancel. The certificate is disposed only when the close actually
   // proceeds.
   FormClosing += (s,e) => { if (working || exchange.Working || bridge.Working) { e.Cancel=true; if (cancellation!=null) cancellation.Cancel(); output.Text="Aguarde o encerramento da consulta antes de fechar."; } else if (selected!=null) selected.Dispose(); };
  }
  /// <summary>
  /// Show must run first, because the Resize handler hid the window on minimize.
  /// </summary>
  void Restore(){ Show(); if(WindowState==FormWindowState.Minimized) WindowState=FormWindowState.Normal; Activate(); }
  /// <summary>
  /// Save is enabled only when idle and a report exists.
  /// </summary>
  void SetBusy(bool busy) { working=busy; run.Enabled=select.Enabled=confirm.Enabled=document.Enabled=!busy; cancel.Enabled=busy; save.Enabled=!busy && report!=null; }
  void ResetReport() { report=null; save.Enabled=false; }
  void SelectCertificate() {
   // OpenExistingOnly opens the Personal store without creating it. Certificates without a private
   // key are disposed immediately and never offered.
   try { using (var store=new X509Store(StoreName.My,StoreLocation.CurrentUser)) { store.Open(OpenFlags.OpenExistingOnly); var candidates=new X509Certificate2Collection(); foreach (var c in store.Certificates) { if (c.HasPrivateKey) candidates.Add(c); else c.Dispose(); }
    var chosen=X509Certificate2UI.SelectFromCollection(candidates,"Certificado A1 da empresa","Escolha o e-CNPJ A1 instalado neste usuário. A chave não será exportada.",X509SelectionFlag.SingleSelection,Handle);
    // A Count of 0 means the dialog was cancelled, and nothing changes. Otherwise the choice is
    // copied into a new instance so every candidate can be disposed. The authorization box is
    // unticked so the new certificate needs fresh consent.
    if (chosen.Count==1) { selected?.Dispose(); selected=new X509Certificate2(chosen[0]); certificate.Text=selected.GetNameInfo(X509NameType.SimpleName,false)+"\nVálido até "+selected.NotAfter.ToString("dd/MM/yyyy")+"\nSHA-256: "+FiscalCore.Hash(selected.RawData); confirm.Checked=false; ResetReport(); }
    foreach(var c in candidates) c.Dispose(); } }
   catch { MessageBox.Show(this,"Não foi possível abrir os certificados do usuário. Confira o repositório Pessoal do Windows."); }
  }
  /// <summary>
  /// A chain status of "valid" reads as checked by Windows and "inconclusive" as inconclusive. Any
  /// other value reads as failed. Issues are joined with commas, so an empty list prints an empty
  /// line.
  /// </summary>
  static string Describe(Report r) { var text="CNPJ: "+r.document+"\r\nCertificado: "+r.certificate.cnpj+"\r\nCadeia/revogação: "+(r.chain.status=="valid"?"conferidas pelo Windows":r.chain.status=="inconclusive"?"inconclusivas":"reprovadas")+"\r\n"+string.Join(", ",r.chain.issues)+"\r\n\r\n";
   // "response" shows cStat and xMotivo, and "network-error" shows only xMotivo. Every other
   // status is reported as blocked by certificate validation.
   if (r.serviceResult.status=="response") text+="SEFAZ "+r.serviceResult.cStat+": "+r.serviceResult.xMotivo; else if (r.serviceResult.status=="network-error") text+=r.serviceResult.xMotivo; else text+="Consulta bloqueada até corrigir a validação do certificado.";
   return text+"\r\n\r\nNenhuma nota foi transmitida ou autorizada. Salve o relatório e importe em Fiscal > Conexão SEFAZ no ERP. O resultado corresponde apenas a este diagnóstico.";
  }
  void Save() {
   // The file name embeds reportId, and UTF8Encoding(false) writes without a byte order mark. If
   // the write fails, the report is kept so the user can retry in another folder.
   if (report==null) return; using (var dialog=new SaveFileDialog { Filter="Relatório JSON (*.json)|*.json", FileName="diagnostico-sefaz-"+report.reportId+".json", OverwritePrompt=true }) if (dialog.ShowDialog(this)==DialogResult.OK) { try { File.WriteAllText(dialog.FileName,FiscalCore.Serialize(report),new UTF8Encoding(false)); } catch { MessageBox.Show(this,"Não foi possível salvar. Escolha uma pasta com permissão de escrita."); } } }
 }
}
