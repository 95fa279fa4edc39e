using System;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.Services;

namespace RenveRen.UI.Forms
{
    /// <summary>
    /// Estado de la licencia, Machine ID y activación por llave. Devuelve OK tras activar, al
    /// continuar con la prueba o al cerrarse con la licencia activa; "Salir" devuelve Cancel.
    /// </summary>
    public class ActivacionForm : Form
    {
        private readonly LicenseService _lic;
        private readonly Label _lblEstado, _lblError;
        private readonly TextBox _txtLlave;
        private readonly Button _btnPrueba;

        public ActivacionForm(LicenseService licencia)
        {
            _lic = licencia;
            Text = "Licencia - RenveRen"; Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ClientSize = new Size(520, 420);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = "Licencia de RenveRen", Left = 20, Top = 14, Width = 480, Height = 32, Font = UiTheme.FuenteTitulo, ForeColor = UiTheme.Primario });
            _lblEstado = new Label { Left = 20, Top = 52, Width = 480, Height = 62 };
            Controls.Add(new Label { Text = "Machine ID de esta computadora (envíalo para recibir tu llave):", Left = 20, Top = 118, Width = 480 });
            var txtId = new TextBox { Left = 20, Top = 142, Width = 370, ReadOnly = true, Text = _lic.MachineCodigo, Font = new Font("Consolas", 11f) };
            var btnCopiar = new Button { Text = "Copiar", Left = 400, Top = 140, Width = 100, Height = 30 };
            btnCopiar.Click += (s, e) =>
            {
                try { Clipboard.SetText(txtId.Text); btnCopiar.Text = "Copiado"; }
                catch (Exception ex) { MessageBox.Show(this, "No se pudo copiar: " + ex.Message, "RenveRen"); }
            };
            Controls.Add(new Label { Text = "Llave de activación:", Left = 20, Top = 184, Width = 480 });
            _txtLlave = new TextBox { Left = 20, Top = 208, Width = 480, Height = 84, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9f) };
            _lblError = new Label { Left = 20, Top = 298, Width = 480, Height = 44, ForeColor = UiTheme.Peligro };

            var btnActivar = new Button { Text = "Activar", Left = 20, Top = 356, Width = 120 };
            _btnPrueba = new Button { Left = 150, Top = 356, Width = 260, DialogResult = DialogResult.OK };
            var btnSalir = new Button { Text = "Salir", Left = 420, Top = 356, Width = 80, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnActivar, UiTheme.Exito); UiTheme.EstiloBoton(_btnPrueba); UiTheme.EstiloBoton(btnSalir, UiTheme.TextoSuave);
            _btnPrueba.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnActivar.Click += (s, e) => Activar();

            Controls.AddRange(new Control[] { _lblEstado, txtId, btnCopiar, _txtLlave, _lblError, btnActivar, _btnPrueba, btnSalir });
            CancelButton = btnSalir;
            // Closing in any way while the licence is active counts as OK.
            FormClosing += (s, e) => { if (DialogResult != DialogResult.OK && _lic.Estado().Activado) DialogResult = DialogResult.OK; };
            Refrescar();
        }

        private void Refrescar()
        {
            var e = _lic.Estado();
            // The trial message already carries the days left.
            _lblEstado.Text = e.Mensaje
                + (e.Expira.HasValue ? "\nVence: " + e.Expira.Value.ToShortDateString() : "");
            _lblEstado.ForeColor = e.PuedeUsar ? UiTheme.Texto : UiTheme.Peligro;
            _btnPrueba.Text = "Continuar con la prueba (" + e.DiasPruebaRestantes + " días)";
            _btnPrueba.Visible = !e.Activado && e.EnPrueba && e.DiasPruebaRestantes > 0;
        }

        private void Activar()
        {
            _lblError.Text = "";
            if (string.IsNullOrWhiteSpace(_txtLlave.Text)) { _lblError.Text = "Pega la llave de activación que recibiste."; return; }
            string error;
            bool ok;
            try { ok = _lic.Activar(_txtLlave.Text.Trim(), out error); }
            catch (Exception ex) { ok = false; error = ex.Message; }
            if (!ok) { _lblError.Text = error ?? "La llave no es válida."; return; }
            Refrescar();
            MessageBox.Show(this, "Licencia activada correctamente.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
        }
    }
}
