/*
 * A modal dialog that asks for a PIN to authorize the action described in its label. Autorizar and
 * Cancelar close it through their DialogResult values without any validation here. The caller
 * checks for OK and then reads Pin to verify it elsewhere.
 */
using System.Drawing;
using System.Windows.Forms;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    public class PinForm : Form
    {
        private readonly TextBox _txt;
        /// <summary>
        /// Returns the raw typed text, untrimmed and possibly empty.
        /// </summary>
        public string Pin { get { return _txt.Text; } }

        public PinForm(string accion)
        {
            Text = "Autorización requerida";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(360, 170);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var lbl = new Label { Text = "Esta acción requiere autorización:\n" + accion + "\n\nIngrese el PIN de un usuario autorizado:",
                Left = 16, Top = 14, Width = 328, Height = 70 };
            // UseSystemPasswordChar masks the entered digits on screen.
            _txt = new TextBox { Left = 16, Top = 88, Width = 328, UseSystemPasswordChar = true, Font = new Font("Segoe UI", 14) };

            var ok = new Button { Text = "Autorizar", DialogResult = DialogResult.OK, Width = 150, Height = 36, Top = 124, Left = 16 };
            var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Width = 150, Height = 36, Top = 124, Left = 194 };
            UiTheme.EstiloBoton(ok); UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave);

            Controls.Add(lbl); Controls.Add(_txt); Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            Shown += (s, e) => _txt.Focus();
        }
    }
}
