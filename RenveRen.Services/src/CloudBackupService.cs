/*
 * Keeps full copies of the branch database on the primary computer, records the newest package in
 * a JSON sidecar, and uploads pending packages to a remote backup service. Tick drives the work:
 * it checks whether a copy is due, builds the local package, and uploads it through the device
 * token. Link binds the database to an owner account and writes the device state. That state is
 * encrypted for the current Windows user and checked against the `configuracion` table every time
 * State() reads it. The semaphore `gate` keeps Tick and Link from overlapping, `statusLock` guards
 * the progress fields and the authorization flag, and every change reaches the UI through Notify
 * and the Updated event.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Dalrarel.Access;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Reports;
using RenveRen.Core.Interfaces;

namespace RenveRen.Services
{
    public sealed class CloudBackupService
    {
        /// <summary>
        /// Raised by Notify after every progress, schedule or link change; Snapshot gives
        /// subscribers the current state.
        /// </summary>
        public event Action Updated;
        /// <summary>
        /// `statePath` is the encrypted device-state file; the unencrypted local sidecar lives next
        /// to it as `statePath + ".local.json"`.
        /// </summary>
        private readonly IDbConnectionFactory factory; private readonly string data, version, statePath; private readonly bool primary; private readonly CloudBackupClient remote;
        /// <summary>
        /// These fields are read and written under `statusLock`, except `boundReportClient`. While
        /// `needsAuthorization` is set, State() returns null and SaveDevice throws, until Link
        /// clears the flag. `boundReportClient` remembers the last report proof client that was
        /// registered, so the report registration is sent again only when that client changes.
        /// </summary>
        private string progressStage; private int progressPercent; private bool running, needsAuthorization; private string boundReportClient;
        /// <summary>
        /// Set by a failed Tick or by RequireDeviceAuthorization and cleared on success; while it
        /// is set, Snapshot never reports the cloud copy as up to date.
        /// </summary>
        public string LastError { get; private set; }
        public const string AutomaticIntervalKey = "respaldo.intervalo-minutos";
        public bool IsPrimary { get { return primary; } }
        public string CompleteBackupsDirectory
        {
            get
            {
                // An empty or whitespace setting falls back to the `respaldos` folder under the
                // data directory.
                var custom = Config("respaldo.carpeta", "");
                return string.IsNullOrWhiteSpace(custom) ? System.IO.Path.Combine(data, "respaldos") : custom;
            }
        }
        public string FrequentBackupsDirectory { get { return Path.Combine(CompleteBackupsDirectory, "automaticos"); } }
        /// <summary>
        /// Opens a new connection for each read. A missing row comes back as null and is replaced
        /// by the fallback.
        /// </summary>
        private string Config(string key, string fallback = "") { using (var c = factory.CreateOpenConnection()) return c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave=@k", new { k = key }) ?? fallback; }
        public int AutomaticMinutes
        {
            get
            {
                int value;
                // Values that don't parse or fall outside 5–1440 give 15. For example, a stored
                // "3" yields 15 and "60" yields 60.
                return int.TryParse(Config(AutomaticIntervalKey, ""), out value) && value >= 5 && value <= 1440 ? value : 15;
            }
        }
        /// <summary>
        /// A missing key counts as enabled; any stored value other than "1" disables it. The next
        /// line uses the same rule.
        /// </summary>
        public bool AutomaticEnabled { get { return Config("respaldo.automatico", "1") == "1"; } }
        public bool CloudUploadsEnabled { get { return Config("nube.envios-activos", "1") == "1"; } }
        public void RequireDeviceAuthorization()
        {
            // The flag is set and the state file removed under one lock, so State() and SaveDevice
            // see the revoked authorization together.
            lock (statusLock)
            {
                needsAuthorization = true;
                if (File.Exists(statePath)) File.Delete(statePath);
            }
            LastError = "La contraseña cambió. Autoriza esta principal para reanudar sus servicios de nube."; Notify();
        }
        public void SetCloudUploads(bool enabled)
        {
            // Both this guard and the running check throw rather than returning quietly, so the
            // caller can show the message.
            if (!primary) throw new InvalidOperationException("Configura la nube desde la computadora principal.");
            lock (statusLock) { if (running) throw new InvalidOperationException("Espera a que termine el respaldo actual antes de cambiar los envíos."); }
            // Turning uploads on needs a valid, authorized device state; turning them off is
            // allowed without one.
            if (enabled && State() == null) throw new InvalidOperationException("Inicia sesión y autoriza primero esta principal desde Cuenta y nube.");
            using (var c = factory.CreateOpenConnection()) c.Execute("INSERT OR REPLACE INTO configuracion(clave,valor) VALUES('nube.envios-activos',@v)", new { v = enabled ? "1" : "0" });
            // Clearing the backoff lets the next automatic Tick run at once instead of waiting out
            // the two minutes set after a failure.
            retryAfter = DateTime.MinValue; Notify();
        }
        public void SetAutomaticSchedule(bool enabled, int minutes)
        {
            if (!primary) throw new InvalidOperationException("Los respaldos automáticos se configuran en la computadora principal.");
            // This is the same range the AutomaticMinutes getter accepts, so a stored interval
            // never silently turns into 15.
            if (minutes < 5 || minutes > 1440) throw new ArgumentException("El intervalo debe ser de 5 a 1440 minutos.");
            using (var c = factory.CreateOpenConnection())
            using (var tx = c.BeginTransaction())
            {
                // Both keys are written in one transaction so the on/off flag and the interval
                // always change together.
                foreach (var row in new[] { new[] { "respaldo.automatico", enabled ? "1" : "0" }, new[] { AutomaticIntervalKey, minutes.ToString(CultureInfo.InvariantCulture) } })
                    c.Execute("INSERT OR REPLACE INTO configuracion(clave,valor) VALUES(@k,@v)", new { k = row[0], v = row[1] }, tx);
                tx.Commit();
            }
            Notify();
        }
        /// <summary>
        /// Copies the delegate first and calls each handler on its own, so a subscriber that throws
        /// InvalidOperationException doesn't stop the remaining ones.
        /// </summary>
        private void Notify() { var changed = Updated; if (changed != null) foreach (Action item in changed.GetInvocationList()) { try { item(); } catch (InvalidOperationException) { } } }
        private void Progress(string stage, int percent, bool busy = true)
        {
            // All three values are set under one lock so Snapshot never sees a stage from one
            // update with a busy flag from another.
            lock (statusLock) { progressStage = stage; progressPercent = percent; running = busy; }
            Notify();
        }
        private LocalBackupState LocalState()
        {
            // A missing, unreadable or malformed sidecar gives null, which Tick treats as no valid
            // local copy and therefore a due backup.
            try { return File.Exists(statePath + ".local.json") ? WireJson.Decode<LocalBackupState>(File.ReadAllBytes(statePath + ".local.json")) : null; }
            catch (Exception ex) when (ex is IOException || ex is System.Runtime.Serialization.SerializationException || ex is FormatException) { return null; }
        }
        private void SaveLocal(LocalBackupState state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(statePath));
            var target = statePath + ".local.json";
            // The state is written to a unique temporary file and then swapped in, so a crash
            // mid-write never leaves a truncated sidecar. The finally block removes the temporary
            // file only when the swap didn't happen.
            var temporary = target + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllBytes(temporary, WireJson.Encode(state));
                if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Timestamps without an offset are read as UTC; unparsable or null text gives null.
        /// </summary>
        private static DateTime? Utc(string value) { DateTimeOffset parsed; return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed) ? (DateTime?)parsed.UtcDateTime : null; }
        /// <summary>
        /// A copy is due when there is no valid timestamp, when the last one is more than 5 minutes
        /// in the future, or when the interval has passed. With an interval of 15 and a last copy
        /// at 10:00, a run at 10:14 is not due, a run at 10:15 is, and a recorded 10:30 seen at
        /// 10:14 is due too.
        /// </summary>
        public static bool IsDue(string lastUtc, int minutes, DateTime utcNow) { var last = Utc(lastUtc); return !last.HasValue || last > utcNow.AddMinutes(5) || utcNow - last.Value >= TimeSpan.FromMinutes(minutes); }
        private static bool LocalFileMatches(LocalBackupState state)
        {
            // Size and last-write ticks must both match what was recorded, so a package that was
            // deleted, replaced or edited afterwards no longer counts as the ready local copy.
            if (state == null || string.IsNullOrEmpty(state.Path) || state.Bytes < 1 || state.LastWriteUtcTicks < 1) return false;
            try
            {
                var file = new FileInfo(state.Path);
                return file.Exists && file.Length == state.Bytes && file.LastWriteTimeUtc.Ticks == state.LastWriteUtcTicks;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        public CloudBackupStatus Snapshot()
        {
            var device = State();
            var local = LocalState();
            var linked = !string.IsNullOrEmpty(BoundAccount);
            string stage;
            int percent;
            bool busy;
            // Takes the three progress values in one lock so they are consistent with each other.
            lock (statusLock) { stage = progressStage; percent = progressPercent; busy = running; }
            var localReady = LocalFileMatches(local);
            var pending = !string.IsNullOrEmpty(device?.PendingPath);
            // Every condition must hold: the hashes match, nothing is pending, there is no error,
            // nothing is busy, and the last upload is within the interval. With a 15-minute
            // interval, an upload from 20 minutes ago is no longer up to date even if the hash
            // matches.
            var upToDate = CloudUploadsEnabled && localReady && linked && device != null && local != null && device.LastCloudSha256 == local.Sha256 && !string.IsNullOrEmpty(local.Sha256) && !pending && string.IsNullOrEmpty(LastError) && !IsDue(device.LastCloudUtc, AutomaticMinutes, DateTime.UtcNow) && !busy;
            // When idle, linked and uploaded at least once, this text replaces whatever stage the
            // last Progress call left behind.
            if (!busy && !upToDate && !pending && linked && device != null && device.LastCloudUtc != null && string.IsNullOrEmpty(LastError)) stage = "Última copia anterior · próximo respaldo programado";
            // The fallback chain for Stage applies only when no stage text was set.
            var status = new CloudBackupStatus
            {
                Primary = primary,
                Linked = linked,
                DeviceAuthorized = device != null,
                Busy = busy,
                Pending = pending,
                UpToDate = upToDate,
                Stage = stage ?? (upToDate ? "Respaldo confirmado en la nube" : pending ? "Copia local lista · envío pendiente" : linked && device == null ? "Vuelve a autorizar esta computadora" : linked ? "La nube espera su primer respaldo" : "Activa tu copia en la nube"),
                LastLocalUtc = local?.CreatedUtc ?? device?.LastLocalUtc,
                LastCloudUtc = device?.LastCloudUtc ?? device?.LastCloud,
                LocalPath = local?.Path,
                Email = device?.Email,
                Branch = device?.Branch?.Name,
                Error = LastError,
                IntervalMinutes = AutomaticMinutes,
                Automatic = AutomaticEnabled
            };
            // A confirmed copy shows 100, a running job shows its live percent, and any other
            // state shows 0.
            status.Percent = upToDate ? 100 : busy ? percent : 0;
            // A paused upload switch takes priority over every other stage text while nothing is
            // running.
            if (linked && !CloudUploadsEnabled && !busy) status.Stage = "Envíos de nube en pausa · copias locales disponibles";
            // The order decides which detail shows: paused first, then up to date, unlinked,
            // pending, and finally the generic date warning.
            status.Detail = linked && !CloudUploadsEnabled ? "Las copias locales siguen disponibles. Reanuda el interruptor de nube para volver a enviar." : upToDate ? "La nube confirmó el archivo completo de esta sucursal." : !linked ? "Tus copias locales funcionan. Para añadir la nube, crea tu cuenta o entra a una cuenta que ya exista." : pending ? "Tu última copia local se conserva. Se reintentará el envío automáticamente." : "Consulta las fechas de la última copia; una copia anterior no confirma los cambios posteriores.";
            return status;
        }
        public async Task<List<CloudBackup>> RemoteHistory(CloudReply account = null)
        {
            var state = State();
            if (state == null) throw new InvalidOperationException("Primero autoriza esta computadora para consultar sus copias de nube.");
            if (account != null && account.AccountId != state.AccountId) throw new InvalidOperationException("La sesión pertenece a otra cuenta. Usa el correo del dueño de esta sucursal.");
            // Without an owner session, the device token lists this device's backups; with one,
            // the owner token lists the branch's backups.
            var reply = account == null
                ? await remote.Request("device/backups", state.DeviceToken).ConfigureAwait(false)
                : await remote.Request("branches/" + state.Branch.Id + "/backups", account.Token).ConfigureAwait(false);
            // The identity check on the reply itself runs only for the device-token path. Every
            // listed backup is checked on both paths, and a single foreign or incomplete entry
            // rejects the whole list instead of being filtered out.
            if (account == null && (reply.AccountId != state.AccountId || reply.DeviceId != state.DeviceId || reply.Branch?.Id != state.Branch.Id || reply.Branch.DatabaseId != state.Branch.DatabaseId)
                || reply.Backups == null || reply.Backups.Any(b => b.BranchId != state.Branch.Id || b.DatabaseId != state.Branch.DatabaseId || b.Product != "renveren-pos" || b.State != "complete"))
                throw new InvalidDataException("La respuesta de nube no corresponde a esta sucursal. No se mostrarán copias ajenas.");
            return reply.Backups.OrderByDescending(b => b.CreatedUtc).ToList();
        }
        public async Task DeleteRemoteCopy(CloudReply account, CloudBackup backup)
        {
            var state = State();
            Guid id;
            // Deletion needs the owner's token for the same account, and a completed copy of this
            // branch and database whose id is a 32-digit hex GUID.
            if (state == null || account == null || string.IsNullOrEmpty(account.Token) || account.AccountId != state.AccountId || backup == null || backup.BranchId != state.Branch.Id || backup.DatabaseId != state.Branch.DatabaseId || backup.Product != "renveren-pos" || backup.State != "complete" || !Guid.TryParseExact(backup.Id, "N", out id))
                throw new InvalidOperationException("Verifica la cuenta del dueño y selecciona una copia de esta misma sucursal.");
            var reply = await remote.Request("backups/" + backup.Id, account.Token, method: "DELETE").ConfigureAwait(false);
            if (reply.State != "deleted") throw new InvalidOperationException("La nube no confirmó la eliminación. Actualiza la lista antes de continuar.");
            // If the deleted copy was the last confirmed upload, its cloud fields are cleared.
            // Snapshot then stops reporting up to date, and Tick's `LastCloudSha256 == null` test
            // makes a new copy due.
            if (state.LastBackupId == backup.Id)
            {
                state.LastBackupId = null; state.LastCloudSha256 = null; state.LastCloudUtc = null; state.LastCloud = null;
                SaveDevice(state); Progress("Copia eliminada · falta confirmar un respaldo actual", 0, false);
            }
            else Notify();
        }
        /// <summary>
        /// Called with the account id and the database id. When no delegate is set, no report proof
        /// is sent.
        /// </summary>
        public Func<string, string, SignedRequest> ReportProof { get; set; }
        public Action AfterPrimaryReplacement { get; set; }
        public CloudBackupService(IDbConnectionFactory factory, string data, string version, bool primary, CloudBackupClient remote = null, string stateDirectory = null)
        {
            this.factory = factory;
            // The data path is made absolute so the package and database paths built from it don't
            // depend on the working directory.
            this.data = Path.GetFullPath(data);
            this.version = version;
            this.primary = primary;
            remote = remote ?? new CloudBackupClient("https://backup-service.example/local-respaldos/api/v1/");
            this.remote = remote;
            statePath = StatePath(data, stateDirectory);
        }

        /// <summary>
        /// A single permit shared by Link and Tick. Tick waits zero milliseconds and gives up if
        /// the permit is taken, while Link waits for it.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set two minutes ahead after a failed Tick; automatic Ticks before then return at once.
        /// </summary>
        private DateTime retryAfter = DateTime.MinValue;
        private readonly object statusLock = new object();
        private static string StatePath(string directory, string overrideFolder = null)
        {
            // The file name is a hash of the upper-cased full data path. Each data directory gets
            // its own state file, and paths that differ only in letter case share one.
            return Path.Combine(overrideFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenveRen", "respaldos"), AccessTokens.Hash(Path.GetFullPath(directory).ToUpperInvariant()) + ".bin");
        }
        public static void SaveState(string directory, CloudDeviceState state, string overrideFolder = null) { WriteState(StatePath(directory, overrideFolder), state); }
        private static void WriteState(string path, CloudDeviceState state)
        {
            // Encrypted with the Windows current-user scope, so another user account cannot
            // decrypt it and State() returns null for them.
            var protectedBytes = ProtectedData.Protect(WireJson.Encode(state), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllBytes(temporary, protectedBytes); if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// The flag check and the write share the lock, so an old state can't be written back after
        /// RequireDeviceAuthorization revoked it.
        /// </summary>
        private void SaveDevice(CloudDeviceState state) { lock (statusLock) { if (needsAuthorization) throw new InvalidOperationException("La autorización de esta principal cambió. Inicia sesión para reanudar la nube."); WriteState(statePath, state); } }
        public CloudDeviceState State()
        {
            lock (statusLock) if (needsAuthorization) return null;
            if (!File.Exists(statePath)) return null;
            try
            {
                var state = WireJson.Decode<CloudDeviceState>(ProtectedData.Unprotect(File.ReadAllBytes(statePath), null, DataProtectionScope.CurrentUser));
                // A state without a branch or a device token counts as not authorized.
                if (state?.Branch == null || string.IsNullOrEmpty(state.DeviceToken)) return null;
                // Each stored id must equal its `configuracion` binding. A database restored from
                // another branch, or relinked elsewhere, makes the state invalid.
                using (var c = factory.CreateOpenConnection())
                    foreach (var binding in new[] { new[] { "nube.cuenta-id", state.AccountId }, new[] { "nube.negocio-id", state.Branch.BusinessId }, new[] { "nube.sucursal-id", state.Branch.Id }, new[] { "nube.base-id", state.Branch.DatabaseId } })
                        if (c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave=@k", new { k = binding[0] }) != binding[1]) return null;
                // Checks the flag again, because RequireDeviceAuthorization may have run while the
                // file was being read.
                lock (statusLock) return needsAuthorization ? null : state;
            }
            catch (Exception ex) when (ex is CryptographicException || ex is IOException || ex is UnauthorizedAccessException || ex is FormatException || ex is System.Runtime.Serialization.SerializationException) { return null; }
        }
        /// <summary>
        /// Returns null when the database was never linked; callers treat null or empty as
        /// unlinked.
        /// </summary>
        public string BoundAccount { get { using (var c = factory.CreateOpenConnection()) return c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave='nube.cuenta-id'"); } }
        public string Summary()
        {
            var status = Snapshot();
            if (!status.Primary) return "La principal prepara las copias de esta sucursal y de sus cajas conectadas.";
            return status.Stage + "\n" + status.Detail + "\nLocal: " + (status.LastLocalUtc ?? "todavía no creada") + " · Nube: " + (status.LastCloudUtc ?? "todavía no confirmada") + (string.IsNullOrEmpty(status.Error) ? "" : "\n" + status.Error);
        }
        public string DatabaseId()
        {
            using (var c = factory.CreateOpenConnection())
            {
                // INSERT OR IGNORE creates the id only on the first call, so every later call
                // returns the same database id.
                c.Execute("INSERT OR IGNORE INTO configuracion(clave,valor) VALUES('nube.base-id',@v)", new { v = Guid.NewGuid().ToString("N") });
                return c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave='nube.base-id'");
            }
        }
        public async Task Link(CloudReply owner, string business, string branch, CloudBranch existing = null, string businessId = null)
        {
            if (!primary) throw new InvalidOperationException("Configura la nube desde la computadora principal donde están los datos de la sucursal.");
            // Relinking is allowed only for the account already bound, or when no account is bound
            // yet.
            if (!string.IsNullOrEmpty(BoundAccount) && BoundAccount != owner.AccountId) throw new InvalidOperationException("Esta base está vinculada a otra cuenta. No se permite mezclar negocios.");
            var database = DatabaseId();
            // An existing branch can be taken over only if it was created from this same database.
            if (existing != null && existing.DatabaseId != database) throw new InvalidOperationException("La sucursal elegida tiene otra base. Recupera sus datos en una instalación nueva; no se pueden combinar.");
            using (var c = factory.CreateOpenConnection())
            {
                var currentBranch = c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave='nube.sucursal-id'");
                // Once a branch is bound, only the same branch may be selected again.
                if (!string.IsNullOrEmpty(currentBranch) && (existing == null || existing.Id != currentBranch)) throw new InvalidOperationException("Selecciona la misma sucursal que ya está vinculada a esta base.");
            }
            await gate.WaitAsync();
            try
            {
                // A proof is requested only when creating a new branch. Replacing the primary of
                // an existing branch sends none and sets ReplacePrimary instead.
                var proof = existing == null ? ReportProof?.Invoke(owner.AccountId, database) : null;
                var reply = await remote.Request("branches/link", owner.Token, new CloudLinkRequest { BusinessId = businessId, Business = business, Branch = branch, DatabaseId = database, Machine = Environment.MachineName, BranchId = existing?.Id, ReplacePrimary = existing != null, ReportProof = proof });
                // The reply is validated before anything is written locally, so a mismatched reply
                // leaves configuration and state untouched.
                ValidateLink(reply, owner, database);
                using (var c = factory.CreateOpenConnection()) using (var tx = c.BeginTransaction())
                {
                    // Automatic backups are switched on as part of linking. The database id is
                    // already stored by DatabaseId().
                    foreach (var row in new[] { new[] { "nube.cuenta-id", owner.AccountId }, new[] { "nube.correo", owner.Email }, new[] { "nube.negocio-id", reply.Branch.BusinessId }, new[] { "nube.sucursal-id", reply.Branch.Id }, new[] { "respaldo.automatico", "1" } })
                        c.Execute("INSERT OR REPLACE INTO configuracion(clave,valor) VALUES(@k,@v)", new { k = row[0], v = row[1] }, tx);
                    tx.Commit();
                }
                // The new state is written and the revoked flag cleared under one lock, so State()
                // can't return a state while the flag is still set.
                lock (statusLock) { WriteState(statePath, FromLink(reply, owner)); needsAuthorization = false; }
                // When replacing a primary, the proof is null, so the next EnsureReportPrimary
                // sends a proof if ReportProof supplies one.
                boundReportClient = proof?.ClientId; if (existing != null) AfterPrimaryReplacement?.Invoke(); LastError = null; retryAfter = DateTime.MinValue;
            }
            finally { gate.Release(); }
        }
        public static void ValidateLink(CloudReply reply, CloudReply owner, string database)
        {
            Guid deviceId;
            // The reply must be for the same account and this database, and carry a device token
            // and a 32-digit hex device id.
            if (reply.AccountId != owner.AccountId || reply.Branch == null || reply.Branch.DatabaseId != database || string.IsNullOrEmpty(reply.DeviceToken) || !Guid.TryParseExact(reply.DeviceId, "N", out deviceId))
                throw new InvalidOperationException("La autorización no corresponde a esta cuenta y sucursal.");
        }
        public static CloudDeviceState FromLink(CloudReply reply, CloudReply owner) { return new CloudDeviceState { AccountId = owner.AccountId, Email = owner.Email, DeviceId = reply.DeviceId, DeviceToken = reply.DeviceToken, Branch = reply.Branch }; }
        public async Task EnsureReportPrimary()
        {
            // Unlinked installations have nothing to verify, so this returns without error.
            if (string.IsNullOrEmpty(BoundAccount)) return;
            var state = State();
            if (!primary || state == null) throw new InvalidOperationException("Autoriza esta computadora como principal para reanudar los informes y respaldos.");
            var device = await remote.Request("device", state.DeviceToken).ConfigureAwait(false);
            // The service must still recognize this device as the branch's primary; otherwise
            // reports and uploads stop with this error.
            if (device.AccountId != state.AccountId || device.DeviceId != state.DeviceId || device.Branch?.Id != state.Branch.Id) throw new InvalidOperationException("Esta computadora ya no es la principal autorizada.");
            var proof = ReportProof?.Invoke(state.AccountId, state.Branch.DatabaseId);
            // The report registration is sent only when the proof's client differs from the one
            // last registered.
            if (proof != null && boundReportClient != proof.ClientId)
            {
                await remote.Request("device/reports", state.DeviceToken, new CloudLinkRequest { ReportProof = proof }).ConfigureAwait(false);
                boundReportClient = proof.ClientId;
            }
        }
        private BackupPackageManifest Manifest()
        {
            // Local-only packages use `respaldo.local.*` ids, created once by INSERT OR IGNORE so
            // successive local packages share one identity. Linked packages use the `nube.*` ids
            // written by Link.
            var localOnly = string.IsNullOrEmpty(BoundAccount);
            var prefix = localOnly ? "respaldo.local." : "nube.";
            using (var c = factory.CreateOpenConnection())
            using (var tx = c.BeginTransaction())
            {
                Func<string, string> Read = key => c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave=@k", new { k = key }, tx);
                if (localOnly)
                    foreach (var key in new[] { "cuenta-id", "negocio-id", "sucursal-id", "base-id" })
                        c.Execute("INSERT OR IGNORE INTO configuracion(clave,valor) VALUES(@k,@v)", new { k = prefix + key, v = Guid.NewGuid().ToString("N") }, tx);
                var manifest = new BackupPackageManifest
                {
                    LocalOnly = localOnly,
                    AccountId = Read(prefix + "cuenta-id"),
                    BusinessId = Read(prefix + "negocio-id"),
                    BranchId = Read(prefix + "sucursal-id"),
                    DatabaseId = Read(prefix + "base-id"),
                    Business = Read("negocio.nombre"),
                    Branch = Read("negocio.sucursal"),
                    Version = version
                };
                tx.Commit();
                return manifest;
            }
        }
        private void KeepDailyBackup()
        {
            var backups = new BackupService(Path.Combine(data, "renveren.db"));
            // Runs at most once per day, judged from the `respaldo.ultimo` date written below.
            if (!backups.DebeRespaldarHoy(Config("respaldo.ultimo", ""))) return;
            Progress("Guardando copia diaria local", 4);
            // A missing or unparsable retention count keeps 14 copies.
            int keep; if (!int.TryParse(Config("respaldo.conservar", ""), out keep)) keep = 14;
            backups.CrearRespaldoYPodar(CompleteBackupsDirectory, keep);
            // The date is recorded in local time, in the same day format this check reads back.
            using (var c = factory.CreateOpenConnection()) c.Execute("INSERT OR REPLACE INTO configuracion(clave,valor) VALUES(@k,@v)", new { k = "respaldo.ultimo", v = DateTime.Now.ToString("yyyy-MM-dd") });
        }
        public async Task Tick(bool force = false)
        {
            // Each guard returns quietly on an automatic run and throws only when forced, so the
            // caller of a manual backup sees why nothing happened.
            if (!primary) { if (force) throw new InvalidOperationException("Crea el respaldo desde la computadora principal."); return; }
            if (new FirstRunService(factory).Pendiente) { if (force) throw new InvalidOperationException("Completa primero el administrador y el negocio para crear una copia."); return; }
            // Manual runs skip both the automatic switch and the failure backoff.
            if (!force && (!AutomaticEnabled || DateTime.UtcNow < retryAfter)) return;
            if (!await gate.WaitAsync(0).ConfigureAwait(false)) { if (force) throw new InvalidOperationException("Ya hay un respaldo en proceso. Espera a que termine para consultar el resultado."); return; }
            try
            {
                var device = State();
                var local = LocalState();
                var linked = !string.IsNullOrEmpty(BoundAccount);
                // A pending package that no longer exists is forgotten, and a new copy becomes
                // due.
                var repairedMissingPending = device != null && !string.IsNullOrEmpty(device.PendingPath) && !File.Exists(device.PendingPath);
                if (repairedMissingPending) device.PendingPath = null;
                // A new package is due when forced, when pending was repaired, when the local file
                // is missing or changed, when the interval has passed, or when a linked device has
                // never uploaded and has nothing pending.
                var due = force || repairedMissingPending || !LocalFileMatches(local) || IsDue(local.CreatedUtc, AutomaticMinutes, DateTime.UtcNow) || (linked && device != null && device.LastCloudSha256 == null && string.IsNullOrEmpty(device.PendingPath));
                // The daily copy runs only on automatic runs, before the frequent package is
                // built.
                if (!force) await Task.Run(KeepDailyBackup).ConfigureAwait(false);
                if (due)
                {
                    Progress("Preparando copia local completa", 8);
                    var folder = FrequentBackupsDirectory;
                    // Up to 48 base copies are kept in the frequent folder.
                    var baseCopy = await Task.Run(() => new BackupService(Path.Combine(data, "renveren.db")).CrearRespaldoYPodar(folder, 48)).ConfigureAwait(false);
                    var manifest = Manifest();
                    var pending = await Task.Run(() => new BackupPackageService(data).Create(folder, manifest)).ConfigureAwait(false);
                    var backupFile = new FileInfo(pending);
                    // The hash, size and write time are recorded so LocalFileMatches can later
                    // detect changes.
                    local = new LocalBackupState { Path = pending, BasePath = baseCopy, CreatedUtc = DateTimeOffset.UtcNow.ToString("O"), Sha256 = Dalrarel.Access.Backups.BackupArchive.Digest(pending), Bytes = backupFile.Length, LastWriteUtcTicks = backupFile.LastWriteTimeUtc.Ticks };
                    SaveLocal(local);
                    if (device != null)
                    {
                        // An older pending package keeps its place and is sent first. After that
                        // upload succeeds, the newer package is picked up as the next pending.
                        if (string.IsNullOrEmpty(device.PendingPath)) device.PendingPath = pending;
                        device.LastLocal = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                        device.LastLocalUtc = local.CreatedUtc;
                        device.LastLocalSha256 = local.Sha256;
                        SaveDevice(device);
                    }
                    // Packages beyond the 48 newest are deleted, except the pending one and the
                    // one just created. A file that is locked is skipped.
                    foreach (var old in new DirectoryInfo(folder).GetFiles("renveren_completo_*.zip").OrderByDescending(f => f.LastWriteTimeUtc).Skip(48))
                        if (old.FullName != device?.PendingPath && old.FullName != pending) try { old.Delete(); } catch (IOException) { }
                }
                // These exits come in order: unlinked, paused, unauthorized, and nothing pending.
                // Each one ends the run idle without uploading.
                if (!linked) { LastError = null; Progress("Copia local completa guardada", 0, false); return; }
                if (!CloudUploadsEnabled) { LastError = null; Progress("Envíos de nube en pausa · copia local guardada", 0, false); return; }
                if (device == null) { LastError = "Tus copias locales siguen activas. Inicia sesión y autoriza esta computadora para reanudar la nube."; Progress("La nube necesita autorización", 0, false); return; }
                if (string.IsNullOrEmpty(device.PendingPath)) { LastError = null; Progress(null, 0, false); return; }
                Progress("Conectando con la nube", 20);
                await EnsureReportPrimary().ConfigureAwait(false);
                var pendingPath = device.PendingPath;
                var manifestPending = Dalrarel.Access.Backups.BackupArchive.Validate(pendingPath);
                // The package manifest must match the device's account, business, branch and
                // database. This rejects local-only packages made before linking.
                if (manifestPending.LocalOnly || manifestPending.AccountId != device.AccountId || manifestPending.BusinessId != device.Branch.BusinessId || manifestPending.BranchId != device.Branch.Id || manifestPending.DatabaseId != device.Branch.DatabaseId) throw new InvalidDataException("Esta copia no está vinculada a la cuenta y sucursal actuales. Crea una copia nueva para la nube.");
                var digest = Dalrarel.Access.Backups.BackupArchive.Digest(pendingPath);
                var uploadedBytes = new FileInfo(pendingPath).Length;
                // Upload progress maps to 20–90%. For example, 50 of 100 sent gives 20 + 35 = 55.
                // Verification shows 95, and Math.Max keeps a zero total from dividing by zero.
                var reply = await remote.Upload(pendingPath, device.DeviceToken, new CloudBackup { BranchId = device.Branch.Id, DatabaseId = device.Branch.DatabaseId, Version = manifestPending.Version, Schema = manifestPending.Schema, Bytes = uploadedBytes, Sha256 = digest }, (sent, total, verifying) => Progress(verifying ? "La nube está verificando el archivo" : "Enviando copia a la nube", verifying ? 95 : 20 + (int)(70 * sent / Math.Max(1, total))));
                // The file is checked again after the upload, so a package modified while it was
                // being sent is never recorded as confirmed.
                if (!File.Exists(pendingPath) || new FileInfo(pendingPath).Length != uploadedBytes || Dalrarel.Access.Backups.BackupArchive.Digest(pendingPath) != digest)
                    throw new InvalidDataException("El archivo local cambió durante el envío. Se preparará otra copia; no se mostrará confirmada.");
                Guid saved;
                // Only a "complete" state with a 32-digit hex backup id counts as confirmation.
                if (reply.State != "complete" || !Guid.TryParseExact(reply.BackupId, "N", out saved)) throw new InvalidOperationException("La nube aún no confirmó el respaldo completo. Tu copia local se conserva.");
                device.LastCloud = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                device.LastCloudUtc = DateTimeOffset.UtcNow.ToString("O");
                device.LastCloudSha256 = digest;
                device.LastBackupId = reply.BackupId;
                var current = LocalState();
                // If a newer local package with a different hash exists, it becomes the next
                // pending upload; otherwise nothing is pending.
                device.PendingPath = current != null && current.Sha256 != digest && File.Exists(current.Path) ? current.Path : null;
                SaveDevice(device);
                LastError = null; retryAfter = DateTime.MinValue;
                Progress(device.PendingPath == null ? "Respaldo confirmado en la nube" : "Hay una copia local más reciente · envío pendiente", device.PendingPath == null ? 100 : 0, false);
            }
            catch (Exception ex)
            {
                // Expected error types show their own message; any other exception shows a generic
                // one.
                LastError = ex is InvalidOperationException || ex is InvalidDataException || ex is FileNotFoundException ? ex.Message : "No se pudo completar el respaldo. Revisa la carpeta de copias y vuelve a intentar.";
                // Automatic runs pause for two minutes after any failure.
                retryAfter = DateTime.UtcNow.AddMinutes(2);
                Progress(LocalFileMatches(LocalState()) ? "Envío pendiente · copia local conservada" : "No se pudo crear la copia local", 0, false);
                // Only manual runs rethrow; automatic runs report the failure through LastError
                // and the stage.
                if (force) throw new InvalidOperationException(LastError, ex);
            }
            finally { lock (statusLock) running = false; gate.Release(); Notify(); }
        }
    }
}
