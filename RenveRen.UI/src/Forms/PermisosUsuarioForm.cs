/*
 * Edits one user's permission overrides on top of the permissions of the user's role. `Cargar`
 * reads the full permission list, the role's permission keys and the user's stored overrides. It
 * then fills one row per permission, tagged with its `Permiso`, with an editable state combo and a
 * computed "Efectivo" column. `Guardar` compares each row's state with the override loaded at
 * start and calls `EstablecerOverride` only for rows that changed. When the edited user is the one
 * logged in, it restarts the session with freshly computed permissions, then writes an audit
 * entry.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    public class PermisosUsuarioForm : Form
    {
        private readonly AppServices _s;
        private readonly Usuario _usuario;
        private DataGridView _grid;
        private List<Permiso> _permisos;
        /// <summary>
        /// Role permissions are held by `Clave`, while `_overrides` is keyed by permission `Id`:
        /// true forces a grant, false forces a removal, and a missing key follows the role.
        /// </summary>
        private HashSet<string> _permisosRol;
        private Dictionary<int, bool> _overrides;
        /// <summary>
        /// The combo values also serve as the state markers and are compared by string equality.
        /// </summary>
        private const string SegunRol = "Según rol", Conceder = "Conceder", Quitar = "Quitar";

        public PermisosUsuarioForm(AppServices s, Usuario usuario)
        {
            _s = s;
            _usuario = usuario;
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = "Permisos de " + _usuario.Nombre + " (" + _usuario.RolNombre + ")";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 520);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            Label info = new Label { Dock = DockStyle.Top, Height = 48, Padding = new Padding(12, 8, 12, 0),
                ForeColor = UiTheme.TextoSuave, Text = "«Según rol» usa el permiso heredado del rol. «Conceder» o «Quitar» lo fuerzan para este usuario." };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.ReadOnly = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            DataGridViewTextBoxColumn colPerm = new DataGridViewTextBoxColumn { Name = "Permiso", HeaderText = "Permiso", ReadOnly = true };
            colPerm.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            DataGridViewComboBoxColumn colEstado = new DataGridViewComboBoxColumn { Name = "Estado", HeaderText = "Estado", Width = 150, FlatStyle = FlatStyle.Flat };
            colEstado.Items.AddRange(new object[] { SegunRol, Conceder, Quitar });
            DataGridViewTextBoxColumn colEfectivo = new DataGridViewTextBoxColumn { Name = "Efectivo", HeaderText = "Efectivo", Width = 110, ReadOnly = true };
            colEfectivo.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _grid.Columns.Add(colPerm); _grid.Columns.Add(colEstado); _grid.Columns.Add(colEfectivo);
            _grid.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs e)
            {
                // RowIndex is -1 for the header row; Mono also raises this from Rows.Add, before Cargar sets the Tag.
                if (e.RowIndex >= 0 && e.ColumnIndex == colEstado.Index && _grid.Rows[e.RowIndex].Tag != null) ActualizarEfectivo(e.RowIndex);
            };
            // A combo cell normally commits only when the cell loses focus. Committing on the
            // dirty flag makes `CellValueChanged` fire as soon as an option is picked, so
            // "Efectivo" updates right away.
            _grid.CurrentCellDirtyStateChanged += delegate
            {
                if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            Panel pie = new Panel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(12, 8, 12, 8) };
            Button btnGuardar = new Button { Text = "Guardar", Dock = DockStyle.Right, Width = 160 };
            UiTheme.EstiloBoton(btnGuardar, null); btnGuardar.Click += delegate { Guardar(); };
            Button btnCancelar = new Button { Text = "Cancelar", Dock = DockStyle.Right, Width = 140, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            pie.Controls.Add(btnGuardar); pie.Controls.Add(new Label { Dock = DockStyle.Right, Width = 10 }); pie.Controls.Add(btnCancelar);

            Controls.Add(_grid);
            Controls.Add(pie);
            Controls.Add(info);
            CancelButton = btnCancelar;
        }

        /// <summary>
        /// `_overrides` keeps the loaded state and is the baseline `Guardar` compares against, so
        /// it must not be changed while the form is open.
        /// </summary>
        private void Cargar()
        {
            _permisos = _s.Usuarios.ListarPermisos();
            _permisosRol = _s.Usuarios.PermisosDeRol(_usuario.RolId);
            _overrides = _s.Usuarios.ObtenerOverrides(_usuario.Id);
            _grid.Rows.Clear();
            foreach (Permiso p in _permisos)
            {
                string estado = SegunRol;
                if (_overrides.ContainsKey(p.Id)) estado = _overrides[p.Id] ? Conceder : Quitar;
                // When `Descripcion` is null, the key appears both as the label and in brackets.
                int fila = _grid.Rows.Add((p.Descripcion ?? p.Clave) + "  [" + p.Clave + "]", estado, "");
                // The Tag is set only after `Rows.Add`, so the initial "Efectivo" value is filled
                // here by an explicit call.
                _grid.Rows[fila].Tag = p;
                ActualizarEfectivo(fila);
            }
        }

        /// <summary>
        /// A null state cell counts as "Según rol", and the role check looks the permission up by
        /// `Clave`. For example, "Quitar" on a permission the role grants shows "No" in red.
        /// </summary>
        private void ActualizarEfectivo(int rowIndex)
        {
            Permiso p = (Permiso)_grid.Rows[rowIndex].Tag;
            string estado = (_grid.Rows[rowIndex].Cells["Estado"].Value ?? SegunRol).ToString();
            bool efectivo;
            if (estado == Conceder) efectivo = true;
            else if (estado == Quitar) efectivo = false;
            else efectivo = estado == SegunRol && _permisosRol.Contains(p.Clave);
            DataGridViewCell c = _grid.Rows[rowIndex].Cells["Efectivo"];
            c.Value = efectivo ? "Sí" : "No";
            c.Style.ForeColor = efectivo ? UiTheme.Primario : UiTheme.Peligro;
        }

        /// <summary>
        /// For example, a permission loaded with an override of true and now set to "Según rol"
        /// gives new = null and old = true, so `EstablecerOverride` is called with null. Unchanged
        /// rows make no call. Overrides already sent before an exception are not rolled back here,
        /// and the form stays open showing the message.
        /// </summary>
        private void Guardar()
        {
            try
            {
                foreach (DataGridViewRow fila in _grid.Rows)
                {
                    Permiso p = (Permiso)fila.Tag;
                    string estado = (fila.Cells["Estado"].Value ?? SegunRol).ToString();
                    bool? nuevo = estado == Conceder ? true : (estado == Quitar ? false : (bool?)null);
                    bool? anterior = _overrides.ContainsKey(p.Id) ? _overrides[p.Id] : (bool?)null;
                    if (nuevo != anterior) _s.Usuarios.EstablecerOverride(_usuario.Id, p.Id, nuevo);
                }
                // When editing one's own account, the session is restarted with recomputed
                // effective permissions so the changes apply without logging in again.
                if (_usuario.Id == _s.Session.UsuarioActual.Id)
                    _s.Session.Iniciar(_s.Session.UsuarioActual, _s.Usuarios.PermisosEfectivos(_usuario.Id));
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "usuario.permisos", "usuarios", _usuario.Id.ToString(), _usuario.NombreUsuario);
                MessageBox.Show("Permisos actualizados.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
