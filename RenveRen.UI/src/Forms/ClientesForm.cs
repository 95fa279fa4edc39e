/*
 * Two dialogs cooperate: ClientesForm shows active customers in a grid and opens ClienteEditForm
 * to create or edit one, reloading the grid only when the editor returns OK. The editor works
 * directly on the Cliente it receives, or on a new one, across a contact tab and a fiscal tab laid
 * out by a shared vertical cursor. On save, fiscal data is all-or-nothing: leaving every fiscal
 * field empty skips validation, but filling any one makes RFC, fiscal name, regime, a five-digit
 * postal code and CFDI use mandatory. Any exception during save is shown in a message box and the
 * editor stays open.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using RenveRen.UI.Controls;
using RenveRen.App;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    /// <summary>
    /// Customer list. Each grid row keeps its customer in Tag, which Sel reads.
    /// </summary>
    public class ClientesForm : Form
    {
        readonly AppServices _s;
        DataGridView _grid;
        /// <summary>
        /// Replaced wholesale by each Cargar; starts as an empty list rather than null.
        /// </summary>
        List<Cliente> _datos = new List<Cliente>();
        public ClientesForm(AppServices s)
        {
            _s = s;
            Text = "Clientes"; StartPosition = FormStartPosition.CenterParent; ClientSize = new System.Drawing.Size(920, 520);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Clientes", ForeColor = System.Drawing.Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft });
            _grid = new DataGridView { Dock = DockStyle.Fill }; UiTheme.EstiloGrid(_grid);
            // Turning grid-wide autosizing off keeps the fixed widths, leaving only the Nombre
            // column set to fill.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Nombre", "Nombre", 220, true)); _grid.Columns.Add(Col("Rfc", "RFC", 130)); _grid.Columns.Add(Col("Fiscal", "Datos fiscales", 125)); _grid.Columns.Add(Col("Telefono", "Teléfono", 140)); _grid.Columns.Add(Col("Correo", "Correo", 210));
            // RowIndex is -1 for the header row, so double-clicking a header does nothing.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Editar(); };
            var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new System.Windows.Forms.Padding(8) };
            botones.Controls.Add(Boton("Nuevo", UiTheme.Primario, () => Nuevo()));
            botones.Controls.Add(Boton("Editar", UiTheme.Acento, () => Editar()));
            botones.Controls.Add(Boton("Eliminar", UiTheme.Peligro, () => Eliminar()));
            // Docked controls added later are laid out first, so the header takes the top edge,
            // the buttons the bottom, and the grid fills what remains.
            Controls.Add(_grid); Controls.Add(botones); Controls.Add(header);
            Cargar();
        }
        /// <summary>
        /// Every button is 150 by 42 with the given theme color and just invokes the supplied
        /// action.
        /// </summary>
        Button Boton(string t, System.Drawing.Color c, Action a) { var b = new Button { Text = t, Width = 150, Height = 42, Margin = new System.Windows.Forms.Padding(4) }; UiTheme.EstiloBoton(b, c); b.Click += (s, e) => a(); return b; }
        DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false) { var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w }; if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; return c; }
        void Cargar()
        {
            // Rows are rebuilt from scratch from _datos, each with its customer in Tag for Sel.
            _datos = _s.Clientes.Listar(true); _grid.Rows.Clear();
            // Rows.Add returns the new row's index, used to attach the customer as Tag; the fiscal
            // column reads "Preparados" only when Faltantes returns an empty array.
            foreach (var c in _datos) { var missing = FiscalUiSupport.Faltantes(c); _grid.Rows[_grid.Rows.Add(c.Nombre, c.Rfc, missing.Length == 0 ? "Preparados" : "Pendientes", c.Telefono, c.Correo)].Tag = c; }
        }
        /// <summary>
        /// Null when there is no current row or the row carries no customer.
        /// </summary>
        Cliente Sel() { if (_grid.CurrentRow == null) return null; return _grid.CurrentRow.Tag as Cliente; }
        /// <summary>
        /// Passing null puts the editor in create mode; a cancelled dialog leaves the grid
        /// untouched.
        /// </summary>
        void Nuevo() { using (var f = new ClienteEditForm(_s, null)) if (f.ShowDialog(this) == DialogResult.OK) Cargar(); }
        void Editar() { var c = Sel(); if (c == null) return; using (var f = new ClienteEditForm(_s, c)) if (f.ShowDialog(this) == DialogResult.OK) Cargar(); }
        void Eliminar()
        {
            var c = Sel(); if (c == null) return;
            // Only an explicit Yes continues; the customer is then removed by Id and the grid
            // rebuilt.
            if (MessageBox.Show("¿Eliminar al cliente '" + c.Nombre + "'?", "RenveRen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            _s.Clientes.Eliminar(c.Id); Cargar();
        }
    }

    public class ClienteEditForm : Form
    {
        /// <summary>
        /// _esNuevo is fixed at construction and later decides between Crear and Actualizar.
        /// </summary>
        readonly AppServices _s; readonly Cliente _c; readonly bool _esNuevo;
        TextBox _txtNombre, _txtTel, _txtCorreo, _txtNotas, _txtRfc, _txtNombreFiscal, _txtCp, _txtCorreoFiscal;
        ComboBox _cboRegimen, _cboUsoCfdi;
        public ClienteEditForm(AppServices s, Cliente cliente)
        {
            // A new customer starts with Activo set to true.
            _s = s; _esNuevo = cliente == null; _c = cliente ?? new Cliente { Activo = true };
            Text = _esNuevo ? "Nuevo cliente" : "Editar cliente"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ClientSize = new System.Drawing.Size(650, 600); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new System.Drawing.Point(16, 7) };
            var general = new TabPage("Contacto") { BackColor = UiTheme.Panel, Padding = new System.Windows.Forms.Padding(22) };
            var fiscal = new TabPage("Datos fiscales") { BackColor = UiTheme.Panel, Padding = new System.Windows.Forms.Padding(22) };
            tabs.TabPages.Add(general); tabs.TabPages.Add(fiscal);
            // y is a shared layout cursor passed by ref, and each Campo or Combo advances it; it
            // is reset to 16 for the fiscal tab.
            int y = 16;
            _txtNombre = Campo(general, "Nombre del cliente *", ref y);
            _txtTel = Campo(general, "Teléfono", ref y);
            _txtCorreo = Campo(general, "Correo de contacto", ref y);
            _txtNotas = Campo(general, "Notas", ref y, true);
            y = 16;
            // Skips the 42-pixel hint label plus a 10-pixel gap.
            fiscal.Controls.Add(new Label { Text = "Usa los datos exactos de la constancia fiscal. Puedes guardar un cliente sin estos datos y completarlos antes de facturar.", Left = 22, Top = y, Width = 560, Height = 42, ForeColor = UiTheme.TextoSuave }); y += 52;
            // Input is forced to uppercase and capped at 13 characters.
            _txtRfc = Campo(fiscal, "RFC", ref y); _txtRfc.CharacterCasing = CharacterCasing.Upper; _txtRfc.MaxLength = 13;
            _txtNombreFiscal = Campo(fiscal, "Nombre o razón social fiscal", ref y); _txtNombreFiscal.CharacterCasing = CharacterCasing.Upper;
            _cboRegimen = Combo(fiscal, "Régimen fiscal", FiscalUiSupport.Regimenes, ref y);
            // MaxLength only caps the length; Guardar also requires exactly five characters that
            // parse as an integer.
            _txtCp = Campo(fiscal, "Código postal fiscal", ref y); _txtCp.MaxLength = 5;
            _cboUsoCfdi = Combo(fiscal, "Uso de CFDI predeterminado", FiscalUiSupport.UsosCfdi, ref y);
            _txtCorreoFiscal = Campo(fiscal, "Correo para facturas", ref y);
            var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, Padding = new System.Windows.Forms.Padding(14, 10, 14, 8), FlowDirection = FlowDirection.RightToLeft };
            var guardar = new Button { Text = "Guardar", Width = 180, Height = 44 };
            var cancelar = new Button { Text = "Cancelar", Width = 150, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(guardar); UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            guardar.Click += (a, b) => Guardar();
            botones.Controls.Add(guardar); botones.Controls.Add(cancelar);
            Controls.Add(tabs); Controls.Add(botones); AcceptButton = guardar; CancelButton = cancelar;
            _txtNombre.Text = _c.Nombre; _txtTel.Text = _c.Telefono; _txtCorreo.Text = _c.Correo; _txtNotas.Text = _c.Notas;
            _txtRfc.Text = _c.Rfc; _txtNombreFiscal.Text = _c.NombreFiscal; _txtCp.Text = _c.CodigoPostalFiscal; _txtCorreoFiscal.Text = _c.CorreoFacturacion;
            // A SelectedIndex of -1 leaves the combo without a selection, which Guardar reads back
            // as a null option.
            _cboRegimen.SelectedIndex = FiscalUiSupport.Indice(FiscalUiSupport.Regimenes, _c.RegimenFiscal, -1);
            _cboUsoCfdi.SelectedIndex = FiscalUiSupport.Indice(FiscalUiSupport.UsosCfdi, _c.UsoCfdiPredeterminado, -1);
        }
        /// <summary>
        /// Places the label 22 pixels above the box; from y = 16, the label sits at 16, the box at
        /// 38, and a single-line field leaves y at 80, while a multiline one leaves it at 136.
        /// </summary>
        TextBox Campo(Control parent, string etq, ref int y, bool multilinea = false)
        {
            var l = new Label { Text = etq, Left = 22, Top = y, Width = 560 }; y += 22;
            var t = new TextBox { Left = 22, Top = y, Width = 560, Height = multilinea ? 86 : 28, Multiline = multilinea }; t.AccessibleName = etq;
            y += multilinea ? 98 : 42;
            parent.Controls.Add(l); parent.Controls.Add(t);
            return t;
        }
        /// <summary>
        /// DropDownList restricts input to the given options, and the FiscalOption objects
        /// themselves are the items that Guardar reads through SelectedItem.
        /// </summary>
        ComboBox Combo(Control parent, string etq, FiscalOption[] opciones, ref int y)
        {
            var l = new Label { Text = etq, Left = 22, Top = y, Width = 560 }; y += 22;
            var c = new ComboBox { Left = 22, Top = y, Width = 560, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList }; c.AccessibleName = etq;
            c.Items.AddRange(opciones); y += 42;
            parent.Controls.Add(l); parent.Controls.Add(c);
            return c;
        }
        void Guardar()
        {
            try
            {
                // Contact fields are written into the customer before any fiscal check runs, so a
                // failed save has already changed these properties.
                _c.Nombre = _txtNombre.Text;
                _c.Telefono = _txtTel.Text.Trim();
                _c.Correo = _txtCorreo.Text.Trim();
                _c.Notas = _txtNotas.Text.Trim();
                string rfc = FiscalUiSupport.NormalizarRfc(_txtRfc.Text);
                var regimen = _cboRegimen.SelectedItem as FiscalOption;
                var uso = _cboUsoCfdi.SelectedItem as FiscalOption;
                string nombreFiscal = _txtNombreFiscal.Text.Trim().ToUpperInvariant();
                string cp = _txtCp.Text.Trim();
                string correoFiscal = _txtCorreoFiscal.Text.Trim();
                // Any non-empty fiscal text or any selected option triggers the full set of
                // checks; with everything empty, blank strings and null claves are stored.
                if (rfc.Length > 0 || nombreFiscal.Length > 0 || cp.Length > 0 || regimen != null || uso != null || correoFiscal.Length > 0)
                {
                    if (!FiscalUiSupport.RfcValido(rfc)) throw new ArgumentException("El RFC no tiene un formato válido.");
                    if (nombreFiscal.Length == 0) throw new ArgumentException("Captura el nombre o razón social fiscal.");
                    if (regimen == null) throw new ArgumentException("Selecciona el régimen fiscal.");
                    int parsedCp;
                    if (cp.Length != 5 || !int.TryParse(cp, out parsedCp)) throw new ArgumentException("El código postal fiscal debe tener 5 dígitos.");
                    if (uso == null) throw new ArgumentException("Selecciona el uso de CFDI predeterminado.");
                    if (correoFiscal.Length > 0)
                    {
                        try
                        {
                            var parsed = new System.Net.Mail.MailAddress(correoFiscal);
                            // MailAddress also accepts a display-name form; comparing its Address
                            // with the raw input rejects anything beyond a bare address.
                            if (!string.Equals(parsed.Address, correoFiscal, StringComparison.OrdinalIgnoreCase))
                                throw new FormatException();
                        }
                        catch (FormatException) { throw new ArgumentException("El correo para facturas no tiene un formato válido."); }
                    }
                }
                _c.Rfc = rfc; _c.NombreFiscal = nombreFiscal;
                // A missing selection is stored as null rather than an empty clave.
                _c.RegimenFiscal = regimen == null ? null : regimen.Clave;
                _c.CodigoPostalFiscal = cp;
                _c.UsoCfdiPredeterminado = uso == null ? null : uso.Clave;
                _c.CorreoFacturacion = correoFiscal;
                // If Crear or Actualizar throws, the outer catch shows the message and the dialog
                // stays open.
                if (_esNuevo) _s.Clientes.Crear(_c); else _s.Clientes.Actualizar(_c);
                // The OK result is what makes the list form reload its grid.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "RenveRen"); }
        }
    }
}
