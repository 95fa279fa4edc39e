/*
 * Walks the user through a support-authorised lookup of local accounts: generate a request, paste
 * the authorisation returned by support, then pick an account. The recovery service creates the
 * request and performs the lookup. Every service call and clipboard action runs through Intentar,
 * which turns exceptions into a warning dialog. Choosing a row stores its user name and closes the
 * form with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.App;

namespace RenveRen.UI.Forms
{
    /// <summary>
    /// Consulta de las cuentas locales con autorización de soporte. NombreUsuarioSeleccionado es
    /// válido tras OK.
    /// </summary>
    public class UserDiscoveryForm : Form
    {
        private readonly AppServices _s;
        private readonly TextBox _txtSolicitud, _txtAutorizacion;
        private readonly DataGridView _grid;
        public string NombreUsuarioSeleccionado { get; private set; }

        public UserDiscoveryForm(AppServices s)
        {
            _s = s;
            Text = "Consultar mis usuarios - RenveRen"; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(620, 640); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = "1. Genera la solicitud y envíala a soporte.  2. Pega la autorización recibida.  3. Elige tu usuario.", Left = 20, Top = 14, Width = 580, Height = 40, ForeColor = UiTheme.TextoSuave });
            var btnGenerar = new Button { Text = "Generar solicitud", Left = 20, Top = 58, Width = 190, Height = 32 };
            var btnCopiar = new Button { Text = "Copiar solicitud", Left = 440, Top = 58, Width = 160, Height = 32 };
            // The request box is read-only so the generated text is copied exactly; the
            // authorisation box below stays editable for pasting.
            _txtSolicitud = Caja(96, true);
            Controls.Add(new Label { Text = "Autorización entregada por soporte", Left = 20, Top = 200, Width = 400 });
            _txtAutorizacion = Caja(224, false);
            var btnConsultar = new Button { Text = "Consultar cuentas", Left = 20, Top = 330, Width = 190, Height = 32 };
            UiTheme.EstiloBoton(btnGenerar); UiTheme.EstiloBoton(btnConsultar);
            btnGenerar.Height = btnConsultar.Height = 32;
            // Replaces any earlier request text with a new one.
            btnGenerar.Click += (a, b) => Intentar(() => _txtSolicitud.Text = _s.Recuperacion.CrearSolicitudConsultaCuentas());
            // Clipboard.SetText throws on an empty string, so nothing is copied until a request
            // exists.
            btnCopiar.Click += (a, b) => Intentar(() => { if (_txtSolicitud.Text.Length > 0) Clipboard.SetText(_txtSolicitud.Text); });
            btnConsultar.Click += (a, b) => Consultar();

            _grid = new DataGridView { Left = 20, Top = 372, Width = 580, Height = 200 };
            UiTheme.EstiloGrid(_grid);
            foreach (var c in new[] { "Nombre", "Usuario", "Rol", "Activo", "PIN" }) _grid.Columns.Add(c, c);
            _grid.CellDoubleClick += (a, b) => { if (b.RowIndex >= 0) Elegir(); };
            var btnUsar = new Button { Text = "Usar este usuario", Left = 20, Top = 584, Width = 200 };
            var btnCancelar = new Button { Text = "Cancelar", Left = 450, Top = 584, Width = 150, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnUsar, UiTheme.Exito); UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            btnUsar.Click += (a, b) => Elegir();
            Controls.AddRange(new Control[] { btnGenerar, btnCopiar, btnConsultar, _grid, btnUsar, btnCancelar });
            CancelButton = btnCancelar;
        }

        /// <summary>
        /// Adds a monospaced multiline box at the given top position to the form and returns it so
        /// the caller can keep the reference.
        /// </summary>
        private TextBox Caja(int top, bool soloLectura)
        {
            var t = new TextBox { Left = 20, Top = top, Width = 580, Height = 96, Multiline = true, ReadOnly = soloLectura, ScrollBars = ScrollBars.Vertical, Font = new Font(FontFamily.GenericMonospace, 9f) };
            Controls.Add(t);
            return t;
        }

        private void Intentar(Action a)
        {
            // Any exception becomes a warning showing its message, and the form stays open.
            try { a(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void Consultar()
        {
            // A blank authorisation is stopped before the service is called.
            if (string.IsNullOrWhiteSpace(_txtAutorizacion.Text)) { MessageBox.Show(this, "Pega la autorización entregada por soporte.", "RenveRen"); return; }
            Intentar(() =>
            {
                // Spaces left over from pasting are trimmed. The grid is cleared only after the
                // lookup succeeds, so a failed lookup keeps the previous rows.
                var cuentas = _s.Recuperacion.ConsultarCuentas(_txtAutorizacion.Text.Trim());
                _grid.Rows.Clear();
                foreach (var c in cuentas) _grid.Rows.Add(c.Nombre, c.NombreUsuario, c.RolNombre, c.Activo ? "Sí" : "No", c.TienePin ? "Sí" : "No");
            });
        }

        private void Elegir()
        {
            // CurrentRow is null until a lookup has filled the grid.
            if (_grid.CurrentRow == null) { MessageBox.Show(this, "Consulta las cuentas y elige un usuario.", "RenveRen"); return; }
            // Reads the Usuario column, not Nombre; a cell that does not hold a string yields
            // null.
            NombreUsuarioSeleccionado = _grid.CurrentRow.Cells["Usuario"].Value as string;
            DialogResult = DialogResult.OK;
        }
    }
}
