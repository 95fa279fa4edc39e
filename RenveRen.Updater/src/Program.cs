/*
 * Installs a verified update of the till application once the running till has exited, then starts
 * the till again. After checking the arguments, it takes a machine-wide update mutex and has
 * UpdateTrust check release.json, the version bump and the installer file. It then writes the
 * ready file and waits up to two minutes for the given process to exit. Before installing, it
 * stops if any RenveRen process is still running or the POS instance mutex is held. The installer
 * runs elevated and silently into the executable's folder, and the file version is checked
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using RenveRen.Updates;

namespace RenveRen.Updater
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Arguments are the till's process id, the path to RenveRen.exe, the update folder
            // and a GUID in "N" form (32 hex digits, no hyphens) that names the ready file.
            if (args.Length != 4) return;
            var exePath = Path.GetFullPath(args[1]);
            var updateDir = Path.GetFullPath(args[2]);
            var ready = Path.Combine(updateDir, "ready-" + args[3]);
            // The GUID check rejects the argument before the ready path built from it is used; the
            // executable name comparison is exact and case-sensitive.
            if (!Guid.TryParseExact(args[3], "N", out _) || Path.GetFileName(exePath) != "RenveRen.exe" || !File.Exists(exePath))
                return;
            var started = false;
            using (var updateLock = new Mutex(false, @"Global\Dalrarel.RenveRen.Update"))
            {
                var ownsUpdateLock = false;
                try
                {
                    // WaitOne(0) does not block, so a second updater fails at once; an abandoned
                    // mutex still grants ownership.
                    try { ownsUpdateLock = updateLock.WaitOne(0); }
                    catch (AbandonedMutexException) { ownsUpdateLock = true; }
                    if (!ownsUpdateLock) throw new IOException("Ya hay otra actualización en curso.");
                    // Version.Parse throws on a missing or malformed FileVersion; the catch below
                    // reports it like any other failure.
                    var current = Version.Parse(FileVersionInfo.GetVersionInfo(exePath).FileVersion);
                    var manifest = UpdateTrust.Verify(File.ReadAllBytes(Path.Combine(updateDir, "release.json")), null);
                    UpdateTrust.RequireUpgrade(manifest, current);
                    var installer = Path.Combine(updateDir, "RenveRen-Setup-" + manifest.Version + ".exe");
                    // The installer is checked before the client is told to exit, so a bad
                    // download never closes the till.
                    UpdateTrust.VerifyFile(manifest, installer);

                    // GetProcessById throws if the process is already gone, which leaves started
                    // false, so the till is not restarted.
                    using (var client = Process.GetProcessById(int.Parse(args[0])))
                    {
                        // 120000 ms is two minutes.
                        File.WriteAllText(ready, "ready");
                        if (!client.WaitForExit(120000)) throw new IOException("El punto de venta sigue abierto. Se canceló la actualización.");
                    }
                    // From here on the till is restarted at the end, even if a later step fails.
                    started = true;
                    // This runs after the client has exited, so any process still named RenveRen
                    // is another window.
                    var operationalWindows = Process.GetProcessesByName("RenveRen");
                    try { if (operationalWindows.Length != 0) throw new IOException("Hay otra ventana de RenveRen abierta. No se instalará mientras esté en uso."); }
                    finally { foreach (var process in operationalWindows) process.Dispose(); }

                    // Taking and at once releasing this mutex only tests that no instance in any
                    // session holds it.
                    using (var instanceLock = new Mutex(false, @"Global\Dalrarel.RenveRen.POS"))
                    {
                        var noOtherInstance = false;
                        try { noOtherInstance = instanceLock.WaitOne(0); }
                        catch (AbandonedMutexException) { noOtherInstance = true; }
                        if (!noOtherInstance) throw new IOException("Otra sesión tiene abierto RenveRen. Ciérrala antes de actualizar.");
                        instanceLock.ReleaseMutex();
                    }
                    // The open read handle allows only other readers, so the file checked again
                    // below cannot be overwritten before the installer starts.
                    using (new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        UpdateTrust.VerifyFile(manifest, installer);
                        // The runas verb needs UseShellExecute to request elevation; /DIR installs
                        // into the current executable's folder.
                        var startInfo = new ProcessStartInfo(installer)
                        {
                            UseShellExecute = true,
                            Verb = "runas",
                            Arguments = "/SP- /SILENT /NORESTART /SUPPRESSMSGBOXES /CLOSEAPPLICATIONS /LOGCLOSEAPPLICATIONS /NORESTARTAPPLICATIONS /DIR=\"" + Path.GetDirectoryName(exePath) + "\" /LOG=\"" + Path.Combine(updateDir, "instalacion.log") + "\""
                        };
                        using (var setup = Process.Start(startInfo))
                        {
                            setup.WaitForExit(); if (setup.ExitCode != 0) throw new IOException("Windows no completó la instalación (código " + setup.ExitCode + ").");
                        }
                    }
                    // A version still below the manifest's means the installer exited 0 without
                    // replacing the executable.
                    if (Version.Parse(FileVersionInfo.GetVersionInfo(exePath).FileVersion) < new Version(manifest.Version))
                        throw new IOException("No se pudo confirmar la nueva versión instalada.");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("No se completó la actualización.\n\n" + ex.Message + "\n\nEl respaldo previo se conserva. Si el sistema no abre, contacta a soporte; no restaures datos antiguos mientras haya ventas nuevas.", "RenveRen — Actualizaciones", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally { if (ownsUpdateLock) updateLock.ReleaseMutex(); }
            }
            if (!started) return;
            try { Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exePath) }); }
            catch (Exception ex) { MessageBox.Show("Abre RenveRen desde su acceso directo.\n" + ex.Message); }
        }
    }
}
