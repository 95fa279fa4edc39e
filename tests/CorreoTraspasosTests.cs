/*
 * Checks recovery by e-mail, e-mail reports and stock transfers between branches, each on its own
 * Sucursal with a separate database, while the support-recovery check uses the shared store.
 * Verification codes are never typed: Codigo reads the newest one written for a request or
 * operation id from an outbox file, and the tests pass it back to the confirm calls. Transfers
 * first need an owner account and both branches linked to one business through CloudBackupService,
 * because TransferService builds its connection from that link's state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Transfers;
using RenveRen.Core.Models;
using RenveRen.Data;
using RenveRen.Data.Database;
using RenveRen.Data.Repositories;
using RenveRen.Services;
using Xunit;

namespace RenveRen.Tests
{
    /// <summary>Recovery e-mail, e-mail reports and branch transfers against the stand-in.</summary>
    public class CorreoTraspasosTests
    {
        /// <summary>
        /// Base address shared by the clients; each appends its own service path.
        /// </summary>
        private const string Api = "https://pos-servicios.example/tiendita-local-";

        /// <summary>The last code the stand-in wrote to its outbox for a request or operation id.</summary>
        private static string Codigo(string id)
        {
            // The outbox folder comes from an environment variable; Path.Combine throws if it is
            // unset.
            string outbox = Path.Combine(Environment.GetEnvironmentVariable("STANDIN_STATE"), "outbox.jsonl");
            // Each line is one JSON record, picked by its id text, with the code captured by the
            // pattern; Last takes the newest, so after a resend the latest code is used, and an id
            // with no line makes Last throw.
            return File.ReadLines(outbox).Where(l => l.Contains("\"id\":\"" + id + "\""))
                .Select(l => Regex.Match(l, "\"code\":\"([^\"]+)\"").Groups[1].Value).Last();
        }

        /// <summary>A store on its own data folder with its admin signed in, its services joined as AppServices joins
        /// them. AppPaths.DataDirectory is static, and the shared store's session, report enrollment and cloud
        /// binding belong to the owner account of the cloud tests, so these jobs use stores of their own.</summary>
        private sealed class Sucursal
        {
            /// <summary>
            /// Services built over this store's own connection factory; Admin holds its admin's id.
            /// </summary>
            public readonly AuthService Auth; public readonly ProductoService P; public readonly CajaService Caja; public readonly int Admin;
            public readonly EmailAccessService Correo; public readonly EmailReportService Informes; public readonly CloudBackupService Nube; public readonly TransferService T;
            public Sucursal()
            {
                // A fresh folder and database file per instance, so stores never share rows.
                string dir = Path.Combine(AppPaths.DataDirectory, "sucursal-" + Guid.NewGuid().ToString("N")), db = Path.Combine(dir, "renveren.db"); Directory.CreateDirectory(dir);
                var f = new SqliteConnectionFactory(db); DbInitializer.Inicializar(f);
                var usuarios = new UsuarioRepository(f); var config = new ConfiguracionService(new ConfiguracionRepository(f));
                // The admin is ensured and logged in with the initial password, which a new
                // database still has.
                Auth = new AuthService(usuarios); Auth.AsegurarUsuarioAdmin(); var admin = Auth.Login("admin", "admin123"); Admin = admin.Id;
                // One session signed in as admin is handed to the e-mail, report and transfer
                // services.
                var sesion = new AppSession(); sesion.Iniciar(admin, Auth.ObtenerPermisos(admin.Id));
                P = new ProductoService(new ProductoRepository(f), new CategoriaRepository(f), new InventarioRepository(f), config);
                Caja = new CajaService(new CajaRepository(f));
                // The device name comes from the folder's hash, so each store differs; key
                // material is read from environment variables.
                Correo = new EmailAccessService(f, Auth, sesion, config, new EmailAccessClient(Api + "acceso/api/v1/"), "equipo-" + dir.GetHashCode(),
                    Environment.GetEnvironmentVariable("RENVEREN_ACCESS_MODULUS"), "AQAB", Environment.GetEnvironmentVariable("RENVEREN_ACCESS_KEY_ID"));
                Informes = new EmailReportService(f, new ReportIdentity(db, dir), new EmailReportClient(Api + "informes/api/v1/"), sesion, "equipo", false);
                Nube = new CloudBackupService(f, dir, "1.0.0", true, null, dir);
                // The delegate reads the link state on every call and yields null until Nube is
                // linked, so transfers need Link first.
                T = new TransferService(f, new TransferClient(null, Api + "traspasos/api/v1/"), () =>
                {
                    var st = Nube.State(); if (st == null) return null;
                    return new TransferConnection { DeviceToken = st.DeviceToken, Context = new TransferContext { AccountId = st.AccountId, BusinessId = st.Branch.BusinessId,
                        BusinessName = st.Branch.Business, BranchId = st.Branch.Id, BranchName = st.Branch.Name, DatabaseId = st.Branch.DatabaseId, DeviceId = st.DeviceId, Generation = st.Branch.Generation } };
                }, true, sesion);
            }
            public Producto Producto(decimal existencia)
            {
                // Unique barcode, code and name keep products apart across stores and tests; Crear
                // returns the id, which is read back to get the stored values.
                var p = new Producto { CodigoBarras = Tienda.NuevoCodigo(), Clave = "T" + Tienda.NuevoCodigo(), Nombre = "Traspaso " + Tienda.NuevoCodigo(), Costo = 5m, PrecioVenta = 9m, Existencia = existencia, StockMinimo = 0, Unidad = "pieza", Activo = true };
                return P.ObtenerPorId(P.Crear(p, Admin));
            }
        }

        [Fact]
        public async Task CorreoDeRecuperacionYAccesoPorCodigoYEmergencia()
        {
            var s = new Sucursal();
            string correo = "dueno" + Guid.NewGuid().ToString("N") + "@correo.example";
            // Setting the address needs the account's current password.
            var inicio = await s.Correo.BeginEmail(correo, "admin123");
            var mal = await Assert.ThrowsAnyAsync<Exception>(() => s.Correo.ConfirmEmail(inicio.RequestId, "codigo-equivocado"));
            Assert.Equal("El código no es correcto.", mal.Message);
            var guardado = await s.Correo.ConfirmEmail(inicio.RequestId, Codigo(inicio.RequestId));
            var cambio = await s.Correo.BeginEmail(correo = "otro." + correo, "admin123");
            // Changing to another address first answers that a code for the new address is needed;
            // the next Codigo call picks up that newer code under the same request.
            Assert.True((await s.Correo.ConfirmEmail(cambio.RequestId, Codigo(cambio.RequestId))).NeedsNewEmailCode);
            guardado = await s.Correo.ConfirmEmail(cambio.RequestId, Codigo(cambio.RequestId));
            // Finishing the change hands back 10 emergency codes.
            Assert.Equal(10, guardado.EmergencyCodes.Length);
            Assert.Equal(correo, s.Correo.Profile(s.Admin).Email);

            var reset = await s.Correo.BeginReset(correo);
            // A reset by e-mailed code sets the new password, proved by logging in with it.
            await s.Correo.Reset(reset.RequestId, Codigo(reset.RequestId), "Nueva2026b", "Nueva2026b");
            Assert.NotNull(s.Auth.Login("admin", "Nueva2026b"));

            // ResetOffline takes an emergency code instead of an e-mailed one and returns the
            // account's login name.
            Assert.Equal("admin", s.Correo.ResetOffline(guardado.EmergencyCodes[3], "Otra2026c", "Otra2026c").Username);
            Assert.NotNull(s.Auth.Login("admin", "Otra2026c"));
            // The same emergency code can't be used twice.
            Assert.Equal("El código de emergencia no es válido o ya se utilizó.",
                Assert.Throws<ArgumentException>(() => s.Correo.ResetOffline(guardado.EmergencyCodes[3], "Otra2026d", "Otra2026d")).Message);
        }

        [Fact]
        public void RecuperacionConSoporteLlegaHastaLaFirmaDeSoporte()
        {
            var u = new Usuario { Nombre = "Soporte", NombreUsuario = "soporte" + Tienda.NuevoCodigo(), RolId = 3, Activo = true };
            Tienda.Instancia.S.Usuarios.Crear(u, "Clave2026a", null, Tienda.Instancia.Admin.Id);
            // A request token begins with "RRQ1.".
            Assert.StartsWith("RRQ1.", Tienda.Instancia.S.Recuperacion.CrearSolicitud(u.NombreUsuario));
            // An authorization that does not pass the support signature check is refused.
            Assert.Equal("La autorización no es válida o no fue emitida por soporte.",
                Assert.Throws<InvalidOperationException>(() => Tienda.Instancia.S.Recuperacion.Restablecer("RRA1.falsa.firma", "Nueva2026b")).Message);
        }

        [Fact]
        public async Task InformesPorCorreoCorteDiarioSemanalPruebaEHistorial()
        {
            var s = new Sucursal();
            // Enrollment starts with business name, branch and address; the confirm call carries
            // the chosen reports.
            var inicio = await s.Informes.Begin("Minisúper Demo", "Centro", "dueno" + Guid.NewGuid().ToString("N") + "@informes.example");
            var elegir = new EmailReportSettings { Cuts = true, Daily = true, Weekly = true, Hour = 8 };
            var mal = await Assert.ThrowsAnyAsync<Exception>(() => s.Informes.Confirm(inicio.RequestId, "000000", elegir));
            Assert.Equal("El código no es correcto.", mal.Message);
            await s.Informes.Confirm(inicio.RequestId, Codigo(inicio.RequestId), elegir);
            await s.Informes.Test();

            // Opening and closing a box produces a cut for the cut report.
            var caja = s.Caja.AbrirCaja(s.Admin, 100m);
            s.Caja.CerrarCaja(caja.Id, 100m, s.Admin);
            // Monday of this week: Sunday is 0, so (0 + 6) % 7 = 6 days back, while Monday gives
            // 0.
            var lunes = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
            // Up to 7 days are queued and each tick sends 5 rows.
            for (int i = 0; i < 3; i++) await s.Informes.Tick(lunes.AddDays(7).AddHours(9));
            // After three ticks at 9:00 next Monday, one hour past the chosen hour 8, each kind of
            // report is listed as sent.
            var historial = s.Informes.History();
            foreach (var tipo in new[] { "corte", "diario", "semanal" })
                Assert.Contains(historial, h => h.Kind == tipo && h.State == "enviado");
        }

        [Fact]
        public async Task TraspasosEntreDosSucursales()
        {
            // An owner account is registered and confirmed directly through the backup client; the
            // confirmed result is what Link and HabilitarAsync take.
            var cuenta = new CloudBackupClient("https://backup-service.example/local-respaldos/api/v1/");
            var r = await cuenta.Request("shared/account/register", null, new CloudAuthRequest { Email = "dueno" + Guid.NewGuid().ToString("N") + "@traspasos.example", Password = "ClaveDelDueno2026", NewPassword = "ClaveDelDueno2026" });
            var dueno = await cuenta.Request("shared/account/confirm", null, new CloudAuthRequest { OperationId = r.OperationId, Code = Codigo(r.OperationId) });
            Sucursal centro = new Sucursal(), norte = new Sucursal();
            await centro.Nube.Link(dueno, "Abarrotes Demo", "Centro");
            // The second branch joins the first one's business by passing its BusinessId.
            await norte.Nube.Link(dueno, "Abarrotes Demo", "Norte", null, centro.Nube.State().Branch.BusinessId);
            await centro.T.HabilitarAsync(dueno); await norte.T.HabilitarAsync(dueno);
            // Both branches appear in the directory.
            Assert.Equal(2, (await norte.T.DirectorioSucursalesAsync()).Count);

            var enCentro = centro.Producto(10m); var enNorte = norte.Producto(0m);
            string destino = norte.Nube.State().Branch.Id;
            // A draft of 4 units to Norte; the destination name is filled in from the directory.
            var borrador = centro.T.GuardarBorrador(destino, new[] { new TransferSendItem { ProductId = enCentro.Id, Quantity = 4m } }, "Reposición");
            Assert.Equal("Norte", borrador.ToBranchName);
            var cancelar = centro.T.GuardarBorrador(destino, new[] { new TransferSendItem { ProductId = enCentro.Id, Quantity = 1m } }, "");
            centro.T.CancelarBorrador(cancelar.Id);
            Assert.Equal("draft_cancelled", centro.T.GetDetalle(cancelar.Id).Status);
            var envio = await centro.T.DespacharBorradorAsync(borrador.Id);
            // Dispatch takes the 4 units, 10 − 4 = 6, and the cancelled draft's unit is not taken.
            Assert.Equal(6m, centro.P.ObtenerPorId(enCentro.Id).Existencia);

            // Norte syncs before it can receive the shipment.
            await norte.T.SincronizarAsync();
            await norte.T.RecibirAsync(envio.Id, new[] { new TransferReceiveItem { LineNumber = 1, ProductId = enNorte.Id, Quantity = 1m } }, "Llegó incompleto");
            Assert.Equal("recibido_parcial", norte.T.GetDetalle(envio.Id).Status);
            // 4 more would exceed the 3 still pending.
            Assert.Equal("La unidad no coincide o la cantidad supera lo pendiente. Actualiza y revisa la recepción física.", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
                norte.T.RecibirAsync(envio.Id, new[] { new TransferReceiveItem { LineNumber = 1, ProductId = enNorte.Id, Quantity = 4m } }, ""))).Message);
            await norte.T.RecibirAsync(envio.Id, new[] { new TransferReceiveItem { LineNumber = 1, ProductId = enNorte.Id, Quantity = 3m } }, "");
            Assert.Equal("recibido_completo", norte.T.GetDetalle(envio.Id).Status);
            // 0 + 1 + 3 = 4 in Norte.
            Assert.Equal(4m, norte.P.ObtenerPorId(enNorte.Id).Existencia);

            var linea = (await norte.T.OpcionesDevolucionAsync(envio.Id)).Returnable.Single();
            var devolucion = await norte.T.DevolverAsync(envio.Id, new[] { new TransferReturnLine { OriginalLineNumber = linea.OriginalLineNumber, ProductId = linea.ProductId, Unit = linea.Unit, Quantity = 1m } }, "Caja dañada", Guid.NewGuid().ToString("N"));
            // Returning 1 unit takes it from Norte's stock: 4 − 1 = 3.
            Assert.Equal(3m, norte.P.ObtenerPorId(enNorte.Id).Existencia);
            await centro.T.SincronizarAsync();
            await centro.T.RecibirAsync(devolucion.Id, new[] { new TransferReceiveItem { LineNumber = 1, ProductId = enCentro.Id, Quantity = 1m } }, "");
            // Centro receives the return into its product: 6 + 1 = 7.
            Assert.Equal(7m, centro.P.ObtenerPorId(enCentro.Id).Existencia);
            var directo = await centro.T.DespacharAsync(destino, new[] { new TransferSendItem { ProductId = enCentro.Id, Quantity = 2m } }, "Directo");
            // DespacharAsync sends without a draft and takes the stock at once: 7 − 2 = 5.
            Assert.Equal(5m, centro.P.ObtenerPorId(enCentro.Id).Existencia);
            // Alert hours (Mis sucursales): a shipment still in transit after them raises an alert.
            var ctx = centro.T.Estado.Context;
            // Evaluated 13 hours from now, the shipment is past a 12-hour threshold and alerts,
            // but not yet past 24.
            Assert.Contains(TransferAlerts.Build(centro.T.Listar(), ctx.BusinessId, ctx.BranchId, DateTimeOffset.UtcNow.AddHours(13), 12), a => a.TransferId == directo.Id);
            Assert.DoesNotContain(TransferAlerts.Build(centro.T.Listar(), ctx.BusinessId, ctx.BranchId, DateTimeOffset.UtcNow.AddHours(13), 24), a => a.TransferId == directo.Id);
        }
    }
}
