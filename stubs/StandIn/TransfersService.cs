// Stand-in for the program's branch transfer service (tiendita-local-traspasos). Branches, devices and tokens come from
// the cloud store (CloudStore); documents of one business share one change sequence.
using Dalrarel.Access.Transfers;

namespace StandIn;

public static class TransfersService
{
    const string Reconcile = "reconciliation_required";

    public static void Map(WebApplication app)
    {
        const string root = "/{service:regex(-traspasos$)}/api/v1/";
        void On(string method, string route, Func<HttpContext, Task<IResult>> handler) =>
            app.MapMethods(root + route, new[] { method }, CloudHttp.Handle(handler, f => CloudHttp.Json(new TransferReply { Code = f.Code ?? "error", Message = f.Message, ServerUtc = CloudStore.Iso }, f.Status)));
        On("GET", "directory", c => Locked(s => { var b = Caller(s, c); return Reply(new TransferReply { Code = "directory", Context = Context(s, b), Peers = Peers(s, b) }); }));
        On("POST", "enable", async c => { var r = await CloudHttp.Read<TransferGrantRequest>(c); return await Locked(s => Enable(s, c, r)); });
        On("POST", "context", async c => { var r = await CloudHttp.Read<TransferContextRequest>(c); return await Locked(s => Sync(s, c, r, false)); });
        On("POST", "sync", async c => { var r = await CloudHttp.Read<TransferContextRequest>(c); return await Locked(s => Sync(s, c, r, true)); });
        On("POST", "dispatch", async c => { var r = await CloudHttp.Read<TransferDispatchRequest>(c); return await Locked(s => Dispatch(s, c, r)); });
        On("POST", "operations/ack", async c => { var r = await CloudHttp.Read<TransferAckRequest>(c); return await Locked(s => Ack(s, c, r)); });
        On("POST", "receipts/reserve", async c => { var r = await CloudHttp.Read<TransferReceiptRequest>(c); return await Locked(s => Reserve(s, c, r)); });
        On("GET", "returns/options/{id}", c => Locked(s => Options(s, c, (string)c.Request.RouteValues["id"])));
        On("POST", "returns/reserve", async c => { var r = await CloudHttp.Read<TransferReturnRequest>(c); return await Locked(s => ReserveReturn(s, c, r)); });
        On("POST", "returns/cancel", async c => { var r = await CloudHttp.Read<TransferReturnRequest>(c); return await Locked(s => CancelReturn(s, c, r)); });
    }

    static Task<IResult> Locked(Func<CloudStore, IResult> work) { lock (CloudStore.Gate) return Task.FromResult(work(CloudStore.Current)); }
    static IResult Reply(TransferReply reply) { reply.ServerUtc = CloudStore.Iso; CloudStore.Save(); return CloudHttp.Json(reply); }
    static string Hash<T>(T value) => Dalrarel.Access.Backups.BackupArchive.Digest(new MemoryStream(TransfersJson.Encode(value)));

    /// <summary>The calling branch (by its primary device's token), noting the contact.</summary>
    static CloudSite Caller(CloudStore s, HttpContext c)
    {
        var (_, branch) = s.Device(c);
        branch.LastCommunicationUtc = CloudStore.Iso;
        return branch;
    }
    /// <summary>The branch must be enabled once (its epoch set) and speak with the same epoch.</summary>
    static void Epoch(HttpContext c, CloudSite branch, string epoch)
    {
        if (branch.Epoch == null) throw new StandInFault(403, "El dueño debe habilitar Traspasos para esta sucursal.", "not_enabled");
        string header = c.Request.Headers["X-Transfers-Epoch"];
        if (epoch != branch.Epoch || !string.IsNullOrEmpty(header) && header != branch.Epoch)
            throw new StandInFault(409, "El historial de traspasos de esta base no coincide con la nube; puede haberse restaurado una copia anterior.", Reconcile);
    }
    static void Enabled(CloudSite branch) { if (!branch.TransfersEnabled) throw new StandInFault(403, "Traspasos está en pausa para esta sucursal.", "not_enabled"); }
    static CloudBusiness Business(CloudStore s, CloudSite branch) => s.Businesses.First(b => b.Id == branch.BusinessId);

