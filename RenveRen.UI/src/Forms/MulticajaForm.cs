/*
 * Builds the Multicaja window, where a computer either becomes the server for other cash registers
 * or pairs itself as a register to one. The constructor stacks labels, buttons and text boxes in a
 * single scrolling panel, and the Label and Button helpers let each action be written as an async
 * lambda. Each button runs through the same handler, which disables it while the action runs and
 * turns any exception into a warning box. So validation in RequireLicense, ShowServer and Pair is
 * done by throwing. The register-side fields feed Pair, which writes connection.json once the
 * server accepts. MulticajaNetworkForm is a modal step that prepares the network before the server
 * is started or a search is run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.App.Multicaja;
using RenveRen.Data;
using RenveRen.Licensing;
using RenveRen.Services;

namespace RenveRen.UI.Forms;

public sealed class MulticajaForm : Form
{
    private readonly AppServices app;
    /// <summary>
    /// When false, the server buttons are never built and ShowServer refuses to open.
    /// </summary>
    private readonly bool allowServer;
    private readonly FlowLayoutPanel panel = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(24) };
    private readonly ListBox servers = new() { Width = 640, Height = 95 };
    private readonly TextBox host = new() { Width = 640 };
    private readonly TextBox fingerprint = new() { Width = 640 };
    /// <summary>
    /// Prefilled with the machine name, so a register that is paired without editing it is named
    /// like "Caja " plus that name.
    /// </summary>
    private readonly TextBox name = new() { Width = 640, Text = "Caja " + Environment.MachineName };
    private readonly TextBox code = new() { Width = 640 };

    public MulticajaForm(AppServices app, bool allowServer)
    {
        this.app = app;
        this.allowServer = allowServer;

        Text = "RenveRen · Multicaja";
        Icon = UiTheme.AppIcon;
        ClientSize = new Size(710, 690);
        MinimumSize = new Size(600, 500);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;
        Controls.Add(panel);

        Label("Conecta las cajas de tu tienda", true);
        Label("Cada computadora necesita licencia propia. Funciona en tu red local sin internet.");
        if (allowServer)
        {
            // The steps run in order: license check, backup, network preparation, runtime start,
            // saving state, then the device dialog. If the network dialog is cancelled, the
            // runtime is not started, but the backup has already been made.
            Button("Usar esta computadora como servidor", async () =>
            {
                RequireLicense();
                app.Backup.CrearRespaldo(AppPaths.DefaultBackupsDirectory);
                using (var prepare = new MulticajaNetworkForm(true))
                    if (prepare.ShowDialog(this) != DialogResult.OK) return;
                MulticajaRuntime.Start(app);
                LocalState.Save("connection.json", new Connection { Server = true });
                await ShowServer();
            });
            Button("Ver servidor y cajas autorizadas", ShowServer);
        }

        Label("Conectar esta caja a un servidor", true);
        // Runs the client-side network preparation first and searches only when that dialog
        // returns OK.
        Button("Preparar red y buscar servidor", async () =>
        {
            using (var prepare = new MulticajaNetworkForm(false))
                if (prepare.ShowDialog(this) != DialogResult.OK) return;
            await FindServers();
        });
        Button("Buscar servidores en mi red", FindServers);
        panel.Controls.Add(servers);
        // Choosing a found server copies its address and fingerprint into the editable boxes, so
        // Pair reads only the text boxes and never the list.
        servers.SelectedIndexChanged += (_, _) =>
        {
            if (servers.SelectedItem is FoundServer found) { host.Text = found.Address; fingerprint.Text = found.Fingerprint; }
        };
        Label("Dirección del servidor");
        panel.Controls.Add(host);
        Label("Huella de seguridad · compárala con la que aparece en el servidor");
        panel.Controls.Add(fingerprint);
        Label("Nombre de esta caja");
        panel.Controls.Add(name);
        Label("Código de vinculación · se genera en el servidor y dura 5 minutos");
        panel.Controls.Add(code);
        Button("Vincular esta caja", Pair);
        Label("El servidor debe permanecer encendido y con RenveRen abierto. Los productos y usuarios se administran allí.");
    }

    private async Task FindServers()
    {
        // The search runs on the thread pool so the window stays responsive. The result replaces
        // the list's DataSource, so each search discards earlier results.
        servers.DataSource = await Task.Run(() => Client.Find());
        if (servers.Items.Count == 0)
            MessageBox.Show(this, "No encontramos el servidor. En la computadora principal abre Multicaja y elige «Usar esta computadora como servidor» para preparar su red. Mantén RenveRen abierto y conecta ambas computadoras al mismo router. Después vuelve a buscar.", "Conectar cajas");
    }

    /// <summary>
    /// Height depends on the text. Titles get 32, body text longer than 95 characters gets 42 (two
    /// lines), and the rest get 24. For example, the 81-character licence notice gets 24 and the
    /// 107-character closing note gets 42.
    /// </summary>
    private void Label(string text, bool title = false) => panel.Controls.Add(new System.Windows.Forms.Label
    { Text = text, Width = 640, AutoSize = false, Height = title ? 32 : text.Length > 95 ? 42 : 24, Font = new Font("Segoe UI", title ? 15F : 10F, title ? FontStyle.Bold : FontStyle.Regular) });

    /// <summary>
    /// Every action goes through this wrapper, so actions report problems by throwing and never
    /// show their own error boxes.
    /// </summary>
    private void Button(string text, Func<Task> action)
    {
        var button = new Button { Text = text, Width = 640, Height = 40 };
        UiTheme.EstiloBoton(button, Color.FromArgb(54, 113, 187));
        panel.Controls.Add(button);
        button.Click += async (_, _) =>
        {
            // Disabling the button while the awaited action runs stops a second click from
            // starting the same action twice.
            button.Enabled = false;
            try { await action(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Multicaja", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { if (!button.IsDisposed) button.Enabled = true; }
        };
    }

    /// <summary>
    /// Checks activation, offers the activation dialog if needed, then checks again. Closing that
    /// dialog without activating ends in an exception, which the button handler shows.
    /// </summary>
    private void RequireLicense()
    {
        var licensing = new LicenseService();
        if (!licensing.Estado().Activado)
            using (var activation = new ActivacionForm(licensing)) activation.ShowDialog(this);
        if (!licensing.Estado().Activado) throw new InvalidOperationException("Activa la licencia de esta computadora antes de usar multicaja.");
    }

    /// <summary>
    /// Works synchronously behind the modal dialog and returns a completed task only so it fits the
    /// Button helper's Func&lt;Task&gt; signature.
    /// </summary>
    private Task ShowServer()
    {
        if (!allowServer || MulticajaRuntime.Server is null) throw new InvalidOperationException("Primero activa este equipo como servidor.");
        using var dialog = new Form { Text = "Servidor · Cajas autorizadas", Width = 740, Height = 580, StartPosition = FormStartPosition.CenterParent };
        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(20) };
        dialog.Controls.Add(layout);
        layout.Controls.Add(new System.Windows.Forms.Label
        { Text = "Servidor: " + Environment.MachineName + " · Puerto " + Wire.Port + "\n" + string.Join(" · ", Dns.GetHostAddresses(Environment.MachineName).Where(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(x => x.ToString())), Width = 680, Height = 50 });
        layout.Controls.Add(new TextBox { Text = MulticajaRuntime.Server.Fingerprint, ReadOnly = true, Width = 680 });
        var codeText = new TextBox { ReadOnly = true, Width = 680 };
        layout.Controls.Add(codeText);
        var pairCode = new Button { Text = "Autorizar una nueva caja", Width = 680, Height = 40 };
        // Each click asks the hub for a pairing code and shows the latest one, which the register
        // enters in its code box.
        pairCode.Click += (_, _) => codeText.Text = MulticajaRuntime.Hub.OpenPairing();
        layout.Controls.Add(pairCode);
        // The list is a snapshot of the hub's devices. It is rebound after a revoke, so a revoked
        // register drops out of the list immediately.
        var list = new ListBox { Width = 680, Height = 210, DisplayMember = "Label", DataSource = MulticajaRuntime.Hub.Devices() };
        layout.Controls.Add(list);
        var revoke = new Button { Text = "Desautorizar caja seleccionada", Width = 680, Height = 40 };
        layout.Controls.Add(revoke);
        revoke.Click += (_, _) =>
        {
            if (list.SelectedItem is not Device device) return;
            if (MessageBox.Show(dialog, "¿Desautorizar " + device.Name + "? Ya no podrá operar en este servidor.", "Multicaja", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            MulticajaRuntime.Hub.Revoke(device.Id);
            list.DataSource = MulticajaRuntime.Hub.Devices();
        };
        var stop = new Button { Text = "Detener servidor para mantenimiento", Width = 680, Height = 36 };
        layout.Controls.Add(stop);
        stop.Click += (_, _) =>
        {
            // Stopping is refused while the hub reports any open box, so registers must close
            // their shifts first.
            if (MulticajaRuntime.Hub.OpenBoxes() > 0)
            {
                MessageBox.Show(dialog, "Primero realiza los cortes de las cajas conectadas. Después podrás detener el servidor y actualizarlo.");
                return;
            }
            MulticajaRuntime.Stop();
            // After stopping, connection.json still marks this computer as the server.
            LocalState.Save("connection.json", new Connection { Server = true });
            dialog.Close();
        };
        dialog.ShowDialog(this);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs a fixed chain of guards before any network call: license, pending ticket, not acting as
    /// server, IPv4 address, fingerprint length, then the user's confirmation. Any failed guard
    /// throws before connection.json is touched.
    /// </summary>
    private async Task Pair()
    {
        RequireLicense();
        var draft = LocalState.Read<MulticajaVentaForm.Draft>("ticket.json");
        // A missing draft file is allowed. A draft blocks pairing if it has a pending sale or at
        // least one line.
        if (draft is not null && (draft.Pending is not null || draft.Lines.Count > 0))
            throw new InvalidOperationException("Termina el ticket guardado antes de cambiar la vinculación.");
        if (MulticajaRuntime.Server is not null)
            throw new InvalidOperationException("Esta computadora atiende a otras cajas. Detén primero el servidor.");
        // Only IPv4 is accepted, so a hostname or an IPv6 address is rejected even if it parses.
        if (!IPAddress.TryParse(host.Text.Trim(), out var parsed) || parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            throw new InvalidOperationException("Selecciona un servidor o captura su dirección IPv4.");
        // Only the trimmed length is checked here. The content is checked by the user's visual
        // comparison in the next dialog.
        if (fingerprint.Text.Trim().Length != 64) throw new InvalidOperationException("Falta la huella del servidor.");
        if (MessageBox.Show(this, "Comprueba en el servidor que su huella coincida exactamente:\n\n" + fingerprint.Text.Trim() + "\n\n¿Coincide?", "Vincular servidor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The device id is the machine hash as uppercase hex without separators. For example, the
        // bytes 0A and FF give "0A-FF" from BitConverter, which becomes "0AFF".
        var connection = new Connection { Host = host.Text.Trim(), Fingerprint = fingerprint.Text.Trim(), Name = name.Text.Trim(), Device = BitConverter.ToString(MachineFingerprint.ObtenerHash()).Replace("-", "") };
        var license = File.ReadAllText(Path.Combine(AppPaths.DataDirectory, "licencia.key"));
        var request = new Request { Action = "pair", Code = code.Text.Trim(), Name = connection.Name, License = license };
        // If Send throws, the exception reaches the button handler before the token or
        // connection.json is written, so a failed pairing leaves the saved connection unchanged.
        var response = await Task.Run(() => new Client(connection).Send(request));
        connection.DeviceToken = response.Token;
        LocalState.Save("connection.json", connection);
        MessageBox.Show(this, "Caja vinculada. Reinicia RenveRen para entrar con un usuario del servidor. Tus datos locales siguen conservados.");
        Close();
    }
}

/// <summary>
/// A modal wizard that lets the user pick an active IPv4 interface and confirm it is trusted, then
/// calls MulticajaNetworkSetup.Apply for that interface. It returns DialogResult.OK only when Apply
/// finishes.
/// </summary>
public sealed class MulticajaNetworkForm : Form
{
    /// <summary>
    /// True while Apply is running. It keeps the prepare button disabled and blocks closing the
    /// window.
    /// </summary>
    private bool busy;
    private readonly ComboBox networks = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly CheckBox trusted = new() { Text = "Esta es la red de confianza de mi negocio.", AutoSize = true };
    private readonly Button prepare = new() { Text = "Preparar esta computadora", AutoSize = true, Height = 44 };
    private readonly System.Windows.Forms.Label status = new() { AutoSize = true, MaximumSize = new Size(560, 0) };

    public MulticajaNetworkForm(bool server)
    {
        Text = "Asistente de conexión · RenveRen";
        Icon = UiTheme.AppIcon;
        ClientSize = new Size(630, 440);
        MinimumSize = new Size(600, 440);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10F);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 7, AutoScroll = true };
        Controls.Add(layout);
        layout.Controls.Add(new System.Windows.Forms.Label { Text = "1. Prepara la red de tu negocio", AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
        layout.Controls.Add(new System.Windows.Forms.Label { Text = "Conecta todas las cajas al mismo Wi-Fi o router. Selecciona aquí esa conexión.", AutoSize = true, MaximumSize = new Size(560, 0) });
        layout.Controls.Add(networks);
        // Lists interfaces that are up and are neither loopback nor tunnel. Of these, only ones
        // with IPv4 properties and at least one IPv4 unicast address are shown, keyed by the IPv4
        // interface index.
        foreach (var network in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel))
        {
            var properties = network.GetIPProperties();
            var ipv4 = properties.GetIPv4Properties();
            var addresses = properties.UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(a => a.Address.ToString()).ToArray();
            if (ipv4 is not null && addresses.Length > 0) networks.Items.Add(new NetworkChoice { Index = ipv4.Index, Name = network.Name + " · " + string.Join(", ", addresses) });
        }
        // Picks the choice automatically only when there is exactly one. With several, the user
        // must choose.
        if (networks.Items.Count == 1) networks.SelectedIndex = 0;
        layout.Controls.Add(new System.Windows.Forms.Label { Text = "2. Autoriza la preparación\nSi está pública, cambiaremos solo esta conexión a privada. " + (server ? "Permitiremos RenveRen en el firewall únicamente para esta red local." : "Esta caja no necesita abrir puertos de entrada.") + " Windows puede pedir permiso de administrador.", AutoSize = true, MaximumSize = new Size(560, 0) });
        layout.Controls.Add(trusted);
        layout.Controls.Add(prepare);
        layout.Controls.Add(status);
        UiTheme.EstiloBoton(prepare, Color.FromArgb(54, 113, 187));
        prepare.Enabled = false;

        // The prepare button is enabled only when no preparation is running, the trust box is
        // ticked and a network is selected. Every state change calls this again.
        Action validate = () => prepare.Enabled = !busy && trusted.Checked && networks.SelectedItem is not null;
        trusted.CheckedChanged += (_, _) => validate();
        networks.SelectedIndexChanged += (_, _) => validate();
        if (networks.Items.Count == 0) status.Text = "No hay una conexión disponible. Conéctate a la red del negocio y vuelve a abrir el asistente.";
        prepare.Click += async (_, _) =>
        {
            // Checks again on click, because the button state alone is not relied on.
            if (networks.SelectedItem is not NetworkChoice choice || !trusted.Checked) return;
            busy = true; validate();
            networks.Enabled = trusted.Enabled = false;
            status.Text = "Preparando red y comprobando permisos…";
            try
            {
                // Passes the interface index, the server or register role and the executable path.
                // On success the result is set to OK before Close, which lets the FormClosing
                // guard allow this close.
                await MulticajaNetworkSetup.Apply(choice.Index, server, Application.ExecutablePath);
                DialogResult = DialogResult.OK; Close();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // The code treats native error 1223 as the user cancelling the permission prompt
                // and shows a softer message. Other Win32 failures show the system message.
                status.Text = ex.NativeErrorCode == 1223 ? "Permiso cancelado. Puedes volver a intentarlo cuando estés listo." : "No se pudo solicitar el permiso de Windows. " + ex.Message;
            }
            catch (Exception ex) { status.Text = ex.Message; }
            finally
            {
                busy = false;
                // Controls are unlocked again only if the form still exists.
                if (!IsDisposed)
                {
                    networks.Enabled = trusted.Enabled = true;
                    validate();
                }
            }
        };
        // While busy, closing is cancelled unless the result is already OK. This blocks closing
        // the window partway through setup but still allows the close that follows success.
        FormClosing += (_, e) => { if (busy && DialogResult != DialogResult.OK) e.Cancel = true; };
    }

    private sealed class NetworkChoice
    {
        public int Index;
        public string Name;
        /// <summary>
        /// The combo box displays items with ToString, so this text is what the user sees for each
        /// interface.
        /// </summary>
        public override string ToString() => Name;
    }

}
