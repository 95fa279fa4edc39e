/*
 * Lists promotions in a grid filtered by a search box, and opens the create, edit and delete
 * actions on them. Cargar reloads the full list from the promotions service on every change of the
 * search text and after each successful action, rebuilding _datos and the grid rows together. The
 * actions read the current promotion through Sel and check the "productos.administrar" permission
 * through PermisoHelper. The list is reloaded only when the edit dialog returns OK or a delete is
 * confirmed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    /// <summary>Catálogo de promociones.</summary>
    public class PromocionesForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        private TextBox _buscar;
        /// <summary>
        /// _datos holds exactly the promotions shown. Each grid row keeps its promotion in Tag,
        /// which Sel reads, so rows must only ever be added from it.
        /// </summary>
        private List<Promocion> _datos = new List<Promocion>();

        public PromocionesForm(AppServices s)
        {
            _s = s;
            Text = "Promociones"; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(900, 560);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Width = ClientSize.Width, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Promociones", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            header.Controls.Add(new Label { Text = "Buscar", ForeColor = Color.White, Left = 584, Top = 15, Width = 58, Anchor = AnchorStyles.Top | AnchorStyles.Right });
            _buscar = new TextBox { Width = 235, Height = 28, Left = 649, Top = 11, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _buscar.TextChanged += (s, e) => Cargar();
            // BringToFront keeps the search box above the title label, which fills the whole
            // header.
            header.Controls.Add(_buscar); _buscar.BringToFront();

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Nombre", "Promoción", 200, fill: true));
            _grid.Columns.Add(Col("Producto", "Producto", 200));
            _grid.Columns.Add(Col("Tipo", "Tipo", 105));
            _grid.Columns.Add(Col("Precio", "Precio promo", 120, right: true));
            _grid.Columns.Add(Col("Activa", "Activa", 80));
            _grid.Columns.Add(Col("Vigencia", "Vigencia", 130));
            // RowIndex is -1 for the header row, so double-clicking a column header does not open
            // the editor.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Editar(); };

            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            footer.Controls.Add(Boton("Nueva", UiTheme.Primario, () => Nuevo()));
            footer.Controls.Add(Boton("Editar", UiTheme.Acento, () => Editar()));
            footer.Controls.Add(Boton("Eliminar", UiTheme.Peligro, () => Eliminar()));

            // WinForms docks the last-added control first, so the header takes the top and the
            // footer the bottom, and the grid, added first, fills the space left between them.
            Controls.Add(_grid); Controls.Add(footer); Controls.Add(header);
            Cargar();
        }

        private Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 150, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c); b.Click += (s, e) => a(); return b;
        }
        /// <summary>
        /// With fill, the name column takes the width left by the fixed-width columns; right aligns
        /// the price to the right.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void Cargar()
        {
            string filtro = _buscar.Text.Trim();
            // Inactive promotions are included. The filter is a case-insensitive substring match
            // on promotion name, product name or barcode, with null values treated as empty. An
            // empty filter keeps everything, and typing "agua" keeps any promotion whose product
            // name contains "Agua".
            _datos = _s.Promociones.Listar(soloActivas: false).FindAll(p =>
                filtro.Length == 0
                || (p.Nombre ?? "").IndexOf(filtro, StringComparison.CurrentCultureIgnoreCase) >= 0
                || (p.ProductoNombre ?? "").IndexOf(filtro, StringComparison.CurrentCultureIgnoreCase) >= 0
                || (p.ProductoCodigoBarras ?? "").IndexOf(filtro, StringComparison.CurrentCultureIgnoreCase) >= 0);
            _grid.Rows.Clear();
            foreach (var p in _datos)
            {
                // Shows each bound as day/month, with a dash for an open end, so a promotion
                // without dates reads "— a —".
                string vig = (p.Desde.HasValue ? p.Desde.Value.ToString("dd/MM") : "—")
                           + " a " + (p.Hasta.HasValue ? p.Hasta.Value.ToString("dd/MM") : "—");
                // Rows.Add returns the new row's index, which is used to attach the promotion as
                // Tag.
                int r = _grid.Rows.Add(p.Nombre, p.ProductoNombre, p.Tipo == "dos_por_uno" ? "2x1" : "Precio",
                    p.Tipo == "dos_por_uno" ? "—" : UiTheme.Money(p.PrecioPromo), p.Activa ? "Sí" : "No", vig);
                _grid.Rows[r].Tag = p;
            }
        }

        private Promocion Sel()
        {
            if (_grid.CurrentRow == null) return null;
            // Returns null when the current row carries no promotion, so callers simply do
            // nothing.
            return _grid.CurrentRow.Tag as Promocion;
        }
        private void Nuevo()
        {
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Crear promoción")) return;
            using (var f = new PromocionEditForm(_s, null)) if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }
        private void Editar()
        {
            // The selection is checked before the permission prompt, so nothing happens when no
            // row is current.
            var p = Sel(); if (p == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Editar promoción")) return;
            using (var f = new PromocionEditForm(_s, p)) if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }
        private void Eliminar()
        {
            var p = Sel(); if (p == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Eliminar promoción")) return;
            if (MessageBox.Show("¿Eliminar la promoción '" + p.Nombre + "'?", "RenveRen",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The delete goes by Id, then the list is reloaded from the service so the removed row
            // disappears.
            _s.Promociones.Eliminar(p.Id);
            Cargar();
        }
    }
}
