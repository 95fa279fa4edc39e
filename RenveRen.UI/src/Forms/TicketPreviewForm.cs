/*
 * Shows a ticket as monospaced text, with a message and an optional logo above it, for when the
 * ticket is not printed. The text comes from the sales service's preview of the ticket data, and
 * the logo is decoded from a base64 image string.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Dtos;

namespace RenveRen.UI.Forms
{
    /// <summary>Vista previa en pantalla del ticket (sin impresora o cuando falla la impresión).</summary>
    public class TicketPreviewForm : Form
    {
        public TicketPreviewForm(AppServices s, TicketData ticket, string mensaje)
        {
            Text = "Vista previa del ticket"; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(480, 620); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var lbl = new Label { Text = mensaje ?? "", Dock = DockStyle.Top, Height = 96, Padding = new Padding(12, 8, 12, 0), Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = UiTheme.Primario };
            // A height of 0 keeps the logo hidden unless decoding succeeds below.
            var logo = new PictureBox { Dock = DockStyle.Top, Height = 0, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
            if (!string.IsNullOrWhiteSpace(ticket.LogoPng))
            {
                // A logo that cannot be decoded is left out of the preview.
                try
                {
                    using (var ms = new MemoryStream(Convert.FromBase64String(ticket.LogoPng)))
                        logo.Image = new Bitmap(Image.FromStream(ms));
                    logo.Height = 110;
                }
                catch { }
            }
            var txt = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Font = new Font(FontFamily.GenericMonospace, 10f), BackColor = Color.White,
                Text = (s.Ventas.VistaPreviaTicket(ticket) ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n")
            };
            var pie = new Panel { Dock = DockStyle.Bottom, Height = 60 };
            var cerrar = new Button { Text = "Cerrar", Left = 318, Top = 8, Width = 150, DialogResult = DialogResult.OK };
            UiTheme.EstiloBoton(cerrar);
            pie.Controls.Add(cerrar);
            // Reverse-order docking puts the footer at the bottom and the message at the top, with
            // the logo below the message and the text filling the rest.
            Controls.Add(txt); Controls.Add(logo); Controls.Add(lbl); Controls.Add(pie);
            // Enter and Escape both close the form, returning OK.
            AcceptButton = cerrar; CancelButton = cerrar; ActiveControl = cerrar;
            FormClosed += (a, b) => logo.Image?.Dispose();
        }
    }
}