    static TransferContext Context(CloudStore s, CloudSite b, long? localSequence = null) => new TransferContext
    {
        AccountId = b.AccountId, BusinessId = b.BusinessId, BusinessName = Business(s, b).Name, BranchId = b.Id, BranchName = b.Name, DatabaseId = b.DatabaseId,
        DeviceId = b.PrimaryDeviceId, Generation = b.Generation, Epoch = b.Epoch, Enabled = b.TransfersEnabled, ServerCheckpoint = b.Checkpoint,
        ReconciliationRequired = localSequence < b.Checkpoint
    };
    static List<TransferPeer> Peers(CloudStore s, CloudSite b) => s.Branches.Where(x => x.BusinessId == b.BusinessId).Select(x => new TransferPeer
    {
        BranchId = x.Id, BusinessId = x.BusinessId, Name = x.Name, Enabled = x.TransfersEnabled,
        HasPrimary = x.PrimaryDeviceId != null && s.Devices.Any(d => d.Id == x.PrimaryDeviceId && !d.Revoked),
        ReturnsSupported = x.ClientProtocol >= 2, LastCommunicationUtc = x.LastCommunicationUtc, LastBackupUtc = x.LastBackupUtc
    }).ToList();
    /// <summary>The operation already recorded under this id, or null; the same id with other data is a conflict.</summary>
    static TransfersOperation Known(CloudStore s, CloudSite branch, string id, string kind, string hash)
    {
        var known = s.TransferOperations.FirstOrDefault(o => o.Id == id);
        if (known != null && (known.Kind != kind || known.BranchId != branch.Id || known.RequestHash != hash)) throw new StandInFault(409, "La operación ya existe con otros datos.", "operation_conflict");
        return known;
    }

    static TransferOperation Describe(TransfersOperation o) => new TransferOperation { Id = o.Id, TransferId = o.TransferId, Kind = o.Kind, State = o.State, AppliedSequence = o.AppliedSequence, Receipt = o.Receipt };
    static TransferDocument Document(CloudStore s, CloudSite branch, string id) =>
        s.Documents.FirstOrDefault(d => d.Id == id && d.BusinessId == branch.BusinessId && (d.FromBranchId == branch.Id || d.ToBranchId == branch.Id))
        ?? throw new StandInFault(404, "No se encontró el traspaso en este negocio.", "not_found");
    static void Changed(CloudStore s, CloudSite branch, TransferDocument doc) { doc.Sequence = ++Business(s, branch).Sequence; doc.UpdatedUtc = CloudStore.Iso; }
    static bool Quantity(decimal q, string unit) => q > 0m && q <= TransfersProtocol.MaximumQuantity && decimal.Round(q, 3) == q && (unit == "granel" || unit == "pieza" && q == decimal.Truncate(q));

    static IResult Enable(CloudStore s, HttpContext c, TransferGrantRequest r)
    {
        var owner = s.Owner(c);
        var branch = s.Branches.FirstOrDefault(b => b.Id == r.BranchId) ?? throw new StandInFault(404, "No se encontró la sucursal.", "not_found");
        if (branch.AccountId != owner.AccountId) throw new StandInFault(403, "La sucursal pertenece a otra cuenta.", "forbidden");
        if (branch.DatabaseId != r.DatabaseId || branch.Generation != r.Generation)
            throw new StandInFault(409, "La sucursal cambió de principal o de base. Autoriza de nuevo esta computadora.", "generation_changed");
        if (!CloudStore.Id(r.Epoch)) throw new StandInFault(422, "La época de traspasos no es válida.", "invalid");
        if (branch.Epoch != null && branch.Epoch != r.Epoch)
            throw new StandInFault(409, "El historial de traspasos de esta base no coincide con la nube; puede haberse restaurado una copia anterior.", Reconcile);
        branch.Epoch = r.Epoch; branch.TransfersEnabled = r.Enabled;
        return Reply(new TransferReply { Code = r.Enabled ? "enabled" : "paused", Context = Context(s, branch), Peers = Peers(s, branch) });
    }

