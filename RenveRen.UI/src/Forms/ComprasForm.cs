/*
 * Lists purchases in a grid, filtered by a date range and by one supplier or all of them, and lets
 * the user record new purchases or view one in detail. ConstruirUi fills the supplier box before
 * the constructor's first Cargar, so a selection exists when filtering starts. Cargar replaces
 * _datos and refills the grid, keeping each purchase in its row's Tag. A double-click reads that
 * Tag, fetches the purchase again by Id and shows its lines in a message box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    public class ComprasForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private ComboBox _cboProveedor;
        private DataGridView _grid;
        /// <summary>
        /// Starts empty and is replaced as a whole on each Cargar, never edited in place.
        /// </summary>
        private List<Compra> _datos = new List<Compra>();

        public ComprasForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = "Compras";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(820, 560);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var pnlTop = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(8) };
            pnlTop.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 18, Width = 32 });
            _dtDesde = new DateTimePicker { Left = 44, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
            pnlTop.Controls.Add(new Label { Text = "Al:", Left = 174, Top = 18, Width = 26 });
            _dtHasta = new DateTimePicker { Left = 202, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            pnlTop.Controls.Add(_dtDesde); pnlTop.Controls.Add(_dtHasta);

            _cboProveedor = new ComboBox { Left = 336, Top = 14, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            pnlTop.Controls.Add(_cboProveedor);

            var btnFiltrar = new Button { Text = "Filtrar", Left = 566, Top = 12, Width = 90, Height = 32 };
            UiTheme.EstiloBoton(btnFiltrar, UiTheme.Acento);
            // Height is set again after EstiloBoton, so the button stays 32 high whatever the
            // styling does.
            btnFiltrar.Height = 32;
            btnFiltrar.Click += delegate { Cargar(); };
            var btnNueva = new Button { Text = "Nueva compra", Left = 664, Top = 12, Width = 140, Height = 32 };
            UiTheme.EstiloBoton(btnNueva);
            btnNueva.Height = 32;
            btnNueva.Click += delegate { Nueva(); };
            pnlTop.Controls.Add(btnFiltrar); pnlTop.Controls.Add(btnNueva);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Set after EstiloGrid so the fixed widths given in Col are kept, and only the
            // supplier column stretches.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Id", "#", 60));
            _grid.Columns.Add(Col("Fecha", "Fecha", 160));
            _grid.Columns.Add(Col("Proveedor", "Proveedor", 240, true));
            _grid.Columns.Add(Col("Usuario", "Registró", 160));
            _grid.Columns.Add(Col("Total", "Total", 140));
            // A negative RowIndex means the header was clicked, and that shows nothing.
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) VerDetalle(); };

            // The Fill grid is added before the Top panel, so WinForms docks the panel first and
            // the grid takes the space left over.
            Controls.Add(_grid);
            Controls.Add(pnlTop);
            CargarProveedores();
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (name == "Total") c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        /// <summary>
        /// The first entry, with a null Id, stands for no supplier filter. Rebuilding the list
        /// always sets the selection back to that entry.
        /// </summary>
        private void CargarProveedores()
        {
            _cboProveedor.Items.Clear();
            _cboProveedor.Items.Add(new ItemProv(null, "(Todos los proveedores)"));
            foreach (Proveedor p in _s.Proveedores.Listar(true)) _cboProveedor.Items.Add(new ItemProv(p.Id, p.Nombre));
            _cboProveedor.SelectedIndex = 0;
        }

        private void Cargar()
        {
            int? prov = null;
            // A null Id, from the "all suppliers" entry, is passed on unchanged as the supplier
            // filter.
            if (_cboProveedor.SelectedItem != null) prov = ((ItemProv)_cboProveedor.SelectedItem).Id;
            _datos = _s.Compras.Listar(_dtDesde.Value, _dtHasta.Value, prov);
            _grid.Rows.Clear();
            // Rows.Add returns the new row's index, which is used to set that row's Tag to its
            // purchase.
            foreach (Compra c in _datos)
                _grid.Rows[_grid.Rows.Add(c.Id, c.Fecha.ToString("dd/MM/yyyy HH:mm"), string.IsNullOrEmpty(c.ProveedorNombre) ? "(sin proveedor)" : c.ProveedorNombre, c.UsuarioNombre, UiTheme.Money(c.Total))].Tag = c;
        }

        private void Nueva()
        {
            // The supplier list is rebuilt before reloading, so the filter goes back to all
            // suppliers and the new purchase shows up if it falls within the dates.
            using (var frm = new NuevaCompraForm(_s))
                if (frm.ShowDialog(this) == DialogResult.OK) { CargarProveedores(); Cargar(); }
        }

        private void VerDetalle()
        {
            // Each row keeps its purchase in Tag, so a sorted grid still picks the one shown. A row
            // without one shows nothing.
            var fila = _grid.CurrentRow.Tag as Compra;
            if (fila == null) return;
            // Fetched again by Id, and its lines come from this result. If the purchase can't be
            // found, nothing is shown.
            Compra c = _s.Compras.ObtenerPorId(fila.Id);
            if (c == null) return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Compra #" + c.Id + "   " + c.Fecha.ToString("dd/MM/yyyy HH:mm"));
            sb.AppendLine("Proveedor: " + (string.IsNullOrEmpty(c.ProveedorNombre) ? "(sin proveedor)" : c.ProveedorNombre));
            if (!string.IsNullOrWhiteSpace(c.Nota)) sb.AppendLine("Nota: " + c.Nota);
            sb.AppendLine();
            foreach (DetalleCompra d in c.Detalles)
                sb.AppendLine(d.ProductoNombre + "  x" + d.Cantidad.ToString("0.###") + "  @ " + UiTheme.Money(d.CostoUnitario) + "  = " + UiTheme.Money(d.Subtotal));
            sb.AppendLine();
            sb.AppendLine("TOTAL: " + UiTheme.Money(c.Total));
            MessageBox.Show(sb.ToString(), "Detalle de compra", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Combo box entry. ToString supplies the text shown, and Id, null for the "all" entry, is
        /// the filter value.
        /// </summary>
        private class ItemProv
        {
            public int? Id { get; private set; }
            public string Nombre { get; private set; }
            public ItemProv(int? id, string nombre) { Id = id; Nombre = nombre; }
            public override string ToString() { return Nombre; }
        }
    }
}
