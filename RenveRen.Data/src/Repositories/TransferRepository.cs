/*
 * Keeps this branch's side of inter-branch stock transfers: one transfer_state row with id 1,
 * outgoing drafts and dispatches, incoming receipts, returns, and an outbox awaiting server
 * acknowledgement. Payloads are stored as JSON text beside a SHA-256 hex digest, and Decode
 * refuses any text that does not match its digest. Outgoing: SaveDraft, then Dispatch removes
 * stock and queues the exact request bytes. Incoming: PrepareReceipt, ConfirmReserved, then
 * ApplyReceipt adds stock and queues a receipt. Acknowledge closes outbox rows. Writes run in a
 * transaction behind Writable and a permission check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;
using Dalrarel.Access.Transfers;

namespace RenveRen.Data.Repositories
{
    public sealed class TransferRepository
    {
        /// <summary>
        /// Source of fresh opened connections; each public method opens and disposes its own.
        /// </summary>
        readonly IDbConnectionFactory factory;
        public TransferRepository(IDbConnectionFactory factory){this.factory=factory??throw new ArgumentNullException("factory");}
        /// <summary>
        /// The state is pinned to a single row with id 1, and every state read and update targets
        /// that row.
        /// </summary>
        const string StateSql="SELECT * FROM transfer_state WHERE id=1";
       /// <summary>
       /// Returns null until Bind has created the row.
       /// </summary>
       public TransferLocalState State(){using(var c=factory.CreateOpenConnection())return c.QuerySingleOrDefault<TransferLocalState>(StateSql);}
        /// <summary>
        /// TransfersJson yields UTF-8 bytes, which are kept as a string so the same text can be
        /// both stored and hashed by Digest.
        /// </summary>
        public static string Encode<T>(T value){return Encoding.UTF8.GetString(TransfersJson.Encode(value));}
        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text, 64 characters: BitConverter's dash-separated
        /// uppercase pairs are joined and lowercased.
        /// </summary>
        public static string Digest(string text){using(var h=SHA256.Create()){return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant();}}
        /// <summary>
        /// The digest is checked before any parsing. A null payload, more than 1048576 characters,
        /// or a digest mismatch all throw the same restore message rather than a parse error.
        /// </summary>
        public static T Decode<T>(string payload,string hash){if(payload==null||payload.Length>1048576||Digest(payload)!=hash)throw new InvalidOperationException(RestoreMessage);return TransfersJson.Decode<T>(Encoding.UTF8.GetBytes(payload),TransfersProtocol.MaximumReplyBytes);}
        /// <summary>
        /// Shared text for every integrity failure; Block also puts it in front of the stored
        /// reason.
        /// </summary>
        const string RestoreMessage="Los traspasos requieren revisar el respaldo y su sincronización. No se repetirán movimientos de inventario. Las ventas locales pueden continuar.";
        /// <summary>
        /// UTC round-trip ISO 8601 text. It sorts correctly as a string, which List relies on when
        /// ordering by updated_utc.
        /// </summary>
        static string Now(){return DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture);}        
        /// <summary>
        /// Accepts only the 32-hex-digit N form in canonical lowercase, excluding the empty Guid.
        /// Uppercase input parses but fails the final comparison, because ToString("N") yields
        /// lowercase.
        /// </summary>
        static void GuidId(string value){Guid g;if(!Guid.TryParseExact(value,"N",out g)||g==Guid.Empty||value!=g.ToString("N"))throw new ArgumentException("El identificador de traspaso no es válido.");}
        /// <summary>
        /// Trims the value but applies the maximum to the untrimmed length, so padding counts
        /// against it. A null value becomes empty text, required rejects whitespace-only text, and
        /// control characters fail except carriage return, newline and tab when multiline is set.
        /// </summary>
        static string Label(string value,int maximum,bool required=false,bool multiline=false){var s=(value??"").Trim();if((value?.Length??0)>maximum||required&&s.Length==0||s.Any(ch=>char.IsControl(ch)&&(!multiline||ch!='\r'&&ch!='\n'&&ch!='\t')))throw new ArgumentException("Revisa la longitud y el contenido de nombres, códigos, usuario o nota antes de confirmar el traspaso. El catálogo original no se modificó.");return s;}        
        /// <summary>
        /// Measured in UTF-8 bytes, so accented characters use more than one byte of the protocol
        /// limit.
        /// </summary>
        static void PayloadLimit(string payload){if(Encoding.UTF8.GetByteCount(payload)>TransfersProtocol.MaximumRequestBytes)throw new ArgumentException("El documento supera el tamaño permitido; reduce el número de líneas antes de despachar.");}
        /// <summary>
        /// Creates the state row on first call with a fresh random epoch. Later calls only compare
        /// account, business, branch and database ids and throw on any difference, so the history
        /// cannot be rebound. DeviceId and Generation are not compared here; AcceptContext
        /// overwrites them.
        /// </summary>
        public void Bind(TransferContext context)
        {
            // All five identifiers must be canonical Guids before the database is touched.
            foreach(var id in new[]{context.AccountId,context.BusinessId,context.BranchId,context.DatabaseId,context.DeviceId})GuidId(id);
            using(var c=factory.CreateOpenConnection())using(var tx=c.BeginTransaction()){
                var state=c.QuerySingleOrDefault<TransferLocalState>(StateSql,null,tx);
                // Only identity columns, generation and epoch are written; enabled, counters,
                // cursor and blocked reason are left to the table's defaults.
                if(state==null)c.Execute("INSERT INTO transfer_state(id,account_id,business_id,branch_id,database_id,device_id,generation,epoch) VALUES(1,@AccountId,@BusinessId,@BranchId,@DatabaseId,@DeviceId,@Generation,@Epoch)",new{context.AccountId,context.BusinessId,context.BranchId,context.DatabaseId,context.DeviceId,context.Generation,Epoch=Guid.NewGuid().ToString("N")},tx);
                else if(state.AccountId!=context.AccountId||state.BusinessId!=context.BusinessId||state.BranchId!=context.BranchId||state.DatabaseId!=context.DatabaseId)throw new InvalidOperationException("La configuración de traspasos pertenece a otra cuenta, negocio, sucursal o base. No se permite reiniciar ni mezclar su historial.");
                tx.Commit();
            }
        }
        // Checks that the operator is active and currently holds the permission.
        public void RequirePermission(int userId,string permission){using(var c=factory.CreateOpenConnection())Actor(c,null,userId,permission);}
        /// <summary>
        /// Returns the operator's name only when the user is active and the permission key exists
        /// and is granted. A usuario_permisos row decides when present, so permitido 0 denies even
        /// if the role grants it; without that row, a rol_permisos entry for the user's role grants
        /// it.
        /// </summary>
        static string Actor(IDbConnection c,IDbTransaction tx,int userId,string permission){
            var actor=c.QuerySingleOrDefault<string>(@"SELECT u.nombre FROM usuarios u WHERE u.id=@userId AND u.activo=1 AND EXISTS(
 SELECT 1 FROM permisos p LEFT JOIN usuario_permisos up ON up.usuario_id=u.id AND up.permiso_id=p.id
 WHERE p.clave=@permission AND COALESCE(up.permitido,CASE WHEN EXISTS(SELECT 1 FROM rol_permisos rp WHERE rp.rol_id=u.rol_id AND rp.permiso_id=p.id) THEN 1 ELSE 0 END)=1)",new{userId,permission},tx);
            // The name must be non-empty and at most 150 characters, so a blank stored name also
            // fails.
            if(actor==null)throw new InvalidOperationException("La cuenta actual no tiene autorización vigente para esta acción de traspasos.");return Label(actor,150,true);}
        /// <summary>
        /// Guard for every stock-affecting write: the state row must exist, be enabled, and have an
        /// empty blocked reason. When a reason is set, that stored reason becomes the error
        /// message.
        /// </summary>
        static TransferLocalState Writable(IDbConnection c,IDbTransaction tx)
        {
            var state=c.QuerySingleOrDefault<TransferLocalState>(StateSql,null,tx);
            if(state==null||!state.Enabled)throw new InvalidOperationException("El dueño debe habilitar los traspasos en esta sucursal.");
            if(!string.IsNullOrEmpty(state.BlockedReason))throw new InvalidOperationException(state.BlockedReason);
            return state;
        }
        /// <summary>
        /// Writes the restore message, a newline, and the given reason without a transaction.
        /// Writable then refuses every write while the reason stays non-empty.
        /// </summary>
        public void Block(string reason){using(var c=factory.CreateOpenConnection())c.Execute("UPDATE transfer_state SET blocked_reason=@reason WHERE id=1",new{reason=RestoreMessage+"\n"+reason});}        
        /// <summary>
        /// Builds the handshake the server uses to compare histories: epoch, local counter, sync
        /// cursor, and the sorted, de-duplicated ids of work still in flight. That work is
        /// unacknowledged outbox rows, receipts neither acked nor rejected, and returns still draft
        /// or reserved. QuerySingle throws if Bind has not run.
        /// </summary>
        public TransferContextRequest ContextRequest()
        {
            using(var c=factory.CreateOpenConnection()){var s=c.QuerySingle<TransferLocalState>(StateSql);return new TransferContextRequest{ClientProtocol=2,Epoch=s.Epoch,LocalSequence=s.LocalStockSequence,AfterSequence=s.SyncCursor,PendingOperationIds=c.Query<string>("SELECT operation_id FROM transfer_outbox WHERE acknowledged=0 UNION SELECT id FROM transfer_receipts WHERE phase NOT IN ('acked','rejected') UNION SELECT document_id FROM transfer_return_links WHERE phase IN ('draft','reserved') ORDER BY 1").ToList()};}        
        }
        /// <summary>
        /// Any disagreement between the server's context and local state blocks the branch. The
        /// checkpoint must lie between server_ack_sequence and local_stock_sequence: with 5 and 8,
        /// checkpoints 5 to 8 pass, while 4 or 9 block.
        /// </summary>
        public void AcceptContext(TransferReply reply)
        {
            var local=State();var context=reply?.Context;if(local==null||context==null)throw new InvalidOperationException("La respuesta no contiene el contexto de esta sucursal.");
            var mismatch=context.AccountId!=local.AccountId
                ||context.BusinessId!=local.BusinessId
                ||context.BranchId!=local.BranchId
                ||context.DatabaseId!=local.DatabaseId
                ||context.Epoch!=local.Epoch
                ||context.ReconciliationRequired
                ||context.ServerCheckpoint>local.LocalStockSequence
                ||context.ServerCheckpoint<local.ServerAckSequence;
            // Operations are cross-checked only when identity and checkpoint already agree. A
            // reserved receipt or a pending dispatch reported by the server must exist exactly
            // once locally, or the branch is blocked.
            if(!mismatch)
            {
                using(var c=factory.CreateOpenConnection())
                foreach(var op in reply.Operations??new List<TransferOperation>())
                {
                    // Dapper binds @Id from the operation's Id property.
                    if(op.Kind=="receipt"&&op.State=="reserved"&&c.ExecuteScalar<int>("SELECT count(*) FROM transfer_receipts WHERE id=@Id",op)!=1)mismatch=true;
                    if(op.Kind=="dispatch"&&op.State=="pending_ack"&&c.ExecuteScalar<int>("SELECT count(*) FROM transfer_outbox WHERE operation_id=@Id AND operation_type='dispatch'",op)!=1)mismatch=true;
                }
            }
            // Block is committed on its own connection before the throw, so the branch stays
            // blocked after this call fails.
            if(mismatch){Block("La nube y el historial local no coinciden; puede haberse restaurado una copia anterior.");throw new InvalidOperationException(RestoreMessage);}            
            // Reached only after a clean comparison. This is the one place in the class that
            // writes enabled. server_ack_sequence cannot go backwards here, because the checkpoint
            // was already checked against it.
            using(var c=factory.CreateOpenConnection())c.Execute("UPDATE transfer_state SET enabled=@Enabled,server_ack_sequence=@ServerCheckpoint,device_id=@DeviceId,generation=@Generation WHERE id=1",context);
        }
        /// <summary>
        /// Newest first by updated_utc text, with ties broken by id. A single row whose digest
        /// fails makes the whole list throw.
        /// </summary>
        public List<TransferDocument> List(){using(var c=factory.CreateOpenConnection())return c.Query("SELECT payload,payload_hash FROM transfer_documents ORDER BY updated_utc DESC,id").Select(r=>Decode<TransferDocument>((string)r.payload,(string)r.payload_hash)).ToList();}
        /// <summary>
        /// The id is format-checked before the query; an unknown id returns null.
        /// </summary>
        public TransferDocument Detail(string id){GuidId(id);using(var c=factory.CreateOpenConnection())return Detail(c,null,id);}
        /// <summary>
        /// Transaction-aware variant, so reads inside a write transaction see that transaction's
        /// own uncommitted changes.
        /// </summary>
        static TransferDocument Detail(IDbConnection c,IDbTransaction tx,string id)
        {
            var row=c.QuerySingleOrDefault("SELECT payload,payload_hash FROM transfer_documents WHERE id=@id",new{id},tx);
            // Dapper returns a dynamic row; convert explicitly before Decode verifies the SHA-256 hash.
            return row==null?null:Decode<TransferDocument>((string)row.payload,(string)row.payload_hash);
        }
        /// <summary>
        /// Units are limited to pieza and granel. Pieces must be whole, any quantity may have at
        /// most three decimals, and zero or negative always fails. Examples: 2.5 pieza fails the
        /// whole-number test, and 1.2345 granel fails because rounding to three places changes it.
        /// </summary>
        public static void ValidateQuantity(decimal quantity,string unit){if(quantity<=0m||quantity>TransfersProtocol.MaximumQuantity||unit!="pieza"&&unit!="granel"||(unit=="pieza"&&quantity!=decimal.Truncate(quantity))||decimal.Round(quantity,3)!=quantity)throw new ArgumentException("La cantidad debe ser positiva: piezas enteras o kilos con hasta tres decimales, máximo un millón.");}
 
        /// <summary>
        /// Minimal product snapshot read inside a transaction. Existencia is the stock value that
        /// Move adds its delta to.
        /// </summary>
        sealed class ProductRow{public int Id{get;set;}public string Nombre{get;set;}public string CodigoBarras{get;set;}public string Unidad{get;set;}public decimal Costo{get;set;}public decimal Existencia{get;set;}public bool Activo{get;set;}}
        /// <summary>
        /// Missing and inactive products fail alike. Cost must be between zero and the protocol's
        /// maximum unit cost.
        /// </summary>
        static ProductRow Product(IDbConnection c,IDbTransaction tx,int id)
        {
            var p=c.QuerySingleOrDefault<ProductRow>("SELECT id,nombre,codigo_barras,unidad,costo,existencia,activo FROM productos WHERE id=@id",new{id},tx);
            if(p==null||!p.Activo)throw new InvalidOperationException("Selecciona un producto local activo; no se crean equivalencias por nombre.");
            if(p.Costo<0m||p.Costo>TransfersProtocol.MaximumUnitCost)throw new InvalidOperationException("Revisa el costo del producto antes de despachar.");return p;
        }
        /// <summary>
        /// Digest over destination, actor id, note, and the lines sorted by product id. Items {7:2,
        /// 3:1.5} become "3:1.5;7:2" in any input order. A decimal written as 2.0 instead of 2
        /// formats differently and therefore changes the hash.
        /// </summary>
        static string RequestHash(string destination,IList<TransferSendItem> items,string note,int actor){return Digest(destination+"|"+actor+"|"+note+"|"+string.Join(";",items.OrderBy(x=>x.ProductId).Select(x=>x.ProductId+":"+x.Quantity.ToString(CultureInfo.InvariantCulture))));}        
        /// <summary>
        /// Creates an outgoing draft without moving stock. If the same operation id arrives again
        /// with the same request hash, it returns the stored document instead. With returnRequest
        /// set, the draft is a return against a received transfer and also gets a
        /// transfer_return_links row in phase draft.
        /// </summary>
        public TransferDocument SaveDraft(string operationId,string destination,IList<TransferSendItem> items,string note,int userId,TransferReturnRequest returnRequest=null,string fromName=null,string toName=null)
        {
            // Items must be 1 to MaximumLines entries, none null, with no product id repeated.
            GuidId(operationId);GuidId(destination);if(items==null||items.Count<1||items.Count>TransfersProtocol.MaximumLines||items.Any(x=>x==null)||items.Select(x=>x.ProductId).Distinct().Count()!=items.Count)throw new ArgumentException("Selecciona de 1 a 100 productos sin repetir.");
            // The note is trimmed before hashing, so a retry that differs only in surrounding
            // whitespace produces the same hash.
            note=Label(note,1000,false,true);
            var requestHash=RequestHash(destination,items,note,userId);
            // For returns, the hash also covers the original transfer id and each line's original
            // line number.
            if(returnRequest!=null)requestHash=Digest(requestHash+"|return:"+returnRequest.OriginalTransferId+"|"+string.Join(";",returnRequest.Lines.OrderBy(x=>x.ProductId).Select(x=>x.ProductId+":"+x.OriginalLineNumber)));
            using(var c=factory.CreateOpenConnection())using(var tx=c.BeginTransaction()){
                var state=Writable(c,tx);
                // Verify the account is enabled and the operator currently holds the required grants before any record is written.
                var actorName=Actor(c,tx,userId,"traspasos.enviar");
                // A transfer to this branch itself is refused.
                if(destination==state.BranchId)throw new ArgumentException("Elige una sucursal de destino diferente.");
                // A repeated operation identifier must describe the same request before its stored copy is returned.
                var existing=c.QuerySingleOrDefault("SELECT direction,local_request_hash FROM transfer_documents WHERE id=@operationId",new{operationId},tx);
                // Only an outgoing document with an identical request hash is returned. Its stored
                // status may already be past draft.
                if(existing!=null){if((string)existing.direction!="outgoing"||(string)existing.local_request_hash!=requestHash)throw new InvalidOperationException("No se puede reutilizar la operación con productos o cantidades diferentes.");return Detail(c,tx,operationId);}                
                if(returnRequest!=null){
                    // Return lines must be as many as the items, and each must match an item by
                    // product and quantity.
                    if(returnRequest.Lines==null||returnRequest.Lines.Count!=items.Count||returnRequest.Lines.Any(line=>!items.Any(item=>item.ProductId==line.ProductId&&item.Quantity==line.Quantity)))throw new ArgumentException("Las líneas no coinciden con la devolución.");
                    // Returns need a second permission on top of the send permission.
                    Actor(c,tx,userId,"traspasos.devolver");
                    // Server-facing fields are filled from local state before validation, so they
                    // are stored with the link row.
                    returnRequest.ReturnId=operationId;returnRequest.Epoch=state.Epoch;returnRequest.CurrentLocalSequence=state.LocalStockSequence;returnRequest.Actor=actorName;returnRequest.Reason=note;
                    // Passing null excludes no link; this draft's own link row is written later in
                    // the same transaction.
                    ValidateLocalReturn(c,tx,state,returnRequest,destination,null);
                }
                // CreatedUtc and UpdatedUtc come from two separate Now calls and can differ
                // slightly.
                var doc=new TransferDocument{ReturnOfTransferId=returnRequest==null?null:returnRequest.OriginalTransferId,Id=operationId,BusinessId=state.BusinessId,FromBranchId=state.BranchId,ToBranchId=destination,FromBranchName=fromName,ToBranchName=toName,Status="draft",Actor=actorName,Note=note,CreatedUtc=Now(),UpdatedUtc=Now()};
                int line=0;
                // Lines are numbered from 1 in product-id order, the same order RequestHash uses.
                foreach(var i in items.OrderBy(x=>x.ProductId)){var p=Product(c,tx,i.ProductId);ValidateQuantity(i.Quantity,p.Unidad);
                    // Each local product gets one random product key the first time it is sent,
                    // and later drafts reuse it.
                    var key=c.QuerySingleOrDefault<string>("SELECT product_guid FROM transfer_products WHERE local_product_id=@ProductId",i,tx);
                    if(key==null){key=Guid.NewGuid().ToString("N");c.Execute("INSERT INTO transfer_products(local_product_id,product_guid) VALUES(@ProductId,@key)",new{ProductId=i.ProductId,key},tx);}                
                    // Name, barcode, unit and cost are copied from the current product; Dispatch
                    // re-reads cost and stock later.
                    doc.Lines.Add(new TransferLine{LineNumber=++line,ProductKey=key,SourceProductId=p.Id,Name=Label(p.Nombre,200,true),Barcode=Label(p.CodigoBarras,128),Unit=p.Unidad,Quantity=i.Quantity,UnitCost=p.Costo});}
                // Records which draft line each return line became. Single succeeds because
                // product ids are distinct.
                if(returnRequest!=null)
                    foreach(var local in doc.Lines)
                        returnRequest.Lines.Single(x=>x.ProductId==local.SourceProductId).ReturnLineNumber=local.LineNumber;
                // The request hash is stored only on this first save. Later saves pass null, and
                // the upsert's COALESCE keeps the stored hash.
                SaveDocument(c,tx,doc,"outgoing",userId,requestHash);
                if(returnRequest!=null)
                {
                    var body=Encode(returnRequest);
                    // The return request is stored encoded with its own digest, in phase draft
                    // until MarkReturnReservation changes it.
                    c.Execute("INSERT INTO transfer_return_links(document_id,original_id,request_json,request_hash,phase) VALUES(@id,@parent,@body,@hash,'draft')",new{id=operationId,parent=returnRequest.OriginalTransferId,body,hash=Digest(body)},tx);
                }
                tx.Commit();
                return doc;
            }
        }
        /// <summary>
        /// Turns a draft into a sent transfer in one transaction: it rechecks stock, removes it,
        /// advances the local counter, and stores the exact request bytes in the outbox. A repeated
        /// call for the same id finds the outbox row and returns the stored request without moving
        /// stock again.
        /// </summary>
        public TransferDispatchRequest Dispatch(string id,int userId)
        {
            GuidId(id);
            using(var c=factory.CreateOpenConnection())using(var tx=c.BeginTransaction()){
                var state=Writable(c,tx);
                // Re-check the dispatch permission before reusing an already prepared outbox row.
                var actorName=Actor(c,tx,userId,"traspasos.enviar");
                var prepared=c.QuerySingleOrDefault<TransferOutboxEntry>("SELECT * FROM transfer_outbox WHERE operation_id=@id",new{id},tx);
                if(prepared!=null){
                    if(prepared.OperationType!="dispatch")throw new InvalidOperationException("El identificador ya pertenece a otra operación.");
                    return Decode<TransferDispatchRequest>(prepared.Payload,prepared.PayloadHash);
                }
                // Only one incoming receipt may be in flight, so a prepared or reserved receipt
                // blocks new dispatches.
                if(c.ExecuteScalar<int>("SELECT count(*) FROM transfer_receipts WHERE phase IN ('prepared','reserved')",null,tx)>0)throw new InvalidOperationException("Sincroniza la recepción pendiente antes de despachar otro envío.");
                var doc=Detail(c,tx,id)??throw new InvalidOperationException("No se encontró el borrador del envío.");
                // Only drafts created by this branch can be dispatched; a cancelled draft fails
                // here.
                if(doc.Status!="draft"||doc.FromBranchId!=state.BranchId)throw new InvalidOperationException("Este documento ya no es un borrador de la sucursal.");
                var returnRequest=ReturnRequest(c,tx,id);
                if(returnRequest!=null)
                {
                    Actor(c,tx,userId,"traspasos.devolver");
                    // A return needs the server reservation, recorded by MarkReturnReservation,
                    // before any stock leaves.
                    if(c.QuerySingle<string>("SELECT phase FROM transfer_return_links WHERE document_id=@id",new{id},tx)!="reserved")throw new InvalidOperationException("Autoriza las cantidades de la devolución en la nube antes de descontar mercancía.");
                    // Passing id keeps this return's own reserved link out of the already-claimed
                    // totals, so it is not counted against itself.
                    ValidateLocalReturn(c,tx,state,returnRequest,doc.ToBranchId,id);
                }
                var rows=new List<ProductRow>();
                // Each line is checked against the current product for the same unit and enough
                // stock; 3 on hand against a line of 5 fails. Cost is refreshed into the line.
                // rows keeps the order of doc.Lines, because the Move loop pairs them by index.
                foreach(var line in doc.Lines){var row=Product(c,tx,line.SourceProductId);ValidateQuantity(line.Quantity,row.Unidad);if(line.Unit!=row.Unidad||row.Existencia<line.Quantity)throw new InvalidOperationException("La existencia o unidad cambió. Revisa el inventario actual antes de despachar.");line.UnitCost=row.Costo;Label(line.Name,200,true);Label(line.Barcode,128);GuidId(line.ProductKey);rows.Add(row);}                
                // checked makes an overflowing counter throw instead of wrapping.
                var seq=checked(state.LocalStockSequence+1);
                doc.Actor=actorName;
                // The document id serves as both TransferId and OperationId.
                var transferRequest=new TransferDispatchRequest{TransferId=id,OperationId=id,BusinessId=state.BusinessId,FromBranchId=state.BranchId,ToBranchId=doc.ToBranchId,DatabaseId=state.DatabaseId,Epoch=state.Epoch,LocalSequence=seq,Actor=doc.Actor,OccurredUtc=Now(),Note=doc.Note,Lines=doc.Lines};
                var body=Encode(transferRequest);var payloadHash=Digest(body);
                // Lengths, ids and byte size are checked on the final encoded request, before any
                // stock moves.
                Label(transferRequest.Actor,150,true);Label(transferRequest.Note,1000,false,true);GuidId(transferRequest.ToBranchId);GuidId(transferRequest.Epoch);PayloadLimit(body);
                // Remove stock first, then atomically store the identical immutable command bytes for later retry/send.
                for(int i=0;i<doc.Lines.Count;i++)Move(c,tx,rows[i],-doc.Lines[i].Quantity,userId,"traspaso_salida",id);
                // The counter is advanced after the moves and must land on seq; any other value
                // throws and rolls back the stock moves.
                if(NextSequence(c,tx)!=seq)throw new InvalidOperationException("El contador local cambió inesperadamente; no se confirmó el envío.");                
                if(returnRequest!=null)c.Execute("UPDATE transfer_return_links SET phase='dispatched' WHERE document_id=@id",new{id},tx);
                // Passing a null request hash keeps the draft's stored hash through SaveDocument's
                // COALESCE.
                doc.Status="pending_send";doc.UpdatedUtc=transferRequest.OccurredUtc;SaveDocument(c,tx,doc,"outgoing",userId,null);
                // Reuse the draft's request digest for the outbox row.
                var draftRequestHash=c.QuerySingle<string>("SELECT local_request_hash FROM transfer_documents WHERE id=@id",new{id},tx);
                // The outbox row holds the exact body and digest that the caller receives, so a
                // resend uses identical bytes.
                c.Execute("INSERT INTO transfer_outbox(operation_id,operation_type,document_id,payload,payload_hash,request_hash,local_sequence,created_utc) VALUES(@id,'dispatch',@id,@payload,@hash,@requestHash,@seq,@now)",new{id,payload=body,hash=payloadHash,requestHash=draftRequestHash,seq,now=Now()},tx);
                tx.Commit();return transferRequest;
            }
        }
        /// <summary>
        /// Marks a draft as draft_cancelled; no stock is touched because a draft never moved any. A
        /// return draft can be cancelled only after its link phase is already cancelled.
        /// </summary>
        public void CancelDraft(string id,int userId)
        {
            using(var c=factory.CreateOpenConnection())using(var tx=c.BeginTransaction()){var state=Writable(c,tx);
                // Detect operator and permission changes before changing a draft to a cancelled transfer.
                Actor(c,tx,userId,"traspasos.enviar");
                var doc=Detail(c,tx,id)??throw new InvalidOperationException("No se encontró el borrador.");
                if(doc.Status!="draft")throw new InvalidOperationException("Un envío que ya descontó inventario no se cancela borrando sus filas.");
                // The document and its lines stay stored; only the status, the payload and the
                // updated time change.
                if(ReturnRequest(c,tx,id)!=null&&c.QuerySingle<string>("SELECT phase FROM transfer_return_links WHERE document_id=@id",new{id},tx)!="cancelled")throw new InvalidOperationException("Cancela primero la autorización de la devolución en la nube; no se liberaron cantidades.");doc.Status="draft_cancelled";doc.UpdatedUtc=Now();SaveDocument(c,tx,doc,"outgoing",userId,null);tx.Commit();
            }
        }
        /// <summary>
        /// Increments and re-reads the counter inside the caller's transaction and returns the new
        /// value.
        /// </summary>
        static long NextSequence(IDbConnection c,IDbTransaction tx){c.Execute("UPDATE transfer_state SET local_stock_sequence=local_stock_sequence+1 WHERE id=1",null,tx);return c.ExecuteScalar<long>("SELECT local_stock_sequence FROM transfer_state WHERE id=1",null,tx);}        
        /// <summary>
        /// Sets stock to the snapshot value plus delta, so existencia 10 with delta -2.5 becomes
        /// 7.5. The movement row records the same delta and resulting stock. Arithmetic happens in
        /// C# on the value read earlier in this transaction, and decimals are sent as
        /// invariant-culture text.
        /// </summary>
        static void Move(IDbConnection c,IDbTransaction tx,ProductRow product,decimal delta,int userId,string kind,string reference)
        {
            var result=product.Existencia+delta;
            // fecha_modificacion uses local time, while transfer records use UTC text.
            c.Execute("UPDATE productos SET existencia=@result,fecha_modificacion=@now WHERE id=@Id",new{result=result.ToString(CultureInfo.InvariantCulture),now=DateTime.Now,product.Id},tx);
            c.Execute(@"INSERT INTO inventario_movimientos(producto_id,tipo,cantidad,existencia_resultante,motivo,referencia,usuario_id,fecha)
 VALUES(@Id,@kind,@delta,@result,'Traspaso entre sucursales',@reference,@userId,@now)",new{product.Id,kind,delta=delta.ToString(CultureInfo.InvariantCulture),result=result.ToString(CultureInfo.InvariantCulture),reference,userId,now=DateTime.Now},tx);
        }
        /// <summary>
        /// Upserts the encoded document and its lines. On conflict, only state, payload, hash,
        /// updated time, and a non-null request hash change; branches, direction, creation time and
        /// user are kept. Existing lines update only received quantity and source cost.
        /// </summary>
        static void SaveDocument(IDbConnection c,IDbTransaction tx,TransferDocument document,string direction,int? userId,string requestHash)
        {
            var body=Encode(document);var hash=Digest(body);
            c.Execute(@"INSERT INTO transfer_documents(id,source_branch_id,destination_branch_id,direction,state,payload,payload_hash,local_request_hash,created_utc,updated_utc,user_id)
 VALUES(@Id,@FromBranchId,@ToBranchId,@direction,@Status,@payload,@hash,@requestHash,@CreatedUtc,@UpdatedUtc,@userId)
 ON CONFLICT(id) DO UPDATE SET state=excluded.state,payload=excluded.payload,payload_hash=excluded.payload_hash,updated_utc=excluded.updated_utc,local_request_hash=COALESCE(excluded.local_request_hash,transfer_documents.local_request_hash)",
                new{document.Id,document.FromBranchId,document.ToBranchId,direction,document.Status,payload=body,hash,requestHash,document.CreatedUtc,document.UpdatedUtc,userId},tx);
            foreach(var line in document.Lines)c.Execute(@"INSERT INTO transfer_lines(document_id,line_id,source_product_guid,local_product_id,product_name,barcode,unit,quantity,source_unit_cost,received_quantity)
 VALUES(@Id,@LineNumber,@ProductKey,@local,@Name,@Barcode,@Unit,@qty,@cost,@received)
 ON CONFLICT(document_id,line_id) DO UPDATE SET received_quantity=excluded.received_quantity,source_unit_cost=excluded.source_unit_cost",
                    new{document.Id,line.LineNumber,line.ProductKey,local=direction=="outgoing"?(int?)line.SourceProductId:null,line.Name,line.Barcode,line.Unit,qty=line.Quantity.ToString(CultureInfo.InvariantCulture),cost=line.UnitCost.ToString(CultureInfo.InvariantCulture),received=line.ReceivedQuantity.ToString(CultureInfo.InvariantCulture)},tx);
        }
        /// <summary>
        /// Stores a server-provided document after validation; direction depends on whether this
        /// branch is the sender. A null document is ignored.
        /// </summary>
        public void CacheDocument(TransferDocument document)
        {
            if(document==null)return;var state=State();ValidateDocument(document,state);
            using(var c=factory.CreateOpenConnection())using(var tx=c.BeginTransaction()){
                SaveDocument(c,tx,document,document.FromBranchId==state.BranchId?"outgoing":"incoming",null,null);tx.Commit();}
        }
        /// <summary>
        /// The document must belong to this business and involve this branch, with 1 to
        /// MaximumLines lines and distinct line numbers. On each line, received plus reserved may
        /// not exceed the quantity: quantity 10 with 6 received and 5 reserved is rejected.
        /// </summary>
        static void ValidateDocument(TransferDocument document,TransferLocalState state)
        {
            GuidId(document.Id);if(document.BusinessId!=state.BusinessId||(document.FromBranchId!=state.BranchId&&document.ToBranchId!=state.BranchId))throw new InvalidOperationException("El documento no pertenece a esta sucursal.");
            if(document.Lines==null||document.Lines.Count<1||document.Lines.Count>TransfersProtocol.MaximumLines||document.Lines.Select(x=>x.LineNumber).Distinct().Count()!=document.Lines.Count)throw new InvalidOperationException("El servidor respondió con un documento inválido.");
            foreach(var l in document.Lines){GuidId(l.ProductKey);ValidateQuantity(l.Quantity,l.Unit);if(l.ReceivedQuantity<0m||l.ReservedQuantity<0m||l.ReceivedQuantity+l.ReservedQuantity>l.Quantity||l.UnitCost<0m||l.UnitCost>TransfersProtocol.MaximumUnitCost)throw new InvalidOperationException("El documento contiene cantidades o costos inválidos.");}            
        }
        public void CachePage(TransferReply page)
        {
            var state=State();
            // The cursor may stay unchanged only on the last page; while more pages follow, it
            // must strictly advance. With cursor 40, 39 fails, 40 with HasMore fails, and 40
            // without HasMore passes.
            if(page.NextSequence<state.SyncCursor||(page.HasMore&&page.NextSequence<=state.SyncCursor))throw new InvalidOperationException("El cursor de sincronización no avanzó correctamente.");
            // Validate every transferred summary before opening a write transaction.
            var pageDocuments=page.Transfers??new List<TransferDocument>();
            foreach(var document in pageDocuments)ValidateDocument(document,state);
            using(var c=factory.CreateOpenConnection())using(var tx=c.BeginTransaction())
            {foreach(var d in pageDocuments)SaveDocument(c,tx,d,d.FromBranchId==state.BranchId?"outgoing":"incoming",null,null);
             // MAX keeps the stored cursor from moving backwards.
             c.Execute("UPDATE transfer_state SET sync_cursor=MAX(sync_cursor,@cursor) WHERE id=1",new{cursor=page.NextSequence},tx);
             tx.Commit();}
        }
        /// <summary>
        /// Records an intended receipt of an incoming transfer without changing stock; ApplyReceipt
        /// adds the stock once the server has reserved it. If the operation id already exists, the
        /// stored receipt is returned only when document, user, note and every line match.
        /// </summary>
        public TransferLocalReceipt PrepareReceipt(string operationId,string documentId,IList<TransferReceiveItem> lines,string note,int userId)
        {
            GuidId(operationId);GuidId(documentId);
            // Line numbers must be distinct, and so must the chosen local products.
            if(lines==null||lines.Count<1||lines.Count>TransfersProtocol.MaximumLines||lines.Any(x=>x==null)||lines.Select(x=>x.LineNumber).Distinct().Count()!=lines.Count||lines.Select(x=>x.ProductId).Distinct().Count()!=lines.Count)throw new ArgumentException("Confirma cada línea una sola vez y elige productos locales distintos.");
            note=Label(note,1000,false,true);
            using(var c=factory.CreateOpenConnection())using(var tx=c.BeginTransaction())
            {
                var state=Writable(c,tx);
                // Confirm the operator still holds the receipt permission.
                var actorName=Actor(c,tx,userId,"traspasos.recibir");
                var existing=c.QuerySingleOrDefault<TransferLocalReceipt>("SELECT * FROM transfer_receipts WHERE id=@operationId",new{operationId},tx);
                if(existing!=null){
                    if(existing.Phase=="rejected")throw new InvalidOperationException("Esta recepción fue rechazada sin modificar inventario. Prepara otra recepción con cantidades actualizadas.");
                    var req=existing.Request;
                    // The comparison uses the decoded stored request, so any change in a line's
                    // number, product or quantity is refused.
                    if(existing.DocumentId!=documentId||existing.UserId!=userId||req.Note!=(note??"")||req.Lines.Count!=lines.Count||req.Lines.Any(x=>!lines.Any(y=>y.LineNumber==x.LineNumber&&y.ProductId==x.DestinationProductId&&y.Quantity==x.Quantity)))throw new InvalidOperationException("La operación de recepción ya existe con otros datos.");return existing;
                }
                // One receipt in flight at a time, the same rule Dispatch enforces.
                if(c.ExecuteScalar<int>("SELECT count(*) FROM transfer_receipts WHERE phase IN ('prepared','reserved')",null,tx)>0)throw new InvalidOperationException("Completa o sincroniza la recepción física ya preparada antes de iniciar otra.");
                var doc=Detail(c,tx,documentId)??throw new InvalidOperationException("Sincroniza el documento antes de confirmar su recepción.");
                // Only transfers addressed here from another branch, and already past draft and
                // pending_send, can be received.
                if(doc.ToBranchId!=state.BranchId||doc.FromBranchId==state.BranchId||doc.Status=="draft"||doc.Status=="pending_send")throw new InvalidOperationException("Este envío todavía no está disponible para recibir en la sucursal.");
                var receipt=new TransferReceiptRequest{OperationId=operationId,TransferId=documentId,Epoch=state.Epoch,Actor=actorName,Note=note??"",OccurredUtc=Now(),CurrentLocalSequence=state.LocalStockSequence};
                foreach(var item in lines.OrderBy(x=>x.LineNumber)){
                    var line=doc.Lines.SingleOrDefault(x=>x.LineNumber==item.LineNumber)??throw new InvalidOperationException("La línea no corresponde al documento.");
                    // The quantity may not exceed what is still pending: a line of 10 with 4
                    // received and 3 reserved allows at most 3.
                    var p=Product(c,tx,item.ProductId);ValidateQuantity(item.Quantity,p.Unidad);if(line.Unit!=p.Unidad||item.Quantity>line.Quantity-line.ReceivedQuantity-line.ReservedQuantity)throw new InvalidOperationException("La unidad no coincide o la cantidad supera lo pendiente. Actualiza y revisa la recepción física.");
                    receipt.Lines.Add(new TransferReceiptLine{LineNumber=item.LineNumber,DestinationProductId=item.ProductId,DestinationProductName=Label(p.Nombre,200,true),Quantity=item.Quantity,Unit=p.Unidad});
                    // Records, or replaces, which local product the sender's product key maps to
                    // for that source branch.
                    c.Execute(@"INSERT INTO transfer_mappings(source_branch_id,source_product_guid,local_product_id,confirmed_user_id,confirmed_utc) VALUES(@branch,@key,@ProductId,@userId,@now)
 ON CONFLICT(source_branch_id,source_product_guid) DO UPDATE SET local_product_id=excluded.local_product_id,confirmed_user_id=excluded.confirmed_user_id,confirmed_utc=excluded.confirmed_utc",new{branch=doc.FromBranchId,key=line.ProductKey,item.ProductId,userId,now=Now()},tx);
                }
                var payload=Encode(receipt);var hash=Digest(payload);PayloadLimit(payload);
                // Stored in phase prepared with the digest that ConfirmReserved later compares
                // against the server's copy.
                c.Execute("INSERT INTO transfer_receipts(id,document_id,payload,payload_hash,phase,user_id,created_utc) VALUES(@operationId,@documentId,@payload,@hash,'prepared',@userId,@now)",new{operationId,documentId,payload,hash,userId,now=Now()},tx);
                foreach(var l in lines)c.Execute("INSERT INTO transfer_receipt_lines(receipt_id,line_id,local_product_id,quantity) VALUES(@operationId,@LineNumber,@ProductId,@qty)",new{operationId,l.LineNumber,l.ProductId,qty=l.Quantity.ToString(CultureInfo.InvariantCulture)},tx);
                // Re-read after commit on a new connection.
                tx.Commit();return Receipt(operationId);
            }
        }
        public TransferLocalReceipt Receipt(string id){using(var c=factory.CreateOpenConnection())return c.QuerySingleOrDefault<TransferLocalReceipt>("SELECT * FROM transfer_receipts WHERE id=@id",new{id});}
        public List<TransferLocalReceipt> PendingReceipts()
        {
            using(var c=factory.CreateOpenConnection())
                return c.Query<TransferLocalReceipt>("SELECT * FROM transfer_receipts WHERE phase IN ('prepared','reserved') ORDER BY created_utc,id").ToList();
        }
        // Marks a prepared receipt as rejected so later attempts with the same operation adjust no stock.
        public void RejectUnreservedReceipt(string id)
        {
            using(var c=factory.CreateOpenConnection())
                c.Execute("UPDATE transfer_receipts SET phase='rejected' WHERE id=@id AND phase='prepared'",new{id});
        }
        /// <summary>
        /// Promotes a prepared receipt to reserved only when the server's operation names it, its
        /// document, kind receipt and state reserved. Encoding the server's receipt must also
        /// reproduce the stored digest, which depends on Encode giving identical text for equal
        /// content. A receipt already past prepared is not changed.
        /// </summary>
        public void ConfirmReserved(string operationId,Dalrarel.Access.Transfers.TransferOperation server)
        {
            var local=Receipt(operationId)??throw new InvalidOperationException(RestoreMessage);
            if(server?.Id!=local.Id||server.TransferId!=local.DocumentId||server.Kind!="receipt"||server.State!="reserved"||server.Receipt==null||Digest(Encode(server.Receipt))!=local.PayloadHash)throw new InvalidOperationException("La reserva recibida no coincide con la recepción preparada.");
            using(var c=factory.CreateOpenConnection())c.Execute("UPDATE transfer_receipts SET phase='reserved' WHERE id=@operationId AND phase='prepared'",new{operationId});
        }
        /// <summary>
        /// Credits stock for a reserved receipt, advances the counter and queues the receipt in the
        /// outbox, all in one transaction. A receipt already applied or acked returns without
        /// changes, so repeated calls are harmless.
        /// </summary>
        public void ApplyReceipt(string id)
        {
            using(var c=factory.CreateOpenConnection())using(var tx=c.BeginTransaction()){
                var state=Writable(c,tx);
                var row=c.QuerySingleOrDefault<TransferLocalReceipt>("SELECT * FROM transfer_receipts WHERE id=@id",new{id},tx)??throw new InvalidOperationException(RestoreMessage);
                if(row.Phase=="applied"||row.Phase=="acked")return;
                if(row.Phase!="reserved")throw new InvalidOperationException("La recepción no tiene una reserva confirmada; no se aumentó el inventario.");
                // Local stock can be credited only after reconfirming the still-active operator's receipt grant.
                Actor(c,tx,row.UserId,"traspasos.recibir");
                // A different epoch means this database no longer matches the one the receipt was
                // prepared on, so no stock is credited.
                var req=row.Request;if(req.Epoch!=state.Epoch)throw new InvalidOperationException(RestoreMessage);
                // Each movement's reference joins the document id and the receipt id.
                foreach(var line in req.Lines){var p=Product(c,tx,line.DestinationProductId);ValidateQuantity(line.Quantity,p.Unidad);if(p.Unidad!=line.Unit)throw new InvalidOperationException("El producto cambió de unidad después de preparar la recepción; requiere revisión.");Move(c,tx,p,line.Quantity,row.UserId,"traspaso_entrada",row.DocumentId+"/"+id);}                
                // The counter is read after the moves and saved on both the receipt and the outbox
                // row.
                var seq=NextSequence(c,tx);
                c.Execute("UPDATE transfer_receipts SET phase='applied',local_sequence=@seq WHERE id=@id",new{id,seq},tx);
                // The receipt's payload digest also serves as the request hash, and the receipt id
                // doubles as the operation id.
                c.Execute("INSERT INTO transfer_outbox(operation_id,operation_type,document_id,receipt_id,payload,payload_hash,request_hash,local_sequence,created_utc)\n VALUES(@Id,'receipt',@DocumentId,@Id,@Payload,@PayloadHash,@PayloadHash,@seq,@now)",new{row.Id,row.DocumentId,row.Payload,row.PayloadHash,seq,now=Now()},tx);
                tx.Commit();
            }
        }
        /// <summary>
        /// Unacknowledged commands, in the order their stock changes were applied.
        /// </summary>
        public List<TransferOutboxEntry> PendingOutbox(){using(var c=factory.CreateOpenConnection())return c.Query<TransferOutboxEntry>("SELECT * FROM transfer_outbox WHERE acknowledged=0 ORDER BY local_sequence").ToList();}        
        public void Acknowledge(string operationId,long appliedSequence,long serverCheckpoint)
        {
            using(var c=factory.CreateOpenConnection())using(var tx=c.BeginTransaction()){
                var state=Writable(c,tx);var row=c.QuerySingleOrDefault<TransferOutboxEntry>("SELECT * FROM transfer_outbox WHERE operation_id=@operationId",new{operationId},tx);
                // The acknowledgement must name the sequence the row was queued with, and a
                // checkpoint between that sequence and the local counter. A row at 7 with local
                // counter 9 accepts checkpoints 7 to 9.
                if(row==null||row.LocalSequence!=appliedSequence||serverCheckpoint<appliedSequence||serverCheckpoint>state.LocalStockSequence)throw new InvalidOperationException(RestoreMessage);
                c.Execute("UPDATE transfer_outbox SET acknowledged=1 WHERE operation_id=@operationId",new{operationId},tx);
                // Only a receipt with this id in phase applied moves to acked; a dispatch id
                // matches no receipt.
                c.Execute("UPDATE transfer_receipts SET phase='acked' WHERE id=@operationId AND phase='applied'",new{operationId},tx);
                // MAX keeps server_ack_sequence from being lowered.
                c.Execute("UPDATE transfer_state SET server_ack_sequence=MAX(server_ack_sequence,@serverCheckpoint) WHERE id=1",new{serverCheckpoint},tx);
                tx.Commit();
            }
        }
        /// <summary>
        /// Moves the sync cursor forward only; a smaller value leaves it unchanged.
        /// </summary>
        public void SetCursor(long cursor){using(var c=factory.CreateOpenConnection())c.Execute("UPDATE transfer_state SET sync_cursor=MAX(sync_cursor,@cursor) WHERE id=1",new{cursor});}
        static TransferReturnRequest ReturnRequest(IDbConnection c,IDbTransaction tx,string id)
        {
            // Null when the document is not a return.
            var row=c.QuerySingleOrDefault("SELECT request_json,request_hash FROM transfer_return_links WHERE document_id=@id",new{id},tx);
            return row==null?null:Decode<TransferReturnRequest>((string)row.request_json,(string)row.request_hash);
        }
        public TransferReturnRequest ReturnRequest(string id)
        {
            GuidId(id);
            // The public copy reports the current local counter instead of the one saved with the
            // draft; State opens a second connection for it.
            using(var c=factory.CreateOpenConnection()){var request=ReturnRequest(c,null,id);if(request!=null)request.CurrentLocalSequence=State().LocalStockSequence;return request;}
        }
        /// <summary>
        /// A return must go back to the branch that sent the original, and the original must have
        /// been received here and not be a return itself. Per line, what applied or acked receipts
        /// credited, minus what reserved or dispatched returns other than ignore claim, is
        /// returnable: received 10 with 4 already dispatched leaves 6.
        /// </summary>
        static void ValidateLocalReturn(IDbConnection c,IDbTransaction tx,TransferLocalState state,TransferReturnRequest request,string destination,string ignore)
        {
            GuidId(request.OriginalTransferId);var original=Detail(c,tx,request.OriginalTransferId)??throw new InvalidOperationException("Sincroniza primero el envío original recibido.");
            if(original.BusinessId!=state.BusinessId||original.ToBranchId!=state.BranchId||original.FromBranchId!=destination||!string.IsNullOrEmpty(original.ReturnOfTransferId))throw new InvalidOperationException("La devolución debe regresar al origen del envío recibido de este negocio.");
            // A reason is required, and each product may appear only once.
            if(string.IsNullOrWhiteSpace(request.Reason)||request.Lines==null||request.Lines.Count<1||request.Lines.Select(x=>x.ProductId).Distinct().Count()!=request.Lines.Count)throw new ArgumentException("Escribe el motivo y elige productos distintos recibidos en este envío.");
            var received=c.Query<TransferLocalReceipt>("SELECT * FROM transfer_receipts WHERE document_id=@id AND phase IN ('applied','acked')",new{id=request.OriginalTransferId},tx).SelectMany(x=>x.Request.Lines).ToList();
            var reserved=c.Query("SELECT request_json,request_hash FROM transfer_return_links WHERE original_id=@id AND phase IN ('reserved','dispatched') AND document_id<>@ignore",new{id=request.OriginalTransferId,ignore=ignore??""},tx).SelectMany(x=>Decode<TransferReturnRequest>((string)x.request_json,(string)x.request_hash).Lines).ToList();
            foreach(var line in request.Lines){var p=Product(c,tx,line.ProductId);ValidateQuantity(line.Quantity,p.Unidad);decimal total=received.Where(x=>x.LineNumber==line.OriginalLineNumber&&x.DestinationProductId==line.ProductId&&x.Unit==line.Unit).Sum(x=>x.Quantity),used=reserved.Where(x=>x.OriginalLineNumber==line.OriginalLineNumber&&x.ProductId==line.ProductId).Sum(x=>x.Quantity);if(p.Unidad!=line.Unit||line.Quantity>total-used)throw new InvalidOperationException("Sólo puedes devolver cantidades recibidas y todavía no devueltas de ese producto.");}
        }
        // Stores an unapproved return draft; stock does not move until Dispatch.
        public TransferDocument SaveReturnDraft(string originalId,IList<TransferReturnLine> lines,string reason,int userId,string operationId)
        {
            // Detail checks the id format and throws when the original is not cached locally.
            var original=Detail(originalId)??throw new InvalidOperationException("No se encontró el envío recibido.");if(lines==null||lines.Any(x=>x==null))throw new ArgumentException("Revisa las líneas de la devolución.");
            // New line objects are built, so the stored request does not share instances with the
            // caller's list.
            var request=new TransferReturnRequest{OriginalTransferId=originalId,Lines=lines.Select(x=>new TransferReturnLine{OriginalLineNumber=x.OriginalLineNumber,ProductId=x.ProductId,Unit=x.Unit,Quantity=x.Quantity}).ToList()};
            // The destination is the original sender, and the branch names are swapped because the
            // return travels the opposite way.
            return SaveDraft(operationId,original.FromBranchId,lines.Select(x=>new TransferSendItem{ProductId=x.ProductId,Quantity=x.Quantity}).ToList(),reason,userId,request,original.ToBranchName,original.FromBranchName);
        }
        /// <summary>
        /// Records the server's decision on a return draft as reserved or cancelled. The document
        /// must still be a draft, and exactly one link row in phase draft, reserved or cancelled
        /// must change, so a dispatched return is refused.
        /// </summary>
        public void MarkReturnReservation(string id,bool cancelled)
        {
            using(var c=factory.CreateOpenConnection())using(var tx=c.BeginTransaction()){var state=Writable(c,tx);if((Detail(c,tx,id)??throw new InvalidOperationException("No se encontró el borrador de devolución.")).Status!="draft")throw new InvalidOperationException("Esta devolución ya tiene movimientos de inventario; conserva el documento y sincroniza.");
             if(c.Execute("UPDATE transfer_return_links SET phase=@phase WHERE document_id=@id AND phase IN ('draft','reserved','cancelled')",new{id,phase=cancelled?"cancelled":"reserved"},tx)!=1)throw new InvalidOperationException("No se encontró la devolución que autorizaste.");tx.Commit();}
        }
    }
}
