/*
 * Records cash entries and withdrawals for the register that was open when the form was created,
 * and lists that register's movements. Registrar checks the amount and reason, calls the matching
 * Caja service method, writes an audit entry and then refreshes the grid through Cargar. The
 * register id is fixed at construction, so later session changes do not redirect movements.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using RenveRen.App;

namespace RenveRen.UI.Forms
{
    /// <summary>Entradas y salidas de efectivo de la caja abierta de la sesión.</summary>
    public class MovimientoCajaForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// Captured once. The constructor dereferences Session.CajaActual, so an open register is
        /// required; without one the constructor throws.
        /// </summary>
        private readonly int _cajaId;
        private readonly RadioButton _rbEntrada;
        private readonly TextBox _txtMonto, _txtMotivo;
        private readonly DataGridView _grid;

        public MovimientoCajaForm(AppServices s)
        {
            _s = s; _cajaId = s.Session.CajaActual.Id;
            Text = "Caja: entradas y salidas"; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(620, 520); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = "Movimiento de efectivo", Left = 16, Top = 12, Width = 580, Height = 28, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario });
            // Both radio buttons share the form as their container, so only one can be checked;
            // only _rbEntrada is kept to read the choice.
            _rbEntrada = new RadioButton { Text = "Entrada", Left = 16, Top = 48, Width = 110, Checked = true };
            var rbSalida = new RadioButton { Text = "Salida", Left = 130, Top = 48, Width = 110 };
            Controls.Add(new Label { Text = "Monto:", Left = 16, Top = 84, Width = 80 });
            _txtMonto = new TextBox { Left = 100, Top = 80, Width = 180, Font = UiTheme.FuenteGrande };
            Controls.Add(new Label { Text = "Motivo:", Left = 16, Top = 126, Width = 80 });
            _txtMotivo = new TextBox { Left = 100, Top = 122, Width = 500, MaxLength = 200 };
            var btnReg = new Button { Text = "Registrar", Left = 100, Top = 158, Width = 180 };
            UiTheme.EstiloBoton(btnReg, UiTheme.Exito);
            btnReg.Click += (a, b) => Registrar();

            Controls.Add(new Label { Text = "Movimientos de esta caja", Left = 16, Top = 214, Width = 580, Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = UiTheme.Primario });
            _grid = new DataGridView { Left = 16, Top = 240, Width = 588, Height = 210 };
            UiTheme.EstiloGrid(_grid);
            _grid.Columns.Add("Fecha", "Fecha"); _grid.Columns.Add("Tipo", "Tipo"); _grid.Columns.Add("Monto", "Monto"); _grid.Columns.Add("Motivo", "Motivo");
            _grid.Columns["Monto"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns["Motivo"].FillWeight = 200;
            var btnCerrar = new Button { Text = "Cerrar", Left = 454, Top = 462, Width = 150, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);

            Controls.AddRange(new Control[] { _rbEntrada, rbSalida, _txtMonto, _txtMotivo, btnReg, _grid, btnCerrar });
            // Enter registers the movement and Escape closes the form.
            AcceptButton = btnReg; CancelButton = btnCerrar;
            // Focus is set on Shown because the controls are not visible yet during construction.
            Shown += (a, b) => _txtMonto.Focus();
            Cargar();
        }

        private void Cargar()
        {
            _grid.Rows.Clear();
            foreach (var m in _s.Caja.ListarMovimientos(_cajaId))
                _grid.Rows.Add(m.Fecha.ToString("dd/MM/yyyy HH:mm"), CultureInfo.CurrentCulture.TextInfo.ToTitleCase(m.Tipo ?? ""), UiTheme.Money(m.Monto), m.Motivo);
        }

        private void Registrar()
        {
            // Parses with the current culture and NumberStyles.Number, which accepts group
            // separators but no currency symbol. Under a culture with comma grouping and a point
            // decimal, "1,250.50" gives 1250.50. Zero, negative or unparseable amounts are
            // rejected.
            if (!decimal.TryParse(_txtMonto.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var monto) || monto <= 0)
            { MessageBox.Show(this, "Monto inválido.", "RenveRen"); return; }
            if (string.IsNullOrWhiteSpace(_txtMotivo.Text)) { MessageBox.Show(this, "El motivo es obligatorio.", "RenveRen"); return; }
            int usuario = _s.Session.UsuarioActual.Id;
            // Read once so the service call and the audit action use the same type.
            bool entrada = _rbEntrada.Checked;
            try
            {
                // A service failure shows its message and returns with the fields intact so the
                // user can correct them.
                if (entrada) _s.Caja.RegistrarEntrada(_cajaId, monto, _txtMotivo.Text, usuario);
                else _s.Caja.RegistrarSalida(_cajaId, monto, _txtMotivo.Text, usuario);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The movement is already stored, so an audit failure is ignored and does not look
            // like a failed registration.
            try { _s.Auditoria.Registrar(usuario, entrada ? "caja.entrada" : "caja.salida", "caja_sesiones", _cajaId.ToString(), UiTheme.Money(monto) + " · " + _txtMotivo.Text.Trim()); }
            catch { }
            // Fields are cleared only after a successful call. The grid then reloads and focus
            // returns to the amount for the next entry.
            _txtMonto.Clear(); _txtMotivo.Clear();
            Cargar();
            _txtMonto.Focus();
        }
    }
}
