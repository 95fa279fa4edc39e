/*
 * Enrolls this installation for emailed sales reports and then builds and delivers those reports
 * from a local queue. Settings are kept as one JSON row (id 1) in informes_config. Enrollment goes
 * either through Begin then Confirm on the same instance, which keep the pending request in fields
 * between the two calls, or through PrepareSharedIdentity, SharedConsent and ApplyShared with a
 * services plan. Once enabled, Tick calls Generate to turn new cash cuts, finished days and
 * finished weeks into documents in informes_envios. It then posts up to five due rows, or polls
 * their status, and records each outcome.
 */
using Dapper;
using Dalrarel.Access;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Reports;
using Dalrarel.Access.SharedServices;
using RenveRen.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RenveRen.Services
{
 public sealed class EmailReportService
 {
  private readonly IDbConnectionFactory factory;
  private readonly IReportIdentity identity;
  private readonly EmailReportClient remote;
  private readonly AppSession session;
  private readonly string machine;
  /// <summary>
  /// When true, this machine is not the primary: Begin, Confirm and the shared-plan methods throw,
  /// and IsPrimary is false.
  /// </summary>
  private readonly bool secondary;
  /// <summary>
  /// Guard flag for Tick, set to 1 through Interlocked while a tick runs and reset in its finally
  /// block.
  /// </summary>
  private int running;
  /// <summary>
  /// Enrollment built by Begin and read by Confirm. Both clear it, so a Confirm without a fresh
  /// Begin on this instance is rejected.
  /// </summary>
  private Enrollment pending;
  private string pendingRequestId;
  /// <summary>
  /// Written only by Tick: null after a tick that got past preparation, and a fixed message when
  /// settings, generation or the connection failed.
  /// </summary>
  public string LastBackgroundError { get; private set; }
  /// <summary>
  /// Optional hook awaited before Begin, before Test, and before generation and each send in Tick.
  /// </summary>
  public Func<Task> EnsureCloudPrimary { get; set; }
  /// <summary>
  /// Awaited after Confirm or ApplyShared has committed the new settings.
  /// </summary>
  public Func<Task> AfterVerified { get; set; }
  public Action RetireIdentity { get; set; }
  /// <summary>
  /// Returns null while no client id is stored. Once enrolled, only the primary may sign a proof
  /// that ties the given owner and database to this report database id.
  /// </summary>
  public SignedRequest CloudProof(string owner, string database)
  {
   var s = Settings();
   if (string.IsNullOrEmpty(s.ClientId)) return null;
   if (!IsPrimary(s)) throw new InvalidOperationException("Autoriza la nube desde la principal que verificó los informes de esta sucursal.");
   return identity.Sign("cloud/bind", new CloudReportProof { OwnerId = owner, DatabaseId = database, ReportDatabaseId = s.DatabaseId, Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
  }
  /// <summary>
  /// Removes the settings row and cancels every pending or accepted delivery in one transaction,
  /// clearing the stored content. After this, Settings returns defaults, so IsPrimary is false and
  /// Tick sends nothing.
  /// </summary>
  public void RetireForCloudTransfer()
  {
   using (var c = factory.CreateOpenConnection())
   using (var tx = c.BeginTransaction())
   {
    c.Execute("DELETE FROM informes_config;UPDATE informes_envios SET estado='cancelado',contenido='',error='Cambio de principal: verifica el correo de nuevo' WHERE estado IN ('pendiente','aceptado')", transaction: tx);
    tx.Commit();
   }
   // The identity callback runs only after the commit, so a failed transaction leaves the identity
   // in place.
   RetireIdentity?.Invoke();
  }
  public EmailReportService(IDbConnectionFactory factory, IReportIdentity identity, EmailReportClient remote, AppSession session, string machine, bool secondary)
  { this.factory = factory; this.identity = identity; this.remote = remote; this.session = session; this.machine = machine; this.secondary = secondary; }
  /// <summary>
  /// Opens its own connection. A missing row yields a new EmailReportSettings with its defaults
  /// instead of null.
  /// </summary>
  public EmailReportSettings Settings()
  {
   using (var c = factory.CreateOpenConnection())
   {
    var json = c.ExecuteScalar<string>("SELECT json FROM informes_config WHERE id=1");
    return json == null ? new EmailReportSettings() : WireJson.Decode<EmailReportSettings>(Encoding.UTF8.GetBytes(json));
   }
  }
  /// <summary>
  /// All four tests must hold. Settings saved by a different machine name fail even when the client
  /// id matches.
  /// </summary>
  public bool IsPrimary(EmailReportSettings s) { return !secondary && identity.Exists && s.ClientId == identity.ClientId && s.PrimaryMachine == machine; }
  /// <summary>
  /// Requires an authenticated session plus both the configuration-edit and report-view
  /// permissions.
  /// </summary>
  private void RequireAdmin() { if (!session.Autenticado || !session.TienePermiso("configuracion.editar") || !session.TienePermiso("reportes.ver")) throw new InvalidOperationException("Necesitas permiso de configuración y reportes para modificar los envíos."); }
  /// <summary>
  /// Null becomes empty; the trimmed text must be 1 to 100 characters with no control characters.
  /// The field phrase is spliced into the error message.
  /// </summary>
  private static string Label(string text, string field){ text=(text??"").Trim(); if(text.Length<1||text.Length>100||text.Any(char.IsControl))throw new ArgumentException("Escribe "+field+" (máximo 100 caracteres)."); return text;}
  public async Task<ReportResponse> Begin(string business,string branch,string email)
  {
   // The earlier pending state is dropped first, so a Begin that fails midway leaves nothing for
   // Confirm to accept.
   RequireAdmin(); pending=null; pendingRequestId=null;
   if(secondary)throw new InvalidOperationException("Abre esta configuración en la computadora principal, donde están los datos locales de la sucursal.");
   if(EnsureCloudPrimary!=null)await EnsureCloudPrimary();
   // The identity must exist before its installation id and key parts are copied into the
   // enrollment below.
   identity.Create();
   // INSERT OR IGNORE keeps the first generated database id, so every later call reads back the
   // same value.
   string databaseId; using(var c=factory.CreateOpenConnection()){c.Execute("INSERT OR IGNORE INTO configuracion(clave,valor) VALUES('informes.base-id',@id)",new{id=Guid.NewGuid().ToString("N")});databaseId=c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave='informes.base-id'");}
   // The timestamp and random nonce make each signed start request distinct.
   pending=new Enrollment{Business=Label(business,"el nombre del negocio"),Branch=Label(branch,"el nombre de la sucursal"),Email=EmailAccessService.NormalizeEmail(email),DatabaseId=databaseId,InstallationId=identity.InstallationId,Modulus=identity.Modulus,Exponent=identity.Exponent,Timestamp=DateTimeOffset.UtcNow.ToUnixTimeSeconds(),Nonce=Guid.NewGuid().ToString("N")};
   // The request id is stored only after the post returns; a failed post leaves pendingRequestId
   // null.
   var r=await remote.Post("enroll/start",identity.Sign("enroll/start",pending)); pendingRequestId=r.RequestId; return r;
  }
  public async Task Confirm(string requestId,string code,EmailReportSettings choices)
  {
   RequireAdmin();
   // The request id must match the one Begin stored on this same instance.
   if(secondary||pending==null||requestId!=pendingRequestId)throw new InvalidOperationException("Solicita primero un código desde la computadora principal.");
   if(choices==null)throw new ArgumentException("Selecciona los informes que deseas recibir.");
   // Enabled is forced on before validation, so at least one report kind must be chosen.
   choices.Enabled=true; ValidateChoices(choices);
   var r=await remote.Post("enroll/confirm",identity.Sign("enroll/confirm",new Confirmation{RequestId=requestId,Code=(code??"").Trim(),Timestamp=DateTimeOffset.UtcNow.ToUnixTimeSeconds()}));
   Guid branch;
   // The reply must name this identity's client and give a branch id as 32 hex digits ("N"
   // format).
   if(r.ClientId!=identity.ClientId||!Guid.TryParseExact(r.BranchId,"N",out branch))throw new InvalidOperationException("La autorización no corresponde a este equipo.");
   using(var c=factory.CreateOpenConnection())using(var tx=c.BeginTransaction())
   {
    var current=SettingsIn(c,tx);
    // Identity and destination fields come from the reply and the pending enrollment, overwriting
    // whatever the caller put in choices.
    choices.ClientId=r.ClientId;choices.BranchId=r.BranchId;choices.DatabaseId=pending.DatabaseId;choices.Business=pending.Business;choices.Branch=pending.Branch;choices.Email=pending.Email;choices.PrimaryMachine=machine;choices.Enabled=true;
    // Re-enrolling the same client and branch keeps the cursors. Otherwise they start at the
    // present, so past cuts, days and weeks are not sent.
    bool same=(current.ClientId==choices.ClientId&&current.BranchId==choices.BranchId);
    choices.LastCut=same?current.LastCut:c.ExecuteScalar<int>("SELECT COALESCE(MAX(id),0) FROM cortes_caja",transaction:tx);
    choices.LastDay=same?current.LastDay:DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
    // If today is a Wednesday, Monday(today) is two days back and LastWeek is the Monday before
    // that. Generate therefore first reports the week that began this Monday.
    choices.LastWeek=same?current.LastWeek:Monday(DateTime.Today).AddDays(-7).ToString("yyyy-MM-dd");
    // Unsent rows are cancelled because the destination changed. Accepted rows are left alone and
    // keep being polled.
    c.Execute("UPDATE informes_envios SET estado='cancelado',contenido='',error='Configuración de destino actualizada' WHERE estado='pendiente'",transaction:tx);
    Save(c,tx,choices);tx.Commit();
   }
   pending=null;pendingRequestId=null;
   if(AfterVerified!=null)await AfterVerified();
  }
  public void SaveChoices(EmailReportSettings choices) { RequireAdmin();ValidateChoices(choices);
   // Only the schedule fields are copied onto the stored settings, so identity, destination and
   // cursors stay as enrolled. The primary check is made inside the same transaction as the write.
   using(var c=factory.CreateOpenConnection())using(var tx=c.BeginTransaction()){var current=SettingsIn(c,tx);if(!IsPrimary(current))throw new InvalidOperationException("Modifica los informes desde la computadora principal que verificó el correo.");current.Enabled=choices.Enabled;current.Cuts=choices.Cuts;current.Daily=choices.Daily;current.Weekly=choices.Weekly;current.Alerts=choices.Alerts;current.Hour=choices.Hour;Save(c,tx,current);tx.Commit();}
  }
  private static void ValidateChoices(EmailReportSettings s)
  {
   // A null settings object also lands here and gets the hour message.
   if(s==null||s.Hour<0||s.Hour>23)throw new ArgumentException("Selecciona una hora entre 0 y 23.");
   // Alerts alone do not count as a report kind.
   if(s.Enabled&&!s.Cuts&&!s.Daily&&!s.Weekly)throw new ArgumentException("Selecciona al menos un tipo de informe.");
  }
  /// <summary>
  /// Same read as Settings, but on the caller's transaction, so a read-modify-write happens
  /// atomically.
  /// </summary>
  private static EmailReportSettings SettingsIn(IDbConnection c,IDbTransaction tx){ var j=c.ExecuteScalar<string>("SELECT json FROM informes_config WHERE id=1",transaction:tx); return j==null?new EmailReportSettings():WireJson.Decode<EmailReportSettings>(Encoding.UTF8.GetBytes(j)); }
  private static void Save(IDbConnection c,IDbTransaction tx,EmailReportSettings s){ c.Execute("INSERT OR REPLACE INTO informes_config(id,json) VALUES(1,@json)",new{json=Encoding.UTF8.GetString(WireJson.Encode(s))},tx); }
  /// <summary>
  /// Needs only the view permission. Returns the 100 most recently inserted rows.
  /// </summary>
  public List<EmailReportHistory> History()
  { if(!session.TienePermiso("reportes.ver"))throw new InvalidOperationException("Necesitas permiso para ver reportes.");using(var c=factory.CreateOpenConnection())return c.Query<EmailReportHistory>("SELECT id, tipo Kind, periodo Period, estado State, intentos Attempts, error LastError FROM informes_envios ORDER BY rowid DESC LIMIT 100").AsList();}
  /// <summary>
  /// The random key gives each test a new document id. The test is posted directly instead of
  /// queued, and the reply is discarded.
  /// </summary>
  public async Task Test()
  { RequireAdmin(); var s=Settings(); if(!IsPrimary(s))throw new InvalidOperationException("Realiza la prueba desde la principal verificada."); if(EnsureCloudPrimary!=null)await EnsureCloudPrimary(); var doc=Empty(s,"prueba",Guid.NewGuid().ToString("N"),DateTime.Now,DateTime.Now,DateTime.Now); await remote.Post("reports",identity.Sign("reports",doc)); }
  public async Task Tick(DateTime localNow)
  {
   // A tick that overlaps a running one returns at once instead of waiting.
   if(Interlocked.Exchange(ref running,1)!=0)return;
   try
   {
    var cfg=Settings();if(!cfg.Enabled||!IsPrimary(cfg))return;if(EnsureCloudPrimary!=null)await EnsureCloudPrimary().ConfigureAwait(false);Generate(localNow);
    long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    using(var c=factory.CreateOpenConnection())
    {
     // Picks at most five rows for the current client whose next-attempt time has passed, oldest
     // insertion first.
     var rows=c.Query("SELECT id,contenido,estado FROM informes_envios WHERE cliente=@client AND estado IN ('pendiente','aceptado') AND proximo<=@now ORDER BY rowid LIMIT 5",new{client=cfg.ClientId,now}).AsList();
     foreach(var row in rows)
     {
      // Settings are re-read before every row, so retiring or re-enrolling during the loop stops
      // the remaining sends.
      var latest=Settings();if(!latest.Enabled||latest.ClientId!=cfg.ClientId||!IsPrimary(latest))break;
      string id=row.id;try{
       if(EnsureCloudPrimary!=null)await EnsureCloudPrimary().ConfigureAwait(false);
       ReportResponse r;
       // Pending rows post their stored document; accepted rows only ask for status by id.
       if((string)row.estado=="pendiente"){var doc=ReportJson.Decode<ReportDocument>(Encoding.UTF8.GetBytes((string)row.contenido));r=await remote.Post("reports",identity.Sign("reports",doc)).ConfigureAwait(false);}
       else r=await remote.Post("status",identity.Sign("status",new ReportStatusRequest{Id=id,Timestamp=now})).ConfigureAwait(false);
       // Thrown as InvalidOperationException, so the catch below records this message on the row.
       if(r.ClientId!=cfg.ClientId||r.BranchId!=cfg.BranchId)throw new InvalidOperationException("El servicio respondió para otra sucursal.");
       // Any state other than sent or failed maps to accepted, so the row is polled again later.
       string state=r.State=="sent"?"enviado":r.State=="failed"?"rechazado":"aceptado";
       // The state filter in WHERE skips rows cancelled meanwhile. Content is dropped once sent,
       // and the next check is 60 seconds later.
       c.Execute("UPDATE informes_envios SET estado=@state,intentos=intentos+1,proximo=@next,error='',contenido=CASE WHEN @state='enviado' THEN '' ELSE contenido END WHERE id=@id AND estado IN ('pendiente','aceptado')",new{state,next=now+60,id});
      }catch(Exception ex){c.Execute("UPDATE informes_envios SET estado=CASE WHEN @permanent THEN 'rechazado' ELSE estado END,intentos=intentos+1,proximo=@next,error=@error WHERE id=@id AND estado IN ('pendiente','aceptado')",new{permanent=ex is ReportRequestException rr&&rr.Permanent,next=now+120,error=ex is InvalidOperationException?ex.Message:"Sin conexión con el servicio. Se volverá a intentar.",id});}
     }
    }
    // Per-row failures are handled inside the loop and never reach this point's catch.
    LastBackgroundError=null;
   }catch(Exception){LastBackgroundError="No fue posible preparar los informes. Revisa el historial y la configuración en la principal.";}
   finally{Interlocked.Exchange(ref running,0);}
  }
  /// <summary>
  /// Advances the cut, day and week cursors even when a kind is switched off, so enabling it later
  /// does not backfill. All queue inserts and the cursor save commit together.
  /// </summary>
  public void Generate(DateTime now)
  {
   using(var c=factory.CreateOpenConnection())using(var tx=c.BeginTransaction())
   {
    var s=SettingsIn(c,tx);if(!s.Enabled||!IsPrimary(s))return;
    // At most 50 new cuts per call; the rest are taken on later calls.
    foreach(int id in c.Query<int>("SELECT id FROM cortes_caja WHERE id>@id ORDER BY id LIMIT 50",new{id=s.LastCut},tx).AsList())
    { if(s.Cuts)Queue(c,tx,s,Cut(c,tx,s,id,now)); s.LastCut=id; }
    var day=DateTime.ParseExact(s.LastDay,"yyyy-MM-dd",CultureInfo.InvariantCulture);
    // With Hour 8, at 07:00 the latest reportable day is two days back; from 08:00 it is
    // yesterday.
    var lastReady=now.Hour>=s.Hour?now.Date.AddDays(-1):now.Date.AddDays(-2);
    // Catches up at most seven days per call.
    for(int i=0;i<7&&day.AddDays(1)<=lastReady;i++){var from=day.AddDays(1);if(s.Daily)Queue(c,tx,s,Period(c,tx,s,"diario",from,from.AddDays(1),now));day=from;s.LastDay=from.ToString("yyyy-MM-dd");}
    var nextWeek=DateTime.ParseExact(s.LastWeek,"yyyy-MM-dd",CultureInfo.InvariantCulture).AddDays(7);
    // The week starting nextWeek is reported at Hour on the Monday after it ends. Only one week is
    // handled per call.
    if(nextWeek.AddDays(7).AddHours(s.Hour)<=now){if(s.Weekly)Queue(c,tx,s,Period(c,tx,s,"semanal",nextWeek,nextWeek.AddDays(7),now));s.LastWeek=nextWeek.ToString("yyyy-MM-dd");}
    Save(c,tx,s);tx.Commit();
   }
  }
  /// <summary>
  /// Sunday (0) maps to (0+6)%7 = 6 days back; Wednesday (3) maps to 2 days back.
  /// </summary>
  private static DateTime Monday(DateTime d){ return d.Date.AddDays(-(((int)d.DayOfWeek+6)%7)); }
  /// <summary>
  /// Control characters become spaces. Overlong text keeps length-3 characters plus "...": with
  /// length 100, a 150-character name becomes 97 characters plus the dots.
  /// </summary>
  private static string EmailLabel(string value,int length){string v=new string((value??"").Select(ch=>char.IsControl(ch)?' ':ch).ToArray()).Trim();if(v.Length==0)return"Sin nombre";return v.Length<=length?v:v.Substring(0,length-3)+"...";}
  /// <summary>
  /// The id is a hash of branch, kind and key, so the same cut, day or week always yields the same
  /// id, and Queue's INSERT OR IGNORE never stores it twice.
  /// </summary>
  private static ReportDocument Empty(EmailReportSettings s,string kind,string key,DateTime from,DateTime until,DateTime now){ return new ReportDocument{Id=AccessTokens.Hash(s.BranchId+":"+kind+":"+key),BranchId=s.BranchId,DatabaseId=s.DatabaseId,Kind=kind,From=from.ToString("yyyy-MM-dd HH:mm:ss"),Until=until.ToString("yyyy-MM-dd HH:mm:ss"),Generated=now.ToString("yyyy-MM-dd HH:mm:ss"),Currency="$"}; }
  private static void Queue(IDbConnection c,IDbTransaction tx,EmailReportSettings s,ReportDocument doc)
  {
   string symbol=c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave='moneda.simbolo'",transaction:tx);
   // The configured symbol replaces the default only if it is non-blank, at most five characters
   // and free of control characters.
   if(!string.IsNullOrWhiteSpace(symbol)&&symbol.Length<=5&&!symbol.Any(char.IsControl))doc.Currency=symbol;
   c.Execute("INSERT OR IGNORE INTO informes_envios(id,cliente,tipo,periodo,contenido) VALUES(@Id,@client,@Kind,@period,@json)",new{doc.Id,client=s.ClientId,doc.Kind,period=doc.From+" → "+doc.Until,json=Encoding.UTF8.GetString(ReportJson.Encode(doc))},tx);
  }
  private static ReportDocument Cut(IDbConnection c,IDbTransaction tx,EmailReportSettings s,int id,DateTime now)
  {
   // The box name falls back from the network device name to its equipment code, then to
   // 'Principal'.
   var row=c.QuerySingle("SELECT cc.*,COALESCE(re.nombre,rc.equipo,'Principal') equipo,s.fecha_apertura,s.monto_inicial,u.nombre FROM cortes_caja cc JOIN caja_sesiones s ON s.id=cc.caja_sesion_id JOIN usuarios u ON u.id=cc.usuario_id LEFT JOIN red_cajas rc ON rc.caja_id=s.id LEFT JOIN red_equipos re ON re.equipo=rc.equipo WHERE cc.id=@id",new{id},tx);
   // The report spans from the session's opening to the cut's own date.
   var doc=Empty(s,"corte",id.ToString(CultureInfo.InvariantCulture),Convert.ToDateTime(row.fecha_apertura),Convert.ToDateTime(row.fecha),now);
   doc.Boxes.Add(new BoxSummary{CutId=id,SessionId=Convert.ToInt32(row.caja_sesion_id),Box=EmailLabel((string)row.equipo,100),Cashier=EmailLabel((string)row.nombre,120),State="cerrada",Sales=Convert.ToDecimal(row.total_ventas),Cash=Convert.ToDecimal(row.total_efectivo),Card=Convert.ToDecimal(row.total_tarjeta),Transfer=Convert.ToDecimal(row.total_transferencia),Opening=Convert.ToDecimal(row.monto_inicial),Expected=Convert.ToDecimal(row.efectivo_esperado),Counted=Convert.ToDecimal(row.efectivo_real),Difference=Convert.ToDecimal(row.diferencia)});
   // Entries and withdrawals cover the whole session, with no date limits.
   decimal entries=Movement(c,tx,doc.Boxes[0].SessionId,"entrada",DateTime.MinValue,DateTime.MaxValue),withdrawals=Movement(c,tx,doc.Boxes[0].SessionId,"salida",DateTime.MinValue,DateTime.MaxValue);
   var b=doc.Boxes[0];b.Tickets=c.ExecuteScalar<int>("SELECT COUNT(*) FROM ventas WHERE caja_sesion_id=@session AND estado='completada'",new{session=b.SessionId},tx);b.Entries=entries;b.Withdrawals=withdrawals;
   Totals(doc);
   return doc;
  }
  /// <summary>
  /// The range is half-open: from is included and until is excluded.
  /// </summary>
  private static decimal Movement(IDbConnection c,IDbTransaction tx,int session,string type,DateTime from,DateTime until)
  { return c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(CAST(monto AS REAL)),0) FROM movimientos_caja WHERE caja_sesion_id=@session AND tipo=@type AND fecha>=@from AND fecha<@until",new{session,type,from,until},tx); }
  private static ReportDocument Period(IDbConnection c,IDbTransaction tx,EmailReportSettings s,string kind,DateTime from,DateTime until,DateTime now)
  {
   var doc=Empty(s,kind,from.ToString("yyyy-MM-dd"),from,until,now);
   // Picks sessions overlapping the window: opened before its end and not closed before its start.
   // Sales, payments and movements below are still limited to the window.
   foreach(var row in c.Query("SELECT s.id,COALESCE(re.nombre,rc.equipo,'Principal') equipo,u.nombre,s.fecha_cierre FROM caja_sesiones s JOIN usuarios u ON u.id=s.usuario_id LEFT JOIN red_cajas rc ON rc.caja_id=s.id LEFT JOIN red_equipos re ON re.equipo=rc.equipo WHERE s.fecha_apertura<@until AND (s.fecha_cierre IS NULL OR s.fecha_cierre>=@from) ORDER BY s.id",new{from,until},tx))
   {
    int id=Convert.ToInt32(row.id);var sum=c.QuerySingle("SELECT COUNT(*) n,COALESCE(SUM(CAST(total AS REAL)),0) total FROM ventas WHERE caja_sesion_id=@sid AND estado='completada' AND fecha>=@from AND fecha<@until",new{sid=id,from,until},tx);
    // A session still open, or closed after the window ended, is marked as awaiting its cut.
    var b=new BoxSummary{SessionId=id,Box=EmailLabel((string)row.equipo,100),Cashier=EmailLabel((string)row.nombre,120),Tickets=Convert.ToInt32(sum.n),Sales=Convert.ToDecimal(sum.total),State=row.fecha_cierre==null||Convert.ToDateTime(row.fecha_cierre)>=until?"pendiente de corte":"cerrada"};
    // Payment methods other than the three listed are left out of the per-method totals.
    foreach(var pay in c.Query("SELECT pv.metodo,COALESCE(SUM(CAST(pv.monto AS REAL)),0) total FROM pagos_venta pv JOIN ventas v ON v.id=pv.venta_id WHERE v.caja_sesion_id=@sid AND v.estado='completada' AND v.fecha>=@from AND v.fecha<@until GROUP BY pv.metodo",new{sid=id,from,until},tx)){decimal total=Convert.ToDecimal(pay.total);if(pay.metodo=="efectivo")b.Cash=total;else if(pay.metodo=="tarjeta")b.Card=total;else if(pay.metodo=="transferencia")b.Transfer=total;}
    b.Entries=Movement(c,tx,id,"entrada",from,until);b.Withdrawals=Movement(c,tx,id,"salida",from,until);
    doc.Boxes.Add(b);
   }
   // Throwing here rolls back Generate's whole transaction, so the cursor stays put and the same
   // period fails again on each tick.
   if(doc.Boxes.Count>500)throw new InvalidOperationException("El periodo excede 500 turnos. Revisa los informes en la principal.");
   // Top five by quantity. Any sale discount beyond its line discounts is spread over lines by
   // subtotal share, capped at the net. For lines of 60 and 40 with a sale discount of 10, the net
   // is 100, so the 60 line counts 54 and the 40 line counts 36.
   doc.Top=c.Query<TopProduct>("SELECT COALESCE(NULLIF(d.descripcion,''),p.nombre,'Concepto sin descripción') Name,SUM(CAST(d.cantidad AS REAL)) Quantity,SUM(CAST(d.subtotal AS REAL)-(CASE WHEN aj.neto>0 THEN MIN(aj.neto,MAX(0,CAST(v.descuento AS REAL)-aj.descuento))*MAX(0,CAST(d.subtotal AS REAL))/aj.neto ELSE 0 END)) Sales FROM detalle_ventas d JOIN ventas v ON v.id=d.venta_id LEFT JOIN productos p ON p.id=d.producto_id JOIN (SELECT venta_id,SUM(CAST(subtotal AS REAL)) neto,SUM(CAST(descuento AS REAL)) descuento FROM detalle_ventas GROUP BY venta_id) aj ON aj.venta_id=d.venta_id WHERE v.estado='completada' AND v.fecha>=@from AND v.fecha<@until GROUP BY d.producto_id,COALESCE(NULLIF(d.descripcion,''),p.nombre,'Concepto sin descripción') ORDER BY Quantity DESC LIMIT 5",new{from,until},tx).AsList();
   foreach(var p in doc.Top)p.Name=EmailLabel(p.Name,200);
   // Only lines joined to an existing product count toward profit; the sale discounts are
   // subtracted afterwards.
   doc.EstimatedProfit=c.ExecuteScalar<decimal>("SELECT COALESCE(SUM((CAST(d.precio_unitario AS REAL)-CAST(d.costo_unitario AS REAL))*CAST(d.cantidad AS REAL)),0) FROM detalle_ventas d JOIN ventas v ON v.id=d.venta_id JOIN productos p ON p.id=d.producto_id WHERE v.estado='completada' AND v.fecha>=@from AND v.fecha<@until",new{from,until},tx);
   doc.Discounts=c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(CAST(descuento AS REAL)),0) FROM ventas WHERE estado='completada' AND fecha>=@from AND fecha<@until",new{from,until},tx);
   doc.EstimatedProfit-=doc.Discounts;
   doc.IncludeAlerts=s.Alerts;if(s.Alerts)doc.LowStock=c.ExecuteScalar<int>("SELECT COUNT(*) FROM productos WHERE activo=1 AND CAST(existencia AS REAL)<=CAST(stock_minimo AS REAL)",transaction:tx);
   Totals(doc);
   return doc;
  }
  /// <summary>
  /// Document totals are plain sums over the boxes; a cut document has exactly one box.
  /// </summary>
  private static void Totals(ReportDocument doc){doc.Sales=doc.Boxes.Sum(b=>b.Sales);doc.Tickets=doc.Boxes.Sum(b=>b.Tickets);doc.Cash=doc.Boxes.Sum(b=>b.Cash);doc.Card=doc.Boxes.Sum(b=>b.Card);doc.Transfer=doc.Boxes.Sum(b=>b.Transfer);}

  /// <summary>
  /// Performs the same identity and database id preparation as Begin, but authorized by a
  /// shared-services claim. It returns the public parts for the plan to carry.
  /// </summary>
  public ReportIdentityContext PrepareSharedIdentity(AccountServicesAuthorization permission)
  {
   if (permission == null) throw new InvalidOperationException("Autoriza primero esta configuración.");
   permission.Require(SharedServicesClaims.Report);
   if (secondary) throw new InvalidOperationException("Configura los informes desde la computadora principal de esta sucursal.");
   identity.Create();
   string databaseId;
   using (var c = factory.CreateOpenConnection()) { c.Execute("INSERT OR IGNORE INTO configuracion(clave,valor) VALUES('informes.base-id',@id)", new { id = Guid.NewGuid().ToString("N") }); databaseId = c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave='informes.base-id'"); }
   return new ReportIdentityContext { DatabaseId = databaseId, InstallationId = identity.InstallationId, Modulus = identity.Modulus, Exponent = identity.Exponent };
  }
  private void MatchShared(ServicesPlan plan, AccountServicesAuthorization permission)
  {
   permission?.Require(SharedServicesClaims.Report);
   // Any missing piece, a secondary machine or an unexpected plan product is rejected with the
   // same message.
   if (permission == null || secondary || plan?.ReportIdentity == null || !identity.Exists || plan.Product != "renveren-pos") throw new InvalidOperationException("La selección de informes no es válida.");
   var preparedIdentity = plan.ReportIdentity;
   // The plan must carry exactly the database id and key prepared earlier; a change in between
   // forces a new authorization.
   using (var c = factory.CreateOpenConnection())
    if (preparedIdentity.DatabaseId != c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave='informes.base-id'")
     || preparedIdentity.InstallationId != identity.InstallationId || preparedIdentity.Modulus != identity.Modulus || preparedIdentity.Exponent != identity.Exponent)
     throw new InvalidOperationException("La identidad o sucursal cambió durante la verificación. Prepara otra autorización.");
  }
  /// <summary>
  /// Signs the plan's hash and setup id after checking that the plan matches this identity.
  /// </summary>
  public SignedRequest SharedConsent(ServicesPlan plan, AccountServicesAuthorization permission)
  { MatchShared(plan, permission); return identity.Sign("shared/enroll", new SharedReportConsent { SetupId = plan.SetupId, PlanHash = plan.Hash(), Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }); }
  public async Task ApplyShared(ServicesPlan plan, ReportResponse response, AccountServicesAuthorization permission)
  {
   MatchShared(plan, permission);
   // As in Confirm, the reply must name this identity's client and a branch id in 32-hex "N"
   // format.
   if (response == null || response.ClientId != identity.ClientId || !Guid.TryParseExact(response.BranchId, "N", out var branch)) throw new InvalidOperationException("Los informes no confirmaron la identidad y sucursal esperadas.");
   var choices = new EmailReportSettings { Enabled = true, Cuts = plan.Cuts, Daily = plan.Daily, Weekly = plan.Weekly, Alerts = plan.Alerts, Hour = plan.Hour };
   ValidateChoices(choices);
   // The plan's report recipient is used if present, otherwise the plan's e-mail.
   var recipient = plan.ReportRecipient ?? plan.Email;
   using (var c = factory.CreateOpenConnection()) using (var tx = c.BeginTransaction())
   {
    var current = SettingsIn(c, tx);
    // An existing enrollment can only be re-applied with the same client, recipient, database and
    // branch. So past that check, the cursors below are reset only for a first enrollment.
    if (!string.IsNullOrEmpty(current.ClientId) && (current.ClientId != response.ClientId || current.Email != recipient || current.DatabaseId != plan.ReportIdentity.DatabaseId || current.BranchId != response.BranchId)) throw new InvalidOperationException("La configuración de informes cambió. Conserva el destinatario y la sucursal anteriores y prepara otra autorización.");
    choices.ClientId = response.ClientId; choices.BranchId = response.BranchId; choices.DatabaseId = plan.ReportIdentity.DatabaseId; choices.Business = plan.Business; choices.Branch = plan.Branch; choices.Email = recipient; choices.PrimaryMachine = machine;
    bool same = current.ClientId == choices.ClientId && current.BranchId == choices.BranchId;
    choices.LastCut = same ? current.LastCut : c.ExecuteScalar<int>("SELECT COALESCE(MAX(id),0) FROM cortes_caja", transaction: tx);
    choices.LastDay = same ? current.LastDay : DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
    choices.LastWeek = same ? current.LastWeek : Monday(DateTime.Today).AddDays(-7).ToString("yyyy-MM-dd");
    Save(c, tx, choices); tx.Commit();
   }
   if (AfterVerified != null) await AfterVerified();
  }
 }
}
