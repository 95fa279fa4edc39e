// Stand-in for the program's cloud account, backup and shared account services (local-respaldos, local-backups, bare /api/v1).
using System.Text;
using Dalrarel.Access;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Reports;
using Dalrarel.Access.SharedServices;

namespace StandIn;

/// <summary>
/// Maps one set of account, branch, device, backup-upload and services-activation routes under each
/// of four URL prefixes, and wraps each handler so that a StandInFault becomes a JSON reply with
/// its message and status. Handlers read the request body first, then take CloudStore.Gate and do
/// their lookups and changes on CloudStore.Current inside that lock; the handlers that change the
/// store reply through Reply, which saves it. An account request creates a six-digit code challenge
/// that expires after ten minutes and is written to Program.Outbox. Confirm exchanges that code for
/// an owner token valid for one hour, and Link makes a device the primary of its branch and returns
/// the device's token. A backup is sent in three stages: StartUpload, then parts numbered in order
/// from zero, then Complete, which joins the part files, checks the size and SHA-256 against those
/// announced, and moves the archive into the backups folder.
/// </summary>
public static class CloudService
{
    const long MaximumBackup = 512L * 1024 * 1024, PartBytes = 8L * 1024 * 1024;
    const string Product = "renveren-pos";

    public static void Map(WebApplication app)
    {
        foreach (var prefix in new[] { "/local-respaldos/api/v1/", "/local-backups/api/v1/", "/tiendita-local-respaldos/api/v1/", "/api/v1/" })
        {
            void On(string method, string route, Func<HttpContext, Task<IResult>> handler) =>
                app.MapMethods(prefix + route, new[] { method }, CloudHttp.Handle(handler, f => CloudHttp.Json(new CloudReply { Message = f.Message }, f.Status)));
            On("POST", "shared/account/{mode}", Account);
            On("GET", "branches", c => Locked(s => { var owner = s.Owner(c); return CloudHttp.Json(new CloudReply { Branches = s.Branches.Where(b => b.AccountId == owner.AccountId).Select(s.Describe).ToList() }); }));
            On("POST", "branches/link", Link);
            On("GET", "device", c => Locked(s => { var (d, b) = s.Device(c); return CloudHttp.Json(new CloudReply { AccountId = d.AccountId, DeviceId = d.Id, Branch = s.Describe(b) }); }));
            On("POST", "device/reports", BindReports);
            On("GET", "device/backups", c => Locked(s =>
            {
                var (d, b) = s.Device(c);
                return CloudHttp.Json(new CloudReply { AccountId = d.AccountId, DeviceId = d.Id, Branch = s.Describe(b), Backups = s.Backups.Where(x => x.BranchId == b.Id).ToList() });
            }));
            On("GET", "branches/{id}/backups", c => Locked(s =>
            {
                var branch = OwnBranch(s, c, (string)c.Request.RouteValues["id"]);
                return CloudHttp.Json(new CloudReply { Backups = s.Backups.Where(x => x.BranchId == branch.Id).ToList() });
            }));
            On("POST", "uploads", StartUpload);
            On("PUT", "uploads/{id}/parts/{n:int}", Part);
            On("POST", "uploads/{id}/complete", c => Locked(s => Complete(s, c)));
            On("GET", "backups/{id}/content", c => Locked(s => Results.File(Path.Combine(CloudStore.Folder("backups"), OwnBackup(s, c).Id + ".zip"), "application/octet-stream")));
            On("DELETE", "backups/{id}", c => Locked(s => Delete(s, c)));
            On("POST", "shared/services/activate", Activate);
        }
    }

    static Task<IResult> Locked(Func<CloudStore, IResult> work) { lock (CloudStore.Gate) return Task.FromResult(work(CloudStore.Current)); }
    /// <summary>Replies and saves the store (every handler that changes it ends here).</summary>
    static IResult Reply<T>(T value) { CloudStore.Save(); return CloudHttp.Json(value); }
    static string Email(string value) => (value ?? "").Trim().ToLowerInvariant();

