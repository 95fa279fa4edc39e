/*
 * Holds two per-machine pieces of multi-register mode: a serial scale reader with its settings
 * dialog, and the process-wide Server and Hub. MulticajaBascula loads "bascula.json" through
 * LocalState, connects a BasculaSerial and exposes the weight and a status text. Its Configure
 * method reconnects and saves the settings only after the connection succeeds.
 * MulticajaRuntime.Start requires an activated license, then creates the certificate, Hub and
 * Server. Stop disposes and clears all three so that Start can run again.
 */
using RenveRen.App;
using RenveRen.App.Multicaja;
using RenveRen.Services;
using System;
using IO = System.IO;
using Windows = System.Windows.Forms;

namespace RenveRen.UI
{
    internal sealed class MulticajaBascula : IDisposable
    {
        private BasculaSerial reader;
        public string Estado { get; private set; } = "Báscula sin configurar";
        /// <summary>
        /// The weight is 0 unless the reader is connected and receiving data, so callers get 0
        /// rather than PesoActual when the link is down or silent.
        /// </summary>
        public decimal Peso => reader != null && reader.Conectada && reader.RecibiendoDatos ? reader.PesoActual : 0;
        public void Start()
        {
            // Any failure while loading or connecting becomes a status text instead of an
            // exception.
            try { Connect(LocalState.Read<Settings>("bascula.json") ?? new Settings()); }
            catch { Estado = "Báscula sin conexión · revisa su configuración"; }
        }
        private void Connect(Settings settings)
        {
            // The old reader is released first, so a failed connect leaves no reader.
            Dispose();
            // A null or blank port means disabled. Configure saves null when "Desactivada" is
            // chosen.
            if (string.IsNullOrWhiteSpace(settings.Port)) { Estado = "Báscula desactivada"; return; }
            var candidate = new BasculaSerial();
            try
            {
                candidate.Conectar(settings.Port, settings.Baud, settings.Unit, settings.Profile);
                // The reader is assigned only after Conectar succeeds. On failure, the candidate
                // is disposed and the exception is rethrown to the caller.
                reader = candidate;
                Estado = "Báscula conectada";
            }
            catch
            {
                candidate.Dispose();
                throw;
            }
        }
        public void Configure(Windows.IWin32Window owner)
        {
            var s = LocalState.Read<Settings>("bascula.json") ?? new Settings();
            using (var f = new Windows.Form { Text = "Báscula de esta caja", ClientSize = new System.Drawing.Size(470, 345),
                StartPosition = Windows.FormStartPosition.CenterParent, FormBorderStyle = Windows.FormBorderStyle.FixedDialog, MaximizeBox = false })
            {
                var port = new Windows.ComboBox { Left = 150, Top = 25, Width = 280, DropDownStyle = Windows.ComboBoxStyle.DropDownList };
                port.Items.Add("Desactivada");
                foreach (var p in IO.Ports.SerialPort.GetPortNames()) port.Items.Add(p);
                // A saved port that is no longer present is still added, so the dialog keeps
                // showing it.
                if (!string.IsNullOrEmpty(s.Port) && !port.Items.Contains(s.Port)) port.Items.Add(s.Port);
                port.SelectedItem = string.IsNullOrEmpty(s.Port) ? "Desactivada" : s.Port;
                var baud = new Windows.ComboBox { Left = 150, Top = 75, Width = 280, DropDownStyle = Windows.ComboBoxStyle.DropDownList };
                foreach (var v in new[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 }) baud.Items.Add(v);
                baud.SelectedItem = s.Baud;
                // A saved baud rate that is not in the list leaves no selection, so 9600 is used
                // instead.
                if (baud.SelectedIndex < 0) baud.SelectedItem = 9600;
                var unit = new Windows.ComboBox { Left = 150, Top = 125, Width = 280, DropDownStyle = Windows.ComboBoxStyle.DropDownList };
                unit.Items.AddRange(new[] { "kg", "g", "lb" }); unit.SelectedItem = s.Unit;
                if (unit.SelectedIndex < 0) unit.SelectedIndex = 0;
                var profile = new Windows.ComboBox { Left = 150, Top = 175, Width = 280, DropDownStyle = Windows.ComboBoxStyle.DropDownList,
                    AccessibleName = "Perfil de la báscula" };
                profile.Items.AddRange(new object[] { "Transmisión continua", "RHINO BAR-8RS por solicitud" });
                // Only "rhino-bar8rs" selects the second profile; any other value shows continuous
                // transmission.
                profile.SelectedIndex = s.Profile == "rhino-bar8rs" ? 1 : 0;
                f.Controls.Add(profile);
                f.Controls.Add(new Windows.Label { Text = "Perfil", Left = 20, Top = 178, Width = 125 });
                f.Controls.AddRange(new Windows.Control[] { new Windows.Label { Text = "Puerto COM", Left = 20, Top = 28, Width = 125 }, port,
                    new Windows.Label { Text = "Velocidad", Left = 20, Top = 78, Width = 125 }, baud,
                    new Windows.Label { Text = "Unidad recibida", Left = 20, Top = 128, Width = 125 }, unit,
                    new Windows.Label { Text = "RHINO BAR-8RS: su perfil, 9600 y kg. Cierra otras aplicaciones que usen el puerto. Comprueba el peso antes de vender; también puedes capturar kilos manualmente.", Left = 20, Top = 215, Width = 420, Height = 65 } });
                var save = new Windows.Button { Text = "Guardar y conectar", Left = 200, Top = 295, Width = 230, Height = 35, DialogResult = Windows.DialogResult.OK };
                f.Controls.Add(save); f.AcceptButton = save;
                // Cancelling leaves the reader and the saved file unchanged.
                if (f.ShowDialog(owner) != Windows.DialogResult.OK) return;
                var next = new Settings { Port = port.SelectedIndex == 0 ? null : port.SelectedItem.ToString(), Baud = (int)baud.SelectedItem,
                    Unit = unit.SelectedItem.ToString(), Profile = profile.SelectedIndex == 1 ? "rhino-bar8rs" : "continuo" };
                // The settings are saved only if Connect succeeds. On failure, the reader is
                // released, the status is updated and the exception goes to the caller, leaving
                // the previous file in place.
                try { Connect(next); LocalState.Save("bascula.json", next); }
                catch { Dispose(); Estado = "Báscula sin conexión"; throw; }
            }
        }
        public string Display
        {
            // Worked example: a weight of 1.5 is shown as "Báscula: 1.500 kg". When no data is
            // arriving, the reader's own EstadoLectura is shown.
            get { if (reader == null) return Estado; return reader.RecibiendoDatos ? "Báscula: " + Peso.ToString("0.000") + " kg" : reader.EstadoLectura; }
        }
        /// <summary>
        /// The method can be called repeatedly; afterwards reader is always null.
        /// </summary>
        public void Dispose() { reader?.Dispose(); reader = null; }
        /// <summary>
        /// The defaults are no port (disabled), 9600 baud, "kg" and "continuo".
        /// </summary>
        public sealed class Settings { public string Port { get; set; } public int Baud { get; set; } = 9600; public string Unit { get; set; } = "kg"; public string Profile { get; set; } = "continuo"; }
    }

