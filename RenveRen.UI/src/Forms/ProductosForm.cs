/*
 * Shows products in a grid with search, category, low-stock and SAT-pending filters, plus sorting
 * by price or stock, and launches the product, stock, category, promotion, import, label and
 * export actions. Cargar does all refreshing: it reads products from the service, rebuilds the
 * category list when it has changed, filters and sorts, stores the result in _datos and refills
 * the grid in the same order. Every filter control and each successful action calls Cargar again.
 * Each grid row's Tag holds its Producto, and the cell formatter matches rows to _datos by index,
 * so rows must stay in _datos order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    public class ProductosForm : Form
    {
        private readonly AppServices _s;
        private TextBox _txtBuscar;
        private DataGridView _grid;
        private CheckBox _chkBajoStock, _chkFiscalPendiente;
        private ComboBox _categoria;
        /// <summary>
        /// Name of the sort column ("Precio" or "Exist"). _direccion cycles 0 = unsorted, 1 =
        /// descending, 2 = ascending.
        /// </summary>
        private string _orden;
        private int _direccion;
        /// <summary>
        /// Set while the category combo is being rebuilt. Changing its items and selection fires
        /// SelectedIndexChanged, which calls Cargar, and this flag makes that nested call return at
        /// once.
        /// </summary>
        private bool _cargandoCategorias;
        /// <summary>
        /// Filtered and sorted products in grid row order, so row i shows _datos[i]. The export
        /// also passes this list on.
        /// </summary>
        private List<Producto> _datos = new List<Producto>();

        public ProductosForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // Cargar needs every control built, so it runs after ConstruirUi.
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = "Productos e inventario";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1120, 620);
            MinimumSize = new Size(980, 560);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var arriba = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(8) };
            _txtBuscar = new TextBox { Dock = DockStyle.Left, Width = 320, Font = new Font("Segoe UI", 12f) };
            // Each keystroke reloads from the service and reapplies all filters.
            _txtBuscar.TextChanged += (a, b) => Cargar();
            var lb = new Label { Text = "  Buscar: ", Dock = DockStyle.Left, Width = 70, TextAlign = ContentAlignment.MiddleLeft };
            _chkBajoStock = new CheckBox { Text = "Solo bajo stock", Dock = DockStyle.Right, Width = 150, TextAlign = ContentAlignment.MiddleLeft };
            _chkBajoStock.CheckedChanged += (a, b) => Cargar();
            arriba.Controls.Add(_txtBuscar); arriba.Controls.Add(lb); arriba.Controls.Add(_chkBajoStock);
            _categoria = new ComboBox
            {
                Dock = DockStyle.Right,
                Width = 190,
                DropDownStyle = ComboBoxStyle.DropDownList,
                AccessibleName = "Filtrar por categoría"
            };
            _categoria.Items.Add("Todas las categorías");
            // The initial selection is set before the handler is attached, so it does not call
            // Cargar while the grid and later controls are still null.
            _categoria.SelectedIndex = 0;
            _categoria.SelectedIndexChanged += (a, b) => Cargar();
            arriba.Controls.Add(_categoria);
            _chkFiscalPendiente = new CheckBox
            {
                Text = "Solo pendientes SAT",
                Dock = DockStyle.Right,
                Width = 175,
                TextAlign = ContentAlignment.MiddleLeft
            };
            _chkFiscalPendiente.CheckedChanged += (a, b) => Cargar();
            arriba.Controls.Add(_chkFiscalPendiente);

            var nubeInv = new LinkLabel
            {
                Name = "InventarioInformesNube",
                Dock = DockStyle.Bottom,
                Height = 38,
                Padding = new Padding(12, 7, 12, 5),
                BackColor = Color.FromArgb(239, 245, 253),
                Text = "Inventario de esta sucursal · Respaldos, informes por correo y conexiones en Cuenta y nube",
                AccessibleName = "Consultar nube, informes y sucursales"
            };
            nubeInv.LinkClicked += (a, b) =>
            {
                // Users without "configuracion.editar" only get a pointer to the settings screen
                // and the account form is not opened.
                if (!_s.Session.TienePermiso("configuracion.editar"))
                {
                    MessageBox.Show(this,
                        "El dueño puede consultar el estado y autorizar informes desde Configuración → Cuenta y nube.",
                        "Cuenta y nube");
                    return;
                }
                using (var cuenta = new AccountCloudForm(_s, null, "informes"))
                    cuenta.ShowDialog(this);
            };
            Controls.Add(nubeInv);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Columns keep their fixed widths. Only Nombre is created with Fill and takes the
            // remaining space.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Codigo", "Código", 130));
            _grid.Columns.Add(Col("Nombre", "Producto", 280, true));
            _grid.Columns.Add(Col("Categoria", "Categoría", 140));
            _grid.Columns.Add(Col("Fiscal", "Fiscal", 105));
            _grid.Columns.Add(Col("Precio", "Precio", 100));
            _grid.Columns.Add(Col("Exist", "Exist.", 80));
            _grid.Columns.Add(Col("Min", "Mín.", 70));
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Editar(); };
            _grid.CellFormatting += ResaltarBajoStock;
            // Built-in sorting is off everywhere because it would reorder grid rows away from
            // _datos and break the index match used by ResaltarBajoStock. Precio and Exist are set
            // to Programmatic, which shows a sort glyph but leaves the actual ordering to Cargar.
            foreach (var c in _grid.Columns.Cast<DataGridViewColumn>())
                c.SortMode = DataGridViewColumnSortMode.NotSortable;
            var precioCol = _grid.Columns["Precio"];
            var existCol = _grid.Columns["Exist"];
            precioCol.SortMode = existCol.SortMode = DataGridViewColumnSortMode.Programmatic;
            _grid.ColumnHeaderMouseClick += (a, e) =>
            {
                var n = _grid.Columns[e.ColumnIndex].Name;
                if (n != "Precio" && n != "Exist") return;
                // Clicking a new column starts at 1 (descending). Repeated clicks on the same
                // column go 1 → 2 → 0 → 1, so the third click returns the list to its unsorted
                // order.
                _direccion = _orden == n ? (_direccion + 1) % 3 : 1;
                _orden = n;
                Cargar();
            };

            var botones = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 112,
                Padding = new Padding(8),
                FlowDirection = FlowDirection.LeftToRight
            };
            botones.Controls.Add(Boton("Nuevo (Ins)", UiTheme.Primario, (a, b) => Nuevo()));
            botones.Controls.Add(Boton("Editar", UiTheme.Acento, (a, b) => Editar()));
            botones.Controls.Add(Boton("Eliminar", UiTheme.Peligro, (a, b) => Eliminar()));
            botones.Controls.Add(Boton("Ajustar stock", UiTheme.Acento, (a, b) => Ajustar()));
            botones.Controls.Add(Boton("Categorías", UiTheme.TextoSuave, (a, b) => AbrirCategorias()));
            botones.Controls.Add(Boton("Promociones", UiTheme.Primario, (a, b) => AbrirPromociones()));
            botones.Controls.Add(Boton("Importar CSV", UiTheme.TextoSuave, (a, b) => Importar()));
            botones.Controls.Add(Boton("Etiquetas", UiTheme.Primario, (a, b) =>
            {
                var sel = Seleccionado();
                if (sel == null) { MessageBox.Show(this, "Selecciona un producto para imprimir sus etiquetas."); return; }
                using (var f = new EtiquetasForm(sel)) f.ShowDialog(this);
            }));
            var bExport = Boton("Exportar inventario", UiTheme.Acento, (a, b) => ExportarInventario());
            bExport.Width = 165;
            botones.Controls.Add(bExport);
            var bLote = Boton("Etiquetas por lote", UiTheme.Primario, (a, b) =>
            {
                using (var f = new EtiquetasLoteForm(_s)) f.ShowDialog(this);
            });
            bLote.Name = "AbrirEtiquetasLote";
            bLote.Width = 165;
            botones.Controls.Add(bLote);

            Controls.Add(_grid);
            Controls.Add(botones);
            Controls.Add(arriba);
            // KeyPreview lets the form see Insert even while the grid or search box has focus.
            KeyPreview = true;
            KeyDown += (a, e) => { if (e.KeyCode == Keys.Insert) Nuevo(); };
        }

        private void ExportarInventario()
        {
            if (!PermisoHelper.Asegurar(_s, this, "reportes.ver", "Exportar inventario (incluye costos y precios)"))
                return;
            // Reloads first, so the exported list reflects the current store contents under the
            // current filters.
            Cargar();
            // Builds a readable summary of the active filters to pass along with the list, for
            // example "Lista filtrada · Categoría: Todas las categorías · Solo bajo stock".
            string filtros = "Lista filtrada · Categoría: " + (_categoria.SelectedItem as string ?? "Todas las categorías");
            if (_txtBuscar.Text.Trim().Length > 0) filtros += " · Búsqueda: " + _txtBuscar.Text.Trim();
            if (_chkBajoStock.Checked) filtros += " · Solo bajo stock";
            if (_chkFiscalPendiente.Checked) filtros += " · Solo pendientes SAT";
            using (var f = new ExportarInventarioForm(_s, _datos, filtros))
                f.ShowDialog(this);
        }

        private Button Boton(string texto, Color color, EventHandler h)
        {
            var b = new Button { Text = texto, Width = 132, Height = 42, Margin = new Padding(3) };
            UiTheme.EstiloBoton(b, color);
            b.Click += h; return b;
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        private void Cargar()
        {
            // Returns immediately when triggered by the combo rebuild below. The outer call
            // finishes the load.
            if (_cargandoCategorias) return;
            string term = _txtBuscar.Text.Trim();
            var datos = _s.Productos.Listar(true);
            var seleccion = _categoria.SelectedItem as string;
            // Category names come from the loaded products, with null mapped to "(Sin categoría)".
            // They are de-duplicated and sorted, so products in "Bebidas", none and "Abarrotes"
            // give "(Sin categoría)", "Abarrotes", "Bebidas" under ordinal-free default string
            // ordering.
            var categorias = datos.Select(p => p.CategoriaNombre ?? "(Sin categoría)")
                .Distinct().OrderBy(x => x).ToArray();
            // Skips the "Todas" entry and compares the rest. The combo is rebuilt only when the
            // list differs, so ordinary reloads do not reset the dropdown.
            if (!_categoria.Items.Cast<string>().Skip(1).SequenceEqual(categorias))
            {
                _cargandoCategorias = true;
                _categoria.BeginUpdate();
                _categoria.Items.Clear();
                _categoria.Items.Add("Todas las categorías");
                _categoria.Items.AddRange(categorias);
                // Keeps the previous choice if that category still exists. Otherwise it falls back
                // to "Todas las categorías", for example after the last product of that category
                // is removed.
                _categoria.SelectedItem = seleccion != null && _categoria.Items.Contains(seleccion) ? seleccion : "Todas las categorías";
                _categoria.EndUpdate();
                _cargandoCategorias = false;
            }
            // The filters are ANDed, and each one passes everything when its control is off. Null
            // name, barcode or key count as empty text. Name matching uses the current culture,
            // while code and key matching are ordinal, and all of them ignore case.
            IEnumerable<Producto> seq = datos.Where(p => !_chkBajoStock.Checked || p.BajoStock)
                .Where(p => !_chkFiscalPendiente.Checked ||
                            !FiscalUiSupport.ProductoPreparado(p))
                .Where(p => term.Length == 0 || (p.Nombre ?? "").IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0
                            || (p.CodigoBarras ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                            || (p.Clave ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(p => _categoria.SelectedIndex <= 0 ||
                            (p.CategoriaNombre ?? "(Sin categoría)") == (string)_categoria.SelectedItem);
            if (_direccion > 0)
            {
                // Sorts by PrecioVenta when _orden is "Precio", otherwise by Existencia. With
                // _direccion 1 the order is descending, with 2 ascending.
                Func<Producto, decimal> key = p => _orden == "Precio" ? p.PrecioVenta : p.Existencia;
                seq = _direccion == 1 ? seq.OrderByDescending(key) : seq.OrderBy(key);
            }
            // The LINQ chain only runs here, so the lambdas read the checkboxes, search term and
            // combo selection as they are at this moment, after any combo rebuild.
            _datos = seq.ToList();
            // Keeps the header arrows in step with the sort state. Only the active column shows a
            // glyph, and none shows when _direccion is 0.
            foreach (string n in new[] { "Precio", "Exist" })
                _grid.Columns[n].HeaderCell.SortGlyphDirection =
                    _orden != n || _direccion == 0 ? SortOrder.None :
                    _direccion == 1 ? SortOrder.Descending : SortOrder.Ascending;
            // Rows are cleared and re-added in _datos order, which keeps row index equal to list
            // index.
            _grid.Rows.Clear();
            foreach (var p in _datos)
            {
                string faltantes = FiscalUiSupport.Faltantes(p);
                // There are three states. Prepared gives "Preparado". Not prepared with no missing
                // fields listed gives "Por revisar". Otherwise the state is "Pendiente".
                string estadoFiscal = FiscalUiSupport.ProductoPreparado(p)
                    ? "Preparado" : faltantes.Length == 0 ? "Por revisar" : "Pendiente";
                // Quantities use "0.###", so 3 shows as "3", 2.5 as "2.5" and 1.23456 as "1.235".
                int i = _grid.Rows.Add(p.CodigoBarras, p.Nombre, p.CategoriaNombre, estadoFiscal,
                    UiTheme.Money(p.PrecioVenta), p.Existencia.ToString("0.###"), p.StockMinimo.ToString("0.###"));
                // The Tag holds the product object that Seleccionado returns for every row action.
                _grid.Rows[i].Tag = p;
                _grid.Rows[i].Cells["Fiscal"].ToolTipText = FiscalUiSupport.ProductoPreparado(p)
                    ? "Datos SAT preparados para facturar."
                    : faltantes.Length == 0 ? "Abre Datos fiscales y marca la revisión."
                    : "Falta: " + faltantes;
            }
        }

        private void ResaltarBajoStock(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Skips header cells (-1) and any row index outside _datos, which guards against
            // formatting events that run while rows are being replaced.
            if (e.RowIndex < 0 || e.RowIndex >= _datos.Count) return;
            // Low-stock products turn the whole row's text red through the row's default style.
            if (_datos[e.RowIndex].BajoStock) _grid.Rows[e.RowIndex].DefaultCellStyle.ForeColor = UiTheme.Peligro;
            if (_grid.Columns[e.ColumnIndex].Name == "Fiscal")
            {
                // The Fiscal cell alone gets its own colour for the event, overriding the row
                // colour: dark success when prepared, warning otherwise.
                e.CellStyle.ForeColor = FiscalUiSupport.ProductoPreparado(_datos[e.RowIndex])
                    ? UiTheme.ExitoOscuro : UiTheme.Advertencia;
            }
        }

        private Producto Seleccionado()
        {
            // Returns null when no row is current. Callers then return quietly, except Etiquetas,
            // which shows a message.
            if (_grid.CurrentRow == null) return null;
            return _grid.CurrentRow.Tag as Producto;
        }

        private void Nuevo()
        {
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Crear producto")) return;
            // A null product opens the edit form for a new one. The grid reloads only when the
            // dialog returns OK.
            using (var f = new ProductoEditForm(_s, null))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Editar()
        {
            var p = Seleccionado(); if (p == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Editar producto")) return;
            using (var f = new ProductoEditForm(_s, p))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Eliminar()
        {
            var p = Seleccionado(); if (p == null) return;
            // Deleting uses its own permission key, "producto.eliminar", rather than
            // "productos.administrar".
            if (!PermisoHelper.Asegurar(_s, this, "producto.eliminar", "Eliminar producto")) return;
            if (MessageBox.Show("¿Eliminar (dar de baja) el producto '" + p.Nombre + "'?", "RenveRen",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Removes the product, records an audit entry with its id and name, and then reloads.
            // If Eliminar throws, nothing is logged.
            _s.Productos.Eliminar(p.Id);
            _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "producto.eliminar", "productos", p.Id.ToString(), p.Nombre);
            Cargar();
        }

        private void Ajustar()
        {
            var p = Seleccionado(); if (p == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "inventario.ajustar", "Ajustar inventario")) return;
            var nueva = PromptForm.Numero(this, "Ajustar inventario",
                "Existencia actual: " + p.Existencia.ToString("0.###") + "\nNueva existencia para " + p.Nombre + ":", p.Existencia);
            // A null result is treated as cancelling the adjustment.
            if (nueva == null) return;
            // The reason is mandatory, and an empty or whitespace-only entry stops the adjustment
            // before anything is sent.
            string motivo = PromptForm.Texto(this, "Motivo", "Motivo del ajuste (obligatorio):", "", false);
            if (string.IsNullOrWhiteSpace(motivo)) { MessageBox.Show("El motivo es obligatorio.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            try
            {
                // The store receives a difference, not an absolute value. It is measured from the
                // stock read again from the store just before the adjustment. For example, a
                // stored 10 and entering 7 sends -3.
                var actual = _s.Productos.ObtenerPorId(p.Id);
                // If the fresh read returns null, the stock value cached in the grid's product is
                // used instead.
                decimal delta = nueva.Value - (actual != null ? actual.Existencia : p.Existencia);
                _s.Productos.AjustarInventario(p.Id, delta, "ajuste", motivo, _s.Session.UsuarioActual.Id);
                // The audit text records the target stock and the reason, not the delta sent to
                // the store.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "inventario.ajustar", "productos", p.Id.ToString(), "Ajuste a " + nueva.Value.ToString("0.###") + " - " + motivo);
                Cargar();
            }
            catch (Exception ex)
            {
                // Service errors are shown as a warning. The grid is not reloaded, so it keeps
                // showing the previous stock.
                MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void AbrirCategorias()
        {
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Administrar categorías")) return;
            using (var f = new CategoriasForm(_s)) f.ShowDialog(this);
            // Reloads however the dialog closed, since category names shown in the grid and combo
            // may have changed.
            Cargar();
        }

        private void Importar()
        {
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Importar productos")) return;
            // Explains the expected column order. The file is parsed by ImportarProductos, not
            // here.
            MessageBox.Show("Selecciona un archivo CSV con estas columnas (en este orden):\n\n" +
                            "codigo, nombre, precio, costo, existencia, categoria, clave, mayoreo, minimo, clave_sat, unidad_sat, nombre_unidad_sat, objeto_impuesto, iva_porcentaje, fiscal_revisado\n\n" +
                            "• Solo 'nombre' y 'precio' son obligatorios.\n" +
                            "• Si el 'codigo' ya existe, el producto se actualiza.\n" +
                            "• Para dejarlo listo usa, por ejemplo: 01010101, H87, Pieza, 02, 16, sí.\n" +
                            "• Puedes exportar tu lista desde Excel como CSV.",
                "Importar productos", MessageBoxButtons.OK, MessageBoxIcon.Information);
            using (var dlg = new OpenFileDialog { Filter = "Archivos CSV (*.csv)|*.csv|Texto (*.txt)|*.txt|Todos|*.*" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The result carries created, updated and error counts plus detail messages.
                    var r = _s.Productos.ImportarProductos(dlg.FileName, _s.Session.UsuarioActual.Id);
                    // The audit entry has no entity name or id, only the three counts.
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "producto.importar", null, null, "Creados " + r.Creados + ", actualizados " + r.Actualizados + ", errores " + r.Errores);
                    Cargar();
                    string msg = "Importación terminada:\n\n• Creados: " + r.Creados + "\n• Actualizados: " + r.Actualizados + "\n• Con error: " + r.Errores;
                    // Detail lines are appended only when the import returned any. The icon
                    // becomes a warning when at least one row failed.
                    if (r.Mensajes.Count > 0) msg += "\n\nDetalles:\n" + string.Join("\n", r.Mensajes);
                    MessageBox.Show(msg, "Importar productos", MessageBoxButtons.OK, r.Errores > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("No se pudo importar:\n" + ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void AbrirPromociones()
        {
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Administrar promociones")) return;
            // No reload follows this dialog.
            using (var f = new PromocionesForm(_s)) f.ShowDialog(this);
        }
    }
}
