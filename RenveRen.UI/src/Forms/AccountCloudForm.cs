/*
 * Builds the owner-account and cloud window: a header with identity, session and sign-in actions,
 * three tabs (services, branches, reports) and a footer notice line. Every button and service
 * switch runs its work through Run, which allows one operation at a time, disables the tabs while
 * it waits, turns exceptions into notice text and always ends with RefreshState. RefreshState
 * re-reads cloud, report, transfer and owner-session state into the labels and switches; it also
 * runs on a two-second timer and whenever s.Nube raises Updated. Actions that need the owner's
 * cloud session go through Verify, which reuses a cached reply or opens the sign-in dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Services;
using RenveRen.UI.Controls;
namespace RenveRen.UI.Forms
{
    public sealed class AccountCloudForm : Form
    {
        /// <summary>
        /// Shared application services; every permission check, cloud state read and report setting
        /// goes through it, and the constructor rejects null.
        /// </summary>
        readonly AppServices s;
        /// <summary>
        /// Client for the direct cloud requests made by ListBranches and CheckConnection; when the
        /// caller passes none, the constructor creates a default instance.
        /// </summary>
        readonly CloudBackupClient remote;
        /// <summary>
        /// Labels start empty and RefreshState fills them; notice also serves as the result line
        /// for every action run through Run.
        /// </summary>
        readonly Label identity = AccessStyle.Copy("", 12, true), session = AccessStyle.Copy("", 10), notice = AccessStyle.Copy("", 10), backupState = AccessStyle.Copy("", 10);
        readonly Label transferState = AccessStyle.Copy("", 10), reportState = AccessStyle.Copy("", 10), recoveryState = AccessStyle.Copy("", 10);
        /// <summary>
        /// Backup progress display; RefreshState hands it each new snapshot through ShowStatus.
        /// </summary>
        readonly BackupTransferControl progress = new BackupTransferControl { Height = 150, Dock = DockStyle.Top };
        readonly TabControl tabs = new TabControl { Name = "SeccionesCuentaNube", Dock = DockStyle.Fill };
        readonly ServiceSwitch backups = new ServiceSwitch { Name = "SwitchNube", AccessibleName = "Enviar respaldos a la nube" };
        readonly ServiceSwitch reports = new ServiceSwitch { Name = "SwitchInformes", AccessibleName = "Enviar informes por correo" };
        readonly ServiceSwitch transfers = new ServiceSwitch { Name = "SwitchTraspasos", AccessibleName = "Conectar traspasos entre sucursales" };
        readonly DataGridView branches = Grid("SucursalesCuentaNube"), history = Grid("InformesCuentaNube");
        readonly CheckBox cuts = new CheckBox { Text = "Cada corte", AutoSize = true }, daily = new CheckBox { Text = "Diario", AutoSize = true };
        readonly CheckBox weekly = new CheckBox { Text = "Semanal", AutoSize = true }, alerts = new CheckBox { Text = "Alertas de inventario", AutoSize = true };
        readonly NumericUpDown hour = new NumericUpDown { Name = "HoraInformeCuentaNube", Minimum = 0, Maximum = 23, Width = 65 };
        readonly Button login, forgot;
        /// <summary>
        /// Polls every 2000 ms so labels and switches follow changes that raise no Updated event;
        /// it is disposed in FormClosed.
        /// </summary>
        readonly Timer refresh = new Timer { Interval = 2000 };
        /// <summary>
        /// busy is set only by Run and blocks a second action while one is awaited; refreshing is
        /// true while RefreshState writes switch values, so the CheckedChanged handlers can tell
        /// those writes from user clicks.
        /// </summary>
        bool busy, refreshing;

        public AccountCloudForm(AppServices services, CloudBackupClient client = null, string section = null)
        {
            s = services ?? throw new ArgumentNullException(nameof(services));
            remote = client ?? new CloudBackupClient("https://cloud-backups.example/api/v1/");
            Name = "CuentaYNube"; Text = "Cuenta y nube · RenveRen"; Icon = UiTheme.AppIcon;
            Font = AccessStyle.Font(); AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(930, 730); MinimumSize = new Size(660, 520);
            StartPosition = FormStartPosition.CenterParent; BackColor = Color.White;
            var stack = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(20, 14, 20, 4), ColumnCount = 1 };
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Add(stack, AccessStyle.Copy("Cuenta y nube", 20, true)); identity.Name = "IdentidadCuentaNube"; session.Name = "SesionCuentaNube";
            Add(stack, identity); Add(stack, session);
            var actions = Row();
            login = Action("Iniciar sesión", "EntrarCuentaNube", async () => await Verify(false)); actions.Controls.Add(login);
            forgot = Action("Recuperar contraseña", "RecuperarCuentaNube", async () => await Verify(true)); actions.Controls.Add(forgot);
            actions.Controls.Add(Action("Configurar servicios", "ConfigurarServiciosCuentaNube", () => { Configure(); return Task.CompletedTask; }));
            // Clears the cached owner access that Verify would otherwise reuse; nothing else about
            // the services changes here.
            actions.Controls.Add(Action("Cerrar acceso del dueño", "CerrarSesionCuentaNube", () => { s.CuentaNube.Clear(); notice.Text = "Acceso del dueño cerrado. La principal conserva los servicios que ya autorizaste."; return Task.CompletedTask; }));
            Add(stack, actions);
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 78, Padding = new Padding(20, 8, 20, 8), BackColor = AccessStyle.Soft };
            notice.Name = "ResultadoCuentaNube"; notice.Dock = DockStyle.Fill; notice.AutoSize = false; footer.Controls.Add(notice);
            // Docking is laid out from the last-added control backwards, so the header stack
            // claims the top and the footer the bottom before the tabs fill what is left.
            Controls.Add(tabs); Controls.Add(footer); Controls.Add(stack);

            // Page appends a tab, so the calls here and in BuildBranches and BuildReports set the
            // tab order; the section argument is matched against the page names servicios,
            // sucursales and informes.
            var general = Page("Servicios", "servicios");
            Add(general, AccessStyle.Copy("Una cuenta del dueño para esta sucursal. Los interruptores pausan o reanudan servicios; no cambian su propietario ni trasladan bases. Activar un servicio nuevo puede requerir verificar su autorización; consultar uno ya configurado reutiliza la sesión.", 10));
            Card(general, "Respaldos en la nube", backups, backupState, "Primero se guarda la copia local. La barra se pone verde sólo cuando la nube confirma el archivo completo.");
            Add(general, progress);
            var backupActions = Row();
            backupActions.Controls.Add(Action("Respaldar ahora", "RespaldarCuentaNube", async () => { Require("respaldo.administrar"); await s.Nube.Tick(true); }));
            backupActions.Controls.Add(Action("Copias e historial", "CopiasCuentaNube", () => { Require("respaldo.administrar"); using (var f = new RespaldoForm(s)) f.ShowDialog(this); return Task.CompletedTask; }));
            backupActions.Controls.Add(Action("Revisar conexión", "RevisarConexionCuentaNube", CheckConnection));
            Add(general, backupActions);
            Card(general, "Traspasos entre sucursales", transfers, transferState, "Conecta sólo sucursales del mismo negocio y producto. Cada una conserva su inventario y sus ventas.");
            Card(general, "Informes por correo", reports, reportState, "Cortes y acumulados en PDF por sucursal. Consulta su historial en la pestaña Informes.");
            Add(general, AccessStyle.Copy("Recuperación del acceso local", 12, true));
            recoveryState.Name = "RecuperacionCuentaNube"; Add(general, recoveryState);
            Add(general, AccessStyle.Copy("Protege al usuario local autorizado; sus usuarios y PIN siguen funcionando sin internet. Se activa desde Configurar servicios.", 9));

            BuildBranches(); BuildReports();
            // Each handler ignores changes made while refreshing, so RefreshState writing Checked
            // starts no server call; a user click runs the toggle through Run, whose final
            // RefreshState sets the switch back to the confirmed state if the toggle did not
            // change it.
            backups.CheckedChanged += async (sender, e) => { if (!refreshing) await Run(() => ToggleBackups(backups.Checked)); };
            reports.CheckedChanged += async (sender, e) => { if (!refreshing) await Run(() => ToggleReports(reports.Checked)); };
            transfers.CheckedChanged += async (sender, e) => { if (!refreshing) await Run(() => ToggleTransfers(transfers.Checked)); };
            // CloudUpdated marshals this event onto the UI thread; the handler is removed on close
            // so the service stops calling into a disposed form.
            s.Nube.Updated += CloudUpdated;
            refresh.Tick += (sender, e) => RefreshState(); refresh.Start();
            FormClosed += (sender, e) => { refresh.Dispose(); s.Nube.Updated -= CloudUpdated; };
            // Closing is refused while Run has an action in flight, so the window stays open until
            // that action's continuation has finished.
            FormClosing += (sender, e) => { if (busy) { e.Cancel = true; notice.Text = "Espera a que termine la operación en curso."; } };
            // A null or unknown section matches no page, leaving the first tab selected.
            foreach (TabPage page in tabs.TabPages) if (page.Name == section) tabs.SelectedTab = page;
            // LoadPreferences reads into the report checkboxes and hour spinner, which
            // BuildReports has already placed on their tab.
            LoadPreferences(); RefreshState(); UiTheme.AjustarAlMonitor(this);
        }
        /// <summary>
        /// Read-only grid whose columns are generated from the properties of the anonymous rows
        /// bound in ListBranches and LoadHistory.
        /// </summary>
        static DataGridView Grid(string name) => new DataGridView { Name = name, Dock = DockStyle.Top, Height = 230, ReadOnly = true, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, AutoGenerateColumns = true, RowHeadersVisible = false, BackgroundColor = Color.White,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        static FlowLayoutPanel Row() => new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 8) };
        static void Add(TableLayoutPanel panel, Control c) => AccessStyle.Add(panel, c);
        TableLayoutPanel Page(string title, string name)
        {
            var page = new TabPage(title) { Name = name, BackColor = Color.White, AutoScroll = true }; tabs.TabPages.Add(page);
            var stack = AccessStyle.Stack(); stack.Padding = new Padding(20); page.Controls.Add(stack); return stack;
        }
        /// <summary>
        /// Every button routes its work through Run, so all of them share the single busy guard and
        /// the notice-based error display.
        /// </summary>
        Button Action(string text, string name, Func<Task> action)
        { var b = AccessStyle.Action(text); b.Name = name; b.AutoSize = true; b.Width = 180; b.Margin = new Padding(0, 2, 8, 6);
            b.Click += async (sender, e) => await Run(action); return b; }
        /// <summary>
        /// Lays out a service card: a two-column row with the title taking the remaining width and
        /// the switch in a fixed 120-pixel column, then the state label and a detail line.
        /// </summary>
        void Card(TableLayoutPanel stack, string title, ServiceSwitch toggle, Label state, string detail)
        {
            var card = AccessStyle.Stack(); card.Padding = new Padding(14); card.Margin = new Padding(0, 6, 0, 12); card.BackColor = AccessStyle.Soft; Add(stack, card);
            var row = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top }; row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120)); row.Controls.Add(AccessStyle.Copy(title, 12, true), 0, 0); row.Controls.Add(toggle, 1, 0);
            Add(card, row); Add(card, state); Add(card, AccessStyle.Copy(detail, 9));
        }
        void BuildBranches()
        {
            var stack = Page("Sucursales y conexiones", "sucursales");
            Add(stack, AccessStyle.Copy("Sucursales de tu cuenta", 15, true));
            Add(stack, AccessStyle.Copy("La lista se consulta con la cuenta del dueño y sólo incluye RenveRen. Puedes tener varios negocios: compartir correo no combina sus bases ni autoriza traspasos entre ellos.", 10));
            var actions = Row();
            actions.Controls.Add(Action("Consultar sucursales", "ConsultarSucursalesCuentaNube", ListBranches));
            actions.Controls.Add(Action("Conexiones de este negocio", "ConexionesCuentaNube", () => { Require("traspasos.ver"); using (var f = new Transfers.MisSucursalesForm(new Transfers.TransferWorkspaceAdapter(s), o => Configure(), false, true)) f.ShowDialog(this); return Task.CompletedTask; }));
            Add(stack, actions); Add(stack, branches);
            Add(stack, AccessStyle.Copy("Conectar otra computadora", 13, true));
            Add(stack, AccessStyle.Copy("En la principal del local nuevo, inicia sesión con esta misma cuenta, elige Agregar una sucursal y selecciona el negocio existente. Para sustituir una computadora perdida, usa Recuperar desde la nube en una instalación vacía y elige su sucursal exacta.", 10));
            Add(stack, AccessStyle.Copy("Elegir una fila aquí sólo consulta su estado; no cambia la sucursal de este equipo ni restaura sus datos.", 9));
        }
        void BuildReports()
        {
            var stack = Page("Informes y ventas", "informes");
            Add(stack, AccessStyle.Copy("Informes de esta sucursal", 15, true));
            Add(stack, AccessStyle.Copy("El dueño puede recibir los PDF de varias sucursales en el mismo correo. Cada principal debe activar sus envíos: los PDF identifican negocio, sucursal, periodo y cajas por separado.", 10));
            var toggles = Row();
            toggles.Controls.AddRange(new Control[] { cuts, daily, weekly, alerts, new Label { Text = "Hora", AutoSize = true, Margin = new Padding(12, 5, 3, 0) }, hour });
            Add(stack, toggles);
            var actions = Row();
            actions.Controls.Add(Action("Guardar preferencias", "GuardarInformesCuentaNube", () => { Require("configuracion.editar"); s.Informes.SaveChoices(ReportChoices(reports.Checked)); notice.Text = "Preferencias guardadas para esta sucursal y su destinatario autorizado."; return Task.CompletedTask; }));
            actions.Controls.Add(Action("Actualizar historial", "HistorialInformesCuentaNube", () => { LoadHistory(); return Task.CompletedTask; }));
            actions.Controls.Add(Action("Enviar prueba", "PruebaInformesCuentaNube", async () => { Require("reportes.ver"); await s.Informes.Test(); notice.Text = "El servidor aceptó la prueba. Consulta su estado; esto no confirma la llegada a la bandeja del destinatario."; }));
            Add(stack, actions); Add(stack, history);
            Add(stack, AccessStyle.Copy("Ventas e inventario", 13, true));
            Add(stack, AccessStyle.Copy("El respaldo de nube protege una copia completa; no es una pantalla de inventario en tiempo real. Los informes por correo resumen ventas y alertas de la sucursal emisora. Los siguientes botones consultan únicamente los datos de esta sucursal.", 10));
            var salesActions = Row();
            salesActions.Controls.Add(Action("Reporte de ventas local", "VentasLocalesCuentaNube", () => { Require("reportes.ver"); using (var f = new ReporteVentasForm(s)) f.ShowDialog(this); return Task.CompletedTask; }));
            salesActions.Controls.Add(Action("Inventario local", "InventarioLocalCuentaNube", () => { Require("configuracion.editar"); using (var f = new ProductosForm(s)) f.ShowDialog(this); return Task.CompletedTask; }));
            Add(stack, salesActions);
            Add(stack, AccessStyle.Copy("«Enviado» significa aceptación por el servicio de correo. Si falta internet o la principal está cerrada, los pendientes continúan al abrirla. El historial muestra el resultado de cada intento.", 9));
        }
        /// <summary>
        /// Throws rather than returns, so Run shows this message in the notice and the action stops
        /// before changing anything.
        /// </summary>
        void Require(string permission) { if (!s.Session.TienePermiso(permission)) throw new InvalidOperationException("Tu usuario necesita autorización para esta acción."); }
        /// <summary>
        /// s.Config.Recargar runs after the modal dialog closes and before LoadPreferences and
        /// RefreshState, so both read whatever the dialog changed.
        /// </summary>
        void Configure()
        {
            Require("configuracion.editar"); using (var f = new AccountServicesForm(s, s.CuentaCompartida, false)) f.ShowDialog(this);
            s.Config.Recargar(); LoadPreferences(); RefreshState();
        }
        /// <summary>
        /// Returns the owner's cloud reply, or null if the user cancels. Unless reset is requested,
        /// a linked installation with a cached reply from CuentaNube.Current(1) skips the dialog;
        /// otherwise CloudBackupForm opens, in reset mode for password recovery, and the reply is
        /// read again after OK.
        /// </summary>
        async Task<Dalrarel.Access.Backups.CloudReply> Verify(bool reset)
        {
            Require("configuracion.editar");
            if (!reset && s.Nube.State() != null && s.CuentaNube.Current(1) is Dalrarel.Access.Backups.CloudReply current) return current;
            using (var f = new CloudBackupForm(s, null, null, true, false, reset ? "reset" : null))
                if (f.ShowDialog(this) != DialogResult.OK) return null;
            // The awaited task is already complete, so the method finishes synchronously once the
            // modal dialog has returned.
            await Task.CompletedTask; return s.CuentaNube.Current(1);
        }
        /// <summary>
        /// Enabling on an unlinked installation leaves uploads untouched: with no bound account it
        /// opens Configure, otherwise it asks the owner to sign in, and then returns. Pausing keeps
        /// local copies and the link.
        /// </summary>
        async Task ToggleBackups(bool enabled)
        {
            Require("configuracion.editar"); Require("respaldo.administrar");
            if (enabled && s.Nube.State() == null)
            {
                if (string.IsNullOrEmpty(s.Nube.BoundAccount)) Configure(); else await Verify(false);
                return;
            }
            s.Nube.SetCloudUploads(enabled);
            notice.Text = enabled ? "Envíos de nube reanudados. Espera su confirmación en la barra." : "Envíos de nube en pausa. Las copias locales y la vinculación se conservan.";
            // Resuming calls Tick(true) right away, the same call the Respaldar ahora button
            // makes.
            if (enabled) await s.Nube.Tick(true);
        }
        /// <summary>
        /// Reports need a ClientId before they can be enabled; without one the switch opens
        /// Configure instead. Otherwise the current checkboxes and hour are saved together with the
        /// new enabled flag.
        /// </summary>
        Task ToggleReports(bool enabled)
        {
            Require("configuracion.editar"); Require("reportes.ver");
            if (enabled && string.IsNullOrEmpty(s.Informes.Settings().ClientId)) { Configure(); return Task.CompletedTask; }
            s.Informes.SaveChoices(ReportChoices(enabled));
            notice.Text = enabled ? "Informes reanudados para el correo autorizado de esta sucursal." : "Envíos de informes pausados. Su historial y destinatario se conservan.";
            return Task.CompletedTask;
        }
        /// <summary>
        /// Transfers need a linked installation and the owner's verified reply; cancelling sign-in
        /// leaves the server setting unchanged, and the notice reports success only after
        /// SetEnabledAsync returns.
        /// </summary>
        async Task ToggleTransfers(bool enabled)
        {
            Require("traspasos.configurar");
            if (enabled && s.Nube.State() == null) { Configure(); return; }
            var owner = await Verify(false); if (owner == null) return;
            await s.Traspasos.SetEnabledAsync(owner, enabled);
            notice.Text = enabled ? "El servidor confirmó los traspasos de esta sucursal." : "Traspasos pausados por el servidor. Se conserva su historial.";
        }
        /// <summary>
        /// Queries the branch list with the owner's token, then rejects the result if the cached
        /// owner account changed during the request, the list is missing, or any branch Id or
        /// BusinessId is not a GUID in 32-digit N format.
        /// </summary>
        async Task ListBranches()
        {
            Require("traspasos.ver"); var owner = await Verify(false); if (owner == null) return;
            var r = await remote.Request("branches", owner.Token); var current = s.CuentaNube.Current(1);
            if (current?.AccountId != owner.AccountId || r.Branches == null || r.Branches.Any(x => !Guid.TryParseExact(x.Id, "N", out _) || !Guid.TryParseExact(x.BusinessId, "N", out _)))
                throw new InvalidOperationException("La cuenta o la respuesta cambió. Vuelve a consultar las sucursales.");
            // The current branch is flagged by comparing Ids: a row whose Id equals this
            // installation's branch Id shows its name followed by · Esta sucursal. With no cloud
            // state own is null, and since every Id was validated, no row is flagged.
            string own = s.Nube.State()?.Branch?.Id; branches.DataSource = r.Branches.Select(x => new { x.Business, Sucursal = x.Name + (x.Id == own ? " · Esta sucursal" : ""), Respaldo = Date(x.LastBackupUtc) }).ToList();
            notice.Text = "Lista confirmada: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + ". Consultar no cambia la vinculación.";
        }
        /// <summary>
        /// With a linked installation the check calls EnsureReportPrimary. Otherwise an
        /// unauthenticated device request is sent; a 401 shows the service is reachable, while
        /// other failures propagate to Run.
        /// </summary>
        async Task CheckConnection()
        {
            Require("configuracion.editar");
            if (s.Nube.State() != null) { await s.Nube.EnsureReportPrimary(); notice.Text = "La nube respondió y confirmó esta principal. Consulta por separado la fecha del respaldo y el estado de los informes."; return; }
            try { await remote.Request("device"); }
            catch (CloudRequestException ex) when (ex.StatusCode == 401) { notice.Text = "El servicio está disponible. Falta iniciar sesión y autorizar esta computadora; tus copias locales siguen disponibles."; }
        }
        /// <summary>
        /// Hour comes from the 0–23 spinner; the enabled flag is passed in so the save button keeps
        /// the switch's current value and the toggle can save its new one.
        /// </summary>
        EmailReportSettings ReportChoices(bool enabled) => new EmailReportSettings { Enabled = enabled, Cuts = cuts.Checked, Daily = daily.Checked, Weekly = weekly.Checked, Alerts = alerts.Checked, Hour = (int)hour.Value };
        /// <summary>
        /// The stored Hour must lie within 0–23, since NumericUpDown rejects values outside its
        /// Minimum and Maximum.
        /// </summary>
        void LoadPreferences()
        {
            var r = s.Informes.Settings(); cuts.Checked = r.Cuts; daily.Checked = r.Daily; weekly.Checked = r.Weekly; alerts.Checked = r.Alerts; hour.Value = r.Hour;
            LoadHistory();
        }
        /// <summary>
        /// Without reportes.ver the grid is unbound rather than showing history.
        /// </summary>
        void LoadHistory() => history.DataSource = s.Session.TienePermiso("reportes.ver") ? s.Informes.History().Select(x => new { x.Kind, x.Period, x.State, x.LastError }).ToList() : null;
        /// <summary>
        /// Any text that parses as a date is shown in local time as day/month/year hours:minutes;
        /// null, empty or unparseable text becomes Sin confirmación.
        /// </summary>
        static string Date(string value) => DateTimeOffset.TryParse(value, out var d) ? d.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "Sin confirmación";
        /// <summary>
        /// Copies current service state into the form; it runs from the timer, from Updated and at
        /// the end of every Run, and keeps no state of its own beyond the refreshing flag.
        /// </summary>
        void RefreshState()
        {
            if (IsDisposed) return; refreshing = true;
            // When the local session has ended, owner access is cleared and the tabs and sign-in
            // buttons are disabled. This path returns before the try, so it resets refreshing
            // itself.
            if (!s.Session.Autenticado) { s.CuentaNube.Clear(); identity.Text = "La sesión local terminó. Vuelve a iniciar sesión."; tabs.Enabled = login.Enabled = forgot.Enabled = false; refreshing = false; return; }
            try
            {
                var nube = s.Nube.State(); var snap = s.Nube.Snapshot(); var reports = s.Informes.Settings(); var transfers = s.Traspasos.Estado; var current = s.CuentaNube.Current(0);
                // The email is the first non-blank of the cloud state's email, nube.correo and
                // cuenta.compartida.correo; for example, with no cloud state and a blank
                // nube.correo, the shared-account address is shown.
                string email = new[] { nube?.Email, s.Config.Get("nube.correo", ""), s.Config.Get("cuenta.compartida.correo", "") }.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
                identity.Text = (string.IsNullOrEmpty(email) ? "Sin cuenta configurada" : email) + "\n" + (nube?.Branch?.Business ?? s.Config.NegocioNombre) + " · " + (nube?.Branch?.Name ?? s.Config.Get("negocio.sucursal", "") ?? "Sucursal sin definir");
                // Expires is in Unix seconds; a reply expiring 3600 seconds from now shows a local
                // HH:mm one hour ahead.
                session.Text = current != null ? "Sesión del dueño verificada hasta " + DateTimeOffset.FromUnixTimeSeconds(current.Expires).ToLocalTime().ToString("HH:mm") + ". Se reutiliza entre estas pantallas." : "Acceso del dueño cerrado. Los servicios autorizados de esta principal continúan; inicia sesión para administrarlos.";
                login.Text = current == null ? "Iniciar sesión" : "Sesión verificada"; login.Enabled = !busy && current == null; forgot.Enabled = !busy;
                // Switches show confirmed state only: backups count as on when the device is
                // authorized and uploads are enabled, and reports when they are enabled and a
                // ClientId exists.
                backups.Checked = snap.DeviceAuthorized && s.Nube.CloudUploadsEnabled;
                this.reports.Checked = reports.Enabled && !string.IsNullOrEmpty(reports.ClientId);
                this.transfers.Checked = transfers.Enabled;
                // Each switch is usable only on the primary, while no action runs, and with the
                // permissions its toggle later demands through Require; backups also wait while
                // the snapshot reports busy.
                backups.Enabled = !busy && snap.Primary && !snap.Busy && s.Session.TienePermiso("respaldo.administrar") && s.Session.TienePermiso("configuracion.editar");
                this.reports.Enabled = !busy && snap.Primary && s.Session.TienePermiso("reportes.ver") && s.Session.TienePermiso("configuracion.editar");
                this.transfers.Enabled = !busy && snap.Primary && s.Session.TienePermiso("traspasos.configurar");
                backupState.Text = snap.Stage + "\nÚltimo respaldo confirmado: " + Date(snap.LastCloudUtc) + (string.IsNullOrEmpty(snap.Error) ? "" : "\n" + snap.Error);
                progress.ShowStatus(snap);
                transferState.Text = (transfers.Enabled ? "Autorizados" : "Sin autorización activa") + " · Última sincronización confirmada: " + (transfers.LastSyncUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "Sin confirmar") + " · Pendientes: " + transfers.Pending + (string.IsNullOrEmpty(transfers.LastError) ? "" : "\n" + transfers.LastError);
                reportState.Text = string.IsNullOrEmpty(reports.ClientId) ? "Pendientes de autorizar desde Configurar servicios." : (reports.Enabled ? "Envíos activos" : "Envíos en pausa") + " · " + reports.Email + " · " + reports.Branch + (string.IsNullOrEmpty(s.Informes.LastBackgroundError) ? "" : "\n" + s.Informes.LastBackgroundError);
                // Recovery details belong to the signed-in local user, not to the cloud owner
                // account.
                var recovery = s.CorreoAcceso.Profile(s.Session.UsuarioActual.Id, false);
                recoveryState.Text = string.IsNullOrEmpty(recovery?.Email) ? "Este usuario todavía no tiene recuperación por correo." : "Usuario " + s.Session.UsuarioActual.Nombre + " · Correo autorizado: " + recovery.Email;
            }
            finally { refreshing = false; }
        }
        /// <summary>
        /// Ignored before the window handle exists or after disposal; BeginInvoke queues
        /// RefreshState on the UI thread, and the InvalidOperationException raised if the handle
        /// goes away in between is swallowed.
        /// </summary>
        void CloudUpdated()
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new Action(RefreshState)); }
            catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Single entry point for user actions; a call while another is awaited returns at once.
        /// Exceptions become red notice text: a 401 from the cloud also drops the owner's cached
        /// session, network and cancellation errors get a generic connection message, and anything
        /// else shows its own message, such as the one from Require.
        /// </summary>
        async Task Run(Func<Task> action)
        {
            // busy and the disabled tabs stay set until the finally block, which clears busy
            // before RefreshState so the switches and sign-in button come back enabled in the same
            // pass.
            if (busy) return; busy = true; UseWaitCursor = true; tabs.Enabled = false;
            try { notice.ForeColor = AccessStyle.Ink; notice.Text = "Procesando…"; await action(); }
            catch (Exception ex)
            {
                if (ex is CloudRequestException rejected && rejected.StatusCode == 401) s.CuentaNube.Clear();
                notice.ForeColor = UiTheme.Peligro; notice.Text = ex is HttpRequestException || ex is TaskCanceledException ? "No se confirmó la conexión. Revisa internet y vuelve a intentar; tus datos locales se conservan." : ex.Message;
            }
            finally { busy = false; UseWaitCursor = false; tabs.Enabled = true; RefreshState(); }
        }
    }
}
