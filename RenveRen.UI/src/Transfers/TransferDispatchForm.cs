/*
 * Collects a destination branch and up to 100 local products with quantities, then saves them as a
 * draft or dispatches them through the workspace. Destinations are filtered from the given peers
 * when the form is built and checked again against workspace.State() at dispatch. AddProduct
 * merges a repeated product into its existing Line and validates the new total. Bind then rebinds
 * the grid to a copy of lines. SaveDraft and DispatchAsync both pass the same operationId, created
 * once per form, and close with DialogResult.OK on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.Transfers;
using RenveRen.Core.Models;

namespace RenveRen.UI.Transfers
{
    public sealed class TransferDispatchForm : Form
    {
        /// <summary>
        /// One product to send. The display properties read through the Producto captured when it
        /// was added, so Stock is the stock at that moment.
        /// </summary>
        private sealed class Line
        {
            public Producto Product { get; set; }
            public string Name { get { return Product.Nombre; } }
            public string Barcode { get { return Product.CodigoBarras; } }
            public string Unit { get { return TransferUi.Unit(Product.Unidad); } }
            public decimal Stock { get { return Product.Existencia; } }
            public decimal Quantity { get; set; }
        }

        private readonly ITransferWorkspace workspace;
        /// <summary>
        /// Asks the user a yes/no question. Callers may supply their own; otherwise
        /// TransferUi.Confirm is shown with this form as owner.
        /// </summary>
        private readonly Func<string, bool> confirm;
        private readonly ComboBox destination = new ComboBox
        {
            Name = "SucursalDestinoTraspaso",
            AccessibleName = "Sucursal de destino",
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 420,
            DisplayMember = "Name",
            ValueMember = "BranchId"
        };
        /// <summary>
        /// Accepts 0.001 to 9,999,999 with three decimals. It is the amount added by the next
        /// product selection, not the total of a line.
        /// </summary>
        private readonly NumericUpDown quantity = new NumericUpDown
        {
            Name = "CantidadEnvioTraspaso",
            AccessibleName = "Cantidad a enviar",
            Minimum = 0.001M, Maximum = 9999999, DecimalPlaces = 3, Value = 1, Width = 130
        };
        private readonly TextBox note = new TextBox
        {
            Name = "NotaEnvioTraspaso",
            AccessibleName = "Nota para la sucursal de destino",
            MaxLength = 1000,
            Multiline = true,
            Height = 55,
            Dock = DockStyle.Fill
        };
        private readonly DataGridView grid = TransferUi.Grid("ProductosEnvioTraspaso");
        private readonly Label message = TransferUi.Copy("", 10, false);
        private readonly List<Line> lines = new List<Line>();
        /// <summary>
        /// Fixed for the life of the form, so a draft save and a dispatch from the same form carry
        /// the same identifier.
        /// </summary>
        private readonly string operationId = Guid.NewGuid().ToString("N");
        private bool busy;

        public TransferDispatchForm(ITransferWorkspace workspace, List<TransferPeer> peers, Func<string, bool> confirm = null)
        {
            this.workspace = workspace;
            this.confirm = confirm ?? delegate(string text) { return TransferUi.Confirm(this, text); };
            TransferUi.Setup(this, "Nuevo envío entre sucursales", 1060, 720);
            Name = "NuevoEnvioTraspaso";
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 7 };
            for (int i = 0; i < 7; i++) layout.RowStyles.Add(new RowStyle(i == 3 ? SizeType.Percent : SizeType.AutoSize, i == 3 ? 100 : 0));
            Controls.Add(layout);
            layout.Controls.Add(TransferUi.Copy("Prepara la mercancía para enviar", 18, true), 0, 0);
            var destinationRow = TransferUi.Row();
            destinationRow.Controls.Add(TransferUi.Copy("Sucursal de destino", 10, true));
            var state = workspace.State();
            // Only Enabled peers of this business other than this branch are offered. With a null
            // Context, neither id comparison can match a peer with real ids.
            foreach (var peer in peers.Where(delegate(TransferPeer x)
            {
                return x.Enabled && x.BranchId != state.Context?.BranchId && x.BusinessId == state.Context?.BusinessId;
            })) destination.Items.Add(peer);
            destinationRow.Controls.Add(destination);
            layout.Controls.Add(destinationRow, 0, 1);
            var productRow = TransferUi.Row();
            productRow.Controls.Add(TransferUi.Copy("Cantidad", 10, true));
            productRow.Controls.Add(quantity);
            productRow.Controls.Add(TransferUi.Action("Elegir producto", "AgregarProductoEnvio", ChooseProduct, 160));
            productRow.Controls.Add(TransferUi.Action("Quitar selección", "QuitarProductoEnvio", delegate
            {
                // Removes the Line behind the highlighted row, not a product id. Nothing happens
                // when no row is current.
                var selected = grid.CurrentRow == null ? null : grid.CurrentRow.DataBoundItem as Line;
                if (selected != null) { lines.Remove(selected); Bind(); }
            }, 160));
            layout.Controls.Add(productRow, 0, 2);
            foreach (var c in new[]
            {
                new[] { "Name", "Producto local" },
                new[] { "Barcode", "Código" },
                new[] { "Unit", "Unidad" },
                new[] { "Stock", "Existencia local" },
                new[] { "Quantity", "A enviar" }
            }) TransferUi.Column(grid, c[0], c[1], c[0] == "Name" ? 250 : 100);
            layout.Controls.Add(grid, 0, 3);
            var noteBox = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 3 };
            noteBox.Controls.Add(TransferUi.Copy("Nota para el destino (opcional)", 10, true));
            noteBox.Controls.Add(note);
            noteBox.Controls.Add(TransferUi.Copy("Al despachar se descuenta el inventario de esta sucursal. Una operación pendiente de sincronizar no confirma recepción física.", 10, false));
            layout.Controls.Add(noteBox, 0, 4);
            var actions = TransferUi.Row();
            actions.Controls.Add(TransferUi.Action("Guardar borrador", "GuardarBorradorTraspaso", SaveDraft, 180));
            actions.Controls.Add(TransferUi.Action("Confirmar despacho", "ConfirmarDespachoTraspaso", delegate { DispatchAsync(); }, 210));
            var cancel = TransferUi.Action("Cerrar sin despachar", "CancelarEnvioTraspaso", delegate { Close(); }, 190);
            actions.Controls.Add(cancel);
            CancelButton = cancel;
            layout.Controls.Add(actions, 0, 5);
            message.Name = "ErrorEnvioTraspaso";
            message.ForeColor = UiTheme.Peligro;
            layout.Controls.Add(message, 0, 6);
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // A dispatch sets DialogResult to OK before closing while busy is still true, so
                // that close goes through. Any other close during the await is refused with a
                // notice.
                if (busy && DialogResult != DialogResult.OK) { e.Cancel = true; message.Text = "Espera a que termine de guardarse el despacho."; }
            };
        }

        private void ChooseProduct()
        {
            // No unit filter is passed, so every active product matching the search can be chosen.
            // The spinner's current value is the quantity added.
            using (var picker = new TransferProductPicker(workspace))
                if (picker.ShowDialog(this) == DialogResult.OK) AddProduct(picker.Selected, quantity.Value);
        }

        /// <summary>
        /// Public entry for adding a product. Any validation failure becomes the message text
        /// instead of an exception to the caller.
        /// </summary>
        public void AddProduct(Producto product, decimal qty)
        {
            try
            {
                if (product == null || !product.Activo) throw new ArgumentException("Elige un producto activo de esta sucursal.");
                var current = lines.FirstOrDefault(x => x.Product.Id == product.Id);
                // Repeats are merged. For example, a line with 2 and another add of 1.5 gives
                // desired 3.5, and that total is validated against the product's unit and stock.
                var desired = (current?.Quantity ?? 0) + qty;
                TransferUi.ValidateQuantity(desired, product.Unidad, product.Existencia);
                // The 100-line cap only applies to new products. Adding more to an existing line
                // is allowed at 100.
                if (current == null && lines.Count >= 100)
                    throw new ArgumentException("El envío admite hasta 100 productos. Prepara otro envío para los adicionales.");
                if (current == null) lines.Add(new Line { Product = product, Quantity = qty });
                else current.Quantity = desired;
                Bind(); message.Text = "";
            }
            catch (Exception x) { message.Text = x.Message; }
        }

        private void Bind()
        {
            // Clearing first forces the grid to rebuild its rows. A fresh list copy is then bound,
            // so added quantities and removed lines appear.
            grid.DataSource = null;
            grid.DataSource = lines.ToList();
        }

        private void SaveDraft()
        {
            try
            {
                // Needs the same traspasos.enviar permission as a dispatch. Quantities are not
                // checked again here.
                if (!workspace.Can("traspasos.enviar")) throw new InvalidOperationException("Tu usuario no puede guardar borradores de traspasos.");
                var peer = destination.SelectedItem as TransferPeer;
                if (peer == null || lines.Count == 0) throw new ArgumentException("Elige sucursal de destino y agrega al menos un producto para guardar el borrador.");
                workspace.SaveDraft(peer.BranchId, lines.Select(x => new TransferSendSelection
                {
                    ProductId = x.Product.Id,
                    Quantity = x.Quantity
                }).ToList(), note.Text, operationId);
                // Setting OK marks success for the caller; Close ends the form when it is not
                // shown modally.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception x) { message.Text = x.Message; }
        }

        public async Task DispatchAsync()
        {
            // Skips a second dispatch while one is awaited. That state is also blocked by
            // disabling the whole form.
            if (busy) return;
            try
            {
                if (!workspace.Can("traspasos.enviar")) throw new InvalidOperationException("Tu usuario no puede enviar traspasos.");
                var peer = destination.SelectedItem as TransferPeer;
                var state = workspace.State();
                // Checked again at dispatch against the current state, because the branch context
                // can differ from the one used to filter the list.
                if (peer == null || !peer.Enabled || peer.BranchId == state.Context?.BranchId || peer.BusinessId != state.Context?.BusinessId)
                    throw new ArgumentException("Selecciona otra sucursal autorizada del mismo negocio.");
                if (lines.Count == 0 || lines.Count > 100)
                    throw new ArgumentException("Agrega de 1 a 100 productos para el envío.");
                // Every line is checked again against the stock read when its product was picked.
                // The first failing line aborts the whole dispatch.
                foreach (var item in lines) TransferUi.ValidateQuantity(item.Quantity, item.Product.Unidad, item.Product.Existencia);
                // Declining returns before busy is set, so the form stays editable with nothing
                // sent.
                if (!confirm("Enviar " + lines.Count + " productos a " + peer.Name +
                    ".\n\nSe descontará el inventario local al despachar. El destino deberá confirmar las cantidades que reciba físicamente. ¿Despachar?"))
                    return;
                // busy is set only after confirmation, so FormClosing blocks closing only during
                // the workspace call itself.
                busy = true; Enabled = false; UseWaitCursor = true;
                await workspace.DispatchAsync(peer.BranchId, lines.Select(x => new TransferSendSelection
                {
                    ProductId = x.Product.Id,
                    Quantity = x.Quantity
                }).ToList(), note.Text, operationId);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception x) { if (!IsDisposed) { message.Text = x.Message; message.ForeColor = UiTheme.Peligro; } }
            finally { busy = false; if (!IsDisposed) { Enabled = true; UseWaitCursor = false; } }
        }
    }
}
