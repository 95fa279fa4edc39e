/*
 * Serves the requests that paired cash-register terminals send to the host: pairing, cashier
 * login, product search, opening and closing boxes, sales, returns, suspended tickets and invoice
 * status. Execute holds one lock for each request. Inside it, ExecuteLocked checks the protocol
 * version and host license and authenticates the device token. Except for pair and login, it also
 * requires an unexpired in-memory session whose saved password hash still matches the user. Sales
 * and suspended tickets are keyed by an operation GUID plus a content hash, so a resend returns
 * the recorded result rather than a second record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using Dapper;
using RenveRen.Core.Dtos;
using RenveRen.Core.Models;
using RenveRen.Data.Repositories;
using RenveRen.Licensing;
using RenveRen.Services;

namespace RenveRen.App.Multicaja
{
    public sealed class Hub : IDisposable
    {
        /// <summary>
        /// The gate serializes every request and revocation. Epoch is a new GUID per Hub instance,
        /// so revision strings from different instances never match.
        /// </summary>
        private readonly AppServices app; private readonly Func<bool> hostLicensed; private readonly Func<string,string,bool> licenseValid; private readonly object gate=new object(); private readonly string epoch=Guid.NewGuid().ToString("N");
        /// <summary>
        /// Only one pairing code is live at a time. Each session maps a random token to its device,
        /// user, the password hash seen at login and a UTC expiry.
        /// </summary>
        private string pairingCode; private DateTime pairingUntil; private int pairFailures; private readonly Dictionary<string,Session> sessions=new Dictionary<string,Session>(); private sealed class Session{public string Device;public int User;public string Credential;public DateTime Until;}
        private readonly IDbConnection revisionConnection;
        /// <summary>
        /// Shared row shape for both idempotency tables: SaleId holds venta_id from red_ventas or
        /// pendiente_id from red_pendientes.
        /// </summary>
        private sealed class Receipt { public string Content { get; set; } public int SaleId { get; set; } }
        public Hub(AppServices app,Func<bool> hostLicensed,Func<string,string,bool> licenseValid){this.app=app;this.hostLicensed=hostLicensed;this.licenseValid=licenseValid;revisionConnection=app.Factory.CreateOpenConnection();}
        public void Dispose(){lock(gate)revisionConnection.Dispose();}
        /// <summary>
        /// The signature must verify, and the key's machine hash as hex without dashes must equal
        /// machine exactly: bytes AB 01 give "AB01". The key must also be perpetual or expire today
        /// or later.
        /// </summary>
        public static bool VerifyLicense(string key,string machine)
        {
            LicenseData data;string error;
            return LicenseManager.Verificar(key,out data,out error)&&string.Equals(BitConverter.ToString(data.MachineHash).Replace("-",""),machine,StringComparison.Ordinal)&&(data.EsPerpetua||data.FechaExpiracion.Value.Date>=DateTime.Today);
        }
        /// <summary>
        /// Replaces any earlier code, resets failures and allows five minutes. The '/' and '+'
        /// characters are stripped before the 12 characters are taken.
        /// </summary>
        public string OpenPairing(){lock(gate){pairingCode=Wire.RandomToken().Replace("/","").Replace("+","").Substring(0,12);pairingUntil=DateTime.UtcNow.AddMinutes(5);pairFailures=0;return pairingCode;}}
        public List<Device> Devices(){using(var c=app.Factory.CreateOpenConnection())return c.Query<Device>("SELECT equipo AS Id, nombre AS Name, revocado AS Revoked FROM red_equipos").ToList();}
        public int OpenBoxes(){using(var c=app.Factory.CreateOpenConnection())return c.ExecuteScalar<int>("SELECT COUNT(*) FROM red_cajas r JOIN caja_sesiones s ON s.id=r.caja_id WHERE s.estado='abierta'");}
        /// <summary>
        /// Only sets the flag. Existing sessions stay in memory, but later requests fail the
        /// Revoked check before any session is used.
        /// </summary>
        public void Revoke(string device){lock(gate){using(var c=app.Factory.CreateOpenConnection())c.Execute("UPDATE red_equipos SET revocado = 1 WHERE equipo = @device",new{device});}}
        /// <summary>
        /// Validation-type exceptions send their own message back. Any other failure sends a
        /// generic message telling the cashier to keep the ticket and check its status before
        /// charging again.
        /// </summary>
        public Response Execute(Request r){lock(gate)try{return ExecuteLocked(Wire.Decode<Request>(Wire.Encode(r)));}catch(Exception ex)when(ex is InvalidOperationException||ex is ArgumentException||ex is VentaException){return new Response{Error=ex.Message};}catch{return new Response{Error="No se pudo confirmar la operación. Conserva el ticket y consulta su estado antes de volver a cobrar."};}}
        private Response ExecuteLocked(Request r)
        {
            // The host's own license is checked before every action, pair included.
            if(r==null||r.Version!=1)throw new InvalidOperationException("Actualiza las cajas a una versión compatible.");
            if(!hostLicensed())throw new InvalidOperationException("El servidor necesita una licencia activada y vigente.");
            if(r.Action=="pair")return Pair(r);
            Device d;using(var c=app.Factory.CreateOpenConnection())d=c.QuerySingleOrDefault<Device>("SELECT equipo AS Id, nombre AS Name, token_hash AS TokenHash, licencia AS License, revocado AS Revoked FROM red_equipos WHERE equipo = @Device",r);
            // The token is compared by hash. An unknown, revoked, wrongly tokened or unlicensed
            // device all get the same message.
            if(d==null||d.Revoked||!Wire.EqualsSecret(d.TokenHash,Wire.Hash(Encoding.UTF8.GetBytes(r.DeviceToken??""))) || !licenseValid(d.License,d.Id))throw new InvalidOperationException("Caja no autorizada, revocada o sin licencia vigente.");
            if(r.Action=="login"){
                    // Above 256 sessions, expired ones are pruned first, and login is refused only
                    // if the count is still above 256.
                    if(sessions.Count>256)foreach(var old in sessions.Where(x=>x.Value.Until<DateTime.UtcNow).Select(x=>x.Key).ToList())sessions.Remove(old);
                    if(sessions.Count>256)throw new InvalidOperationException("Cierra sesiones antiguas antes de continuar.");
                    string why;var u=app.Auth.Login(r.Name,r.Password,out why);if(u==null)throw new InvalidOperationException(why);
                    if(u.RequiereCambioPassword)throw new InvalidOperationException("Cambia la contraseña inicial en el servidor antes de conectar esta caja.");
                    // Only one session per device: a new login drops any earlier session on this
                    // terminal, even another cashier's.
                    foreach(var k in sessions.Where(x=>x.Value.Device==d.Id).Select(x=>x.Key).ToList())sessions.Remove(k);
                    string s=Wire.RandomToken();sessions[s]=new Session{Device=d.Id,User=u.Id,Credential=u.PasswordHash,Until=DateTime.UtcNow.AddHours(12)};return new Response{Ok=true,Token=s,UserId=u.Id,Name=u.Nombre};}
            // The session must exist, be unexpired and belong to this device, so a token copied to
            // another terminal fails.
            Session session;if(r.Session==null||!sessions.TryGetValue(r.Session,out session)||session.Device!=d.Id||session.Until<DateTime.UtcNow)throw new InvalidOperationException("Inicia sesión de nuevo en esta caja.");
            // Rechecked on every request, so deactivating a user or changing their password ends
            // that user's sessions at once.
            var user=app.Usuarios.ObtenerPorId(session.User);if(user==null||!user.Activo||!Wire.EqualsSecret(session.Credential,user.PasswordHash))throw new InvalidOperationException("El usuario ya no tiene acceso.");
            var permissions=app.Auth.ObtenerPermisos(user.Id);
            if(r.Action=="logout"){sessions.Remove(r.Session);return new Response{Ok=true};}
            // Returns up to 40 products with cost zeroed and the active promotion price in place
            // of the base price. ValidateLines later demands this same price.
            if(r.Action=="search"){var list=app.Productos.Buscar(r.Search??"",40);foreach(var p in list){p.Costo=0m;p.PrecioVenta=app.Promociones.PrecioVigente(p.Id)??p.PrecioVenta;}return new Response{Ok=true,Products=list};}
            // The open box is reported only if red_cajas links it to this device. Revision changes
            // when host data changes or when the Hub is recreated.
            if(r.Action=="status"){using(var c=app.Factory.CreateOpenConnection()){var box=app.Caja.ObtenerAbiertaDeUsuario(user.Id);if(box!=null&&c.ExecuteScalar<int>("SELECT COUNT(*) FROM red_cajas WHERE caja_id=@Id AND equipo=@device",new{Id=box.Id,device=d.Id})==0)box=null;return new Response{Ok=true,Box=box,Name=app.Config.NegocioNombre,Revision=epoch+":"+revisionConnection.ExecuteScalar<long>("PRAGMA data_version")};}}
            // An existing open box must already be linked to this device, or OwnBox throws.
            // Otherwise, opening is refused while another open box is linked here.
            if(r.Action=="open"){var mine=app.Caja.ObtenerAbiertaDeUsuario(user.Id);if(mine!=null){OwnBox(mine.Id,user.Id,d.Id);return new Response{Ok=true,Box=mine};}using(var c=app.Factory.CreateOpenConnection())if(c.ExecuteScalar<int>("SELECT COUNT(*) FROM red_cajas r JOIN caja_sesiones s ON s.id=r.caja_id WHERE r.equipo=@Id AND s.estado='abierta'",d)>0)throw new InvalidOperationException("Otro cajero tiene una caja abierta en este equipo. Debe cerrar su turno.");var cajas=new CajaRepository(app.Factory);if(r.Amount<0)throw new ArgumentException("El fondo no puede ser negativo.");return new Response{Ok=true,Box=cajas.ObtenerPorId(cajas.AbrirCajaEnEquipo(user.Id,r.Amount,d.Id))};}
            if(r.Action=="update-check"){
                if(!permissions.Contains("configuracion.editar"))throw new InvalidOperationException("Necesitas permiso de Configuración para actualizar.");
                using(var c=app.Factory.CreateOpenConnection()) if(c.ExecuteScalar<int>("SELECT COUNT(*) FROM red_cajas r JOIN caja_sesiones s ON s.id=r.caja_id WHERE r.equipo=@Id AND s.estado='abierta'",d)>0)throw new InvalidOperationException("Haz el corte de esta caja antes de actualizar.");
                return new Response{Ok=true};
            }
            if(r.Action=="fiscal-status"){
                if(!permissions.Contains("facturacion.ver"))throw new InvalidOperationException("No tienes permiso para consultar facturas.");
                if(r.SaleId<=0)throw new ArgumentException("La venta para consultar no es válida.");
                if(app.Ventas.ObtenerPorId(r.SaleId)==null)throw new InvalidOperationException("No se encontró la venta solicitada.");
                return new Response{Ok=true,Fiscal=FiscalStatus(r.SaleId,app.Fiscal.ObtenerPorVenta(r.SaleId))};
            }
            if(r.Action=="fiscal-prepare"){
                if(!permissions.Contains("facturacion.emitir"))throw new InvalidOperationException("No tienes permiso para preparar facturas.");
                if(r.SaleId<=0||r.ClientId<=0)throw new ArgumentException("Selecciona una venta y un cliente fiscal válidos.");
                var client=app.Clientes.ObtenerPorId(r.ClientId);if(client==null||!client.Activo)throw new InvalidOperationException("El cliente fiscal no existe o está inactivo.");
                return new Response{Ok=true,Fiscal=FiscalStatus(r.SaleId,app.Fiscal.PrepararFactura(r.SaleId,client,user.Id))};
            }
            if(r.Action=="return-get"||r.Action=="return-sale"){
                if(!permissions.Contains("venta.cancelar"))throw new InvalidOperationException("No tienes permiso para devoluciones.");
                int saleId=r.SaleId;
                // return-get finds the sale by the folio in r.Search, while return-sale uses
                // r.SaleId directly.
                if(r.Action=="return-get")using(var c=app.Factory.CreateOpenConnection())saleId=c.ExecuteScalar<int>("SELECT id FROM ventas WHERE folio=@Search",r);
                var sale=app.Ventas.ObtenerPorId(saleId);if(sale==null)throw new InvalidOperationException("No se encontró ese folio.");
                foreach(var l in sale.Detalles) l.CostoUnitario=0m; // Los cajeros ven precios, nunca utilidades.
                if(r.Action=="return-get")return new Response{Ok=true,Sale=sale};
                // An already cancelled sale returns Ok with a warning and no Refund, so a repeated
                // request pays nothing twice. This check runs before OwnBox.
                if(sale.Estado=="cancelada")return new Response{Ok=true,Name="Esta devolución ya está registrada. No entregues dinero otra vez."};
                OwnBox(r.Box,user.Id,d.Id);if(string.IsNullOrWhiteSpace(r.Name)||r.Name.Length>500)throw new ArgumentException("Escribe el motivo de la devolución (máximo 500 caracteres).");
                return new Response{Ok=true,Refund=app.Ventas.Cancelar(saleId,user.Id,r.Name,true,r.Box)};
            }
            if(r.Action=="pending-list")return new Response{Ok=true,Tickets=app.Pendientes.Listar().Take(100).ToList()};
            if(r.Action=="pending-get"){var p=app.Pendientes.ObtenerPorId(r.PendingId??0);if(p==null)throw new InvalidOperationException("El ticket ya fue cobrado o eliminado.");return new Response{Ok=true,PendingTicket=p};}
            // Keyed by device plus operation GUID, with the hash covering only lines and discount.
            // A match returns the stored id, and a different hash is rejected. pending-receipt
            // only asks whether a save happened. New saves need at least one validated line.
            if(r.Action=="pending-save"||r.Action=="pending-receipt"){Guid id;if(!Guid.TryParse(r.Operation,out id)||!r.PendingId.HasValue)throw new ArgumentException("Ticket pendiente no válido.");var content=Wire.Hash(Wire.Encode(new SaleContent{Lines=r.Lines,Discount=r.Discount}));using(var c=app.Factory.CreateOpenConnection()){var existing=c.QuerySingleOrDefault<Receipt>("SELECT contenido AS Content, pendiente_id AS SaleId FROM red_pendientes WHERE equipo=@Device AND operacion=@Operation",r);if(existing!=null){if(!Wire.EqualsSecret(existing.Content,content))throw new InvalidOperationException("El identificador pertenece a otro ticket.");return new Response{Ok=true,SavedPendingId=existing.SaleId};}}if(r.Action=="pending-receipt")return new Response{Ok=true};ValidateLines(r,permissions);if(r.Lines.Count==0)throw new ArgumentException("Agrega productos antes de suspender.");return new Response{Ok=true,SavedPendingId=app.Pendientes.Guardar(new Pendiente{UsuarioId=user.Id,Numero=0,Etiqueta="Caja "+d.Name,Lineas=r.Lines,DescuentoGeneral=r.Discount,RedEquipo=d.Id,RedOperacion=r.Operation,RedContenido=content})};}
            // Validates the ticket and reloads configuration as a sale does, but returns only the
            // total, carried in Change.
            if(r.Action=="quote"){ValidateLines(r,permissions);app.Config.Recargar();app.Ventas.ValidarPreparacionFiscal(r.Lines);return new Response{Ok=true,Change=app.Ventas.CalcularTotales(r.Lines,r.Discount).Total};}
            if(r.Action=="sale"||r.Action=="receipt"){
                Guid id;if(!Guid.TryParse(r.Operation,out id))throw new ArgumentException("Identificador de cobro no válido.");
                // Box, lines, payments, discount and pending id are hashed, so changing any of
                // them under the same GUID counts as a different ticket.
                var content=Wire.Hash(Wire.Encode(new SaleContent{Box=r.Box,Lines=r.Lines,Payments=r.Payments,Discount=r.Discount,PendingId=r.PendingId}));
                Receipt receipt;using(var c=app.Factory.CreateOpenConnection())receipt=c.QuerySingleOrDefault<Receipt>("SELECT contenido AS Content, venta_id AS SaleId FROM red_ventas WHERE equipo=@Device AND operacion=@Operation",r);
                Venta v;decimal cambio,entregado;
                if(receipt!=null){
                    // Compatibilidad: comprobantes creados con una versión anterior no contenían pendiente_id.
                    bool sameLegacyBody=!r.PendingId.HasValue&&Wire.EqualsSecret(receipt.Content,Wire.Hash(Wire.Encode(new LegacySaleContent{Box=r.Box,Lines=r.Lines,Payments=r.Payments,Discount=r.Discount})));
                    if(!Wire.EqualsSecret(receipt.Content,content)&&!sameLegacyBody)throw new InvalidOperationException("Este identificador pertenece a otro ticket. Revisa el cobro anterior.");
                    // On a replay, the sale must belong to this cashier. Change is recomputed from
                    // the resent payments: 100 paid on 87.50 gives 12.50.
                    v=app.Ventas.ObtenerPorId(receipt.SaleId);if(v.UsuarioId!=user.Id)throw new InvalidOperationException("El cobro pertenece a otro cajero.");
                    entregado=r.Payments.Sum(x=>x.Monto);cambio=entregado-v.Total;
                }else{
                    // receipt returns Ok without Sale when nothing was recorded. A new sale needs
                    // an owned open box, 1 to 300 lines and at most 10 payments.
                    if(r.Action=="receipt")return new Response{Ok=true};OwnBox(r.Box,user.Id,d.Id);if(r.Lines==null||r.Lines.Count<1||r.Lines.Count>300||r.Payments==null||r.Payments.Count>10)throw new ArgumentException("Ticket no válido.");ValidateLines(r,permissions);app.Config.Recargar();
                    v=app.Ventas.RegistrarVenta(r.Lines,r.Payments,r.Discount,user.Id,r.Box,r.PendingId,out cambio,r.Operation,d.Id,content);
                    entregado=r.Payments.Sum(x=>x.Monto);
                }
                var ticket=app.Ventas.ConstruirTicket(v,user.Nombre,entregado,cambio);ticket.LogoPng=null;return new Response{Ok=true,Sale=v,Change=cambio,Ticket=ticket};}
            // Every later action, unknown ones included, needs r.Box open for this cashier on this
            // device.
            OwnBox(r.Box,user.Id,d.Id);
            if(r.Action=="summary")return new Response{Ok=true,Summary=app.Caja.CalcularResumen(r.Box)};
            if(r.Action=="close") {if(!permissions.Contains("caja.corte"))throw new InvalidOperationException("No tienes permiso para hacer corte.");return new Response{Ok=true,Cut=app.Caja.CerrarCaja(r.Box,r.Amount,user.Id)};}
            throw new InvalidOperationException("Operación de red no disponible.");
        }
        /// <summary>
        /// A missing invoice becomes Exists=false with status sin_factura.
        /// </summary>
        private static FiscalNetworkStatus FiscalStatus(int saleId,FiscalComprobante invoice)
        {
            return invoice==null?new FiscalNetworkStatus{Exists=false,SaleId=saleId,Status="sin_factura"}:new FiscalNetworkStatus{Exists=true,SaleId=saleId,InvoiceId=invoice.Id,LocalFolio=invoice.FolioLocal,Status=invoice.Estado,Uuid=invoice.Uuid,Total=invoice.Total,UpdatedAt=invoice.FechaActualizacion};
        }
        /// <summary>
        /// Any discount needs venta.descuento. Each line's descriptive fields and prices are
        /// overwritten from the catalog, so terminal-sent values are not kept.
        /// </summary>
        private void ValidateLines(Request r,ICollection<string> permissions)
        {
            if(r.Lines==null||r.Lines.Count>300||r.Lines.Any(x=>x==null)||r.Discount<0)throw new ArgumentException("Ticket no válido.");
            if(r.Discount>0||r.Lines.Any(x=>x.Descuento>0)) { if(!permissions.Contains("venta.descuento"))throw new InvalidOperationException("No tienes permiso para descuentos."); }
            // Quantity must be positive, and whole unless the unit is granel (1.5 pieces fails).
            // The discount must lie between zero and quantity times price. The price must equal
            // the current promotion or sale price.
            foreach(var l in r.Lines){if(l.Cantidad<=0||l.Descuento<0||l.Descuento>l.Cantidad*l.PrecioUnitario)throw new ArgumentException("Cantidad o descuento no válido.");var p=app.Productos.ObtenerPorId(l.ProductoId);if(p==null||!p.Activo)throw new InvalidOperationException("Producto no disponible.");if(!string.Equals(p.Unidad,"granel",StringComparison.OrdinalIgnoreCase)&&l.Cantidad!=decimal.Truncate(l.Cantidad))throw new InvalidOperationException("La cantidad por pieza debe ser entera.");var current=app.Promociones.PrecioVigente(p.Id)??p.PrecioVenta;if(l.PrecioUnitario!=current)throw new InvalidOperationException("Cambió el precio de "+p.Nombre+". Retíralo y vuelve a agregarlo antes de cobrar.");l.Nombre=p.Nombre;l.Unidad=p.Unidad;l.CodigoBarras=p.CodigoBarras;l.PrecioNormal=current;l.PrecioMayoreo=p.PrecioMayoreo;l.EsPromocion=current!=p.PrecioVenta;}
            // Lines of 2 × 10 with a line discount of 3 allow a general discount of up to 17.
            if(r.Discount>r.Lines.Sum(x=>x.Cantidad*x.PrecioUnitario-x.Descuento))throw new ArgumentException("El descuento supera el importe del ticket.");
        }
        private Response Pair(Request r)
        {
            // A code works only within five minutes of OpenPairing and only until five wrong
            // attempts.
            if(pairingCode==null||DateTime.UtcNow>pairingUntil||pairFailures>=5)throw new InvalidOperationException("Abre una nueva vinculación desde el servidor.");
            if(!Wire.EqualsSecret(pairingCode,r.Code)){pairFailures++;throw new InvalidOperationException("Código de vinculación incorrecto.");}
            if(string.IsNullOrWhiteSpace(r.Name)||r.Name.Length>60||!licenseValid(r.License,r.Device))throw new InvalidOperationException("Se requiere el nombre de caja y una licencia válida para este equipo.");
            // The terminal's device id may not equal the host's own machine hash in the same hex
            // form.
            if(r.Device==BitConverter.ToString(MachineFingerprint.ObtenerHash()).Replace("-",""))throw new InvalidOperationException("La terminal necesita una licencia distinta a la del servidor.");
            // Re-pairing replaces the name, token hash and license and clears revocation. Only the
            // token's hash is stored.
            string token=Wire.RandomToken();using(var c=app.Factory.CreateOpenConnection())c.Execute(@"INSERT INTO red_equipos(equipo,nombre,token_hash,licencia,revocado) VALUES(@Device,@Name,@hash,@License,0)
                ON CONFLICT(equipo) DO UPDATE SET nombre=excluded.nombre,token_hash=excluded.token_hash,licencia=excluded.licencia,revocado=0",new{r.Device,r.Name,r.License,hash=Wire.Hash(Encoding.UTF8.GetBytes(token))});
            // Clearing the code makes it single-use.
            pairingCode=null;return new Response{Ok=true,Token=token,Name=app.Config.NegocioNombre};
        }
        private void OwnBox(int box,int user,string device)
        {
            // Exactly one row must match: the box is open, owned by the user and linked to the
            // device.
            using(var c=app.Factory.CreateOpenConnection())if(c.ExecuteScalar<int>("SELECT COUNT(*) FROM caja_sesiones s JOIN red_cajas r ON r.caja_id=s.id WHERE s.id=@box AND s.usuario_id=@user AND s.estado='abierta' AND r.equipo=@device",new{box,user,device})!=1)throw new InvalidOperationException("La caja no está abierta en este equipo y usuario.");
        }
    }
}
