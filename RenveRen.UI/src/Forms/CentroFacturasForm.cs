/*
 * Lists fiscal receipts from the fiscal service for a date range and status, narrows them in
 * memory by a search text, and shows them in a grid with a summary line and a detail line for the
 * selected row. Each grid row's Tag holds its FiscalComprobante, and the detail, colouring and
 * every footer action read the record from there. Actions that contact the provider run through
 * EjecutarAsync. It sets the shared _ocupada flag, disables the footer buttons, reports any
 * exception in a message box and always reloads the grid at the end. Dialog-based actions reload
 * through Cargar once their dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;
using RenveRen.Fiscal.Contratos;
using RenveRen.Fiscal.Facturama;
using RenveRen.Services;

namespace RenveRen.UI.Forms
{
    public sealed class CentroFacturasForm : Form
    {
        /// <summary>
        /// Service container used for the fiscal service, the session user, permission checks and
        /// provider creation.
        /// </summary>
        private readonly AppServices _s;
        /// <summary>
        /// The default range covers the last 30 days up to today; Cargar widens the end date to the
        /// end of its day.
        /// </summary>
        private readonly DateTimePicker _desde = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today.AddDays(-30) };
        private readonly DateTimePicker _hasta = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today };
        /// <summary>
        /// DropDownList lets the user pick only one of the EstadoItem entries, so Cargar can cast
        /// SelectedItem safely.
        /// </summary>
        private readonly ComboBox _estado = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 190 };
        private readonly TextBox _buscar = new TextBox { Width = 175, Height = 30 };
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _resumen = new Label();
        private readonly Label _detalle = new Label();
        /// <summary>
        /// Every button created by Boton is added here so EjecutarAsync can disable and re-enable
        /// them as a group. The Actualizar button is built directly and is not in this list.
        /// </summary>
        private readonly List<Button> _botones = new List<Button>();
        /// <summary>
        /// True only while EjecutarAsync is running. Entry points check it first, which also blocks
        /// the grid double-click, since that path has no button to disable.
        /// </summary>
        private bool _ocupada;

        public CentroFacturasForm(AppServices servicios)
        {
            // Controls must exist before Cargar runs, so ConstruirUi comes first and the first
            // load happens at construction.
            _s = servicios ?? throw new ArgumentNullException(nameof(servicios));
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = "Centro de facturas";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(940, 570);
            ClientSize = new Size(1040, 650);
            BackColor = UiTheme.Fondo;
            Font = UiTheme.FuenteBase;

            Panel header = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "Centro de facturas", Left = 24, Top = 14, Width = 600, Height = 34, Font = UiTheme.FuenteTitulo, ForeColor = Color.White });
            header.Controls.Add(new Label { Text = "Seguimiento de solicitudes locales, CFDI y cancelaciones", Left = 26, Top = 50, Width = 650, Height = 24, ForeColor = Color.White });

            FlowLayoutPanel filtros = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62, Padding = new Padding(18, 13, 18, 8), WrapContents = false, BackColor = UiTheme.Panel };
            filtros.Controls.Add(EtiquetaFiltro("Desde"));
            filtros.Controls.Add(_desde);
            filtros.Controls.Add(EtiquetaFiltro("Hasta"));
            filtros.Controls.Add(_hasta);
            filtros.Controls.Add(EtiquetaFiltro("Estado"));
            // Each key is a raw status string that Cargar passes to Listar. The same strings
            // appear in the comparisons in Cargar, MostrarDetalle and FormatearEstado, so they
            // must stay in sync.
            _estado.Items.Add(new EstadoItem("", "Todos"));
            _estado.Items.Add(new EstadoItem("pendiente_envio", "Pendiente de envío"));
            _estado.Items.Add(new EstadoItem("resultado_por_confirmar", "Resultado por confirmar"));
            _estado.Items.Add(new EstadoItem("timbrado", "Timbrado"));
            _estado.Items.Add(new EstadoItem("cancelacion_solicitada", "Cancelación solicitada"));
            _estado.Items.Add(new EstadoItem("cancelacion_pendiente", "Cancelación pendiente"));
            _estado.Items.Add(new EstadoItem("cancelado", "Cancelado"));
            _estado.Items.Add(new EstadoItem("error", "Error"));
            _estado.SelectedIndex = 0;
            filtros.Controls.Add(_estado);
            filtros.Controls.Add(EtiquetaFiltro("Buscar"));
            filtros.Controls.Add(_buscar);
            // Enter reloads the grid; SuppressKeyPress keeps the key from also being processed by
            // the TextBox.
            _buscar.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Cargar(); } };
            Button actualizar = new Button { Text = "Actualizar", Width = 115, Height = 34, Margin = new Padding(14, 0, 0, 0) };
            // Height is set again after EstiloBoton so this button stays 34 pixels tall in the
            // filter row, whatever the style applied.
            UiTheme.EstiloBoton(actualizar, UiTheme.Acento); actualizar.Height = 34;
            actualizar.Click += (s, e) => Cargar();
            filtros.Controls.Add(actualizar);

            _resumen.Dock = DockStyle.Top;
            _resumen.Height = 44;
            _resumen.Padding = new Padding(22, 11, 12, 0);
            _resumen.BackColor = UiTheme.Panel;
            _resumen.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            _resumen.ForeColor = UiTheme.Texto;

            _grid.Dock = DockStyle.Fill;
            UiTheme.EstiloGrid(_grid);
            // With automatic sizing off, the widths given to Columna hold; only the Receptor
            // column, created with llenar set, stretches to fill the remaining space.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Columna("Fecha", "Fecha", 125));
            _grid.Columns.Add(Columna("Ambiente", "Ambiente", 85));
            _grid.Columns.Add(Columna("Folio", "Ticket / folio", 125));
            _grid.Columns.Add(Columna("Receptor", "Receptor", 255, true));
            _grid.Columns.Add(Columna("Rfc", "RFC", 110));
            _grid.Columns.Add(Columna("Total", "Total", 90, false, true));
            _grid.Columns.Add(Columna("Estado", "Estado", 145));
            _grid.Columns.Add(Columna("Uuid", "UUID", 190));
            _grid.SelectionChanged += (s, e) => MostrarDetalle();
            _grid.CellFormatting += FormatearEstado;
            // Double-click runs the same provider query as the "Consultar proveedor" button and is
            // subject to the same _ocupada check.
            _grid.DoubleClick += (s, e) => ConsultarAsync();

            // The first row has a fixed 38 pixels for the detail label; the three action rows
            // split the remaining height equally, because each has the same 50 percent weight.
            TableLayoutPanel footer = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 198, Padding = new Padding(16, 7, 16, 8), BackColor = UiTheme.Panel, ColumnCount = 1, RowCount = 4 };
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            _detalle.Dock = DockStyle.Fill;
            _detalle.ForeColor = UiTheme.TextoSuave;
            _detalle.TextAlign = ContentAlignment.MiddleLeft;
            _detalle.AutoEllipsis = true;
            FlowLayoutPanel fila1 = FilaAcciones();
            fila1.Controls.Add(Boton("Preparar desde tickets", UiTheme.Primario, AbrirTickets, 190));
            // The three arguments are the operation type sent to the service, the permission key
            // checked, and the caption shown by the permission check.
            fila1.Controls.Add(Boton("Enviar facturas", UiTheme.ExitoOscuro, () => ProcesarPendientesAsync("emitir", "facturacion.emitir", "Emitir facturas"), 165));
            fila1.Controls.Add(Boton("Consultar proveedor", UiTheme.Acento, () => ConsultarAsync(), 175));
            fila1.Controls.Add(Boton("Guardar XML", UiTheme.TextoSuave, () => GuardarArchivoAsync(FormatoDocumentoFiscal.Xml), 140));
            fila1.Controls.Add(Boton("Guardar PDF", UiTheme.TextoSuave, () => GuardarArchivoAsync(FormatoDocumentoFiscal.Pdf), 140));
            FlowLayoutPanel fila2 = FilaAcciones();
            fila2.Controls.Add(Boton("Enviar por correo", UiTheme.Acento, () => EnviarCorreoAsync(), 165));
            fila2.Controls.Add(Boton("Factura global", UiTheme.ExitoOscuro, AbrirFacturaGlobal, 155));
            fila2.Controls.Add(Boton("Solicitar cancelación", UiTheme.Peligro, SolicitarCancelacion, 185));
            fila2.Controls.Add(Boton("Enviar cancelaciones", UiTheme.Peligro, () => ProcesarPendientesAsync("cancelar", "facturacion.cancelar", "Enviar cancelaciones"), 185));
            FlowLayoutPanel fila3 = FilaAcciones();
            fila3.Controls.Add(Boton("Configuración fiscal", UiTheme.PrimarioOscuro, AbrirConfiguracion, 175));
            fila3.Controls.Add(Boton("Ver historial", UiTheme.TextoSuave, AbrirHistorial, 120));
            fila3.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, Close, 110));
            footer.Controls.Add(_detalle, 0, 0);
            footer.Controls.Add(fila1, 0, 1);
            footer.Controls.Add(fila2, 0, 2);
            footer.Controls.Add(fila3, 0, 3);

            // Docking is applied in reverse order of addition. The header docks to the top first,
            // then the filters and summary below it, and the footer at the bottom. The grid was
            // added first, so it fills whatever space is left.
            Controls.Add(_grid);
            Controls.Add(footer);
            Controls.Add(_resumen);
            Controls.Add(filtros);
            Controls.Add(header);
        }

        private static Label EtiquetaFiltro(string texto)
        {
            return new Label { Text = texto, AutoSize = true, Margin = new Padding(8, 7, 4, 0), ForeColor = UiTheme.TextoSuave };
        }

        private static DataGridViewTextBoxColumn Columna(string nombre, string titulo, int ancho, bool llenar = false, bool derecha = false)
        {
            // Without llenar, the column keeps the fixed width; derecha right-aligns the cells,
            // which is used for money amounts.
            DataGridViewTextBoxColumn columna = new DataGridViewTextBoxColumn { Name = nombre, HeaderText = titulo, Width = ancho };
            if (llenar) columna.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (derecha) columna.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return columna;
        }

        private static FlowLayoutPanel FilaAcciones()
        {
            return new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, Margin = new Padding(0) };
        }

        /// <summary>
        /// Each button is registered in _botones, so EjecutarAsync can lock it.
        /// </summary>
        private Button Boton(string texto, Color color, Action accion, int ancho)
        {
            Button boton = new Button { Text = texto, Width = ancho, Height = 40, Margin = new Padding(4, 2, 4, 2) };
            UiTheme.EstiloBoton(boton, color);
            boton.Click += (s, e) => accion();
            _botones.Add(boton);
            return boton;
        }

        /// <summary>
        /// Rebuilds the grid and summary from the current filters. Any exception, including the
        /// date check, is shown as a warning, and the grid keeps its previous rows.
        /// </summary>
        private void Cargar()
        {
            try
            {
                DateTime desde = _desde.Value.Date;
                // The end date becomes the last tick of its day, so records created at any time on
                // that day fall inside the range. Picking the same day in both pickers therefore
                // covers that whole day.
                DateTime hasta = _hasta.Value.Date.AddDays(1).AddTicks(-1);
                if (hasta < desde) throw new InvalidOperationException("La fecha final no puede ser anterior a la fecha inicial.");
                EstadoItem estado = _estado.SelectedItem as EstadoItem;
                // At most 500 records are requested, so the text search below can only narrow
                // those 500.
                var items = _s.Fiscal.Listar(desde, hasta, estado == null ? "" : estado.Clave, 500);
                string buscar = (_buscar.Text ?? string.Empty).Trim();
                if (buscar.Length > 0)
                {
                    // A record is kept when any of the five fields contains the search text,
                    // ignoring case. For example, searching "xaxx" matches an RFC stored as
                    // "XAXX010101000".
                    items = items.Where(c =>
                        Contiene(c.FolioLocal, buscar) ||
                        Contiene(c.Folio, buscar) ||
                        Contiene(c.Uuid, buscar) ||
                        Contiene(c.ReceptorRfc, buscar) ||
                        Contiene(c.ReceptorNombre, buscar)).ToList();
                }

                // Rows are cleared and rebuilt. The record is stored in each row's Tag so later
                // handlers use the object, not the formatted cell text.
                _grid.Rows.Clear();
                foreach (FiscalComprobante c in items)
                {
                    int r = _grid.Rows.Add(
                        c.FechaCreacion.ToString("dd/MM/yyyy HH:mm"),
                        FiscalProviderFactory.NombreAmbiente(c.Ambiente),
                        FolioVisible(c),
                        c.ReceptorNombre,
                        c.ReceptorRfc,
                        UiTheme.Money(c.Total),
                        PrepararFacturaForm.EstadoLegible(c.Estado),
                        string.IsNullOrWhiteSpace(c.Uuid) ? "—" : c.Uuid);
                    _grid.Rows[r].Tag = c;
                }

                // "Pendientes" counts both pendiente_envio and resultado_por_confirmar. These
                // counts cover only the filtered items shown, not all stored records.
                int pendientes = items.Count(x => string.Equals(x.Estado, "pendiente_envio", StringComparison.Ordinal) || string.Equals(x.Estado, "resultado_por_confirmar", StringComparison.Ordinal));
                int timbrados = items.Count(x => string.Equals(x.Estado, "timbrado", StringComparison.Ordinal));
                int errores = items.Count(x => string.Equals(x.Estado, "error", StringComparison.Ordinal));
                // The summary shows the currently active environment, which can differ from the
                // environment of individual rows.
                string ambiente = FiscalProviderFactory.NombreAmbiente(FiscalProviderFactory.Ambiente(_s));
                _resumen.Text = "Ambiente de trabajo: " + ambiente + "   ·   " + items.Count + " comprobantes   ·   " + pendientes + " pendientes   ·   " + timbrados + " timbrados   ·   " + errores + " con error";
                // The detail is refreshed because rebuilding the rows can change the current row.
                MostrarDetalle();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "No se pudo cargar el centro de facturas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void MostrarDetalle()
        {
            // Reads the record from the current row's Tag; rows without a FiscalComprobante tag
            // count as no selection.
            FiscalComprobante c = _grid.CurrentRow == null ? null : _grid.CurrentRow.Tag as FiscalComprobante;
            if (c == null)
            {
                _detalle.Text = "Selecciona un comprobante para consultar su estado local.";
                return;
            }
            // An error message takes priority over the status text and is shown in the danger
            // colour. The other branch resets the colour so a previously shown error colour
            // doesn't persist.
            if (!string.IsNullOrWhiteSpace(c.MensajeError))
            {
                _detalle.Text = "Detalle: " + c.MensajeError;
                _detalle.ForeColor = UiTheme.Peligro;
            }
            else
            {
                _detalle.ForeColor = UiTheme.TextoSuave;
                // Only pendiente_envio gets the "not yet stamped" note; every other status shows
                // the record's environment and provider, or "sin definir" when blank.
                _detalle.Text = string.Equals(c.Estado, "pendiente_envio", StringComparison.Ordinal)
                    ? "Solicitud preparada localmente. Aún no está timbrada y no tiene UUID."
                    : "Ambiente: " + (string.IsNullOrWhiteSpace(c.Ambiente) ? "sin definir" : c.Ambiente) + "   ·   Proveedor: " + (string.IsNullOrWhiteSpace(c.Proveedor) ? "sin definir" : c.Proveedor);
            }
        }

        private void AbrirTickets()
        {
            // The action stops when the permission check returns false. Cargar runs after the
            // dialog closes so records it prepared appear in the grid.
            if (!PermisoHelper.Asegurar(_s, this, "facturacion.emitir", "Preparar factura")) return;
            using (ConsultarTicketForm f = new ConsultarTicketForm(_s)) f.ShowDialog(this);
            Cargar();
        }

        private void AbrirFacturaGlobal()
        {
            if (!PermisoHelper.Asegurar(_s, this, "facturacion.emitir", "Preparar factura global")) return;
            using (FacturaGlobalForm f = new FacturaGlobalForm(_s)) f.ShowDialog(this);
            Cargar();
        }

        private FiscalComprobante Seleccionado()
        {
            return _grid.CurrentRow == null ? null : _grid.CurrentRow.Tag as FiscalComprobante;
        }

        /// <summary>
        /// Sends queued operations of one type to the provider. The steps are: check permission,
        /// check that access for the active environment was validated, ask for confirmation in
        /// production, then process within EjecutarAsync.
        /// </summary>
        private async void ProcesarPendientesAsync(string tipoOperacion, string permiso, string accion)
        {
            if (_ocupada) return;
            if (!PermisoHelper.Asegurar(_s, this, permiso, accion)) return;
            bool esCancelacion = string.Equals(tipoOperacion, "cancelar", StringComparison.Ordinal);
            string ambienteActivo = FiscalProviderFactory.Ambiente(_s);
            // Sending is refused until the connection for the active environment has been marked
            // validated in the fiscal configuration.
            if (!FiscalProviderFactory.ConexionValidada(_s, ambienteActivo))
            {
                MessageBox.Show("Antes de enviar, abre Configuración fiscal y usa ‘Guardar y comprobar acceso’ para el ambiente " + FiscalProviderFactory.NombreAmbiente(ambienteActivo) + ".", "Acceso fiscal pendiente", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (FiscalProviderFactory.EsProduccion(_s))
            {
                // In production the default button is No (Button2), so pressing Enter cancels; any
                // answer other than Yes aborts.
                DialogResult confirmacion = MessageBox.Show(esCancelacion
                    ? "Estás en PRODUCCIÓN. Se enviarán al PAC las cancelaciones pendientes de este ambiente.\n\n¿Deseas continuar?"
                    : "Estás en PRODUCCIÓN. Se enviarán al PAC las facturas pendientes de este ambiente y pueden generarse CFDI reales.\n\n¿Deseas continuar?", "Confirmar operación fiscal real", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (confirmacion != DialogResult.Yes) return;
            }
            await EjecutarAsync(async () =>
            {
                // The timbrado and cancelado totals are sampled before and after processing. If
                // either grew, for example from 10 stamped to 12, the provider evidently accepted
                // work, and the connection is stored as valid.
                int timbradosAntes = _s.Fiscal.Listar(null, null, "timbrado", 500).Count;
                int canceladosAntes = _s.Fiscal.Listar(null, null, "cancelado", 500).Count;
                int procesados;
                using (var proveedor = FiscalProviderFactory.Crear(_s))
                    procesados = await _s.Fiscal.ProcesarPendientesAsync(proveedor, tipoOperacion, 20, System.Threading.CancellationToken.None);
                int timbrados = _s.Fiscal.Listar(null, null, "timbrado", 500).Count;
                int cancelados = _s.Fiscal.Listar(null, null, "cancelado", 500).Count;
                if (timbrados > timbradosAntes || cancelados > canceladosAntes)
                {
                    FiscalProviderFactory.GuardarEstadoConexion(_s, ambienteActivo, "valida");
                }
                MessageBox.Show(procesados == 0 ? "No hay operaciones fiscales pendientes disponibles." : "Se procesaron " + procesados + " operación(es). Revisa el estado de cada comprobante.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
        }

        private async void ConsultarAsync()
        {
            if (_ocupada) return;
            FiscalComprobante c = Seleccionado();
            if (c == null) { AvisarSeleccion(); return; }
            await EjecutarAsync(async () =>
            {
                // The provider is created from the selected record and disposed right after the
                // query. The connection is marked valid only if the awaited call returned without
                // throwing.
                using (var proveedor = FiscalProviderFactory.CrearParaComprobante(_s, c)) await _s.Fiscal.ConsultarYConciliarAsync(c.Id, proveedor, System.Threading.CancellationToken.None);
                FiscalProviderFactory.GuardarEstadoConexion(_s, c.Ambiente, "valida");
                MessageBox.Show("Estado consultado directamente con el proveedor.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
        }

        private async void GuardarArchivoAsync(FormatoDocumentoFiscal formato)
        {
            if (_ocupada) return;
            FiscalComprobante c = Seleccionado();
            if (c == null) { AvisarSeleccion(); return; }
            await EjecutarAsync(async () =>
            {
                // The lowercase type string is used for the local file lookup, the default
                // extension and the fallback file name.
                string tipo = formato == FormatoDocumentoFiscal.Xml ? "xml" : "pdf";
                // A locally stored copy is used first; the provider is contacted only when no
                // stored file exists for this record and type.
                FiscalArchivo archivo = _s.Fiscal.ObtenerArchivo(c.Id, tipo);
                if (archivo == null)
                {
                    using (var proveedor = FiscalProviderFactory.CrearParaComprobante(_s, c))
                        archivo = await _s.Fiscal.DescargarYGuardarAsync(c.Id, formato, proveedor, System.Threading.CancellationToken.None);
                    FiscalProviderFactory.GuardarEstadoConexion(_s, c.Ambiente, "valida");
                }
                byte[] contenido = FiscalService.LeerContenido(archivo);
                // An empty or unreadable file raises an exception, which EjecutarAsync reports
                // before any save dialog appears.
                if (contenido == null || contenido.Length == 0) throw new InvalidOperationException("El archivo fiscal está vacío.");
                using (SaveFileDialog dialogo = new SaveFileDialog())
                {
                    dialogo.Filter = formato == FormatoDocumentoFiscal.Xml ? "Archivo XML|*.xml" : "Archivo PDF|*.pdf";
                    // Without a stored name, the default becomes "cfdi-" plus the local folio plus
                    // the extension; for example, folio "T-120" as XML gives "cfdi-T-120.xml".
                    dialogo.FileName = string.IsNullOrWhiteSpace(archivo.Nombre) ? "cfdi-" + c.FolioLocal + "." + tipo : archivo.Nombre;
                    dialogo.AddExtension = true;
                    dialogo.DefaultExt = tipo;
                    // Cancelling the dialog returns from the lambda only; EjecutarAsync still
                    // re-enables the buttons and reloads.
                    if (dialogo.ShowDialog(this) != DialogResult.OK) return;
                    File.WriteAllBytes(dialogo.FileName, contenido);
                    MessageBox.Show("Archivo guardado correctamente.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            });
        }

        private async void EnviarCorreoAsync()
        {
            if (_ocupada) return;
            if (!PermisoHelper.Asegurar(_s, this, "facturacion.emitir", "Enviar factura")) return;
            FiscalComprobante c = Seleccionado();
            if (c == null) { AvisarSeleccion(); return; }
            // The prompt is pre-filled with the receptor's stored address; a null result means the
            // user cancelled, so nothing happens.
            string correo = PromptForm.Texto(this, "Enviar CFDI por correo", "Correo del destinatario:", c.ReceptorCorreo ?? "");
            if (correo == null) return;
            correo = correo.Trim();
            if (correo.Length == 0) { MessageBox.Show("Captura el correo del destinatario.", "RenveRen"); return; }
            // The confirmation defaults to No, and only Yes continues.
            if (MessageBox.Show("¿Enviar el XML y PDF al correo " + correo + "?", "Confirmar envío", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            await EjecutarAsync(async () =>
            {
                using (var proveedor = FiscalProviderFactory.CrearParaComprobante(_s, c))
                    await _s.Fiscal.EnviarCorreoAsync(c.Id, correo, proveedor, _s.Session.UsuarioActual == null ? 0 : _s.Session.UsuarioActual.Id, System.Threading.CancellationToken.None);
                FiscalProviderFactory.GuardarEstadoConexion(_s, c.Ambiente, "valida");
                MessageBox.Show("Facturama confirmó el envío del correo.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
        }

        /// <summary>
        /// Queues a cancellation locally without contacting the provider, so it does not use
        /// EjecutarAsync and has its own error handling; "Enviar cancelaciones" sends the queue
        /// later.
        /// </summary>
        private void SolicitarCancelacion()
        {
            if (_ocupada) return;
            if (!PermisoHelper.Asegurar(_s, this, "facturacion.cancelar", "Cancelar CFDI")) return;
            FiscalComprobante c = Seleccionado();
            if (c == null) { AvisarSeleccion(); return; }
            try
            {
                using (FiscalCancelacionForm f = new FiscalCancelacionForm(c.Uuid))
                {
                    // Closing the cancellation dialog without OK leaves the record untouched and
                    // skips the reload.
                    if (f.ShowDialog(this) != DialogResult.OK) return;
                    _s.Fiscal.SolicitarCancelacion(c.Id, f.Motivo, f.UuidSustituto, _s.Session.UsuarioActual == null ? 0 : _s.Session.UsuarioActual.Id);
                }
                MessageBox.Show("La cancelación quedó en la cola fiscal. Usa ‘Enviar cancelaciones’ para enviarla al PAC.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Cargar();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void AbrirConfiguracion()
        {
            if (!PermisoHelper.Asegurar(_s, this, "facturacion.configurar", "Configurar facturación")) return;
            using (FiscalConfiguracionForm f = new FiscalConfiguracionForm(_s)) f.ShowDialog(this);
            Cargar();
        }

        /// <summary>
        /// Opens the selected record's history with its events loaded before the dialog is shown.
        /// This action has no permission check.
        /// </summary>
        private void AbrirHistorial()
        {
            FiscalComprobante c = Seleccionado();
            if (c == null) { AvisarSeleccion(); return; }
            using (FiscalHistorialForm f = new FiscalHistorialForm(c, _s.Fiscal.Eventos(c.Id))) f.ShowDialog(this);
        }

        /// <summary>
        /// Runs a provider action under the busy state. Every exception from the action becomes a
        /// warning box, and the finally block unlocks the form and reloads the grid after success,
        /// failure or an early return.
        /// </summary>
        private async Task EjecutarAsync(Func<Task> accion)
        {
            _ocupada = true;
            UseWaitCursor = true;
            foreach (Button b in _botones) b.Enabled = false;
            try { await accion(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally
            {
                _ocupada = false;
                UseWaitCursor = false;
                foreach (Button b in _botones) b.Enabled = true;
                // Reloading here shows status changes made by the action even when the action
                // threw partway through.
                Cargar();
            }
        }

        private void AvisarSeleccion()
        {
            MessageBox.Show("Selecciona un comprobante.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Colours the Estado cell from the raw status in the row's Tag, not from the readable
        /// text. Statuses not listed keep the grid's default colour.
        /// </summary>
        private void FormatearEstado(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // A RowIndex below zero is the header row, which has no record.
            if (e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "Estado") return;
            FiscalComprobante c = _grid.Rows[e.RowIndex].Tag as FiscalComprobante;
            if (c == null) return;
            if (c.Estado == "timbrado") e.CellStyle.ForeColor = UiTheme.ExitoOscuro;
            else if (c.Estado == "error" || c.Estado == "resultado_por_confirmar") e.CellStyle.ForeColor = UiTheme.Peligro;
            else if (c.Estado == "pendiente_envio" || c.Estado == "cancelacion_solicitada" || c.Estado == "cancelacion_pendiente") e.CellStyle.ForeColor = UiTheme.Advertencia;
        }

        /// <summary>
        /// The local folio wins; otherwise series and folio are joined. For example, Serie "A" and
        /// Folio "15" give "A15", and both empty or null give "—", since concatenating nulls in C#
        /// yields an empty string.
        /// </summary>
        private static string FolioVisible(FiscalComprobante comprobante)
        {
            if (!string.IsNullOrWhiteSpace(comprobante.FolioLocal)) return comprobante.FolioLocal;
            string serieFolio = (comprobante.Serie + comprobante.Folio).Trim();
            return serieFolio.Length == 0 ? "—" : serieFolio;
        }

        /// <summary>
        /// Blank values never match; otherwise this is a case-insensitive substring test, so "abc"
        /// matches "xABCx".
        /// </summary>
        private static bool Contiene(string valor, string buscar)
        {
            return !string.IsNullOrWhiteSpace(valor) && valor.IndexOf(buscar, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Combo entry whose ToString supplies the visible label, while Clave carries the status
        /// key sent to the service.
        /// </summary>
        private sealed class EstadoItem
        {
            public string Clave { get; private set; }
            private string Texto { get; set; }
            public EstadoItem(string clave, string texto) { Clave = clave; Texto = texto; }
            public override string ToString() { return Texto; }
        }
    }
}
