/*
 * Lists the current branch's inter-branch transfers in three tabs (incoming, outgoing, all) and
 * runs workspace operations on the selected document. RefreshLocal reads a state snapshot and the
 * document list from the workspace, keeps only documents of the context's business that touch its
 * own branch, rebinds the grids while keeping the selection, and rewrites the summary, status and
 * alert labels. It runs at construction, on Shown, on the timer, and after each action that goes
 * through Run. Run sets the shared busy flag, which blocks timer refreshes, closing the form and
 * every busy-gated button. SetActions recomputes each button from the state, permissions, active
 * tab and selected document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Transfers;
using CloudReply = Dalrarel.Access.Backups.CloudReply;

namespace RenveRen.UI.Transfers
{
    public sealed class TraspasosForm : Form
    {
        /// <summary>
        /// Supplies the state, permission checks, documents and every operation; the constructor
        /// rejects null.
        /// </summary>
        readonly ITransferWorkspace workspace;
        /// <summary>
        /// Optional; when null the authorize button stays disabled and EnableAsync returns after
        /// its permission check.
        /// </summary>
        readonly Func<IWin32Window, CloudReply> verifyOwner;

        readonly Label summary = TransferUi.Copy("", 10, false),
            message = TransferUi.Copy("", 10, false),
            alerts = TransferUi.Copy("", 10, false);

        readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill, Name = "ListaTraspasos" };
        readonly DataGridView incoming = TransferUi.Grid("TraspasosEntrantes"),
            outgoing = TransferUi.Grid("TraspasosSalientes"),
            history = TransferUi.Grid("HistorialTraspasos");

        readonly Button send, receive, sync, enable, details, dispatchDraft,
            cancelDraft, refresh, returnGoods, branches;

        /// <summary>
        /// 30-second period; it starts only when autoRefresh is true, and ticks are skipped while
        /// busy.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 30000 };
        /// <summary>
        /// True while Run executes an action; read by SetActions, the timer handler and
        /// FormClosing.
        /// </summary>
        bool busy;
        /// <summary>
        /// Last snapshot from workspace.State(); set to null when a refresh throws, which makes
        /// SetActions disable every button.
        /// </summary>
        TransferWorkspaceState state;

        /// <summary>
        /// Row wrapper whose public properties feed the grid columns; each display string is
        /// recomputed from the wrapped document on every read.
        /// </summary>
        sealed class Item
        {
            public TransferDocument Document { get; }
            public Item(TransferDocument doc) { Document = doc; }
            public string Type =>
                string.IsNullOrEmpty(Document.ReturnOfTransferId) ? "Envío"
                    : "Devolución de " + TransferUi.Folio(Document.ReturnOfTransferId);
            public string Folio => TransferUi.Folio(Document.Id);
            /// <summary>
            /// When the name is null, it falls back to "Sucursal " plus at most the first 8
            /// characters of the id, so id "ab12cd34ef" gives "Sucursal ab12cd34" and a null id
            /// gives just "Sucursal ".
            /// </summary>
            public string From => Document.FromBranchName
                                  ?? ("Sucursal " + (Document.FromBranchId ?? "")
                                      .Substring(0, Math.Min(8, (Document.FromBranchId ?? "").Length)));
            public string To => Document.ToBranchName
                                 ?? ("Sucursal " + (Document.ToBranchId ?? "")
                                     .Substring(0, Math.Min(8, (Document.ToBranchId ?? "").Length)));
            public string State => TransferUi.Status(Document.Status);

            /// <summary>
            /// Groups lines by unit and sums each group, producing one segment per unit joined by "
            /// · "; lines of 5 and 3 in one unit and 2 in another give two segments, with totals 8
            /// and 2.
            /// </summary>
            string Quantities(Func<TransferLine, decimal> amount) =>
                string.Join(" · ", Document.Lines.GroupBy(x => x.Unit, (u, rows) =>
                    TransferUi.Quantity(rows.Sum(amount)) + " " + TransferUi.Unit(u)));
            public string Sent => Quantities(x => x.Quantity);
            public string Received => Quantities(x => x.ReceivedQuantity);
            /// <summary>
            /// Each line is clamped at zero before summing, so an over-received line (sent 4,
            /// received 6) adds 0 instead of offsetting another line's shortfall.
            /// </summary>
            public string Remaining => Quantities(x => Math.Max(0, x.Quantity - x.ReceivedQuantity));
            public string Date => TransferUi.Date(Document.CreatedUtc);
        }

        /// <summary>
        /// When autoRefresh is false only the timer stays off; the constructor and the Shown event
        /// still refresh once each.
        /// </summary>
        public TraspasosForm(
            ITransferWorkspace workspace,
            Func<IWin32Window, CloudReply> verifyOwner = null,
            bool autoRefresh = true)
        {
            this.workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
            this.verifyOwner = verifyOwner;
            TransferUi.Setup(this, "Traspasos entre sucursales", 1160, 760);
            Name = "TraspasosEntreSucursales";

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(20)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The tab row takes all remaining height; the header, toolbar and status rows size to
            // their content.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);

            var header = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false
            };
            header.Controls.Add(TransferUi.Copy("Traspasos entre sucursales", 20, true));
            header.Controls.Add(TransferUi.Copy(
                "Despacha mercancía y confirma lo que recibiste físicamente. Tus ventas locales siguen disponibles.",
                10, false));
            summary.Name = "EstadoSucursalTraspasos";
            header.Controls.Add(summary);
            alerts.Name = "AlertasTraspasos";
            alerts.ForeColor = Color.FromArgb(130, 82, 12);
            header.Controls.Add(alerts);
            layout.Controls.Add(header, 0, 0);

            var actions = TransferUi.Row();
            send = TransferUi.Action("Nuevo envío", "NuevoTraspaso",
                () => Run(NewAsync), 160);
            receive = TransferUi.Action("Recibir selección", "RecibirTraspaso",
                Receive, 160);
            details = TransferUi.Action("Ver detalle", "DetalleTraspaso", Detail, 130);
            sync = TransferUi.Action("Sincronizar ahora", "SincronizarTraspasos",
                () => Run(workspace.SyncAsync), 170);
            enable = TransferUi.Action("Autorizar con el dueño", "AutorizarTraspasos",
                () => Run(EnableAsync), 215);
            dispatchDraft = TransferUi.Action(
                "Despachar borrador", "DespacharBorradorTraspaso",
                () => Run(DispatchDraftAsync), 190);
            cancelDraft = TransferUi.Action(
                "Cancelar borrador", "CancelarBorradorTraspaso",
                () => Run(CancelDraftAsync), 180);
            refresh = TransferUi.Action("Actualizar lista local", "ActualizarListaTraspasos",
                RefreshLocal, 185);
            returnGoods = TransferUi.Action(
                "Devolver mercancía", "DevolverTraspaso",
                () => Run(ReturnAsync), 200);
            branches = TransferUi.Action("Mis sucursales", "AbrirMisSucursales", () =>
            {
                // The click does nothing unless the workspace implements ITransferBranchWorkspace;
                // SetActions also keeps the button disabled in that case.
                if (workspace is ITransferBranchWorkspace branchWorkspace)
                    using (var form = new MisSucursalesForm(branchWorkspace, null, false, true))
                        form.ShowDialog(this);
            }, 165);
            actions.Controls.AddRange(new Control[]
            {
                branches, returnGoods, send, receive, details, refresh, sync, enable,
                dispatchDraft, cancelDraft
            });
            layout.Controls.Add(actions, 0, 1);

            // All three grids get the same nine columns; State is 150 wide and the rest 100.
            foreach (var kinds in new[]
            {
                new { Title = "Entrantes", Grid = incoming },
                new { Title = "Salientes", Grid = outgoing },
                new { Title = "Historial", Grid = history }
            })
            {
                var page = new TabPage(kinds.Title);
                page.Controls.Add(kinds.Grid);
                tabs.TabPages.Add(page);
                foreach (var c in new[]
                {
                    new[] { "Folio", "Folio" }, new[] { "Type", "Tipo" }, new[] { "From", "Origen" },
                    new[] { "To", "Destino" }, new[] { "State", "Estado" }, new[] { "Sent", "Enviado" },
                    new[] { "Received", "Recibido" }, new[] { "Remaining", "Pendiente físico" },
                    new[] { "Date", "Fecha" }
                })
                    TransferUi.Column(kinds.Grid, c[0], c[1], c[0] == "State" ? 150 : 100);
                // Several buttons depend on the selected document and the active tab, so any
                // selection or tab change re-evaluates them.
                kinds.Grid.SelectionChanged += (_, __) => SetActions();
                // RowIndex is -1 for header double-clicks, which are ignored.
                kinds.Grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Detail(); };
            }
            tabs.SelectedIndexChanged += (_, __) => SetActions();
            layout.Controls.Add(tabs, 0, 2);

            message.Name = "EstadoSincronizacionTraspasos";
            message.AccessibleName = "Estado de sincronización de traspasos";
            message.Margin = new Padding(0, 12, 0, 0);
            layout.Controls.Add(message, 0, 3);

            timer.Tick += (_, __) => { if (!busy) RefreshLocal(); };
            if (autoRefresh) timer.Start();
            FormClosed += (_, __) => timer.Dispose();
            // Closing is refused while an action runs, and the user sees a waiting message
            // instead.
            FormClosing += (_, e) =>
            {
                if (busy)
                {
                    e.Cancel = true;
                    message.Text = "Espera a que termine la operación en curso.";
                }
            };

            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Caps the toolbar, header and labels at the layout width minus its padding, with a
            // floor of 260; a client width of 1000 with 20 padding per side gives 960, and a width
            // of 250 gives 210, which is raised to 260. A height of 0 in MaximumSize leaves height
            // unlimited, so the labels wrap within the width.
            Action fitToolbar = () =>
            {
                const int minimumToolbarWidth = 260;
                int available = Math.Max(minimumToolbarWidth,
                    layout.ClientSize.Width - layout.Padding.Horizontal);
                actions.MaximumSize = new Size(available, 0);
                actions.Width = available;
                actions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                header.MaximumSize = new Size(available, 0);
                header.Width = available;
                foreach (var label in header.Controls.OfType<Label>())
                    label.MaximumSize = new Size(available, 0);
                summary.MaximumSize = message.MaximumSize =
                    alerts.MaximumSize = new Size(available, 0);
            };
            layout.ClientSizeChanged += (_, __) => fitToolbar();
            Shown += (_, __) => fitToolbar();
            // Applied now, on Shown and on every resize, because the layout's size before showing
            // can differ from the final one.
            fitToolbar();
            Shown += (_, __) => RefreshLocal();
            RefreshLocal();
        }

        public void RefreshLocal()
        {
            // Guards timer ticks or Run completions that arrive after the form is disposed.
            if (IsDisposed) return;
            try
            {
                state = workspace.State();
                bool canView = workspace.Can("traspasos.ver");
                // The first matching condition wins: not the primary machine, no view permission,
                // not linked, and otherwise business, branch and pending-operation count, with
                // placeholders for a missing context.
                summary.Text = !state.IsPrimary
                    ? "Disponible en la computadora principal de esta sucursal. Esta terminal puede seguir vendiendo."
                    : !canView ? "Inicia sesión con una cuenta autorizada para consultar traspasos."
                    : !state.Linked
                    ? "Historial local de esta sucursal. Para enviar o recibir, inicia sesión en Ajustes > Respaldos > Cuenta y nube."
                    : (state.Context?.BusinessName ?? "Tu negocio") + " · " +
                      (state.Context?.BranchName ?? "Esta sucursal") + " · " + state.Pending +
                      " operaciones pendientes";

                // Documents are loaded only on the primary machine with view permission; otherwise
                // an empty list flows through the rest.
                var docs = state.IsPrimary && canView ? workspace.List()
                    : new List<TransferDocument>();
                string own = state.Context?.BranchId;
                string business = state.Context?.BusinessId;
                // If the context lacks a branch or business id, nothing is shown. Otherwise only
                // that business's documents with the own branch as origin or destination are kept,
                // so a document from and to the own branch would appear in both tabs.
                docs = string.IsNullOrEmpty(own) || string.IsNullOrEmpty(business)
                    ? new List<TransferDocument>()
                    : docs.Where(x => x.BusinessId == business && (x.FromBranchId == own || x.ToBranchId == own)).ToList();
                Bind(incoming, docs.Where(x => x.ToBranchId == own));
                Bind(outgoing, docs.Where(x => x.FromBranchId == own));
                Bind(history, docs);

                // Red when either BlockedReason or LastError is set, matching the two error texts
                // below.
                message.ForeColor = string.IsNullOrEmpty(state.BlockedReason) &&
                    string.IsNullOrEmpty(state.LastError) ? UiTheme.Texto : UiTheme.Peligro;
                // Same precedence as the summary, then blocked, last error and disabled, before
                // the last-sync text.
                message.Text = !state.IsPrimary
                    ? "Abre esta pantalla en la computadora principal de tu sucursal."
                    : !canView ? "Tu usuario necesita permiso para consultar el historial de traspasos."
                    : !state.Linked
                    ? "Puedes consultar los documentos guardados en esta computadora. Conecta la cuenta compartida del dueño para sincronizar; no se han enviado ni recibido movimientos nuevos."
                    : !string.IsNullOrEmpty(state.BlockedReason) ? "Requiere revisión: " + state.BlockedReason
                    : !string.IsNullOrEmpty(state.LastError) ? "Sin confirmación de sincronización: " + state.LastError
                    : !state.Enabled ? "Los traspasos están desactivados. La cuenta de respaldos se conserva; el dueño debe autorizarlos para esta sucursal."
                    : "Última comunicación confirmada: " + TransferUi.Date(state.LastSyncUtc) +
                      ". Las operaciones pendientes no confirman una entrega física.";
                // Alerts come from the already filtered documents and the current UTC time with
                // the state's AlertHours; the count reflects every alert, but only the first three
                // messages are shown.
                var alertList = RenveRen.Services.TransferAlerts.Build(
                    docs, business, own, DateTimeOffset.UtcNow, state.AlertHours);
                alerts.Text = alertList.Count == 0 ? "Sin avisos pendientes en los documentos locales."
                    : alertList.Count + " avisos · " + string.Join(" · ",
                        alertList.Take(3).Select(x => x.Message));
                SetActions();
            }
            catch (Exception ex)
            {
                // Clearing state disables every button on the next SetActions; the grids are not
                // cleared here.
                state = null;
                message.ForeColor = UiTheme.Peligro;
                message.Text = ex.Message;
                SetActions();
            }
        }

        /// <summary>
        /// Remembers the current row's document id, rebinds fresh Item wrappers, and moves the
        /// current cell back to the row with the same id. If that document is gone, the grid keeps
        /// its default selection.
        /// </summary>
        static void Bind(DataGridView grid, IEnumerable<TransferDocument> docs)
        {
            string selected = (grid.CurrentRow?.DataBoundItem as Item)?.Document.Id;
            grid.DataSource = docs.Select(x => new Item(x)).ToList();
            if (selected != null)
                foreach (DataGridViewRow row in grid.Rows)
                    if (((Item)row.DataBoundItem).Document.Id == selected)
                    { grid.CurrentCell = row.Cells[0]; break; }
        }

        void SetActions()
        {
            if (state == null)
            {
                foreach (var b in new[] { send, receive, sync, enable, details, dispatchDraft,
                    cancelDraft, refresh, branches, returnGoods }) b.Enabled = false;
                return;
            }
            // Shared gate for the write actions: primary machine, linked account, no action
            // running and no blocked reason.
            bool ready = state.IsPrimary && state.Linked && !busy &&
                         string.IsNullOrEmpty(state.BlockedReason);
            send.Enabled = ready && state.Enabled && workspace.Can("traspasos.enviar");
            // Receiving is offered only on the incoming tab (index 0) and only when a line of the
            // selected document has a positive TransferUi.Available value.
            receive.Enabled = ready && state.Enabled && workspace.Can("traspasos.recibir") && tabs.SelectedIndex == 0 &&
                              Selected()?.Lines.Any(x => TransferUi.Available(x) > 0) == true;
            sync.Enabled = ready && state.Enabled && workspace.Can("traspasos.ver");
            // Unlike the write actions, this does not require a linked account or an enabled
            // state.
            branches.Enabled = state.IsPrimary && !busy && workspace is ITransferBranchWorkspace
                && workspace.Can("traspasos.ver");
            // A return needs a document received at the own branch, which is not itself a return
            // and has at least one line with received quantity above zero, plus both the return
            // and send permissions.
            returnGoods.Enabled = ready && state.Enabled &&
                workspace is ITransferReturnWorkspace &&
                workspace.Can("traspasos.devolver") && workspace.Can("traspasos.enviar") &&
                Selected()?.ToBranchId == state.Context?.BranchId &&
                string.IsNullOrEmpty(Selected()?.ReturnOfTransferId) &&
                Selected()?.Lines.Any(x => x.ReceivedQuantity > 0) == true;
            // Draft dispatch and cancel apply only on the outgoing tab (index 1) with a document
            // whose status is "draft".
            bool draft = Selected()?.Status == "draft" && tabs.SelectedIndex == 1;
            dispatchDraft.Enabled = cancelDraft.Enabled =
                ready && state.Enabled && workspace.Can("traspasos.enviar") && draft;
            // Offered only while transfers are not yet enabled and an owner-verification callback
            // was supplied.
            enable.Enabled = ready && !state.Enabled && workspace.Can("traspasos.configurar") &&
                verifyOwner != null;
            enable.Text = state.Enabled ? "Autorizado en esta sucursal" : "Autorizar con el dueño";
            // Viewing detail and refreshing need no link, so the local history stays browsable.
            details.Enabled = state.IsPrimary && workspace.Can("traspasos.ver") && !busy && Selected() != null;
            refresh.Enabled = state.IsPrimary && workspace.Can("traspasos.ver") && !busy;
        }

        /// <summary>
        /// A call made while busy returns at once, so repeated clicks are ignored. On failure it
        /// refreshes first and then writes the exception text, so the refresh's own status text
        /// does not hide the error.
        /// </summary>
        async Task Run(Func<Task> action)
        {
            if (busy) return;
            busy = true;
            SetActions();
            UseWaitCursor = true;
            // RefreshLocal runs while busy is still true; the finally block clears busy and calls
            // SetActions again to re-enable the buttons.
            try { await action(); RefreshLocal(); }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    RefreshLocal();
                    message.ForeColor = UiTheme.Peligro;
                    message.Text = ex.Message;
                }
            }
            finally { busy = false; if (!IsDisposed) { UseWaitCursor = false; SetActions(); } }
        }

        /// <summary>
        /// A null reply from the callback means nothing was verified, and the method returns
        /// without enabling. The reply's Token is cleared in finally whether enabling succeeds or
        /// throws.
        /// </summary>
        async Task EnableAsync()
        {
            if (!workspace.Can("traspasos.configurar"))
                throw new InvalidOperationException("Tu usuario no puede autorizar traspasos.");
            var owner = verifyOwner?.Invoke(this);
            if (owner == null) return;
            try { await workspace.EnableAsync(owner); }
            finally { owner.Token = null; }
        }

        async Task NewAsync()
        {
            var peers = await workspace.PeersAsync();
            // The state is reloaded after the peer fetch so the business and branch filter uses
            // the current context.
            state = workspace.State();
            var targets = peers.Where(x => x.Enabled && x.BusinessId == state.Context?.BusinessId &&
                x.BranchId != state.Context?.BranchId).ToList();
            // The exception reaches Run, which shows its message in the status label.
            if (targets.Count == 0)
                throw new InvalidOperationException("No hay otra sucursal autorizada del mismo negocio. El dueño debe habilitarla desde su computadora principal.");
            using (var form = new TransferDispatchForm(workspace, targets, null))
                if (form.ShowDialog(this) == DialogResult.OK) RefreshLocal();
        }

        async Task DispatchDraftAsync()
        {
            var doc = Selected();
            // Re-checks the draft status at run time, since the selection may have changed after
            // SetActions ran.
            if (doc == null || doc.Status != "draft") return;
            if (!TransferUi.Confirm(this, "Despachar " + TransferUi.Folio(doc.Id) +
                " a " + doc.ToBranchName + ". Se descontará el inventario local una sola vez. ¿Continuar?")) return;
            await workspace.DispatchDraftAsync(doc.Id);
        }

        async Task CancelDraftAsync()
        {
            var doc = Selected();
            if (doc == null || doc.Status != "draft" ||
                !TransferUi.Confirm(this, "Cancelar este borrador sin movimientos de inventario. ¿Continuar?")) return;
            // Workspaces that support returns cancel asynchronously; others use the synchronous
            // CancelDraft.
            if (workspace is ITransferReturnWorkspace returns)
                await returns.CancelDraftAsync(doc.Id);
            else workspace.CancelDraft(doc.Id);
        }

        async Task ReturnAsync()
        {
            var doc = Selected();
            if (!(doc != null && workspace is ITransferReturnWorkspace returns)) return;
            // Return options are fetched for the selected document before the form opens, and the
            // form receives the return-capable workspace.
            var options = await returns.ReturnOptionsAsync(doc.Id);
            using (var form = new TransferReturnForm(returns, options, null))
                if (form.ShowDialog(this) == DialogResult.OK) RefreshLocal();
        }

        TransferDocument Selected()
        {
            // Index 0 is incoming, 1 is outgoing, and any other index falls to history.
            var grid = tabs.SelectedIndex == 0 ? incoming : tabs.SelectedIndex == 1 ? outgoing : history;
            return (grid.CurrentRow?.DataBoundItem as Item)?.Document;
        }

        /// <summary>
        /// Goes through Run, so busy stays set while the modal dialog is open; the form shows a
        /// fresh workspace.Detail result rather than the list's copy.
        /// </summary>
        void Detail() => Run(() =>
        {
            var doc = Selected();
            if (doc == null) return Task.CompletedTask;
            using (var form = new TransferDetailForm(workspace.Detail(doc.Id))) form.ShowDialog(this);
            return Task.CompletedTask;
        });

        void Receive() => Run(() =>
        {
            // The permission is checked again here because the button state may be stale; the
            // throw surfaces through Run's error message.
            if (!workspace.Can("traspasos.recibir"))
                throw new InvalidOperationException("Tu usuario no puede recibir traspasos.");
            var doc = Selected();
            if (doc == null) return Task.CompletedTask;
            using (var form = new TransferReceiptForm(workspace, workspace.Detail(doc.Id), null))
                if (form.ShowDialog(this) == DialogResult.OK) RefreshLocal();
            return Task.CompletedTask;
        });
    }
}