    internal static class MulticajaRuntime
    {
        public static Server Server { get; private set; }
        public static Hub Hub { get; private set; }
        private static System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;

        public static void Start(AppServices app)
        {
            // While a Server exists, further calls do nothing.
            if (Server != null) return;
            if (!new LicenseService().Estado().Activado)
                throw new InvalidOperationException("El modo multicaja requiere una licencia activada en cada computadora, incluido el servidor.");
            certificate = LocalState.Certificate();
            // Besides the check above, Hub gets a lambda that queries LicenseService again each
            // time it is called.
            Hub = new Hub(app, () => new LicenseService().Estado().Activado, Hub.VerifyLicense);
            // Wire.Port must match the firewall rule created in MulticajaNetworkSetup. If
            // construction fails, the certificate and hub are released and reset so Start can be
            // retried.
            try { Server = new Server(Hub, certificate, app.Config.NegocioNombre, null, Wire.Port); }
            catch { certificate.Dispose(); certificate = null; Hub?.Dispose(); Hub = null; throw; }
        }
        public static void Stop()
        {
            // The Server is disposed before the Hub and the certificate it was built with. The
            // null-conditional calls let Stop run even if Start never completed.
            Server?.Dispose(); Server = null; Hub?.Dispose(); Hub = null; certificate?.Dispose(); certificate = null;
        }
    }
}
