/*
 * Lists finished or cancelled sales for a date range and lets the user act on the selected one.
 * The constructor builds the controls, then `Cargar` queries summaries into `_tickets`.
 * `FiltrarLista` rebuilds the upper grid from that cached list, filtering by folio text in memory
 * without querying again. Each selection change runs `CargarDetalle`, which loads the full sale
 * into `_ventaActual`, fills the detail grid and refreshes the invoice button. Print, drawer,
 * invoice and cancel all act on `_ventaActual`, and a successful cancellation reloads the list.
 */
using RenveRen.App;
using RenveRen.Core.Dtos;
using RenveRen.Core.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RenveRen.UI.Forms
{
    /// <summary>Buscar ventas finalizadas o canceladas: reimprimir, abrir cajón, facturar y cancelar.</summary>
    public class ConsultarTicketForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private TextBox _txtFolio;
        private DataGridView _gridLista, _gridDetalle;
        private Label _lblImporte;
        private Button _btnFacturar;
        /// <summary>
        /// Full sale behind the selected row. It is null when no row is selected or the lookup
        /// returned nothing, and the print, invoice and cancel actions check this first.
        /// </summary>
        private Venta _ventaActual;
        /// <summary>
        /// Result of the last date query. The folio filter runs over this list only, so it starts
        /// empty to let an early filter pass find no rows.
        /// </summary>
        private List<VentaResumen> _tickets = new List<VentaResumen>();

        public ConsultarTicketForm(AppServices s)
        {
            _s = s;
            // Building the controls must come first, because `Cargar` reads the date pickers and
            // fills the grids.
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = "Consultar Ticket";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1080, 660);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var hdr = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            hdr.Controls.Add(new Label { Text = "  Consultar Ticket", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            var bar = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10, 8, 10, 8) };
            bar.Controls.Add(new Label { Text = "Del:", Left = 6, Top = 16, Width = 32 });
            // Both pickers start at today, so the first load covers today's tickets.
            _dtDesde = new DateTimePicker { Left = 40, Top = 12, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            bar.Controls.Add(new Label { Text = "Al:", Left = 170, Top = 16, Width = 26 });
            _dtHasta = new DateTimePicker { Left = 198, Top = 12, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            bar.Controls.Add(_dtDesde); bar.Controls.Add(_dtHasta);
            bar.Controls.Add(new Label { Text = "# Ticket:", Left = 332, Top = 16, Width = 60 });
            _txtFolio = new TextBox { Left = 396, Top = 12, Width = 140 };
            // Each keystroke re-filters the already loaded summaries. A new date range only takes
            // effect through Buscar.
            _txtFolio.TextChanged += (a, b) => FiltrarLista();
            bar.Controls.Add(_txtFolio);
            var btnBuscar = new Button { Text = "Buscar", Left = 548, Top = 10, Width = 100, Height = 30 };
            UiTheme.EstiloBoton(btnBuscar, UiTheme.Acento); btnBuscar.Height = 30;
            btnBuscar.Click += (a, b) => Cargar();
            bar.Controls.Add(btnBuscar);

            _gridLista = new DataGridView { Dock = DockStyle.Top, Height = 220 };
            UiTheme.EstiloGrid(_gridLista);
            _gridLista.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _gridLista.Columns.Add(Col("Folio", "Ticket", 140));
            _gridLista.Columns.Add(Col("Importe", "Importe", 130, false, true));
            _gridLista.Columns.Add(Col("Atendio", "Atendió", 220, true));
            _gridLista.Columns.Add(Col("Fecha", "Fecha", 200));
            _gridLista.Columns.Add(Col("Estado", "Estado", 130));
            // Any selection change, including one caused by rows being cleared or added, reloads
            // the detail panel for the current row.
            _gridLista.SelectionChanged += (a, b) => CargarDetalle();

            var lblDet = new Label { Dock = DockStyle.Top, Height = 26, Text = "  Detalle del Ticket", Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = UiTheme.Primario };

            _gridDetalle = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_gridDetalle);
            _gridDetalle.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _gridDetalle.Columns.Add(Col("Cant", "Cantidad", 90, false, true));
            _gridDetalle.Columns.Add(Col("Prod", "Producto", 320, true));
            _gridDetalle.Columns.Add(Col("Precio", "Precio", 110, false, true));
            _gridDetalle.Columns.Add(Col("Promo", "Promoción", 110));
            _gridDetalle.Columns.Add(Col("Desc", "Descuento", 110, false, true));
            _gridDetalle.Columns.Add(Col("Imp", "Importe", 120, false, true));

            var pie = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(10, 8, 10, 8) };
            _lblImporte = new Label { Dock = DockStyle.Left, Width = 260, Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = UiTheme.Peligro, TextAlign = ContentAlignment.MiddleLeft };
            var btnAbrir = Boton("🗄 Abrir cajón", UiTheme.TextoSuave, () => AbrirCajon());
            var btnImp = Boton("🖨 Imprimir", UiTheme.Acento, () => Imprimir());
            _btnFacturar = Boton("🧾 Facturar", UiTheme.Exito, () => Facturar());
            var btnCancelar = Boton("✖ Cancelar ticket", UiTheme.Peligro, () => CancelarTicket());
            var btnCerrar = Boton("Cerrar", UiTheme.Primario, () => Close());
            var flow = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 800, FlowDirection = FlowDirection.RightToLeft };
            // With right-to-left flow, the first button added sits at the right edge. Cerrar ends
            // up rightmost and Abrir cajón leftmost.
            flow.Controls.Add(btnCerrar); flow.Controls.Add(btnCancelar); flow.Controls.Add(_btnFacturar); flow.Controls.Add(btnImp); flow.Controls.Add(btnAbrir);
            pie.Controls.Add(flow); pie.Controls.Add(_lblImporte);

            // Docked controls added later are laid out first, nearer the edge. That puts the
            // header at the very top, the search bar under it and the footer at the bottom, and
            // the detail grid, added first with Fill, takes whatever space is left.
            Controls.Add(_gridDetalle); Controls.Add(lblDet); Controls.Add(_gridLista); Controls.Add(pie); Controls.Add(bar); Controls.Add(hdr);
        }

        private Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 150, Height = 40, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c); b.Click += (s, e) => a();
            return b;
        }

        /// <summary>
        /// The grid's automatic sizing is switched off, so fill columns soak up any leftover width.
        /// Right alignment is used for the numeric columns.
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
            // Replaces the cache with the range's summaries, then reapplies the current filter
            // text so the grid stays consistent with the text box.
            _tickets = _s.Ventas.ListarTickets(_dtDesde.Value, _dtHasta.Value);
            FiltrarLista();
        }

        private void FiltrarLista()
        {
            // The match is a case-insensitive substring check. For example, " 12 " trims to "12"
            // and keeps folios "A-0012" and "B-1200". An empty filter keeps every ticket.
            var filtro = _txtFolio.Text.Trim().ToLowerInvariant();
            _gridLista.Rows.Clear();
            foreach (var t in _tickets)
            {
                // A null folio compares as empty text, so it is hidden whenever any filter text is
                // present.
                if (filtro.Length > 0 && (t.Folio ?? "").ToLowerInvariant().IndexOf(filtro) < 0) continue;
                // Only the exact state "cancelada" is shown as Cancelada. Any other state shows as
                // Finalizada.
                _gridLista.Rows.Add(t.Folio, UiTheme.Money(t.Total), t.UsuarioNombre, t.Fecha.ToString("dd/MM/yyyy HH:mm"),
                    t.Estado == "cancelada" ? "Cancelada" : "Finalizada");
            }
            // Refreshes the details explicitly, so the panel matches the current row even when
            // rebuilding the grid raises no selection event.
            CargarDetalle();
        }

        /// <summary>
        /// Maps the current row back to its summary through the folio text in the Folio cell. If
        /// two summaries share a folio, the first one wins. It returns null when no row is current
        /// or no summary matches.
        /// </summary>
        private VentaResumen TicketSeleccionado()
        {
            if (_gridLista.CurrentRow == null) return null;
            var folio = _gridLista.CurrentRow.Cells["Folio"].Value as string;
            return _tickets.Find(t => t.Folio == folio);
        }

        private void CargarDetalle()
        {
            // Mono raises SelectionChanged while the form is being disposed.
            if (Disposing || IsDisposed) return;
            // Clears the panel, total and current sale before the lookup, so every early return
            // leaves an empty panel and the invoice button disabled.
            _gridDetalle.Rows.Clear(); _lblImporte.Text = ""; _ventaActual = null;
            ActualizarBotonFacturar();
            var sel = TicketSeleccionado(); if (sel == null) return;
            // The full sale with its lines is fetched on every selection rather than kept from the
            // summary list.
            _ventaActual = _s.Ventas.ObtenerPorId(sel.Id);
            if (_ventaActual == null) return;
            foreach (var d in _ventaActual.Detalles)
            {
                var esPromo = d.PromocionId.HasValue;
                // The quantity format drops trailing zeros: 2 shows "2", 1.5 shows "1.5" and
                // 0.3333 shows "0.333". The discount column shows "-" unless the discount is above
                // zero.
                _gridDetalle.Rows.Add(d.Cantidad.ToString("0.###"), d.Descripcion, UiTheme.Money(d.PrecioUnitario),
                    esPromo ? "Sí" : "-", d.Descuento > 0 ? UiTheme.Money(d.Descuento) : "-", UiTheme.Money(d.Subtotal));
            }
            _lblImporte.Text = "Importe Pagado:  " + UiTheme.Money(_ventaActual.Total);
            // Runs a second time now that `_ventaActual` is set, so the button reflects this
            // sale's fiscal record.
            ActualizarBotonFacturar();
        }

        /// <summary>
        /// Leads to one of three outcomes. The button is disabled unless the sale state is
        /// "completada", compared case-insensitively. With no fiscal record it stays "Facturar". A
        /// non-global record in state "error" offers a retry. Any other record, including a global
        /// one in error, shows "Ya preparada" and stays disabled.
        /// </summary>
        private void ActualizarBotonFacturar()
        {
            if (_btnFacturar == null) return;
            _btnFacturar.Text = "🧾 Facturar";
            _btnFacturar.Enabled = _ventaActual != null && string.Equals(_ventaActual.Estado, "completada", StringComparison.OrdinalIgnoreCase);
            if (!_btnFacturar.Enabled) return;
            var existente = _s.Fiscal.ObtenerPorVenta(_ventaActual.Id);
            if (existente == null) return;
            if (!existente.EsGlobal && string.Equals(existente.Estado, "error", StringComparison.OrdinalIgnoreCase))
            {
                _btnFacturar.Text = "🧾 Corregir y reintentar";
                _btnFacturar.Enabled = true;
                return;
            }
            _btnFacturar.Text = "🧾 Ya preparada";
            _btnFacturar.Enabled = false;
        }

        /// <summary>
        /// Repeats the button's checks, because state may have changed since the last refresh. The
        /// permission prompt runs only after the sale is known to be completed, and the existing
        /// fiscal record is queried again just before the dialog opens.
        /// </summary>
        private void Facturar()
        {
            if (_ventaActual == null)
            {
                MessageBox.Show("Seleccione un ticket.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!string.Equals(_ventaActual.Estado, "completada", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Sólo se puede facturar un ticket finalizado y vigente.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!PermisoHelper.Asegurar(_s, this, "facturacion.emitir", "Preparar factura")) return;

            var existente = _s.Fiscal.ObtenerPorVenta(_ventaActual.Id);
            var puedeReintentar = existente != null && !existente.EsGlobal
                && string.Equals(existente.Estado, "error", StringComparison.OrdinalIgnoreCase);
            if (existente != null && !puedeReintentar)
            {
                // The UUID is added on its own line only when it is not blank.
                var uuid = string.IsNullOrWhiteSpace(existente.Uuid) ? "" : "\nUUID: " + existente.Uuid;
                MessageBox.Show("Este ticket ya tiene un comprobante fiscal en estado «" +
                                PrepararFacturaForm.EstadoLegible(existente.Estado) + "». No se creará otro." + uuid,
                    "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                ActualizarBotonFacturar();
                return;
            }

            // The dialog is disposed when the block ends. The button is refreshed only when the
            // dialog returns OK.
            using (var f = new PrepararFacturaForm(_s, _ventaActual))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                    ActualizarBotonFacturar();
            }
        }

        /// <summary>
        /// Reprints from the stored sale, passing its own cashier name and total. Printer errors
        /// are shown to the user and are not rethrown.
        /// </summary>
        private void Imprimir()
        {
            if (_ventaActual == null) { MessageBox.Show("Seleccione un ticket.", "RenveRen"); return; }
            try
            {
                var ticket = _s.Ventas.ConstruirTicket(_ventaActual, _ventaActual.UsuarioNombre, _ventaActual.Total, 0m);
                _s.Ventas.ImprimirTicket(ticket);
                MessageBox.Show("Ticket enviado a la impresora.", "RenveRen");
            }
            catch (Exception ex) { MessageBox.Show("No se pudo imprimir:\n" + ex.Message, "RenveRen"); }
        }

        private void AbrirCajon()
        {
            // Uses the printer name from the configuration. A failure only shows a message.
            try { _s.Printer.AbrirCajon(_s.Config.TicketImpresora); }
            catch (Exception ex) { MessageBox.Show("No se pudo abrir el cajón:\n" + ex.Message, "RenveRen"); }
        }

        /// <summary>
        /// Checks run in order: a selected ticket, a state that is not "cancelada" (an exact,
        /// case-sensitive compare), the permission, then a non-blank reason. Failing any of them
        /// stops before the sale is touched.
        /// </summary>
        private void CancelarTicket()
        {
            if (_ventaActual == null) { MessageBox.Show("Seleccione un ticket.", "RenveRen"); return; }
            if (_ventaActual.Estado == "cancelada") { MessageBox.Show("El ticket ya está cancelado.", "RenveRen"); return; }
            if (!PermisoHelper.Asegurar(_s, this, "venta.cancelar", "Cancelar ticket")) return;
            var motivo = PromptForm.Texto(this, "Cancelar ticket", "Motivo de la cancelación:", "", false);
            if (string.IsNullOrWhiteSpace(motivo)) return;
            try
            {
                // Passes the open register's id, or null when the session has no register open.
                var caja = _s.Session.CajaActual == null ? (int?)null : _s.Session.CajaActual.Id;
                var resultado = _s.Ventas.Cancelar(_ventaActual.Id, _s.Session.UsuarioActual.Id, motivo, true, caja);
                var avisoAuditoria = "";
                // An audit failure does not undo the cancellation. It is only appended to the
                // final message as a warning.
                try { _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "venta.cancelar", "ventas", _ventaActual.Id.ToString(), motivo); }
                catch (Exception ea) { avisoAuditoria = "\nAviso: no se pudo agregar la auditoría secundaria: " + ea.Message; }
                var mensaje = "Ticket cancelado y existencias reintegradas.";
                // Only payment methods with a positive amount get a refund line.
                if (resultado.Efectivo > 0) mensaje += "\nSalida de efectivo: " + UiTheme.Money(resultado.Efectivo) + ".";
                if (resultado.Tarjeta > 0) mensaje += "\nReembolsa en la terminal: " + UiTheme.Money(resultado.Tarjeta) + ".";
                if (resultado.Transferencia > 0) mensaje += "\nReembolsa por transferencia: " + UiTheme.Money(resultado.Transferencia) + ".";
                MessageBox.Show(mensaje + avisoAuditoria, "RenveRen");
                // Reloading shows the ticket as cancelled and rebuilds the filtered list and the
                // selection. If `Cancelar` throws, this line is skipped and only the error message
                // appears.
                Cargar();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "RenveRen"); }
        }
    }
}
