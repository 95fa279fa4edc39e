/*
 * Shows the supplier list in a grid and lets the user add, edit or delete suppliers. The
 * constructor builds the grid and a bottom button bar, then calls Cargar, which fetches the list
 * from the supplier service and rebuilds every row. Nuevo and Editar open ProveedorEditForm
 * modally and reload only when it closes with OK. Eliminar resolves the row through Sel, asks for
 * confirmation, deletes by Id, writes an audit entry and reloads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    public class ProveedoresForm : Form
    {
        /// <summary>
        /// Each row's Tag holds its Proveedor from _datos, so Sel returns the right supplier even
        /// after the grid is sorted.
        /// </summary>
        private readonly AppServices _s;
        private DataGridView _grid;
        /// <summary>
        /// Replaced wholesale by each Cargar call, so it always matches the rows currently in the
        /// grid.
        /// </summary>
        private List<Proveedor> _datos = new List<Proveedor>();

        public ProveedoresForm(AppServices s)
        {
            _s = s;
            Text = "Proveedores";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(720, 500);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Nombre", "Nombre", 220, true));
            _grid.Columns.Add(Col("Contacto", "Contacto", 180));
            _grid.Columns.Add(Col("Telefono", "Teléfono", 150));
            // Double-clicking a column header gives RowIndex -1, which this check ignores.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Editar(); };

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            bottom.Controls.Add(Boton("Nuevo", UiTheme.Primario, (a, e) => Nuevo()));
            bottom.Controls.Add(Boton("Editar", UiTheme.Acento, (a, e) => Editar()));
            bottom.Controls.Add(Boton("Eliminar", UiTheme.Peligro, (a, e) => Eliminar()));

            // The grid is added before the button bar, so the bar docks first at the bottom and
            // the grid fills the space left over.
            Controls.Add(_grid);
            Controls.Add(bottom);
            Cargar();
        }

        private Button Boton(string t, Color c, EventHandler h)
        {
            var b = new Button { Text = t, Width = 150, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += h;
            return b;
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        private void Cargar()
        {
            _datos = _s.Proveedores.Listar(true);
            _grid.Rows.Clear();
            // Rows.Add returns the new row's index, which is used right away to attach the
            // supplier to that row.
            foreach (var v in _datos) _grid.Rows[_grid.Rows.Add(v.Nombre, v.Contacto, v.Telefono)].Tag = v;
        }

        private Proveedor Sel()
        {
            if (_grid.CurrentRow == null) return null;
            // A row without a supplier in its Tag returns null, so callers treat it like having
            // nothing selected.
            return _grid.CurrentRow.Tag as Proveedor;
        }

        private void Nuevo()
        {
            // No supplier is passed, and the grid is reloaded only on OK, so cancelling leaves it
            // untouched.
            using (var f = new ProveedorEditForm(_s, null))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Editar()
        {
            var p = Sel();
            if (p == null) return;
            using (var f = new ProveedorEditForm(_s, p))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Eliminar()
        {
            var p = Sel();
            if (p == null) return;
            // Any answer other than Yes leaves the supplier in place.
            if (MessageBox.Show("¿Eliminar el proveedor '" + p.Nombre + "'?", "RenveRen",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            _s.Proveedores.Eliminar(p.Id);
            // The audit entry is written only after the delete call returns, so if Eliminar
            // throws, both the audit and the reload are skipped.
            _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "proveedor.eliminar", "proveedores", p.Id.ToString(), p.Nombre);
            Cargar();
        }
    }
}
