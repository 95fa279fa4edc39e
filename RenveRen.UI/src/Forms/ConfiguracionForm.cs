/*
 * Builds the settings window and saves what the user edits there. ConstruirUi first stacks the
 * settings controls in one tall scrolling panel at fixed vertical offsets, recording each heading
 * through Seccion. OrganizarCategorias then groups those controls into sections by their vertical
 * range and adds a category rail on the left. DistribuirCategoria shows only the selected
 * category's sections and lays them out as white cards, which the panel's Paint handler draws. The
 * constructor runs ConstruirUi before Cargar, so the controls exist before stored configuration
 * values are read into them. Guardar validates the tax rate, collects every value into one
 * key/value dictionary, stores it, writes an audit entry and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.UI.Controls;
using RenveRen.Core.Dtos;
using RenveRen.Printing;
using RenveRen.Services;

namespace RenveRen.UI.Forms
{
    public class ConfiguracionForm : Form
    {
        /// <summary>
        /// Service container used throughout for configuration, printer listing, cloud summaries,
        /// audit and the current session.
        /// </summary>
        private readonly AppServices _s;
        private BusinessLogoEditor _logo;
        private TextBox _txtNombre, _txtSucursal, _txtDireccion, _txtTelefono, _txtRfc, _txtMensaje, _txtMoneda, _txtTasa, _txtBalanzaPrefijos;
        /// <summary>
        /// Each of these drop-downs encodes a stored string value by its SelectedIndex. The
        /// index-to-value mapping is repeated in Cargar, Guardar and ProbarBascula, so it must stay
        /// aligned with the Items order set in ConstruirUi.
        /// </summary>
        private ComboBox _cboAncho, _cboImpresora, _cboBalanzaTipo, _cboTema, _cboBalanzaDecimales, _cboBalanzaPrefijoModo;
        private ComboBox _cboBalanzaModo, _cboBalanzaPuerto, _cboBalanzaBaud, _cboBalanzaUnidadSerial, _cboBalanzaPerfil;
        /// <summary>
        /// Scale-section labels; ActualizarModoBalanza recolors the two option headings to show
        /// which connection mode is active.
        /// </summary>
        private Label _lblSeccionEtiqueta, _lblSeccionSerial, _lblBalPuerto, _lblBalBaud, _lblBalUnidad;
        private Button _btnBalanzaDefault, _btnBalRefrescar, _btnBalProbar;
        private CheckBox _chkCajon, _chkImpActivo, _chkImpIncluido, _chkBalanza;
        /// <summary>
        /// The scrolling content panel built in ConstruirUi. It stays null until
        /// OrganizarCategorias assigns it, and DistribuirCategoria returns early while it is null.
        /// </summary>
        private Panel _settingsPanel;
        private Label _settingsTitle;
        private Label _settingsDescription;
        /// <summary>
        /// Id of the category shown, taken from the first element of a category row. It is null
        /// until the first SeleccionarCategoria call, and both the layout and the Paint handler
        /// filter sections by it.
        /// </summary>
        private string _selectedCategory;
        /// <summary>
        /// Reentrancy guard for DistribuirCategoria. Moving controls and changing AutoScrollMinSize
        /// can show or hide the scrollbar, which raises ClientSizeChanged, and that handler calls
        /// DistribuirCategoria again.
        /// </summary>
        private bool _layingOut;
        /// <summary>
        /// One entry per Seccion call, in creation order, so OriginalTop ascends.
        /// OrganizarCategorias relies on this when it takes the next entry's top as the end of the
        /// current section.
        /// </summary>
        private readonly List<SettingsSection> _sections = new List<SettingsSection>();
        private readonly List<Button> _categoryButtons = new List<Button>();
        /// <summary>
        /// Bold font for the selected rail button. It is shared across repeated selections and
        /// disposed once, when the form closes.
        /// </summary>
        private readonly Font _categoryActiveFont = new Font(
            "Segoe UI",
            10F,
            FontStyle.Bold);

        /// <summary>
        /// ConstruirUi must run before Cargar, because Cargar writes directly into the fields that
        /// ConstruirUi creates.
        /// </summary>
        public ConfiguracionForm(AppServices s) { _s = s; ConstruirUi(); Cargar(); }

        private void ConstruirUi()
        {
            Text = "Configuración · RenveRen"; Icon = UiTheme.AppIcon; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(1000, 720);
            MinimumSize = new Size(860, 560);
            // DPI scaling, so the fixed pixel offsets used below are scaled on high-DPI monitors.
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            // All settings go into this single panel. The running y value becomes each control's
            // Top, and OrganizarCategorias later assigns a control to a section only by that Top,
            // so every control must be created while y is inside its own section.
            Panel p = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16) };
            int y = 8;
            // Example of the offsets: y starts at 8, and Seccion moves it to 14 for the heading
            // and then to 46 for this section's first control.
            Seccion(p, "Actualizaciones", ref y);
            Button btnUpdates = new Button { Name = "ConfigurarActualizaciones", Text = "Buscar actualizaciones / Instalar después", Left = 16, Top = y, Width = 490, Height = 36 };
            UiTheme.EstiloBoton(btnUpdates, UiTheme.Primario);
            btnUpdates.Click += (a, b) => UpdateCoordinator.Show(this, _s);
            p.Controls.Add(btnUpdates);
            // The 36-pixel button plus a 12-pixel gap. The next heading then lands at 100, which
            // closes this section's range at [14, 100).
            y += 48;
            Seccion(p, "Tu acceso", ref y);
            Button sharedAccount = new Button
            {
                Name = "ConfigurarCuentaCompartida",
                Text = "Cuenta y nube",
                Left = 16,
                Top = y,
                Width = 390,
                Height = 44
            };
            UiTheme.EstiloBoton(sharedAccount, UiTheme.Primario);
            p.Controls.Add(sharedAccount);
            y += 58;
            // AutoSize with a maximum width of 490 and height 0 makes the label wrap its text and
            // grow downward instead of clipping it.
            Label accountState = new Label
            {
                Name = "ResumenCuentaCompartida",
                Left = 16,
                Top = y,
                Width = 490,
                Height = 70,
                AutoSize = true,
                MaximumSize = new Size(490, 0),
                ForeColor = UiTheme.TextoSuave
            };
            // Reads the shared-account email each time it runs, so calling it again after the
            // account dialog shows any change made there. An empty value selects the introductory
            // text.
            Action sharedStatus = () =>
            {
                string email = _s.Config.Get(
                    "cuenta.compartida.correo",
                    "");
                accountState.Text = string.IsNullOrEmpty(
                    email)
                    ? "Un correo y una cuenta para informes, recuperación y nube. Elige aquí los servicios que deseas configurar."
                    : "Cuenta compartida: " + email +
                        ". Verifica tu sesión para administrar sus servicios; consulta la copia recibida en Respaldos y nube.";
            };
            sharedStatus();
            p.Controls.Add(accountState);
            y += 90;
            // After the dialog closes, the summary is rebuilt and the category is laid out again,
            // because the auto-sized label may now have a different height.
            sharedAccount.Click += (a, b) =>
            {
                using (AccountCloudForm form = new AccountCloudForm(_s))
                    form.ShowDialog(this);
                sharedStatus();
                DistribuirCategoria();
            };
            Button connectBranch = new Button { Name = "ConectarOtraSucursal", Text = "Conectar otra sucursal / Mis sucursales", Left = 16, Top = y, Width = 430, Height = 44 };
            UiTheme.EstiloBoton(connectBranch, UiTheme.Primario);
            p.Controls.Add(connectBranch);
            y += 58;
            connectBranch.Click += (a, b) =>
            {
                // When the permission check returns false, the method returns before any dialog is
                // created.
                if (!PermisoHelper.Asegurar(_s, this, "traspasos.ver", "Consultar sucursales")) return;
                // The callback passed here opens the account dialog owned by whatever window
                // MisSucursalesForm supplies as owner, so it can open account settings on top of
                // itself.
                using (var form = new RenveRen.UI.Transfers.MisSucursalesForm(
                    new RenveRen.UI.Transfers.TransferWorkspaceAdapter(_s),
                    owner => { using (var w = new
                        AccountCloudForm(_s)) w.ShowDialog(owner); },
                    showGuide: true,
                    autoLoad: true)) form.ShowDialog(this);
            };
            Button emailBtn = new Button { Name = "ConfigurarCorreoAcceso", Text = "Mi correo de recuperación", Left = 16, Top = y, Width = 330, Height = 40 };
            UiTheme.EstiloBoton(emailBtn, UiTheme.Primario);
            emailBtn.Dispose();
            // Placed at the same y as the button above it, so it takes that slot in the stacked
            // layout.
            Button reportBtn = new Button { Name = "ConfigurarInformesCorreo", Text = "Informes e historial", Left = 16, Top = y, Width = 330, Height = 40 };
            UiTheme.EstiloBoton(reportBtn, UiTheme.Primario);
            p.Controls.Add(reportBtn);
            y += 54;
            Label reportState = new Label
            {
                Name = "ResumenInformesCorreo", Left = 16, Top = y,
                Width = 490, Height = 88, AutoSize = true, MaximumSize = new Size(490, 0), ForeColor = UiTheme.TextoSuave
            };
            p.Controls.Add(reportState);
            y += 102;
            // Builds the summary from the current report settings combined with the draft read
            // from configuration. It is called once now and again after each dialog.
            Action reportStatus = () =>
            {
                reportState.Text = RenveRen.Services.EmailReportSetupDraft.Summary(
                    _s.Informes.Settings(),
                    RenveRen.Services.EmailReportSetupDraft.Read(_s.Config));
            };
            reportStatus();
            reportBtn.Click += (a, b) =>
            {
                if (!PermisoHelper.Asegurar(_s, this, "reportes.ver", "Configurar informes por correo")) return;
                // With no ClientId in the report settings, the dedicated setup form opens.
                // Otherwise the account dialog opens directly on its reports section.
                using (Form form = string.IsNullOrEmpty(_s.Informes.Settings().ClientId) ? new EmailReportsForm(_s) : new AccountCloudForm(_s, section: "informes"))
                    form.ShowDialog(this);
                reportStatus();
                DistribuirCategoria();
            };
            Seccion(p, "Apariencia", ref y);
            Label ltema = new Label { Text = "Tema de color", Left = 16, Top = y, Width = 250 };
            y += 22;
            _cboTema = new ComboBox { Left = 16, Top = y, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (var t in UiTheme.Temas) _cboTema.Items.Add(t.Nombre);
            p.Controls.Add(ltema); p.Controls.Add(_cboTema);
            y += 40;

            Seccion(p, "Datos del negocio", ref y);
            _txtNombre = Campo(p, "Nombre del negocio", ref y);
            _txtSucursal = Campo(p, "Sucursal (opcional)", ref y);
            _txtDireccion = Campo(p, "Dirección", ref y);
            _txtTelefono = Campo(p, "Teléfono", ref y);
            _txtRfc = Campo(p, "RFC", ref y);
            // The editor receives a lookup delegate that reads configuration keys, with an empty
            // string as default, so it can load its own stored state.
            _logo = new BusinessLogoEditor(key => _s.Config.Get(key, "")) { Left = 16, Top = y };
            p.Controls.Add(_logo);
            // Reserves 225 pixels for the logo editor, so the next heading starts below it and is
            // not captured as part of this section.
            y += 225;
            // The editor supplies a PNG and two rasters. The raster that matches the selected
            // ticket width is used: index 0 of _cboAncho is 58 mm, so that picks raster58, and
            // anything else picks raster80.
            _logo.PreviewRequested = (png, raster58, raster80) =>
            {
                // Built from the current unsaved form values, so the preview shows the edits
                // before they are saved.
                TicketData preview = new TicketData
                {
                    NegocioNombre = _txtNombre.Text, AnchoMm = _cboAncho.SelectedIndex == 0 ? 58 : 80,
                    LogoPng = png, LogoRaster = _cboAncho.SelectedIndex == 0 ? raster58 : raster80,
                    Folio = "VISTA PREVIA", Fecha = DateTime.Now,
                    Mensaje = "Prueba del logo. No registra una venta."
                };
                using (TicketPreviewForm form = new TicketPreviewForm(_s, preview, "Vista previa: no registra una venta"))
                    form.ShowDialog(this);
            };

            Seccion(p, "Facturación electrónica", ref y);
            p.Controls.Add(new Label
            {
                Text = "Prepara la cuenta del proveedor y los datos fiscales del negocio. Esta configuración no confirma un timbrado.",
                Left = 16, Top = y, Width = 500, Height = 38, ForeColor = UiTheme.TextoSuave
            });
            // Advances past the 38-pixel description label plus a 6-pixel gap.
            y += 44;
            var fiscalBtn = new Button { Name = "ConfigurarFacturacion", Text = "Abrir configuración fiscal", Left = 16, Top = y, Width = 300, Height = 36 };
            UiTheme.EstiloBoton(fiscalBtn, UiTheme.Primario);
            fiscalBtn.Height = 36;
            fiscalBtn.Click += (a, b) => {
                if (!PermisoHelper.Asegurar(_s, this, "facturacion.configurar", "Configurar facturación")) return;
                using (var f = new FiscalConfiguracionForm(_s)) f.ShowDialog(this);
            };
            p.Controls.Add(fiscalBtn);
            y += 50;

            Seccion(p, "Ticket y dispositivos", ref y);
            _txtMensaje = Campo(p, "Mensaje del ticket", ref y);
            Label la = new Label { Text = "Tamaño de ticket", Left = 16, Top = y, Width = 250 };
            y += 22;
            // Index 0 is 58 mm and index 1 is 80 mm. Cargar, Guardar and the logo preview all
            // depend on this order.
            _cboAncho = new ComboBox { Left = 16, Top = y, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboAncho.Items.AddRange(new object[] { "58 mm", "80 mm" });
            p.Controls.Add(la); p.Controls.Add(_cboAncho);
            y += 40;

            Label lp = new Label { Text = "Impresora de tickets", Left = 16, Top = y, Width = 400 };
            y += 22;
            _cboImpresora = new ComboBox { Left = 16, Top = y, Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 is a placeholder for no printer. Guardar stores an empty name for any index
            // of 0 or below, and ProbarImpresora refuses to print in that case.
            _cboImpresora.Items.Add("(ninguna)");
            foreach (string impresora in _s.Printer.ListarImpresoras()) _cboImpresora.Items.Add(impresora);
            // Top is y - 2 to line the button up with the combo beside it. The button's Left of
            // 386 (at least 350) is what makes DistribuirCategoria shift it right when the card
            // widens.
            var btnProbar = new Button { Text = "Probar", Left = 386, Top = y - 2, Width = 130, Height = 30 };
            UiTheme.EstiloBoton(btnProbar, UiTheme.Acento);
            btnProbar.Height = 30;
            btnProbar.Click += (s, e) => ProbarImpresora();
            p.Controls.Add(lp); p.Controls.Add(_cboImpresora); p.Controls.Add(btnProbar);
            y += 40;
            _chkCajon = Check(p, "Abrir cajón de dinero al cobrar en efectivo", ref y);

            Seccion(p, "Impuestos y moneda", ref y);
            _txtMoneda = Campo(p, "Símbolo de moneda", ref y);
            _chkImpActivo = Check(p, "Cobrar impuesto (IVA)", ref y);
            // Shows a percentage. Cargar multiplies the stored fraction by 100 and Guardar divides
            // by 100 again.
            _txtTasa = Campo(p, "Tasa de impuesto (%)", ref y);
            _chkImpIncluido = Check(p, "El precio ya incluye el impuesto", ref y);

            // ----------------- Báscula -----------------
            Seccion(p, "Báscula (venta a granel)", ref y);
            p.Controls.Add(new Label { Text = "¿Usas báscula? Hay dos formas de conectarla. Si no usas báscula, déjalo apagado.", Left = 16, Top = y, Width = 510, Height = 40, ForeColor = UiTheme.TextoSuave });
            y += 46;
            _chkBalanza = Check(p, "Sí, uso báscula", ref y);
            // Any change to the checkbox recomputes which scale controls are enabled.
            _chkBalanza.CheckedChanged += (s, e) => ActualizarModoBalanza();

            Label lm = new Label { Text = "Forma de conexión", Left = 16, Top = y, Width = 350 };
            y += 22;
            _cboBalanzaModo = new ComboBox { Left = 16, Top = y, Width = 480, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 is the label-printing scale ("etiqueta"), and index 1 is the direct serial
            // connection ("serial").
            _cboBalanzaModo.Items.AddRange(new object[] { "A) Báscula etiquetadora (imprime etiqueta con código de barras)", "B) Conexión directa por cable USB/serie (Torrey, Rhino, universal)" });
            _cboBalanzaModo.SelectedIndexChanged += (s, e) => ActualizarModoBalanza();
            p.Controls.Add(lm); p.Controls.Add(_cboBalanzaModo);
            y += 42;

            // ---- Modo A: báscula etiquetadora ----
            _lblSeccionEtiqueta = new Label { Text = "Opción A · Báscula etiquetadora", Left = 16, Top = y, Width = 480, Font = UiTheme.FuenteBase, ForeColor = UiTheme.Primario };
            y += 24;
            p.Controls.Add(_lblSeccionEtiqueta);
            Label lt = new Label { Text = "¿Qué trae la etiqueta de la báscula?", Left = 16, Top = y, Width = 350 };
            y += 22;
            _cboBalanzaTipo = new ComboBox { Left = 16, Top = y, Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 stores "peso" and index 1 stores "precio" in balanza.tipo.
            _cboBalanzaTipo.Items.AddRange(new object[] { "El peso del producto (kg)", "El precio a pagar ($)" });
            p.Controls.Add(lt); p.Controls.Add(_cboBalanzaTipo);
            y += 40;
            Label ld = new Label { Text = "Precisión del valor en la etiqueta", Left = 16, Top = y, Width = 350 };
            y += 22;
            _cboBalanzaDecimales = new ComboBox { Left = 16, Top = y, Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 stores divisor 1000 (three decimals), and index 1 stores divisor 100 (two
            // decimals).
            _cboBalanzaDecimales.Items.AddRange(new object[] { "3 decimales — gramos (ej. 1.250 kg)  ·  recomendado", "2 decimales (ej. 1.25)" });
            p.Controls.Add(ld); p.Controls.Add(_cboBalanzaDecimales);
            y += 40;
            Label lpfx = new Label { Text = "Códigos que vienen de la báscula", Left = 16, Top = y, Width = 350 };
            y += 22;
            _cboBalanzaPrefijoModo = new ComboBox { Left = 16, Top = y, Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 is the standard prefix list. Choosing it overwrites the prefix text box
            // through ActualizarPrefijoModo.
            _cboBalanzaPrefijoModo.Items.AddRange(new object[] { "Estándar: empiezan con 20 a 29  ·  recomendado", "Personalizado (avanzado)" });
            _cboBalanzaPrefijoModo.SelectedIndexChanged += (s, e) => ActualizarPrefijoModo();
            p.Controls.Add(lpfx); p.Controls.Add(_cboBalanzaPrefijoModo);
            y += 40;
            _txtBalanzaPrefijos = Campo(p, "Prefijos personalizados (separados por coma)", ref y);
            _btnBalanzaDefault = new Button { Text = "Restaurar valores recomendados", Left = 16, Top = y, Width = 280, Height = 30 };
            UiTheme.EstiloBoton(_btnBalanzaDefault, UiTheme.TextoSuave);
            _btnBalanzaDefault.Height = 30;
            _btnBalanzaDefault.Click += (s, e) => RestaurarBalanza();
            p.Controls.Add(_btnBalanzaDefault);
            y += 44;

            // ---- Modo B: conexión directa por cable ----
            _lblSeccionSerial = new Label { Text = "Opción B · Conexión directa por cable (USB/serie)", Left = 16, Top = y, Width = 480, Font = UiTheme.FuenteBase, ForeColor = UiTheme.Primario };
            y += 24;
            p.Controls.Add(_lblSeccionSerial);
            p.Controls.Add(new Label { Text = "Perfil de la báscula", Left = 16, Top = y, Width = 480 });
            y += 22;
            _cboBalanzaPerfil = new ComboBox { Name = "PerfilBascula", AccessibleName = "Perfil de la báscula", Left = 16, Top = y, Width = 480, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 stores "continuo" and index 1 stores "rhino-bar8rs" in
            // balanza.perfil_serial. ProbarBascula uses the same mapping.
            _cboBalanzaPerfil.Items.AddRange(new object[] { "Transmisión continua (configuración existente)", "RHINO BAR-8RS (lectura por solicitud)" });
            p.Controls.Add(_cboBalanzaPerfil);
            y += 40;
            _lblBalPuerto = new Label { Text = "Puerto donde está conectada la báscula", Left = 16, Top = y, Width = 350 };
            y += 22;
            _cboBalanzaPuerto = new ComboBox { Left = 16, Top = y, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            // Ports are listed once, when the form is built. The Buscar button calls
            // RefrescarPuertos to list them again.
            foreach (string pt in RenveRen.Services.BasculaSerial.ListarPuertos()) _cboBalanzaPuerto.Items.Add(pt);
            _btnBalRefrescar = new Button { Text = "↻ Buscar", Left = 224, Top = y - 1, Width = 100, Height = 28 };
            UiTheme.EstiloBoton(_btnBalRefrescar, UiTheme.TextoSuave);
            _btnBalRefrescar.Height = 28;
            _btnBalRefrescar.Click += (s, e) => RefrescarPuertos();
            _btnBalProbar = new Button { Text = "Probar lectura", Left = 332, Top = y - 1, Width = 164, Height = 28 };
            UiTheme.EstiloBoton(_btnBalProbar, UiTheme.Acento);
            _btnBalProbar.Height = 28;
            _btnBalProbar.Click += (s, e) => ProbarBascula();
            p.Controls.Add(_lblBalPuerto); p.Controls.Add(_cboBalanzaPuerto); p.Controls.Add(_btnBalRefrescar); p.Controls.Add(_btnBalProbar);
            y += 38;
            _lblBalBaud = new Label { Text = "Velocidad (baudios)", Left = 16, Top = y, Width = 230 };
            _lblBalUnidad = new Label { Text = "La báscula envía el peso en", Left = 260, Top = y, Width = 236 };
            y += 22;
            _cboBalanzaBaud = new ComboBox { Left = 16, Top = y, Width = 230, DropDownStyle = ComboBoxStyle.DropDownList };
            // Baud rates are stored as strings. Cargar looks the saved value up by text and falls
            // back to "9600" when it is not one of these.
            _cboBalanzaBaud.Items.AddRange(new object[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" });
            _cboBalanzaUnidadSerial = new ComboBox { Left = 260, Top = y, Width = 236, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 stores "kg", index 1 stores "g" and index 2 stores "lb".
            _cboBalanzaUnidadSerial.Items.AddRange(new object[] { "Kilogramos (kg)", "Gramos (g)", "Libras (lb) → convertir a kg" });
            p.Controls.Add(_lblBalBaud); p.Controls.Add(_lblBalUnidad); p.Controls.Add(_cboBalanzaBaud); p.Controls.Add(_cboBalanzaUnidadSerial);
            y += 38;
            p.Controls.Add(new Label { Text = "RHINO BAR-8RS: selecciona su perfil, puerto, 9600 y kg. Usa \"Probar lectura\" y comprueba un peso conocido. Si no se reconoce, puedes capturar los kilos.", Left = 16, Top = y, Width = 510, Height = 64, ForeColor = UiTheme.TextoSuave });
            y += 76;

            Seccion(p, "Cajas conectadas", ref y);
            Button btnMulticaja = new Button { Name = "ConfigurarMulticaja", Text = "Abrir configuración de multicaja", Left = 16, Top = y, Width = 330, Height = 44 };
            UiTheme.EstiloBoton(btnMulticaja, UiTheme.Primario);
            btnMulticaja.Click += (a, b) => {
                if (!PermisoHelper.Asegurar(_s, this, "configuracion.editar", "Configurar multicaja")) return;
                using (MulticajaForm form = new MulticajaForm(_s, true)) form.ShowDialog(this);
            };
            p.Controls.Add(btnMulticaja);
            y += 58;
            p.Controls.Add(new Label
            {
                Text = "Cada sucursal utiliza su propia principal. Las cajas conectadas trabajan con los datos de esa sucursal; no selecciones el servidor de otro negocio.",
                Left = 16, Top = y, Width = 500, Height = 68, ForeColor = UiTheme.TextoSuave
            });
            y += 80;

            Seccion(p, "Respaldos", ref y);
            Button btnCloud = new Button { Name = "ConfigurarNube", Text = "Abrir centro de respaldos y nube", Left = 16, Top = y, Width = 360, Height = 44 };
            UiTheme.EstiloBoton(btnCloud, UiTheme.Primario);
            btnCloud.Click += (a, b) => {
                if (!PermisoHelper.Asegurar(_s, this, "respaldo.administrar", "Administrar respaldos")) return;
                using (RespaldoForm form = new RespaldoForm(_s)) form.ShowDialog(this);
                // The backup dialog can change cloud and scheduling settings, so configuration is
                // reloaded before the summaries are rebuilt.
                _s.Config.Recargar(); ActualizarResumenNube();
            };
            p.Controls.Add(btnCloud);
            y += 58;
            // ActualizarResumenNube finds this label by its Name, so the Name must stay unchanged.
            p.Controls.Add(new Label { Name = "ResumenProgramacionRespaldos", Text = ResumenProgramacion(), Left = 16, Top = y, Width = 500, Height = 64, ForeColor = UiTheme.PrimarioOscuro });
            y += 76;
            // Also found by Name. It is auto-sized, so each refresh can change its height, which
            // is why the layout runs again afterward.
            p.Controls.Add(new Label { Name = "ResumenNube", Text = _s.Nube.Summary(), Left = 16, Top = y, Width = 500, Height = 110, AutoSize = true, MaximumSize = new Size(500, 0), ForeColor = UiTheme.TextoSuave });
            y += 122;
            // Must run after the last settings control is added, because it takes a snapshot of
            // panel.Controls to assign controls to sections.
            OrganizarCategorias(p);

            Panel bot = new Panel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(20, 12, 20, 12), BackColor = Color.White };
            var guardar = new Button { Name = "GuardarConfiguracion", Text = "Guardar cambios", Dock = DockStyle.Right, Width = 180 };
            UiTheme.EstiloBoton(guardar);
            guardar.Click += (s, e) => Guardar();
            var cancelar = new Button { Name = "CancelarConfiguracion", Text = "Cerrar", Dock = DockStyle.Right, Width = 100 };
            UiTheme.EstiloBoton(cancelar, Color.FromArgb(108, 117, 125));
            cancelar.Click += (s, e) => Close();
            var ayudaBot = new Label { Text = "Revisa tus cambios y guárdalos al terminar.", Dock = DockStyle.Fill, ForeColor = UiTheme.TextoSuave, TextAlign = ContentAlignment.MiddleLeft };
            bot.Controls.Add(ayudaBot); bot.Controls.Add(cancelar); bot.Controls.Add(guardar);

            Controls.Add(bot);
            // Makes Escape trigger the Cerrar button, which closes the form without saving.
            CancelButton = cancelar;
            // Releases the bold rail font when the form closes.
            FormClosed += (a, b) => _categoryActiveFont.Dispose();
            // Refreshes the backup and cloud summaries whenever the window regains focus,
            // including when a child dialog closes.
            Activated += (a, b) => ActualizarResumenNube();
            UiTheme.AjustarAlMonitor(this);
        }

        /// <summary>
        /// Adds a 6-pixel gap, places the heading and records its Top as the section's OriginalTop.
        /// The heading is the only control with a relative top of 0, which DistribuirCategoria
        /// styles as the card title. The 32-pixel advance keeps every later control strictly below
        /// it.
        /// </summary>
        private void Seccion(Panel p, string titulo, ref int y)
        {
            y += 6;
            p.Controls.Add(new Label { Text = titulo, Left = 16, Top = y, Width = 500, Height = 30, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario });
            _sections.Add(new SettingsSection { Title = titulo, OriginalTop = y });
            y += 32;
        }

        /// <summary>
        /// One settings section. OriginalTop comes from the stacked layout. CardBounds is in
        /// unscrolled panel coordinates and is recomputed on every layout. Intro is the description
        /// label shown under the card title.
        /// </summary>
        private sealed class SettingsSection
        {
            public string Title;
            public string Category;
            public string Description;
            public int OriginalTop;
            public Rectangle CardBounds;
            public Label Intro;
            public readonly List<SettingsField> Fields =
                new List<SettingsField>();
        }
        /// <summary>
        /// Pairs a control with the bounds it had in the stacked layout. Every relayout starts from
        /// these saved bounds, so repeated layouts do not accumulate offsets.
        /// </summary>
        private sealed class SettingsField
        {
            public Control Control;
            public Rectangle Bounds;
        }

        /// <summary>
        /// Turns the stacked panel into a category view. It assigns each recorded section a
        /// category, description and controls, wires card painting and scrolling, builds the left
        /// rail and the header, and then selects "negocio".
        /// </summary>
        private void OrganizarCategorias(Panel panel)
        {
            _settingsPanel = panel;
            // Each row holds an id, the rail button text and the header description. The ids must
            // match the Category values assigned below, or a category shows no sections.
            var categorias = new[]
            {
                new[] { "negocio", "Negocio y apariencia", "Datos del negocio, logo y presentación del sistema." },
                new[] { "equipos", "Ticket y báscula", "Impresora, cajón y báscula por etiqueta o conexión USB/serie." },
                new[] { "fiscal", "Impuestos y facturación", "Moneda, impuestos y acceso a la configuración fiscal del negocio." },
                new[] { "cajas", "Cajas conectadas", "Configura la principal y las otras cajas de esta sucursal." },
                new[] { "correo", "Cuenta y nube", "Una cuenta, servicios, sucursales e informes con su estado confirmado." },
                new[] { "respaldos", "Respaldos y nube", "Copias locales, cuenta, automatización e historial en un solo centro." },
                new[] { "sistema", "Actualizaciones", "Consulta e instala las mejoras disponibles para RenveRen local." }
            };

            // The snapshot is taken before the Intro labels are added, so those labels are never
            // captured as section fields.
            var fields = panel.Controls.Cast<Control>().ToArray();
            for (int i = 0; i < _sections.Count; i++)
            {
                var section = _sections[i];
                // A section covers Tops from its own OriginalTop up to, but not including, the
                // next section's OriginalTop. The last section has no upper bound. For example,
                // Actualizaciones spans [14, 100) and holds its heading at 14 and its button at
                // 46.
                int until = i + 1 < _sections.Count
                    ? _sections[i + 1].OriginalTop
                    : int.MaxValue;
                // Two titles ("Ticket…" and "Báscula…") both map to "equipos". Any title not
                // listed, such as "Facturación electrónica" or "Impuestos y moneda", falls through
                // to "fiscal".
                section.Category =
                    section.Title == "Tu acceso" ? "correo" :
                    section.Title == "Apariencia" ||
                        section.Title == "Datos del negocio" ? "negocio" :
                    section.Title.StartsWith("Ticket") ||
                        section.Title.StartsWith("Báscula") ? "equipos" :
                    section.Title == "Cajas conectadas" ? "cajas" :
                    section.Title == "Respaldos" ? "respaldos" :
                    section.Title == "Actualizaciones" ? "sistema" : "fiscal";
                section.Description =
                    section.Title == "Tu acceso"
                        ? "Configura una cuenta compartida y elige informes, recuperación y nube. Cada producto y sucursal conserva sus datos separados."
                    : section.Title == "Apariencia"
                        ? "Elige el tema que te resulte más cómodo. Se aplicará al volver a abrir el programa."
                    : section.Title == "Datos del negocio"
                        ? "Estos datos identifican tu negocio en tickets y documentos."
                        : section.Title.StartsWith("Ticket")
                            ? "La prueba de impresión utiliza la impresora seleccionada y no registra una venta."
                        : section.Title.StartsWith("Báscula")
                            ? "Selecciona el tipo de conexión y revisa la lectura antes de vender a granel."
                        : section.Title == "Cajas conectadas"
                            ? "Conecta únicamente las cajas que pertenecen a la misma sucursal."
                    : section.Title == "Respaldos"
                        ? "Abre el centro para configurar la cuenta, consultar copias recibidas y programar respaldos."
                    : section.Title == "Actualizaciones"
                        ? "Se requiere internet para consultar nuevas versiones; la instalación necesita tu confirmación."
                    : section.Title.StartsWith("Facturación")
                        ? "Abre la configuración fiscal para revisar el proveedor y los datos del emisor."
                        : "Revisa las tasas y el comportamiento del impuesto antes de vender.";
                // Membership is decided only by Top. A control created with a Top outside its
                // section's range would appear under a different card.
                foreach (var control in fields.Where(c =>
                    c.Top >= section.OriginalTop && c.Top < until))
                    section.Fields.Add(new SettingsField
                    { Control = control, Bounds = control.Bounds });
                // Starts hidden, because DistribuirCategoria shows and positions it only for
                // sections in the selected category.
                section.Intro = new Label
                {
                    Text = section.Description,
                    BackColor = Color.White,
                    ForeColor = UiTheme.TextoSuave,
                    Font = UiTheme.FuenteBase,
                    Height = 48,
                    Visible = false
                };
                panel.Controls.Add(section.Intro);
            }

            // Draws a white card with a thin border behind each section of the selected category.
            // CardBounds is stored unscrolled, so it is offset by AutoScrollPosition (zero or
            // negative) to match what is on screen. The width and height are reduced by one so the
            // border stays inside the filled area.
            panel.Paint += (sender, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(219, 228, 224)))
                foreach (var section in _sections.Where(item =>
                    item.Category == _selectedCategory))
                {
                    Rectangle rectangle = section.CardBounds;
                    rectangle.Offset(panel.AutoScrollPosition);
                    e.Graphics.FillRectangle(Brushes.White, rectangle);
                    e.Graphics.DrawRectangle(pen, rectangle.X,
                        rectangle.Y,
                        Math.Max(0, rectangle.Width - 1),
                        Math.Max(0, rectangle.Height - 1));
                }
            };
            // Repaints after scrolling so the cards drawn on the panel move with the controls.
            panel.Scroll += (sender, e) => panel.Invalidate();

            var rail = new Panel
            {
                Dock = DockStyle.Left,
                Width = 220,
                BackColor = Color.FromArgb(247, 250, 248),
                Padding = new Padding(14, 20, 14, 12)
            };
            var railTitle = new Label
            {
                Text = "AJUSTES DE RENVEREN",
                Dock = DockStyle.Top,
                Height = 46,
                ForeColor = UiTheme.PrimarioOscuro,
                Font = new Font("Segoe UI", 9.0F, FontStyle.Bold)
            };
            var flow = new FlowLayoutPanel
            {
                Name = "CategoriasConfiguracion",
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true
            };
            foreach (var categoria in categorias)
            {
                // The Tag keeps the whole category row. SeleccionarCategoria finds the button by
                // the id in the Tag and reads the title and description from it.
                var item = new Button
                {
                    Name = "CategoriaAjustes_" + categoria[0],
                    Text = categoria[1], AccessibleName = categoria[1],
                    Width = 186, Height = 48, FlatStyle = FlatStyle.Flat,
                    Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(12, 0, 8, 0),
                    Margin = new Padding(0, 0, 0, 8), Tag = categoria
                };
                item.FlatAppearance.BorderSize = 0;
                item.Font = UiTheme.FuenteBase;
                item.Click += (a, b) => SeleccionarCategoria(categoria[0]);
                flow.Controls.Add(item);
                _categoryButtons.Add(item);
            }
            rail.Controls.Add(flow); rail.Controls.Add(railTitle);

            var content = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = UiTheme.Fondo
            };
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 112,
                BackColor = Color.White,
                Padding = new Padding(24, 16, 24, 12)
            };
            _settingsTitle = new Label
            {
                Name = "TituloCategoriaAjustes",
                Left = 24, Top = 14, Height = 38,
                Font = new Font("Segoe UI", 20.0F, FontStyle.Bold),
                ForeColor = AccessStyle.Ink,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Width = 700
            };
            _settingsDescription = new Label
            {
                Left = 26, Top = 62, Width = 680, Height = 42,
                ForeColor = UiTheme.TextoSuave,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            header.Controls.Add(_settingsTitle);
            header.Controls.Add(_settingsDescription);
            content.Controls.Add(panel); content.Controls.Add(header);
            // The panel's padding is cleared because DistribuirCategoria now places the cards
            // itself, starting 16 pixels from the left and 18 from the top.
            panel.Padding = Padding.Empty;
            panel.BackColor = UiTheme.Fondo;
            panel.Name = "ContenidoCategoriaAjustes";
            Controls.Add(content); Controls.Add(rail);
            // Any change in width or height lays the cards out again, so wide fields and labels
            // follow the panel's width.
            panel.ClientSizeChanged += (a, b) => DistribuirCategoria();
            // Selecting the first category also performs the first layout. Until this call,
            // _selectedCategory is null and nothing is hidden.
            SeleccionarCategoria("negocio");
        }

        /// <summary>
        /// First throws if no button carries the id, so only ids from the category table may be
        /// passed. It updates the header text and the button colors, resets the scroll position and
        /// lays out the category.
        /// </summary>
        private void SeleccionarCategoria(string id)
        {
            var selected = _categoryButtons.First(b =>
                ((string[])b.Tag)[0] == id);
            var data = (string[])selected.Tag;
            _selectedCategory = id;
            _settingsTitle.Text = data[1];
            _settingsDescription.Text = data[2];
            foreach (var item in _categoryButtons)
            {
                bool current = item == selected;
                item.BackColor = current ? UiTheme.Primario : Color.Transparent;
                item.ForeColor = current ? Color.White : AccessStyle.Ink;
                item.Font = current ? _categoryActiveFont : UiTheme.FuenteBase;
            }
            // Scrolls back to the top so the layout below starts from a scroll offset of 0.
            _settingsPanel.AutoScrollPosition = Point.Empty;
            DistribuirCategoria();
        }

        /// <summary>
        /// Hides the controls of unselected sections and stacks the selected sections as cards from
        /// top to bottom. Each control is placed relative to its section's original heading
        /// position, and wide controls are stretched to the card width. It then sets the scroll
        /// extent to the total height.
        /// </summary>
        private void DistribuirCategoria()
        {
            if (_layingOut || _settingsPanel == null ||
                _selectedCategory == null) return;
            _layingOut = true;
            try
            {
            _settingsPanel.SuspendLayout();
            // The card is the panel's width less 44, but never under 540, the width the stacked
            // layout was designed for. For example, a client width of 760 gives a 716 card.
            int cardWidth = Math.Max(540, _settingsPanel.ClientSize.Width - 44);
            int top = 18;
            // AutoScrollPosition.Y is zero or negative. Child control positions are relative to
            // the visible area, so it is added to each logical top. Scrolled 100 down, a logical
            // top of 200 is placed at 100.
            int scrollTop = _settingsPanel.AutoScrollPosition.Y;
            foreach (var section in _sections)
            {
                bool visible = section.Category == _selectedCategory;
                section.Intro.Visible = visible;
                foreach (var field in section.Fields)
                    field.Control.Visible = visible;
                if (!visible) continue;
                int fieldBottom = 0;
                foreach (var field in section.Fields)
                {
                    var control = field.Control;
                    Rectangle original = field.Bounds;
                    // Moves the control 20 pixels right so it sits inside the card, which begins
                    // at 16.
                    int fieldLeft = original.Left + 20;
                    int relativeTop = original.Top - section.OriginalTop;
                    if (control is Label || control is CheckBox || control is UserControl)
                        control.BackColor = Color.White;
                    // The heading goes 18 below the card top. Other controls get 82 extra so they
                    // clear the heading and the Intro label, which spans top+56 to top+104. For
                    // example, a control 32 below its heading lands at top+114.
                    control.SetBounds(fieldLeft,
                        top + relativeTop + (relativeTop == 0 ? 18 : 82) + scrollTop,
                        original.Width, original.Height);
                    if (relativeTop == 0)
                    {
                        control.Font = UiTheme.FuenteGrande;
                        control.ForeColor = UiTheme.PrimarioOscuro;
                        control.Width = cardWidth - 48;
                    }
                    else if (control is Label && original.Width >= 400)
                    {
                        control.Width = cardWidth - 48;
                        if (((Label)control).AutoSize)
                            ((Label)control).MaximumSize =
                                new Size(cardWidth - 48, 0);
                    }
                    else if ((control is TextBox || control is ComboBox) &&
                        original.Width >= 360)
                        control.Width = original.Width + cardWidth - 540;
                    else if (control is Button && original.Left >= 350)
                        control.Left = original.Left + 20 + cardWidth - 540;
                    // The bottom is kept in logical coordinates by removing scrollTop, so the card
                    // height does not depend on how far the panel is scrolled.
                    fieldBottom = Math.Max(fieldBottom,
                        control.Bounds.Bottom - scrollTop);
                }
                section.Intro.SetBounds(40, top + 56 + scrollTop, cardWidth - 48, 48);
                // The card covers its fields plus 24 pixels of padding, with a minimum height of
                // 130.
                section.CardBounds = new Rectangle(16, top, cardWidth,
                    Math.Max(130, fieldBottom - top + 24));
                top = section.CardBounds.Bottom + 18;
            }
            // The scroll extent equals the bottom of the last card plus 12, so the panel scrolls
            // exactly over the visible cards.
            _settingsPanel.AutoScrollMinSize = new Size(0, top + 12);
            }
            finally
            {
                // In finally, so the guard flag is cleared and layout resumes even if positioning
                // throws.
                _settingsPanel.ResumeLayout();
                _settingsPanel.Invalidate();
                _layingOut = false;
            }
        }

        /// <summary>
        /// Finds the two summary labels by Name and rewrites them from the current cloud state. It
        /// then lays the cards out again, because the cloud summary is auto-sized and its height
        /// can change.
        /// </summary>
        private void ActualizarResumenNube()
        {
            var label = _settingsPanel.Controls.OfType<Label>().FirstOrDefault(l => l.Name == "ResumenNube");
            if (label != null) label.Text = _s.Nube.Summary();
            var automaticLabel = _settingsPanel.Controls.OfType<Label>().FirstOrDefault(
                l => l.Name == "ResumenProgramacionRespaldos");
            if (automaticLabel != null) automaticLabel.Text = ResumenProgramacion();
            DistribuirCategoria();
        }

        /// <summary>
        /// Returns a paused message when automatic copies are off. Otherwise it reports the
        /// interval, for example "cada 30 minutos" when AutomaticMinutes is 30.
        /// </summary>
        private string ResumenProgramacion()
        {
            if (!_s.Nube.AutomaticEnabled)
                return "Copias automáticas en pausa. Puedes activarlas desde Programación en el centro de respaldos.";
            return "Copias automáticas: cada " + _s.Nube.AutomaticMinutes +
                " minutos con RenveRen abierto. Cambia la programación en el centro de respaldos.";
        }

        /// <summary>
        /// Adds a caption with a 500-wide text box 22 pixels below it, and advances y by 60 in
        /// total. The 500 width means DistribuirCategoria stretches both the caption and the box.
        /// </summary>
        private TextBox Campo(Panel p, string etiqueta, ref int y)
        {
            p.Controls.Add(new Label { Text = etiqueta, Left = 16, Top = y, Width = 500 });
            y += 22;
            var tb = new TextBox { Left = 16, Top = y, Width = 500, Height = 28 };
            y += 38;
            p.Controls.Add(tb);
            return tb;
        }

        /// <summary>
        /// Adds a single 26-high checkbox and advances y by 34.
        /// </summary>
        private CheckBox Check(Panel p, string etiqueta, ref int y)
        {
            var cb = new CheckBox { Text = etiqueta, Left = 16, Top = y, Width = 500, Height = 26 };
            p.Controls.Add(cb);
            y += 34;
            return cb;
        }

        /// <summary>
        /// Copies stored configuration into the controls. Each unknown or missing value falls back
        /// to a default option rather than leaving a drop-down with no selection.
        /// </summary>
        private void Cargar()
        {
            ConfiguracionService c = _s.Config;
            string temaActual = c.Get("ui.tema", "azul");
            // Index 0 is set first, so a stored theme key that matches no entry in UiTheme.Temas
            // still shows a valid choice.
            _cboTema.SelectedIndex = 0;
            for (int i = 0; i < UiTheme.Temas.Length; i++)
                if (UiTheme.Temas[i].Clave == temaActual) { _cboTema.SelectedIndex = i; break; }

            _txtNombre.Text = c.Get("negocio.nombre", "");
            _txtSucursal.Text = c.Get("negocio.sucursal", "");
            _txtDireccion.Text = c.Get("negocio.direccion", "");
            _txtTelefono.Text = c.Get("negocio.telefono", "");
            _txtRfc.Text = c.Get("negocio.rfc", "");
            _txtMensaje.Text = c.Get("ticket.mensaje", "");
            // Any stored width other than 58 displays as 80 mm.
            _cboAncho.SelectedIndex = c.TicketAncho == 58 ? 0 : 1;

            string imp = c.TicketImpresora;
            // A saved printer that is no longer installed gives IndexOf -1, which falls back to
            // "(ninguna)". Saving afterward would then store an empty printer name.
            int idx = string.IsNullOrEmpty(imp) ? 0 : _cboImpresora.Items.IndexOf(imp);
            _cboImpresora.SelectedIndex = idx < 0 ? 0 : idx;

            _chkCajon.Checked = c.AbrirCajon;
            _txtMoneda.Text = c.MonedaSimbolo;
            _chkImpActivo.Checked = c.ImpuestoActivo;
            // The stored fraction is shown as a percentage in the current culture. For example,
            // 0.16 becomes "16", and Guardar parses it back with the same culture.
            _txtTasa.Text = (c.ImpuestoTasa * 100m).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
            _chkImpIncluido.Checked = c.ImpuestoIncluido;

            _chkBalanza.Checked = c.GetBool("balanza.activa", false);
            _cboBalanzaTipo.SelectedIndex = string.Equals(c.Get("balanza.tipo", "peso"), "precio", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // Only the exact text "100" selects two decimals. Every other value shows the
            // three-decimal option.
            _cboBalanzaDecimales.SelectedIndex = c.Get("balanza.divisor", "1000") == "100" ? 1 : 0;
            string prefijos = c.Get("balanza.prefijos", "20,21,22,23,24,25,26,27,28,29");
            _txtBalanzaPrefijos.Text = prefijos;
            // Detecta si los prefijos son los estándar (modo) o personalizados.
            const string estandarPfx = "20,21,22,23,24,25,26,27,28,29";
            // Spaces are removed before comparing, so "20, 21, …, 29" counts as standard. A
            // different order or set counts as custom.
            bool esEstandar = prefijos.Replace(" ", "") == estandarPfx;
            _cboBalanzaPrefijoModo.SelectedIndex = esEstandar ? 0 : 1;
            // For the standard case this rewrites the text box with the canonical list, without
            // spaces.
            ActualizarPrefijoModo();

            _cboBalanzaModo.SelectedIndex = string.Equals(c.Get("balanza.modo", "etiqueta"), "serial", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            string puerto = c.Get("balanza.puerto", "");
            // A saved port that is not currently detected is added to the list, so it stays
            // selected and is saved again unchanged.
            if (!string.IsNullOrEmpty(puerto) && !_cboBalanzaPuerto.Items.Contains(puerto)) _cboBalanzaPuerto.Items.Add(puerto);
            if (!string.IsNullOrEmpty(puerto)) _cboBalanzaPuerto.SelectedItem = puerto;
            string baud = c.Get("balanza.baud", "9600");
            int bi = _cboBalanzaBaud.Items.IndexOf(baud);
            // When the saved rate is not in the list, 9600 is selected.
            _cboBalanzaBaud.SelectedIndex = bi >= 0 ? bi : _cboBalanzaBaud.Items.IndexOf("9600");
            string unidad = c.Get("balanza.unidad_serial", "kg");
            _cboBalanzaUnidadSerial.SelectedIndex = unidad == "lb" ? 2 : (unidad == "g" ? 1 : 0);
            _cboBalanzaPerfil.SelectedIndex = c.Get("balanza.perfil_serial", "continuo") == "rhino-bar8rs"
                ? 1 : 0;

            // Runs last, so the enabled state reflects every value loaded above.
            ActualizarModoBalanza();
        }

        /// <summary>
        /// Enables option A's controls only when the scale is on and the label mode is chosen, and
        /// option B's only when the scale is on and the serial mode is chosen. When the scale is
        /// off, every scale control is disabled, including the mode selector.
        /// </summary>
        private void ActualizarModoBalanza()
        {
            bool activa = _chkBalanza.Checked;
            bool modoSerial = _cboBalanzaModo.SelectedIndex == 1;   // B) conexión directa por cable
            bool modoEtiqueta = activa && !modoSerial;              // A) báscula etiquetadora
            // Opción A
            _cboBalanzaTipo.Enabled = modoEtiqueta;
            _cboBalanzaDecimales.Enabled = modoEtiqueta;
            _cboBalanzaPrefijoModo.Enabled = modoEtiqueta;
            // The prefix text box is editable only in label mode with the custom prefix option
            // selected.
            _txtBalanzaPrefijos.Enabled = modoEtiqueta && _cboBalanzaPrefijoModo.SelectedIndex == 1;
            _btnBalanzaDefault.Enabled = modoEtiqueta;
            // Opción B (serie)
            bool modoSerialActivo = activa && modoSerial;
            _cboBalanzaPerfil.Enabled = modoSerialActivo;
            _cboBalanzaPuerto.Enabled = modoSerialActivo; _cboBalanzaBaud.Enabled = modoSerialActivo; _cboBalanzaUnidadSerial.Enabled = modoSerialActivo;
            _btnBalRefrescar.Enabled = modoSerialActivo; _btnBalProbar.Enabled = modoSerialActivo;

            _cboBalanzaModo.Enabled = activa;
            _lblSeccionEtiqueta.ForeColor = modoEtiqueta ? UiTheme.Primario : UiTheme.TextoSuave;
            _lblSeccionSerial.ForeColor = modoSerialActivo ? UiTheme.Primario : UiTheme.TextoSuave;
        }

        /// <summary>
        /// Lists the serial ports again. The previous selection is kept if that port still exists,
        /// and otherwise the first port is selected. With no ports found, nothing is selected.
        /// </summary>
        private void RefrescarPuertos()
        {
            string actual = _cboBalanzaPuerto.SelectedItem as string;
            _cboBalanzaPuerto.Items.Clear();
            foreach (string pt in RenveRen.Services.BasculaSerial.ListarPuertos()) _cboBalanzaPuerto.Items.Add(pt);
            if (actual != null && _cboBalanzaPuerto.Items.Contains(actual)) _cboBalanzaPuerto.SelectedItem = actual;
            else if (_cboBalanzaPuerto.Items.Count > 0) _cboBalanzaPuerto.SelectedIndex = 0;
        }

        /// <summary>
        /// Tests the scale with the unsaved values currently on screen. Unit and profile use the
        /// same index mapping as Guardar.
        /// </summary>
        private void ProbarBascula()
        {
            string puerto = _cboBalanzaPuerto.SelectedItem as string;
            if (string.IsNullOrEmpty(puerto)) { MessageBox.Show("Selecciona el puerto de la báscula.", "RenveRen"); return; }
            // A missing or non-numeric selection falls back to 9600.
            int baud; if (!int.TryParse(_cboBalanzaBaud.SelectedItem as string, out baud)) baud = 9600;
            string unidad = _cboBalanzaUnidadSerial.SelectedIndex == 2 ? "lb" : (_cboBalanzaUnidadSerial.SelectedIndex == 1 ? "g" : "kg");
            string perfil = _cboBalanzaPerfil.SelectedIndex == 1
                ? "rhino-bar8rs" : "continuo";
            using (BasculaPruebaForm f = new BasculaPruebaForm(puerto, baud, unidad, perfil)) f.ShowDialog(this);
        }

        /// <summary>
        /// The custom option enables the text box and leaves its contents. The standard option
        /// disables it and rewrites the canonical prefix list.
        /// </summary>
        private void ActualizarPrefijoModo()
        {
            bool avanzado = _cboBalanzaPrefijoModo.SelectedIndex == 1;
            _txtBalanzaPrefijos.Enabled = avanzado;
            if (!avanzado) _txtBalanzaPrefijos.Text = "20,21,22,23,24,25,26,27,28,29";
        }

        /// <summary>
        /// Resets only the label-scale options. Mode, port and serial settings are left as they
        /// are, and nothing is stored until Guardar runs.
        /// </summary>
        private void RestaurarBalanza()
        {
            _cboBalanzaTipo.SelectedIndex = 0;       // peso
            _cboBalanzaDecimales.SelectedIndex = 0;  // 1000
            _cboBalanzaPrefijoModo.SelectedIndex = 0; // estándar
            ActualizarPrefijoModo();
            MessageBox.Show("Listo. La báscula quedó con los valores recomendados.", "RenveRen",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// With the default confirmation, any error is shown in a message box and the form stays
        /// open. When mostrarConfirmacion is false, no message is shown and the exception is
        /// rethrown to the caller.
        /// </summary>
        private void Guardar(bool mostrarConfirmacion = true)
        {
            try
            {
                // The tax rate is parsed in the current culture, matching how Cargar formats it.
                // Text that does not parse throws an ArgumentException before anything is saved.
                if (!decimal.TryParse(_txtTasa.Text.Trim(),
                        System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.CurrentCulture,
                        out decimal tasaPct))
                    throw new ArgumentException("La tasa de impuesto no es un número válido.");
                if (tasaPct < 0 || tasaPct > 100)
                    throw new ArgumentException("La tasa de impuesto debe estar entre 0 y 100 por ciento.");
                // Stored as a fraction; for example, 16 becomes 0.16.
                decimal tasa = tasaPct / 100m;

                // With no theme selected, the first theme is used, the same fallback Cargar
                // applies.
                string temaNuevo = UiTheme.Temas[
                    _cboTema.SelectedIndex < 0 ? 0 : _cboTema.SelectedIndex].Clave;
                // Compared with the theme in use, only to choose which confirmation message to
                // show.
                bool cambioTema = temaNuevo != UiTheme.TemaActual;

                // Every key is written on each save, so fields the user did not touch are stored
                // again with their current values.
                var d = new Dictionary<string, string>
                {
                    { "ui.tema", temaNuevo },
                    { "negocio.nombre", _txtNombre.Text.Trim() },
                    { "negocio.sucursal", _txtSucursal.Text.Trim() },
                    { "negocio.direccion", _txtDireccion.Text.Trim() },
                    { "negocio.telefono", _txtTelefono.Text.Trim() },
                    { "negocio.rfc", _txtRfc.Text.Trim() },
                    { "ticket.mensaje", _txtMensaje.Text.Trim() },
                    { "ticket.ancho", _cboAncho.SelectedIndex == 0 ? "58" : "80" },
                    { "ticket.impresora", _cboImpresora.SelectedIndex <= 0 ? "" : _cboImpresora.SelectedItem.ToString() },
                    { "ticket.abrir_cajon", _chkCajon.Checked ? "1" : "0" },
                    { "moneda.simbolo", string.IsNullOrWhiteSpace(_txtMoneda.Text) ? "$" : _txtMoneda.Text.Trim() },
                    { "impuesto.activo", _chkImpActivo.Checked ? "1" : "0" },
                    { "impuesto.tasa", tasa.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                    { "impuesto.incluido", _chkImpIncluido.Checked ? "1" : "0" },
                    { "balanza.activa", _chkBalanza.Checked ? "1" : "0" },
                    { "balanza.tipo", _cboBalanzaTipo.SelectedIndex == 1 ? "precio" : "peso" },
                    { "balanza.divisor", _cboBalanzaDecimales.SelectedIndex == 1 ? "100" : "1000" },
                    { "balanza.prefijos", string.IsNullOrWhiteSpace(_txtBalanzaPrefijos.Text) ? "20,21,22,23,24,25,26,27,28,29" : _txtBalanzaPrefijos.Text.Trim() },
                    { "balanza.modo", _cboBalanzaModo.SelectedIndex == 1 ? "serial" : "etiqueta" },
                    { "balanza.puerto", _cboBalanzaPuerto.SelectedItem as string ?? "" },
                    { "balanza.baud", _cboBalanzaBaud.SelectedItem as string ?? "9600" },
                    { "balanza.unidad_serial", _cboBalanzaUnidadSerial.SelectedIndex == 2 ? "lb" : (_cboBalanzaUnidadSerial.SelectedIndex == 1 ? "g" : "kg") },
                    { "balanza.perfil_serial", _cboBalanzaPerfil.SelectedIndex == 1
                        ? "rhino-bar8rs" : "continuo" }
                };
                // The logo editor receives the dictionary before it is stored, so anything it
                // writes there is saved in the same GuardarVarios call.
                _logo.Apply(d);
                _s.Config.GuardarVarios(d);
                // Records the edit under the current user's id after the values are stored.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "configuracion.editar");
                if (mostrarConfirmacion && cambioTema)
                    MessageBox.Show("Configuración guardada.\n\nEl nuevo tema se aplicará al reiniciar el programa.",
                        "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else if (mostrarConfirmacion)
                    MessageBox.Show("Configuración guardada.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reached only after a successful save. Validation or storage errors skip it, so
                // the form stays open.
                Close();
            }
            catch (Exception ex)
            {
                if (!mostrarConfirmacion) throw;
                MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Sends a short ESC/POS test ticket as raw bytes to the printer selected on screen,
        /// whether or not that choice has been saved.
        /// </summary>
        private void ProbarImpresora()
        {
            if (_cboImpresora.SelectedIndex <= 0) { MessageBox.Show("Seleccione una impresora.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string impresora = _cboImpresora.SelectedItem.ToString();
            try
            {
                // Code page 858 encodes the text, matching the code-page command sent to the
                // printer just below, so the accented characters print correctly.
                var cp = System.Text.Encoding.GetEncoding(858);
                var buf = new List<byte>();
                buf.AddRange(EscPos.Init());
                buf.AddRange(EscPos.CodePage858());
                buf.AddRange(EscPos.Align(1));
                buf.AddRange(cp.GetBytes("RENVEREN"));
                // 0x0A is a line feed, which ends each printed line.
                buf.Add(0x0A);
                buf.AddRange(cp.GetBytes("Prueba de impresion"));
                buf.Add(0x0A);
                buf.AddRange(cp.GetBytes("Acentos: áéíóú ñ"));
                buf.Add(0x0A);
                buf.AddRange(EscPos.Feed(3));
                buf.AddRange(EscPos.Cut());
                // The drawer command follows the cut only when the drawer checkbox is ticked,
                // using its current unsaved state.
                if (_chkCajon.Checked) buf.AddRange(EscPos.AbrirCajon());
                // Any exception from encoding or sending is caught below and shown as a warning.
                // No retry is made.
                RawPrinterHelper.EnviarBytes(impresora, buf.ToArray());
                MessageBox.Show("Prueba enviada a la impresora.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo imprimir:\n" + ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
