/*
 * Shows one transfer document read-only in three stacked rows: a heading with folio, branches and
 * status, a grid of the document's lines, and a footer with business, branches, an optional return
 * reference, actor, note and full id. Everything is built once in the constructor from the
 * document passed in, and nothing updates it afterwards.
 */
using System.Windows.Forms;
using Dalrarel.Access.Transfers;

namespace RenveRen.UI.Transfers
{
    public sealed class TransferDetailForm : Form
    {
        public TransferDetailForm(TransferDocument document)
        {
            TransferUi.Setup(this, "Detalle del traspaso", 1050, 630);
            Name = "DetalleTraspaso";
            // The middle row takes 100% of the spare height, so the grid stretches while the title
            // and footer rows size to their content.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 3 };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);
            var title = TransferUi.Copy(TransferUi.Folio(document.Id) + " · " + document.FromBranchName + " a " + document.ToBranchName + " · " + TransferUi.Status(document.Status), 15, true);
            layout.Controls.Add(title, 0, 0);
            var grid = TransferUi.Grid("LineasDetalleTraspaso");
            // Each pair is a property name and then a column header; "Name" gets width 220 and the
            // other five get 100.
            foreach (var c in new[] { new[] { "Name", "Producto de origen" }, new[] { "Barcode", "Código" }, new[] { "Unit", "Unidad" }, new[] { "Quantity", "Enviado" }, new[] { "ReceivedQuantity", "Recibido" }, new[] { "ReservedQuantity", "Por confirmar" } })
                TransferUi.Column(grid, c[0], c[1], c[0] == "Name" ? 220 : 100);
            grid.DataSource = document.Lines;
            layout.Controls.Add(grid, 0, 1);
            // The return line is added only when ReturnOfTransferId is non-empty; otherwise an
            // empty string is inserted, so the following lines stay contiguous.
            layout.Controls.Add(TransferUi.Copy("Negocio: " + document.BusinessId + "\nOrigen: " + document.FromBranchName + " · Destino: " + document.ToBranchName + "\n" + (string.IsNullOrEmpty(document.ReturnOfTransferId) ? "" : "Devolución del envío: " + document.ReturnOfTransferId + "\n") + "Usuario de origen: " + document.Actor + ". " + document.Note + "\nFolio completo: " + document.Id + "\nLas reservas pendientes no equivalen a mercancía recibida.", 10, false), 0, 2);
        }
    }
}