    static IResult Sync(CloudStore s, HttpContext c, TransferContextRequest r, bool page)
    {
        var branch = Caller(s, c);
        Epoch(c, branch, r.Epoch);
        branch.ClientProtocol = r.ClientProtocol;
        var reply = new TransferReply { Code = page ? "sync" : "context", Context = Context(s, branch, r.LocalSequence), Peers = Peers(s, branch),
            Operations = s.TransferOperations.Where(o => o.BranchId == branch.Id && (o.Kind == "receipt" && o.State == "reserved" || o.Kind == "dispatch" && o.State == "pending_ack")).Select(Describe).ToList() };
        if (page)
        {
            var changed = s.Documents.Where(d => d.BusinessId == branch.BusinessId && (d.FromBranchId == branch.Id || d.ToBranchId == branch.Id) && d.Sequence > r.AfterSequence)
                .OrderBy(d => d.Sequence).ToList();
            reply.Transfers = changed.Take(TransfersProtocol.SyncPageSize).ToList();
            reply.HasMore = changed.Count > TransfersProtocol.SyncPageSize;
            reply.NextSequence = reply.Transfers.Count > 0 ? reply.Transfers[^1].Sequence : r.AfterSequence;
        }
        return Reply(reply);
    }

    static IResult Dispatch(CloudStore s, HttpContext c, TransferDispatchRequest r)
    {
        var branch = Caller(s, c);
        Epoch(c, branch, r.Epoch);
        Enabled(branch);
        var hash = Hash(r);
        var known = Known(s, branch, r.OperationId, "dispatch", hash);
        if (known != null)
        {
            return Reply(new TransferReply { Code = "dispatched", Context = Context(s, branch, r.LocalSequence), Transfer = Document(s, branch, known.TransferId) });
        }
        if (r.Protocol != TransfersProtocol.Version || !CloudStore.Id(r.TransferId) || r.OperationId != r.TransferId || s.Documents.Any(d => d.Id == r.TransferId))
            throw new StandInFault(422, "El identificador del traspaso no es válido.", "invalid");
        if (r.BusinessId != branch.BusinessId || r.FromBranchId != branch.Id || r.DatabaseId != branch.DatabaseId)
            throw new StandInFault(403, "El envío no corresponde a esta sucursal.", "forbidden");
        var to = s.Branches.FirstOrDefault(b => b.Id == r.ToBranchId && b.BusinessId == branch.BusinessId && b.Id != branch.Id);
        if (to == null || !to.TransfersEnabled) throw new StandInFault(409, "La sucursal de destino no está habilitada en este mismo negocio.", "destination_disabled");
        var lines = r.Lines ?? new List<TransferLine>();
        if (lines.Count < 1 || lines.Count > TransfersProtocol.MaximumLines || lines.Select(l => l.LineNumber).Distinct().Count() != lines.Count
            || lines.Any(l => !CloudStore.Id(l.ProductKey) || string.IsNullOrWhiteSpace(l.Name) || !Quantity(l.Quantity, l.Unit) || l.UnitCost < 0m || l.UnitCost > TransfersProtocol.MaximumUnitCost)
            || string.IsNullOrWhiteSpace(r.Actor) || r.LocalSequence <= branch.Checkpoint)
            throw new StandInFault(422, "Revisa las líneas, cantidades y costos del envío.", "invalid");
        // A return goes out under the id the cloud reserved for it, back to the sender of the original.
        var ret = s.Returns.FirstOrDefault(x => x.ReturnId == r.TransferId && x.BranchId == branch.Id);
        if (ret != null)
        {
            var original = Document(s, branch, ret.OriginalTransferId);
            if (ret.State != "reserved" || original.FromBranchId != to.Id
                || ret.Lines.Any(l => !lines.Any(x => x.SourceProductId == l.ProductId && x.Quantity == l.Quantity)) || ret.Lines.Count != lines.Count)
                throw new StandInFault(409, "La devolución no coincide con lo autorizado.", "return_mismatch");
            ret.State = "dispatched";
        }
        var doc = new TransferDocument { Id = r.TransferId, BusinessId = branch.BusinessId, FromBranchId = branch.Id, FromBranchName = branch.Name, ToBranchId = to.Id,
            ToBranchName = to.Name, Status = "en_transito", CreatedUtc = CloudStore.Iso, Actor = r.Actor, Note = r.Note, ReturnOfTransferId = ret?.OriginalTransferId,
            Lines = lines.Select(l => new TransferLine { LineNumber = l.LineNumber, ProductKey = l.ProductKey, SourceProductId = l.SourceProductId, Name = l.Name,
                Barcode = l.Barcode, Unit = l.Unit, Quantity = l.Quantity, UnitCost = l.UnitCost }).ToList() };
        Changed(s, branch, doc);
        s.Documents.Add(doc);
        s.TransferOperations.Add(new TransfersOperation { Id = r.OperationId, BranchId = branch.Id, TransferId = doc.Id, Kind = "dispatch", State = "pending_ack", RequestHash = hash });
        return Reply(new TransferReply { Code = "dispatched", Context = Context(s, branch, r.LocalSequence), Transfer = doc });
    }

