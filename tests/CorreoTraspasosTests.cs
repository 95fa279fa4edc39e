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
    public class CorreoTraspasosTests
    {
        private static Tienda T => Tienda.Instancia;

        /// <summary>The last code the stand-in wrote to its outbox for a request or operation id.</summary>
        private static string Codigo(string id)
        {
            string outbox = Path.Combine(Environment.GetEnvironmentVariable("STANDIN_STATE"), "outbox.jsonl");
            return File.ReadLines(outbox).Where(l => l.Contains("\"id\":\"" + id + "\""))
                .Select(l => Regex.Match(l, "\"code\":\"([^\"]+)\"").Groups[1].Value).Last();
        }

        private static Usuario NuevoDueno(string clave)
        {
            string usuario = "dueno" + Tienda.NuevoCodigo();
            T.S.Usuarios.Crear(new Usuario { Nombre = "Dueño " + usuario, NombreUsuario = usuario, RolId = 1, Activo = true }, clave, null, T.Admin.Id);
            var u = T.S.Auth.Login(usuario, clave);
            T.S.Session.Iniciar(u, T.S.Auth.ObtenerPermisos(u.Id));
            return u;
        }

        [Fact]
        public async Task CorreoDeRecuperacionYAccesoPorCodigoYEmergencia()
        {
            var u = NuevoDueno("Clave2026a");
            string correo = u.NombreUsuario + "@correo.example";
            var inicio = await T.S.CorreoAcceso.BeginEmail(correo, "Clave2026a");
            var mal = await Assert.ThrowsAnyAsync<Exception>(() => T.S.CorreoAcceso.ConfirmEmail(inicio.RequestId, "codigo-equivocado"));
            Assert.Equal("El código no es correcto.", mal.Message);
            var guardado = await T.S.CorreoAcceso.ConfirmEmail(inicio.RequestId, Codigo(inicio.RequestId));
            Assert.Equal(10, guardado.EmergencyCodes.Length);
            Assert.Equal(correo, T.S.CorreoAcceso.Profile(u.Id).Email);

            var reset = await T.S.CorreoAcceso.BeginReset(correo);
            await T.S.CorreoAcceso.Reset(reset.RequestId, Codigo(reset.RequestId), "Nueva2026b", "Nueva2026b");
            Assert.NotNull(T.S.Auth.Login(u.NombreUsuario, "Nueva2026b"));

            Assert.Equal(u.NombreUsuario, T.S.CorreoAcceso.ResetOffline(guardado.EmergencyCodes[3], "Otra2026c", "Otra2026c").Username);
            Assert.NotNull(T.S.Auth.Login(u.NombreUsuario, "Otra2026c"));
            Assert.Equal("El código de emergencia no es válido o ya se utilizó.",
                Assert.Throws<ArgumentException>(() => T.S.CorreoAcceso.ResetOffline(guardado.EmergencyCodes[3], "Otra2026d", "Otra2026d")).Message);
        }

        [Fact]
        public async Task InformesPorCorreoCorteDiarioSemanalPruebaEHistorial()
        {
            var u = NuevoDueno("Clave2026a");
            var inicio = await T.S.Informes.Begin("Minisúper Demo", "Centro", u.NombreUsuario + "@informes.example");
            var elegir = new RenveRen.Services.EmailReportSettings { Cuts = true, Daily = true, Weekly = true, Hour = 8 };
            var mal = await Assert.ThrowsAnyAsync<Exception>(() => T.S.Informes.Confirm(inicio.RequestId, "000000", elegir));
            Assert.Equal("El código no es correcto.", mal.Message);
            await T.S.Informes.Confirm(inicio.RequestId, Codigo(inicio.RequestId), elegir);
            await T.S.Informes.Test();

            var caja = T.S.Caja.AbrirCaja(u.Id, 100m);
            T.S.Ventas.RegistrarVenta(new[] { Tienda.Linea(T.NuevoProducto(25m, 10m), 2m) }, new[] { new RenveRen.Core.Dtos.PagoInput(RenveRen.Core.Enums.MetodoPago.Efectivo, 50m) }, 0m, u.Id, caja.Id, out _);
            T.S.Caja.CerrarCaja(caja.Id, 150m, u.Id);
            var lunes = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
            for (int i = 0; i < 8; i++) await T.S.Informes.Tick(lunes.AddDays(7).AddHours(9));
            var historial = T.S.Informes.History();
            foreach (var tipo in new[] { "corte", "diario", "semanal" })
                Assert.Contains(historial, h => h.Kind == tipo && h.State == "enviado");
        }
    
        /// <summary>A branch on its own data folder, joined as AppServices joins the transfer services (its
        /// AppPaths.DataDirectory is static, and the shared store's database belongs to another owner account).</summary>
        private sealed class Sucursal
        {
            public readonly TransferService T; public readonly ProductoService P; public readonly CloudBackupService Nube; public readonly int Admin;
            public Sucursal()
            {
                string dir = Path.Combine(AppPaths.DataDirectory, "sucursal-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
                var f = new SqliteConnectionFactory(Path.Combine(dir, "renveren.db")); DbInitializer.Inicializar(f);
                var auth = new AuthService(new UsuarioRepository(f)); auth.AsegurarUsuarioAdmin(); var admin = auth.Login("admin", "admin123"); Admin = admin.Id;
                var sesion = new AppSession(); sesion.Iniciar(admin, auth.ObtenerPermisos(admin.Id));
                P = new ProductoService(new ProductoRepository(f), new CategoriaRepository(f), new InventarioRepository(f), new ConfiguracionService(new ConfiguracionRepository(f)));
                Nube = new CloudBackupService(f, dir, "1.0.0", true, null, dir);
                T = new TransferService(f, new TransferClient(null, "https://pos-servicios.example/tiendita-local-traspasos/api/v1/"), () =>
                {
                    var st = Nube.State(); if (st == null) return null;
                    return new TransferConnection { DeviceToken = st.DeviceToken, Context = new TransferContext { AccountId = st.AccountId, BusinessId = st.Branch.BusinessId,
                        BusinessName = st.Branch.Business, BranchId = st.Branch.Id, BranchName = st.Branch.Name, DatabaseId = st.Branch.DatabaseId, DeviceId = st.DeviceId, Generation = st.Branch.Generation } };
                }, true, sesion);
            }
            public Producto Producto(decimal existencia)
            {
                var p = new Producto { CodigoBarras = Tienda.NuevoCodigo(), Clave = "T" + Tienda.NuevoCodigo(), Nombre = "Traspaso " + Tienda.NuevoCodigo(), Costo = 5m, PrecioVenta = 9m, Existencia = existencia, StockMinimo = 0, Unidad = "pieza", Activo = true };
                return P.ObtenerPorId(P.Crear(p, Admin));
            }
        }

        private static async Task<CloudReply> CuentaDueno()
        {
            var nube = new CloudBackupClient("https://backup-service.example/local-respaldos/api/v1/");
            var email = "dueno" + Tienda.NuevoCodigo() + "@traspasos.example";
            var r = await nube.Request("shared/account/register", null, new CloudAuthRequest { Email = email, Password = "ClaveDelDueno2026", NewPassword = "ClaveDelDueno2026" });
            return await nube.Request("shared/account/confirm", null, new CloudAuthRequest { OperationId = r.OperationId, Code = Codigo(r.OperationId) });
        }

        [Fact]
        public async Task TraspasosEntreDosSucursales()
        {
            var dueno = await CuentaDueno();
            Sucursal centro = new Sucursal(), norte = new Sucursal();
            await centro.Nube.Link(dueno, "Abarrotes Demo", "Centro");
            await norte.Nube.Link(dueno, "Abarrotes Demo", "Norte", null, centro.Nube.State().Branch.BusinessId);
            await centro.T.HabilitarAsync(dueno); await norte.T.HabilitarAsync(dueno);
            Assert.Equal(2, (await norte.T.DirectorioSucursalesAsync()).Count);

            var enCentro = centro.Producto(10m); var enNorte = norte.Producto(0m);
            string destino = norte.Nube.State().Branch.Id;
            var borrador = centro.T.GuardarBorrador(destino, new[] { new TransferSendItem { ProductId = enCentro.Id, Quantity = 4m } }, "Reposición");
            var cancelar = centro.T.GuardarBorrador(destino, new[] { new TransferSendItem { ProductId = enCentro.Id, Quantity = 1m } }, "");
            centro.T.CancelarBorrador(cancelar.Id);
            var envio = await centro.T.DespacharBorradorAsync(borrador.Id);
            Assert.Equal(6m, centro.P.ObtenerPorId(enCentro.Id).Existencia);

            await norte.T.SincronizarAsync();
            await norte.T.RecibirAsync(envio.Id, new[] { new TransferReceiveItem { LineNumber = 1, ProductId = enNorte.Id, Quantity = 1m } }, "Llegó incompleto");
            Assert.Equal("recibido_parcial", norte.T.GetDetalle(envio.Id).Status);
            await norte.T.RecibirAsync(envio.Id, new[] { new TransferReceiveItem { LineNumber = 1, ProductId = enNorte.Id, Quantity = 3m } }, "");
            Assert.Equal("recibido_completo", norte.T.GetDetalle(envio.Id).Status);
            Assert.Equal(4m, norte.P.ObtenerPorId(enNorte.Id).Existencia);

            var opciones = await norte.T.OpcionesDevolucionAsync(envio.Id);
            var linea = opciones.Returnable.Single();
            var devolucion = await norte.T.DevolverAsync(envio.Id, new[] { new TransferReturnLine { OriginalLineNumber = linea.OriginalLineNumber, ProductId = linea.ProductId, Unit = linea.Unit, Quantity = 1m } }, "Caja dañada", Guid.NewGuid().ToString("N"));
            Assert.Equal(3m, norte.P.ObtenerPorId(enNorte.Id).Existencia);
            await centro.T.SincronizarAsync();
            await centro.T.RecibirAsync(devolucion.Id, new[] { new TransferReceiveItem { LineNumber = 1, ProductId = enCentro.Id, Quantity = 1m } }, "");
            Assert.Equal(7m, centro.P.ObtenerPorId(enCentro.Id).Existencia);
            var directo = await centro.T.DespacharAsync(destino, new[] { new TransferSendItem { ProductId = enCentro.Id, Quantity = 2m } }, "Directo");
            Assert.Equal(5m, centro.P.ObtenerPorId(enCentro.Id).Existencia);
        }
    }
}
