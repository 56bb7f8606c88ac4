// Stand-in (stub) for the .NET Framework's X509Certificate2UI, which Mono does not implement.
// Compiled into softoken_signing only off Windows; on Windows the framework's own class is used.
// Only the member the program calls: SelectFromCollection, as a plain Windows Forms dialog.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        /// <summary>
        /// The framework class opens the Windows certificate selection dialog. This one shows a
        /// plain Windows Forms list with only subject, issuer and expiry columns.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            var form = new Form { Text = title, Width = 640, Height = 320, StartPosition = FormStartPosition.CenterScreen };
            var label = new Label { Text = message, Dock = DockStyle.Top, Height = 24 };
            var list = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, Dock = DockStyle.Fill,
                MultiSelect = selectionFlag == X509SelectionFlag.MultiSelection };
            list.Columns.Add("Subject", 260);
            list.Columns.Add("Issuer", 220);
            list.Columns.Add("Valid until", 120);
            foreach (X509Certificate2 cert in certificates)
                list.Items.Add(new ListViewItem(new[] { cert.Subject, cert.Issuer, cert.NotAfter.ToString("dd/MM/yyyy") }) { Tag = cert });
            if (list.Items.Count > 0)
                list.Items[0].Selected = true;

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            form.Controls.Add(list);
            form.Controls.Add(label);
            form.Controls.Add(buttons);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            form.KeyPreview = true;
            form.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) form.DialogResult = DialogResult.OK;
                else if (e.KeyCode == Keys.Escape) form.DialogResult = DialogResult.Cancel;
            };

            var selected = new X509Certificate2Collection();
            using (form)
            {
                if (form.ShowDialog() == DialogResult.OK)
                    foreach (ListViewItem item in list.SelectedItems)
                        selected.Add((X509Certificate2)item.Tag);
            }
            return selected;
        }
    }
}