    static IResult Ack(CloudStore s, HttpContext c, TransferAckRequest r)
    {
        var branch = Caller(s, c);
        Epoch(c, branch, r.Epoch);
        var op = s.TransferOperations.FirstOrDefault(o => o.Id == r.OperationId && o.BranchId == branch.Id) ?? throw new StandInFault(404, "No se encontró la operación.", "not_found");
        var doc = Document(s, branch, op.TransferId);
        if (op.State == "applied")
        {
            if (op.AppliedSequence != r.AppliedSequence) throw new StandInFault(409, "La operación ya se aplicó con otra secuencia.", Reconcile);
        }
        else
        {
            if (r.AppliedSequence <= branch.Checkpoint || r.AppliedSequence > r.CurrentLocalSequence) throw new StandInFault(409, "La secuencia local no coincide con la nube.", Reconcile);
            if (op.Kind == "receipt")
            {
                // The reserved quantities become received.
                foreach (var l in op.Receipt.Lines)
                {
                    var line = doc.Lines.First(x => x.LineNumber == l.LineNumber);
                    line.ReservedQuantity -= l.Quantity; line.ReceivedQuantity += l.Quantity;
                }
                doc.Status = doc.Lines.All(x => x.ReceivedQuantity >= x.Quantity) ? "recibido_completo" : "recibido_parcial";
                Changed(s, branch, doc);
            }
            op.State = "applied"; op.AppliedSequence = r.AppliedSequence;
            branch.Checkpoint = Math.Max(branch.Checkpoint, r.AppliedSequence);
        }
        return Reply(new TransferReply { Code = "applied", Context = Context(s, branch, r.CurrentLocalSequence), Transfer = doc,
            Operation = new TransferOperation { Id = op.Id, TransferId = op.TransferId, Kind = op.Kind, State = op.State, AppliedSequence = op.AppliedSequence } });
    }

    static IResult Reserve(CloudStore s, HttpContext c, TransferReceiptRequest r)
    {
        var branch = Caller(s, c);
        Epoch(c, branch, r.Epoch);
        Enabled(branch);
        var hash = Hash(r);
        var known = Known(s, branch, r.OperationId, "receipt", hash);
        if (known != null)
        {
            return Reply(new TransferReply { Code = "reserved", Context = Context(s, branch, r.CurrentLocalSequence), Operation = Describe(known) });
        }
        if (!CloudStore.Id(r.OperationId)) throw new StandInFault(422, "El identificador de la recepción no es válido.", "invalid");
        var doc = Document(s, branch, r.TransferId);
        if (doc.ToBranchId != branch.Id) throw new StandInFault(403, "Sólo la sucursal de destino recibe este envío.", "forbidden");
        var lines = r.Lines ?? new List<TransferReceiptLine>();
        if (lines.Count < 1 || lines.Count > TransfersProtocol.MaximumLines || lines.Select(l => l.LineNumber).Distinct().Count() != lines.Count)
            throw new StandInFault(422, "Confirma cada línea una sola vez.", "invalid");
        foreach (var l in lines)
        {
            var line = doc.Lines.FirstOrDefault(x => x.LineNumber == l.LineNumber);
            if (line == null || l.Unit != line.Unit || !Quantity(l.Quantity, l.Unit) || l.Quantity > line.Quantity - line.ReceivedQuantity - line.ReservedQuantity)
                throw new StandInFault(422, "La cantidad supera lo pendiente de recibir o la unidad no coincide. Sincroniza y revisa la recepción.", "quantity_exceeded");
        }
        foreach (var l in lines) doc.Lines.First(x => x.LineNumber == l.LineNumber).ReservedQuantity += l.Quantity;
        Changed(s, branch, doc);
        var op = new TransfersOperation { Id = r.OperationId, BranchId = branch.Id, TransferId = doc.Id, Kind = "receipt", State = "reserved", RequestHash = hash, Receipt = r };
        s.TransferOperations.Add(op);
        return Reply(new TransferReply { Code = "reserved", Context = Context(s, branch, r.CurrentLocalSequence), Operation = Describe(op) });
    }

