/*
 * A modal dialog lets the user choose a fiscal client for one sale and record a local fiscal
 * request for it, or a retry after a provider rejection. The constructor builds the controls,
 * loads only clients whose fiscal data is complete, then runs the availability check that sets the
 * status message and enables or disables the prepare button. Changing the client, or returning
 * from the client editor, reruns these steps. Preparing reads the sale's existing fiscal record
 * again before calling the fiscal service, because it may have changed since the check. On success
 * the result is exposed through ComprobantePreparado and the dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    public sealed class PrepararFacturaForm : Form
    {
        readonly AppServices _s;
        readonly Venta _venta;
        readonly ComboBox _clientes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly Label _detalleCliente = new Label { AutoSize = true, MaximumSize = new Size(650, 0) };
        readonly Label _estado = new Label { AutoSize = true, MaximumSize = new Size(650, 0) };
        readonly Button _preparar = new Button { Text = "Preparar factura", Width = 190, Height = 42 };

        /// <summary>
        /// Set only by a successful Preparar call. It stays null if the dialog is closed with
        /// Cerrar or if preparation throws.
        /// </summary>
        public FiscalComprobante ComprobantePreparado { get; private set; }

        /// <summary>
        /// Both arguments are required. The last three calls must run in this order, because
        /// CargarClientes picks the client that ActualizarDisponibilidad then checks.
        /// </summary>
        public PrepararFacturaForm(AppServices servicios, Venta venta)
        {
            _s = servicios ?? throw new ArgumentNullException(nameof(servicios));
            _venta = venta ?? throw new ArgumentNullException(nameof(venta));
            Text = "Preparar factura";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(730, 520);
            MinimumSize = new Size(680, 500);
            BackColor = UiTheme.Fondo;
            Font = UiTheme.FuenteBase;
            ConstruirUi();
            CargarClientes();
            ActualizarDisponibilidad();
        }

        void ConstruirUi()
        {
            var panelTitulo = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = UiTheme.Header };
            panelTitulo.Controls.Add(new Label
            {
                Text = "  Preparar factura del ticket",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.White,
                Font = UiTheme.FuenteTitulo
            });

            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                ColumnCount = 1,
                Padding = new Padding(28),
                BackColor = Color.White
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // A null folio is shown as "(sin folio)". The concept count below shows 0 when
            // Detalles is null.
            Add(panel, new Label { Text = "Ticket " + (_venta.Folio ?? "(sin folio)"), AutoSize = true, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario });
            Add(panel, new Label { Text = _venta.Fecha.ToString("dd/MM/yyyy HH:mm") + "   ·   Total: " + UiTheme.Money(_venta.Total) + "   ·   " + (_venta.Detalles?.Count ?? 0) + " concepto(s)", AutoSize = true, ForeColor = UiTheme.Texto });
            Add(panel, new Label { Text = "Preparar guarda una solicitud fiscal local en estado Pendiente de envío. No la envía a Facturama ni significa que esté timbrada.", AutoSize = true, MaximumSize = new Size(650, 0), ForeColor = UiTheme.Advertencia, Margin = new Padding(0,8,0,20) });
            Add(panel, new Label { Text = "Cliente receptor", AutoSize = true, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario });
            var fila = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2, Margin = new Padding(0,6,0,8) };
            fila.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            fila.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _clientes.Dock = DockStyle.Fill;
            _clientes.AccessibleName = "Cliente fiscal";
            // Every selection change refreshes the client detail and re-evaluates availability,
            // since having no selected client disables the prepare button.
            _clientes.SelectedIndexChanged += (s, e) => { MostrarCliente(); ActualizarDisponibilidad(); };
            var completar = new Button { Text = "Completar clientes...", Width = 180, Height = 32, Margin = new Padding(10,0,0,0) };
            UiTheme.EstiloBoton(completar, UiTheme.Acento);
            completar.Height = 32;
            // After the modal client editor closes, the list is reloaded so that clients completed
            // there become selectable, and availability is checked again.
            completar.Click += (s, e) =>
            {
                using (var f = new ClientesForm(_s)) f.ShowDialog(this);
                CargarClientes();
                ActualizarDisponibilidad();
            };
            fila.Controls.Add(_clientes, 0, 0);
            fila.Controls.Add(completar, 1, 0);
            Add(panel, fila);
            Add(panel, _detalleCliente);
            Add(panel, new Label { Text = "Revisión del ticket", AutoSize = true, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario, Margin = new Padding(0,18,0,8) });
            Add(panel, _estado);

            var acciones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(14,10,14,8), FlowDirection = FlowDirection.RightToLeft, BackColor = Color.White };
            var cerrar = new Button { Text = "Cerrar", Width = 130, Height = 42, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(_preparar, UiTheme.Primario);
            UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave);
            _preparar.Click += (s, e) => Preparar();
            acciones.Controls.Add(_preparar);
            acciones.Controls.Add(cerrar);

            // The fill panel is added before the docked bars so that WinForms lays out the title
            // and action bars first, and the panel takes the remaining space between them.
            Controls.Add(panel);
            Controls.Add(acciones);
            Controls.Add(panelTitulo);
            // Enter triggers preparation only while the button is enabled. Escape closes the
            // dialog through cerrar's Cancel result.
            AcceptButton = _preparar;
            CancelButton = cerrar;
        }

        /// <summary>
        /// Appends the control as a new auto-sized row at the bottom. The row index is read before
        /// the increment, so the first call uses row 0. A control with no margin gets 8 pixels of
        /// bottom spacing, while one given an explicit margin keeps it.
        /// </summary>
        static void Add(TableLayoutPanel panel, Control control)
        {
            var row = panel.RowCount++;
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            if (control.Margin == Padding.Empty) control.Margin = new Padding(0,0,0,8);
            panel.Controls.Add(control, 0, row);
        }

        /// <summary>
        /// Null when nothing is selected, as when the list is empty and SelectedIndex is -1.
        /// </summary>
        Cliente ClienteSeleccionado => (_clientes.SelectedItem as ClienteItem)?.Cliente;

        /// <summary>
        /// Rebuilds the list with only the clients for which Faltantes returns an empty array.
        /// Selection priority is the previously selected Id, then the sale's ClienteId, then the
        /// first item, or -1 when the list is empty. Example: if the previous client Id 7 is now
        /// filtered out, buscar is still 7 and is not found, so index 0 is chosen rather than the
        /// sale's client.
        /// </summary>
        void CargarClientes()
        {
            // Captured before Clear, because clearing the items drops the current selection.
            var previo = ClienteSeleccionado?.Id ?? (int?)null;
            _clientes.Items.Clear();
            foreach (var cliente in _s.Clientes.Listar(true).Where(c => FiscalUiSupport.Faltantes(c).Length == 0))
                _clientes.Items.Add(new ClienteItem(cliente));
            int indice = -1;
            int? buscar = previo ?? _venta.ClienteId;
            if (buscar.HasValue)
                for (int i = 0; i < _clientes.Items.Count; i++)
                    if (((ClienteItem)_clientes.Items[i]).Cliente.Id == buscar.Value) { indice = i; break; }
            if (indice < 0 && _clientes.Items.Count > 0) indice = 0;
            // MostrarCliente is called explicitly afterwards so the detail label refreshes even if
            // setting the index raises no change event, as when it stays -1.
            _clientes.SelectedIndex = indice;
            MostrarCliente();
        }

        void MostrarCliente()
        {
            var c = ClienteSeleccionado;
            if (c == null)
            {
                _detalleCliente.Text = "No hay clientes con RFC, nombre fiscal, régimen, código postal y uso de CFDI completos.";
                _detalleCliente.ForeColor = UiTheme.Advertencia;
                return;
            }
            _detalleCliente.Text = c.NombreFiscal + "\nRFC " + c.Rfc + "   ·   Régimen " + c.RegimenFiscal + "   ·   CP " + c.CodigoPostalFiscal + "   ·   Uso " + c.UsoCfdiPredeterminado;
            _detalleCliente.ForeColor = UiTheme.Texto;
        }

        /// <summary>
        /// Runs the checks in priority order. Each failing check shows a warning, disables the
        /// button and returns: a non-retryable existing record, a sale not in "completada", fiscal
        /// support off (the setting defaults to false), no detail lines, incomplete lines, or no
        /// client. The button is enabled only when every check passes.
        /// </summary>
        void ActualizarDisponibilidad()
        {
            var existente = _s.Fiscal.ObtenerPorVenta(_venta.Id);
            // A retry is allowed only for a per-ticket record in "error", compared
            // case-insensitively. A global record in error is blocked and the user is sent to the
            // global invoice screen.
            bool reintento = existente != null && !existente.EsGlobal && string.Equals(existente.Estado, "error", StringComparison.OrdinalIgnoreCase);
            _preparar.Text = reintento ? "Preparar reintento" : "Preparar factura";
            if (existente != null && !reintento)
            {
                if (string.Equals(existente.Estado, "resultado_por_confirmar", StringComparison.OrdinalIgnoreCase))
                    _estado.Text = "El resultado de este CFDI todavía es incierto. Consúltalo en el Centro de facturas; no se permite volver a emitirlo.";
                else if (string.Equals(existente.Estado, "cancelado", StringComparison.OrdinalIgnoreCase))
                    _estado.Text = "Este ticket tuvo un CFDI cancelado. Emitir otro requiere una sustitución relacionada, y esa operación aún no está disponible.";
                else if (existente.EsGlobal && string.Equals(existente.Estado, "error", StringComparison.OrdinalIgnoreCase))
                    _estado.Text = "Este ticket pertenece a una factura global rechazada. Reinténtala desde Factura global con todas sus ventas originales.";
                else
                    _estado.Text = "Este ticket ya tiene un comprobante fiscal en estado «" + EstadoLegible(existente.Estado) + "». No se creará otro.";
                _estado.ForeColor = UiTheme.Advertencia;
                _preparar.Enabled = false;
                return;
            }
            if (!string.Equals(_venta.Estado, "completada", StringComparison.OrdinalIgnoreCase))
            {
                _estado.Text = "Sólo se puede preparar una factura para un ticket finalizado y vigente.";
                _estado.ForeColor = UiTheme.Advertencia;
                _preparar.Enabled = false;
                return;
            }
            if (!_s.Config.GetBool("fiscal.habilitada", false))
            {
                _estado.Text = "Activa y completa la configuración fiscal antes de preparar facturas.";
                _estado.ForeColor = UiTheme.Advertencia;
                _preparar.Enabled = false;
                return;
            }
            // A null Detalles is treated as an empty list so this query cannot throw. The empty
            // case itself is reported by the next check.
            var conceptosIncompletos = (_venta.Detalles ?? new List<DetalleVenta>())
                .Select(d => new { Detalle = d, Faltantes = FiscalUiSupport.Faltantes(d) })
                .Where(x => x.Faltantes.Length > 0)
                .ToList();
            if (_venta.Detalles == null || _venta.Detalles.Count == 0)
            {
                _estado.Text = "El ticket no contiene conceptos para facturar.";
                _estado.ForeColor = UiTheme.Advertencia;
                _preparar.Enabled = false;
                return;
            }
            if (conceptosIncompletos.Count > 0)
            {
                // Names at most three incomplete concepts and uses "Concepto" for a blank
                // description. Example: five incomplete lines show three, then "; y 2 más."; two
                // incomplete lines show both and end with ".".
                string primeros = string.Join("; ", conceptosIncompletos.Take(3).Select(x =>
                    (string.IsNullOrWhiteSpace(x.Detalle.Descripcion) ? "Concepto" : x.Detalle.Descripcion) + ": " + x.Faltantes));
                _estado.Text = "La fotografía fiscal de este ticket está incompleta. " + primeros + (conceptosIncompletos.Count > 3 ? "; y " + (conceptosIncompletos.Count - 3) + " más." : ".");
                _estado.ForeColor = UiTheme.Advertencia;
                _preparar.Enabled = false;
                return;
            }
            if (ClienteSeleccionado == null)
            {
                _estado.Text = "Completa los datos fiscales de al menos un cliente para continuar.";
                _estado.ForeColor = UiTheme.Advertencia;
                _preparar.Enabled = false;
                return;
            }
            _estado.Text = reintento
                ? "El proveedor rechazó el intento anterior. Revisa el receptor corregido y prepara una solicitud nueva; el comprobante anterior conservará su historial."
                : "Listo para preparar la solicitud local. Revisa el receptor antes de continuar.";
            _estado.ForeColor = UiTheme.ExitoOscuro;
            _preparar.Enabled = true;
        }

        /// <summary>
        /// Does nothing without a selected client. The existing record is read again because it may
        /// have been created after the last check. A non-retryable record only produces a notice
        /// and a refresh. A retry passes the existing record's Id, otherwise the sale Id is passed.
        /// The user id is 0 when there is no current user.
        /// </summary>
        void Preparar()
        {
            var cliente = ClienteSeleccionado;
            if (cliente == null) return;
            try
            {
                var existente = _s.Fiscal.ObtenerPorVenta(_venta.Id);
                bool reintento = existente != null && !existente.EsGlobal && string.Equals(existente.Estado, "error", StringComparison.OrdinalIgnoreCase);
                if (existente != null && !reintento)
                {
                    MessageBox.Show("Este ticket ya tiene un comprobante fiscal. No se creó otro.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    ActualizarDisponibilidad();
                    return;
                }
                int usuarioId = _s.Session.UsuarioActual?.Id ?? 0;
                ComprobantePreparado = reintento
                    ? _s.Fiscal.ReintentarFacturaRechazada(existente.Id, cliente, usuarioId)
                    : _s.Fiscal.PrepararFactura(_venta.Id, cliente, usuarioId);
                // Only an exact, case-sensitive "pendiente_envio" counts as a new request. Any
                // other returned status is reported as an already existing comprobante, shown
                // through EstadoLegible. The dialog closes with OK in both cases.
                MessageBox.Show(string.Equals(ComprobantePreparado.Estado, "pendiente_envio", StringComparison.Ordinal)
                        ? (reintento
                            ? "El reintento quedó preparado como una solicitud nueva y pendiente de envío.\n\nEl rechazo anterior se conserva en el historial. Todavía no está timbrada y no tiene UUID."
                            : "La solicitud fiscal quedó preparada y pendiente de envío.\n\nTodavía no está timbrada y no tiene UUID.")
                        : "El ticket ya tiene un comprobante fiscal en estado «" + EstadoLegible(ComprobantePreparado.Estado) + "». No se creó otro.",
                    "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // The exception message is shown and the dialog stays open. Availability is
                // re-evaluated so the button matches the current state.
                MessageBox.Show(ex.Message, "No se pudo preparar la factura", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ActualizarDisponibilidad();
            }
        }

        /// <summary>
        /// Matches status codes after trimming and lowercasing. An unknown code is returned as
        /// given with underscores turned into spaces, so "en_proceso" becomes "en proceso". A null
        /// or blank code becomes "desconocido".
        /// </summary>
        internal static string EstadoLegible(string estado)
        {
            switch ((estado ?? "").Trim().ToLowerInvariant())
            {
                case "pendiente_envio": return "pendiente de envío";
                case "resultado_por_confirmar": return "resultado por confirmar";
                case "timbrado": return "timbrado";
                case "cancelacion_solicitada": return "cancelación solicitada";
                case "cancelacion_pendiente": return "cancelación pendiente";
                case "cancelado": return "cancelado";
                case "error": return "error";
                default: return string.IsNullOrWhiteSpace(estado) ? "desconocido" : estado.Replace('_', ' ');
            }
        }

        /// <summary>
        /// Wraps a client so the ComboBox, which displays items through ToString, shows the fiscal
        /// name and RFC while the selection keeps the whole Cliente.
        /// </summary>
        sealed class ClienteItem
        {
            public Cliente Cliente { get; private set; }
            public ClienteItem(Cliente cliente) { Cliente = cliente; }
            public override string ToString() { return Cliente.NombreFiscal + " · " + Cliente.Rfc; }
        }
    }
}
