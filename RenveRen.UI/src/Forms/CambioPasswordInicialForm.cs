/*
 * Modal dialog that takes a new password twice. It exposes the password in NuevaPassword only
 * after AuthService.ValidarPasswordNueva accepts it and both entries match.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;
using RenveRen.Services;

namespace RenveRen.UI.Forms
{
    public class CambioPasswordInicialForm : Form
    {
        private readonly TextBox _txtNueva;
        private readonly TextBox _txtConfirmar;
        /// <summary>
        /// This stays null unless Guardar succeeds, so read it only after the dialog returns OK.
        /// </summary>
        public string NuevaPassword { get; private set; }

        public CambioPasswordInicialForm()
        {
            Text = "Cambiar contraseña inicial";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(430, 250);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = "Nueva contraseña (mínimo 8 caracteres)", Left = 24, Top = 24, Width = 370 });
            _txtNueva = new TextBox { Left = 24, Top = 50, Width = 380, UseSystemPasswordChar = true };
            Controls.Add(_txtNueva);
            Controls.Add(new Label { Text = "Confirmar contraseña", Left = 24, Top = 92, Width = 370 });
            _txtConfirmar = new TextBox { Left = 24, Top = 118, Width = 380, UseSystemPasswordChar = true };
            Controls.Add(_txtConfirmar);

            // Guardar has no DialogResult of its own, so Enter or a click runs validation instead
            // of closing; Cancel and Esc close with Cancel.
            var ok = new Button { Text = "Guardar", Left = 106, Top = 174, Width = 140, Height = 44 };
            var cancel = new Button { Text = "Cancelar", Left = 264, Top = 174, Width = 140, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok);
            UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave);
            ok.Click += delegate { Guardar(); };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Validation runs before the match check, so a rejected password is reported even when the
        /// boxes differ. On any exception, its message is shown and the dialog stays open with
        /// focus on the first box.
        /// </summary>
        private void Guardar()
        {
            try
            {
                AuthService.ValidarPasswordNueva(_txtNueva.Text);
                // The comparison is ordinal, so case and accents must match exactly.
                if (!string.Equals(_txtNueva.Text, _txtConfirmar.Text, StringComparison.Ordinal))
                    throw new ArgumentException("Las contraseñas no coinciden.");
                NuevaPassword = _txtNueva.Text;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtNueva.Focus();
            }
        }
    }
}
