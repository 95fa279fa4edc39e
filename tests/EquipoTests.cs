/*
 * Exercises device-level pieces: license key checks, the once-per-version news screen, signed
 * update checks, the updater's argument checks, the multi-register hub without a license, and
 * serial scale frame parsing. Carpeta writes test folders under AppPaths.DataDirectory, and T
 * reaches the shared Tienda.Instancia, so these tests use real app paths rather than isolated
 * ones. FirmaAjena makes random signatures, which lets a key or manifest be well formed yet fail
 * verification, and Url encodes them the way the key format expects. PuertoFalso feeds text to
 * BasculaSerial in pieces, the way a serial port delivers it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using RenveRen.App.Multicaja;
using RenveRen.Data;
using RenveRen.Licensing;
using RenveRen.Services;
using RenveRen.Updates;
using Xunit;

namespace RenveRen.Tests
{
    public class EquipoTests
    {
        private static Tienda T => Tienda.Instancia;

        [Fact]
        public void LlaveBienFormadaConFirmaAjenaNoActivaNiVinculaCajas()
        {
            // The payload carries this machine's own hash, so the signature is the only thing that
            // can make the key fail.
            byte[] hash = MachineFingerprint.ObtenerHash();
            byte[] payload = Encoding.UTF8.GetBytes("{\"v\":1,\"product\":\"renveren-pos\",\"keyId\":\"rrl-1\",\"machineHash\":\""
                + Convert.ToBase64String(hash) + "\",\"perpetual\":true,\"issuedUtc\":\"2026-01-01T00:00:00Z\",\"licenseId\":\"L-1\"}");
            // Keys take the form "RRL1.", then the payload in base64url, a dot, and the signature
            // in base64url.
            string llave = "RRL1." + Url(payload) + "." + Url(FirmaAjena());
            var licencia = new LicenseService();
            Assert.False(licencia.Activar(llave, out string error));
            Assert.Equal("La llave de licencia no es auténtica.", error);
            Assert.False(licencia.Estado().Activado);
            // A failed activation must not leave a licencia.key file in the data directory.
            Assert.False(File.Exists(Path.Combine(AppPaths.DataDirectory, "licencia.key")));
            // The hub check takes the machine hash as hex with the dashes removed;
            // BitConverter.ToString gives "AB-CD", which becomes "ABCD". The hub must refuse the
            // same key.
            Assert.False(Hub.VerifyLicense(llave, BitConverter.ToString(hash).Replace("-", "")));
        }

        [Fact]
        public void NovedadesSeMuestranUnaVezPorVersion()
        {
            var svc = new WhatsNewService(Carpeta());
            Assert.True(svc.ShouldShow(new Version(1, 2, 0, 0)));
            svc.MarkSeen(new Version(1, 2, 0, 0));
            Assert.False(svc.ShouldShow(new Version(1, 2, 0, 0)));
            Assert.False(svc.ShouldShow(new Version(1, 2, 0, 9)));
            svc.MarkSeen(new Version(1, 1, 0));
            Assert.False(svc.ShouldShow(new Version(1, 2, 0)));
            Assert.True(svc.ShouldShow(new Version(1, 3, 0)));
        }

        [Fact]
        public void ActualizacionConFirmaFalsaNoSeOfreceYLaBusquedaNoFalla()
        {
            string cache = Carpeta();
            byte[] instalador = Encoding.ASCII.GetBytes("MZ instalador");
            string sha;
            using (var s = SHA256.Create()) sha = BitConverter.ToString(s.ComputeHash(instalador)).Replace("-", "");
            // The hash and size match the installer written to the cache, and 99.0.0 is far above
            // the running 1.0.0.0. Only the signature stands between this manifest and being
            // offered.
            byte[] manifiesto = Encoding.UTF8.GetBytes("{\"version\":\"99.0.0\",\"installerSha256\":\"" + sha + "\",\"installerSize\":" + instalador.Length + ",\"notes\":\"x\"}");
            byte[] sobre = Encoding.UTF8.GetBytes("{\"manifest\":\"" + Convert.ToBase64String(manifiesto) + "\",\"signature\":\"" + Convert.ToBase64String(FirmaAjena()) + "\"}");
            File.WriteAllBytes(Path.Combine(cache, "release.json"), sobre);
            File.WriteAllBytes(Path.Combine(cache, "RenveRen-Setup-99.0.0.exe"), instalador);

            // Verification on its own refuses the envelope, with a fixed message.
            var ex = Assert.Throws<InvalidDataException>(() => UpdateTrust.Verify(sobre));
            Assert.Equal("La actualización no tiene una firma válida.", ex.Message);
            var client = new UpdateClient(cache);
            int cambios = 0;
            client.Changed += () => cambios++;
            // Loading the cached release.json and installer must neither set Ready nor raise
            // Changed, since the signature is bad.
            client.LoadCached(new Version(1, 0, 0, 0));
            // Wait returns false after 90 seconds and rethrows if the task faulted, so this checks
            // that the search both ends and does not fail.
            Assert.True(client.CheckAsync(new Version(1, 0, 0, 0)).Wait(TimeSpan.FromSeconds(90)));
            Assert.Null(client.Ready);
            Assert.Equal(0, cambios);
        }

        [Fact]
        public void ActualizadorSaleSinHacerNadaConArgumentosIncorrectos()
        {
            // The updater's Main is called in-process through reflection, once for each bad
            // argument set.
            MethodInfo main = Assembly.Load("RenveRen.Updater").EntryPoint;
            string staging = Carpeta(), exe = Path.Combine(Carpeta(), "RenveRen.exe"), otro = Path.Combine(Carpeta(), "Otro.exe");
            File.WriteAllText(exe, ""); File.WriteAllText(otro, "");
            string token = Guid.NewGuid().ToString("N"), pid = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
            // The sets are: token missing, a token that is not a hex GUID, a target not named
            // RenveRen.exe, and a target inside the staging folder itself.
            foreach (var args in new[]
            {
                new[] { pid, exe, staging },
                new[] { pid, exe, staging, "no-es-un-token" },
                new[] { pid, otro, staging, token },
                new[] { pid, Path.Combine(staging, "RenveRen.exe"), staging, token }
            })
                main.Invoke(null, new object[] { args });
            // The staging folder is still empty, so no argument set led the updater to write into
            // it.
            Assert.Empty(Directory.GetFiles(staging));
        }

        [Fact]
        public void MulticajaSinLicenciaRechazaCadaSolicitudConSuMensaje()
        {
            // The hub's activation check asks a new LicenseService, which is not activated here,
            // and it verifies device keys with Hub.VerifyLicense.
            using (var hub = new Hub(T.S, () => new LicenseService().Estado().Activado, Hub.VerifyLicense))
            {
                string codigo = hub.OpenPairing();
                // A freshly opened pairing code is 12 characters long.
                Assert.Equal(12, codigo.Length);
                // Even with the right pairing code, the request fails because the server itself
                // has no active license.
                var r = hub.Execute(new Request { Action = "pair", Code = codigo, Name = "Caja prueba", License = "RRL1.a.b", Device = "AB12" });
                Assert.False(r.Ok);
                Assert.Equal("El servidor necesita una licencia activada y vigente.", r.Error);
                Assert.Equal("El servidor necesita una licencia activada y vigente.", hub.Execute(new Request { Action = "login", Name = "admin", Password = "admin123" }).Error);
                // A request that declares protocol version 2 gets the compatibility message
                // instead of the license one.
                Assert.Equal("Actualiza las cajas a una versión compatible.", hub.Execute(new Request { Action = "pair", Version = 2 }).Error);
                // The refused pairing must not register device AB12.
                Assert.DoesNotContain(hub.Devices(), d => d.Id == "AB12");
            }
        }

        [Fact]
        public void BasculaJuntaTramasPartidasYRechazaInestableExcesoYUnidadInvalida()
        {
            // The clock lambda captures this variable, so moving ahora later changes what the
            // scale reads as the current time.
            var ahora = new DateTime(2026, 1, 1, 12, 0, 0);
            var puerto = new PuertoFalso();
            // Any port name and baud rate open the same PuertoFalso, and the stream factory
            // returns an empty MemoryStream.
            using (var bascula = new BasculaSerial((p, b) => puerto, () => ahora, a => new MemoryStream()))
            {
                // Only kg, g or lb are accepted as units; "oz" throws before any port is opened.
                var ex = Assert.Throws<ArgumentException>(() => bascula.Conectar("/dev/ttyUSB9", 9600, "oz"));
                Assert.Equal("Selecciona kg, g o lb como unidad de la báscula.", ex.Message);
                bascula.Conectar("/dev/ttyUSB9", 9600, "kg");
                // Without a line ending the frame is incomplete, so no reading has been taken yet.
                puerto.Enviar("ST,GS,+001.2");
                Assert.False(bascula.RecibiendoDatos);
                // Joined with the earlier text this gives "ST,GS,+001.250kg", which reads as 1.250
                // kg. The trailing "ST,GS,+000" waits in the buffer for its ending.
                puerto.Enviar("50kg\r\nST,GS,+000");
                Assert.Equal(1.250m, bascula.PesoActual);
                // The waiting "ST,GS,+000" plus "750g" gives 750 g, which is stored as 0.750 kg.
                puerto.Enviar("750g\r\n");
                Assert.Equal(0.750m, bascula.PesoActual);
                // "US" marks the weight as unstable, so TryLeerPeso refuses it and says why.
                puerto.Enviar("ST,US,+001.300kg\r\n");
                Assert.False(bascula.TryLeerPeso(out _));
                Assert.Equal("Peso inestable. Espera a que la báscula se estabilice.", bascula.EstadoLectura);
                puerto.Enviar("ST,GS,+002.000kg\r\n");
                // Four seconds with no new frame makes the 2.000 kg reading stale. PesoActual
                // drops to 0 and the status asks to check the connection.
                ahora = ahora.AddSeconds(4);
                Assert.Equal(0m, bascula.PesoActual);
                Assert.Equal("Sin peso reciente. Revisa la conexión o captura los kilos.", bascula.EstadoLectura);

                bascula.Conectar("/dev/ttyUSB9", 9600, "kg", BasculaSerial.PerfilRhinoBar8Rs);
                // Connecting with this profile sends "P" to the port, which ends up as the last
                // entry in Escrito.
                Assert.Equal("P", puerto.Escrito.Last());
                // 45 kg is over what the selected profile allows, so the frame is rejected and
                // counts as no data received.
                puerto.Enviar("+045.000kg\r\n");
                Assert.False(bascula.RecibiendoDatos);
                Assert.Equal("El peso excede la capacidad del perfil de báscula seleccionado.", bascula.EstadoLectura);
            }
        }

        /// <summary>
        /// Enviar appends to a pending buffer and raises DatosDisponibles. ReadExisting returns
        /// whatever has arrived and empties the buffer, so split frames reach the scale in the
        /// order they were sent. Write only records commands.
        /// </summary>
        private sealed class PuertoFalso : IBasculaSerialTransport
        {
            private string _pendiente = "";
            public readonly List<string> Escrito = new List<string>();
            public event EventHandler DatosDisponibles;
            public bool IsOpen { get; private set; }
            public string PortName => "/dev/ttyUSB9";
            public void Open() => IsOpen = true;
            public string ReadExisting() { string s = _pendiente; _pendiente = ""; return s; }
            public void Write(string texto) => Escrito.Add(texto);
            public void Enviar(string texto) { _pendiente += texto; DatosDisponibles?.Invoke(this, EventArgs.Empty); }
            public void Dispose() => IsOpen = false;
        }

        private static byte[] FirmaAjena()
        {
            // Random bytes cannot form a valid signature for the payload, so verification of any
            // key or manifest that carries them fails.
            var firma = new byte[384];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(firma);
            return firma;
        }

        /// <summary>
        /// Base64url without padding. For example, bytes FB FF give "+/8=" in base64, which becomes
        /// "-_8".
        /// </summary>
        private static string Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static string Carpeta()
        {
            // Each call makes a new GUID-named folder under pruebas-equipo in the real data
            // directory.
            string dir = Path.Combine(AppPaths.DataDirectory, "pruebas-equipo", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
