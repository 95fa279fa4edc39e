/*
 * Two Windows Forms dialogs for managing user accounts through the services on AppServices.
 * UsuariosForm lists users in a grid, keeps each row's Usuario in its Tag, and passes the selected
 * one to the action buttons. Creating and editing open UsuarioEditForm, and the grid reloads only
 * when that dialog returns OK. Password, PIN, active-flag and permission changes are made directly
 * from the list, and most of them record an audit entry under the session's current user id.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    /// <summary>
    /// Dialog that creates a user when given null and edits one otherwise; it closes with
    /// DialogResult.OK only after the service call and audit entry both succeed.
    /// </summary>
    public class UsuarioEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Usuario _usuario;
        /// <summary>
        /// Fixed at construction and decides the title, the dialog height, whether the password and
        /// PIN boxes exist, and whether Guardar creates or updates.
        /// </summary>
        private readonly bool _esNuevo;
        private TextBox _txtNombre, _txtUsuario, _txtPassword, _txtPin;
        private ComboBox _cboRol;

        public UsuarioEditForm(AppServices s, Usuario usuario)
        {
            _s = s; _esNuevo = usuario == null;
            // A new user starts active with role id 3, which Cargar then preselects in the role
            // list if such a role exists.
            _usuario = usuario ?? new Usuario { Activo = true, RolId = 3 };
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = _esNuevo ? "Nuevo usuario" : "Editar usuario";
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            // The dialog is 80 pixels taller for a new user, which fits the password and PIN
            // fields (Campo adds 60 pixels each, minus spare margin).
            ClientSize = new Size(400, _esNuevo ? 400 : 320);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            int y = 16;
            _txtNombre = Campo("Nombre completo *", ref y);
            _txtUsuario = Campo("Nombre de usuario *", ref y);
            var lblRol = new Label { Text = "Rol *", Left = 24, Top = y, Width = 352 }; y += 22;
            _cboRol = new ComboBox { Left = 24, Top = y, Width = 352, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
            Controls.Add(lblRol); Controls.Add(_cboRol); y += 40;
            if (_esNuevo)
            {
                _txtPassword = Campo("Contraseña *", ref y);
                _txtPassword.UseSystemPasswordChar = true;
                _txtPin = Campo("PIN (opcional, para autorizaciones)", ref y);
                _txtPin.UseSystemPasswordChar = true;
            }
            // Both buttons are placed relative to ClientSize, so the size set above must already
            // be final.
            var b = new Button { Text = "Guardar", Left = 24, Top = ClientSize.Height - 56, Width = 180, Height = 44 };
            var bc = new Button { Text = "Cancelar", Left = 216, Top = ClientSize.Height - 56, Width = 160, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(b); UiTheme.EstiloBoton(bc, UiTheme.TextoSuave);
            b.Click += (o, e) => Guardar();
            Controls.Add(b); Controls.Add(bc);
            AcceptButton = b; CancelButton = bc;
        }

        /// <summary>
        /// Adds a label and a text box at the running y position and advances y by 60 (22 for the
        /// label, 38 for the box), so fields stack in call order.
        /// </summary>
        private TextBox Campo(string etiqueta, ref int y)
        {
            var l = new Label { Text = etiqueta, Left = 24, Top = y, Width = 352 }; y += 22;
            var t = new TextBox { Left = 24, Top = y, Width = 352, Height = 28 }; y += 38;
            Controls.Add(l); Controls.Add(t);
            return t;
        }

        private void Cargar()
        {
            _cboRol.Items.Clear();
            foreach (var r in _s.Usuarios.ListarRoles()) _cboRol.Items.Add(new ItemRol(r.Id, r.Nombre));
            // Selects the role whose Id matches the user's RolId, stopping at the first match.
            for (int i = 0; i < _cboRol.Items.Count; i++) if (((ItemRol)_cboRol.Items[i]).Id == _usuario.RolId) { _cboRol.SelectedIndex = i; break; }
            // If no role matched, for example a RolId missing from ListarRoles, the first role is
            // chosen so that SelectedItem is set whenever the list has roles.
            if (_cboRol.SelectedIndex < 0 && _cboRol.Items.Count > 0) _cboRol.SelectedIndex = 0;
            _txtNombre.Text = _usuario.Nombre;
            _txtUsuario.Text = _usuario.NombreUsuario;
        }

        private void Guardar()
        {
            try
            {
                // A new Usuario is built from the form fields instead of changing _usuario, so the
                // caller's object stays as it was if saving fails; Id and Activo are copied over
                // unchanged.
                var u = new Usuario { Id = _usuario.Id, Nombre = _txtNombre.Text, NombreUsuario = _txtUsuario.Text, RolId = ((ItemRol)_cboRol.SelectedItem).Id, Activo = _usuario.Activo };
                if (_esNuevo)
                {
                    int id = _s.Usuarios.Crear(u, _txtPassword.Text, _txtPin.Text, _s.Session.UsuarioActual.Id);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "usuario.crear", "usuarios", id.ToString(), u.NombreUsuario);
                }
                else
                {
                    _s.Usuarios.Actualizar(u);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "usuario.editar", "usuarios", u.Id.ToString(), u.NombreUsuario);
                }
                // Reached only when no exception was thrown; any failure is shown as a warning and
                // the dialog stays open for correction.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Combo box entry that pairs a role id with its name; ToString makes the combo display the
        /// name.
        /// </summary>
        private class ItemRol
        {
            public int Id { get; private set; }
            public string Nombre { get; private set; }
            public ItemRol(int id, string nombre) { Id = id; Nombre = nombre; }
            public override string ToString() { return Nombre; }
        }
    }

    /// <summary>
    /// User list window whose buttons each act on the row selected in the grid.
    /// </summary>
    public class UsuariosForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        private System.Collections.Generic.List<Usuario> _datos = new System.Collections.Generic.List<Usuario>();

        public UsuariosForm(AppServices s)
        {
            _s = s;
            Text = "Usuarios"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1000, 570); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Nombre", "Nombre", 220, true));
            _grid.Columns.Add(Col("Usuario", "Usuario", 150));
            _grid.Columns.Add(Col("Rol", "Rol", 150));
            _grid.Columns.Add(Col("Activo", "Activo", 90));
            _grid.Columns.Add(Col("Pin", "PIN", 110));
            _grid.Columns.Add(Col("PinFecha", "Último cambio PIN", 175));
            _grid.CellDoubleClick += (o, e) => { if (e.RowIndex >= 0) Editar(); };

            var panelBotones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            panelBotones.Controls.Add(Boton("Nuevo", UiTheme.Primario, (o, e) => Nuevo(), 110));
            panelBotones.Controls.Add(Boton("Editar", UiTheme.Acento, (o, e) => Editar(), 110));
            panelBotones.Controls.Add(Boton("Activar/Desactivar", UiTheme.TextoSuave, (o, e) => ToggleActivo(), 155));
            panelBotones.Controls.Add(Boton("Nueva contraseña", UiTheme.Acento, (o, e) => CambiarPassword(), 160));
            panelBotones.Controls.Add(Boton("Restablecer PIN", UiTheme.Acento, (o, e) => CambiarPin(), 140));
            panelBotones.Controls.Add(Boton("Historial PIN", UiTheme.Acento, (o, e) => VerHistorialPin(), 135));
            panelBotones.Controls.Add(Boton("Permisos", UiTheme.Acento, (o, e) => EditarPermisos(), 110));

            // The Fill grid is added before the bottom and top docked controls, so WinForms docks
            // those first and the grid gets only the space left between them.
            Controls.Add(_grid); Controls.Add(panelBotones);
            var ayuda = new Label { Dock = DockStyle.Top, Height = 46, Padding = new Padding(12, 7, 12, 5), Text = "Busca el usuario exacto y su rol. El PIN no se puede mostrar; aquí puedes restablecerlo y consultar el historial registrado.", ForeColor = UiTheme.TextoSuave, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            Controls.Add(ayuda);
            Cargar();
        }

        private Button Boton(string t, Color c, EventHandler h, int ancho)
        { var b = new Button { Text = t, Width = ancho, Height = 42, Margin = new Padding(3) }; UiTheme.EstiloBoton(b, c); b.Click += h; return b; }

        private static DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        { var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w }; if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; return c; }

        private void Cargar()
        {
            // _datos is replaced on every reload, and each row keeps its user in Tag for Sel.
            _datos = _s.Usuarios.Listar(true);
            _grid.Rows.Clear();
            // Rows.Add returns the new row's index, which is used to store the user in that row's
            // Tag; PIN and date columns show text placeholders when there is no PIN or no recorded
            // change.
            foreach (var u in _datos)
                _grid.Rows[_grid.Rows.Add(u.Nombre, u.NombreUsuario, u.RolNombre, u.Activo ? "Sí" : "No", u.TienePin ? "Configurado" : "Sin PIN", u.FechaUltimoPin.HasValue ? u.FechaUltimoPin.Value.ToString("dd/MM/yyyy HH:mm") : "Sin registro")].Tag = u;
        }

        private Usuario Sel()
        {
            if (_grid.CurrentRow == null) return null;
            // The user is read from the row's Tag, so it stays correct after the grid is sorted.
            return _grid.CurrentRow.Tag as Usuario;
        }

        /// <summary>
        /// Passing null makes UsuarioEditForm work in create mode; the list reloads only on OK, so
        /// a cancelled dialog leaves the grid as it was.
        /// </summary>
        private void Nuevo() { using (var f = new UsuarioEditForm(_s, null)) if (f.ShowDialog(this) == DialogResult.OK) Cargar(); }
        private void Editar() { var u = Sel(); if (u == null) return; using (var f = new UsuarioEditForm(_s, u)) if (f.ShowDialog(this) == DialogResult.OK) Cargar(); }

        private void ToggleActivo()
        {
            var u = Sel(); if (u == null) return;
            // Compares ids with the session user, so the logged-in account cannot change its own
            // active state in either direction.
            if (u.Id == _s.Session.UsuarioActual.Id) { MessageBox.Show("No puede desactivar su propio usuario.", "RenveRen"); return; }
            // Sends the opposite of the flag loaded at the last reload, then reloads to show the
            // stored value.
            _s.Usuarios.CambiarActivo(u.Id, !u.Activo);
            Cargar();
        }

        private void CambiarPassword()
        {
            var u = Sel(); if (u == null) return;
            string nueva = PromptForm.Password(this, "Cambiar contraseña", "Nueva contraseña para " + u.NombreUsuario + ":");
            if (string.IsNullOrWhiteSpace(nueva)) return;
            // The audit call has its own empty catch, so an audit failure does not hide the fact
            // that the password was changed; a failure in CambiarPassword itself is shown as a
            // warning instead.
            try { _s.Usuarios.CambiarPassword(u.Id, nueva); try { _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "usuario.password", "usuarios", u.Id.ToString(), u.NombreUsuario); } catch { }; MessageBox.Show("Contraseña actualizada.", "RenveRen"); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void EditarPermisos()
        {
            var u = Sel(); if (u == null) return;
            using (var f = new PermisosUsuarioForm(_s, u)) f.ShowDialog(this);
        }

        private void CambiarPin()
        {
            var u = Sel(); if (u == null) return;
            string pin = PromptForm.Password(this, "Cambiar PIN", "Nuevo PIN para " + u.NombreUsuario + " (vacío = quitar):");
            // Only null counts as cancel; an empty entry goes on to EstablecerPin, which the
            // prompt describes as removing the PIN.
            if (pin == null) return;
            // The PIN is trimmed before saving, so " 1234 " is stored as "1234"; the reload
            // refreshes the PIN status and last-change columns.
            try { _s.Usuarios.EstablecerPin(u.Id, pin.Trim(), _s.Session.UsuarioActual.Id); try { _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "usuario.pin.actualizar", "usuarios", u.Id.ToString(), u.NombreUsuario); } catch { }; Cargar(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void VerHistorialPin()
        {
            var u = Sel(); if (u == null) return;
            // The PIN history is fetched from the service before the dialog opens, and the dialog
            // only receives that list and the user.
            using (var f = new PinHistorialForm(u, _s.Usuarios.ListarCambiosPin(u.Id))) f.ShowDialog(this);
        }
    }
}
