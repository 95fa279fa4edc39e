/*
 * Links local users to a verified email address through a remote access service and uses that link
 * to reset passwords. Each online flow stores a pending request row before calling the remote
 * service: its context, a fingerprint of the password, the current certificate and a ten-minute
 * expiry. It then checks the signed authorization that comes back against that row and re-reads
 * the user inside a transaction before writing. The verified email is kept only as a signed
 * certificate on the profile, which Profile re-verifies on each read. Saving an email issues ten
 * hashed emergency codes that ResetOffline accepts without the remote service, and both reset
 * paths copy the database first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Dalrarel.Access;
using Microsoft.Data.Sqlite;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;
using RenveRen.Services.Security;
namespace RenveRen.Services
{
 public sealed class EmailAccessService
 {
  private readonly IDbConnectionFactory factory;private readonly AuthService auth;private readonly AppSession session;
  private readonly ConfiguracionService config;private readonly EmailAccessClient remote;
  /// <summary>
  /// notifying is a 0/1 flag changed only through Interlocked, so at most one FlushNotifications
  /// loop runs at a time.
  /// </summary>
  private readonly string machine,modulus,exponent,keyId;private int notifying;
  /// <summary>
  /// modulus, exponent and keyId are the public key parameters passed to AccessTokens.Verify for
  /// every token; machine tags each stored request so that Pending sees only rows created on this
  /// machine.
  /// </summary>
  public EmailAccessService(IDbConnectionFactory factory,AuthService auth,AppSession session,ConfiguracionService config,EmailAccessClient remote,string machine,string modulus="454Km4x/jCE+1Qma0tHrZTGUs67SG7xrQT71tI/Yy8eNnB2HdF56sDpExk+baPxkRDcXPL0LnDqHVjK2yRzbCqnHDBLVZvUSf8P+ohQPb/fwirm9RfWCPncuQk5SuP3gFgvqyoATqlN942zo444QRn9RHSET/h2sfj71SxU2Uh2AeMAeUKHTGz/rnMTn4Urahmi6bGI5LL2n/2OkMIRQf8QsO0IuljaF38Yvyt9Yrm/OptSqnzsCXHupTGIZu//PIpYX9gK2QUPPcplasAiJtsXqNAd2h3t/hRLdtaBsa4tnY/UtMMnnGNTQ3w96vH4/WJ4yqeREqcCoQwVo6doYUH3O76xpa5tG8bB0z0pnHENcN3eXOHIQlqHeH8jm5ll+LKqZlzmlQtUuMTa7zNJfjCrIIXl5nQuYGUZ0KQalZ/zGZvBCy7X9sv/UA05eXPKgb7aOT/tUsCrMdiI/gLGyO+LAFrdjYToVhikj1nYeuagmTfEsckBkz84gkhFjnM+q",string exponent="AQAB",string keyId="tiendita-access-20261107")
  {this.factory=factory;this.auth=auth;this.session=session;this.config=config;this.remote=remote;this.machine=machine;this.modulus=modulus;this.exponent=exponent;this.keyId=keyId;}
  /// <summary>
  /// Unix seconds; request expiry (vence) is stored and compared in this unit, so Now+600 means ten
  /// minutes.
  /// </summary>
  private static long Now{get{return DateTimeOffset.UtcNow.ToUnixTimeSeconds();}}
  public static string NormalizeEmail(string text)
  {string value=(text??"").Trim().ToLowerInvariant();try{MailAddress m=new MailAddress(value);if(m.Address!=value||value.Length>254||value.Any(char.IsControl))throw new FormatException();}catch{throw new ArgumentException("Escribe un correo válido.");}return value;}
  /// <summary>
  /// Verification is against this instance's key, its key id, the expected action name and the
  /// current UTC time; callers decide whether a failure is fatal.
  /// </summary>
  private AccessPermit Verify(string token,string action){return AccessTokens.Verify(token,modulus,exponent,keyId,action,DateTime.UtcNow);}
  /// <summary>
  /// INSERT OR IGNORE stores a random id only on the first call and later calls read it back, so
  /// the id stays fixed for this database and ties every token context to it.
  /// </summary>
  private string DatabaseId(){using(var db=factory.CreateOpenConnection()){db.Execute("INSERT OR IGNORE INTO configuracion(clave,valor) VALUES('acceso.base-id',@id)",new{id=Guid.NewGuid().ToString("N")});return db.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave='acceso.base-id'");}}
  /// <summary>
  /// With create set, a profile with a fresh random account id is added only if none exists; an
  /// existing profile keeps its account id.
  /// </summary>
  public AccessAccount Profile(int userId,bool create=false)
  {using(var db=factory.CreateOpenConnection()){if(create)db.Execute("INSERT OR IGNORE INTO acceso_perfiles(usuario_id,cuenta_id) VALUES(@userId,@id)",new{userId,id=Guid.NewGuid().ToString("N")});
  // The join with usuarios means a profile whose user row is gone reads as null.
  var account=db.QueryFirstOrDefault<AccessAccount>("SELECT a.usuario_id UserId,a.cuenta_id AccountId,a.certificado Certificate,a.recordar_despues DeferUntil,u.usuario Username FROM acceso_perfiles a JOIN usuarios u ON u.id=a.usuario_id WHERE a.usuario_id=@userId",new{userId});
  // Email is filled only when the stored certificate verifies as "email.verified" and its context
  // matches this product, database and account id; any exception clears Email instead of
  // propagating, so a bad certificate reads as "no verified email".
  if(account!=null&&!string.IsNullOrWhiteSpace(account.Certificate))
  {try{AccessPermit p=Verify(account.Certificate,"email.verified");AccessTokens.Match(p.Context,new AccessContext{Product="renveren-pos",DatabaseId=DatabaseId(),AccountId=account.AccountId},false);account.Email=p.Email;}catch{account.Email=null;}}
  return account;}}
  /// <summary>
  /// Calls Profile for each active user with a profile, re-verifying each certificate on its own
  /// connection, and keeps those whose verified email equals the normalized address; several users
  /// can share one email.
  /// </summary>
  public List<AccessAccount> Accounts(string email)
  {email=NormalizeEmail(email);
   using(var db=factory.CreateOpenConnection())
   return db.Query<int>("SELECT a.usuario_id FROM acceso_perfiles a JOIN usuarios u ON u.id=a.usuario_id WHERE u.activo=1").Select(id=>Profile(id)).Where(a=>a!=null&&a.Email==email).ToList();
  }
  /// <summary>
  /// Returns false once a verified email exists; otherwise true unless DeferUntil parses to a
  /// future instant, so a missing profile (null account) also gives true.
  /// </summary>
  public bool ShouldPrompt(int userId)
  {AccessAccount account=Profile(userId);if(!string.IsNullOrEmpty(account?.Email))return false;DateTime until;return !DateTime.TryParse(account?.DeferUntil,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out until)||until.ToUniversalTime()<=DateTime.UtcNow;}
  /// <summary>
  /// Ensures the profile row exists, then stores a deferral seven days ahead in round-trip "o"
  /// format, which ShouldPrompt parses with RoundtripKind.
  /// </summary>
  public void Defer(int userId)
  {Profile(userId,true);using(var db=factory.CreateOpenConnection())db.Execute("UPDATE acceso_perfiles SET recordar_despues=@date WHERE usuario_id=@userId",new{date=DateTime.UtcNow.AddDays(7).ToString("o"),userId});}
  /// <summary>
  /// Requires a signed-in session and checks the password through auth.Login for the current
  /// username; the returned user must also be the session's user.
  /// </summary>
  private Usuario Reauthenticate(string password)
  {if(!session.Autenticado)throw new InvalidOperationException("Inicia sesión antes de configurar tu correo.");
   Usuario u=auth.Login(session.UsuarioActual.NombreUsuario,password);if(u==null||u.Id!=session.UsuarioActual.Id)throw new ArgumentException("Tu contraseña actual no es correcta.");return u;}
  /// <summary>
  /// The fingerprint changes whenever the password hash or salt changes; later steps compare it
  /// with the value stored in the request to detect a password change made after the request began.
  /// </summary>
  private static string Credential(Usuario u){return AccessTokens.Hash(u.PasswordHash+"|"+u.Salt);}
  /// <summary>
  /// The context carries a fresh challenge and request id plus this database, account, machine and
  /// user; the row stored below expires 600 seconds after creation.
  /// </summary>
  private LocalAccessRequest Create(Usuario u,string kind,AccessAccount account,string email)
  {AccessContext ctx=new AccessContext{Product="renveren-pos",DatabaseId=DatabaseId(),AccountId=account.AccountId,MachineId=machine,Username=u.NombreUsuario,Business=config.Get("negocio.nombre","RenveRen"),Challenge=AccessTokens.RandomCode(32),RequestId=Guid.NewGuid().ToString("N")};
   // The configured business name can be blank, so it falls back to the same default as the
   // lookup.
   if(string.IsNullOrWhiteSpace(ctx.Business))ctx.Business="RenveRen";
   // Certificate records the profile's certificate at request time; SaveVerifiedEmail later writes
   // only if the profile still holds this value.
   LocalAccessRequest req=new LocalAccessRequest{Id=ctx.RequestId,UserId=u.Id,Kind=kind,ContextJson=Encoding.UTF8.GetString(WireJson.Encode(ctx)),Email=email,Credential=Credential(u),Certificate=account.Certificate,Expires=Now+600,Machine=machine};
   using(var db=factory.CreateOpenConnection())using(var tx=db.BeginTransaction())
   {db.Execute("INSERT INTO acceso_solicitudes(id,usuario_id,tipo,contexto,correo,credencial,certificado,vence,maquina) VALUES(@Id,@UserId,@Kind,@ContextJson,@Email,@Credential,@Certificate,@Expires,@Machine)",req,tx);tx.Commit();}
   return req;
  }
  /// <summary>
  /// Returns null for an unknown id or a request created on another machine.
  /// </summary>
  public LocalAccessRequest Pending(string id)
  {using(var db=factory.CreateOpenConnection())return db.QueryFirstOrDefault<LocalAccessRequest>("SELECT id,usuario_id UserId,tipo Kind,contexto ContextJson,correo Email,credencial Credential,certificado Certificate,vence Expires,maquina Machine FROM acceso_solicitudes WHERE id=@id AND maquina=@machine",new{id,machine});}
  /// <summary>
  /// Deletes this user's other requests of the same kind on this machine and keeps only the given
  /// one; callers run it after the remote call, so a throwing call leaves older requests in place.
  /// </summary>
  private void Prune(LocalAccessRequest request)
  {using(var db=factory.CreateOpenConnection())db.Execute("DELETE FROM acceso_solicitudes WHERE usuario_id=@UserId AND maquina=@Machine AND tipo=@Kind AND id<>@Id",request);}
  /// <summary>
  /// Order: normalize, re-check the password, ensure a profile, store the local request, then start
  /// remotely with the current certificate (null on first setup) as Binding.
  /// </summary>
  public async Task<AccessResponse> BeginEmail(string email,string password)
  {email=NormalizeEmail(email);Usuario u=Reauthenticate(password);AccessAccount account=Profile(u.Id,true);var req=Create(u,"email",account,email);
   var response=await remote.Send("email/start",new BeginRequest{Context=req.Context,Email=email,Binding=account.Certificate}).ConfigureAwait(false);Prune(req);return response;}
  /// <summary>
  /// No session is needed here. When no account has this verified email, a locally built response
  /// with a random id and a neutral message is returned after a short delay instead of an error.
  /// </summary>
  public async Task<AccessResponse> BeginReset(string email,int userId=0)
  {email=NormalizeEmail(email);List<AccessAccount> accounts=Accounts(email);if(accounts.Count==0){await Task.Delay(250).ConfigureAwait(false);return new AccessResponse{RequestId=Guid.NewGuid().ToString("N"),Message="Si los datos coinciden, recibirás un correo para continuar.",RetryAfterSeconds=60};}
   // With userId 0 and exactly one match that match is used; otherwise userId must pick one, e.g.
   // two matches with userId 0 give null and the user is asked to choose.
   AccessAccount account=userId==0&&accounts.Count==1?accounts[0]:accounts.SingleOrDefault(x=>x.UserId==userId);
   if(account==null)throw new ArgumentException("Selecciona el usuario que deseas recuperar.");
   using(var db=factory.CreateOpenConnection()){Usuario u=ReadUser(db,account.UserId);var req=Create(u,"reset",account,email);var response=await remote.Send("reset/start",new BeginRequest{Context=req.Context,Email=email,Binding=account.Certificate}).ConfigureAwait(false);Prune(req);return response;}
  }
  /// <summary>
  /// The request must be of kind "email", not expired, and belong to the user signed in now.
  /// </summary>
  public async Task<AccessSaved> ConfirmEmail(string id,string code)
  {LocalAccessRequest local=RequirePending(id,"email");if(!session.Autenticado||session.UsuarioActual.Id!=local.UserId)throw new InvalidOperationException("Inicia sesión con la cuenta que está verificando el correo.");
   AccessResponse response=await remote.Send("email/confirm",new ConfirmRequest{RequestId=id,Code=code}).ConfigureAwait(false);
   // "verify-new" means the remote service wants another code; the local expiry is pushed 600
   // seconds ahead and nothing is saved yet.
   if(response.Next=="verify-new")
   {using(var db=factory.CreateOpenConnection())db.Execute("UPDATE acceso_solicitudes SET vence=@expires WHERE id=@id",new{expires=Now+600,id});return new AccessSaved{NeedsNewEmailCode=true};}
   return SaveVerifiedEmail(local,response.Authorization);}
  /// <summary>
  /// The authorization must verify as "email.verified", match the stored request context and carry
  /// the same email; the ten emergency codes are generated and hashed before the transaction opens.
  /// </summary>
  private AccessSaved SaveVerifiedEmail(LocalAccessRequest local,string authorization)
  {AccessPermit permit=Verify(authorization,"email.verified");AccessTokens.Match(permit.Context,local.Context,true);if(permit.Email!=local.Email)throw new InvalidOperationException("La autorización pertenece a otro correo.");string[] codes=NewEmergencyCodes(permit.Context.AccountId);string[] hashes=codes.Select(x=>PasswordHasher.CrearHashAutocontenido(CleanCode(x))).ToArray();
   // Inside one transaction the user is re-read and must be active with an unchanged password
   // fingerprint, and the profile update must hit exactly one row whose certificate (null read as
   // "") still equals the one recorded at request time. All old emergency codes and pending
   // requests of the user are then replaced.
   using(var db=factory.CreateOpenConnection())using(var tx=db.BeginTransaction()){Usuario u=ReadUser(db,local.UserId,tx);if(Credential(u)!=local.Credential||!u.Activo)throw new InvalidOperationException("La cuenta cambió. Inicia la verificación de nuevo.");if(db.Execute("UPDATE acceso_perfiles SET certificado=@certificate,recordar_despues=NULL WHERE usuario_id=@id AND cuenta_id=@account AND COALESCE(certificado,'')=@previous",new{certificate=authorization,id=u.Id,account=local.Context.AccountId,previous=local.Certificate??""},tx)!=1)throw new InvalidOperationException("La cuenta cambió.");db.Execute("DELETE FROM acceso_codigos WHERE usuario_id=@id; DELETE FROM acceso_solicitudes WHERE usuario_id=@id",new{id=u.Id},tx);foreach(string hash in hashes)db.Execute("INSERT INTO acceso_codigos(usuario_id,hash) VALUES(@id,@hash)",new{id=u.Id,hash},tx);tx.Commit();}
   // The plain codes exist only in this return value; the database keeps their hashes.
   return new AccessSaved{Username=permit.Context.Username,EmergencyCodes=codes};}
  /// <summary>
  /// A missing request, a different kind and an expired one all give the same "expired" error.
  /// </summary>
  private LocalAccessRequest RequirePending(string id,string kind){LocalAccessRequest local=Pending(id);if(local==null||local.Kind!=kind||local.Expires<=Now)throw new InvalidOperationException("La solicitud venció. Solicita un código nuevo.");return local;}
  /// <summary>
  /// QuerySingle throws when no user has this id; the aliases map columns onto Usuario properties.
  /// </summary>
  private static Usuario ReadUser(IDbConnection c,int id,IDbTransaction tx=null){return c.QuerySingle<Usuario>("SELECT id,nombre,usuario NombreUsuario,password_hash,salt,pin_hash,rol_id,activo,fecha_creacion FROM usuarios WHERE id=@id",new{id},tx);}
  /// <summary>
  /// The password rules run before any remote call. The returned token must verify as
  /// "password.reset" and match the stored context, and the profile must still hold the same
  /// certificate and verified email as when the request began.
  /// </summary>
  public async Task<AccessSaved> Reset(string id,string code,string password,string confirm)
  {ValidatePassword(password,confirm);LocalAccessRequest pending=RequirePending(id,"reset");AccessResponse response=await remote.Send("reset/confirm",new ConfirmRequest{RequestId=id,Code=code}).ConfigureAwait(false);AccessPermit permit=Verify(response.Authorization,"password.reset");AccessTokens.Match(permit.Context,pending.Context,true);AccessAccount account=Profile(pending.UserId);if(account==null||account.Certificate!=pending.Certificate||account.Email!=permit.Email)throw new InvalidOperationException("El correo registrado cambió. Solicita un código nuevo.");
   // The new hash and the backup are made before the transaction, so a failed backup leaves the
   // password unchanged. Deleting the request row together with its credential must remove exactly
   // one row, which lets each authorization change the password once; a receipt is queued in
   // acceso_avisos and flushed after commit without awaiting its task.
   string salt,hash;PasswordHasher.CrearHash(password,out hash,out salt);string backup=Backup();string username;using(var db=factory.CreateOpenConnection())using(var tx=db.BeginTransaction()){Usuario u=ReadUser(db,pending.UserId,tx);username=u.NombreUsuario;if(!u.Activo||Credential(u)!=pending.Credential)throw new InvalidOperationException("La contraseña ya cambió. Inicia la recuperación de nuevo.");if(db.Execute("DELETE FROM acceso_solicitudes WHERE id=@id AND credencial=@credential",new{id,credential=pending.Credential},tx)!=1)throw new InvalidOperationException("Esta autorización ya fue utilizada.");db.Execute("UPDATE usuarios SET password_hash=@hash,salt=@salt WHERE id=@id",new{hash,salt,id=u.Id},tx);db.Execute("DELETE FROM acceso_solicitudes WHERE usuario_id=@id",new{id=u.Id},tx);db.Execute("INSERT INTO acceso_avisos(id,autorizacion) VALUES(@id,@token)",new{id,token=response.Authorization},tx);db.Execute("INSERT INTO auditoria(usuario_id,accion,entidad,entidad_id,detalle,fecha) VALUES(@id,'usuario.password.correo','usuarios',@id,'Contraseña actualizada por correo',@date)",new{id=u.Id,date=DateTime.Now.ToString("s")},tx);tx.Commit();}FlushNotifications();return new AccessSaved{Username=username,Backup=backup};}
  /// <summary>
  /// Mismatch is checked first, then AuthService's rules for new passwords.
  /// </summary>
  public static void ValidatePassword(string password,string confirm){if(password!=confirm)throw new ArgumentException("Las contraseñas no coinciden.");AuthService.ValidarPasswordNueva(password);}
  /// <summary>
  /// Requires the factory to return a SqliteConnection. The copy goes to "respaldos-acceso" beside
  /// the database file, named with local time and a GUID so two copies in one second differ;
  /// pooling is off so the file is released on dispose, and any integrity_check result other than
  /// "ok" aborts with IOException.
  /// </summary>
  private string Backup(){using(SqliteConnection source=(SqliteConnection)factory.CreateOpenConnection()){string folder=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(source.DataSource),"respaldos-acceso");System.IO.Directory.CreateDirectory(folder);string path=System.IO.Path.Combine(folder,"antes-de-recuperar-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+".db");var builder=new SqliteConnectionStringBuilder{DataSource=path,Pooling=false};using(var target=new SqliteConnection(builder.ToString())){target.Open();source.BackupDatabase(target);using(var cmd=target.CreateCommand()){cmd.CommandText="PRAGMA integrity_check";if((string)cmd.ExecuteScalar()!="ok")throw new System.IO.IOException("No fue posible comprobar el respaldo. No se cambió la contraseña.");}}return path;}}
  /// <summary>
  /// Sends up to ten queued receipts in one run, deleting each row only after its send succeeds;
  /// the first failure ends the run and leaves the rest for a later call, and finally always clears
  /// the flag.
  /// </summary>
  public async Task FlushNotifications()
  {if(Interlocked.CompareExchange(ref notifying,1,0)!=0)return;try{List<KeyValuePair<string,string>> rows;using(var db=factory.CreateOpenConnection())rows=db.Query("SELECT id,autorizacion FROM acceso_avisos LIMIT 10").Select(x=>new KeyValuePair<string,string>((string)x.id,(string)x.autorizacion)).ToList();
 foreach(var row in rows){try{await remote.Send("reset/receipt",new ReceiptRequest{Authorization=row.Value}).ConfigureAwait(false);using(var db=factory.CreateOpenConnection())db.Execute("DELETE FROM acceso_avisos WHERE id=@id",new{id=row.Key});}catch{return;}}}finally{Interlocked.Exchange(ref notifying,0);}}
  /// <summary>
  /// Drops dashes and spaces and upper-cases, e.g. "ab12-cd 34" becomes "AB12CD34"; this is applied
  /// both when hashing new codes and when checking entered ones.
  /// </summary>
  private static string CleanCode(string code)
  {return (code??"").Replace("-","").Replace(" ","").Trim().ToUpperInvariant();}
  /// <summary>
  /// Each code is the first 8 characters of the account id plus eight groups of 4 hex characters,
  /// so cleaned it is 8+32 = 40 characters, the length ResetOffline demands; this relies on raw
  /// having at least 32 hex characters.
  /// </summary>
  private static string[] NewEmergencyCodes(string account)
  {string[] result=new string[10];for(int i=0;i<result.Length;i++){var raw=BitConverter.ToString(AccessTokens.Unurl(AccessTokens.RandomCode(16))).Replace("-","");result[i]=account.Substring(0,8).ToUpperInvariant()+"-"+string.Join("-",Enumerable.Range(0,8).Select(x=>raw.Substring(x*4,4)));}return result;}
  /// <summary>
  /// The cleaned code must be 40 hex characters; its first 8 select candidate unused codes by
  /// account-id prefix among active users.
  /// </summary>
  public AccessSaved ResetOffline(string code,string password,string confirm)
  {ValidatePassword(password,confirm);string value=CleanCode(code);if(value.Length!=40||value.Any(c=>!Uri.IsHexDigit(c)))throw new ArgumentException("El código de emergencia no es válido.");int uid=0,id=0;string credential=null;
   // The full 40-character value, prefix included, is checked against each candidate hash,
   // matching how SaveVerifiedEmail hashed CleanCode of the whole code; the loop stops at the
   // first match and records that user's password fingerprint.
   using(var db=factory.CreateOpenConnection())foreach(dynamic row in db.Query("SELECT k.id,k.usuario_id,k.hash FROM acceso_codigos k JOIN acceso_perfiles p ON p.usuario_id=k.usuario_id JOIN usuarios u ON u.id=k.usuario_id WHERE k.usado=0 AND UPPER(SUBSTR(p.cuenta_id,1,8))=@prefix AND u.activo=1",new{prefix=value.Substring(0,8)}))
   {string payload=value;if(PasswordHasher.VerificarAutocontenido(payload,(string)row.hash)){uid=(int)(long)row.usuario_id;id=(int)(long)row.id;credential=Credential(ReadUser(db,uid));break;}}
   // uid stays 0 when no candidate hash matched.
   if(uid==0)throw new ArgumentException("El código de emergencia no es válido o ya se utilizó.");
   // As in Reset, the new hash and the backup come before the transaction.
   string salt,hash;PasswordHasher.CrearHash(password,out hash,out salt);string backup=Backup();string username;
   // The code is marked used only if it is still unused, so exactly one row must change; unlike
   // Reset, no receipt is queued for the remote service.
   using(var db=factory.CreateOpenConnection())using(var tx=db.BeginTransaction()){Usuario u=ReadUser(db,uid,tx);username=u.NombreUsuario;if(!u.Activo||Credential(u)!=credential)throw new InvalidOperationException("La cuenta cambió. Inténtalo de nuevo.");if(db.Execute("UPDATE acceso_codigos SET usado=1 WHERE id=@codeId AND usado=0",new{codeId=id},tx)!=1)throw new InvalidOperationException("Este código ya fue utilizado.");db.Execute("UPDATE usuarios SET password_hash=@hash,salt=@salt WHERE id=@userId; DELETE FROM acceso_solicitudes WHERE usuario_id=@userId",new{hash,salt,userId=uid},tx);db.Execute("INSERT INTO auditoria(usuario_id,accion,entidad,entidad_id,detalle,fecha) VALUES(@id,'usuario.password.emergencia','usuarios',@id,'Contraseña actualizada con código de emergencia',@date)",new{id=uid,date=DateTime.Now.ToString("s")},tx);tx.Commit();}
   return new AccessSaved{Username=username,Backup=backup};}
  /// <summary>
  /// Permission is required and the session must be signed in. A different verified email is
  /// refused; the same verified email with a certificate is reused with no new request. Otherwise
  /// the password is re-checked and a "shared-email" request is stored and pruned.
  /// </summary>
  public SharedRecoveryPreparation PrepareSharedRecovery(string email,string localPassword,AccountServicesAuthorization permission)
  {permission?.Require(AccountServicesAuthorization.SensitiveAction);if(permission==null||!session.Autenticado)throw new InvalidOperationException("Autoriza primero esta configuración.");
   email=NormalizeEmail(email);AccessAccount account=Profile(session.UsuarioActual.Id,true);
   if(!string.IsNullOrEmpty(account.Email)&&account.Email!=email)throw new InvalidOperationException("Este usuario ya tiene otro correo de recuperación. Conserva ese acceso y utiliza su opción de cambio de correo; puedes desmarcar recuperación y configurar los otros servicios.");
   if(account.Email==email&&!string.IsNullOrEmpty(account.Certificate)){AccessPermit p=Verify(account.Certificate,"email.verified");return new SharedRecoveryPreparation{Context=p.Context,Binding=account.Certificate,Reuse=true};}
   Usuario u=Reauthenticate(localPassword);LocalAccessRequest req=Create(u,"shared-email",account,email);Prune(req);return new SharedRecoveryPreparation{Context=req.Context,Binding=req.Certificate,RequestId=req.Id};}
  /// <summary>
  /// An empty requestId marks the reuse case: the profile must still hold the same email and the
  /// certificate passed back, and no new emergency codes are issued. Otherwise the request must be
  /// an unexpired "shared-email" one of the current user and email, and is saved through
  /// SaveVerifiedEmail.
  /// </summary>
  public AccessSaved ApplySharedRecovery(string requestId,string authorization,string expectedEmail,AccountServicesAuthorization permission)
  {permission?.Require(AccountServicesAuthorization.SensitiveAction);if(permission==null||!session.Autenticado)throw new InvalidOperationException("Autoriza primero esta configuración.");
   if(String.IsNullOrEmpty(requestId))
   {AccessAccount a=Profile(session.UsuarioActual.Id);if(a==null||a.Email!=NormalizeEmail(expectedEmail)||a.Certificate!=authorization)throw new InvalidOperationException("El correo de este usuario cambió. Prepara otra autorización.");return new AccessSaved{Username=a.Username,EmergencyCodes=new string[0]};}
   LocalAccessRequest local=RequirePending(requestId,"shared-email");if(local.UserId!=session.UsuarioActual.Id||local.Email!=NormalizeEmail(expectedEmail))throw new InvalidOperationException("La solicitud corresponde a otro usuario o correo.");return SaveVerifiedEmail(local,authorization);}
 }
}
