using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using RenveRen.App;

namespace RenveRen.UI.Forms
{
    /// <summary>Apertura de caja con fondo inicial. OK sólo cuando la caja quedó abierta.</summary>
    public class AperturaCajaForm : Form
    {
        private readonly AppServices _s;
        private readonly TextBox _txtMonto;

        public AperturaCajaForm(AppServices s)
        {
            _s = s;
            Text = "Abrir caja"; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(360, 210); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = "Apertura de caja", Left = 16, Top = 14, Width = 328, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario, Height = 28 });
            Controls.Add(new Label { Text = "Cajero: " + _s.Session.UsuarioActual.Nombre + "\nFondo inicial en efectivo:", Left = 16, Top = 48, Width = 328, Height = 44 });
            _txtMonto = new TextBox { Left = 16, Top = 94, Width = 328, Font = UiTheme.FuenteGrande, Text = "0" };
            var ok = new Button { Text = "Abrir caja", Left = 16, Top = 146, Width = 170 };
            var can = new Button { Text = "Cancelar", Left = 194, Top = 146, Width = 150, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok, UiTheme.Exito); UiTheme.EstiloBoton(can, UiTheme.TextoSuave);
            ok.Click += (a, b) => Abrir();
            Controls.Add(_txtMonto); Controls.Add(ok); Controls.Add(can);
            AcceptButton = ok; CancelButton = can;
            Shown += (a, b) => { _txtMonto.Focus(); _txtMonto.SelectAll(); };
        }

        private void Abrir()
        {
            if (!decimal.TryParse(_txtMonto.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var monto) || monto < 0)
            { MessageBox.Show(this, "Monto inicial inválido.", "RenveRen"); return; }
            int? cajaId;
            try { cajaId = _s.Caja.AbrirCaja(_s.Session.UsuarioActual.Id, monto)?.Id; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The box is open at this point; an audit failure does not undo it.
            try { _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "caja.apertura", "caja_sesiones", cajaId?.ToString(), "Fondo inicial " + UiTheme.Money(monto)); }
            catch { }
            DialogResult = DialogResult.OK;
        }
    }
}
