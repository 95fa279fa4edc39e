/*
 * Lists tickets for a date range, shows the lines of the selected one and cancels it as a return.
 * Cargar fetches the range into _tickets, and Filtrar narrows that cached list by folio without
 * querying again. CargarDetalle loads the full sale for the current row into _venta. Devolver acts
 * only on _venta, so every selection change must pass through CargarDetalle first. After a
 * successful return, Devolver calls Cargar again so the list and the detail show the new state.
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
    /// <summary>Devolución de un ticket completo: reembolso por forma de pago y reintegro opcional de existencias.</summary>
    public class DevolucionesForm : Form
    {
        private readonly AppServices _s;
        private readonly DateTimePicker _dtDesde, _dtHasta;
        private readonly TextBox _txtFolio, _txtMotivo;
        private readonly CheckBox _chkReintegrar;
        private readonly DataGridView _gLista, _gDetalle;
        private readonly Label _lblTotal;
        /// <summary>
        /// Cached result of the last search. Typing a folio filters this list; only Buscar queries
        /// the date range again.
        /// </summary>
        private List<VentaResumen> _tickets = new List<VentaResumen>();
        /// <summary>
        /// Sale behind the current list row, or null when no valid row is selected. Devolver
        /// refuses to run while it is null.
        /// </summary>
        private Venta _venta;

        public DevolucionesForm(AppServices s)
        {
            _s = s;
            Text = "Devoluciones"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(960, 640); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var hdr = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            hdr.Controls.Add(new Label { Text = "  Devoluciones", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            var bar = new Panel { Dock = DockStyle.Top, Height = 50 };
            bar.Controls.Add(new Label { Text = "Del:", Left = 12, Top = 16, Width = 32 });
            // The range starts seven days back and ends today, and the Cargar call at the end of
            // the constructor loads it when the form opens.
            _dtDesde = new DateTimePicker { Left = 46, Top = 12, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-7) };
            bar.Controls.Add(new Label { Text = "Al:", Left = 176, Top = 16, Width = 26 });
            _dtHasta = new DateTimePicker { Left = 204, Top = 12, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            bar.Controls.Add(new Label { Text = "# Ticket:", Left = 338, Top = 16, Width = 62 });
            _txtFolio = new TextBox { Left = 402, Top = 12, Width = 150 };
            // Filters on every keystroke against the cached tickets, without a new query.
            _txtFolio.TextChanged += (a, b) => Filtrar();
            var btnBuscar = new Button { Text = "Buscar", Left = 566, Top = 10 };
            UiTheme.EstiloBoton(btnBuscar, UiTheme.Acento); btnBuscar.Height = 30; btnBuscar.Width = 100;
            btnBuscar.Click += (a, b) => Cargar();
            bar.Controls.AddRange(new Control[] { _dtDesde, _dtHasta, _txtFolio, btnBuscar });

            _gLista = new DataGridView { Dock = DockStyle.Top, Height = 200 };
            UiTheme.EstiloGrid(_gLista);
            foreach (var c in new[] { "Ticket", "Fecha", "Atendió", "Total", "Estado" }) _gLista.Columns.Add(c, c);
            // Rows.Clear in Filtrar also raises this event, so the detail is cleared or reloaded
            // whenever the list is rebuilt.
            _gLista.SelectionChanged += (a, b) => CargarDetalle();
            _gDetalle = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_gDetalle);
            foreach (var c in new[] { "Cantidad", "Producto", "Precio", "Importe" }) _gDetalle.Columns.Add(c, c);
            _gDetalle.Columns["Producto"].FillWeight = 250;

            var pie = new Panel { Dock = DockStyle.Bottom, Height = 110 };
            _lblTotal = new Label { Left = 12, Top = 8, Width = 400, Height = 26, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Peligro };
            pie.Controls.Add(new Label { Text = "Motivo de la devolución *", Left = 12, Top = 40, Width = 200 });
            _txtMotivo = new TextBox { Left = 12, Top = 64, Width = 420, MaxLength = 300 };
            _chkReintegrar = new CheckBox { Text = "Reintegrar existencias al inventario", Left = 446, Top = 64, Width = 260, Checked = true };
            var btnDevolver = new Button { Text = "Devolver ticket", Left = 712, Top = 54, Width = 150 };
            var btnCerrar = new Button { Text = "Cerrar", Left = 868, Top = 54, Width = 80, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnDevolver, UiTheme.Peligro); UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            btnDevolver.Click += (a, b) => Devolver();
            pie.Controls.AddRange(new Control[] { _lblTotal, _txtMotivo, _chkReintegrar, btnDevolver, btnCerrar });

            // WinForms docks controls in reverse order of addition. The header is added last so it
            // sits at the very top, followed by the bar, the list and the footer, while the detail
            // grid, added first, fills what remains.
            Controls.Add(_gDetalle); Controls.Add(_gLista); Controls.Add(pie); Controls.Add(bar); Controls.Add(hdr);
            CancelButton = btnCerrar;
            Cargar();
        }

        private void Cargar()
        {
            _tickets = _s.Ventas.ListarTickets(_dtDesde.Value, _dtHasta.Value);
            Filtrar();
        }

        private void Filtrar()
        {
            // Case-insensitive substring match: the filter "a12" keeps folio "A1234", and an empty
            // filter keeps every ticket.
            var filtro = _txtFolio.Text.Trim().ToLowerInvariant();
            _gLista.Rows.Clear();
            foreach (var t in _tickets)
            {
                // A null folio counts as empty, so that ticket is hidden whenever a filter is
                // typed.
                if (filtro.Length > 0 && (t.Folio ?? "").ToLowerInvariant().IndexOf(filtro) < 0) continue;
                // Any state other than "cancelada" is shown as Finalizada.
                int i = _gLista.Rows.Add(t.Folio, t.Fecha.ToString("dd/MM/yyyy HH:mm"), t.UsuarioNombre, UiTheme.Money(t.Total), t.Estado == "cancelada" ? "Cancelada" : "Finalizada");
                // The sale id travels in the row Tag, which CargarDetalle reads back.
                _gLista.Rows[i].Tag = t.Id;
            }
            // Reloads the detail for whatever row is current once the list has been rebuilt.
            CargarDetalle();
        }

        private void CargarDetalle()
        {
            // Skips all work once the form is being disposed, so a late SelectionChanged does not
            // query the service or touch the controls.
            if (Disposing || IsDisposed) return;
            // Everything is reset first, so any early return below leaves an empty detail and a
            // null _venta.
            _gDetalle.Rows.Clear(); _lblTotal.Text = ""; _venta = null;
            if (_gLista.CurrentRow == null || !(_gLista.CurrentRow.Tag is int id)) return;
            _venta = _s.Ventas.ObtenerPorId(id);
            // A sale that is not found leaves the detail empty, the same as having no selection.
            if (_venta == null) return;
            foreach (var d in _venta.Detalles)
                _gDetalle.Rows.Add(d.Cantidad.ToString("0.###"), d.Descripcion, UiTheme.Money(d.PrecioUnitario), UiTheme.Money(d.Subtotal));
            _lblTotal.Text = "Total del ticket: " + UiTheme.Money(_venta.Total);
        }

        private void Devolver()
        {
            // Checks run in this order: a selection exists, the sale is not already cancelled, a
            // reason is given, the "venta.cancelar" permission holds, and the user confirms. Any
            // failure returns before the service is called.
            if (_venta == null) { MessageBox.Show(this, "Seleccione un ticket.", "RenveRen"); return; }
            if (_venta.Estado == "cancelada") { MessageBox.Show(this, "El ticket ya fue devuelto o cancelado.", "RenveRen"); return; }
            var motivo = _txtMotivo.Text.Trim();
            if (motivo.Length == 0) { MessageBox.Show(this, "Escriba el motivo de la devolución.", "RenveRen"); _txtMotivo.Focus(); return; }
            if (!PermisoHelper.Asegurar(_s, this, "venta.cancelar", "Devolución de ticket")) return;
            if (MessageBox.Show(this, "¿Devolver el ticket " + _venta.Folio + " por " + UiTheme.Money(_venta.Total) + "?", "RenveRen",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                // Null when the session has no open register; the nullable id is passed on as it
                // is.
                var caja = _s.Session.CajaActual?.Id;
                // The result carries the refunded amount for each payment method, which builds the
                // message below.
                var r = _s.Ventas.Cancelar(_venta.Id, _s.Session.UsuarioActual.Id, motivo, _chkReintegrar.Checked, caja);
                var aviso = "";
                // The return is already recorded at this point, so an audit failure is only
                // appended as a warning instead of being reported as a failed return.
                try { _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "venta.cancelar", "ventas", _venta.Id.ToString(), motivo); }
                catch (Exception ea) { aviso = "\nAviso: no se pudo registrar la auditoría: " + ea.Message; }
                var msg = "Devolución registrada" + (_chkReintegrar.Checked ? " y existencias reintegradas." : ".");
                // Only methods with a positive amount are listed. If the result holds 300 in cash
                // and 200 on card, just those two lines are added.
                if (r.Efectivo > 0) msg += "\nEntrega en efectivo: " + UiTheme.Money(r.Efectivo) + ".";
                if (r.Tarjeta > 0) msg += "\nReembolsa en la terminal: " + UiTheme.Money(r.Tarjeta) + ".";
                if (r.Transferencia > 0) msg += "\nReembolsa por transferencia: " + UiTheme.Money(r.Transferencia) + ".";
                if (r.Credito > 0) msg += "\nCrédito cancelado: " + UiTheme.Money(r.Credito) + ".";
                MessageBox.Show(this, msg + aviso, "RenveRen");
                _txtMotivo.Clear();
                // Fetches the list and the selected sale again so they reflect the return.
                Cargar();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
