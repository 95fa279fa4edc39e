/*
 * Windows Forms dialog that shows the state of local and cloud backups, lists backup files on this
 * computer and copies confirmed in the cloud, and runs the create, restore, reset, delete and
 * schedule actions. Every button is built by the Button helper, which routes its click through
 * Run. Run sets the shared busy flag, shows progress, turns exceptions into text in the message
 * label and ends with RefreshState. RefreshState reads _s.Nube.Snapshot() and enables or disables
 * the actions. It runs on a one-second timer and on the Nube.Updated event, and both are unhooked
 * when the form closes. Restore and reset end by exiting the whole process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Data;
using RenveRen.Services;
using RenveRen.UI.Controls;

namespace RenveRen.UI.Forms
{
    public class RespaldoForm : Form
    {
        private readonly AppServices _s;
        private readonly BackupTransferControl transfer = new BackupTransferControl { Dock = DockStyle.Fill };
        private readonly Label localDate = Label("");
        private readonly Label cloudDate = Label("");
        private readonly Label detail = Label("");
        private readonly Label message = Label("");
        private readonly Label scheduleSummary = Label("");
        private readonly TextBox folder = new TextBox { Name = "CarpetaRespaldos", Dock = DockStyle.Fill };
        private readonly DataGridView localGrid = Grid("HistorialRespaldosLocales");
        private readonly DataGridView cloudGrid = Grid("HistorialRespaldosNube");
        private readonly CheckBox automatic = new CheckBox { Name = "RespaldosAutomaticos", Text = "Crear copias automáticamente con RenveRen abierto", AutoSize = true };
        private readonly ComboBox interval = new ComboBox { Name = "IntervaloRespaldos", DropDownStyle = ComboBoxStyle.DropDownList, Width = 190 };
        /// <summary>
        /// Polls RefreshState every second, so the status card and button states keep moving even
        /// when no Updated event arrives.
        /// </summary>
        private readonly Timer refresh = new Timer { Interval = 1000 };
        /// <summary>
        /// RefreshState dereferences create and account without a null check, and LoadLocal
        /// dereferences restore, so the constructor must assign these before either method runs.
        /// </summary>
        private Button create, account, restore, schedule, delete;
        /// <summary>
        /// Set only by Run while an operation is in flight. It blocks a second operation, disables
        /// the actions and makes FormClosing refuse to close.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Rebuilt from scratch by LoadLocal, newest first, with no duplicate paths.
        /// </summary>
        private List<FileInfo> localFiles = new List<FileInfo>();
        /// <summary>
        /// Eligible only decides whether controls are enabled; each action still calls Authorize
        /// before it changes anything.
        /// </summary>
        private bool CanBackups => Eligible("respaldo.administrar");
        private bool CanConfigure => Eligible("configuracion.editar");
        /// <summary>
        /// Cached owner account reply for cloud history and deletion. LoadCloud and DeleteCloud
        /// reload it from _s.CuentaNube at their start, and a verification dialog can replace it.
        /// </summary>
        private Dalrarel.Access.Backups.CloudReply ownerSession;

        public RespaldoForm(AppServices s)
        {
            _s = s;
            Name = "CentroRespaldos";
            Text = "Respaldos · Local y nube · RenveRen";
            StartPosition = FormStartPosition.CenterParent;
            Icon = UiTheme.AppIcon;
            ClientSize = new Size(1050, 730);
            MinimumSize = new Size(760, 560);
            Font = AccessStyle.Font(10);
            BackColor = Color.FromArgb(243, 247, 250);
            AutoScaleMode = AutoScaleMode.Dpi;

            // The root keeps a minimum height of 720 (20+64+218+60+40+40 fixed, the rest for the
            // tabs). fitContent stretches it to the client height, and AutoScrollMinSize lets a
            // smaller window scroll instead of squeezing the tabs.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Name = "ContenidoCentroRespaldos", Dock = DockStyle.Top,
                Height = 720, ColumnCount = 1, RowCount = 5, Padding = new Padding(20), Margin = Padding.Empty, BackColor = BackColor
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 218));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            Controls.Add(root);

            TableLayoutPanel head = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175));
            Label title = new Label { Text = "Respaldos de tu tienda", Font = AccessStyle.Font(22, FontStyle.Bold), ForeColor = Color.FromArgb(27,48,68), AutoSize = true, Anchor = AnchorStyles.Left };
            head.Controls.Add(title, 0, 0);
            head.Controls.Add(IntegratedLogo.Create(165, 54), 1, 0);
            root.Controls.Add(head, 0, 0);

            TableLayoutPanel stateCard = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3,
                BackColor = Color.White, Padding = new Padding(12)
            };
            stateCard.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            stateCard.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            stateCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 143));
            stateCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            stateCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            stateCard.Controls.Add(transfer, 0, 0); stateCard.SetColumnSpan(transfer, 2);
            localDate.Name = "FechaRespaldoLocal"; cloudDate.Name = "FechaRespaldoNube";
            stateCard.Controls.Add(localDate, 0, 1); stateCard.Controls.Add(cloudDate, 1, 1);
            detail.Name = "DetalleRespaldoNube";
            detail.Font = AccessStyle.Font(9);
            stateCard.Controls.Add(detail, 0, 2); stateCard.SetColumnSpan(detail, 2);
            root.Controls.Add(stateCard, 0, 1);

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 8, 0, 4) };
            // Saves the typed folder to config before the backup runs. It also notes the previous
            // local path so that a failure can be told apart from a local copy that succeeded
            // while only the cloud upload failed.
            create = Button("Crear respaldo ahora", "RespaldarAhora", async () =>
            {
                if (!Authorize("respaldo.administrar", "Crear respaldo")) return;
                _s.Config.Guardar("respaldo.carpeta", Folder());
                string previous = _s.Nube.Snapshot().LocalPath;
                // Tick(true) can throw InvalidOperationException after the local file is already
                // written. That case is treated as a partial success rather than an error.
                try { await _s.Nube.Tick(true); }
                catch (InvalidOperationException)
                {
                    CloudBackupStatus failedState = _s.Nube.Snapshot();
                    // A new, non-empty LocalPath that exists on disk means the local copy
                    // finished. The user is told the cloud upload is pending and nothing is
                    // rethrown.
                    if (failedState.LocalPath != previous && !string.IsNullOrEmpty(failedState.LocalPath) && File.Exists(failedState.LocalPath))
                    {
                        _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id,"respaldo.crear",null,null,"Copia local completa creada; envío de nube pendiente");
                        message.Text = "Tu copia local completa está guardada. El envío actual de nube todavía no quedó confirmado; se volverá a intentar automáticamente.";
                        return;
                    }
                    // Any other failure goes to Run, which shows the exception message in red; the
                    // finally block still refreshes the local list.
                    throw;
                }
                finally { LoadLocal(); }
                CloudBackupStatus state = _s.Nube.Snapshot();
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id,"respaldo.crear",null,null,state.UpToDate ? "Copia local y nube confirmadas" : "Copia local completa guardada");
                // Three outcomes: the cloud confirmed the copy (UpToDate); the device is linked
                // but still waiting for confirmation; or the device is not linked, so only the
                // local copy exists.
                message.Text = state.UpToDate ? "La nube confirmó la copia completa actual de esta sucursal." : state.Linked ? "Se conserva una copia local reciente. La última versión espera confirmación de nube." : "Copia local de la base y archivo completo guardados. Puedes activar la nube cuando quieras.";
            });
            actions.Controls.Add(create);
            account = Button("Configurar mi cuenta de nube", "GestionarCuentaNube", () =>
            {
                // When this form was opened from AccountCloudForm, going back means closing rather
                // than stacking a second copy. BeginInvoke delays Close until Run has reset busy,
                // otherwise FormClosing would cancel it.
                if (Owner is AccountCloudForm) { BeginInvoke(new Action(Close)); return Task.CompletedTask; }
                // Config is reloaded after the account dialog because that dialog can change
                // stored settings.
                using (AccountCloudForm form = new AccountCloudForm(_s, null)) { form.ShowDialog(this); _s.Config.Recargar(); }
                RefreshState();
                return Task.CompletedTask;
            });
            actions.Controls.Add(account);
            actions.Controls.Add(Button("Actualizar estado", "ActualizarEstadoRespaldos", async () => { LoadLocal(); await LoadCloud(); }));
            root.Controls.Add(actions, 0, 2);

            TabControl tabs = new TabControl { Name = "SeccionesRespaldos", Dock = DockStyle.Fill, Font = AccessStyle.Font(10) };
            tabs.TabPages.Add(LocalTab());
            tabs.TabPages.Add(CloudTab());
            tabs.TabPages.Add(ScheduleTab());
            root.Controls.Add(tabs, 0, 3);

            message.Name = "ResultadoCentroRespaldos";
            message.Font = AccessStyle.Font(9);
            message.ForeColor = Color.FromArgb(80, 100, 119);
            root.Controls.Add(message, 0, 4);

            _s.Nube.Updated += OnUpdated;
            refresh.Tick += (a, e) => RefreshState();
            refresh.Start();
            // The cloud history is fetched on first display only when the device already has cloud
            // state; otherwise only the local status is shown.
            Shown += async (a,e)=>{RefreshState(); if(_s.Nube.State()!=null) await Run(LoadCloud);};
            FormClosed+=(a,e)=>{refresh.Stop(); _s.Nube.Updated-=OnUpdated;};
            // Closing is refused while busy, except for ApplicationExitCall. Restore and reset
            // call Application.Exit from inside Run, while busy is still true, and must not be
            // blocked.
            FormClosing+=(a,e)=>{if(busy&&e.CloseReason!=CloseReason.ApplicationExitCall){e.Cancel=true;message.Text="Espera a que termine la operación antes de cerrar.";}};
            // Example: with a client height of 900 the root grows to 900; with 600 it stays at 720
            // and the form scrolls.
            Action fitContent = () => { root.Height = Math.Max(720, ClientSize.Height); AutoScrollMinSize = new Size(0, 720); };
            ClientSizeChanged += (a, e) => fitContent();
            fitContent();
            LoadLocal();
            RefreshState();
            UiTheme.AjustarAlMonitor(this);
        }

        /// <summary>
        /// The helper is named Label, but inside it "new Label" still refers to the WinForms type.
        /// Every label fills its cell and does not autosize.
        /// </summary>
        private static Label Label(string text) => new Label { Text = text, AutoSize = false, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(51,72,91), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(5, 0, 5, 0) };
        /// <summary>
        /// Grids are read-only, single-row select and built with explicit columns; rows carry their
        /// source object in Tag for later selection.
        /// </summary>
        private static DataGridView Grid(string name) => new DataGridView
        {
            Name = name, Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            RowHeadersVisible = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AutoGenerateColumns = false, ColumnHeadersHeight = 34,
            RowTemplate = { Height = 30 }
        };
        /// <summary>
        /// Wraps every action in Run, so the busy guard, error display and refresh apply to all
        /// buttons. Width depends on text length: "Configurar mi cuenta de nube" (28 chars) gets
        /// 245, "Actualizar estado" (17) gets 195.
        /// </summary>
        private Button Button(string text, string name, Func<Task> operation)
        {
            Button b = new Button { Name = name, Text = text };
            b.Width = text.Length > 24 ? 245 : 195; b.Height = 42; b.Margin = new Padding(0, 0, 10, 0);
            // Height is set again after EstiloBoton so the theme cannot change the 42-pixel
            // height.
            UiTheme.EstiloBoton(b, Color.FromArgb(33, 124, 91)); b.Height = 42; b.Font = AccessStyle.Font(10, FontStyle.Bold);
            b.Click += async (a, e) => await Run(operation);
            return b;
        }
        /// <summary>
        /// Counts as eligible if the current user holds the permission or a PIN authorizer exists
        /// for it, so a cashier can still reach actions a supervisor can approve.
        /// </summary>
        private bool Eligible(string permission) => _s.Session.TienePermiso(permission) || _s.Auth.HayAutorizadorPorPin(permission);
        private bool Authorize(string permission, string action)
        {
            // If permission is not granted, the message explains that nothing changed and the
            // caller returns early.
            bool ok = PermisoHelper.Asegurar(_s, this, permission, action);
            if (!ok) message.Text = "Autorización cancelada. No se realizó ningún cambio.";
            return ok;
        }
        /// <summary>
        /// A blank or whitespace folder box falls back to the default backups directory; anything
        /// else is trimmed.
        /// </summary>
        private string Folder() => string.IsNullOrWhiteSpace(folder.Text) ? AppPaths.DefaultBackupsDirectory : folder.Text.Trim();
        private static string Date(string utc)
        {
            // Unparsable or null timestamps show "todavía no confirmada" instead of throwing.
            // Parsed values are shown in local time as day/month/year hour:minute.
            DateTimeOffset at; return DateTimeOffset.TryParse(utc, out at) ? at.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "todavía no confirmada";
        }
        /// <summary>
        /// Updated may fire from a background thread, so the refresh is marshalled to the UI
        /// thread. The InvalidOperationException catch covers a handle destroyed between the check
        /// and BeginInvoke.
        /// </summary>
        private void OnUpdated() { if (!IsDisposed && IsHandleCreated) { if (InvokeRequired) { try { BeginInvoke(new Action(RefreshState)); } catch (InvalidOperationException) { } } else RefreshState(); } }
        private void RefreshState()
        {
            if (IsDisposed) return;
            CloudBackupStatus state = _s.Nube.Snapshot();
            transfer.ShowStatus(state);
            localDate.Text = "En esta computadora: " + Date(state.LastLocalUtc);
            cloudDate.Text = "Confirmado en nube: " + Date(state.LastCloudUtc);
            // A non-empty error takes precedence over the normal detail text.
            detail.Text = !string.IsNullOrEmpty(state.Error) ? state.Error : state.Detail;
            account.Text = "Cuenta y nube · Servicios";
            // Actions need no local or service operation running, the matching permission and a
            // primary device. For example, on a non-primary device, create, account, schedule and
            // delete stay disabled even for an administrator.
            create.Enabled = !busy && !state.Busy && CanBackups && state.Primary;
            account.Enabled = !busy && !state.Busy && CanConfigure && state.Primary;
            if (schedule != null) interval.Enabled = schedule.Enabled = automatic.Enabled = !busy && !state.Busy && CanConfigure && state.Primary;
            folder.ReadOnly = !CanBackups;
            if (delete != null) delete.Enabled = !busy && !state.Busy && CanConfigure && state.Primary;
            // The summary follows the service's current interval, so a saved schedule shows up on
            // the next refresh.
            scheduleSummary.Text = "Con RenveRen abierto, se prepara una copia completa cada " + state.IntervalMinutes + " minutos. Primero se guarda localmente y, si activaste la nube, se envía y espera su confirmación. Si falta internet se conserva la copia local y se reintenta. No es sincronización de cada venta.";
        }

        private TabPage LocalTab()
        {
            TabPage page = new TabPage("En esta computadora") { BackColor = Color.White, Padding = new Padding(12) };
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute,43)); panel.RowStyles.Add(new RowStyle(SizeType.Percent,100)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute,47));
            page.Controls.Add(panel);
            TableLayoutPanel location = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=3 };
            location.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,100)); location.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); location.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,118));
            location.Controls.Add(Label("Carpeta local"),0,0);
            // The folder box starts from the saved config value, or the default directory when
            // none is saved.
            folder.Text = string.IsNullOrEmpty(_s.Config.RespaldoCarpeta) ? AppPaths.DefaultBackupsDirectory : _s.Config.RespaldoCarpeta;
            location.Controls.Add(folder,1,0);
            Button choose = Button("Examinar", "ExaminarRespaldos", () =>
            {
                if (!Authorize("respaldo.administrar", "Cambiar carpeta de respaldos")) return Task.CompletedTask;
                using (FolderBrowserDialog browser = new FolderBrowserDialog())
                {
                    if (Directory.Exists(Folder())) browser.SelectedPath = Folder();
                    // A chosen folder is saved to config right away and the list is reloaded from
                    // it.
                    if (browser.ShowDialog(this) == DialogResult.OK) { folder.Text = browser.SelectedPath; _s.Config.Guardar("respaldo.carpeta", Folder()); LoadLocal(); }
                }
                return Task.CompletedTask;
            }); choose.Width = 110;
            location.Controls.Add(choose,2,0); panel.Controls.Add(location,0,0);
            // Fill weights give the file name 200, the date 100 and the type and size 65 each.
            foreach (string[] c in new[] { new[]{"Fecha","Fecha"}, new[]{"Tipo","Tipo"}, new[]{"Archivo","Archivo"}, new[]{"Tamaño","Tamaño"} })
                localGrid.Columns.Add(new DataGridViewTextBoxColumn { Name=c[0], HeaderText=c[1], FillWeight=c[0]=="Archivo"?200:(c[0]=="Fecha"?100:65) });
            panel.Controls.Add(localGrid,0,1);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock=DockStyle.Fill, WrapContents=false, Margin=Padding.Empty, Padding=new Padding(0,5,0,0) };
            restore = Button("Restaurar base .DB", "RestaurarRespaldoLocal", () => { if (!Authorize("respaldo.administrar", "Restaurar copia local")) return Task.CompletedTask; RestoreLocal(); return Task.CompletedTask; });
            // The folder is created first so the shell always has a directory to open.
            actions.Controls.Add(restore); actions.Controls.Add(Button("Abrir carpeta de copias", "AbrirCarpetaRespaldos", () => { Directory.CreateDirectory(Folder()); Process.Start(new ProcessStartInfo(Folder()) { UseShellExecute=true }); return Task.CompletedTask; }));
            Button reset = Button("Restablecer sistema", "RestablecerSistema", () => { if (!Authorize("respaldo.administrar", "Restablecer sistema")) return Task.CompletedTask; ResetSystem(); return Task.CompletedTask; });
            reset.BackColor=Color.FromArgb(177,73,70); actions.Controls.Add(reset); panel.Controls.Add(actions,0,2);
            return page;
        }

        private TabPage CloudTab()
        {
            TabPage page = new TabPage("Copias en la nube") { BackColor=Color.White, Padding=new Padding(12) };
            TableLayoutPanel panel = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=3 };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute,42)); panel.RowStyles.Add(new RowStyle(SizeType.Percent,100)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute,47));
            page.Controls.Add(panel);
            Label help = Label("Estas son copias completas confirmadas por el servidor para esta sucursal. Actualiza la lista para consultar sus fechas."); help.Font=AccessStyle.Font(9); panel.Controls.Add(help,0,0);
            // The confirmation date column gets weight 140; the others share 100 each.
            foreach (string[] c in new[] { new[]{"Fecha","Fecha confirmada"}, new[]{"Estado","Estado"}, new[]{"Sucursal","Sucursal"}, new[]{"Tamaño","Tamaño"}, new[]{"Version","Versión"} })
                cloudGrid.Columns.Add(new DataGridViewTextBoxColumn { Name=c[0], HeaderText=c[1], FillWeight=c[0]=="Fecha"?140:100 });
            panel.Controls.Add(cloudGrid,0,1);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock=DockStyle.Fill, WrapContents=false, Margin=Padding.Empty, Padding=new Padding(0,5,0,0) };
            actions.Controls.Add(Button("Consultar copias de nube", "ConsultarCopiasNube", LoadCloud));
            // A successful verification stores the verified account; the history is then reloaded
            // either way.
            actions.Controls.Add(Button("Verificar mi cuenta", "VerificarCuentaHistorialNube", async () =>
            {
                using (CloudBackupForm form = new CloudBackupForm(_s, null, null, accountOnly: true))
                    if (form.ShowDialog(this) == DialogResult.OK) ownerSession = form.VerifiedAccount;
                await LoadCloud();
            }));
            // Deleting is a cloud action and is gated by the configuration permission in
            // RefreshState and DeleteCloud.
            delete = Button("Eliminar copia antigua", "EliminarCopiaNube", DeleteCloud);
            delete.BackColor = Color.FromArgb(177, 73, 70);
            actions.Controls.Add(delete);
            panel.Controls.Add(actions,0,2);
            return page;
        }

        private TabPage ScheduleTab()
        {
            TabPage page = new TabPage("Copias automáticas") { BackColor=Color.White, Padding=new Padding(20) };
            TableLayoutPanel panel = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=4 };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute,70)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute,40)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute,50)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute,45));
            page.Controls.Add(panel); panel.Controls.Add(scheduleSummary,0,0);
            automatic.Checked=_s.Nube.AutomaticEnabled; panel.Controls.Add(automatic,0,1);
            // Choices are 5, 15, 30, 60, 240 and 1440 minutes.
            foreach (int m in new[]{5,15,30,60,240,1440}) interval.Items.Add(new IntervalChoice(m));
            // A saved interval that is not in the list falls back to the second item (15 minutes).
            // This guarantees a selection for the cast in the save handler.
            interval.SelectedItem=interval.Items.Cast<IntervalChoice>().FirstOrDefault(x=>x.Minutes==_s.Nube.AutomaticMinutes)??interval.Items[1];
            panel.Controls.Add(interval,0,2);
            schedule = Button("Guardar programación", "GuardarProgramacionRespaldos", () =>
            {
                if (!Authorize("configuracion.editar", "Cambiar programación de respaldos")) return Task.CompletedTask;
                // Saves the checkbox and minutes through the service, then reloads config so other
                // readers see the new schedule.
                _s.Nube.SetAutomaticSchedule(automatic.Checked, ((IntervalChoice)interval.SelectedItem).Minutes);
                _s.Config.Recargar(); message.Text="Programación guardada. La principal debe permanecer encendida con RenveRen abierto."; RefreshState();
                return Task.CompletedTask;
            });
            // Sets the initial enabled state before the first RefreshState, using the same
            // permission and primary-device rule.
            schedule.Enabled=CanConfigure && _s.Nube.IsPrimary; automatic.Enabled = interval.Enabled = schedule.Enabled;
            panel.Controls.Add(schedule,0,3);
            return page;
        }

        private void LoadLocal()
        {
            // Starts with the service's listing for the chosen folder, then adds other sources.
            localFiles = _s.Backup.ListarRespaldos(Folder());
            // Scans the chosen folder, its "automaticos" subfolder and the data directory's
            // full-backup folder. Distinct ignoring case keeps the same folder from being scanned
            // twice when paths match.
            foreach (string carpeta in new[] { Folder(), Path.Combine(Folder(), "automaticos"), Path.Combine(AppPaths.DataDirectory, "respaldos-completos") }.Distinct(StringComparer.OrdinalIgnoreCase))
                if (Directory.Exists(carpeta))
                {
                    localFiles.AddRange(new DirectoryInfo(carpeta).GetFiles("renveren_completo_*.zip"));
                    // The service listing for the chosen folder was already added, so it is only
                    // requested again for the other folders.
                    if(!string.Equals(carpeta,Folder(),StringComparison.OrdinalIgnoreCase)) localFiles.AddRange(_s.Backup.ListarRespaldos(carpeta));
                }
            // Removes entries that share a full path (case-insensitive), keeping the first, and
            // sorts newest write first.
            localFiles=localFiles.GroupBy(f=>f.FullName,StringComparer.OrdinalIgnoreCase).Select(g=>g.First()).OrderByDescending(f=>f.LastWriteTimeUtc).ToList();
            localGrid.Rows.Clear();
            // Type comes from the exact extension: ".zip" is a full copy and anything else is a
            // database file. Size is bytes/1024 with no decimals, e.g. 1,536,000 bytes shows as
            // 1,500 KB. The FileInfo goes into Tag for SelectedLocalFile.
            foreach (FileInfo f in localFiles) { int i=localGrid.Rows.Add(f.LastWriteTime.ToString("dd/MM/yyyy HH:mm"),f.Extension==".zip"?"Completa + archivos":"Base .DB",f.Name,(f.Length/1024d).ToString("N0")+" KB"); localGrid.Rows[i].Tag=f; }
            restore.Enabled=CanBackups;
        }
        private async Task LoadCloud()
        {
            ownerSession = _s.CuentaNube?.Current(1);
            // Without device state there is nothing to query, so the grid is cleared and the user
            // is pointed to the local tab.
            if (_s.Nube.State()==null) { cloudGrid.Rows.Clear(); message.Text="Primero configura y autoriza la nube. Las copias locales están disponibles en la primera pestaña."; return; }
            try
            {
                // The grid is cleared only after the history arrives, so a failed request leaves
                // the previous rows in place.
                var backups=await _s.Nube.RemoteHistory(ownerSession); cloudGrid.Rows.Clear(); CloudDeviceState identity=_s.Nube.State();
                // Size is shown in MB with one decimal: 5,242,880 bytes becomes 5.0 MB. The
                // CloudBackup object goes into Tag for deletion.
                foreach (var backup in backups) { int i=cloudGrid.Rows.Add(Date(backup.CreatedUtc), "Verificada", identity.Branch.Name, (backup.Bytes/1024d/1024d).ToString("N1")+" MB", backup.Version); cloudGrid.Rows[i].Tag=backup; }
                message.Text=backups.Count+" copias verificadas de " + identity.Branch.Business + " · " + identity.Branch.Name + ". No se incluyen otras sucursales.";
            }
            catch (CloudRequestException ex) when (ex.StatusCode == 404) { message.Text="Para consultar el historial con este servidor, pulsa Verificar mi cuenta. Tu copia local se conserva."; }
            RefreshState();
        }
        /// <summary>
        /// Steps run in a fixed order: authorize, read the selection, make sure the owner session
        /// is still valid (asking for verification if not), check the selection against this
        /// device, confirm, delete, audit and reload. Leaving any step before the delete returns or
        /// throws before the server is contacted.
        /// </summary>
        private async Task DeleteCloud()
        {
            ownerSession = _s.CuentaNube?.Current(1);
            if (!Authorize("configuracion.editar", "Eliminar copia antigua de nube")) return;
            Dalrarel.Access.Backups.CloudBackup selected=cloudGrid.CurrentRow?.Tag as Dalrarel.Access.Backups.CloudBackup;
            if(selected==null) throw new ArgumentException("Consulta las copias de nube y elige la que deseas eliminar.");
            // Expires is compared with the current Unix time in seconds; a missing or past session
            // forces a new verification.
            if(ownerSession == null || ownerSession.Expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                ownerSession = null;
                using (CloudBackupForm form = new CloudBackupForm(_s, null, null, accountOnly: true))
                {
                    if (form.ShowDialog(this) != DialogResult.OK) { message.Text = "Eliminación cancelada. No cambió ninguna copia de nube."; return; }
                    ownerSession = form.VerifiedAccount;
                }
            }
            CloudDeviceState device=_s.Nube.State();
            // The session's account and the selected copy's branch and database must all match
            // this device, so a copy belonging to another branch is never sent for deletion.
            if(device==null || ownerSession == null || ownerSession.AccountId != device.AccountId || selected.BranchId!=device.Branch.Id || selected.DatabaseId!=device.Branch.DatabaseId)
                throw new InvalidOperationException("Verifica la cuenta del dueño y selecciona una copia de esta misma sucursal.");
            if(MessageBox.Show(this,"¿Eliminar la copia del "+Date(selected.CreatedUtc)+" de " + device.Branch.Business + " · " + device.Branch.Name + "? El servidor conservará al menos una copia verificada. Esto no borra los datos actuales del punto de venta.","Eliminar copia antigua",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)
            { message.Text="Eliminación cancelada. No cambió ninguna copia."; return; }
            try
            {
                await _s.Nube.DeleteRemoteCopy(ownerSession, selected);
            }
            catch (CloudRequestException ex) when (ex.StatusCode == 401)
            {
                // A 401 means the owner session is no longer accepted, so the cached and stored
                // sessions are both cleared before reporting.
                ownerSession = null; _s.CuentaNube?.Clear();
                throw new InvalidOperationException("La sesión del dueño venció o cambió. Pulsa Verificar mi cuenta y vuelve a elegir la copia; no se confirmó ninguna eliminación.");
            }
            _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id,"respaldo.nube.eliminar",null,null,"Copia antigua de la sucursal vinculada: "+selected.Id);
            await LoadCloud();
            // Set after LoadCloud because LoadCloud overwrites the message with its own count.
            message.Text="Copia antigua eliminada. El historial muestra las copias verificadas que se conservaron.";
        }
        private async Task Run(Func<Task> operation)
        {
            // A second click while busy is ignored. Progress text and color are reset, and
            // RefreshState disables the actions at once.
            if (busy) return; busy=true; message.ForeColor=Color.FromArgb(51,72,91); message.Text="Procesando…"; RefreshState();
            try { await operation(); }
            catch (Exception ex) { message.ForeColor=UiTheme.Peligro; message.Text=ex is InvalidOperationException||ex is ArgumentException||ex is IOException?ex.Message:"No se pudo completar la operación. Revisa internet y vuelve a intentar; tu copia local se conserva."; }
            finally { busy=false; RefreshState(); }
        }
        private FileInfo SelectedLocalFile()
        { return localGrid.CurrentRow?.Tag as FileInfo ?? throw new ArgumentException("Elige una copia local de la lista."); }
        private void RestoreLocal()
        {
            // Only an exact ".db" extension can be restored; a ZIP full copy is refused with an
            // explanation.
            FileInfo f=SelectedLocalFile(); if(f.Extension!=".db") throw new ArgumentException("Este .ZIP conserva la base y sus archivos en una copia completa local. Puedes guardarlo en una unidad externa desde Abrir carpeta de copias. Para reemplazar la base en este equipo, selecciona una copia .DB. Tener este .ZIP no confirma que exista una copia de nube.");
            if(MessageBox.Show(this,"Se reemplazará la base ACTUAL por "+f.Name+". Los movimientos posteriores se perderán. ¿Restaurar ahora?","Restaurar copia local",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes) return;
            // A new backup of the current database is made before Restaurar, so the data being
            // replaced can still be recovered from the path shown to the user.
            string safety=_s.Backup.CrearRespaldo(Folder()); _s.Backup.Restaurar(f.FullName); _s.Config.Recargar();
            // An audit failure is swallowed so it cannot stop the confirmation and shutdown after
            // the database has already been replaced.
            try { _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id,"respaldo.restaurar",null,null,f.FullName+" | Respaldo previo: "+safety); } catch { }
            MessageBox.Show(this,"Base restaurada. La copia anterior quedó guardada en "+safety+". RenveRen se cerrará para aplicar los cambios.","RenveRen",MessageBoxButtons.OK,MessageBoxIcon.Information);
            // Under Mono, Application.Exit from this dialog leaves the sales window's message loop running.
            Application.Exit(); Environment.Exit(0);
        }
        /// <summary>
        /// Two confirmations guard the reset: a Yes/No dialog, then the exact word BORRAR.
        /// </summary>
        private void ResetSystem()
        {
            if(MessageBox.Show(this,"Se eliminarán ventas, productos, inventario, clientes, proveedores, promociones y movimientos. Se conservan usuarios y configuración. Se creará una copia antes de borrar. ¿Continuar?","Restablecer sistema",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes) return;
            string typed=PromptForm.Texto(this,"Confirmar","Escribe BORRAR para confirmar:","",false);
            // A null reply (dialog cancelled) returns quietly; any other text throws, and Run
            // shows that nothing was deleted.
            if(typed==null)return; if(typed.Trim()!="BORRAR") throw new ArgumentException("Confirmación incorrecta. No se borró nada.");
            // The backup is taken before RestablecerAlPuntoInicial so the erased data can be
            // restored later.
            string safety=_s.Backup.CrearRespaldo(Folder());
            _s.Mantenimiento.RestablecerAlPuntoInicial(); _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id,"sistema.restablecer",null,null,"Respaldo previo: "+safety);
            MessageBox.Show(this,"Sistema restablecido. RenveRen se cerrará; tu copia anterior está en "+safety,"RenveRen",MessageBoxButtons.OK,MessageBoxIcon.Information); Application.Exit(); Environment.Exit(0);
        }
        /// <summary>
        /// Also unhooks Updated here, because disposal can happen without FormClosed. Removing a
        /// handler that was already removed does nothing.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { refresh.Dispose(); _s.Nube.Updated -= OnUpdated; } base.Dispose(disposing); }

        /// <summary>
        /// ComboBox item that shows a friendly label through ToString: 5 is "Cada 5 minutos", 240
        /// is "Cada 4 hora(s)", 1440 is "Una vez al día".
        /// </summary>
        private sealed class IntervalChoice
        {
            public int Minutes; public IntervalChoice(int m) { Minutes=m; }
            public override string ToString() { return Minutes==1440?"Una vez al día":(Minutes<60?"Cada "+Minutes+" minutos":"Cada "+(Minutes/60)+" hora(s)"); }
        }
    }
}
