/*
 * Shows the branches that the workspace directory returns for this business, and lets the primary
 * change its pending-transfer alert. The constructor builds the layout and reads workspace.State()
 * for the alert hours and the summary. RefreshDirectoryAsync then loads the directory when the
 * form is first shown (if autoLoad is set), or when the refresh or account button is used. Each
 * TransferPeer is wrapped in a private Row whose text properties feed the grid columns. The busy
 * flag links the refresh and FormClosing, so neither a second refresh nor closing the form can
 * happen while one refresh is awaited.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.Transfers;

namespace RenveRen.UI.Transfers
{
    public sealed class MisSucursalesForm : Form
    {
        private readonly ITransferBranchWorkspace workspace;
        /// <summary>
        /// Optional callback that receives this form as owner. When it is null, the account button
        /// is not added and the error hint points to Ajustes instead.
        /// </summary>
        private readonly Action<IWin32Window> configure;
        private readonly DataGridView grid = TransferUi.Grid("ListaMisSucursales");
        private readonly Label status = TransferUi.Copy("", 10, false);
        private readonly Label summary = TransferUi.Copy("", 11, true);
        private readonly Label metrics = TransferUi.Copy("", 12, true);
        /// <summary>
        /// The spinner only accepts 1 to 168 hours, so any stored value has to be clamped before it
        /// is assigned.
        /// </summary>
        private readonly NumericUpDown hours = new NumericUpDown
        {
            Name = "HorasAvisoTraspaso",
            Minimum = 1,
            Maximum = 168,
            Width = 75
        };
        private readonly Button refresh;
        private readonly Label guide;
        /// <summary>
        /// True from the start of RefreshDirectoryAsync until its finally block runs. While true,
        /// it rejects re-entry and cancels FormClosing.
        /// </summary>
        private bool busy;

        public MisSucursalesForm(
            ITransferBranchWorkspace workspace,
            Action<IWin32Window> configure = null,
            bool showGuide = false,
            bool autoLoad = true)
        {
            this.workspace = workspace ?? throw new ArgumentNullException("workspace");
            this.configure = configure;
            TransferUi.Setup(this, "Mis sucursales · RenveRen", 1080, 760);
            Name = "MisSucursales";

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 7 };
            // Row 4 holds the guide and the grid and takes all remaining height at 100 percent.
            // The title, summary, metrics, actions, alert and status rows size to their content.
            for (int i = 0; i < 7; i++) layout.RowStyles.Add(new RowStyle(i == 4 ? SizeType.Percent : SizeType.AutoSize, i == 4 ? 100 : 0));
            Controls.Add(layout);
            layout.Controls.Add(TransferUi.Copy("Mis sucursales", 22, true), 0, 0);
            layout.Controls.Add(summary, 0, 1);
            layout.Controls.Add(metrics, 0, 2);

            var actions = TransferUi.Row();
            // The returned task is discarded. RefreshDirectoryAsync catches its own exceptions and
            // reports them in the status label.
            refresh = TransferUi.Action("Actualizar sucursales", "ActualizarMisSucursales", () => RefreshDirectoryAsync(), 210);
            actions.Controls.Add(refresh);
            // Only toggles the help text in the body above the grid. It changes nothing in the
            // workspace.
            actions.Controls.Add(TransferUi.Action("Conectar otra sucursal", "ConectarOtraSucursal", () => guide.Visible = !guide.Visible, 220));
            // Runs the account dialog synchronously with this form as owner, then reloads, because
            // the account may now be linked or point to another branch.
            if (configure != null) actions.Controls.Add(TransferUi.Action("Cuenta de esta principal", "CuentaEstaPrincipal", () => { configure(this); RefreshDirectoryAsync(); }, 225));
            layout.Controls.Add(actions, 0, 3);

            var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            guide = TransferUi.Copy(
                "CONECTAR UN LOCAL NUEVO\n" +
                "1. En la principal del local nuevo, instala y activa RenveRen.\n" +
                "2. En Cuenta y servicios, usa la misma cuenta del dueño y elige Agregar una sucursal.\n" +
                "3. Selecciona el negocio existente y un nombre distinto para el local.\n" +
                "4. Marca Traspasos y confirma el resumen. Sincroniza ambas principales.\n" +
                "5. Para devolver, ambas principales necesitan 0.4.3 o posterior y estar sincronizadas.\n\n" +
                "Recuperar una sucursal sirve para reemplazar su computadora. Este botón no cambia el negocio ni los datos de este equipo.",
                10, false);
            guide.Name = "GuiaConectarSucursal";
            guide.Visible = showGuide;
            guide.Padding = new Padding(12);
            guide.BackColor = Color.FromArgb(238, 246, 255);
            body.Controls.Add(guide, 0, 0);

            // The first string of each pair is the name of a Row property, the second is the
            // header. Name gets 190 pixels and every other column 160.
            foreach (var c in new[]
            {
                new[] { "Name", "Sucursal" },
                new[] { "Principal", "Principal" },
                new[] { "Transfers", "Traspasos" },
                new[] { "Communication", "Última comunicación" },
                new[] { "Backup", "Respaldo confirmado" },
                new[] { "Returns", "Devoluciones" }
            }) TransferUi.Column(grid, c[0], c[1], c[0] == "Name" ? 190 : 160);
            body.Controls.Add(grid, 0, 1);
            layout.Controls.Add(body, 0, 4);

            var alert = TransferUi.Row();
            alert.Controls.Add(TransferUi.Copy("Avisar envíos pendientes después de (horas):", 10, true));
            // Assigning a Value outside Minimum..Maximum makes NumericUpDown throw. So a stored 0
            // shows as 1 and a stored 200 shows as 168.
            hours.Value = Math.Max(1, Math.Min(168, workspace.State().AlertHours));
            alert.Controls.Add(hours);
            var saveAlert = TransferUi.Action("Guardar aviso", "GuardarAvisoTraspasos", () =>
            {
                try
                {
                    workspace.SetAlertHours((int)hours.Value);
                    status.Text = "Preferencia guardada. Las recepciones parciales se muestran desde que quedan pendientes.";
                }
                catch (Exception x) { status.Text = x.Message; }
            }, 165);
            // Users without configuracion.editar see the button but cannot press it. The workspace
            // call can still fail, and its message goes to the status label.
            saveAlert.Enabled = workspace.Can("configuracion.editar");
            alert.Controls.Add(saveAlert);
            layout.Controls.Add(alert, 0, 5);

            status.Name = "EstadoConsultaMisSucursales";
            layout.Controls.Add(status, 0, 6);
            layout.Resize += delegate
            {
                // Keeps the wrapping labels 48 pixels narrower than the layout but never narrower
                // than 300. A height of 0 leaves their height unlimited, so long text wraps onto
                // more lines.
                var limit = new Size(Math.Max(300, layout.ClientSize.Width - 48), 0);
                summary.MaximumSize = limit;
                status.MaximumSize = limit;
                guide.MaximumSize = limit;
            };
            // Closing during an awaited refresh is refused, so the continuation does not run
            // against a form that is being torn down.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
            // The result is not awaited. The event handler only starts the load after the window
            // first appears.
            if (autoLoad) Shown += delegate { RefreshDirectoryAsync(); };
            UpdateContext();
        }

        /// <summary>
        /// Called at construction and before each refresh, so a change made through the account
        /// dialog shows up in the summary. A null Context shows the "Sin vincular" and "Sin
        /// configurar" placeholders.
        /// </summary>
        private void UpdateContext()
        {
            var state = workspace.State();
            summary.Text =
                "Negocio: " + (state.Context?.BusinessName ?? "Sin vincular") +
                " · Esta sucursal: " + (state.Context?.BranchName ?? "Sin configurar") +
                "\nLa lista corresponde sólo a este negocio y producto. Cada local conserva su inventario, caja y respaldos.";
        }

        public async Task RefreshDirectoryAsync()
        {
            // A second click or account callback during a load returns at once, without a second
            // directory request.
            if (busy) return;
            busy = true;
            refresh.Enabled = false;
            UseWaitCursor = true;
            UpdateContext();
            try
            {
                var state = workspace.State();
                // The directory is only queried from a linked primary. Otherwise the exception
                // skips to the catch block, which shows the setup hint.
                if (!state.IsPrimary || !state.Linked)
                    throw new InvalidOperationException("Abre esta pantalla en la principal y configura su cuenta " +
                        (configure == null ? "desde Ajustes → Cuenta compartida y servicios." : "desde Cuenta de esta principal."));
                status.Text = "Consultando sucursales autorizadas…";
                var peers = await workspace.DirectoryAsync();
                // The form can be disposed during the await. Returning here leaves only the
                // finally block to reset busy.
                if (IsDisposed) return;
                // One peer from another business rejects the whole list. The grid and metrics then
                // keep their previous contents.
                if (peers.Any(x => x.BusinessId != state.Context.BusinessId))
                    throw new InvalidOperationException("La lista recibida no corresponde al negocio de esta principal.");
                // The Row whose BranchId equals this branch's id is marked as own, which adds the
                // "Esta sucursal" suffix.
                grid.DataSource = peers.Select(x => new Row(x, x.BranchId == state.Context.BranchId)).ToList();
                // For example, 3 peers with 2 Enabled and 1 non-empty LastBackupUtc give "3
                // sucursales · 2 con traspasos configurados · 1 con respaldo confirmado".
                metrics.Text = peers.Count + " sucursales · " +
                    peers.Count(x => x.Enabled) + " con traspasos configurados · " +
                    peers.Count(x => !string.IsNullOrEmpty(x.LastBackupUtc)) + " con respaldo confirmado";
                status.ForeColor = UiTheme.Texto;
                status.Text = "Consulta confirmada: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") +
                    ". La última comunicación corresponde a traspasos; una fecha antigua no confirma que el equipo siga abierto. La autorización se valida de nuevo al operar.";
            }
            catch (Exception x)
            {
                // Error text is only written while the controls still exist. A failure after
                // disposal is swallowed.
                if (!IsDisposed)
                {
                    status.ForeColor = UiTheme.Peligro;
                    status.Text = "No se confirmó una lista nueva: " + x.Message;
                }
            }
            finally
            {
                // busy is reset even when the form was disposed, while the controls are only
                // touched if they still exist.
                busy = false;
                if (!IsDisposed) { refresh.Enabled = true; UseWaitCursor = false; }
            }
        }

        /// <summary>
        /// Read-only view of one TransferPeer for grid binding. Each property turns a flag or
        /// timestamp into display text.
        /// </summary>
        private sealed class Row
        {
            private readonly TransferPeer peer;
            private readonly bool own;
            public Row(TransferPeer p, bool own) { peer = p; this.own = own; }
            public string Name { get { return peer.Name + (own ? " · Esta sucursal" : ""); } }
            public string Principal { get { return peer.HasPrimary ? "Registrada" : "Sin principal registrada"; } }
            public string Transfers { get { return peer.Enabled ? "Configurados" : "Sin configurar"; } }
            public string Communication { get { return string.IsNullOrEmpty(peer.LastCommunicationUtc) ? "Sin registro" : TransferUi.Date(peer.LastCommunicationUtc); } }
            public string Backup { get { return string.IsNullOrEmpty(peer.LastBackupUtc) ? "Sin respaldo" : TransferUi.Date(peer.LastBackupUtc); } }
            /// <summary>
            /// Return compatibility only matters once transfers are configured, so a peer that is
            /// not Enabled shows "Sin configurar" whatever ReturnsSupported says.
            /// </summary>
            public string Returns { get { return peer.Enabled ? (peer.ReturnsSupported ? "Compatible" : "Revisar versión") : "Sin configurar"; } }
        }
    }
}
