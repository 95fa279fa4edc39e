/*
 * Sets up shared online account services for the signed-in local user: cloud backup, emailed
 * reports, password recovery and transfers. Defaults proposes choices from a saved draft, the
 * cloud state, report settings and configuration. Prepare checks local permissions, builds a
 * hashed plan and records it in issued. Start requests a verification challenge, and Confirm
 * checks the six-digit code and the verified owner before calling Activate. Each step after
 * Prepare calls Require, which recomputes the plan hash and re-checks the time-limited
 * authorization. Activate may stop to ask for a business, which SelectBusiness records before
 * calling Activate again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Dalrarel.Access;
using Dalrarel.Access.SharedServices;
using RenveRen.Core.Interfaces;

namespace RenveRen.Services
{
    public sealed class AccountServicesService : IAccountBranchServicesFlow, IAccountServicesFlow
    {
        /// <summary>
        /// Bit flags that are combined into the services mask. Cloud plus reports gives 1|2 = 3. An
        /// authorization issued for 3 rejects Require(4), because 3&amp;4 is 0, not 4.
        /// </summary>
        const int BackupService=1,ReportService=2,RecoveryService=4;
        /// <summary>
        /// Set through ConfigureTransfers. Activate treats a null value as unfinished setup and
        /// marks the transfers step with an error instead of running it.
        /// </summary>
        Func<Dalrarel.Access.Backups.CloudReply, AccountServicesAuthorization, Task> configureTransfers;
        public void ConfigureTransfers(Func<Dalrarel.Access.Backups.CloudReply, AccountServicesAuthorization, Task> action)
        {configureTransfers=action;}
        /// <summary>
        /// Activate invokes this on every run, with the verified owner and the plan's services
        /// value, before any service step.
        /// </summary>
        public Action<Dalrarel.Access.Backups.CloudReply,int>AccountVerified{get;set;}
        readonly IDbConnectionFactory factory;readonly AppSession session;readonly AuthService auth;readonly ConfiguracionService config;
        readonly EmailAccessService access;readonly EmailReportService reports;readonly CloudBackupService cloud;readonly CloudBackupClient remote;
        /// <summary>
        /// Maps each preparation returned by Prepare to the plan hash it had when issued. Require
        /// rejects any preparation that is missing here or whose hash no longer matches.
        /// </summary>
        readonly Action<int,string> audit;readonly Dictionary<AccountServicesPreparation,string> issued=new();
        public AccountServicesService(IDbConnectionFactory factory,AppSession session,AuthService auth,ConfiguracionService config,EmailAccessService access,
                                      EmailReportService reports,CloudBackupService cloud,CloudBackupClient remote=null,Action<int,string> audit=null)
        {this.factory=factory;this.session=session;this.auth=auth;this.config=config;this.access=access;this.reports=reports;this.cloud=cloud;
            // Without a supplied client, a default one is built from a fixed base address with
            // null for its other two arguments.
            this.remote=remote??new CloudBackupClient("https://backup-service.example/local-backups/api/v1/",null,null);this.audit=audit;}
        /// <summary>
        /// Unix seconds, the same unit as the Expires values in remote replies.
        /// </summary>
        static long Now=>DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        /// <summary>
        /// Returns the first value that is not blank, so First(null, " ", "a@b") gives "a@b". When
        /// all values are blank it returns an empty string.
        /// </summary>
        static string First(params string[] values)=>values.FirstOrDefault(x=>!string.IsNullOrWhiteSpace(x))??"";
        public AccountServicesDefaults Defaults()
        {
            var drafted=EmailServicesSetupDraft.Read(config);var state=cloud.State();var old=reports.Settings();
            AccessAccount local=session.Autenticado?access.Profile(session.UsuarioActual.Id):null;
            // Prefers the live cloud state's email, then the saved cloud email, then the
            // shared-account email.
            var boundEmail=First(state?.Email,config.Get("nube.correo",""),config.Get("cuenta.compartida.correo",""));
            // The bound email comes first only while a cloud account is bound. Otherwise the order
            // is draft, shared config, cloud state, local profile, then the old report email.
            var email=First(!string.IsNullOrEmpty(cloud.BoundAccount)?boundEmail:null,drafted?.Email,config.Get("cuenta.compartida.correo",""),
                state?.Email,local?.Email,old.Email);
            var suggestedBranch=First(state?.Branch?.Name,drafted?.Branch,old.Branch,config.Get("inicio.informes.sucursal-borrador",""));
            // Reads true only when row id 1 exists with enabled = 1. A missing row becomes 0
            // through COALESCE.
            bool transfers;using(var c=factory.CreateOpenConnection())transfers=c.ExecuteScalar<int>(
                "SELECT COALESCE((SELECT enabled FROM transfer_state WHERE id=1),0)")==1;
            EmailServicesSetupDraft choices=drafted;
            if(choices==null)
            {
                // Without a draft, a proposal is built only if something is already in use.
                // Recovery counts when the local profile email equals the chosen non-empty email,
                // linked when any cloud state exists, and reporting when old reports are enabled
                // with a client id.
                bool recovery=local?.Email==email&&!string.IsNullOrEmpty(email);bool linked=state!=null;
                bool reporting=old.Enabled&&!string.IsNullOrEmpty(old.ClientId);
                if(recovery||linked||reporting)
                {
                    // Report schedule flags carry over only when reporting is active, while alerts
                    // and hour are copied as is. An ArgumentException from the draft constructor
                    // is swallowed, so Choices stays null and the form starts empty.
                    try{choices=new EmailServicesSetupDraft(email,suggestedBranch,recovery,linked,
                        reporting&&old.Cuts,reporting&&old.Daily,
                        reporting&&old.Weekly,old.Alerts,old.Hour,transfers,linked?"existing":null);}catch(ArgumentException){}
                }
            }
            // NeedsLocalPassword is also true when nobody is signed in, since local is then null.
            return new AccountServicesDefaults{TransfersConfigured=transfers,
                Choices=choices,Email=email,Branch=suggestedBranch,CurrentRecoveryEmail=local?.Email,CurrentReportEmail=old.Email,
                CloudConfigured=!string.IsNullOrEmpty(cloud.BoundAccount),BoundAccountId=cloud.BoundAccount,BoundEmail=boundEmail,
                NeedsLocalPassword=string.IsNullOrEmpty(local?.Email),
                Summary="Una cuenta compartida para tus servicios en línea. Cada producto, negocio y sucursal conserva sus datos y respaldos separados."};
        }
        /// <summary>
        /// Hashes the user's password hash, salt and PIN hash joined with "|". The authorization
        /// closure compares this fingerprint again later, so any credential change invalidates it.
        /// Throws for a missing or inactive user.
        /// </summary>
        string Credential(int user)
        {
            using var c=factory.CreateOpenConnection();var row=c.QuerySingleOrDefault(
                "SELECT activo,password_hash,salt,pin_hash FROM usuarios WHERE id=@id",new{id=user});
            if(row==null||Convert.ToInt32(row.activo)!=1)throw new InvalidOperationException("La cuenta local está desactivada. Inicia sesión otra vez.");
            return AccessTokens.Hash((string)row.password_hash+"|"+(string)row.salt+"|"+(string)row.pin_hash);
        }
        /// <summary>
        /// Always needs configuracion.editar. The backup bit adds respaldo.administrar, the report
        /// bit adds reportes.ver and transfers add traspasos.configurar, while the recovery bit
        /// adds nothing. If the current user lacks any of these, a PIN holder with all of them
        /// becomes the authorizer, and that case is audited.
        /// </summary>
        AccountServicesAuthorization Permission(int services,string pin,bool transfers=false)
        {
            if(!session.Autenticado)throw new InvalidOperationException("Inicia sesión antes de configurar estos servicios.");
            int current=session.UsuarioActual.Id;var credential=Credential(current);
            var needed=new List<string>{"configuracion.editar"};if((services&BackupService)!=0)needed.Add("respaldo.administrar");
            if((services&ReportService)!=0)needed.Add("reportes.ver");
            if(transfers)needed.Add("traspasos.configurar");
            int authorizer=current;if(!needed.All(auth.ObtenerPermisos(current).Contains))
            {
                if(string.IsNullOrWhiteSpace(pin))throw new InvalidOperationException(
                    "Esta selección requiere el PIN de un usuario con los permisos de configuración, respaldos e informes que correspondan.");
                // The PIN is checked only against configuracion.editar, so the next line verifies
                // the full list on the returned user.
                var granted=auth.AutorizarPorPin(pin,"configuracion.editar");
                if(granted==null||!needed.All(auth.ObtenerPermisos(granted.Id).Contains))
                    throw new InvalidOperationException("El PIN no autoriza todos los servicios seleccionados.");
                authorizer=granted.Id;audit?.Invoke(authorizer,"Configurar servicios de cuenta compartida para el usuario actual");
            }
            // The authorizer's fingerprint is taken now, and the authorization lasts 15 minutes
            // from issue.
            var issuer=Credential(authorizer);const int maxMinutes=15;var expires=DateTime.UtcNow.AddMinutes(maxMinutes);
            // Runs on each Require and fails if the mask asks for services outside the issued set,
            // or if the session ended or switched users. It also fails after expiry, if either
            // user's credentials changed, or if the authorizer lost a needed permission.
            return new AccountServicesAuthorization(mask=>
            {
                if((services&mask)!=mask||!session.Autenticado||session.UsuarioActual.Id!=current||DateTime.UtcNow>=expires||
                   Credential(current)!=credential||Credential(authorizer)!=issuer||!needed.All(auth.ObtenerPermisos(authorizer).Contains))
                    throw new InvalidOperationException("La autorización local cambió o venció. Prepara otra selección; la sesión y permisos del usuario se conservan.");
            },transfers);
        }
        public AccountServicesPreparation Prepare(EmailServicesSetupDraft choices,string localPassword,string authorizationPin)
        {
            if(choices==null)throw new ArgumentException("Selecciona los servicios que deseas configurar.");
            var defaults=Defaults();
            // Once the cloud is bound to an account with a known email, the selection must use
            // that email, compared case-insensitively.
            if(!string.IsNullOrEmpty(defaults.BoundAccountId)&&!string.IsNullOrEmpty(defaults.BoundEmail)&&
               !string.Equals(choices.Email,defaults.BoundEmail,StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Esta sucursal ya tiene dueño. Usa la cuenta vinculada; esta pantalla no cambia de propietario ni combina bases.");
            int mask=(choices.Cloud?BackupService:0)|(choices.Reports?ReportService:0)|
                (choices.Recovery?RecoveryService:0);
            // Checks at once that the new authorization covers the whole selection.
            var permission=Permission(mask,authorizationPin,choices.Transfers);permission.Require(mask);
            var state=cloud.State();var oldReports=reports.Settings();
            // Choosing cloud asks for the database id. Otherwise the linked branch's id is used,
            // or null when nothing is linked.
            string dbId=choices.Cloud?cloud.DatabaseId():state?.Branch?.DatabaseId;
            // Version is 2 when a branch purpose or transfers is chosen, and 1 otherwise.
            // BranchPurpose is kept only for such cloud plans and becomes "existing" when cloud
            // state exists. For example, cloud plus transfers with no state and no purpose gives
            // Version 2 and BranchPurpose null.
            var plan=new ServicesPlan{Version=choices.BranchPurpose!=null||choices.Transfers?2:1,
                BranchPurpose=choices.Cloud&&(choices.BranchPurpose!=null||choices.Transfers)?(state==null?choices.BranchPurpose:"existing"):null,
                Transfers=choices.Transfers,
                SetupId=Guid.NewGuid().ToString("N"),Product="renveren-pos",Email=choices.Email,Business=(config.NegocioNombre??"RenveRen").Trim(),
                Branch=choices.Branch,Cloud=choices.Cloud,Recovery=choices.Recovery,Cuts=choices.Cuts,Daily=choices.Daily,
                Weekly=choices.Weekly,Alerts=choices.Alerts,Hour=choices.Hour,CloudDatabaseId=dbId,CloudAccountId=cloud.BoundAccount,
                CloudBranchId=state?.Branch?.Id};
            var prepared=new AccountServicesPreparation{Plan=plan,Authorization=permission,EmergencyCodes=Array.Empty<string>()};
            if(choices.Recovery)
            {
                var recovery=access.PrepareSharedRecovery(choices.Email,localPassword,permission);
                // The plan carries only a digest of the recovery binding. The raw binding stays on
                // the preparation for the later activation request.
                plan.RecoveryContext=recovery.Context;plan.RecoveryBindingHash=ServicesPlan.Digest(recovery.Binding);
                plan.ReuseRecovery=recovery.Reuse;prepared.RecoveryRequestId=recovery.RequestId;prepared.RecoveryBinding=recovery.Binding;
            }
            if(choices.Reports)
            {
                plan.ReportIdentity=reports.PrepareSharedIdentity(permission);
                // When reports already had a client id, the old report email stays the recipient.
                // Otherwise the selected email is used.
                plan.ReportRecipient=string.IsNullOrEmpty(oldReports.ClientId)?choices.Email:oldReports.Email;
            }
            // Validation runs before hashing. The recorded hash is what Require compares against,
            // so any later edit to the plan is caught.
            plan.Validate("renveren-pos");prepared.PlanHash=plan.Hash();issued.Add(prepared,prepared.PlanHash);return prepared;
        }
        /// <summary>
        /// Accepts only a preparation issued here whose stored and recomputed hashes both equal the
        /// recorded one. It then re-runs the authorization check for prepared.Services. Callers
        /// invoke it again after each await so that changes made during a remote call are caught.
        /// </summary>
        AccountServicesAuthorization Require(AccountServicesPreparation prepared)
        {
            if(prepared==null||!issued.TryGetValue(prepared,out var hash)||prepared.Plan==null||
               prepared.PlanHash!=hash||prepared.Plan.Hash()!=hash||prepared.Authorization is not AccountServicesAuthorization permission)
                throw new InvalidOperationException("La selección cambió. Prepara y verifica de nuevo tu cuenta.");
            permission.Require(prepared.Services);return permission;
        }
        public async Task<Dalrarel.Access.Backups.CloudReply> Start(AccountServicesPreparation prepared,string mode,string password,string confirmation)
        {
            // The validator returns the email that is sent, and the mode selects the remote path.
            Require(prepared);var validated=CloudAccountValidation.Validate(mode,prepared.Email,password,confirmation);
            var reply=await remote.Request("shared/account/"+mode,null,new Dalrarel.Access.Backups.CloudAuthRequest{Email=validated,Password=password,
                NewPassword=password,SetupId=prepared.SetupId,PlanHash=prepared.PlanHash,Services=prepared.Services});
            Require(prepared);
            // Accepts the reply only if the operation id is a 32-hex-digit GUID and the state is
            // challenge-requested. The expiry must also be in the future and at most 660 seconds
            // away.
            if(!Guid.TryParseExact(reply.OperationId,"N",out _)||reply.State!="challenge-requested"||reply.Expires<=Now||reply.Expires>Now+660)
                throw new InvalidOperationException("No se pudo preparar la verificación de la cuenta compartida.");
            // Clearing Owner forces a new Confirm before activation can proceed.
            prepared.OperationId=reply.OperationId;prepared.AccountMode=mode;prepared.Owner=null;return reply;
        }
        public async Task<AccountServicesResult> Confirm(AccountServicesPreparation prepared,string operationId,string code)
        {
            // The operation id must match the one from Start, and the code must be exactly six
            // ASCII digits. "012345" passes, while "12345" fails.
            Require(prepared);if(operationId!=prepared.OperationId||string.IsNullOrEmpty(operationId)||code==null||code.Length!=6||code.Any(c=>c<'0'||c>'9'))
                throw new ArgumentException("Revisa el código de seis dígitos de esta solicitud.");
            var owner=await remote.Request("shared/account/confirm",null,new Dalrarel.Access.Backups.CloudAuthRequest
            {OperationId=operationId,Code=code,SetupId=prepared.SetupId,PlanHash=prepared.PlanHash,Services=prepared.Services});Require(prepared);
            // The owner must be verified, match the selection's email by exact string comparison,
            // carry a GUID account id and a token, and not be expired.
            if(owner.State!="verified"||owner.Email!=prepared.Email||!Guid.TryParseExact(owner.AccountId,"N",out _)||string.IsNullOrEmpty(owner.Token)||owner.Expires<=Now)
                throw new InvalidOperationException("La cuenta verificada no corresponde al correo de esta selección.");
            // If the plan recorded a bound cloud account, the verified account must be that same
            // account.
            if(!string.IsNullOrEmpty(prepared.Plan.CloudAccountId)&&prepared.Plan.CloudAccountId!=owner.AccountId)
                throw new InvalidOperationException("Esta base pertenece a otra cuenta. No se cambiaron sus vínculos.");
            // The activation window is at most 600 seconds and never outlasts the token. A token
            // with 300 seconds left gives a 300-second window.
            prepared.Owner=owner;prepared.ActivationExpires=Math.Min(Now+600,owner.Expires);
            if(prepared.AccountMode=="reset")cloud.RequireDeviceAuthorization();
            return await Activate(prepared);
        }
        /// <summary>
        /// Re-runs Activate inside the activation window. Steps whose Done flag is already set are
        /// skipped.
        /// </summary>
        public Task<AccountServicesResult> Retry(AccountServicesPreparation prepared)
        {Require(prepared);if(prepared.Owner==null||prepared.ActivationExpires<=Now)throw new InvalidOperationException(
            "La autorización de servicios venció. Verifica la cuenta otra vez.");return Activate(prepared);}
        /// <summary>
        /// Not requested maps to omitido, requested and done to activo, and requested but not done
        /// to pendiente.
        /// </summary>
        static AccountServiceResult Result(bool requested,bool done)=>new()
        {Requested=requested,State=!requested?"omitido":done?"activo":"pendiente",Message=!requested?"Puedes configurarlo después desde Ajustes.":done?"Configurado.":"Pendiente de configurar."};
        /// <summary>
        /// Transient failures map to pendiente so that a retry makes sense: HTTP 503 or 429,
        /// HttpRequestException and TaskCanceledException. Any other error maps to
        /// requiere-atencion.
        /// </summary>
        static void Error(AccountServiceResult result,Exception error)
        {result.State=error is CloudRequestException http&&(http.StatusCode==503||http.StatusCode==429)||error is System.Net.Http.HttpRequestException||error is TaskCanceledException?"pendiente":"requiere-atencion";result.Message=error.Message;}
        /// <summary>
        /// Runs cloud, then transfers, then recovery and reports. Each step has its own catch, so a
        /// failure only marks that service, and the Done flags let reruns skip finished work.
        /// </summary>
        async Task<AccountServicesResult> Activate(AccountServicesPreparation prepared)
        {
            var permission=Require(prepared);var plan=prepared.Plan;var owner=prepared.Owner;
            if(owner==null||owner.Expires<=Now||prepared.ActivationExpires<=Now)throw new InvalidOperationException("Verifica primero la cuenta compartida.");
            var result=new AccountServicesResult{BusinessName=prepared.SelectedBusinessName??plan.Business,BranchName=plan.Branch,Email=plan.Email,SetupId=plan.SetupId,
                Recovery=Result(plan.Recovery,prepared.RecoveryDone),Reports=Result(plan.Reports,prepared.ReportsDone),
                Cloud=Result(plan.Cloud,prepared.CloudDone),Transfers=Result(plan.Transfers,prepared.TransfersDone)};
            AccountVerified?.Invoke(owner,plan.Services);
            // For a version 2 cloud plan with no local link, only the business list is fetched.
            // Nothing is activated until SelectBusiness confirms a choice and calls back in. An
            // "existing" branch skips this, so the cloud step below asks to re-authorize it.
            if(plan.Version>=2&&plan.Cloud&&!prepared.CloudDone&&cloud.State()==null&&!prepared.BranchSelectionConfirmed&&plan.BranchPurpose!="existing")
            {
                result.NeedsBranchSelection=true;result.CanRetry=true;
                try
                {
                    var brokered=await remote.Request("branches",owner.Token,null);Require(prepared);
                    // One malformed entry rejects the whole list. Each entry needs GUID business
                    // and branch ids and a non-blank business name.
                    if(brokered.Branches==null||brokered.Branches.Any(b=>!Guid.TryParseExact(b.BusinessId,"N",out _)||!Guid.TryParseExact(b.Id,"N",out _)||string.IsNullOrWhiteSpace(b.Business)))
                        throw new InvalidOperationException("La lista de negocios no es válida.");
                    // SelectBusiness later checks the chosen business against this copy.
                    prepared.VerifiedBranches=brokered.Branches.Select(b=>new Dalrarel.Access.Backups.CloudBranch{Id=b.Id,BusinessId=b.BusinessId,Business=b.Business,Name=b.Name,DatabaseId=b.DatabaseId,Generation=b.Generation}).ToList();
                    result.Branches=brokered.Branches;result.BusinessListConfirmed=true;
                }
                catch(Exception e){Error(result.Cloud,e);result.Cloud.Message="Tu cuenta está verificada. No se conectó ninguna sucursal: "+e.Message;}
                return result;
            }
            if(plan.Cloud&&!prepared.CloudDone)try
            {
                permission.Require(BackupService);var existing=cloud.State();
                if(existing!=null)
                {
                    // An existing link must belong to the same account and database, or it is left
                    // unchanged.
                    if(existing.AccountId!=owner.AccountId||existing.Branch.DatabaseId!=plan.CloudDatabaseId)throw new InvalidOperationException("La nube local corresponde a otra cuenta o sucursal.");
                    await cloud.EnsureReportPrimary();
                }
                else
                {
                    // A bound account without cloud state is not relinked here.
                    if(!string.IsNullOrEmpty(cloud.BoundAccount))throw new InvalidOperationException(
                        "Autoriza expresamente esta computadora principal desde Respaldos y nube; se conservaron los vínculos y copias anteriores.");
                    await cloud.Link(owner,prepared.SelectedBusinessName??plan.Business,plan.Branch,null,prepared.SelectedBusinessId);
                }
                // Require runs after the await, before the step is marked done.
                Require(prepared);prepared.CloudDone=true;result.Cloud.State="configurado";
                result.Cloud.Message="Nube autorizada. Consulta el avance y la copia recibida en Respaldos y nube.";
            }
            catch(Exception e){Error(result.Cloud,e);}
            if(plan.Transfers&&!prepared.TransfersDone)try
            {
                permission.RequireTransfers();
                // Transfers depend on CloudDone. Because the cloud step runs just before, its
                // success lets transfers run in the same call.
                if(!prepared.CloudDone||configureTransfers==null)throw new InvalidOperationException(
                    "Termina la vinculación de esta principal para autorizar traspasos.");
                await configureTransfers(owner,permission);Require(prepared);prepared.TransfersDone=true;
                result.Transfers.State="activo";result.Transfers.Message="Traspasos autorizados para esta sucursal del negocio seleccionado.";
            }
            catch(Exception e){Error(result.Transfers,e);}
            // Recovery and reports share one remote activation call. The outer catch marks
            // whichever of them is still pending when the call or the response check fails, and
            // the inner catches keep their outcomes separate.
            if((plan.Recovery&&!prepared.RecoveryDone)||(plan.Reports&&!prepared.ReportsDone))try
            {
                var request=new ServicesActivationRequest{Plan=plan,RecoveryBinding=prepared.RecoveryBinding,
                    ReportProof=plan.Reports?reports.SharedConsent(plan,permission):null};
                var activation=await remote.ActivateServices(request,owner.Token);Require(prepared);
                // The response must echo the setup id, plan hash, email and account id, plus the
                // requested flag for both services.
                if(activation.SetupId!=plan.SetupId||activation.PlanHash!=prepared.PlanHash||activation.Email!=plan.Email||
                   activation.AccountId!=owner.AccountId||activation.Recovery==null||activation.Reports==null||
                   activation.Recovery.Requested!=plan.Recovery||activation.Reports.Requested!=plan.Reports)
                    throw new InvalidOperationException("La respuesta no corresponde a esta cuenta o selección de servicios.");
                if(plan.Recovery&&!prepared.RecoveryDone)try
                {
                    if(activation.Recovery.State!="autorizado")RemoteFailure(result.Recovery,activation.Recovery,"La recuperación sigue pendiente.");
                    else{var saved=access.ApplySharedRecovery(prepared.RecoveryRequestId,activation.Recovery.Access?.Authorization,
                            plan.Email,permission);prepared.EmergencyCodes=saved.EmergencyCodes??Array.Empty<string>();
                        prepared.RecoveryDone=true;result.Recovery.State="activo";result.Recovery.Message="El usuario actual puede recuperar su acceso con este correo.";}
                }catch(Exception e){Error(result.Recovery,e);}
                if(plan.Reports&&!prepared.ReportsDone)try
                {
                    if(activation.Reports.State!="autorizado")RemoteFailure(result.Reports,activation.Reports,"Los informes siguen pendientes.");
                    else{await reports.ApplyShared(plan,activation.Reports.Report,permission);
                        Require(prepared);prepared.ReportsDone=true;result.Reports.State="activo";
                        result.Reports.Message="Informes de esta sucursal autorizados para "+(plan.ReportRecipient??plan.Email)+".";}
                }catch(Exception e){Error(result.Reports,e);}
            }catch(Exception e){if(plan.Recovery&&!prepared.RecoveryDone)Error(result.Recovery,e);if(plan.Reports&&!prepared.ReportsDone)Error(result.Reports,e);}
            // The shared email and the status are saved even when the setup is incomplete. The
            // choice key is written only on full completion, before the configuration reloads.
            Require(prepared);config.Guardar("cuenta.compartida.correo",owner.Email);config.Guardar("inicio.servicios.estado",result.Complete?"configurado":"pendiente");
            if(result.Complete)config.Guardar("inicio.servicios.eleccion","configurado");config.Recargar();
            result.EmergencyCodes=prepared.EmergencyCodes??Array.Empty<string>();
            // Retry is offered only while something is unfinished and the activation window is
            // still open.
            result.CanRetry=!result.Complete&&prepared.ActivationExpires>Now;
            if(prepared.CloudDone)cloud.Tick(false);
            return result;
        }
        /// <summary>
        /// A new business requires BranchPurpose new-business and no id. Joining an existing
        /// business requires an id from the verified list.
        /// </summary>
        public async Task<AccountServicesResult> SelectBusiness(AccountServicesPreparation prepared,string businessId,bool createNew)
        {
            Require(prepared);var plan=prepared.Plan;
            if(prepared.Owner==null||prepared.ActivationExpires<=Now)throw new InvalidOperationException("Tu verificación venció. Inicia sesión otra vez.");
            if(plan.Version<2||!plan.Cloud||plan.BranchPurpose=="existing"||prepared.VerifiedBranches==null)
                throw new InvalidOperationException("Consulta primero los negocios de la cuenta verificada.");
            if(createNew&&(plan.BranchPurpose!="new-business"||!string.IsNullOrEmpty(businessId))||!createNew&&string.IsNullOrEmpty(businessId))
                throw new InvalidOperationException("Confirma si crearás un negocio o agregarás una sucursal al existente.");
            var selected=createNew?null:prepared.VerifiedBranches.FirstOrDefault(x=>x.BusinessId==businessId);
            if(!createNew&&selected==null)throw new InvalidOperationException("Ese negocio no pertenece a la lista verificada de esta cuenta y producto.");
            // After a choice is confirmed, repeat calls must repeat it. With "x" confirmed, a call
            // with createNew set fails.
            if(prepared.BranchSelectionConfirmed)
            {if(prepared.SelectedBusinessId!=businessId||createNew!=(prepared.SelectedBusinessId==null))
                    throw new InvalidOperationException("Esta selección ya fue confirmada; no se cambiará el vínculo de la sucursal.");}
            // Rejects a branch name that already exists, case-insensitively, in the chosen
            // business.
            if(!createNew&&prepared.VerifiedBranches.Any(x=>x.BusinessId==businessId&&string.Equals(x.Name,plan.Branch,StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Ese negocio ya tiene una sucursal con este nombre. Elige un nombre distinto o recupera su computadora desde el inicio.");
            prepared.SelectedBusinessId=businessId;prepared.SelectedBusinessName=selected?.Business;
            prepared.BranchSelectionConfirmed=true;return await Activate(prepared);
        }
        /// <summary>
        /// A remote pendiente passes through unchanged, and any other state maps to
        /// requiere-atencion. A null message falls back to the given text.
        /// </summary>
        static void RemoteFailure(AccountServiceResult result,ServiceOutcome outcome,string fallback)
        {result.State=outcome.State=="pendiente"?"pendiente":"requiere-atencion";result.Message=outcome.Message??fallback;}
    }
}