    /// <summary>What the branch received of an original transfer and may still send back.</summary>
    static List<TransferReturnLine> Returnable(CloudStore s, CloudSite branch, TransferDocument doc, string except = null)
    {
        var used = s.Returns.Where(x => x.OriginalTransferId == doc.Id && x.ReturnId != except && (x.State == "reserved" || x.State == "dispatched")).SelectMany(x => x.Lines).ToList();
        return s.TransferOperations.Where(o => o.Kind == "receipt" && o.State == "applied" && o.TransferId == doc.Id && o.BranchId == branch.Id)
            .SelectMany(o => o.Receipt.Lines).GroupBy(l => (l.LineNumber, l.DestinationProductId, l.Unit)).Select(g =>
            {
                var total = g.Sum(l => l.Quantity);
                return new TransferReturnLine { OriginalLineNumber = g.Key.LineNumber, ProductId = g.Key.DestinationProductId, Name = g.First().DestinationProductName, Unit = g.Key.Unit,
                    Quantity = total, Available = total - used.Where(u => u.OriginalLineNumber == g.Key.LineNumber && u.ProductId == g.Key.DestinationProductId).Sum(u => u.Quantity) };
            }).ToList();
    }
    static TransferDocument Original(CloudStore s, CloudSite branch, string id)
    {
        var doc = Document(s, branch, id);
        return doc.ToBranchId == branch.Id && string.IsNullOrEmpty(doc.ReturnOfTransferId) ? doc : throw new StandInFault(422, "Sólo se devuelve un envío recibido por esta sucursal.", "invalid");
    }

    static IResult Options(CloudStore s, HttpContext c, string id)
    {
        var branch = Caller(s, c);
        Epoch(c, branch, branch.Epoch);
        var doc = Original(s, branch, id);
        return Reply(new TransferReply { Code = "return_options", Context = Context(s, branch), Transfer = doc, Returnable = Returnable(s, branch, doc) });
    }

    static IResult ReserveReturn(CloudStore s, HttpContext c, TransferReturnRequest r)
    {
        var branch = Caller(s, c);
        Epoch(c, branch, r.Epoch);
        Enabled(branch);
        var known = s.Returns.FirstOrDefault(x => x.ReturnId == r.ReturnId);
        var hash = Hash(r.Lines);
        if (known != null && (known.BranchId != branch.Id || known.OriginalTransferId != r.OriginalTransferId || known.RequestHash != hash || known.State != "reserved"))
            throw new StandInFault(409, "Ese folio de devolución ya se usó con otros datos.", "operation_conflict");
        if (known == null)
        {
            if (!CloudStore.Id(r.ReturnId) || string.IsNullOrWhiteSpace(r.Reason) || s.Documents.Any(d => d.Id == r.ReturnId)) throw new StandInFault(422, "Escribe el motivo de la devolución.", "invalid");
            var doc = Original(s, branch, r.OriginalTransferId);
            var available = Returnable(s, branch, doc);
            var lines = r.Lines ?? new List<TransferReturnLine>();
            if (lines.Count < 1 || lines.Select(l => l.ProductId).Distinct().Count() != lines.Count || lines.Any(l => l.Quantity <= 0m
                || !available.Any(a => a.OriginalLineNumber == l.OriginalLineNumber && a.ProductId == l.ProductId && a.Unit == l.Unit && l.Quantity <= a.Available)))
                throw new StandInFault(422, "Sólo puedes devolver cantidades recibidas y todavía no devueltas.", "quantity_exceeded");
            s.Returns.Add(new TransfersReturn { ReturnId = r.ReturnId, BranchId = branch.Id, OriginalTransferId = doc.Id, State = "reserved", RequestHash = hash, Lines = lines });
        }
        return Reply(new TransferReply { Code = "return_reserved", ReturnId = r.ReturnId, Context = Context(s, branch, r.CurrentLocalSequence) });
    }

    static IResult CancelReturn(CloudStore s, HttpContext c, TransferReturnRequest r)
    {
        var branch = Caller(s, c);
        Epoch(c, branch, r.Epoch);
        var known = s.Returns.FirstOrDefault(x => x.ReturnId == r.ReturnId && x.BranchId == branch.Id) ?? throw new StandInFault(404, "No se encontró la devolución.", "not_found");
        if (known.State == "dispatched") throw new StandInFault(409, "La devolución ya salió; no se puede cancelar.", "return_dispatched");
        known.State = "cancelled";
        return Reply(new TransferReply { Code = "return_cancelled", ReturnId = r.ReturnId, Context = Context(s, branch, r.CurrentLocalSequence) });
    }
}
