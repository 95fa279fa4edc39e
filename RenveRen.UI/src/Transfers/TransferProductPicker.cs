/*
 * Modal picker that lists active local products matching the search text, optionally limited to
 * one unit, and returns the chosen one through Selected with DialogResult.OK. Every change to the
 * search box queries workspace.Products again, and the OK button, the Enter key or a double-click
 * on a row all end in Choose.
 */
using System.Linq;
using System.Windows.Forms;
using RenveRen.Core.Models;

namespace RenveRen.UI.Transfers
{
    public sealed class TransferProductPicker : Form
    {
        private readonly ITransferWorkspace workspace;
        /// <summary>
        /// When null, products of every unit are listed. Otherwise only products whose unit
        /// TransferUi.SameUnit matches are listed.
        /// </summary>
        private readonly string unit;
        private readonly TextBox search = new TextBox { Name = "BuscarProductoTraspaso", AccessibleName = "Buscar producto local", Dock = DockStyle.Top };
        private readonly DataGridView grid = TransferUi.Grid("ProductosLocalesTraspaso");
        /// <summary>
        /// Null until Choose finds a Producto behind the current row.
        /// </summary>
        public Producto Selected { get; private set; }

        public TransferProductPicker(ITransferWorkspace workspace, string searchText = "", string unit = null)
        {
            this.workspace = workspace;
            this.unit = unit;
            TransferUi.Setup(this, "Elegir producto de esta sucursal", 880, 590);
            Name = "ElegirProductoTraspaso";
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 4 };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);
            layout.Controls.Add(TransferUi.Copy("Busca código, clave o nombre y confirma el producto local. La coincidencia de nombre por sí sola no vincula catálogos.", 10, false), 0, 0);
            layout.Controls.Add(search, 0, 1);
            foreach (var c in new[]
            {
                new[] { "Nombre", "Producto local" },
                new[] { "CodigoBarras", "Código" },
                new[] { "Unidad", "Unidad" },
                new[] { "Existencia", "Existencia local" },
                new[] { "PrecioVenta", "Precio local" }
            }) TransferUi.Column(grid, c[0], c[1], c[0] == "Nombre" ? 220 : 100);
            layout.Controls.Add(grid, 0, 2);
            var ok = TransferUi.Action("Elegir este producto", "ConfirmarProductoLocal", Choose, 210);
            layout.Controls.Add(ok, 0, 3);
            AcceptButton = ok;
            search.TextChanged += delegate { RefreshProducts(); };
            // Double-clicking the header row gives index -1 and is ignored.
            grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) Choose(); };
            // Setting the text fires TextChanged only when it differs from the current empty text.
            // The explicit call below makes sure the first list is loaded even for an empty
            // search.
            search.Text = searchText;
            RefreshProducts();
            Shown += delegate { search.Focus(); };
        }

        private void RefreshProducts()
        {
            // The text is trimmed before the query. Inactive products are always dropped, even if
            // the workspace returns them.
            grid.DataSource = workspace.Products(search.Text.Trim())
                .Where(delegate(Producto x)
                {
                    return x.Activo && (unit == null || TransferUi.SameUnit(x.Unidad, unit));
                }).ToList();
        }

        private void Choose()
        {
            // If no row is current, or its item is not a Producto, the dialog stays open and
            // Selected stays null.
            Selected = grid.CurrentRow == null ? null : grid.CurrentRow.DataBoundItem as Producto;
            if (Selected == null) return;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
