/*
 * Integration tests for the store owner's cloud account, online services setup, cloud backups, and
 * restore on a new computer. Every test except the restore shares the store through T and the
 * one-time setup held in Vinculada. Because that setup is a Lazy task, Configurar runs once
 * whichever test starts first, and the other tests await the same result. Verification codes are
 * read back from outbox.jsonl in the folder named by STANDIN_STATE. Cuenta replays the backup
 * form's account steps, and Respaldar retries while another backup is running.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using RenveRen.Data.Database;
using RenveRen.Data.Repositories;
using RenveRen.Services;
using Xunit;

namespace RenveRen.Tests
{
    /// <summary>Owner account, online services, cloud backups and restore, against the stand-in.</summary>
    public class NubeTests
    {
        private static Tienda T => Tienda.Instancia;
        /// <summary>
        /// Every account is given the same password, so later logins can reuse it.
        /// </summary>
        private const string Clave = "clave-del-dueno-2026";
        // CloudBackupForm's own client and base.
        private static readonly CloudBackupClient Forma = new CloudBackupClient("https://respaldos-nube.example/api/v1/");
        /// <summary>The store's services configured once through CuentaCompartida: owner A, business and branch.</summary>
        private static readonly Lazy<Task<(string Correo, AccountServicesResult Lista, AccountServicesResult Final)>> Vinculada =
            new Lazy<Task<(string, AccountServicesResult, AccountServicesResult)>>(Configurar);

        /// <summary>
        /// The name plus eight hex characters of a GUID gives a new address on every call, so
        /// registrations never collide across tests or runs.
        /// </summary>
        private static string Correo(string nombre) => nombre + Guid.NewGuid().ToString("N").Substring(0, 8) + "@tienda.example";

        private static string Codigo(string operacion)
        {
            // If STANDIN_STATE is unset, Path.Combine with "" leaves a relative "outbox.jsonl" in
            // the working directory.
            var outbox = Path.Combine(Environment.GetEnvironmentVariable("STANDIN_STATE") ?? "", "outbox.jsonl");
            // Only the last line carrying this operation id is used. Last throws if no line has it
            // yet.
            var linea = File.ReadAllLines(outbox).Last(l => l.Contains("\"id\":\"" + operacion + "\""));
            // The code is the six digits in the "code" field. If the pattern does not match, the
            // result is an empty string.
            return Regex.Match(linea, "\"code\":\"(\\d{6})\"").Groups[1].Value;
        }

        /// <summary>What CloudBackupForm sends: register/login/reset, then the code from the outbox.</summary>
        private static async Task<CloudReply> Cuenta(string modo, string correo, string clave)
        {
            // Validate checks mode, email and password, and returns the email to send. The same
            // password is passed as its confirmation.
            var valido = CloudAccountValidation.Validate(modo, correo, clave, clave);
            var reto = await Forma.Request("shared/account/" + modo, null, new CloudAuthRequest { Email = valido, Password = clave, NewPassword = clave });
            // Every account step first asks for a challenge; it only completes when confirm
            // receives the matching code.
            Assert.Equal("challenge-requested", reto.State);
            return await Forma.Request("shared/account/confirm", null, new CloudAuthRequest { OperationId = reto.OperationId, Code = Codigo(reto.OperationId) });
        }

        /// <summary>"Respaldar ahora", once the background tick that activation starts has let go.</summary>
        private static async Task Respaldar(CloudBackupService nube)
        {
            // Up to 100 retries 200 ms apart, about 20 seconds, while the message says a backup is
            // already running. At i = 100 the filter is false and the exception propagates. Any
            // other exception propagates at once.
            for (int i = 0; ; i++)
                try { await nube.Tick(true); return; }
                catch (InvalidOperationException e) when (i < 100 && e.Message.StartsWith("Ya hay un respaldo en proceso")) { await Task.Delay(200); }
        }

        private static void Sesion()
        {
            // Logs in T.Admin only if no session is open, so repeated calls do nothing.
            if (!T.S.Session.Autenticado) T.S.Session.Iniciar(T.Admin, T.S.Auth.ObtenerPermisos(T.Admin.Id));
        }

        private static async Task<(string, AccountServicesResult, AccountServicesResult)> Configurar()
        {
            Sesion();
            var correo = Correo("dueno");
            var flujo = T.S.CuentaCompartida;
            var p = flujo.Prepare(new EmailServicesSetupDraft(correo, "Centro", true, true, true, false, false, false, 21, true, "new-business"), "admin123", "");
            var reto = await flujo.Start(p, "register", Clave, Clave);
            var codigo = Codigo(reto.OperationId);
            // A code with letters is refused with a fixed message, and the real code still
            // confirms afterwards.
            var error = await Assert.ThrowsAsync<ArgumentException>(() => flujo.Confirm(p, reto.OperationId, "12ab56"));
            Assert.Equal("Revisa el código de seis dígitos de esta solicitud.", error.Message);
            var lista = await flujo.Confirm(p, reto.OperationId, codigo);
            var final = await flujo.SelectBusiness(p, null, true);
            return (correo, lista, final);
        }

        [Fact]
        public async Task CuentaDelDuenoSeRegistraEntraRecuperaYCierraSuSesion()
        {
            // Awaiting the shared setup first makes sure account A already owns the store before
            // the Remember checks below.
            var (correoA, _, _) = await Vinculada.Value;
            Sesion();
            var correoB = Correo("otro");
            var nueva = await Cuenta("register", correoB, Clave);
            Assert.Equal(correoB, nueva.Email);
            // A second registration of the same email fails with HTTP 409.
            var repetida = await Assert.ThrowsAsync<CloudRequestException>(() => Cuenta("register", correoB, Clave));
            Assert.Equal(409, repetida.StatusCode);
            var reto = await Forma.Request("shared/account/login", null, new CloudAuthRequest { Email = correoB, Password = Clave, NewPassword = Clave });
            // Picks a code that can never be the real one: 000001 when the real code is 000000,
            // otherwise 000000.
            var mal = await Assert.ThrowsAsync<CloudRequestException>(() => Forma.Request("shared/account/confirm", null, new CloudAuthRequest { OperationId = reto.OperationId, Code = Codigo(reto.OperationId) == "000000" ? "000001" : "000000" }));
            Assert.Equal("El código no es correcto.", mal.Message);
            // Recover the password: the old one and the old session stop working.
            await Cuenta("reset", correoB, Clave + "-nueva");
            // The token from registration gets 401 once the password has been reset.
            Assert.Equal(401, (await Assert.ThrowsAsync<CloudRequestException>(() => Forma.Request("branches", nueva.Token))).StatusCode);
            // Logging in with the old password now gets 403.
            Assert.Equal(403, (await Assert.ThrowsAsync<CloudRequestException>(() => Cuenta("login", correoB, Clave))).StatusCode);
            Assert.Equal(correoB, (await Cuenta("login", correoB, Clave + "-nueva")).Email);
            // Only the owner of this store is kept as its session, until it is closed.
            var otro = await Cuenta("login", correoB, Clave + "-nueva");
            Assert.Equal("La cuenta verificada no corresponde al dueño de esta base. Se conservó su vínculo.",
                Assert.Throws<InvalidOperationException>(() => T.S.CuentaNube.Remember(otro, 1)).Message);
            // Once the real owner is remembered, Current returns that owner's email until Clear
            // removes it.
            T.S.CuentaNube.Remember(await Cuenta("login", correoA, Clave), 1);
            Assert.Equal(correoA, T.S.CuentaNube.Current(1).Email);
            T.S.CuentaNube.Clear();
            Assert.Null(T.S.CuentaNube.Current(1));
        }

        [Fact]
        public async Task ServiciosEnLineaSeConfiguranConNegocioNuevoYResultadoPorServicio()
        {
            var (correo, lista, final) = await Vinculada.Value;
            // A brand-new account has no branches, so the list asks for a branch choice with an
            // empty list.
            Assert.True(lista.NeedsBranchSelection && lista.BusinessListConfirmed);
            Assert.Empty(lista.Branches);
            // The message joins the four per-service messages, so a failure shows which service
            // did not finish.
            Assert.True(final.Complete, string.Join(" | ", final.Recovery.Message, final.Cloud.Message, final.Reports.Message, final.Transfers.Message));
            // States are listed in the order Recovery, Cloud, Reports, Transfers. Cloud ends as
            // "configurado" while the others end as "activo".
            Assert.Equal(new[] { "activo", "configurado", "activo", "activo" }, new[] { final.Recovery.State, final.Cloud.State, final.Reports.State, final.Transfers.State });
            Assert.NotEmpty(final.EmergencyCodes);
            var estado = T.S.Nube.State();
            Assert.Equal(correo, estado.Email);
            Assert.Equal("Centro", estado.Branch.Name);
            Assert.True(T.S.Traspasos.Estado.Enabled);
            Assert.False(string.IsNullOrEmpty(T.S.Informes.Settings().ClientId));
        }

        [Fact]
        public async Task PrincipalAutorizadaConfirmaSuPrimeraCopiaEnLaNube()
        {
            await Vinculada.Value;
            // Respaldar waits out the background tick that activation started before forcing a
            // backup.
            await Respaldar(T.S.Nube);
            var estado = T.S.Nube.Snapshot();
            Assert.True(estado.UpToDate, estado.Stage + estado.Error);
            Assert.Equal("Respaldo confirmado en la nube", estado.Stage);
            var copias = await T.S.Nube.RemoteHistory();
            // The last backup id in local state must match a copy in the remote history.
            Assert.Contains(copias, c => c.Id == T.S.Nube.State().LastBackupId);
            // Authorizing this base for another account is refused before any request.
            var ajena = await Cuenta("register", Correo("ajeno"), Clave);
            Assert.Equal("Esta base está vinculada a otra cuenta. No se permite mezclar negocios.",
                (await Assert.ThrowsAsync<InvalidOperationException>(() => T.S.Nube.Link(ajena, "Otro", "Norte"))).Message);
        }

        [Fact]
        public async Task RespaldosDeNubeConHistorialBorradoProgramacionYPausa()
        {
            var (correo, _, _) = await Vinculada.Value;
            var nube = T.S.Nube;
            await Respaldar(nube);
            await Respaldar(nube);
            var dueno = await Cuenta("login", correo, Clave);
            var copias = await nube.RemoteHistory(dueno);
            // This test made two copies itself; earlier tests may have added more.
            Assert.True(copias.Count >= 2);
            // The history fetched with the owner's token and the one fetched through the stored
            // link list the same ids in the same order.
            Assert.Equal(copias.Select(c => c.Id), (await nube.RemoteHistory()).Select(c => c.Id));
            await nube.DeleteRemoteCopy(dueno, copias.Last());
            Assert.DoesNotContain(copias.Last().Id, (await nube.RemoteHistory()).Select(c => c.Id));

            nube.SetAutomaticSchedule(true, 60);
            Assert.Equal(60, nube.AutomaticMinutes);
            // 3 minutes is below the 5 to 1440 range, so it is rejected, while 60 was accepted.
            Assert.Equal("El intervalo debe ser de 5 a 1440 minutos.", Assert.Throws<ArgumentException>(() => nube.SetAutomaticSchedule(true, 3)).Message);

            var antes = (await nube.RemoteHistory()).Count;
            nube.SetCloudUploads(false);
            // While uploads are paused a backup is still made locally, but the remote count stays
            // the same.
            await Respaldar(nube);
            Assert.Equal("Envíos de nube en pausa · copias locales disponibles", nube.Snapshot().Stage);
            Assert.Equal(antes, (await nube.RemoteHistory()).Count);
            // Resuming sends the copy kept while paused, then the next tick the newer one.
            nube.SetCloudUploads(true);
            await Respaldar(nube);
            await nube.Tick(false);
            Assert.True(nube.Snapshot().UpToDate, nube.Snapshot().Stage + nube.Snapshot().Error);
            Assert.Equal(antes + 2, (await nube.RemoteHistory()).Count);
        }

        [Fact]
        public async Task TiendaSeRecuperaDesdeLaNubeEnUnaComputadoraNueva()
        {
            // The old computer: a second branch's data folder, authorized and backed up.
            var correo = Correo("norte");
            // This test does not use the shared setup. It registers its own owner and builds a
            // separate database in a temporary folder.
            var dueno = await Cuenta("register", correo, Clave);
            var raiz = Path.Combine(Path.GetTempPath(), "nube-" + Guid.NewGuid().ToString("N"));
            var vieja = Path.Combine(raiz, "vieja");
            Directory.CreateDirectory(vieja);
            var fabrica = new SqliteConnectionFactory(Path.Combine(vieja, "renveren.db"));
            DbInitializer.Inicializar(fabrica);
            new AuthService(new UsuarioRepository(fabrica)).AsegurarUsuarioAdmin();
            // The business name is the marker later used to recognize the restored database.
            new ConfiguracionService(new ConfiguracionRepository(fabrica)).Guardar("negocio.nombre", "Abarrotes Norte");
            var anterior = new CloudBackupService(fabrica, vieja, "1.0.0", true);
            await anterior.Link(dueno, "Abarrotes Norte", "Norte");
            await anterior.Tick(true);
            Assert.True(anterior.Snapshot().UpToDate, anterior.Snapshot().Error);

            // The new computer: what CloudBackupForm(null, data folder) does after the owner logs in.
            var nueva = Path.Combine(raiz, "nueva", "datos");
            dueno = await Cuenta("login", correo, Clave);
            // The new owner has exactly one branch with one backup, so Single() picks them out.
            var sucursal = (await Forma.Request("branches", dueno.Token)).Branches.Single();
            var copia = (await Forma.Request("branches/" + sucursal.Id + "/backups", dueno.Token)).Backups.Single();
            string zip = Path.Combine(raiz, "descarga.zip"), etapa = Path.Combine(raiz, "etapa");
            await Forma.Download(copia, dueno.Token, zip);
            // The download is unpacked into a staging folder first; the data folder is only filled
            // by InstallRestore.
            BackupPackageService.PrepareRestore(zip, etapa, dueno, sucursal);
            // ReplacePrimary asks the server to move the branch's main role to this machine. That
            // is why the old service's Tick fails below.
            var enlace = await Forma.Request("branches/link", dueno.Token, new CloudLinkRequest { BranchId = sucursal.Id, DatabaseId = sucursal.DatabaseId, Machine = "nueva", ReplacePrimary = true });
            // The link reply is checked against the owner and the branch's database id before
            // anything is installed.
            CloudBackupService.ValidateLink(enlace, dueno, sucursal.DatabaseId);
            BackupPackageService.InstallRestore(etapa, nueva);
            // The link state is written into the new folder, so a service built on it reports the
            // device id from the link.
            CloudBackupService.SaveState(nueva, CloudBackupService.FromLink(enlace, dueno), null);

            var restaurada = new SqliteConnectionFactory(Path.Combine(nueva, "renveren.db"));
            Assert.Equal("Abarrotes Norte", new ConfiguracionService(new ConfiguracionRepository(restaurada)).Get("negocio.nombre", ""));
            var principal = new CloudBackupService(restaurada, nueva, "1.0.0", true);
            Assert.Equal(enlace.DeviceId, principal.State().DeviceId);
            await principal.Tick(true);
            Assert.True(principal.Snapshot().UpToDate, principal.Snapshot().Error);
            // The old computer lost its authorization; a folder with data is never restored over.
            await Assert.ThrowsAsync<InvalidOperationException>(() => anterior.Tick(true));
            Assert.Equal("Esta instalación ya tiene una base de datos. Recupera en una instalación nueva para evitar mezclar negocios.",
                Assert.Throws<InvalidOperationException>(() => BackupPackageService.InstallRestore(etapa, nueva)).Message);
        }
    }
}