    static async Task<IResult> Account(HttpContext c)
    {
        var mode = (string)c.Request.RouteValues["mode"];
        if (mode != "register" && mode != "login" && mode != "reset" && mode != "confirm") throw new StandInFault(404, "Ruta desconocida.");
        var request = await CloudHttp.Read<CloudAuthRequest>(c);
        lock (CloudStore.Gate)
        {
            var s = CloudStore.Current;
            if (mode == "confirm") return Confirm(s, request);
            var email = Email(request.Email);
            if (email.Length == 0 || email.Length > 254 || !email.Contains('@') || email.Any(char.IsWhiteSpace)) throw new StandInFault(422, "Escribe un correo válido.");
            var password = mode == "login" ? request.Password : request.NewPassword ?? request.Password;
            if (string.IsNullOrWhiteSpace(password) || password.Length < 12 || password.Length > 128) throw new StandInFault(422, "La contraseña debe tener de 12 a 128 caracteres.");
            var account = s.Accounts.FirstOrDefault(a => a.Email == email);
            if (mode == "register" && account != null) throw new StandInFault(409, "Ya existe una cuenta con este correo. Elige Iniciar sesión.");
            if (mode == "reset" && account == null) throw new StandInFault(404, "No existe una cuenta con este correo. Elige Crear cuenta.");
            if (mode == "login" && (account == null || CloudStore.HashPassword(password, account.Salt) != account.Hash)) throw new StandInFault(403, "El correo o la contraseña no son correctos.");
            var code = System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
            var operation = new CloudOperation { Id = CloudStore.NewId(), Mode = mode, Email = email, Expires = CloudStore.Now + 600,
                SetupId = request.SetupId, PlanHash = request.PlanHash, Services = request.Services };
            operation.CodeHash = AccessTokens.Hash(operation.Id + ":" + code);
            if (mode != "login") { operation.Salt = CloudStore.NewSalt(); operation.Hash = CloudStore.HashPassword(password, operation.Salt); }
            s.Operations.RemoveAll(o => o.Expires < CloudStore.Now || o.Used);
            s.Operations.Add(operation);
            Program.Outbox(new { utc = CloudStore.Iso, service = "account", to = email, kind = mode, id = operation.Id, code, link = (string)null });
            return Reply(new CloudReply { State = "challenge-requested", OperationId = operation.Id, Expires = operation.Expires,
                Message = "Enviamos un código de seis dígitos a " + email + ". Vence en diez minutos." });
        }
    }

    static IResult Confirm(CloudStore s, CloudAuthRequest request)
    {
        var operation = s.Operations.FirstOrDefault(o => o.Id == request.OperationId && !o.Used && o.Expires > CloudStore.Now)
            ?? throw new StandInFault(410, "La solicitud venció o ya se usó. Solicita un código nuevo.");
        if (request.PlanHash != null && request.PlanHash != operation.PlanHash || request.SetupId != null && request.SetupId != operation.SetupId)
            throw new StandInFault(409, "El código pertenece a otra selección de servicios.");
        if (AccessTokens.Hash(operation.Id + ":" + (request.Code ?? "").Trim()) != operation.CodeHash)
        {
            if (++operation.Attempts >= 5) operation.Used = true;
            CloudStore.Save();
            throw new StandInFault(operation.Used ? 429 : 422, operation.Used ? "Demasiados intentos. Solicita un código nuevo." : "El código no es correcto.");
        }
        operation.Used = true;
        var account = s.Accounts.FirstOrDefault(a => a.Email == operation.Email);
        if (operation.Mode == "register")
        {
            if (account != null) throw new StandInFault(409, "Ya existe una cuenta con este correo. Elige Iniciar sesión.");
            s.Accounts.Add(account = new CloudAccount { Id = CloudStore.NewId(), Email = operation.Email, Salt = operation.Salt, Hash = operation.Hash });
        }
        else if (account == null) throw new StandInFault(404, "La cuenta ya no existe.");
        if (operation.Mode == "reset")
        {
            // A new password withdraws every device and session of the account.
            account.Salt = operation.Salt; account.Hash = operation.Hash;
            foreach (var device in s.Devices.Where(d => d.AccountId == account.Id)) device.Revoked = true;
            foreach (var old in s.Tokens.Where(t => t.AccountId == account.Id)) old.Revoked = true;
        }
        var token = AccessTokens.RandomCode(32);
        var issued = new CloudToken { Hash = AccessTokens.Hash(token), AccountId = account.Id, Expires = CloudStore.Now + 3600, PlanHash = operation.PlanHash };
        s.Tokens.RemoveAll(t => t.Expires < CloudStore.Now);
        s.Tokens.Add(issued);
        return Reply(new CloudReply { State = "verified", AccountId = account.Id, Email = account.Email, Token = token, Expires = issued.Expires });
    }

