/*
 * Drives application updates in three parts. A throttled background check goes through the shared
 * UpdateClient, and a dialog lets an administrator review and accept the ready version. An install
 * step verifies the downloaded package, stages a copy, backs up data, and launches a separate
 * updater process before exiting. The client, the staging folders and the helper folders all live
 * under one folder in local application data. Install relies on its caller having ruled out other
 * users and server work; Show does this for the sale-window case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Data;
using RenveRen.Updates;
using RenveRen.UI.Forms;

namespace RenveRen.UI
{
    static class UpdateCoordinator
    {
        /// <summary>
        /// Per-user download folder; the staging and helper folders are created inside it with
        /// unique names.
        /// </summary>
        static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenveRen", "actualizaciones");
        public static readonly UpdateClient Client = new UpdateClient(Folder);
        /// <summary>
        /// UTC time of the last check, starting at MinValue, so the first call in a non-portable
        /// build always passes the 6-hour gate.
        /// </summary>
        static DateTime _lastCheck = DateTime.MinValue;

        public static async System.Threading.Tasks.Task BackgroundCheck()
        {
            // Portable builds never check. Otherwise at most one check runs per 6 hours per
            // process, and since the time is stored before awaiting, a failed check also waits out
            // the interval.
            if (AppPaths.EsPortable || DateTime.UtcNow - _lastCheck < TimeSpan.FromHours(6)) return;
            _lastCheck = DateTime.UtcNow;
            // The cached state is loaded before the network check, and both use this assembly's
            // version.
            Client.LoadCached(typeof(UpdateCoordinator).Assembly.GetName().Version);
            await Client.CheckAsync(typeof(UpdateCoordinator).Assembly.GetName().Version);
        }

        public static void Show(Form owner, AppServices services)
        {
            // The dialog receives true only for a user with 'configuracion.editar', in a
            // non-portable build, with an open VentaForm; the same conditions are checked again
            // before Install.
            var administrator = services.Session.TienePermiso("configuracion.editar");
            var saleForm = Application.OpenForms.OfType<VentaForm>().FirstOrDefault();
            DialogResult result;
            using (var form = new ActualizacionesForm(Client, administrator && !AppPaths.EsPortable && saleForm != null))
                result = form.ShowDialog(owner);
            // The sale form is told which ready version was reviewed, or null if none, whatever
            // the dialog result.
            saleForm?.UpdateReviewed(Client.Ready?.Version);
            if (result != DialogResult.OK) return;
            // While this machine is serving other terminals, installing is refused with a message.
            if (MulticajaRuntime.Server != null)
            { MessageBox.Show(owner, "Este equipo está atendiendo otras cajas. Programa el cierre de las cajas antes de actualizar el servidor."); return; }
            if (saleForm == null || !administrator || AppPaths.EsPortable) return;
            // Unpaid tickets block the update, because Install ends by exiting the application.
            if (saleForm.TieneTicketsSinCobrar)
            { MessageBox.Show(owner, "Termina o guarda como pendientes todos los tickets antes de actualizar.", "Actualizaciones"); return; }
            // The backup callback writes through services.Backup into the folder that Install
            // chooses.
            Install(owner, path => services.Backup.CrearRespaldo(path));
        }

        /// <summary>Prepares, verifies and starts the external updater. The caller must already know that
        /// all users are gone and no long-running server activity is using the database.</summary>
        internal static void Install(Form owner, Action<string> createBackup, Action beforeExit = null)
        {
            // Works on the version the client has ready; without one, or if the user answers No,
            // nothing happens.
            string version = Client.Ready?.Version;
            if (version == null) return;
            if (MessageBox.Show(owner, "Versión " + version + ". Se creará un respaldo y se cerrará RenveRen para instalar. Windows puede pedir autorización de administrador.\n\n¿Actualizar ahora?",
                "Actualizaciones", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                // Any other process named RenveRen aborts through the catch below, including one
                // from another Windows account; the Process objects are disposed either way.
                var processes = Process.GetProcessesByName("RenveRen");
                try
                {
                    if (processes.Any(p => p.Id != Process.GetCurrentProcess().Id))
                        throw new IOException("Cierra las otras ventanas de RenveRen, incluidas las de otras cuentas de Windows.");
                }
                finally { foreach (var p in processes) p.Dispose(); }

                // The envelope is checked by UpdateTrust.Verify, its version must equal the one
                // the user confirmed and pass RequireUpgrade against this assembly, and the
                // downloaded installer must match the manifest.
                var envelope = File.ReadAllBytes(Client.EnvelopePath);
                var manifest = UpdateTrust.Verify(envelope);
                if (manifest.Version != version) throw new IOException("Cambió la versión disponible. Vuelve a revisar las mejoras antes de confirmar.");
                UpdateTrust.RequireUpgrade(manifest, typeof(UpdateCoordinator).Assembly.GetName().Version);
                UpdateTrust.VerifyFile(manifest, Client.InstallerPath(manifest));
                // The installer is copied into a fresh staging folder and checked again there,
                // with the envelope placed beside it as release.json for the helper.
                string staging = Path.Combine(Folder, "instalar-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
                string staged = Path.Combine(staging, Path.GetFileName(Client.InstallerPath(manifest)));
                File.Copy(Client.InstallerPath(manifest), staged);
                UpdateTrust.VerifyFile(manifest, staged); // establish the hash relied upon below
                File.WriteAllBytes(Path.Combine(staging, "release.json"), envelope);
                // The folder name is built from local time as yyyyMMdd-HHmmss plus 8 hex digits of
                // a GUID, so two runs in the same second do not collide.
                string backup = Path.Combine(AppPaths.DefaultBackupsDirectory,
                    "antes-actualizacion-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                createBackup(backup);
                // File.Copy here needs the backup folder to exist after createBackup; missing
                // license files and folders are skipped.
                foreach (string file in new[] { "licencia.key", ".activacion" })
                {
                    string source = Path.Combine(AppPaths.DataDirectory, file);
                    if (File.Exists(source)) File.Copy(source, Path.Combine(backup, file));
                }
                foreach (string dir in new[] { "logos", "imagenes", "multicaja" })
                    CopyDirectory(Path.Combine(AppPaths.DataDirectory, dir), Path.Combine(backup, dir));
                File.WriteAllText(Path.Combine(backup, "LEEME.txt"),
                    "Respaldo previo a " + manifest.Version + ". Base consistente, configuración y usuarios incluidos. No restaurar sin revisar si existen ventas posteriores.");
                // The updater and its library are copied out of the application directory into a
                // unique helper folder, so the running helper is not one of the files in that
                // directory.
                string helperFolder = Path.Combine(Folder, "helper-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(helperFolder);
                foreach (string file in new[] { "RenveRen.Updater.exe", "RenveRen.Updates.dll" })
                    File.Copy(Path.Combine(AppPaths.AppDirectory, file), Path.Combine(helperFolder, file));
                // The random token lets the helper signal readiness by creating 'ready-<token>' in
                // staging.
                string handoff = Guid.NewGuid().ToString("N");
                // The helper receives this process id, the quoted executable path, the quoted
                // staging folder, and the token.
                var start = new ProcessStartInfo(Path.Combine(helperFolder, "RenveRen.Updater.exe"))
                { UseShellExecute = false, Arguments = Process.GetCurrentProcess().Id + " \"" + Application.ExecutablePath + "\" \"" + staging + "\" " + handoff };
                var helper = Process.Start(start);
                // Permit the ordinary immediate error report, but do not leave RenveRen closed behind an elevation prompt.
                var wait = Stopwatch.StartNew(); while (!File.Exists(Path.Combine(staging, "ready-" + handoff)) && wait.ElapsedMilliseconds < 8000) System.Threading.Thread.Sleep(50);
                // If the file never appears, the helper is killed if still running and the install
                // fails while RenveRen stays open; otherwise beforeExit runs and the application
                // exits.
                if (!File.Exists(Path.Combine(staging, "ready-" + handoff))) { try { if (!helper.HasExited) helper.Kill(); } catch { } helper.Dispose(); throw new IOException("No se pudo iniciar el instalador. El sistema permanecerá abierto."); }
                helper.Dispose();
                if (beforeExit != null) beforeExit(); Application.Exit();
            }
            catch (Exception ex) { MessageBox.Show(owner, "No se inició la actualización. Puedes seguir trabajando.\n\n" + ex.Message, "Actualizaciones", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// Recursive copy that skips a missing source; File.Copy does not overwrite, so the target
        /// must not already contain the same names, which a freshly named backup folder ensures.
        /// </summary>
        static void CopyDirectory(string from, string to)
        {
            if (!Directory.Exists(from)) return;
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from)) CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
