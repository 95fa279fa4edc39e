/*
 * Starts the point-of-sale application: it reads an optional access link, guards startup with two
 * named mutexes, then hands control to Run. The first mutex blocks startup during an update and
 * the second blocks a second copy. Run sets the es-MX culture and uses connection.json to decide
 * whether this machine is a networked terminal. Otherwise it builds the shared AppServices and
 * takes a fresh install or first run through its choice forms and wizard. It then checks the
 * license and loops between login and the sale window. Services is assigned inside Run and read by
 * the rest of the UI, while initialLink is set in Main and handed to AccessLinkChannel once
 * services exist.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Dalrarel.Access;
using RenveRen.App;
using RenveRen.App.Multicaja;
using RenveRen.Data;
using RenveRen.Licensing;
using RenveRen.Printing;
using RenveRen.Services;
using RenveRen.UI.Forms;

namespace RenveRen.UI
{
    static class Program
    {
        /// <summary>
        /// Shared service container, assigned through AppServices.Crear either before the pairing
        /// form or at the normal start in Run; it is null before that point.
        /// </summary>
        public static AppServices Services;
        /// <summary>
        /// Set only from '--acceso &lt;link&gt;' in Main and otherwise left null; Run passes it to
        /// AccessLinkChannel.Set before the listener starts.
        /// </summary>
        static AccessLink initialLink;

        [STAThread]
        static void Main(string[] args)
        {
            // '--acceso' must be followed by exactly one more argument; any other count, or a link
            // that Parse turns into null, shows the message and exits before either mutex is
            // touched.
            if (args != null && args.Length > 0 && args[0] == "--acceso")
            {
                initialLink = args.Length == 2 ? AccessLink.Parse(args[1]) : null;
                if (initialLink == null)
                {
                    MessageBox.Show("El enlace no es válido. Abre el correo completo o escribe el código en RenveRen.");
                    return;
                }
                // Under Mono a named mutex is seen only by its own process, so a running copy is
                // first looked for through its link listener.
                if (AccessLinkChannel.Forward(initialLink)) return;
            }
            try
            {
                // The update mutex is tried first so startup is refused while another holder has
                // it; it is released as soon as the instance lock is won, so it only covers the
                // gap between the two checks.
                using (var update = new Mutex(false, "Global\\Dalrarel.RenveRen.Update"))
                {
                    var ownsUpdateLock = false;
                    try
                    {
                        // WaitOne(0) never blocks; AbandonedMutexException means the previous
                        // owner died without releasing, and this thread then owns the mutex, so it
                        // counts as acquired.
                        try { ownsUpdateLock = update.WaitOne(0); }
                        catch (AbandonedMutexException) { ownsUpdateLock = true; }
                        if (!ownsUpdateLock)
                        {
                            MessageBox.Show("Hay una actualización en curso. Espera a que termine para abrir RenveRen.");
                            return;
                        }
                        // Single-instance lock held for the whole of Run and released in the
                        // finally only if this process actually acquired it.
                        using (var instanceLock = new Mutex(false, "Global\\Dalrarel.RenveRen.POS"))
                        {
                            var owned = false;
                            try
                            {
                                try { owned = instanceLock.WaitOne(0); }
                                catch (AbandonedMutexException) { owned = true; }
                                if (!owned)
                                {
                                    // Another copy owns the instance lock: a pending link is
                                    // forwarded to it when its listener accepts; otherwise the
                                    // user is sent back to the open window.
                                    if (initialLink != null && AccessLinkChannel.Forward(initialLink))
                                        return;
                                    MessageBox.Show("RenveRen ya está abierto. Vuelve a la ventana para escribir el código del correo.");
                                    return;
                                }
                                // Clearing the flag after releasing keeps the outer finally from
                                // releasing the update mutex a second time; both calls stay on
                                // Main's thread, which ReleaseMutex requires.
                                update.ReleaseMutex();
                                ownsUpdateLock = false;
                                // MulticajaRuntime.Stop runs even when Run throws, and it runs
                                // before the instance lock is released.
                                try { Run(args); }
                                finally { MulticajaRuntime.Stop(); }
                            }
                            finally { if (owned) instanceLock.ReleaseMutex(); }
                        }
                    }
                    finally { if (ownsUpdateLock) update.ReleaseMutex(); }
                }
            }
            catch (Exception ex) { MostrarError(ex); }
        }

        /// <summary>
        /// Runs the interactive session on the UI thread and returns when a setup step is
        /// cancelled, a terminal window closes, or the login and sale loop ends.
        /// </summary>
        static void Run(string[] args)
        {
            // The culture is set as the default for new threads and also on the current thread, so
            // number and date formatting, including Money, follows es-MX everywhere.
            var culture = new CultureInfo("es-MX");
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Both handlers route to MostrarError; the AppDomain event can carry a non-Exception
            // object, which the as-cast turns into null and MostrarError ignores.
            Application.ThreadException += (s, e) => MostrarError(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => MostrarError(e.ExceptionObject as Exception);
            // A saved connection with Server false marks this machine as a terminal of another
            // server, so the local database is skipped and only the networked sale window runs.
            var terminalConnection = LocalState.Read<Connection>("connection.json");
            if (terminalConnection != null && !terminalConnection.Server)
            {
                RunTerminal(terminalConnection);
                return;
            }
            bool primerInicio = false;
            bool wizardSignedIn = false;
            bool FreshInstall = false, AddBranch = false;
            try
            {
                // The install choice appears only when no database file exists and '--demo' is
                // absent; a demo start goes straight to creating services and seeding.
                if (!System.IO.File.Exists(AppPaths.DatabasePath) &&
                    (args == null || Array.IndexOf(args, "--demo") < 0))
                {
                    using (var initial = new InstallationChoiceForm())
                    {
                        if (initial.ShowDialog() != DialogResult.OK)
                            return; // avoid creating schema or a sales database on cancellation
                        // Connect: services are created only to drive the pairing form, and the
                        // terminal starts only if that form left a non-server connection.json;
                        // either way the method returns afterwards.
                        if (initial.Connect)
                        {
                            Services = AppServices.Crear(new ThermalTicketPrinter());
                            using (var multicaja = new MulticajaForm(Services, false))
                                multicaja.ShowDialog();
                            var connection = LocalState.Read<Connection>("connection.json");
                            if (connection != null && !connection.Server)
                                RunTerminal(connection, true);
                            return;
                        }
                        // Recover restores into the data directory before services are created;
                        // cancelling the cloud form aborts startup.
                        if (initial.Recover)
                        {
                            using (var cloud = new CloudBackupForm(null, AppPaths.DataDirectory))
                                if (cloud.ShowDialog() != DialogResult.OK) return;
                        }
                        // FreshInstall suppresses the later terminal-or-local question, since the
                        // choice form already covered it; AddBranch is carried into the first-run
                        // wizard.
                        AddBranch = initial.AddBranch;
                        FreshInstall = true;
                    }
                }
                // The catch below reports any failure in this block as a database start problem,
                // so exceptions from the choice forms above are shown the same way.
                Services = AppServices.Crear(new ThermalTicketPrinter());
                // The link listener starts only once services exist, already holding the
                // command-line link.
                AccessLinkChannel.Set(initialLink);
                AccessLinkChannel.Start();
                UiTheme.Aplicar(Services.Config.Get("ui.tema", "azul"));
                // On every '--demo' start, an admin user is ensured and sample data is seeded.
                if (args != null && Array.IndexOf(args, "--demo") >= 0)
                {
                    Services.Auth.AsegurarUsuarioAdmin();
                    DemoSeeder.Sembrar(Services);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo iniciar la base de datos.\n\n" + ex.Message
                    + "\n\nRuta de datos:\n" + AppPaths.DataDirectory
                    + "\n\nSus ventas y productos no se eliminaron. Cierre el sistema e instale la versión más reciente para reparar los permisos de esa carpeta.",
                    "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // A non-empty automatic-backup error is only a warning and startup continues.
            if (!string.IsNullOrWhiteSpace(Services.ErrorRespaldoAutomatico))
                MessageBox.Show(Services.ErrorRespaldoAutomatico + "\n\nPuede crear un respaldo manual desde el menú Respaldo.",
                    "RenveRen - Respaldo", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            var firstRun = new FirstRunService(Services.Factory);
            primerInicio = firstRun.Pendiente;
            if (primerInicio)
            {
                // The branch intent is stored in config, and the next line merges the stored value
                // back in, so it also survives a first run that ends before the wizard completes.
                if (AddBranch) Services.Config.Guardar("inicio.intencion.sucursal", "new-branch");
                AddBranch = AddBranch || Services.Config.Get("inicio.intencion.sucursal", "") == "new-branch";
                // When first run is pending but the choice form was not shown because a database
                // already existed, the terminal-or-local question is asked here instead.
                if (!FreshInstall)
                {
                    var question = MessageBox.Show(
                        "¿Esta computadora será una caja conectada al servidor de tu tienda?\n\n"
                        + "Sí: buscar servidor y vincular esta caja.\n"
                        + "No: configurar una tienda local o el equipo principal.",
                        "Bienvenido a RenveRen", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (question == DialogResult.Cancel) return;
                    if (question == DialogResult.Yes)
                    {
                        using (var multicaja = new MulticajaForm(Services, false))
                            multicaja.ShowDialog();
                        var connection = LocalState.Read<Connection>("connection.json");
                        if (connection != null && !connection.Server)
                            RunTerminal(connection, true);
                        return;
                    }
                }
                // The wizard may sign a user in itself; that is recorded so the first pass of the
                // login loop can skip LoginForm.
                using (var wizard = new AsistenteInicialForm(Services, null, AddBranch))
                {
                    if (wizard.ShowDialog() != DialogResult.OK) return;
                    wizardSignedIn = wizard.AutenticadoEnEstaInstalacion;
                }
                // An automatic backup runs once the wizard has completed with OK.
                Services.EjecutarRespaldoAutomatico();
            }
            // Without an activated or usable license, the session is closed and Run returns.
            if (!VerificarLicencia()) { Services.Session.Cerrar(); return; }
            // Only a saved connection marked Server starts the runtime that serves other
            // terminals; Main's finally stops it.
            if (terminalConnection != null && terminalConnection.Server)
                MulticajaRuntime.Start(Services);

            // Each pass shows login and then the sale window, and cancelling login or closing the
            // sale window without asking to sign out ends the loop. For example, if the wizard
            // signed in, pass 1 skips login. After a sign-out the session is closed, and pass 2
            // shows LoginForm because wizardSignedIn was reset.
            while (true)
            {
                bool skipLogin = wizardSignedIn && Services.Session.Autenticado;
                wizardSignedIn = false; // nunca reutilizar la apertura de configuración al salir
                if (!skipLogin)
                {
                    using (var login = new LoginForm(Services))
                        if (login.ShowDialog() != DialogResult.OK) break;
                }
                using (var ventana = new VentaForm(Services))
                {
                    // primerInicio is true for WhatsNewForm only on the first pass, because it is
                    // cleared right after.
                    WhatsNewForm.ShowOnce(primerInicio);
                    primerInicio = false;
                    Application.Run(ventana);
                    if (!ventana.CerrarSesionSolicitado) break;
                }
                Services.Session.Cerrar();
            }
        }

        /// <summary>
        /// The terminal needs an activated license, with activation offered once. Its Device must
        /// also match this machine's fingerprint in hex without dashes: BitConverter gives 'AB-CD',
        /// which Replace turns into 'ABCD'.
        /// </summary>
        static void RunTerminal(Connection connection, bool firstInstall = false)
        {
            var licencia = new LicenseService();
            if (!licencia.Estado().Activado)
                using (var activation = new ActivacionForm(licencia)) activation.ShowDialog();
            if (!licencia.Estado().Activado) { MessageBox.Show("Cada caja necesita su licencia activada para operar en red."); return; }
            var device = BitConverter.ToString(MachineFingerprint.ObtenerHash()).Replace("-", "");
            if (connection.Device != device)
            {
                MessageBox.Show("Esta vinculación pertenece a otro equipo. Vincula esta computadora con su propia licencia.");
                return;
            }
            WhatsNewForm.ShowOnce(firstInstall);
            Application.Run(new MulticajaVentaForm(connection));
        }

        /// <summary>
        /// Returns true at once when already activated. Otherwise it shows activation and, after
        /// OK, decides by PuedeUsar rather than Activado, so a usable state without activation also
        /// passes.
        /// </summary>
        private static bool VerificarLicencia()
        {
            var licencia = new LicenseService();
            if (licencia.Estado().Activado)
                return true;
            using (var form = new ActivacionForm(licencia))
                if (form.ShowDialog() != DialogResult.OK) return false;
            return licencia.Estado().PuedeUsar;
        }

        /// <summary>
        /// Null is ignored, which covers the non-Exception case from the AppDomain handler; only
        /// the message text is shown, not the stack trace.
        /// </summary>
        static void MostrarError(Exception ex)
        {
            if (ex == null) return;
            MessageBox.Show("Ocurrió un error inesperado:\n\n" + ex.Message, "RenveRen",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
