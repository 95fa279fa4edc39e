/*
 * Lists completed sales in a date range that have no fiscal comprobante, or whose comprobante is a
 * rejected global one, and lets the user tick them to prepare a global invoice or a retry of that
 * rejection. The constructor builds the controls, fills the periodicity list (which fills the
 * month list through its change handler), then loads the sales. Every tick recomputes the summary,
 * which asks the fiscal service about each selected sale to decide between a new invoice, a retry
 * or a blocked selection. Preparar repeats that check, stores the service's result in
 * ComprobantePreparado and closes with OK only on success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Dtos;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    public sealed class FacturaGlobalForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// Stays null until Preparar succeeds; it is set before DialogResult becomes OK, so a
        /// caller that gets OK can read it.
        /// </summary>
        public FiscalComprobante ComprobantePreparado { get; private set; }
        private readonly DateTimePicker _desde = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = DateTime.Today, Width = 115 };
        private readonly DateTimePicker _hasta = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = DateTime.Today, Width = 115 };
        private readonly ComboBox _periodicidad = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 145 };
        private readonly ComboBox _meses = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
        /// <summary>
        /// Cast to int when passed to the fiscal service; the control keeps it between 2000 and
        /// 9999.
        /// </summary>
        private readonly NumericUpDown _anio = new NumericUpDown { Minimum = 2000, Maximum = 9999, Value = DateTime.Today.Year, Width = 82 };
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _resumen = new Label();
        private readonly Label _aviso = new Label();
        private readonly Button _preparar = new Button { Text = "Preparar factura global", Width = 215, Height = 42 };

        public FacturaGlobalForm(AppServices servicios)
        {
            _s = servicios ?? throw new ArgumentNullException("servicios");
            Text = "Preparar factura global";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new System.Drawing.Size(940, 610);
            ClientSize = new System.Drawing.Size(1060, 680);
            BackColor = UiTheme.Fondo;
            Font = UiTheme.FuenteBase;
            ConstruirUi();
            // ConstruirUi has already wired _periodicidad.SelectedIndexChanged, so setting the
            // first periodicity here also fills the month combo through CargarMeses.
            CargarPeriodos();
            CargarVentas();
        }

        private void ConstruirUi()
        {
            Panel header = new Panel { Dock = DockStyle.Top, Height = 82, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "Factura global", Left = 24, Top = 13, Width = 650, Height = 34, Font = UiTheme.FuenteTitulo, ForeColor = System.Drawing.Color.White });
            header.Controls.Add(new Label { Text = "Agrupa ventas al público en general que todavía no tienen un CFDI vigente", Left = 26, Top = 48, Width = 780, Height = 24, ForeColor = System.Drawing.Color.White });

            FlowLayoutPanel filtros = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 104, Padding = new Padding(18, 12, 18, 8), WrapContents = true, BackColor = UiTheme.Panel };
            filtros.Controls.Add(Etiqueta("Desde")); filtros.Controls.Add(_desde);
            filtros.Controls.Add(Etiqueta("Hasta")); filtros.Controls.Add(_hasta);
            filtros.Controls.Add(Etiqueta("Periodicidad")); filtros.Controls.Add(_periodicidad);
            filtros.Controls.Add(Etiqueta("Meses SAT")); filtros.Controls.Add(_meses);
            filtros.Controls.Add(Etiqueta("Año")); filtros.Controls.Add(_anio);
            Button buscar = new Button { Text = "Buscar ventas", Width = 135, Height = 32, Margin = new Padding(12, 0, 0, 0) };
            UiTheme.EstiloBoton(buscar, UiTheme.Acento); buscar.Height = 32; buscar.Click += delegate { CargarVentas(); };
            filtros.Controls.Add(buscar);
            // Switching periodicity rebuilds the month list, because bimonthly periods use
            // different keys from months.
            _periodicidad.SelectedIndexChanged += delegate { CargarMeses(); };

            UiTheme.EstiloGrid(_grid);
            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = false;                             // habilita la edición para poder marcar el check
            _grid.MultiSelect = false;
            // A check box cell normally keeps its new value uncommitted until the cell loses
            // focus.
            _grid.EditMode = DataGridViewEditMode.EditOnEnter;
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Incluir", HeaderText = "Incluir", Width = 66, FillWeight = 40, ReadOnly = false });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Folio", HeaderText = "Ticket", ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Fecha", HeaderText = "Fecha", ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Cajero", HeaderText = "Cajero", ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total", HeaderText = "Total", ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Situacion", HeaderText = "Situación fiscal", ReadOnly = true, FillWeight = 135 });
            // Committing as soon as the cell turns dirty makes CellValueChanged fire on each
            // click, so the summary and the button state follow every tick at once.
            _grid.CurrentCellDirtyStateChanged += delegate { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            _grid.CellValueChanged += delegate { ActualizarResumen(); };

            Panel resumenPanel = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = System.Drawing.Color.White };
            _resumen.Text = "0 ventas seleccionadas"; _resumen.Left = 18; _resumen.Top = 10; _resumen.Width = 700; _resumen.Height = 28; _resumen.Font = UiTheme.FuenteGrande; _resumen.ForeColor = UiTheme.Primario;
            _aviso.Text = "Preparar reserva las ventas y crea una solicitud pendiente. Aún no timbra ni genera UUID."; _aviso.Left = 20; _aviso.Top = 40; _aviso.Width = 900; _aviso.Height = 22; _aviso.ForeColor = UiTheme.Advertencia;
            resumenPanel.Controls.Add(_resumen); resumenPanel.Controls.Add(_aviso);

            FlowLayoutPanel acciones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 66, Padding = new Padding(14, 10, 14, 8), FlowDirection = FlowDirection.RightToLeft, BackColor = UiTheme.Panel };
            Button cerrar = new Button { Text = "Cerrar", Width = 125, Height = 42, DialogResult = DialogResult.Cancel };
            Button todas = new Button { Text = "Seleccionar todas", Width = 165, Height = 42 };
            UiTheme.EstiloBoton(_preparar, UiTheme.Exito); UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave); UiTheme.EstiloBoton(todas, UiTheme.Acento);
            _preparar.Click += delegate { Preparar(); };
            todas.Click += delegate { SeleccionarTodas(); };
            acciones.Controls.Add(_preparar); acciones.Controls.Add(cerrar); acciones.Controls.Add(todas);

            // Docking is laid out from the last added control backwards: the header and filters
            // take the top, the actions take the bottom, the summary goes below the filters, and
            // the grid, added first, fills whatever space is left.
            Controls.Add(_grid); Controls.Add(resumenPanel); Controls.Add(filtros); Controls.Add(acciones); Controls.Add(header);
            // Enter runs Preparar through _preparar; Esc closes through cerrar, whose DialogResult
            // is Cancel.
            AcceptButton = _preparar; CancelButton = cerrar;
        }

        private void CargarPeriodos()
        {
            // The key of each item, not its text, is what Preparar sends as the periodicity.
            _periodicidad.Items.Add(new ClaveItem("01", "Diaria"));
            _periodicidad.Items.Add(new ClaveItem("02", "Semanal"));
            _periodicidad.Items.Add(new ClaveItem("03", "Quincenal"));
            _periodicidad.Items.Add(new ClaveItem("04", "Mensual"));
            _periodicidad.Items.Add(new ClaveItem("05", "Bimestral"));
            _periodicidad.SelectedIndex = 0;
        }

        private void CargarMeses()
        {
            string anterior = ClaveSeleccionada(_meses);
            _meses.Items.Clear();
            // Only periodicity "05" switches the list to two-month periods.
            bool bimestral = ClaveSeleccionada(_periodicidad) == "05";
            if (bimestral)
            {
                string[] bimestres = { "Enero-febrero", "Marzo-abril", "Mayo-junio", "Julio-agosto", "Septiembre-octubre", "Noviembre-diciembre" };
                // Bimesters are keyed 13 to 18: i = 0 gives "13" for January–February, i = 5 gives
                // "18" for November–December.
                for (int i = 0; i < bimestres.Length; i++) _meses.Items.Add(new ClaveItem((13 + i).ToString(CultureInfo.InvariantCulture), bimestres[i]));
            }
            else
            {
                // Monthly keys are two-digit "01" to "12"; the display names come from the current
                // culture.
                for (int mes = 1; mes <= 12; mes++) _meses.Items.Add(new ClaveItem(mes.ToString("D2", CultureInfo.InvariantCulture), CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(mes)));
            }
            int indice = -1;
            // Keeps the previous choice when its key still exists, e.g. "07" survives a switch
            // from daily to weekly but not to bimonthly.
            for (int i = 0; i < _meses.Items.Count; i++) if (((ClaveItem)_meses.Items[i]).Clave == anterior) { indice = i; break; }
            if (indice < 0)
            {
                // Suggests the current period: in July, (7 − 1) / 2 = 3, so the key is "16"
                // (July–August) for bimonthly and "07" otherwise.
                string sugerida = bimestral ? (13 + (DateTime.Today.Month - 1) / 2).ToString(CultureInfo.InvariantCulture) : DateTime.Today.Month.ToString("D2", CultureInfo.InvariantCulture);
                for (int i = 0; i < _meses.Items.Count; i++) if (((ClaveItem)_meses.Items[i]).Clave == sugerida) { indice = i; break; }
            }
            // Falls back to the first item if no key matched; -1 remains only when the list is
            // empty.
            _meses.SelectedIndex = indice < 0 && _meses.Items.Count > 0 ? 0 : indice;
        }

        private void CargarVentas()
        {
            // On an inverted range the grid keeps its previous rows.
            if (_hasta.Value.Date < _desde.Value.Date)
            {
                MessageBox.Show("La fecha final no puede ser anterior a la fecha inicial.", "Factura global", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _grid.Rows.Clear();
            foreach (VentaResumen venta in _s.Ventas.ListarTickets(_desde.Value.Date, _hasta.Value.Date))
            {
                // Only sales whose state is "completada", in any letter case, are offered.
                if (!string.Equals(venta.Estado, "completada", StringComparison.OrdinalIgnoreCase)) continue;
                FiscalComprobante actual = _s.Fiscal.ObtenerPorVenta(venta.Id);
                // La pantalla oculta las ventas con un comprobante, salvo las de facturas globales rechazadas,
                // que siguen disponibles para reintentarse.
                if (actual != null && !(actual.EsGlobal && string.Equals(actual.Estado, "error", StringComparison.OrdinalIgnoreCase))) continue;
                // Values follow the column order; Incluir starts unchecked, and the last column
                // names the rejected comprobante a retry would replace.
                int fila = _grid.Rows.Add(false, venta.Folio, venta.Fecha.ToString("dd/MM/yyyy HH:mm"), venta.UsuarioNombre, UiTheme.Money(venta.Total), actual == null ? "Disponible" : "Reintento global #" + actual.Id);
                // The Tag carries the sale itself, which Seleccionadas reads back instead of
                // parsing cell text.
                _grid.Rows[fila].Tag = venta;
            }
            ActualizarResumen();
            if (_grid.Rows.Count == 0)
            {
                // Set after ActualizarResumen so this message replaces the "select sales" hint
                // when nothing was found.
                _aviso.Text = "No hay ventas completadas y libres de un CFDI vigente en este rango."; _aviso.ForeColor = UiTheme.TextoSuave;
            }
        }

        private void SeleccionarTodas()
        {
            // Works as a toggle: if any row is unchecked (a null cell counts as unchecked) all
            // rows get checked, otherwise all get unchecked.
            bool marcar = _grid.Rows.Cast<DataGridViewRow>().Any(r => !Convert.ToBoolean(r.Cells["Incluir"].Value ?? false));
            foreach (DataGridViewRow row in _grid.Rows) row.Cells["Incluir"].Value = marcar;
            ActualizarResumen();
        }

        private List<VentaResumen> Seleccionadas()
        {
            // Rows whose Tag is not a VentaResumen are dropped, so the count and total only cover
            // real sales.
            return _grid.Rows.Cast<DataGridViewRow>()
                .Where(r => Convert.ToBoolean(r.Cells["Incluir"].Value ?? false))
                .Select(r => r.Tag as VentaResumen).Where(v => v != null).ToList();
        }

        private void ActualizarResumen()
        {
            var seleccionadas = Seleccionadas();
            // Two ticked sales of 100 and 50 show "2 venta(s) seleccionada(s) · Total" followed by
            // the formatted 150.
            _resumen.Text = seleccionadas.Count + " venta(s) seleccionada(s)   ·   Total " + UiTheme.Money(seleccionadas.Sum(v => v.Total));
            string bloqueo;
            FiscalComprobante reintento = DetectarReintentoGlobal(seleccionadas, out bloqueo);
            _preparar.Text = reintento == null ? "Preparar factura global" : "Preparar reintento global";
            // The button stays off with nothing selected or while DetectarReintentoGlobal reports
            // a block.
            _preparar.Enabled = seleccionadas.Count > 0 && string.IsNullOrWhiteSpace(bloqueo);
            if (seleccionadas.Count == 0) { _aviso.Text = "Selecciona las ventas que se incluirán en la factura global."; _aviso.ForeColor = UiTheme.TextoSuave; }
            else if (!string.IsNullOrWhiteSpace(bloqueo)) { _aviso.Text = bloqueo; _aviso.ForeColor = UiTheme.Advertencia; }
            else if (reintento != null) { _aviso.Text = "Se preparará un comprobante nuevo para el rechazo #" + reintento.Id + ", conservando todas sus ventas originales. Aún no timbra ni genera UUID."; _aviso.ForeColor = UiTheme.Advertencia; }
            else { _aviso.Text = "Preparar reserva las ventas y crea una solicitud pendiente. Aún no timbra ni genera UUID."; _aviso.ForeColor = UiTheme.Advertencia; }
        }


        /// <summary>
        /// Returns null with no block when none of the selected sales has a comprobante; returns
        /// the comprobante when all of them belong to one rejected global invoice and match its
        /// original sales exactly; otherwise returns null and sets bloqueo to the message shown to
        /// the user.
        /// </summary>
        private FiscalComprobante DetectarReintentoGlobal(List<VentaResumen> seleccionadas, out string bloqueo)
        {
            bloqueo = null;
            if (seleccionadas == null || seleccionadas.Count == 0) return null;
            // One fiscal lookup per selected sale; grouping by Id collapses sales that share the
            // same comprobante into one entry.
            List<FiscalComprobante> actuales = seleccionadas.Select(v => _s.Fiscal.ObtenerPorVenta(v.Id)).Where(c => c != null).GroupBy(c => c.Id).Select(g => g.First()).ToList();
            if (actuales.Count == 0) return null;
            // Blocks when there are several comprobantes, or one that is not global or not in
            // state "error" (any letter case).
            if (actuales.Count != 1 || !actuales[0].EsGlobal || !string.Equals(actuales[0].Estado, "error", StringComparison.OrdinalIgnoreCase))
            {
                bloqueo = "No mezcles ventas disponibles con ventas de rechazos distintos. Cada factura global rechazada debe reintentarse por separado.";
                return null;
            }
            FiscalComprobante actual = actuales[0];
            List<int> originales = _s.Fiscal.VentasDeFacturaGlobal(actual.Id);
            // The selection is sorted ascending and SequenceEqual compares position by position,
            // so it matches only when originales holds the same ids in the same order with none
            // extra or missing; a free sale mixed into a retry fails here.
            List<int> seleccion = seleccionadas.Select(v => v.Id).OrderBy(id => id).ToList();
            if (!originales.SequenceEqual(seleccion))
            {
                bloqueo = "Selecciona todas las ventas originales del rechazo #" + actual.Id + ". Amplía el rango de fechas si alguna no aparece.";
                return null;
            }
            return actual;
        }

        private void Preparar()
        {
            // The permission check comes before reading the selection; when Asegurar returns false
            // nothing else happens.
            if (!PermisoHelper.Asegurar(_s, this, "facturacion.emitir", "Preparar factura global")) return;
            List<VentaResumen> seleccionadas = Seleccionadas();
            if (seleccionadas.Count == 0) return;
            try
            {
                // Checked again because the fiscal state may have changed since the summary was
                // drawn; a block is thrown so the catch below reports it.
                var reintento = DetectarReintentoGlobal(seleccionadas, out string bloqueo);
                if (!string.IsNullOrWhiteSpace(bloqueo)) throw new InvalidOperationException(bloqueo);
                // With no current user the id sent is 0.
                int usuario = _s.Session.UsuarioActual == null ? 0 : _s.Session.UsuarioActual.Id;
                bool esReintento = reintento != null;
                ComprobantePreparado = esReintento ? _s.Fiscal.ReintentarFacturaGlobalRechazada(reintento.Id, seleccionadas.Select(v => v.Id), ClaveSeleccionada(_periodicidad), ClaveSeleccionada(_meses), (int)_anio.Value, usuario)
                    : _s.Fiscal.PrepararFacturaGlobal(seleccionadas.Select(v => v.Id), ClaveSeleccionada(_periodicidad), ClaveSeleccionada(_meses), (int)_anio.Value, usuario);
                // The service can hand back an existing comprobante; any state other than
                // "pendiente_envio" is reported as already existing, with nothing new created.
                MessageBox.Show(string.Equals(ComprobantePreparado.Estado, "pendiente_envio", StringComparison.OrdinalIgnoreCase)
                        ? (esReintento
                            ? "El reintento global quedó preparado como un comprobante nuevo con " + seleccionadas.Count + " venta(s) y está pendiente de envío.\n\nEl rechazo anterior se conserva en el historial. Todavía no está timbrado y no tiene UUID."
                            : "La factura global quedó preparada con " + seleccionadas.Count + " venta(s) y está pendiente de envío.\n\nTodavía no está timbrada y no tiene UUID.")
                        : "Ya existe el comprobante de esta selección en estado «" + PrepararFacturaForm.EstadoLegible(ComprobantePreparado.Estado) + "». No se creó otro.",
                        esReintento ? "Reintento global preparado" : "Factura global preparada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // OK and Close happen only after the service call and the message, so a failure
                // leaves the form open.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "No se pudo preparar la factura global", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Reloading after an error redraws the list from the current fiscal state,
                // dropping sales that are no longer available.
                CargarVentas();
            }
        }

        private static Label Etiqueta(string texto) { return new Label { Text = texto, AutoSize = true, Margin = new Padding(10, 7, 4, 0), ForeColor = UiTheme.Texto }; }
        /// <summary>
        /// Returns an empty key when nothing is selected or the item is not a ClaveItem.
        /// </summary>
        private static string ClaveSeleccionada(ComboBox combo) { return combo.SelectedItem is ClaveItem item ? item.Clave : string.Empty; }

        private sealed class ClaveItem
        {
            public string Clave { get; private set; }
            private string Nombre { get; set; }
            public ClaveItem(string clave, string nombre) { Clave = clave; Nombre = nombre; }
            /// <summary>
            /// The combo shows this text, e.g. "04 · Mensual".
            /// </summary>
            public override string ToString() { return Clave + " · " + Nombre; }
        }
    }
}
