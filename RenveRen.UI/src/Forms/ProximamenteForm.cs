/*
 * A base dialog for features not yet available, showing a title header, centered detail text and a
 * close button. The constructor is protected, so only derived forms can create it. The controls
 * are added in an order that lets docking place the header on top and the button at the bottom,
 * with the text filling the middle.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RenveRen.UI.Forms
{
    /// <summary>Ventana simple para funciones en desarrollo.</summary>
    public class ProximamenteForm : Form
    {
        protected ProximamenteForm(string titulo, string detalle)
        {
            Text = titulo;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(460, 220);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  " + titulo, ForeColor = Color.White, Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            var body = new Label
            {
                Text = detalle,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = UiTheme.TextoSuave,
                Padding = new Padding(16)
            };

            // With DialogResult Cancel and its assignment as CancelButton, both a click and Escape
            // close the dialog.
            var close = new Button { Text = "Cerrar", Dock = DockStyle.Bottom, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(close, UiTheme.TextoSuave);
            // The fill label is added first so it gets only the space left after the header and
            // button dock, since docking processes the last-added control first.
            Controls.Add(body);
            Controls.Add(close);
            Controls.Add(header);
            CancelButton = close;
        }
    }
}
