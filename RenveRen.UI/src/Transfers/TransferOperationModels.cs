/*
 * Adapts the application's shared services to the transfer workspace interfaces used by the
 * transfer screens. Most members pass straight through to the transfer, product, session or config
 * services. The adapter's own logic covers three things: it turns service state into a
 * TransferWorkspaceState snapshot, it converts UI selections into the service's item types, and it
 * reads and writes the alert-hours setting. That setting is clamped to 1–168 when read and checked
 * against the same range when written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Transfers;
using RenveRen.App;
using RenveRen.Core.Models;
using RenveRen.Services;

namespace RenveRen.UI.Transfers
{
    /// <summary>
    /// Plain snapshot filled by State() on each call; AlertHours defaults to 24 and LastSyncUtc
    /// holds round-trip ("o") UTC text or null.
    /// </summary>
    public sealed class TransferWorkspaceState
    {
        public int AlertHours { get; set; } = 24;
        public bool IsPrimary { get; set; } public bool Linked { get; set; } public bool Enabled { get; set; }
        public string BlockedReason { get; set; } public string LastError { get; set; } public string LastSyncUtc { get; set; }
        public int Pending { get; set; } public TransferContext Context { get; set; }
    }
    public sealed class TransferSendSelection { public int ProductId { get; set; } public decimal Quantity { get; set; } }
    /// <summary>
    /// LineNumber ties the received quantity to a specific document line, so two lines with the
    /// same product stay distinct.
    /// </summary>
    public sealed class TransferReceiveSelection
    {
        public int LineNumber { get; set; } public int ProductId { get; set; } public decimal Quantity { get; set; }
    }
    public sealed class TransferWorkspaceAdapter : ITransferBranchWorkspace, ITransferWorkspace, ITransferReturnWorkspace
    {
        private readonly AppServices services;
        public TransferWorkspaceAdapter(AppServices services)
        {
            this.services = services ?? throw new ArgumentNullException(nameof(services));
        }
        /// <summary>
        /// The config value is parsed on every call; non-numeric or out-of-range text such as "0"
        /// or "200" silently becomes 24 instead of failing. LastSyncUtc is converted to UTC before
        /// formatting and stays null when the service has no sync time.
        /// </summary>
        public TransferWorkspaceState State()
        {
            var s = services.Traspasos.Estado;
            if (!int.TryParse(services.Config.Get("traspasos.alerta-horas", "24"), out int hours) ||
                hours < 1 || hours > 168) hours = 24;
            return new TransferWorkspaceState
            {
                AlertHours = hours, IsPrimary = s.IsPrimary, Linked = s.Linked,
                Enabled = s.Enabled, BlockedReason = s.BlockedReason, LastError = s.LastError,
                LastSyncUtc = s.LastSyncUtc?.ToUniversalTime().ToString("o"), Pending = s.Pending,
                Context = s.Context
            };
        }
        public bool Can(string permission) { return services.Session.TienePermiso(permission); }
        public List<TransferDocument> List() { return services.Traspasos.Listar(); }
        public TransferDocument Detail(string id) { return services.Traspasos.GetDetalle(id); }
        /// <summary>
        /// Product search results are capped at 200 by the limit passed to the service.
        /// </summary>
        public List<Producto> Products(string search) { return services.Productos.Buscar(search, 200); }
        public Task<List<TransferPeer>> PeersAsync() { return services.Traspasos.ListarSucursalesAsync(); }
        public Task EnableAsync(CloudReply owner) { return services.Traspasos.HabilitarAsync(owner); }
        public Task SyncAsync() { return services.Traspasos.SincronizarAsync(); }
        public Task<List<TransferPeer>> DirectoryAsync() { return services.Traspasos.DirectorioSucursalesAsync(); }
        /// <summary>
        /// The permission is checked before the range, so a user without permission gets the
        /// permission error even for an invalid value. The value is saved with invariant culture so
        /// State()'s int.TryParse reads it back unchanged, and the config is reloaded right after
        /// saving.
        /// </summary>
        public void SetAlertHours(int hours)
        {
            if (!Can("configuracion.editar"))
                throw new InvalidOperationException("Tu usuario no puede cambiar los avisos.");
            if (hours < 1 || hours > 168) throw new ArgumentException("Elige de 1 a 168 horas.");
            services.Config.Guardar("traspasos.alerta-horas", hours.ToString(System.Globalization.CultureInfo.InvariantCulture));
            services.Config.Recargar();
        }
        public Task<TransferReply> ReturnOptionsAsync(string id) { return services.Traspasos.OpcionesDevolucionAsync(id); }
        public Task<TransferDocument> ReturnAsync(string id, List<TransferReturnLine> lines, string reason, string operationId)
        {
            return services.Traspasos.DevolverAsync(id, lines, reason, operationId);
        }
        public Task CancelDraftAsync(string id) { return services.Traspasos.CancelarBorradorAsync(id); }
        /// <summary>
        /// A null list throws ArgumentNullException from LINQ's Select; each selection maps
        /// one-to-one, with no merging of duplicate products.
        /// </summary>
        private static List<TransferSendItem> ToSendItems(List<TransferSendSelection> lines)
        {
            return lines.Select(x => new TransferSendItem { ProductId = x.ProductId, Quantity = x.Quantity }).ToList();
        }
        /// <summary>
        /// The note and operationId pass through unchanged; the lines are only reshaped here, not
        /// validated.
        /// </summary>
        public Task<TransferDocument> DispatchAsync(string branch, List<TransferSendSelection> lines, string note, string operationId)
        {
            return services.Traspasos.DespacharAsync(branch, ToSendItems(lines), note, operationId);
        }
        public TransferDocument SaveDraft(string branch, List<TransferSendSelection> lines, string note, string operationId)
        {
            return services.Traspasos.GuardarBorrador(branch, ToSendItems(lines), note, operationId);
        }
        public async Task DispatchDraftAsync(string id) { await services.Traspasos.DespacharBorradorAsync(id); }
        public void CancelDraft(string id) { services.Traspasos.CancelarBorrador(id); }
        /// <summary>
        /// Receipt lines keep LineNumber along with ProductId and Quantity, so the service can
        /// match each quantity to the original document line.
        /// </summary>
        public Task ReceiveAsync(string id, List<TransferReceiveSelection> lines, string note, string operationId)
        {
            var payload = lines.Select(x => new TransferReceiveItem { LineNumber = x.LineNumber, ProductId = x.ProductId, Quantity = x.Quantity }).ToList();
            return services.Traspasos.RecibirAsync(id, payload, note, operationId);
        }
    }
}
