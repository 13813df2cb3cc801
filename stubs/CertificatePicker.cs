// Stand-in for System.Security.Cryptography.X509Certificates.X509Certificate2UI, which Mono
// does not implement. Compiled into the program only when it is not built for Windows.
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace GarsaNix
{
    internal static class X509Certificate2UI
    {
        /// <summary>
        /// selectionFlag and hwndParent are ignored here and at most one certificate can be picked,
        /// unlike the Windows dialog, which lets several be chosen when
        /// X509SelectionFlag.MultiSelection is passed.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, System.IntPtr hwndParent)
        {
            var chosen = new X509Certificate2Collection();
            using (var dialog = new Form { Text = title, ClientSize = new Size(560, 300), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
            {
                var list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };
                list.Columns.Add("Certificado", 360); list.Columns.Add("Válido até", 140);
                foreach (X509Certificate2 c in certificates) list.Items.Add(new ListViewItem(new[] { c.GetNameInfo(X509NameType.SimpleName, false), c.NotAfter.ToString("dd/MM/yyyy") }) { Tag = c });
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
                buttons.Controls.AddRange(new Control[] { cancel, ok });
                dialog.Controls.Add(list); dialog.Controls.Add(buttons); dialog.Controls.Add(new Label { Text = message, Dock = DockStyle.Top, AutoSize = true });
                dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                list.DoubleClick += delegate { dialog.DialogResult = DialogResult.OK; };
                if (list.Items.Count > 0) list.Items[0].Selected = true;
                if (dialog.ShowDialog() == DialogResult.OK && list.SelectedItems.Count == 1) chosen.Add((X509Certificate2)list.SelectedItems[0].Tag);
            }
            return chosen;
        }
    }
}
