/*
 * Runs branch transfers from the primary computer, between the local TransferRepository and the
 * cloud through ITransferClient. Public operations first check the permission through User and
 * that the branch is enabled and unblocked through Ready. Most then take the single-slot gate and
 * call SyncCore before or after changing local data, so only one exchange with the cloud runs at a
 * time. Cloud replies go through repository.AcceptContext, and those that carry branch lists
 * replace peers. Failures inside the gated operations are copied into lastError, which Estado
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Transfers;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;
using RenveRen.Data.Repositories;
using RenveRen.Licensing;

namespace RenveRen.Services
{
    public sealed partial class TransferService
    {
        private readonly TransferRepository repository;
        private readonly ITransferClient client;
        /// <summary>
        /// Called on every use, so the current link context and device token are always read fresh.
        /// </summary>
        private readonly Func<TransferConnection> connection;
        /// <summary>
        /// When false, User and Node throw and TickAsync returns without doing anything.
        /// </summary>
        private readonly bool primary;
        private readonly AppSession session;
        /// <summary>
        /// SemaphoreSlim is not reentrant, so code already holding the gate calls SyncCore directly
        /// rather than another gated public method.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1,1);
        /// <summary>
        /// Replaced as a whole by UpdatePeers; callers get copies through ToList.
        /// </summary>
        private List<TransferPeer> peers=new List<TransferPeer>();
        /// <summary>
        /// lastError holds the message of the last failure caught in a gated operation; nextTick
        /// throttles TickAsync.
        /// </summary>
        private DateTime? lastSync; private string lastError; private DateTime nextTick=DateTime.MinValue;
        public TransferService(IDbConnectionFactory factory, ITransferClient client,
            Func<TransferConnection> connection, bool isPrimary, AppSession session)
        {
            repository=new TransferRepository(factory);
            this.client=client ?? throw new ArgumentNullException("client");
            this.connection=connection ?? throw new ArgumentNullException("connection");
            primary=isPrimary;
            this.session=session ?? throw new ArgumentNullException("session");
        }

        /// <summary>
        /// Built fresh on every read. Linked needs both a context and a non-empty token, and
        /// Pending is 0 when no local state exists. The live connection context is used when
        /// present; otherwise one is rebuilt from the stored state.
        /// </summary>
        public TransferStatus Estado
        {
            get
            {
                TransferLocalState state=repository.State(); TransferConnection node=connection();
                return new TransferStatus {
                    IsPrimary=primary,Linked=node?.Context!=null && !string.IsNullOrEmpty(node.DeviceToken),
                    Enabled=state?.Enabled == true,BlockedReason=state?.BlockedReason,
                    Pending=state==null ? 0 : repository.PendingOutbox().Count+repository.PendingReceipts().Count,
                    LastSyncUtc=lastSync,LastError=lastError,Context=node?.Context ?? (state==null ? null : new TransferContext {
                        AccountId=state.AccountId,BusinessId=state.BusinessId,BranchId=state.BranchId,DatabaseId=state.DatabaseId,
                        DeviceId=state.DeviceId,Generation=state.Generation,Epoch=state.Epoch,Enabled=state.Enabled}),
                    Peers=peers.ToList()};
            }
        }
        /// <summary>
        /// Three gates in order: this must be the primary, the session user must hold the
        /// permission, and repository.RequirePermission must also accept it. The user id is
        /// returned for auditing the action.
        /// </summary>
        private int User(string permission)
        {
            if(!primary) throw new InvalidOperationException("Abre Traspasos en la computadora principal. Las cajas de red pueden continuar vendiendo.");
            if(session.UsuarioActual == null || !session.TienePermiso(permission))
                throw new InvalidOperationException("Tu usuario no tiene permiso para esta acción de traspasos.");
            repository.RequirePermission(session.UsuarioActual.Id,permission); return session.UsuarioActual.Id;
        }
        /// <summary>
        /// Requires a linked context and token; Bind writes the context into the repository on
        /// every call, before later repository reads.
        /// </summary>
        private TransferConnection Node()
        {
            if(!primary) throw new InvalidOperationException("Los traspasos se administran en la computadora principal.");
            TransferConnection node=connection(); if(node?.Context==null || string.IsNullOrWhiteSpace(node.DeviceToken)) throw new InvalidOperationException("Vincula la cuenta de respaldos de esta principal antes de habilitar traspasos.");
            repository.Bind(node.Context); return node;
        }
        /// <summary>
        /// The stored BlockedReason, which CheckContext sets through repository.Block, is shown to
        /// the user as it stands.
        /// </summary>
        private void Ready()
        {
            TransferLocalState state=repository.State(); if(state?.Enabled != true) throw new InvalidOperationException("El dueño debe habilitar Traspasos para esta sucursal.");
            if(!string.IsNullOrEmpty(state.BlockedReason)) throw new InvalidOperationException(state.BlockedReason);
        }
        /// <summary>
        /// Reads only local data; no cloud call and no gate.
        /// </summary>
        public List<TransferDocument> Listar(){User("traspasos.ver");return repository.List();}
        public TransferDocument GetDetalle(string id){User("traspasos.ver");return repository.Detail(id);}
        /// <summary>
        /// The reply is accepted only if its context matches all four ids of this node and every
        /// peer is in the same business with a distinct BranchId. For example, two peers both "b1"
        /// give Distinct count 1 against 2, so it throws. This method neither takes the gate nor
        /// updates peers.
        /// </summary>
        public async Task<List<TransferPeer>> DirectorioSucursalesAsync()
        {
            User("traspasos.ver"); TransferConnection node=Node();
            TransferReply reply=await client.RequestAsync("directory",node.DeviceToken,null).ConfigureAwait(false);
            if(reply.Context == null || reply.Context.AccountId!=node.Context.AccountId
                || reply.Context.BusinessId!=node.Context.BusinessId || reply.Context.BranchId!=node.Context.BranchId
                || reply.Context.DatabaseId!=node.Context.DatabaseId || reply.Peers==null
                || reply.Peers.Any(x=>x.BusinessId!=node.Context.BusinessId)
                || reply.Peers.Select(x=>x.BranchId).Distinct().Count()!=reply.Peers.Count)
                throw new InvalidOperationException("La lista de sucursales no corresponde al negocio de esta principal.");
            return reply.Peers;
        }
        /// <summary>
        /// The permission is checked at once and the same check is passed on to be rerun inside the
        /// core.
        /// </summary>
        public Task HabilitarAsync(CloudReply owner){User("traspasos.configurar");return HabilitarCoreAsync(owner,()=>User("traspasos.configurar"));}
        public Task HabilitarDesdeCuentaAsync(CloudReply owner,AccountServicesAuthorization authority)
        {
            if(authority==null) throw new ArgumentNullException("authority");
            // The account authority is checked up front and then reused as the repeated
            // authorization step.
            authority.RequireTransfers();return HabilitarCoreAsync(owner,authority.RequireTransfers);
        }
        public Task SetEnabledAsync(CloudReply owner,bool enabled)
        {
            User("traspasos.configurar");
            // Pausing is refused while movements are pending; the core repeats this check under
            // the gate.
            if(!enabled && Estado.Pending>0) throw new InvalidOperationException("Termina de sincronizar los movimientos pendientes antes de pausar traspasos. Su historial se conserva.");
            return HabilitarCoreAsync(owner,()=>User("traspasos.configurar"),enabled);
        }

        /// <summary>
        /// authorize runs before the request, after the cloud replies and after the sync. A
        /// permission withdrawn during these awaits stops the later local steps; if the second
        /// check fails, the reply is never applied locally.
        /// </summary>
        private async Task HabilitarCoreAsync(CloudReply owner,Action authorize,bool enabled=true)
        {
            authorize();
            if(owner==null || string.IsNullOrWhiteSpace(owner.Token)) throw new InvalidOperationException("Confirma la cuenta del dueño con contraseña y código.");
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Node runs under the gate so the context is bound before the state is read.
                TransferConnection node=Node(); TransferLocalState state=repository.State();
                if(!enabled && (repository.PendingOutbox().Count+repository.PendingReceipts().Count)>0) throw new InvalidOperationException("Hay movimientos pendientes. Sincroniza antes de pausar traspasos.");
                if(owner.AccountId!=state.AccountId) throw new InvalidOperationException("La cuenta del dueño no corresponde a la sucursal vinculada.");
                // Branch, database and epoch come from the stored state, but Generation comes from
                // the live connection context.
                TransferReply reply=await client.RequestAsync("enable",owner.Token,new TransferGrantRequest
                    {BranchId=state.BranchId,DatabaseId=state.DatabaseId,Generation=node.Context.Generation,Epoch=state.Epoch,Enabled=enabled},state.Epoch).ConfigureAwait(false);
                authorize();
                repository.AcceptContext(reply); UpdatePeers(reply);
                // Only enabling syncs at once; pausing just applies the reply.
                if(enabled) await SyncCore().ConfigureAwait(false);
                authorize();
            }
            catch(Exception exception){lastError=exception.Message;throw;}
            finally{gate.Release();}
        }
        public async Task<List<TransferPeer>> ListarSucursalesAsync()
        {
            // SincronizarAsync takes and releases the gate; the copy returned is the peer list as
            // that sync left it.
            User("traspasos.ver");await SincronizarAsync().ConfigureAwait(false);return peers.ToList();
        }
        public TransferDocument GuardarBorrador(string destination,IList<TransferSendItem> lines,string note,string operationId=null)
        {
            int user=User("traspasos.enviar");Ready();TransferConnection node=Node();
            // Without an operationId a new GUID in "N" form is used (32 hex digits, no hyphens).
            // The destination name comes from the cached peers and is null if the branch is not in
            // them.
            return repository.SaveDraft(operationId ?? Guid.NewGuid().ToString("N"),destination,lines,note,user,null,node.Context.BranchName,peers.FirstOrDefault(x=>x.BranchId==destination)?.Name);
        }
        public void CancelarBorrador(string id){int user=User("traspasos.enviar");Ready();repository.CancelDraft(id,user);}
        public async Task<TransferDocument> DespacharAsync(string destination,IList<TransferSendItem> lines,string note,string operationId=null)
        {
            // The draft is saved before the gate is taken; the dispatch then works from its id.
            TransferDocument draft=GuardarBorrador(destination,lines,note,operationId);
            return await DespacharBorradorAsync(draft.Id).ConfigureAwait(false);
        }

        public async Task<TransferDocument> DespacharBorradorAsync(string id)
        {
            int user=User("traspasos.enviar");Ready();await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Syncing first makes sure peers and state are current before the destination
                // check.
                await SyncCore().ConfigureAwait(false);
                TransferDocument draft=repository.Detail(id) ?? throw new InvalidOperationException("No se encontró el borrador.");
                if(!peers.Any(x=>x.Enabled && x.BranchId==draft.ToBranchId)) throw new InvalidOperationException("La sucursal de destino no está habilitada en este mismo negocio.");
                TransferReturnRequest returnRequest=repository.ReturnRequest(id);
                // A return draft must get the cloud's confirmation of its reservation before any
                // stock leaves. The Status check means a draft no longer in "draft" skips the
                // reservation.
                if(returnRequest != null && draft.Status=="draft")
                {
                    User("traspasos.devolver");
                    TransferReply reserva=await client.RequestAsync("returns/reserve",Node().DeviceToken,returnRequest,returnRequest.Epoch).ConfigureAwait(false);
                    // Both the code and the echoed id must match; otherwise nothing is dispatched
                    // locally.
                    if(reserva.Code!="return_reserved" || reserva.ReturnId!=id) throw new InvalidOperationException("La nube no confirmó este folio de devolución. No se descontó mercancía.");
                    repository.AcceptContext(reserva);
                    repository.MarkReturnReservation(id,false);
                }
                repository.Dispatch(id,user);
                // Once the local Dispatch has run, a failed sync does not throw: the message
                // states that outgoing stock was recorded once and sending is left pending.
                try { await SyncCore().ConfigureAwait(false); }
                catch(Exception nonBlocking) { lastError="El inventario de salida quedó registrado una sola vez. Envío pendiente de sincronizar: "+nonBlocking.Message; }
                return repository.Detail(id);
            }
            catch(Exception exception){lastError=exception.Message;throw;}
            finally{gate.Release();}
        }
        public async Task RecibirAsync(string id,IList<TransferReceiveItem> lines,string note,string operationId=null)
        {
            int user=User("traspasos.recibir"); Ready(); await gate.WaitAsync().ConfigureAwait(false);
            // The sync before PrepareReceipt brings in the latest documents; the one after sends
            // the receipt.
            try{await SyncCore().ConfigureAwait(false);
                repository.PrepareReceipt(operationId ?? Guid.NewGuid().ToString("N"),id,lines,note,user);
                await SyncCore().ConfigureAwait(false);}
            catch(Exception exception){lastError=exception.Message;throw;} finally{gate.Release();}
        }

        public async Task SincronizarAsync()
        {
            User("traspasos.ver"); Ready(); await gate.WaitAsync().ConfigureAwait(false);
            try { await SyncCore().ConfigureAwait(false); } catch(Exception exception){lastError=exception.Message;throw;} finally{gate.Release();}
        }

        public async Task TickAsync()
        {
            // Silent background step: it returns without syncing on a secondary, before nextTick,
            // or when transfers are not enabled.
            if(!primary || DateTime.UtcNow<nextTick || repository.State()?.Enabled != true) return;
            // Set before trying the gate, so a busy gate still waits the full 30 seconds; a tick
            // at 10:00:00 allows the next at 10:00:30.
            nextTick=DateTime.UtcNow.AddSeconds(30);
            // WaitAsync(0) returns false at once when another operation holds the gate.
            if(!await gate.WaitAsync(0).ConfigureAwait(false)) return;
            // A blocked branch skips syncing; errors are recorded but never thrown.
            try { if(string.IsNullOrEmpty(repository.State().BlockedReason)) await SyncCore().ConfigureAwait(false); } catch(Exception exception) { lastError=exception.Message; } finally { gate.Release(); }
        }

        public async Task<TransferReply> OpcionesDevolucionAsync(string id)
        {
            User("traspasos.devolver"); Ready(); await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await SyncCore().ConfigureAwait(false);
                TransferConnection node=Node();
                TransferReply reply=await client.RequestAsync("returns/options/"+id,node.DeviceToken,null,repository.State().Epoch).ConfigureAwait(false);
                repository.AcceptContext(reply);
                // The original must be the requested id, be addressed to this branch, not be a
                // return itself, and come with a Returnable list. Unlike the other gated methods,
                // this one does not set lastError.
                if(reply.Transfer?.Id!=id || reply.Transfer.ToBranchId!=node.Context.BranchId
                    || !string.IsNullOrEmpty(reply.Transfer.ReturnOfTransferId) || reply.Returnable == null)
                    throw new InvalidOperationException("No se confirmó el envío original que deseas devolver.");
                repository.CacheDocument(reply.Transfer);
                return reply;
            }
            finally { gate.Release(); }
        }
        public async Task<TransferDocument> DevolverAsync(string id,IList<TransferReturnLine> lines,string reason,string operationId)
        {
            // A return needs both the return and the send permission.
            int user=User("traspasos.devolver"); User("traspasos.enviar"); Ready();
            if(string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("Escribe el motivo de la devolución.");
            // An operationId already in the local list is taken as a retry: the draft is saved
            // again and dispatched without fetching the options.
            if(repository.List().Any(x => x.Id == operationId))
            {
                TransferDocument existing=repository.SaveReturnDraft(id,lines,reason,user,operationId);
                return await DespacharBorradorAsync(existing.Id).ConfigureAwait(false);
            }
            // This call takes and releases the gate before DespacharBorradorAsync takes it again,
            // so the two are never nested.
            TransferReply original=await OpcionesDevolucionAsync(id).ConfigureAwait(false);
            // Each line must match a returnable entry by line number, product and unit, with
            // quantity above 0 and at most Available. With Available 5, both 5 and 4.5 pass, while
            // 0 and 5.5 throw; null lines also throw.
            if(lines == null || lines.Any(line => !original.Returnable.Any(x => x.OriginalLineNumber==line.OriginalLineNumber
                && x.ProductId==line.ProductId && x.Unit==line.Unit && line.Quantity>0m && line.Quantity<=x.Available)))
                throw new InvalidOperationException("Actualiza las cantidades disponibles para devolver.");
            TransferDocument saved=repository.SaveReturnDraft(id,lines,reason,user,operationId);
            return await DespacharBorradorAsync(saved.Id).ConfigureAwait(false);
        }
        public async Task CancelarBorradorAsync(string id)
        {
            int user=User("traspasos.enviar"); Ready(); await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                TransferReturnRequest reserved=repository.ReturnRequest(id);
                // If a return reservation exists, the cloud must confirm its cancellation first;
                // otherwise the exception leaves the draft in place.
                if(reserved != null)
                {
                    User("traspasos.devolver");
                    TransferConnection node=Node();
                    TransferReply reply=await client.RequestAsync("returns/cancel",node.DeviceToken,reserved,reserved.Epoch).ConfigureAwait(false);
                    if(reply.Code!="return_cancelled" || reply.ReturnId!=id) throw new InvalidOperationException("La cancelación no quedó confirmada; conserva el borrador.");
                    // The reservation's cancellation is recorded locally before the local draft is
                    // cancelled.
                    repository.AcceptContext(reply); repository.MarkReturnReservation(id,true);
                }
                repository.CancelDraft(id,user);
            }
            finally { gate.Release(); }
        }
        private void UpdatePeers(TransferReply reply)
        {
            TransferLocalState state=repository.State();
            // Only peers of the same business are kept, never this branch itself; null Peers gives
            // an empty list.
            peers=(reply.Peers ?? new List<TransferPeer>()).Where(p=>p.BusinessId==state.BusinessId && p.BranchId!=state.BranchId).ToList();
        }
        /// <summary>
        /// A 409 "reconciliation_required" blocks the local state with the server's message and is
        /// rethrown. After that, Ready rejects user actions with that message and TickAsync stops
        /// syncing.
        /// </summary>
        private async Task<TransferReply> CheckContext(TransferConnection node,string route)
        {
            TransferContextRequest request=repository.ContextRequest();
            try {
                TransferReply reply=await client.RequestAsync(route,node.DeviceToken,request,request.Epoch).ConfigureAwait(false);
                repository.AcceptContext(reply); UpdatePeers(reply); return reply;
            }
            catch(TransferRequestException exception) when(exception.StatusCode==409 && exception.Code=="reconciliation_required")
            { repository.Block(exception.Message); throw; }
        }

        private async Task FlushOutbox(TransferConnection node)
        {
            // Each pending entry is pushed in turn; an exception stops the loop and leaves the
            // current entry and those after it pending.
            foreach(TransferOutboxEntry pending in repository.PendingOutbox())
            {
                // A dispatch entry first sends its stored request; every entry, dispatch or not,
                // is then acknowledged.
                if(pending.OperationType=="dispatch")
                {
                    TransferDispatchRequest request=TransferRepository.Decode<TransferDispatchRequest>(pending.Payload,pending.PayloadHash);
                    TransferReply dispatch=await client.RequestAsync("dispatch",node.DeviceToken,request,request.Epoch).ConfigureAwait(false);
                    repository.AcceptContext(dispatch);
                    repository.CacheDocument(dispatch.Transfer);
                }
                // The state is read again for each entry because AcceptContext may have changed
                // it.
                TransferLocalState state=repository.State();
                TransferReply ack=await client.RequestAsync("operations/ack",node.DeviceToken,new TransferAckRequest {
                    OperationId=pending.OperationId,Epoch=state.Epoch,AppliedSequence=pending.LocalSequence,
                    CurrentLocalSequence=state.LocalStockSequence},state.Epoch).ConfigureAwait(false);
                repository.AcceptContext(ack);
                // The ack must echo the same operation id and local sequence with state "applied";
                // anything else throws without marking the entry done.
                if(ack.Operation?.Id!=pending.OperationId || ack.Operation.AppliedSequence!=pending.LocalSequence
                    || ack.Operation.State!="applied") throw new InvalidOperationException("La nube no confirmó el movimiento local. Se conserva pendiente sin repetirlo.");
                // The server checkpoint from the ack is stored with the acknowledgement.
                repository.Acknowledge(pending.OperationId,pending.LocalSequence,ack.Context.ServerCheckpoint);
                repository.CacheDocument(ack.Transfer);
            }
        }
    }
}
