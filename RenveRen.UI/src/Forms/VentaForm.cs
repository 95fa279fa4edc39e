/*
 * Runs the point-of-sale sales screen: it lays out a header, a collapsible navigation sidebar, a
 * central search box and line grid, a right panel and a bottom status bar, and keeps several open
 * tickets as tabs. One ticket is active at a time, and its lines form the cart. Every cart change
 * goes through Refrescar, which asks the sales service for totals and rebuilds the grid, status
 * bar and product panel. Sidebar entries open modal dialogs, some of them behind a permission
 * check, and PostOverlay refreshes notifications and status after each one. Charging needs an open
 * cash drawer, then registers the sale, prints it or shows a preview, and empties the ticket.
 * Closing the form saves tickets that still have lines as pending ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Dtos;
using RenveRen.Core.Models;
using RenveRen.Services;
using RenveRen.UI.Controls;
using RenveRen.UI.Transfers;

namespace RenveRen.UI.Forms
{
    /// <summary>Pantalla de venta estilo ventana clásica de TPV, con barra lateral de navegación.</summary>
    public class VentaForm : Form
    {
        /// <summary>
        /// Shared application services (config, session, products, sales, cash, pending tickets,
        /// audit), received in the constructor and handed on to every dialog opened from this form.
        /// </summary>
        private readonly AppServices _s;
        /// <summary>
        /// Version of the update manifest that has already been offered. The 15-second notice timer
        /// skips any manifest whose version equals this value, so each ready version pops up at
        /// most once unless UpdateReviewed sets it.
        /// </summary>
        private string _updateOfferedVersion;

        /// <summary>
        /// Lets other UI code mark a version as already seen, so the periodic notice does not offer
        /// that version again.
        /// </summary>
        internal void UpdateReviewed(string version)
        {
            this._updateOfferedVersion = version;
        }
        /// <summary>
        /// Index into _tickets of the ticket on screen. TicketActivo and Carrito read through it,
        /// so it must stay between 0 and _tickets.Count - 1. NuevoTicket, CambiarTicket,
        /// CerrarTicket and RecuperarPendiente move it.
        /// </summary>
        private int _activo = 0; // índice del ticket en pantalla
        /// <summary>
        /// Set to true by CerrarSesion just before Close and reset to false whenever
        /// VentaForm_FormClosing cancels the close. After the form is gone, code reading it can
        /// tell a logout from a plain exit.
        /// </summary>
        public bool CerrarSesionSolicitado { get; private set; }
        /// <summary>
        /// True when any open tab has at least one line. The update-notice timer checks it so that
        /// it does not interrupt a sale in progress.
        /// </summary>
        public bool TieneTicketsSinCobrar => this._tickets.Exists(delegate(TicketEnVenta t) { return t.Lineas.Count > 0; });
        /// <summary>
        /// Source of ticket display numbers. It is pre-incremented for every new or reopened ticket
        /// and never decremented, so numbers are not reused while the form lives: open #1 and #2,
        /// close #2, and the next new ticket is #3.
        /// </summary>
        private int _contador = 0;
        /// <summary>
        /// Last known weight. The scale timer or a scale-barcode scan updates it, and
        /// DetenerBascula resets it to 0.
        /// </summary>
        private decimal _ultimoPeso = 0;
        /// <summary>
        /// Serial scale connection. It stays null when the scale is inactive, in label mode, has no
        /// port configured, or failed to connect.
        /// </summary>
        private BasculaSerial _bascula;
        /// <summary>
        /// Polls _bascula every 300 ms. It is created and disposed together with _bascula.
        /// </summary>
        private Timer _basculaTimer;

        // Controles principales
        private Panel _sidebar;
        /// <summary>
        /// Holds the category labels and nav buttons top-down in creation order. AjustarSidebar
        /// resizes these children.
        /// </summary>
        private FlowLayoutPanel _navFlow;
        /// <summary>
        /// Collapsed state toggled by the ☰ button. When collapsed, the sidebar is narrow and
        /// buttons show only their icon.
        /// </summary>
        private bool _colapsado = false;
        /// <summary>
        /// Sidebar widths in pixels. The collapsed width is also reused as the bottom bar height
        /// and the notification label width.
        /// </summary>
        private const int SidebarExpandido = 240;
        private const int SidebarColapsado = 64;
        /// <summary>
        /// Nav button widths. The expanded width is 20 px less than the expanded sidebar, the same
        /// margin category labels get from SidebarExpandido - 20.
        /// </summary>
        private const int BotonNavExpandido = 220;
        private const int BotonNavColapsado = 44;
        /// <summary>
        /// Every button created by Nav, in creation order. AjustarSidebar divides the available
        /// height by this count, and the update notice looks up the updates entry here by its text.
        /// </summary>
        private readonly List<NavItem> _navItems = new List<NavItem>();
        /// <summary>
        /// Category headers, hidden while the sidebar is collapsed.
        /// </summary>
        private readonly List<Label> _navCategories = new List<Label>();
        /// <summary>
        /// One tooltip shared by all nav buttons. It shows the full text, which is what identifies
        /// a button once collapsing leaves only the icon. It is disposed on FormClosed.
        /// </summary>
        private readonly ToolTip _navToolTip = new ToolTip();

        /// <summary>
        /// Search and scan box. Most actions hand focus back here so a barcode scanner can keep
        /// typing into it.
        /// </summary>
        private TextBox _txtBusqueda;
        /// <summary>
        /// Grid rows map one to one, by index, onto Carrito. Refrescar always rebuilds them in cart
        /// order, and LineaSeleccionada depends on that to turn CurrentRow.Index back into a line.
        /// </summary>
        private DataGridView _grid;
        private Label _lblUsuario, _lblPeso, _lblTotal;
        private Label _lblFotoNombre, _lblSinFoto, _lblNotif;
        private FlowLayoutPanel _panelTabs;
        private PictureBox _foto;
        private Label _lblStatusIzq, _lblReloj;
        private System.Windows.Forms.Timer _reloj;

        /// <summary>
        /// Keeps icon and text apart so AjustarSidebar can rebuild each button's caption for either
        /// state. Changing Texto changes the expanded caption on the next adjustment, but not the
        /// button's Name or tooltip.
        /// </summary>
        private class NavItem
        {
            public Button Boton;
            public string Icono;
            public string Texto;
        }

        /// <summary>
        /// The ticket currently on screen, as chosen by _activo.
        /// </summary>
        private TicketEnVenta TicketActivo => _tickets[_activo];

        /// <summary>
        /// The active ticket's own line list, not a copy. Adding, removing or clearing here changes
        /// that ticket directly.
        /// </summary>
        private List<VentaLinea> Carrito => TicketActivo.Lineas;

        /// <summary>
        /// Open tickets shown as tabs. The list is never empty: the constructor adds the first
        /// ticket, and CerrarTicket empties the last remaining ticket instead of removing it.
        /// </summary>
        private readonly List<TicketEnVenta> _tickets = new List<TicketEnVenta>();

        /// <summary>
        /// Ticket #1 is created before ConstruirUi because ConstruirUi ends with RefrescarTabs and
        /// Refrescar, which read TicketActivo. KeyPreview makes the function-key shortcuts reach
        /// VentaForm_KeyDown even while a child control has focus.
        /// </summary>
        public VentaForm(AppServices s)
        {
            _s = s;
            _tickets.Add(new TicketEnVenta { Numero = ++_contador });
            ConstruirUi();
            KeyPreview = true;
            KeyDown += VentaForm_KeyDown;
        }

        /// <summary>
        /// Sets the window properties, adds the docked regions, starts the form's timers and wires
        /// their disposal to FormClosed, then draws the first ticket.
        /// </summary>
        private void ConstruirUi()
        {
            Text = "RenveRen - Punto de Venta";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            // The window opens maximized, but the minimum size keeps the fixed-width sidebar,
            // right panel and bottom button from squeezing the centre grid to nothing.
            MinimumSize = new Size(1180, 720);
            BackColor = UiTheme.Fondo;
            Font = UiTheme.FuenteBase;

            // Orden de acoplado: relleno primero; barras en orden inverso al deseado
            Controls.Add(ConstruirCentro());
            // The right panel and the sidebar are added after the centre, so they claim their side
            // edges before the fill region takes what remains.
            Controls.Add(ConstruirPanelDerecho());
            Controls.Add(ConstruirSidebar());
            Controls.Add(ConstruirBarraInferior());
            // The header is added last, so it docks first and spans the full window width above
            // the sidebar and right panel. The bottom bar, added just before it, spans the width
            // below them.
            Controls.Add(ConstruirHeader());

            // The clock updates once per second. The pattern gives the day name, date and time in
            // the current culture.
            _reloj = new Timer { Interval = 1000 };
            _reloj.Tick += (a, b) => { if (_lblReloj != null) _lblReloj.Text = DateTime.Now.ToString("dddd, dd MMM yyyy  HH:mm:ss"); };
            _reloj.Start();

            // IniciarBascula writes to _lblPeso, which ConstruirPanelDerecho creates, so it has to
            // run after the controls above exist.
            IniciarBascula();
            // Releases the clock, the scale connection and the shared tooltip when the form
            // closes.
            FormClosed += (a, b) => { if (_reloj != null) _reloj.Dispose(); DetenerBascula(); _navToolTip.Dispose(); };
            FormClosing += VentaForm_FormClosing;

            // Every 15 s, offers a ready update only under all of these conditions: the version is
            // new, the form has focus, no owned dialog is open, no ticket has lines, the install
            // is not portable, and the user may edit configuration. If any check fails, the tick
            // does nothing.
            Timer updateNoticeTimer = new Timer { Interval = 15000 };
            updateNoticeTimer.Tick += (a, b) =>
            {
                Updates.UpdateManifest manifest = UpdateCoordinator.Client.Ready;
                if (manifest == null || manifest.Version == this._updateOfferedVersion
                    || !this.ContainsFocus || this.OwnedForms.Length != 0
                    || this.TieneTicketsSinCobrar || Data.AppPaths.EsPortable
                    || !this._s.Session.TienePermiso("configuracion.editar")) return;
                // The version is recorded before the dialog is shown, so an offer the user
                // dismisses is not repeated on the next tick.
                this._updateOfferedVersion = manifest.Version;
                UpdateCoordinator.Show(this, this._s);
            };
            updateNoticeTimer.Start();
            FormClosed += (a, b) => updateNoticeTimer.Dispose();

            // Every 400 ms, looks for a pending email access request addressed to the logged-in
            // user and opens the email registration dialog for it. The tick is skipped while the
            // form is hidden or disabled, already owns a dialog, or has no authenticated session.
            Timer accessTimer = new Timer { Interval = 400 };
            accessTimer.Tick += (a, b) =>
            {
                if (!this.Visible || !this.Enabled || this.OwnedForms.Length != 0
                    || !this._s.Session.Autenticado) return;
                AccessLink link = AccessLinkChannel.Peek;
                // With no link, or no pending request for its id, request stays null and the tick
                // ends at the next check.
                LocalAccessRequest request = link == null ? null : this._s.CorreoAcceso.Pending(link.RequestId);
                if (request == null || request.Kind != "email"
                    || request.UserId != this._s.Session.UsuarioActual.Id) return;
                // While this dialog is open it counts among OwnedForms, so later ticks return at
                // the first check instead of opening a second copy.
                using (EmailRegistrationForm form = new EmailRegistrationForm(this._s)) form.ShowDialog(this);
            };
            accessTimer.Start();
            FormClosed += (a, b) => accessTimer.Dispose();

            // Comprobación periódica de actualizaciones (cada 6 h) con el programa abierto.
            // El aviso aparece de forma discreta en el sidebar (botón "Actualizaciones").
            Timer updateTimer = new Timer { Interval = 6 * 60 * 60 * 1000 };
            // Each tick runs one background update check. The timer is only started in the Shown
            // handler below.
            updateTimer.Tick += async (a, b) => await UpdateCoordinator.BackgroundCheck();
            FormClosed += (a, b) => updateTimer.Dispose();

            // Sizing waits for Shown because the nav row height depends on _navFlow's client
            // height, which is only final once the maximized window is displayed. The handler also
            // runs one immediate update check and starts the 6-hour timer.
            Shown += async (a, b) =>
            {
                AjustarSidebar();
                _txtBusqueda.Focus();
                updateTimer.Start();
                await UpdateCoordinator.BackgroundCheck();
            };
            // Any window resize recomputes the nav row heights against the new sidebar height.
            this.Resize += (a, b) => AjustarSidebar();
            // Draws the initial single tab and the empty grid.
            RefrescarTabs();
            Refrescar();
        }

        // ===================== HEADER =====================
        private Control ConstruirHeader()
        {
            // Top bar, 54 px high. Its children are docked left, fill and right.
            Panel h = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.White };
            Label lblNegocio = new Label
            {
                Text = "  🛒  " + _s.Config.NegocioNombre,
                ForeColor = AccessStyle.Ink,
                Font = new Font("Segoe UI", 15f, FontStyle.Bold),
                Dock = DockStyle.Left,
                Width = 460,
                TextAlign = ContentAlignment.MiddleLeft
            };

            // The logo is sized to the header height and fills the gap between the name label and
            // the logout button.
            IntegratedLogo logotipo = IntegratedLogo.Create(210, 54);
            logotipo.Dock = DockStyle.Fill;

            Button cerrarSesion = new Button
            {
                Text = "⏻ Cerrar sesión",
                Dock = DockStyle.Right,
                Width = 160,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = UiTheme.PrimarioOscuro,
                Cursor = Cursors.Hand
            };
            cerrarSesion.FlatAppearance.BorderSize = 0;
            // Logout sets the logout flag, audits the logout and closes the form. The closing
            // handlers still run after it.
            cerrarSesion.Click += (a, b) => CerrarSesion();
            // Add order matters for docking: the name label, added last, takes the left edge
            // first, the logout button takes the right, and the logo, added first, fills what is
            // left.
            h.Controls.Add(logotipo); h.Controls.Add(cerrarSesion); h.Controls.Add(lblNegocio);
            return h;
        }

        // ===================== STATUS INFERIOR =====================
        private Control ConstruirBarraInferior()
        {
            // Bottom bar, as high as the collapsed sidebar is wide (64 px).
            Panel barra = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = SidebarColapsado,
                BackColor = Color.FromArgb(27, 31, 36)
            };
            // Botonote de COBRAR a la derecha
            Button cobrar = new Button { Text = "💲  FINALIZAR VENTA  (F12)", Dock = DockStyle.Right, Width = 340, Font = new Font("Segoe UI", 15f, FontStyle.Bold) };
            // Applies the shared success-button style from UiTheme to the charge button.
            UiTheme.EstiloBoton(cobrar, UiTheme.Exito);
            // Same path as the F12 shortcut: both call Cobrar.
            cobrar.Click += (a, b) => Cobrar();
            Panel izq = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(27, 31, 36) };
            _lblStatusIzq = new Label
            {
                Dock = DockStyle.Left,
                Width = 520,
                ForeColor = UiTheme.SidebarTexto,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(16, 0, 0, 0),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold)
            };
            _lblReloj = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(150, 200, 250),
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 16, 0),
                Text = DateTime.Now.ToString("dddd, dd MMM yyyy  HH:mm:ss")
            };
            // The clock fills; the status label is added afterwards, so it docks left first with
            // its fixed 520 px and the clock takes the rest, right-aligned.
            izq.Controls.Add(_lblReloj);
            izq.Controls.Add(_lblStatusIzq);
            barra.Controls.Add(izq);
            // The charge button is added after the fill panel, so it claims its 340 px on the
            // right before the status area fills.
            barra.Controls.Add(cobrar);
            return barra;
        }

        // ===================== SIDEBAR =====================
        private Control ConstruirSidebar()
        {
            // Starts expanded; AjustarSidebar switches the width when _colapsado changes.
            _sidebar = new Panel { Dock = DockStyle.Left, Width = SidebarExpandido, BackColor = UiTheme.Sidebar };

            Panel zona = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTheme.Sidebar };
            Button toggle = new Button { Text = "☰", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, Font = new Font("Segoe UI", 14f, FontStyle.Bold), Cursor = Cursors.Hand };
            toggle.FlatAppearance.BorderSize = 0;
            toggle.Click += (a, b) => ToggleSidebar();
            zona.Controls.Add(toggle);

            // Single vertical column without wrapping. AutoScroll lets the list scroll when the
            // entries are taller than the sidebar.
            _navFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = UiTheme.Sidebar
            };

            // Entries are created in display order. Gated entries check a permission and only then
            // build the form through a factory. AbrirOverlay entries build the form right away and
            // open it without any check.
            CategoriaMenu("venta", "VENTA EN MOSTRADOR");
            // The price checker receives a delegate, so it reads the live scale weight each time
            // it needs one instead of a single value fixed at opening.
            Nav("🔍", "Verificador de precios", delegate() { AbrirOverlay(new VerificadorPreciosForm(_s, delegate() { return PesoBasculaVivo(); })); });
            Nav("➕", "Nuevo Ticket", delegate() { NuevoTicket(); });
            Nav("⏸", "Tickets pendientes", delegate() { AbrirPendientes(); });
            Nav("🏷", "Producto común", delegate() { ProductoComun(); });
            Nav("🔎", "Consultar Ticket", delegate() { AbrirOverlay(new ConsultarTicketForm(_s)); });
            // The factory delegate means CentroFacturasForm is only constructed after the
            // facturacion.emitir check passes.
            Nav("📄", "Centro de facturas", delegate() { Gated("facturacion.emitir", "Centro de facturas", delegate() { return new CentroFacturasForm(_s); }); });
            Nav("↩", "Devoluciones", delegate() { AbrirOverlay(new DevolucionesForm(_s)); });

            CategoriaMenu("caja", "CAJA Y TURNOS");
            Nav("💵", "Caja", delegate() { AbrirCaja(); });
            Nav("✂", "Corte de caja", delegate() { AbrirCorte(); });
            Nav("🕒", "Turnos", delegate() { Gated("reportes.ver", "Turnos", delegate() { return new TurnosForm(_s); }); });

            CategoriaMenu("inventario", "INVENTARIO Y COMPRAS");
            Nav("📦", "Productos", delegate() { Gated("productos.administrar", "Administrar productos", delegate() { return new ProductosForm(_s); }); });
            Nav("🏷", "Promociones", delegate() { Gated("productos.administrar", "Administrar promociones", delegate() { return new PromocionesForm(_s); }); });
            Nav("🧾", "Compras", delegate() { Gated("compras.administrar", "Compras", delegate() { return new ComprasForm(_s); }); });
            Nav("⇄", "Traspasos", delegate() { AbrirTraspasos(); });
            // The branches form receives a callback that opens the account dialog modally over
            // whatever owner the branches form passes in and disposes it afterwards.
            Nav("⌂", "Mis sucursales", delegate() { Gated("traspasos.ver", "Mis sucursales", delegate() { return new MisSucursalesForm(new TransferWorkspaceAdapter(_s), delegate(IWin32Window owner) { using (AccountCloudForm account = new AccountCloudForm(_s, null, null)) account.ShowDialog(owner); }, false, true); }); });
            Nav("🚚", "Proveedores", delegate() { Gated("proveedores.administrar", "Proveedores", delegate() { return new ProveedoresForm(_s); }); });

            CategoriaMenu("clientes", "CLIENTES Y REPORTES");
            Nav("👥", "Clientes", delegate() { AbrirOverlay(new ClientesForm(_s)); });
            Nav("📊", "Reportes", delegate() { Gated("reportes.ver", "Reportes", delegate() { return new ReporteVentasForm(_s); }); });

            CategoriaMenu("administracion", "ADMINISTRACIÓN Y EQUIPOS");
            Nav("👤", "Usuarios", delegate() { Gated("usuarios.administrar", "Usuarios", delegate() { return new UsuariosForm(_s); }); });
            Nav("⚙", "Configuración", delegate() { Gated("configuracion.editar", "Configuración", delegate() { return new ConfiguracionForm(_s); }); });
            Nav("▣", "Multicaja", delegate() { Gated("configuracion.editar", "Multicaja", delegate() { return new MulticajaForm(_s, true); }); });

            CategoriaMenu("sistema", "RESPALDOS Y SISTEMA");
            Nav("☁", "Cuenta y nube", delegate() { Gated("configuracion.editar", "Cuenta y nube", delegate() { return new AccountCloudForm(_s, null, null); }); });
            Nav("💾", "Respaldos y nube", delegate() { Gated("respaldo.administrar", "Respaldos y nube", delegate() { return new RespaldoForm(_s); }); });
            // The updates entry calls UpdateCoordinator directly, without a permission check or
            // PostOverlay.
            Nav("↓", "Actualizaciones", delegate() { UpdateCoordinator.Show(this, _s); });
            // The licence screen gets its own new LicenseService rather than one taken from _s.
            Nav("🔒", "Licencia", delegate() { AbrirOverlay(new ActivacionForm(new LicenseService())); });

            CategoriaMenu("ayuda", "AYUDA Y ACCESO");
            Nav("✉", "Mi correo", delegate() { AbrirOverlay(new EmailRegistrationForm(_s)); });
            Nav("✦", "Novedades", delegate() { AbrirOverlay(new WhatsNewForm()); });
            Nav("💬", "Soporte", delegate() { AbrirOverlay(new CentroSoporteForm(_s)); });

            // When this machine hosts the multi-register server, closing needs an explicit Yes;
            // any other answer cancels. It is subscribed while the sidebar is built, before
            // VentaForm_FormClosing is attached in ConstruirUi, so this question is asked first.
            this.FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (MulticajaRuntime.Server != null && MessageBox.Show(this, "Esta computadora es el servidor. Al cerrar, las demás cajas dejarán de recibir servicio hasta que vuelvas a abrir RenveRen.\n\n¿Cerrar el servidor?", "Multicaja", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    e.Cancel = true;
            };

            // Aviso discreto cuando hay una actualización lista (sin distraer).
            Action updateNotice = delegate()
            {
                // Handles update-client changes. Nothing is done once the form is disposed or has
                // no window handle yet. BeginInvoke runs the body on the UI thread whatever thread
                // raised Changed. The catch covers the handle being destroyed between the check
                // and the call.
                if (this.IsDisposed || !this.IsHandleCreated) return;
                try
                {
                    this.BeginInvoke(new Action(delegate()
                    {
                        // The prefix matches both the original "Actualizaciones" and the renamed
                        // "Actualización lista". The caption only changes while a manifest is
                        // ready, and AjustarSidebar rebuilds the button text from Texto.
                        NavItem item = _navItems.Find(delegate(NavItem n) { return n.Texto.StartsWith("Actualizaci"); });
                        if (item != null && UpdateCoordinator.Client.Ready != null)
                        {
                            item.Texto = "Actualización lista";
                            AjustarSidebar();
                        }
                    }));
                }
                catch (InvalidOperationException) { }
            };
            // The handler is removed again on FormClosed, so the update client no longer calls
            // into the closed form.
            UpdateCoordinator.Client.Changed += updateNotice;
            FormClosed += (a, b) => UpdateCoordinator.Client.Changed -= updateNotice;

            // zona is added after the flow panel, so its Top dock is placed first and _navFlow
            // fills the space below the ☰ button.
            _sidebar.Controls.Add(_navFlow);
            _sidebar.Controls.Add(zona);
            return _sidebar;
        }

        /// <summary>
        /// Adds a non-clickable section title. Its Name carries the id, for example
        /// "CategoriaMenu_caja", and its width leaves the same 20 px margin as the expanded
        /// buttons.
        /// </summary>
        private void CategoriaMenu(string id, string title)
        {
            Label category = new Label
            {
                Name = "CategoriaMenu_" + id,
                Text = title,
                AccessibleName = title,
                Width = SidebarExpandido - 20,
                Height = 34,
                Padding = new Padding(14, 12, 0, 0),
                Margin = new Padding(0, 6, 0, 0),
                ForeColor = Color.FromArgb(170, 190, 207),
                Font = new Font("Segoe UI", 8.0f, FontStyle.Bold)
            };
            // Tracked apart from the buttons so AjustarSidebar can hide titles without touching
            // the nav items.
            _navCategories.Add(category);
            _navFlow.Controls.Add(category);
        }

        /// <summary>
        /// Adds one nav button. Its Name drops the spaces from the text, so "Nuevo Ticket" becomes
        /// "Menu_NuevoTicket". Its caption uses the icon, two spaces and the text, the same format
        /// AjustarSidebar rebuilds in expanded mode.
        /// </summary>
        private void Nav(string icono, string texto, Action accion)
        {
            Button b = new Button { Name = "Menu_" + texto.Replace(" ", ""), Width = BotonNavExpandido, Text = icono + "  " + texto, AccessibleName = texto };
            UiTheme.EstiloBotonSidebar(b);
            // The click handler only forwards to the given action. Any permission check is the
            // action's own job.
            b.Click += (a, e) => accion();
            _navToolTip.SetToolTip(b, texto);
            _navFlow.Controls.Add(b);
            _navItems.Add(new NavItem { Boton = b, Icono = icono, Texto = texto });
        }

        /// <summary>
        /// Flips the collapsed flag and redraws the sidebar at once.
        /// </summary>
        private void ToggleSidebar()
        {
            _colapsado = !_colapsado;
            AjustarSidebar();
        }

        /// <summary>
        /// Applies the collapsed or expanded layout and spreads the nav buttons over the available
        /// height. The row height is the client height divided by the button count, clamped to
        /// 38–46 px. With 28 buttons, a 1000 px panel gives 35, raised to 38; a 1400 px panel gives
        /// 50, lowered to 46. Category labels are not counted, so the list can still overflow and
        /// scroll.
        /// </summary>
        private void AjustarSidebar()
        {
            if (_sidebar == null || _navFlow == null) return;
            _sidebar.Width = _colapsado ? SidebarColapsado : SidebarExpandido;
            int available = Math.Max(1, _navFlow.ClientSize.Height);
            int itemHeight = _navItems.Count == 0 ? 46 : Math.Max(38, Math.Min(46, available / _navItems.Count));
            // Layout is suspended so the flow panel reflows once after all buttons change, not
            // once per button.
            _navFlow.SuspendLayout();
            foreach (Label category in _navCategories) category.Visible = !_colapsado;
            foreach (NavItem item in _navItems)
            {
                item.Boton.Width = _colapsado ? BotonNavColapsado : BotonNavExpandido;
                item.Boton.Height = itemHeight;
                item.Boton.Padding = _colapsado ? Padding.Empty : new Padding(14, 0, 0, 0);
                item.Boton.TextAlign = _colapsado ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft;
                // Collapsed buttons show only the icon, centred. The full text stays available
                // through the tooltip.
                item.Boton.Text = _colapsado ? item.Icono : item.Icono + "  " + item.Texto;
            }
            _navFlow.ResumeLayout(true);
            // AutoScrollPosition reads back as a negative offset but is set with a positive one.
            // Negating it and writing it back keeps the user's scroll position after the relayout:
            // scrolled 120 px reads -120 and is written back as 120.
            int scroll = -_navFlow.AutoScrollPosition.Y;
            _navFlow.AutoScrollPosition = new Point(0, scroll);
        }

        // ===================== PANEL DERECHO =====================
        private Control ConstruirPanelDerecho()
        {
            // Fixed 300 px wide; the 10 px padding insets everything docked inside.
            Panel d = new Panel { Dock = DockStyle.Right, Width = 300, BackColor = UiTheme.Panel, Padding = new Padding(10) };

            // Usuario + notificaciones
            Panel top = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.FromArgb(244, 247, 250) };
            _lblUsuario = new Label { Dock = DockStyle.Fill, Text = "👤 " + _s.Session.UsuarioActual.Nombre, Font = new Font("Segoe UI", 10f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
            // Shows the count of low-stock products plus backup warnings. Clicking it lists the
            // details.
            _lblNotif = new Label { Dock = DockStyle.Right, Width = SidebarColapsado, Text = "🔔 0", Font = new Font("Segoe UI", 11f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, ForeColor = UiTheme.Peligro, Cursor = Cursors.Hand };
            _lblNotif.Click += (a, b) => MostrarNotificaciones();
            top.Controls.Add(_lblUsuario); top.Controls.Add(_lblNotif);

            // Peso actual
            Panel peso = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.FromArgb(27, 31, 36) };
            // Initial weight text. IniciarBascula and the scale timer overwrite it later.
            _lblPeso = new Label { Dock = DockStyle.Fill, Text = "⚖  0.000 kg", ForeColor = Color.White, Font = new Font("Segoe UI", 18f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            peso.Controls.Add(_lblPeso);

            // Foto del producto seleccionado
            Panel contFoto = new Panel { Dock = DockStyle.Top, Height = 150, BackColor = Color.FromArgb(248, 250, 252), Padding = new Padding(4) };
            // Zoom keeps the product image's aspect ratio inside the 150 px frame.
            _foto = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
            _lblSinFoto = new Label { Dock = DockStyle.Fill, Text = "🛒\nSin imagen", ForeColor = UiTheme.TextoSuave, Font = new Font("Segoe UI", 11f), TextAlign = ContentAlignment.MiddleCenter };
            contFoto.Controls.Add(_foto);
            // The photo and the "no image" label fill the same frame. MostrarFoto switches the
            // label's visibility depending on whether an image loaded.
            contFoto.Controls.Add(_lblSinFoto);

            _lblFotoNombre = new Label { Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI", 10f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, ForeColor = UiTheme.Texto };

            // Lista de tickets (tabs)
            Label lblTabs = new Label { Dock = DockStyle.Top, Height = 22, Text = "Tickets en venta", Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = UiTheme.TextoSuave, Padding = new Padding(4, 2, 0, 0) };
            // Refilled by RefrescarTabs with one number button and one ✕ button per ticket.
            // AutoScroll lets many tickets scroll inside the 80 px strip.
            _panelTabs = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 80, AutoScroll = true, BackColor = UiTheme.Panel };

            // Total
            Panel tot = new Panel { Dock = DockStyle.Bottom, Height = 110, BackColor = Color.FromArgb(238, 248, 241) };
            Label lblTit = new Label { Dock = DockStyle.Top, Height = 26, Text = "TOTAL", Font = new Font("Segoe UI", 11f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, ForeColor = UiTheme.ExitoOscuro };
            _lblTotal = new Label { Dock = DockStyle.Fill, Text = "$0.00", Font = UiTheme.FuenteTotal, TextAlign = ContentAlignment.MiddleCenter, ForeColor = UiTheme.ExitoOscuro };
            tot.Controls.Add(_lblTotal); tot.Controls.Add(lblTit);

            Button nt = new Button { Dock = DockStyle.Bottom, Height = 40, Text = "➕ Nuevo ticket" };
            UiTheme.EstiloBoton(nt, UiTheme.Primario);
            // Same action as the "Nuevo Ticket" sidebar entry.
            nt.Click += (a, b) => NuevoTicket();

            // Docking runs in reverse add order: top, added after peso, becomes the topmost strip,
            // followed downwards by weight, photo, name, tab title and tabs. At the bottom, tot
            // docks first and the new-ticket button sits just above it.
            d.Controls.Add(_panelTabs);
            d.Controls.Add(lblTabs);
            d.Controls.Add(_lblFotoNombre);
            d.Controls.Add(contFoto);
            d.Controls.Add(peso);
            d.Controls.Add(top);
            d.Controls.Add(nt);
            d.Controls.Add(tot);
            return d;
        }

        // ===================== CENTRO =====================
        private Control ConstruirCentro()
        {
            Panel centro = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fondo, Padding = new Padding(10) };

            // Caja de búsqueda arriba
            Panel buscaBox = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = UiTheme.Panel, Padding = new Padding(12, 8, 12, 8) };
            Label lblBusca = new Label { Text = "Producto / Código  (escanea o teclea y Enter):", Dock = DockStyle.Top, Height = 22, ForeColor = UiTheme.TextoSuave };
            // Large font because scanned codes and searches are typed here all the time.
            _txtBusqueda = new TextBox { Dock = DockStyle.Top, Font = new Font("Segoe UI", 17f), Height = 42 };
            // Enter runs the search. SuppressKeyPress stops the single-line box from handling the
            // key itself, so it does not beep.
            _txtBusqueda.KeyDown += (a, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ProcesarBusqueda(); } };
            buscaBox.Controls.Add(_txtBusqueda);
            buscaBox.Controls.Add(lblBusca);

            // Barra de acciones de línea
            TableLayoutPanel barraAcc = new TableLayoutPanel { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.Fondo, ColumnCount = 6, RowCount = 1, Padding = new Padding(0, 6, 0, 6) };
            for (int k = 0; k < 6; k++) barraAcc.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 6));
            // Each button repeats the action of the function key named in its caption.
            barraAcc.Controls.Add(Accion("Restar F6", UiTheme.Advertencia, delegate() { RestarCantidad(); }), 0, 0);
            barraAcc.Controls.Add(Accion("Sumar F7", UiTheme.Exito, delegate() { SumarCantidad(); }), 1, 0);
            barraAcc.Controls.Add(Accion("Cant. F3", UiTheme.Primario, delegate() { CambiarCantidad(); }), 2, 0);
            barraAcc.Controls.Add(Accion("Desc. F5", UiTheme.Acento, delegate() { AplicarDescuento(); }), 3, 0);
            barraAcc.Controls.Add(Accion("Eliminar F4", UiTheme.Peligro, delegate() { QuitarLinea(); }), 4, 0);
            barraAcc.Controls.Add(Accion("Cancelar Esc", Color.FromArgb(108, 117, 125), delegate() { CancelarTicket(); }), 5, 0);
            // Diseño responsivo: con ventanas angostas, 6 columnas de texto se sobreponen.
            barraAcc.Resize += delegate(object sender, EventArgs args)
            {
                // Below 840 px the six buttons reflow into 3 columns by 2 rows and a 100 px
                // height; otherwise they use 6 columns by 1 row at 52 px. The early return means
                // only real transitions rebuild the layout. Setting Height raises Resize again,
                // but the column count then already matches and the handler stops.
                int columnas = barraAcc.ClientSize.Width < 840 ? 3 : 6;
                if (barraAcc.ColumnCount == columnas) return;
                // The buttons are copied out before Clear, so the same instances and their click
                // handlers are put back.
                Control[] botones = new Control[barraAcc.Controls.Count];
                barraAcc.Controls.CopyTo(botones, 0);
                barraAcc.SuspendLayout();
                barraAcc.Controls.Clear();
                barraAcc.ColumnStyles.Clear();
                barraAcc.RowStyles.Clear();
                barraAcc.ColumnCount = columnas;
                barraAcc.RowCount = 6 / columnas;
                barraAcc.Height = columnas == 3 ? 100 : 52;
                for (int col = 0; col < columnas; col++)
                    barraAcc.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columnas));
                for (int row = 0; row < barraAcc.RowCount; row++)
                    barraAcc.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / barraAcc.RowCount));
                // Buttons return in their original order: button i goes to column i % columnas and
                // row i / columnas. With 3 columns, "Desc. F5" (i = 3) lands in column 0, row 1.
                for (int i = 0; i < botones.Length; i++)
                    barraAcc.Controls.Add(botones[i], i % columnas, i / columnas);
                barraAcc.ResumeLayout();
            };

            // Grilla de detalle
            _grid = new DataGridView { Dock = DockStyle.Fill, BackColor = UiTheme.Panel };
            UiTheme.EstiloGrid(_grid);
            // The grid is editable only so the Mayoreo checkbox can be clicked. Every text column
            // is created read-only through Col.
            _grid.ReadOnly = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // Column order must match the argument order of Rows.Add in Refrescar: Codigo,
            // Producto, Cantidad, Precio, Importe, Mayoreo, Descuento.
            _grid.Columns.Add(Col("Codigo", "Código", 100, false, true));
            _grid.Columns.Add(Col("Producto", "Producto", 300, true, true));
            // Producto fills the leftover width but never shrinks below 120 px.
            _grid.Columns["Producto"].MinimumWidth = 120;
            _grid.Columns.Add(Col("Cantidad", "Cant.", 55, false, true, true));
            _grid.Columns.Add(Col("Precio", "Precio", 75, false, true, true));
            _grid.Columns.Add(Col("Importe", "Importe", 85, false, true, true));
            DataGridViewCheckBoxColumn colM = new DataGridViewCheckBoxColumn { Name = "Mayoreo", HeaderText = "Mayoreo ⇅", Width = 75, ReadOnly = false };
            colM.ToolTipText = "Clic en el título 'Mayoreo' para aplicar/quitar el precio de mayoreo a TODA la venta.";
            _grid.Columns.Add(colM);
            // Clic en el TÍTULO de la columna Mayoreo = aplicar/quitar mayoreo a todos.
            _grid.ColumnHeaderMouseClick += delegate(object sender, DataGridViewCellMouseEventArgs e)
            {
                // Only the Mayoreo header does anything on click. The other columns are set to
                // NotSortable, so their headers do nothing either.
                if (_grid.Columns[e.ColumnIndex].Name == "Mayoreo") MayoreoTodaLaVenta();
            };
            _grid.Columns.Add(Col("Descuento", "Desc.", 65, false, true, true));

            // Moving the selection updates the product name and photo in the right panel.
            _grid.SelectionChanged += (a, b) => ActualizarPanelProducto();
            // Commit inmediato del checkbox de Mayoreo
            _grid.CurrentCellDirtyStateChanged += (a, b) =>
            {
                // A checkbox edit normally stays uncommitted until the cell loses focus.
                // Committing as soon as it turns dirty makes CellValueChanged, and so the price
                // change, fire on the click itself.
                if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _grid.CellValueChanged += Grid_CellValueChanged;

            centro.Controls.Add(_grid);
            centro.Controls.Add(barraAcc);
            centro.Controls.Add(buscaBox);
            return centro;
        }

        /// <summary>
        /// Builds one action button that fills its table cell. The font is set after the shared
        /// style, so this bold size is the one that stays.
        /// </summary>
        private Button Accion(string texto, Color color, Action accion)
        {
            Button b = new Button { Text = texto, Dock = DockStyle.Fill, Margin = new Padding(4, 0, 4, 0) };
            UiTheme.EstiloBoton(b, color);
            b.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            b.Click += (a, e) => accion();
            return b;
        }

        /// <summary>
        /// Builds a text column with a fixed width. fill switches it to Fill sizing, right aligns
        /// numbers, and sorting is always off so row order keeps matching cart order.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int width, bool fill, bool readOnly, bool right = false)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, ReadOnly = readOnly, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        /// <summary>
        /// Takes ownership of f: it is shown modally, disposed afterwards, and then the notices,
        /// status and search focus are refreshed.
        /// </summary>
        private void AbrirOverlay(Form f)
        {
            using (f) f.ShowDialog(this);
            PostOverlay();
        }

        /// <summary>
        /// Checks the transfers permission itself and shows an information message instead of a
        /// prompt when it is missing. The login callback returns the verified account on OK and
        /// null otherwise.
        /// </summary>
        private void AbrirTraspasos()
        {
            if (!_s.Session.TienePermiso("traspasos.ver"))
            {
                MessageBox.Show(this, "Inicia sesión con un usuario autorizado para consultar traspasos entre sucursales.", "Traspasos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (TraspasosForm f = new TraspasosForm(new TransferWorkspaceAdapter(_s), delegate(IWin32Window owner)
            {
                using (CloudBackupForm login = new CloudBackupForm(_s, null, null, true, true, null)) return login.ShowDialog(owner) == DialogResult.OK ? login.VerifiedAccount : null;
            }, true)) f.ShowDialog(this);
            PostOverlay();
        }

        /// <summary>
        /// The form is created only after PermisoHelper.Asegurar succeeds. For the configuration
        /// form the scale is stopped first, which frees the serial port while settings may change.
        /// It is restarted in finally, so it reads the new settings even if the dialog throws.
        /// </summary>
        private void Gated(string permiso, string accion, Func<Form> crear)
        {
            if (!PermisoHelper.Asegurar(_s, this, permiso, accion)) return;
            using (Form f = crear())
            {
                bool suspenderBascula = f is ConfiguracionForm;
                if (suspenderBascula) DetenerBascula();
                try { f.ShowDialog(this); }
                finally { if (suspenderBascula) IniciarBascula(); }
            }
            PostOverlay();
        }

        /// <summary>
        /// Common follow-up after any dialog: recount notices, redraw the status bar and put the
        /// cursor back in the search box.
        /// </summary>
        private void PostOverlay()
        {
            ActualizarNotificaciones();
            ActualizarStatus();
            _txtBusqueda.Focus();
        }

        /// <summary>
        /// With no drawer open, this shows the opening dialog; otherwise it shows cash movements
        /// for the open drawer.
        /// </summary>
        private void AbrirCaja()
        {
            if (_s.Session.CajaActual == null)
            {
                AbrirAperturaCaja();
                return;
            }
            AbrirOverlay(new MovimientoCajaForm(_s));
        }

        /// <summary>
        /// On OK it reloads the current user's open drawer from the cash service into the session
        /// and redraws the status. It returns whether the dialog ended with OK, which lets Cobrar
        /// continue straight into the charge.
        /// </summary>
        private bool AbrirAperturaCaja()
        {
            using (AperturaCajaForm f = new AperturaCajaForm(_s))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id);
                    ActualizarStatus();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Needs an open drawer and the caja.corte permission. After the cut dialog closes,
        /// whatever its result, the session's drawer is re-read from the service, so the status bar
        /// shows ABIERTA or CERRADA as the dialog left it.
        /// </summary>
        private void AbrirCorte()
        {
            if (_s.Session.CajaActual == null) { MessageBox.Show("No hay caja abierta.", "RenveRen"); return; }
            if (!PermisoHelper.Asegurar(_s, this, "caja.corte", "Corte de caja")) return;
            using (CorteCajaForm f = new CorteCajaForm(_s)) f.ShowDialog(this);
            _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id);
            ActualizarStatus();
        }

        // ===================== TICKETS (TABS) =====================
        private void NuevoTicket()
        {
            // Appends an empty ticket with the next number and makes it active.
            _tickets.Add(new TicketEnVenta { Numero = ++_contador });
            _activo = _tickets.Count - 1;
            RefrescarTabs();
            Refrescar();
            _txtBusqueda.Focus();
        }

        /// <summary>
        /// Out-of-range indexes are ignored. Otherwise the tabs are redrawn so the new active tab
        /// is highlighted, and the grid shows that ticket's lines.
        /// </summary>
        private void CambiarTicket(int index)
        {
            if (index < 0 || index >= _tickets.Count) return;
            _activo = index;
            RefrescarTabs();
            Refrescar();
            _txtBusqueda.Focus();
        }

        /// <summary>
        /// Closing asks for confirmation only when the ticket has lines or a saved pending record;
        /// on Yes that record is deleted from the pending store. The last remaining ticket is
        /// emptied instead of removed, so _tickets never becomes empty.
        /// </summary>
        private void CerrarTicket(int index)
        {
            if (index < 0 || index >= _tickets.Count) return;
            TicketEnVenta t = _tickets[index];
            bool tieneProductos = t.Lineas.Count > 0;
            bool tienePendienteGuardado = t.PendienteId.HasValue;

            if (tieneProductos || tienePendienteGuardado)
            {
                string detalle = tienePendienteGuardado ? "¿Cerrar el ticket #" + t.Numero + " y eliminar el pendiente guardado?"
                                                       : "¿Cerrar el ticket #" + t.Numero + " y descartar sus productos?";
                DialogResult dr = MessageBox.Show(detalle, "RenveRen", MessageBoxButtons.YesNo,
                                                  MessageBoxIcon.Question);
                if (dr != DialogResult.Yes) return;
            }

            if (tienePendienteGuardado)
            {
                _s.Pendientes.Eliminar(t.PendienteId.Value);
            }

            if (_tickets.Count == 1)
            {
                // Solo queda el actual: no lo removemos, lo vaciamos.
                t.Lineas.Clear();
                t.DescuentoGeneral = 0m;
                t.PendienteId = null;
            }
            else
            {
                _tickets.RemoveAt(index);
                // The active index is adjusted. With tickets [#1, #2, #3] and #3 active (index 2),
                // closing index 0 moves _activo to 1, still #3. Closing the active last tab at
                // index 2 leaves _activo at 2 ≥ Count 2, so it is clamped to 1.
                if (_activo > index) _activo--;
                if (_activo >= _tickets.Count) _activo = _tickets.Count - 1;
            }
            RefrescarTabs();
            Refrescar();
        }

        /// <summary>
        /// Rebuilds every tab button from scratch. This runs after each change to _tickets or
        /// _activo.
        /// </summary>
        private void RefrescarTabs()
        {
            _panelTabs.Controls.Clear();
            for (int i = 0; i < _tickets.Count; i++)
            {
                // The loop variable is shared by all closures in a for loop, so each button
                // captures its own copy. Without it, every tab would act on the index just past
                // the end.
                int idx = i;
                // The active tab is drawn in the success colour with white text; the others are
                // grey.
                bool activo = (i == _activo);
                Button tab = new Button
                {
                    Text = "#" + _tickets[i].Numero,
                    Width = 70,
                    Height = 34,
                    Margin = new Padding(3),
                    FlatStyle = FlatStyle.Flat,
                    Cursor = Cursors.Hand,
                    BackColor = activo ? UiTheme.Exito : Color.FromArgb(230, 233, 237),
                    ForeColor = activo ? Color.White : UiTheme.Texto,
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold)
                };
                tab.FlatAppearance.BorderSize = 0;
                tab.Click += (a, e) => CambiarTicket(idx);
                Button cerrarTab = new Button
                {
                    Text = "✕",
                    Width = 26,
                    Height = 34,
                    Margin = new Padding(0, 3, 3, 3),
                    FlatStyle = FlatStyle.Flat,
                    Cursor = Cursors.Hand,
                    BackColor = Color.FromArgb(230, 233, 237),
                    ForeColor = UiTheme.Peligro
                };
                cerrarTab.FlatAppearance.BorderSize = 0;
                // The ✕ button goes through CerrarTicket, including its confirmation and
                // pending-record deletion.
                cerrarTab.Click += (a, e) => CerrarTicket(idx);
                _panelTabs.Controls.Add(tab);
                _panelTabs.Controls.Add(cerrarTab);
            }
        }

        // ===================== NOTIFICACIONES =====================
        private void ActualizarNotificaciones()
        {
            // The count is low-stock products plus backup warnings. Any failure is swallowed and
            // the label keeps its previous text. Refrescar calls this after every cart change, so
            // the low-stock list is queried that often.
            try
            {
                int n = _s.Productos.ListarBajoStock().Count + AvisosRespaldo().Length;
                _lblNotif.Text = "🔔 " + n;
                _lblNotif.ForeColor = n > 0 ? UiTheme.Peligro : UiTheme.TextoSuave;
            }
            catch { }
        }

        /// <summary>
        /// Gathers up to three messages: the automatic backup error text as it stands, plus fixed
        /// messages when the cloud client or the email reports keep a last error.
        /// </summary>
        private string[] AvisosRespaldo()
        {
            List<string> avisos = new List<string>();
            if (!string.IsNullOrWhiteSpace(_s.ErrorRespaldoAutomatico)) avisos.Add(_s.ErrorRespaldoAutomatico);
            if (!string.IsNullOrWhiteSpace(_s.Nube.LastError)) avisos.Add("Respaldo en la nube pendiente. Revisa Respaldos y nube.");
            if (!string.IsNullOrWhiteSpace(_s.Informes.LastBackgroundError)) avisos.Add("Informes por correo pendientes. Revisa Configuración → Informes por correo.");
            return avisos.ToArray();
        }

        /// <summary>
        /// Lists each low-stock product with its stock in "0.###" format (2.5 shows "2.5", 3 shows
        /// "3") and then the backup warnings. When both lists are empty, it shows a simple "no
        /// notices" message instead.
        /// </summary>
        private void MostrarNotificaciones()
        {
            List<Producto> bajoStock = _s.Productos.ListarBajoStock();
            string[] avisos = AvisosRespaldo();
            if (bajoStock.Count == 0 && avisos.Length == 0) { MessageBox.Show("No hay avisos pendientes.", "Notificaciones"); return; }
            System.Text.StringBuilder sb = new System.Text.StringBuilder("Productos con inventario bajo:\n\n");
            foreach (Producto p in bajoStock) sb.AppendLine("• " + p.Nombre + "  (existencia " + p.Existencia.ToString("0.###") + ")");
            foreach (string avisoItem in avisos) sb.AppendLine("\n• " + avisoItem);
            MessageBox.Show(sb.ToString(), "Notificaciones", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // ===================== BÁSCULA =====================
        private void DetenerBascula()
        {
            // Each part is disposed and set to null only if present, so this can be called with
            // nothing running, as IniciarBascula does first.
            if (_basculaTimer != null) { _basculaTimer.Dispose(); _basculaTimer = null; }
            if (_bascula != null) { _bascula.Dispose(); _bascula = null; }
            _ultimoPeso = 0m;
        }

        /// <summary>
        /// Restarts the scale from the current settings. It returns quietly, with the label at
        /// 0.000 kg, when the scale is inactive, the mode is not "serial" (the default is
        /// "etiqueta"), or no port is set. A missing or non-numeric baud rate falls back to 9600.
        /// </summary>
        private void IniciarBascula()
        {
            DetenerBascula();
            _lblPeso.Text = "⚖  0.000 kg";
            try
            {
                if (!_s.Config.GetBool("balanza.activa", false)) return;
                if (!string.Equals(_s.Config.Get("balanza.modo", "etiqueta"), "serial", StringComparison.OrdinalIgnoreCase)) return; // en modo etiqueta no se abre el puerto
                string puerto = _s.Config.Get("balanza.puerto", "");
                if (string.IsNullOrWhiteSpace(puerto)) return;
                int baud;
                if (!int.TryParse(_s.Config.Get("balanza.baud", "9600"), out baud)) baud = 9600;
                string unidad = _s.Config.Get("balanza.unidad_serial", "kg");
                _bascula = new BasculaSerial();
                _bascula.Conectar(puerto, baud, unidad, _s.Config.Get("balanza.perfil_serial", "continuo"));
                _basculaTimer = new Timer { Interval = 300 };
                // Each tick copies the scale's current weight. The label shows the number only
                // while the scale reports data arriving; otherwise it says there is no recent
                // weight.
                _basculaTimer.Tick += (a, b) =>
                {
                    if (_bascula == null || !_bascula.Conectada) return;
                    _ultimoPeso = _bascula.PesoActual;
                    _lblPeso.Text = _bascula.RecibiendoDatos ? "⚖  " + _ultimoPeso.ToString("0.000") + " kg" : "⚖  Sin peso reciente";
                };
                _basculaTimer.Start();
            }
            catch (Exception ex)
            {
                DetenerBascula();
                _lblPeso.Text = "⚖  Sin conexión";
                MessageBox.Show(this, "No se pudo conectar la báscula para ventas.\n\n" +
                                ex.Message + "\n\n" +
                                "Revisa el puerto en Configuración y cierra cualquier otra aplicación que use la báscula.",
                                "Conexión de báscula", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Peso vivo de la báscula, o 0 si no hay conexión o no hay lectura.</summary>
        private decimal PesoBasculaVivo()
        {
            // Reads straight from the scale through TryLeerPeso instead of using _ultimoPeso, so
            // dialogs get a fresh value each time they call this delegate.
            decimal peso;
            return (_bascula != null && _bascula.TryLeerPeso(out peso)) ? peso : 0m;
        }

        // ===================== ATAJOS =====================
        private void VentaForm_KeyDown(object sender, KeyEventArgs e)
        {
            // Form-level shortcuts, received because KeyPreview is on. Escape empties the ticket
            // only after CancelarTicket's confirmation. Keys not listed pass through untouched.
            switch (e.KeyCode)
            {
                case Keys.F12: Cobrar(); e.Handled = true; break;
                case Keys.F3: CambiarCantidad(); e.Handled = true; break;
                case Keys.F4: QuitarLinea(); e.Handled = true; break;
                case Keys.F5: AplicarDescuento(); e.Handled = true; break;
                case Keys.F6: RestarCantidad(); e.Handled = true; break;
                case Keys.F7: SumarCantidad(); e.Handled = true; break;
                case Keys.Escape: CancelarTicket(); e.Handled = true; break;
            }
        }

        // ===================== BÚSQUEDA Y CAPTURA =====================
        private void ProcesarBusqueda()
        {
            // Blank input is ignored. The box is cleared before the lookup so it is ready for the
            // next scan whatever happens.
            string txt = _txtBusqueda.Text.Trim();
            if (txt.Length == 0) return;
            _txtBusqueda.Clear();

            EscaneoResultado r = _s.Productos.InterpretarEscaneo(txt);
            Producto p = r.Producto;
            // A scale label carries its own quantity. It is shown as the current weight and also
            // stored in _ultimoPeso.
            if (r.EsBalanza && r.Cantidad != null) { _ultimoPeso = r.Cantidad.Value; _lblPeso.Text = "⚖  " + _ultimoPeso.ToString("0.000") + " kg"; }

            // With no direct match, the search dialog opens seeded with the typed text. Cancelling
            // it adds nothing.
            if (p == null)
            {
                using (BuscarProductoForm f = new BuscarProductoForm(_s, txt))
                    if (f.ShowDialog(this) == DialogResult.OK && f.Seleccionado != null) p = f.Seleccionado;
            }

            // The embedded quantity is passed only for scale codes. That includes a product picked
            // in the search dialog after a scale code did not match directly.
            if (p != null) AgregarProducto(p, r.EsBalanza ? r.Cantidad : null);
            _txtBusqueda.Focus();
        }

        /// <summary>
        /// Bulk products are detected by unit "granel", ignoring case. A fixed quantity of zero or
        /// less adds nothing. A bulk product without a fixed quantity opens the weighing dialog
        /// with the promotion or list price and the live weight; cancelling it adds nothing.
        /// </summary>
        private void AgregarProducto(Producto p, decimal? cantidadFija = null)
        {
            bool pesado = string.Equals(p.Unidad, "granel", StringComparison.OrdinalIgnoreCase);
            decimal cantidad = 1m;
            if (cantidadFija.HasValue)
            {
                if (cantidadFija.Value <= 0) return;
                cantidad = cantidadFija.Value;
            }
            else if (pesado)
            {
                decimal? precioPromo = _s.Promociones.PrecioVigente(p.Id);
                decimal precio = precioPromo ?? p.PrecioVenta;
                using (PesoGranelForm f = new PesoGranelForm(p.Nombre, precio, PesoBasculaVivo(), delegate() { return PesoBasculaVivo(); }))
                {
                    if (f.ShowDialog(this) != DialogResult.OK) return;
                    cantidad = f.Kilos;
                }
            }
            bool esCaptura = cantidadFija.HasValue || pesado;

            // Si ya está, suma cantidad
            VentaLinea existente = Carrito.Find(delegate(VentaLinea x) { return x.ProductoId == p.Id; });
            if (existente != null)
            {
                existente.Cantidad += esCaptura ? cantidad : 1m;
            }
            else
            {
                // A current promotion price, if any, replaces the list price. The line starts with
                // normal and unit price equal, and EsPromocion records whether a promotion
                // supplied it.
                decimal? precioPromo = _s.Promociones.PrecioVigente(p.Id);
                decimal precioBase = precioPromo ?? p.PrecioVenta;
                Carrito.Add(new VentaLinea
                {
                    ProductoId = p.Id,
                    CodigoBarras = p.CodigoBarras,
                    Nombre = p.Nombre,
                    Unidad = p.Unidad,
                    PrecioNormal = precioBase,
                    PrecioUnitario = precioBase,
                    PrecioMayoreo = p.PrecioMayoreo,
                    EsPromocion = precioPromo != null,
                    ImagenPath = p.ImagenPath,
                    Cantidad = cantidad,
                    Descuento = 0m,
                    ExistenciaDisponible = p.Existencia,
                    ProductoFechaModificacion = p.FechaModificacion
                });
            }
            // Redraws with the last grid row selected.
            Refrescar(Carrito.Count - 1);
        }

        /// <summary>Agrega una línea manual (producto común) al ticket activo.</summary>
        public void AgregarLineaManual(string descripcion, decimal precio, decimal cantidad)
        {
            // A manual line has product id 0 and no barcode, is counted as "pieza", and starts
            // without a discount.
            Carrito.Add(new VentaLinea
            {
                ProductoId = 0,
                Nombre = descripcion,
                Unidad = "pieza",
                PrecioNormal = precio,
                PrecioUnitario = precio,
                Cantidad = cantidad,
                ExistenciaDisponible = 999999m
            });
            Refrescar(Carrito.Count - 1);
        }

        /// <summary>
        /// Opens the dialog for an item that is not in the catalogue. Only OK adds the line; focus
        /// goes back to the search box either way.
        /// </summary>
        private void ProductoComun()
        {
            using (ProductoComunForm f = new ProductoComunForm())
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                    AgregarLineaManual(f.Descripcion, f.Precio, f.Cantidad);
            }
            _txtBusqueda.Focus();
        }

        // ===================== ACCIONES DE LÍNEA =====================
        private VentaLinea LineaSeleccionada()
        {
            // Returns null when no row is current or the row index falls outside the cart. Row
            // index and cart index are the same because Refrescar rebuilds the rows in cart order.
            if (_grid.CurrentRow == null) return null;
            int i = _grid.CurrentRow.Index;
            if (i < 0 || i >= Carrito.Count) return null;
            return Carrito[i];
        }

        /// <summary>
        /// Adds one unit to the selected line and keeps that row selected.
        /// </summary>
        private void SumarCantidad()
        {
            VentaLinea l = LineaSeleccionada(); if (l == null) return;
            l.Cantidad += 1m;
            Refrescar(_grid.CurrentRow.Index);
        }

        /// <summary>
        /// A line at 1 or less is removed instead of decremented, so a 0.4 kg line disappears
        /// rather than going negative.
        /// </summary>
        private void RestarCantidad()
        {
            VentaLinea l = LineaSeleccionada(); if (l == null) return;
            if (l.Cantidad <= 1m) { QuitarLinea(); return; }
            l.Cantidad -= 1m;
            Refrescar(_grid.CurrentRow.Index);
        }

        /// <summary>
        /// A null from the prompt means it was cancelled. Zero or a negative number removes the
        /// line; any other value replaces the quantity.
        /// </summary>
        private void CambiarCantidad()
        {
            VentaLinea l = LineaSeleccionada(); if (l == null) return;
            decimal? n = PromptForm.Numero(this, "Cambiar cantidad", "Nueva cantidad para " + l.Nombre + ":", l.Cantidad);
            if (n == null) return;
            if (n <= 0) { QuitarLinea(); return; }
            l.Cantidad = n.Value;
            Refrescar(_grid.CurrentRow.Index);
        }

        /// <summary>
        /// The selection is not restored, because the removed row no longer exists.
        /// </summary>
        private void QuitarLinea()
        {
            VentaLinea l = LineaSeleccionada(); if (l == null) return;
            Carrito.Remove(l);
            Refrescar();
        }

        /// <summary>
        /// Needs at least one line and the venta.descuento permission. The dialog is told whether a
        /// line is selected, which decides whether it can offer a line discount.
        /// </summary>
        private void AplicarDescuento()
        {
            if (Carrito.Count == 0) return;
            if (!PermisoHelper.Asegurar(_s, this, "venta.descuento", "Aplicar descuento")) return;
            VentaLinea l = LineaSeleccionada();
            using (DescuentoForm f = new DescuentoForm(l != null, l != null ? l.Nombre : null))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;

                if (f.AToda)
                {
                    // Descuento general: se calcula sobre el subtotal del ticket
                    decimal sub = 0m;
                    // The general discount's base is unit price times quantity, before line and
                    // promotion discounts. For a 120.00 subtotal, 10% gives 12.00, and an amount
                    // of 150 is clamped to 120.00. The result replaces any earlier general
                    // discount.
                    foreach (VentaLinea li in Carrito) sub += li.PrecioUnitario * li.Cantidad;
                    decimal d = f.EsPorcentaje ? sub * f.Valor / 100m : f.Valor;
                    if (d < 0) d = 0;
                    if (d > sub) d = sub;
                    TicketActivo.DescuentoGeneral = Math.Round(d, 2);
                }
                else if (l != null)
                {
                    // A line discount likewise replaces the line's previous discount instead of
                    // adding to it.
                    decimal importe = l.PrecioUnitario * l.Cantidad;
                    decimal d = f.EsPorcentaje ? importe * f.Valor / 100m : f.Valor;
                    // Line discounts clamp the same way. 15% of 45.50 = 6.825, which becomes 6.82.
                    // A discount above the amount is set to the amount, rounded too, so it never
                    // exceeds the rounded amount RegistrarVenta allows.
                    l.Descuento = d < 0 ? 0 : Math.Round(d > importe ? importe : d, 2);
                }
            }
            // Keeps the same row selected when there is one.
            Refrescar(_grid.CurrentRow != null ? _grid.CurrentRow.Index : -1);
        }

        /// <summary>
        /// Clears the lines and the general discount after a Yes. PendienteId is left unchanged, so
        /// the tab stays linked to any saved pending record.
        /// </summary>
        private void CancelarTicket()
        {
            if (Carrito.Count == 0) return;
            if (MessageBox.Show("¿Vaciar el ticket actual?", "RenveRen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            { Carrito.Clear(); TicketActivo.DescuentoGeneral = 0m; Refrescar(); _txtBusqueda.Focus(); }
        }

        /// <summary>
        /// Aplica o quita el precio de mayoreo a TODOS los productos del ticket que lo tengan.
        /// Regla: si TODOS los que tienen mayoreo ya están a mayoreo, lo quita a todos;
        /// si no, lo aplica a todos. Los que no tienen precio mayorista se conservan a
        /// precio normal.
        /// </summary>
        private void MayoreoTodaLaVenta()
        {
            // With three lines that have a wholesale price and two of them already on it, 2 < 3,
            // so all three switch to wholesale. Once all three are on it, the next click takes it
            // off all of them.
            int conMayoreo = 0, yaEnMayoreo = 0;
            foreach (VentaLinea l in Carrito)
                if (l.TieneMayoreo) { conMayoreo++; if (l.Mayoreo) yaEnMayoreo++; }
            if (conMayoreo == 0)
            {
                MessageBox.Show("Ningún producto del ticket tiene precio de mayoreo.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            bool aplicar = (yaEnMayoreo < conMayoreo); // si no todos están en mayoreo, lo aplica a todos
            foreach (VentaLinea l in Carrito)
                if (l.TieneMayoreo) l.AplicarMayoreo(aplicar);
            Refrescar();
        }

        /// <summary>
        /// Marcar/desmarcar el checkbox "Mayoreo" de una línea aplica o quita el precio de
        /// mayoreo. Si el producto no lo tiene, no se aplica y se avisa.
        /// </summary>
        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Refrescar detaches this handler while it rebuilds the grid, so only user clicks get
            // here. When a product has no wholesale price, the redraw puts the checkbox back to
            // the line's real Mayoreo value. A null cell value counts as false.
            if (e.RowIndex < 0 || e.RowIndex >= Carrito.Count) return;
            if (_grid.Columns[e.ColumnIndex].Name != "Mayoreo") return;
            bool quiere = Convert.ToBoolean(_grid.Rows[e.RowIndex].Cells["Mayoreo"].Value ?? false);
            VentaLinea l = Carrito[e.RowIndex];
            if (quiere && !l.TieneMayoreo)
            {
                MessageBox.Show("Este producto no tiene precio de mayoreo.", "RenveRen");
                Refrescar(e.RowIndex);
                return;
            }
            l.AplicarMayoreo(quiere);
            Refrescar(e.RowIndex);
        }

        // ===================== UI / RENDER =====================
        private void Refrescar(int seleccion = -1)
        {
            // Totals are computed for the active cart and its general discount before the rows are
            // rebuilt. The grand total label uses this result.
            TotalesVenta t = _s.Ventas.CalcularTotales(Carrito, TicketActivo.DescuentoGeneral);

            // The handler is detached while rows are added, so filling the Mayoreo cells does not
            // call Grid_CellValueChanged for every line.
            _grid.CellValueChanged -= Grid_CellValueChanged;
            _grid.Rows.Clear();
            foreach (VentaLinea l in Carrito)
            {
                string nombre = l.Nombre;
                // Lines on a 2x1 promotion get a suffix: "2x1 aplicado" once PromocionVeces is
                // above zero, otherwise a hint that one more unit is needed.
                if (l.PromocionTipo == "dos_por_uno") nombre += l.PromocionVeces > 0 ? "  ·  2x1 aplicado" : "  ·  falta 1 para 2x1";
                int idx = _grid.Rows.Add(l.CodigoBarras,
                                         nombre,
                                         FormatCant(l.Cantidad),
                                         UiTheme.Money(l.PrecioUnitario),
                                         UiTheme.Money(l.Importe),
                                         l.Mayoreo,
                                         l.Descuento + l.PromocionDescuento > 0m ? UiTheme.Money(l.Descuento + l.PromocionDescuento) : "");
                // A wholesale line colours its price; otherwise a promoted line colours its
                // product name.
                if (l.Mayoreo) _grid.Rows[idx].Cells["Precio"].Style.ForeColor = UiTheme.Exito;
                else if (l.EsPromocion || l.PromocionId != null) _grid.Rows[idx].Cells["Producto"].Style.ForeColor = UiTheme.Advertencia;
            }
            _grid.CellValueChanged += Grid_CellValueChanged;

            _lblTotal.Text = UiTheme.Money(t.Total);

            // Only an index inside the rebuilt rows is selected. With -1 the grid keeps whatever
            // selection it gives by default.
            if (seleccion >= 0 && seleccion < _grid.Rows.Count)
            {
                _grid.ClearSelection();
                _grid.Rows[seleccion].Selected = true;
                _grid.CurrentCell = _grid.Rows[seleccion].Cells["Producto"];
            }
            // The right panel, the status bar and the notice count are updated after each redraw.
            ActualizarPanelProducto();
            ActualizarStatus();
            ActualizarNotificaciones();
        }

        /// <summary>
        /// The product count adds up quantities of every unit. Two pieces plus 0.5 kg shows "2.5".
        /// The general discount is appended only when it is above zero.
        /// </summary>
        private void ActualizarStatus()
        {
            decimal unidades = 0m;
            foreach (VentaLinea l in Carrito) unidades += l.Cantidad;
            string caja = _s.Session.CajaActual != null ? "Caja ABIERTA" : "Caja CERRADA";
            string desc = TicketActivo.DescuentoGeneral > 0m ? "   ·   Desc. venta: " + UiTheme.Money(TicketActivo.DescuentoGeneral) : "";
            _lblStatusIzq.Text = "Ticket #" + TicketActivo.Numero + "   ·   Cant. Productos: " + FormatCant(unidades) + "   ·   " + caja + desc;
        }

        /// <summary>
        /// With no selected line, the name is cleared and the placeholder shows; otherwise it shows
        /// the line's name, unit price and image.
        /// </summary>
        private void ActualizarPanelProducto()
        {
            VentaLinea l = LineaSeleccionada();
            if (l == null) { _lblFotoNombre.Text = ""; MostrarFoto(null); return; }
            _lblFotoNombre.Text = l.Nombre + "   " + UiTheme.Money(l.PrecioUnitario);
            MostrarFoto(l.ImagenPath);
        }

        /// <summary>
        /// The previous image is disposed only after the new one is assigned, so the picture box
        /// never displays a disposed image.
        /// </summary>
        private void MostrarFoto(string path)
        {
            Image anterior = _foto.Image;
            _foto.Image = CargarImagenSegura(path);
            _lblSinFoto.Visible = _foto.Image == null;
            if (anterior != null) anterior.Dispose();
        }

        /// <summary>Carga la imagen sin bloquear un archivo externo ni lanzar
        /// una excepción de GDI+ por un archivo dañado o ausente.</summary>
        private static Image CargarImagenSegura(string path)
        {
            // Missing paths return null at once. The bytes are read into memory first, so the
            // image file is not held open while shown. Any decoding error also returns null.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                using (MemoryStream flujo = new MemoryStream(File.ReadAllBytes(path)))
                    return Image.FromStream(flujo);
            }
            catch { return null; }
        }

        /// <summary>
        /// Whole numbers print without decimals; others use up to three: 3 gives "3", 1.250 gives
        /// "1.25", 0.3333 gives "0.333".
        /// </summary>
        private static string FormatCant(decimal c)
        {
            return c == Math.Truncate(c) ? ((long)c).ToString() : c.ToString("0.###");
        }

        // ===================== COBRAR =====================
        private void Cobrar()
        {
            // Order of checks: the cart is not empty, a drawer is open (the user may open one
            // here), and fiscal preparation passes. Any failure stops before the payment dialog.
            if (Carrito.Count == 0) { MessageBox.Show("El ticket está vacío.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            if (_s.Session.CajaActual == null)
            {
                if (MessageBox.Show("No hay caja abierta. ¿Abrir caja ahora?", "RenveRen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                if (!AbrirAperturaCaja()) return;
            }

            try { _s.Ventas.ValidarPreparacionFiscal(Carrito); }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Preparación fiscal pendiente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            List<PagoInput> pagos;
            decimal efectivoRecibido;
            // The payment dialog receives the same total Refrescar shows, computed from the
            // current cart and general discount.
            using (CobroForm f = new CobroForm(_s.Ventas.CalcularTotales(Carrito, TicketActivo.DescuentoGeneral).Total))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                pagos = f.Pagos;
                efectivoRecibido = f.EfectivoRecibido;
            }

            // An exception anywhere in this block only shows its message. The ticket keeps its
            // lines unless the sale was already registered.
            bool registrada = false;
            try
            {
                decimal cambio;
                RenveRen.Core.Models.Venta venta = _s.Ventas.RegistrarVenta(
                    Carrito, pagos, TicketActivo.DescuentoGeneral,
                    _s.Session.UsuarioActual.Id, _s.Session.CajaActual.Id, TicketActivo.PendienteId,
                    out cambio, null, null, null);
                // Set right after RegistrarVenta, so the catch can tell a stored sale from one
                // that failed. If auditing or building the ticket throws afterwards, the ticket is
                // still emptied, so the same lines cannot be charged a second time.
                registrada = true;
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "venta", "ventas",
                                       venta.Id.ToString(),
                                       "Folio " + venta.Folio + " total " + UiTheme.Money(venta.Total));
                TicketData ticket = _s.Ventas.ConstruirTicket(venta, _s.Session.UsuarioActual.Nombre, efectivoRecibido, cambio);
                // Imprimir ticket o, si no hay impresora configurada, mostrar vista previa.
                ImprimirOPrevia(ticket, cambio);
                // On success, the ticket is emptied only after registration, the audit entry and
                // the print or preview have finished. The tab stays open.
                CerrarTicketSilencioso(_activo); // listo para el siguiente cliente
                _txtBusqueda.Focus();
            }
            catch (Exception ex)
            {
                if (registrada) CerrarTicketSilencioso(_activo);
                MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Empties a ticket without confirmation and without deleting a pending record. It only
        /// drops the link to it. The tab itself stays open.
        /// </summary>
        private void CerrarTicketSilencioso(int index)
        {
            _tickets[index].Lineas.Clear();
            _tickets[index].DescuentoGeneral = 0m;
            _tickets[index].PendienteId = null;
            RefrescarTabs();
            Refrescar();
        }

        /// <summary>
        /// With a printer configured, printing is tried first. A print error is appended to the
        /// message and falls through to the preview. With no printer, the preview is shown
        /// directly. Only a successful print ends in a plain message box with the change.
        /// </summary>
        private void ImprimirOPrevia(TicketData ticket, decimal cambio)
        {
            string mensaje = "Venta registrada. Cambio: " + UiTheme.Money(cambio);
            string impresora = _s.Config.TicketImpresora;
            bool impreso = false;

            if (!string.IsNullOrWhiteSpace(impresora))
            {
                try { _s.Ventas.ImprimirTicket(ticket); impreso = true; }
                catch (Exception ex) { mensaje += "\n\nNo se pudo imprimir: " + ex.Message; }
            }

            if (!impreso)
            {
                using (TicketPreviewForm tp = new TicketPreviewForm(_s, ticket, mensaje))
                    tp.ShowDialog(this);
            }
            else
            {
                MessageBox.Show(mensaje, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// The dialog is told how many lines the active cart has. On OK it either suspends the
        /// active ticket or reopens the chosen pending ticket.
        /// </summary>
        private void AbrirPendientes()
        {
            using (TicketsPendientesForm f = new TicketsPendientesForm(_s, Carrito.Count))
            {
                if (f.ShowDialog(this) != DialogResult.OK) { _txtBusqueda.Focus(); return; }
                if (f.SuspenderSolicitado)
                {
                    SuspenderTicketActual();
                }
                else if (f.PendienteSeleccionado != null)
                {
                    RecuperarPendiente(f.PendienteSeleccionado);
                }
            }
            _txtBusqueda.Focus();
        }

        /// <summary>
        /// An empty cart is ignored. The ticket is saved, then cleared, and PendienteId is reset so
        /// lines added later start a new pending record.
        /// </summary>
        private void SuspenderTicketActual()
        {
            if (Carrito.Count == 0) return;
            SuspenderTicket(TicketActivo);
            Carrito.Clear();
            TicketActivo.DescuentoGeneral = 0m;
            TicketActivo.PendienteId = null;
            Refrescar();
            MessageBox.Show("Ticket suspendido. Puedes recuperarlo desde 'Tickets pendientes'.", "RenveRen");
        }

        /// <summary>
        /// A pending ticket already open in some tab is just switched to, so one record is never
        /// open twice. Otherwise a new tab with the next number keeps its PendienteId, lines and
        /// general discount.
        /// </summary>
        private void RecuperarPendiente(Pendiente p)
        {
            // Si ya está abierto en algún tab, lo activamos.
            int existente = _tickets.FindIndex(delegate(TicketEnVenta x) { return x.PendienteId == p.Id; });
            if (existente >= 0)
            {
                CambiarTicket(existente);
                return;
            }

            TicketEnVenta nuevo = new TicketEnVenta
            {
                Numero = ++_contador,
                PendienteId = p.Id,
                DescuentoGeneral = p.DescuentoGeneral
            };
            nuevo.Lineas.AddRange(p.Lineas);
            _tickets.Add(nuevo);
            _activo = _tickets.Count - 1;
            RefrescarTabs();
            Refrescar();
        }

        /// <summary>
        /// Id 0 is used when the ticket has never been saved; a reopened ticket reuses its pending
        /// id. The result of Guardar is returned, though neither caller here uses it.
        /// </summary>
        private int SuspenderTicket(TicketEnVenta ticket)
        {
            Pendiente p = new Pendiente
            {
                Id = ticket.PendienteId ?? 0,
                Numero = ticket.Numero,
                UsuarioId = _s.Session.UsuarioActual.Id,
                DescuentoGeneral = ticket.DescuentoGeneral
            };
            p.Lineas.AddRange(ticket.Lineas);
            return _s.Pendientes.Guardar(p);
        }

        /// <summary>
        /// Only tickets with lines are saved. Answering No cancels the close and clears the logout
        /// flag. If saving throws, the close is cancelled too; tickets saved before the failure are
        /// already emptied, so a second attempt only saves the rest.
        /// </summary>
        private void VentaForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            List<TicketEnVenta> ocupados = _tickets.FindAll(delegate(TicketEnVenta t) { return t.Lineas.Count > 0; });
            if (ocupados.Count == 0) return;

            if (MessageBox.Show("Hay tickets con productos sin cobrar. Se guardarán automáticamente como pendientes antes de salir.\n\n¿Continuar?",
                                "RenveRen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                e.Cancel = true;
                CerrarSesionSolicitado = false;
                return;
            }

            try
            {
                foreach (TicketEnVenta t in ocupados)
                {
                    SuspenderTicket(t);
                    t.Lineas.Clear();
                    t.DescuentoGeneral = 0m;
                    t.PendienteId = null;
                }
            }
            catch (Exception ex)
            {
                e.Cancel = true;
                CerrarSesionSolicitado = false;
                MessageBox.Show("No se pudieron guardar los tickets pendientes:\n" + ex.Message,
                                "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The flag is set before Close, so the closing handlers can reset it if the close is
        /// cancelled. The logout is audited before the close, so it is recorded even when a handler
        /// cancels.
        /// </summary>
        private void CerrarSesion()
        {
            CerrarSesionSolicitado = true;
            _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "logout");
            Close();
        }
    }
}
