/*
 * Lets the user pick several products, give each a label count and open the label print dialog
 * with them as one batch. The grid is only a filtered view rebuilt from the product list on every
 * filter change. Checkbox and quantity edits flow through CellValueChanged into id-keyed
 * collections, so the batch survives filtering. Every rebuild, bulk action and print first calls
 * CommitGrid, which must succeed. The _loading flag keeps the grid events from treating rows added
 * during a rebuild as user edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;
using RenveRen.Printing;

namespace RenveRen.UI.Forms;

public sealed class EtiquetasLoteForm : Form
{
    /// <summary>
    /// Full product list loaded once in the constructor; filtering, bulk selection and CreateBatch
    /// all read from it rather than from the grid.
    /// </summary>
    private readonly List<Producto> _products;
    private readonly TextBox _search = new TextBox { Name = "BuscarProductosLote", AccessibleName = "Buscar productos para etiquetas", Width = 260 };
    private readonly ComboBox _category = new ComboBox { Name = "CategoriaLote", AccessibleName = "Categoría para etiquetas", Width = 230, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Nombre" };
    private readonly CheckBox _onlySelected = new CheckBox { Text = "Solo incluidos", AutoSize = true };
    private readonly DataGridView _grid = new DataGridView { Name = "ProductosEtiquetasLote", AccessibleName = "Productos y cantidades del lote", Dock = DockStyle.Fill };
    private readonly Label _summary = new Label { Name = "ResumenLote", AutoSize = true, ForeColor = UiTheme.Primario };
    private readonly Label _status = new Label { Name = "EstadoLote", AutoSize = true, ForeColor = System.Drawing.Color.Firebrick, MaximumSize = new System.Drawing.Size(900, 0) };
    private readonly Button _review;
    /// <summary>
    /// True only while LoadProducts adds rows, so the validation and value-changed handlers skip
    /// those programmatic changes.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Ids of products in the batch, kept independently of which rows are visible.
    /// </summary>
    private readonly HashSet<int> _selected = new HashSet<int>();
    /// <summary>
    /// Quantities the user has typed, by product id. An entry stays after the product is unticked
    /// or the batch is emptied, so re-including it restores the old count.
    /// </summary>
    private readonly Dictionary<int, int> _quantities = new Dictionary<int, int>();

    public EtiquetasLoteForm(AppServices services)
    {
        _products = services.Productos.Listar(true).Select(p => p.Copiar()).ToList();
        Text = "Etiquetas por lote";
        Name = "EtiquetasPorLote";
        Font = UiTheme.FuenteBase;
        BackColor = System.Drawing.Color.White;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new System.Drawing.Size(1050, 650);
        MinimumSize = new System.Drawing.Size(780, 550);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 6 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        for (var i = 0; i < 3; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var heading = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        heading.Controls.Add(new Label { Text = "Distintos productos, una misma impresión", Font = UiTheme.FuenteTitulo, AutoSize = true, MaximumSize = new System.Drawing.Size(900, 0) });
        heading.Controls.Add(new Label { Text = "Marca los productos e indica cuántas etiquetas quieres de cada uno. Cambiar el filtro conserva tu selección. Máximo 1000 etiquetas por lote.", AutoSize = true, MaximumSize = new System.Drawing.Size(900, 0), ForeColor = UiTheme.TextoSuave, Margin = new Padding(0, 6, 0, 12) });
        layout.Controls.Add(heading, 0, 0);

        var filters = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        filters.Controls.Add(new Label { Text = "Buscar", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        filters.Controls.Add(_search);
        filters.Controls.Add(new Label { Text = "Categoría", AutoSize = true, Margin = new Padding(10, 6, 6, 0) });
        filters.Controls.Add(_category);
        filters.Controls.Add(_onlySelected);
        layout.Controls.Add(filters, 0, 1);

        UiTheme.EstiloGrid(_grid);
        _grid.ReadOnly = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Incluir", HeaderText = "Incluir", Width = 65, SortMode = DataGridViewColumnSortMode.NotSortable });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Cantidad", HeaderText = "Etiquetas", Width = 85, ValueType = typeof(int), SortMode = DataGridViewColumnSortMode.NotSortable });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Codigo", HeaderText = "Código", ReadOnly = true, Width = 150 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Producto", HeaderText = "Producto", ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 180 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Categoria", HeaderText = "Categoría", ReadOnly = true, Width = 140 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Precio", HeaderText = "Precio", ReadOnly = true, Width = 95 });
        // A checkbox edit is committed as soon as it is clicked, so CellValueChanged updates the
        // selection and summary at once instead of when the cell loses focus.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.CurrentCell is DataGridViewCheckBoxCell && _grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _grid.CellValidating += (_, e) =>
        {
            // Column 1 is Cantidad, the only editable numeric column.
            if (_loading || e.ColumnIndex != 1) return;
            if (!int.TryParse(Convert.ToString(e.FormattedValue), out var value) || value < 1 || value > LabelBatch.Maximo)
            {
                // Cancelling keeps focus in the cell until the value is an integer from 1 to
                // LabelBatch.Maximo. For example, "0" or "abc" is rejected.
                e.Cancel = true;
                _status.Text = "La cantidad debe ser un número entero entre 1 y 1000. Marca Incluir para añadir el producto al lote.";
            }
            else _status.Text = "";
        };
        _grid.DataError += (_, e) =>
        {
            // The Cantidad column is typed as int, so text that cannot be converted reaches here.
            // It is absorbed with a message instead of an exception dialog.
            e.ThrowException = false;
            e.Cancel = true;
            _status.Text = "Revisa la cantidad: usa un número entero entre 1 y 1000.";
        };
        _grid.CellValueChanged += (_, e) =>
        {
            // Only the Incluir (0) and Cantidad (1) columns feed state. The header row (-1) and
            // the read-only columns are ignored.
            if (_loading || e.RowIndex < 0 || e.ColumnIndex > 1) return;
            var row = _grid.Rows[e.RowIndex];
            // The Tag set in LoadProducts links each row back to its product.
            var product = (Producto)row.Tag;
            // The quantity is stored even when the row is not ticked, so it is remembered if the
            // product is included later.
            if (int.TryParse(Convert.ToString(row.Cells["Cantidad"].Value), out var quantity)) _quantities[product.Id] = quantity;
            if (Convert.ToBoolean(row.Cells["Incluir"].Value)) _selected.Add(product.Id);
            else _selected.Remove(product.Id);
            UpdateSummary();
        };
        layout.Controls.Add(_grid, 0, 2);

        var selection = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        selection.Controls.Add(ActionButton("Incluir lista filtrada", () => SetVisible(true)));
        selection.Controls.Add(ActionButton("Quitar lista filtrada", () => SetVisible(false)));
        // Unticks every product, including ones hidden by the filter, but keeps the stored
        // quantities.
        selection.Controls.Add(ActionButton("Vaciar lote", () => { if (!CommitGrid()) return; _selected.Clear(); LoadProducts(); }));
        selection.Controls.Add(_summary);
        layout.Controls.Add(selection, 0, 3);
        layout.Controls.Add(_status, 0, 4);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        _review = ActionButton("Revisar e imprimir lote", () => {
            // Any pending cell edit must be valid before the batch is built from the stored
            // selection and quantities.
            if (!CommitGrid()) return;
            try
            {
                using var dialog = new EtiquetasForm(CreateBatch());
                dialog.ShowDialog(this);
            }
            catch (System.ArgumentException exception)
            {
                // An ArgumentException from building the batch or opening the dialog is shown in
                // the status label instead of escaping the click handler.
                _status.Text = exception.Message;
            }
        });
        actions.Controls.Add(_review);
        var close = ActionButton("Cerrar", Close);
        // Closing skips validation, so an invalid quantity still being edited cannot block the
        // Cerrar button.
        close.CausesValidation = false;
        close.DialogResult = DialogResult.Cancel;
        actions.Controls.Add(close);
        CancelButton = close;
        layout.Controls.Add(actions, 0, 5);
        Controls.Add(layout);

        var categories = services.Productos.ListarCategorias(true);
        // Id 0 marks the "all categories" entry; LoadProducts treats 0 as no category filter.
        categories.Insert(0, new Categoria { Id = 0, Nombre = "Todas las categorías" });
        _category.DataSource = categories;
        // The filter handlers are attached after DataSource is set, so assigning the categories
        // does not trigger a reload; the explicit LoadProducts call below fills the grid once.
        _search.TextChanged += (_, _) => LoadProducts();
        _category.SelectedIndexChanged += (_, _) => LoadProducts();
        _onlySelected.CheckedChanged += (_, _) => LoadProducts();
        layout.SizeChanged += (_, _) => {
            // Wrapped labels follow the layout width with a 300-pixel floor. For example, a
            // 1050-pixel-wide layout gives a 1008-pixel maximum.
            var width = System.Math.Max(300, layout.ClientSize.Width - 42);
            foreach (Control control in heading.Controls) control.MaximumSize = new System.Drawing.Size(width, 0);
            _status.MaximumSize = new System.Drawing.Size(width, 0);
        };
        LoadProducts();
        UiTheme.AjustarAlMonitor(this);
    }

    private static Button ActionButton(string text, System.Action action)
    {
        var button = new Button { Text = text, AccessibleName = text, AutoSize = true, Padding = new Padding(7, 3, 7, 3) };
        UiTheme.EstiloBoton(button);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Products never edited count as one label each.
    /// </summary>
    private int Quantity(int id) => _quantities.TryGetValue(id, out var quantity) ? quantity : 1;

    private bool CommitGrid()
    {
        // EndEdit returns false when CellValidating cancels the current cell. After that, every
        // visible row is checked as well.
        if (!_grid.EndEdit()) return false;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (!int.TryParse(Convert.ToString(row.Cells["Cantidad"].Value), out var q) || q < 1 || q > LabelBatch.Maximo)
            {
                // Names the first offending product and returns false, so callers stop without
                // rebuilding or printing.
                _status.Text = $"Revisa la cantidad de «{((Producto)row.Tag).Nombre}»: usa un entero entre 1 y 1000.";
                return false;
            }
        }
        return true;
    }

    private void LoadProducts()
    {
        // If a quantity is invalid, the reload is abandoned and the current rows stay on screen
        // until the value is corrected.
        if (!CommitGrid()) return;
        var term = _search.Text.Trim();
        var category = (_category.SelectedItem as Categoria)?.Id ?? 0;
        _loading = true;
        try
        {
            _grid.Rows.Clear();
            // A product is shown only if it passes all three filters: the category (0 means any),
            // "only included" when ticked, and the search term found in the name, barcode or
            // Clave.
            foreach (var product in _products.Where(p =>
                         (category == 0 || p.CategoriaId == category)
                         && (!_onlySelected.Checked || _selected.Contains(p.Id))
                         && (term.Length == 0 || Contains(p.Nombre, term) || Contains(p.CodigoBarras, term) || Contains(p.Clave, term))))
            {
                // Each row is rebuilt from _selected and Quantity, which is why the selection
                // persists across filter changes.
                var index = _grid.Rows.Add(_selected.Contains(product.Id), Quantity(product.Id), product.CodigoBarras, product.Nombre, product.CategoriaNombre, UiTheme.Money(product.PrecioVenta));
                _grid.Rows[index].Tag = product;
            }
        }
        finally { _loading = false; }
        UpdateSummary();
    }

    /// <summary>
    /// A null field gives a null comparison, which is false, so products without that field never
    /// match the term.
    /// </summary>
    private static bool Contains(string value, string term) => value?.IndexOf(term, System.StringComparison.CurrentCultureIgnoreCase) >= 0;

    private void SetVisible(bool include)
    {
        if (!CommitGrid()) return;
        // Acts only on the rows currently visible, that is, the filtered list. With "Solo
        // incluidos" ticked, removed rows disappear after the reload.
        foreach (DataGridViewRow row in _grid.Rows)
        {
            var product = (Producto)row.Tag;
            if (include) _selected.Add(product.Id);
            else _selected.Remove(product.Id);
        }
        LoadProducts();
    }

    private void UpdateSummary()
    {
        // The total is summed as a long over every selected product, visible or not. For example,
        // quantities 2, 5 and 1 give 8 labels.
        long total = _selected.Sum(id => (long)Quantity(id));
        _summary.Text = $"{_selected.Count} producto(s) · {total} etiqueta(s) · {_grid.Rows.Count} visibles";
        // Printing is enabled only for a total from 1 up to LabelBatch.Maximo.
        _review.Enabled = total > 0 && total <= LabelBatch.Maximo;
        // Any earlier status message is cleared here whenever the total is within the limit.
        _status.Text = total > LabelBatch.Maximo ? "El lote supera 1000 etiquetas. Reduce cantidades o divide la impresión en varios lotes." : "";
    }

    /// <summary>
    /// Lines follow the order of _products, not the order in which products were ticked.
    /// </summary>
    private LabelBatch CreateBatch()
        => new LabelBatch(_products.Where(p => _selected.Contains(p.Id)).Select(p => new LabelBatchLine(p, Quantity(p.Id))));
}