    static CloudSite OwnBranch(CloudStore s, HttpContext c, string id)
    {
        var owner = s.Owner(c);
        var branch = s.Branches.FirstOrDefault(b => b.Id == id) ?? throw new StandInFault(404, "No se encontró la sucursal.");
        return branch.AccountId == owner.AccountId ? branch : throw new StandInFault(403, "La sucursal pertenece a otra cuenta.");
    }
    static CloudBackup OwnBackup(CloudStore s, HttpContext c)
    {
        var id = (string)c.Request.RouteValues["id"];
        var backup = s.Backups.FirstOrDefault(b => b.Id == id) ?? throw new StandInFault(404, "No se encontró la copia.");
        OwnBranch(s, c, backup.BranchId);
        return backup;
    }
    static string Label(string value, int maximum, string message)
    {
        var text = (value ?? "").Trim();
        return text.Length == 0 || text.Length > maximum || text.Any(char.IsControl) ? throw new StandInFault(422, message) : text;
    }

    static async Task<IResult> Link(HttpContext c)
    {
        var request = await CloudHttp.Read<CloudLinkRequest>(c);
        lock (CloudStore.Gate)
        {
            var s = CloudStore.Current;
            var owner = s.Owner(c);
            if (!CloudStore.Id(request.DatabaseId)) throw new StandInFault(422, "La identidad de la base no es válida.");
            CloudSite branch;
            if (!string.IsNullOrEmpty(request.BranchId))
            {
                branch = OwnBranch(s, c, request.BranchId);
                if (!request.ReplacePrimary) throw new StandInFault(409, "La sucursal ya tiene una principal; confirma que este equipo la reemplaza.");
                if (branch.DatabaseId != request.DatabaseId) throw new StandInFault(409, "La sucursal elegida tiene otra base. No se pueden combinar.");
                branch.Generation++;
            }
            else
            {
                if (s.Branches.Any(b => b.DatabaseId == request.DatabaseId)) throw new StandInFault(409, "Esta base ya pertenece a otra sucursal. Elige esa sucursal para autorizar este equipo.");
                var name = Label(request.Branch, 100, "Escribe el nombre de la sucursal.");
                CloudBusiness business;
                if (string.IsNullOrEmpty(request.BusinessId))
                    s.Businesses.Add(business = new CloudBusiness { Id = CloudStore.NewId(), AccountId = owner.AccountId, Name = Label(request.Business, 150, "Escribe el nombre del negocio.") });
                else
                {
                    business = s.Businesses.FirstOrDefault(b => b.Id == request.BusinessId) ?? throw new StandInFault(404, "No se encontró el negocio.");
                    if (business.AccountId != owner.AccountId) throw new StandInFault(403, "El negocio pertenece a otra cuenta.");
                    if (s.Branches.Any(b => b.BusinessId == business.Id && string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)))
                        throw new StandInFault(409, "Ese negocio ya tiene una sucursal con este nombre.");
                }
                s.Branches.Add(branch = new CloudSite { Id = CloudStore.NewId(), BusinessId = business.Id, AccountId = owner.AccountId, Name = name, DatabaseId = request.DatabaseId, Generation = 1 });
            }
            if (request.ReportProof != null) branch.ReportClientId = ReportBinding(request.ReportProof, owner.AccountId, branch);
            // The new device becomes the primary; the one it replaces loses its token.
            foreach (var old in s.Devices.Where(d => d.BranchId == branch.Id)) old.Revoked = true;
            var token = AccessTokens.RandomCode(32);
            var device = new CloudDevice { Id = CloudStore.NewId(), BranchId = branch.Id, AccountId = owner.AccountId, TokenHash = AccessTokens.Hash(token), Machine = request.Machine };
            s.Devices.Add(device);
            branch.PrimaryDeviceId = device.Id;
            return Reply(new CloudReply { State = "linked", AccountId = owner.AccountId, DeviceId = device.Id, DeviceToken = token, Branch = s.Describe(branch) });
        }
    }

    /// <summary>Checks a cloud/bind proof of a registered report client for this owner and branch; returns its ClientId.</summary>
    static string ReportBinding(SignedRequest proof, string accountId, CloudSite branch)
    {
        var client = ReportsService.VerifiedClient(proof, "cloud/bind") ?? throw new StandInFault(403, "Los informes de esta sucursal no están registrados o la firma no es válida.");
        CloudReportProof payload;
        try { payload = WireJson.Decode<CloudReportProof>(Encoding.UTF8.GetBytes(proof.Payload)); }
        catch (Exception e) when (e is FormatException || e is System.Runtime.Serialization.SerializationException) { throw new StandInFault(400, "La prueba de informes no es válida."); }
        if (payload.OwnerId != accountId || payload.DatabaseId != branch.DatabaseId || payload.ReportDatabaseId != client.DatabaseId || Math.Abs(CloudStore.Now - payload.Timestamp) > 600)
            throw new StandInFault(403, "La prueba de informes corresponde a otra cuenta, sucursal o momento.");
        return client.ClientId;
    }

    static async Task<IResult> BindReports(HttpContext c)
    {
        var request = await CloudHttp.Read<CloudLinkRequest>(c);
        lock (CloudStore.Gate)
        {
            var s = CloudStore.Current;
            var (device, branch) = s.Device(c);
            branch.ReportClientId = ReportBinding(request.ReportProof ?? throw new StandInFault(400, "Falta la prueba de informes."), device.AccountId, branch);
            return Reply(new CloudReply { State = "bound", AccountId = device.AccountId, DeviceId = device.Id, Branch = s.Describe(branch) });
        }
    }

    static async Task<IResult> StartUpload(HttpContext c)
    {
        var meta = await CloudHttp.Read<CloudBackup>(c);
        lock (CloudStore.Gate)
        {
            var s = CloudStore.Current;
            var (device, branch) = s.Device(c);
            if (meta.BranchId != branch.Id || meta.DatabaseId != branch.DatabaseId) throw new StandInFault(403, "La copia corresponde a otra sucursal o base.");
            if (meta.Bytes < 1 || meta.Bytes > MaximumBackup || meta.Sha256 == null || meta.Sha256.Length != 64 || meta.Sha256.Any(ch => !Uri.IsHexDigit(ch) || char.IsUpper(ch))
                || string.IsNullOrWhiteSpace(meta.Version) || meta.Schema < 0)
                throw new StandInFault(422, "Los datos de la copia no son válidos.");
            var same = s.Backups.FirstOrDefault(b => b.BranchId == branch.Id && b.Sha256 == meta.Sha256);
            if (same != null) return Reply(new CloudReply { State = "complete", BackupId = same.Id });
            var upload = new CloudUpload { Id = CloudStore.NewId(), DeviceId = device.Id, Backup = new CloudBackup { BranchId = branch.Id, DatabaseId = branch.DatabaseId,
                Product = Product, Sha256 = meta.Sha256, Version = meta.Version, Bytes = meta.Bytes, Schema = meta.Schema } };
            s.Uploads.Add(upload);
            return Reply(new CloudReply { State = "uploading", BackupId = upload.Id });
        }
    }

    static CloudUpload Upload(CloudStore s, HttpContext c)
    {
        var (device, _) = s.Device(c);
        var id = (string)c.Request.RouteValues["id"];
        var upload = s.Uploads.FirstOrDefault(u => u.Id == id) ?? throw new StandInFault(404, "No se encontró el envío.");
        return upload.DeviceId == device.Id ? upload : throw new StandInFault(403, "El envío pertenece a otro equipo.");
    }

    static async Task<IResult> Part(HttpContext c)
    {
        var bytes = await CloudHttp.Body(c, (int)PartBytes);
        lock (CloudStore.Gate)
        {
            var s = CloudStore.Current;
            var upload = Upload(s, c);
            var n = Convert.ToInt32(c.Request.RouteValues["n"]);
            // Parts come in order; every part before the last is exactly 8 MiB.
            if (n != upload.Parts || upload.Parts > 0 && upload.Received != upload.Parts * PartBytes) throw new StandInFault(409, "Las partes llegaron fuera de orden. Reinicia el envío.");
            if (bytes.Length == 0 || upload.Received + bytes.Length > upload.Backup.Bytes) throw new StandInFault(413, "La parte excede el tamaño anunciado de la copia.");
            using (var data = new MemoryStream(bytes))
                if (BackupArchive.Digest(data) != (string)c.Request.Headers["X-Part-Sha256"]) throw new StandInFault(400, "La parte llegó dañada (huella distinta).");
            File.WriteAllBytes(Path.Combine(CloudStore.Folder("uploads"), upload.Id + "." + n), bytes);
            upload.Parts++; upload.Received += bytes.Length;
            return Reply(new CloudReply { State = "received", BackupId = upload.Id });
        }
    }

    static IResult Complete(CloudStore s, HttpContext c)
    {
        var upload = Upload(s, c);
        var folder = CloudStore.Folder("uploads");
        var target = Path.Combine(CloudStore.Folder("backups"), upload.Id + ".zip");
        s.Uploads.Remove(upload);
        try
        {
            using (var output = File.Create(target + ".tmp"))
                for (int n = 0; n < upload.Parts; n++) using (var part = File.OpenRead(Path.Combine(folder, upload.Id + "." + n))) part.CopyTo(output);
            if (new FileInfo(target + ".tmp").Length != upload.Backup.Bytes || BackupArchive.Digest(target + ".tmp") != upload.Backup.Sha256)
            {
                File.Delete(target + ".tmp");
                CloudStore.Save();
                throw new StandInFault(422, "La copia recibida no coincide con su tamaño o huella. Vuelve a enviarla.");
            }
            File.Move(target + ".tmp", target, true);
        }
        finally { for (int n = 0; n < upload.Parts; n++) File.Delete(Path.Combine(folder, upload.Id + "." + n)); }
        var backup = upload.Backup;
        backup.Id = upload.Id; backup.State = "complete"; backup.CreatedUtc = CloudStore.Iso;
        s.Backups.Add(backup);
        s.Branches.First(b => b.Id == backup.BranchId).LastBackupUtc = backup.CreatedUtc;
        return Reply(new CloudReply { State = "complete", BackupId = backup.Id });
    }

    static IResult Delete(CloudStore s, HttpContext c)
    {
        var backup = OwnBackup(s, c);
        if (s.Backups.Count(b => b.BranchId == backup.BranchId) < 2) throw new StandInFault(409, "Es la única copia de esta sucursal en la nube; no se elimina.");
        s.Backups.Remove(backup);
        File.Delete(Path.Combine(CloudStore.Folder("backups"), backup.Id + ".zip"));
        var branch = s.Branches.First(b => b.Id == backup.BranchId);
        branch.LastBackupUtc = s.Backups.Where(b => b.BranchId == branch.Id).Max(b => b.CreatedUtc);
        return Reply(new CloudReply { State = "deleted", BackupId = backup.Id });
    }

    static async Task<IResult> Activate(HttpContext c)
    {
        var request = await CloudHttp.Read<ServicesActivationRequest>(c);
        lock (CloudStore.Gate)
        {
            var s = CloudStore.Current;
            var token = s.Owner(c);
            var account = s.Accounts.First(a => a.Id == token.AccountId);
            var plan = request.Plan ?? throw new StandInFault(400, "Falta la selección de servicios.");
            try { plan.Validate(Product); } catch (ArgumentException e) { throw new StandInFault(422, e.Message); }
            var hash = plan.Hash();
            if (hash != token.PlanHash) throw new StandInFault(403, "La selección no corresponde a la cuenta verificada. Verifica de nuevo.");
            if (plan.Email != account.Email || !string.IsNullOrEmpty(plan.CloudAccountId) && plan.CloudAccountId != account.Id)
                throw new StandInFault(403, "La selección pertenece a otra cuenta.");
            return Reply(new ServicesActivationReply { SetupId = plan.SetupId, PlanHash = hash, AccountId = account.Id, Email = account.Email,
                Recovery = plan.Recovery ? Recovery(request, plan) : Skipped(), Reports = plan.Reports ? Reports(request, plan, hash) : Skipped() });
        }
    }
    static ServiceOutcome Skipped() => new ServiceOutcome { Requested = false, State = "omitido" };
    static ServiceOutcome Attention(string message) => new ServiceOutcome { Requested = true, State = "rechazado", Message = message };

    static ServiceOutcome Recovery(ServicesActivationRequest request, ServicesPlan plan)
    {
        if (ServicesPlan.Digest(request.RecoveryBinding ?? "") != plan.RecoveryBindingHash) return Attention("La recuperación preparada no coincide con la selección.");
        string authorization;
        if (plan.ReuseRecovery)
        {
            try
            {
                if (AccessService.VerifyPermit(request.RecoveryBinding, "email.verified").Email != plan.Email) return Attention("La recuperación existente corresponde a otro correo.");
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException) { return Attention(e.Message); }
            authorization = request.RecoveryBinding;
        }
        else authorization = AccessService.SignPermit("email.verified", plan.RecoveryContext, plan.Email);
        return new ServiceOutcome { Requested = true, State = "autorizado", Message = "Recuperación por correo autorizada para " + plan.Email + ".",
            Access = new AccessResponse { RequestId = plan.RecoveryContext.RequestId, Authorization = authorization, Message = "Correo verificado." } };
    }

    static ServiceOutcome Reports(ServicesActivationRequest request, ServicesPlan plan, string hash)
    {
        var identity = plan.ReportIdentity;
        if (!ReportSigning.Verify(request.ReportProof, "shared/enroll", identity.Modulus, identity.Exponent)) return Attention("La firma de los informes de esta sucursal no es válida.");
        SharedReportConsent consent;
        try { consent = WireJson.Decode<SharedReportConsent>(Encoding.UTF8.GetBytes(request.ReportProof.Payload)); }
        catch (Exception e) when (e is FormatException || e is System.Runtime.Serialization.SerializationException) { return Attention("La autorización de informes no es válida."); }
        if (consent.SetupId != plan.SetupId || consent.PlanHash != hash) return Attention("La autorización de informes corresponde a otra selección.");
        var recipient = plan.ReportRecipient ?? plan.Email;
        var client = ReportsService.RegisterClient(identity.Modulus, identity.Exponent, identity.DatabaseId, recipient, plan.Business, plan.Branch);
        return new ServiceOutcome { Requested = true, State = "autorizado", Message = "Informes autorizados para " + recipient + ".",
            Report = new ReportResponse { ClientId = client.ClientId, BranchId = client.BranchId, Message = "Informes registrados." } };
    }
}
