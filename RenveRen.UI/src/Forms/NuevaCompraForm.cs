/*
 * Builds a purchase (stock entry) in memory and saves it through the purchase service. `_lineas`
 * is the only store of the lines, and `Refrescar` rebuilds the grid and the total from it after
 * every change, so grid row i always shows `_lineas[i]`. `Quitar` depends on that match. Products
 * come from a search dialog followed by two numeric prompts, and picking a product already in the
 * list merges it into the existing line. `Guardar` sends the lines, the selected supplier id, the
 * trimmed note, the cost-update flag and the current user id to `RegistrarCompra`, then writes an
 * audit entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Dtos;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    public class NuevaCompraForm : Form
    {
        private readonly AppServices _s;
        private ComboBox _cboProveedor;
        private TextBox _txtNota;
        private CheckBox _chkActualizarCosto;
        private DataGridView _grid;
        private Label _lblTotal;
        /// <summary>
        /// The grid mirrors this list by position, so the grid must never be reordered or edited on
        /// its own.
        /// </summary>
        private readonly List<CompraLinea> _lineas = new List<CompraLinea>();

        public NuevaCompraForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // On an empty list this sets the total label to a zero total before the form is shown.
            Refrescar();
        }

        private void ConstruirUi()
        {
            Text = "Nueva compra / entrada de mercancía";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 560);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            Panel cab = new Panel { Dock = DockStyle.Top, Height = 100, Padding = new Padding(12) };
            cab.Controls.Add(new Label { Text = "Proveedor:", Left = 12, Top = 14, Width = 80 });
            _cboProveedor = new ComboBox { Left = 96, Top = 10, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
            cab.Controls.Add(_cboProveedor);
            Button btnPro = new Button { Text = "+ Proveedor", Left = 404, Top = 8, Width = 130, Height = 28 };
            UiTheme.EstiloBoton(btnPro, UiTheme.Acento); btnPro.Height = 28;
            btnPro.Click += delegate { NuevoProveedor(); };
            cab.Controls.Add(btnPro);

            cab.Controls.Add(new Label { Text = "Nota:", Left = 12, Top = 56, Width = 80 });
            _txtNota = new TextBox { Left = 96, Top = 52, Width = 438, Height = 28 };
            cab.Controls.Add(_txtNota);
            _chkActualizarCosto = new CheckBox { Text = "Actualizar el costo de los productos con esta compra", Left = 552, Top = 12, Width = 200, Height = 60, Checked = true };
            cab.Controls.Add(_chkActualizarCosto);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Producto", "Producto", 360, true));
            _grid.Columns.Add(Col("Cantidad", "Cantidad", 110, true));
            _grid.Columns.Add(Col("Costo", "Costo unit.", 120, true));
            _grid.Columns.Add(Col("Subtotal", "Subtotal", 140, true));

            Panel pie = new Panel { Dock = DockStyle.Bottom, Height = 110, Padding = new Padding(12) };
            Button bAdd = new Button { Text = "Agregar producto (Ins)", Left = 12, Top = 8, Width = 220, Height = 40 };
            UiTheme.EstiloBoton(bAdd, UiTheme.Primario); bAdd.Click += delegate { AgregarProducto(); };
            Button bDel = new Button { Text = "Quitar", Left = 244, Top = 8, Width = 120, Height = 40 };
            UiTheme.EstiloBoton(bDel, UiTheme.TextoSuave); bDel.Click += delegate { Quitar(); };
            _lblTotal = new Label { Left = 400, Top = 8, Width = 340, Height = 40, Font = UiTheme.FuenteGrande, TextAlign = ContentAlignment.MiddleRight };
            Button bGuardar = new Button { Text = "Guardar compra", Left = 12, Top = 56, Width = 220, Height = 44 };
            UiTheme.EstiloBoton(bGuardar, null); bGuardar.Click += delegate { Guardar(); };
            Button bCancel = new Button { Text = "Cancelar", Left = 244, Top = 56, Width = 120, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(bCancel, UiTheme.TextoSuave);
            pie.Controls.Add(bAdd); pie.Controls.Add(bDel); pie.Controls.Add(_lblTotal); pie.Controls.Add(bGuardar); pie.Controls.Add(bCancel);

            // The Fill grid is added before the two panels so that they are docked first and the
            // grid takes only the space left between them.
            Controls.Add(_grid);
            Controls.Add(pie);
            Controls.Add(cab);
            CancelButton = bCancel;
            // `KeyPreview` lets the form see Insert even while the grid or a text box has focus.
            KeyPreview = true;
            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Insert) AgregarProducto();
            };
            CargarProveedores();
        }

        /// <summary>
        /// Builds a non-sortable text column, because sorting would break the index match between
        /// grid rows and `_lineas`. The Producto column is switched to Fill so it takes the
        /// leftover width. Every other column with `right` set is right-aligned, which covers
        /// quantity, cost and subtotal.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool right = false)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn();
            c.Name = name; c.HeaderText = header; c.Width = w; c.SortMode = DataGridViewColumnSortMode.NotSortable;
            if (name == "Producto") c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right && name != "Producto") c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        /// <summary>
        /// The first item carries a null id, meaning no supplier, and is reselected on every
        /// reload.
        /// </summary>
        private void CargarProveedores()
        {
            _cboProveedor.Items.Clear();
            _cboProveedor.Items.Add(new ItemProv(null, "(Sin proveedor)"));
            foreach (Proveedor p in _s.Proveedores.Listar(true))
                _cboProveedor.Items.Add(new ItemProv(p.Id, p.Nombre));
            _cboProveedor.SelectedIndex = 0;
        }

        /// <summary>
        /// Combo entry that pairs a supplier id with its name. `ToString` provides the text the
        /// ComboBox shows.
        /// </summary>
        private class ItemProv
        {
            public int? Id { get; private set; }
            public string Nombre { get; private set; }
            public ItemProv(int? id, string nombre) { Id = id; Nombre = nombre; }
            public override string ToString() { return Nombre; }
        }

        private void NuevoProveedor()
        {
            using (ProveedorEditForm f = new ProveedorEditForm(_s, null))
            {
                // The list is reloaded only on OK. The selection then returns to "(Sin proveedor)"
                // rather than to the new supplier.
                if (f.ShowDialog(this) == DialogResult.OK) CargarProveedores();
            }
        }

        /// <summary>
        /// Cancelling the search or either prompt leaves the list untouched. Quantity must be above
        /// zero, while a zero cost is accepted. The cost prompt starts from the product's current
        /// cost.
        /// </summary>
        private void AgregarProducto()
        {
            Producto prod = null;
            using (BuscarProductoForm bp = new BuscarProductoForm(_s, ""))
            {
                if (bp.ShowDialog(this) == DialogResult.OK) prod = bp.Seleccionado;
            }
            if (prod == null) return;

            decimal? cant = PromptForm.Numero(this, "Cantidad", "Cantidad comprada de " + prod.Nombre + ":", 1m);
            if (!cant.HasValue || cant <= 0) return;
            decimal? costo = PromptForm.Numero(this, "Costo", "Costo unitario de " + prod.Nombre + ":", prod.Costo);
            if (!costo.HasValue || costo < 0) return;

            // Matching is by product id. For example, an existing line of 2 units at 10 plus a new
            // entry of 3 units at 12 becomes 5 units at 12: the last cost replaces the old one for
            // the whole line instead of being averaged.
            CompraLinea existente = _lineas.Find(delegate(CompraLinea x) { return x.ProductoId == prod.Id; });
            if (existente != null)
            {
                existente.Cantidad += cant.Value;
                existente.CostoUnitario = costo.Value;
            }
            else
            {
                _lineas.Add(new CompraLinea { ProductoId = prod.Id, Nombre = prod.Nombre, Cantidad = cant.Value, CostoUnitario = costo.Value });
            }
            Refrescar();
        }

        /// <summary>
        /// Removes the line at the grid's current row. The range check ignores any row index that
        /// has no matching line.
        /// </summary>
        private void Quitar()
        {
            if (_grid.CurrentRow == null) return;
            int idx = _grid.CurrentRow.Index;
            if (idx < 0 || idx >= _lineas.Count) return;
            _lineas.RemoveAt(idx);
            Refrescar();
        }

        /// <summary>
        /// Quantities show up to three decimals, so 2.5 prints as "2.5" and 3 as "3". The total is
        /// the sum of each line's `Subtotal`.
        /// </summary>
        private void Refrescar()
        {
            _grid.Rows.Clear();
            decimal total = 0m;
            foreach (CompraLinea l in _lineas)
            {
                _grid.Rows.Add(l.Nombre, l.Cantidad.ToString("0.###"), UiTheme.Money(l.CostoUnitario), UiTheme.Money(l.Subtotal));
                total += l.Subtotal;
            }
            _lblTotal.Text = "TOTAL: " + UiTheme.Money(total);
        }

        /// <summary>
        /// With no lines, only a message is shown and the service is never called.
        /// </summary>
        private void Guardar()
        {
            if (_lineas.Count == 0)
            {
                MessageBox.Show("Agregue al menos un producto.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // The cast holds because the combo is a DropDownList filled only with `ItemProv`
                // items, and index 0 is selected on load.
                int? proveedorId = ((ItemProv)_cboProveedor.SelectedItem).Id;
                Compra c = _s.Compras.RegistrarCompra(proveedorId, _lineas, _txtNota.Text.Trim(),
                    _chkActualizarCosto.Checked, _s.Session.UsuarioActual.Id);
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "compra", "compras", c.Id.ToString(),
                    "Compra #" + c.Id + " total " + UiTheme.Money(c.Total));
                MessageBox.Show("Compra registrada. Inventario actualizado.\nTotal: " + UiTheme.Money(c.Total),
                    "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // On any failure the form stays open with its lines intact, and the exception
                // message is shown as a warning.
                MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
