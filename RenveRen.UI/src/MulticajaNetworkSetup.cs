/*
 * Builds a PowerShell script that prepares a chosen network interface for multi-register use, then
 * runs it with elevation. The script switches the interface's connection profile from Public to
 * Private and checks the change. When server is true, it also recreates inbound TCP and UDP allow
 * rules for Wire.Port, limited to the local subnet, that interface and the given executable. Apply
 * encodes the script, waits for powershell.exe to exit and throws on a nonzero exit code.
 */
using System;
using IO = System.IO;
using System.Threading.Tasks;

namespace RenveRen.UI
{
    internal static class MulticajaNetworkSetup
    {
        internal static string Command(int index, bool server, string executable)
        {
            // The index is placed in the script as a number. The executable must be an absolute
            // path because it becomes the rule's -Program.
            if (index <= 0) throw new ArgumentOutOfRangeException(nameof(index));
            if (string.IsNullOrWhiteSpace(executable) || !IO.Path.IsPathRooted(executable))
                throw new ArgumentException("Ruta de aplicación inválida.");
            // PowerShell treats these typographic quotes like a single quote, so each one is
            // doubled as well to keep the path inside one literal.
            var escaped = executable.Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B");
            // With 'Stop', a failing cmdlet raises an error that the catch writes out before
            // exiting 1. @() turns zero or one profile into an array, so Count can require exactly
            // one.
            return "$ErrorActionPreference='Stop'; try { $p=@(Get-NetConnectionProfile -InterfaceIndex " + index + "); if($p.Count -ne 1){throw 'No hay una red identificable en esta conexión'}; " +
                "if($p[0].NetworkCategory -eq 'Public'){Set-NetConnectionProfile -InterfaceIndex " + index + " -NetworkCategory Private}; " +
                "$p=Get-NetConnectionProfile -InterfaceIndex " + index + "; if($p.NetworkCategory -eq 'Public'){throw 'La red sigue siendo pública'}; " +
                (server ? "$adapter=@(Get-NetAdapter | Where-Object ifIndex -eq " + index + "); if($adapter.Count -ne 1){throw 'No se encuentra el adaptador seleccionado'}; $alias=$adapter[0].Name; " +
                    "foreach($protocol in @('TCP','UDP')){ $id='Dalrarel.RenveRen.LAN.'+$protocol+'." + index + "'; $old=Get-NetFirewallRule -Name $id -ErrorAction SilentlyContinue; " +
                    "if($old){$old | Remove-NetFirewallRule}; New-NetFirewallRule -Name $id -DisplayName ('RenveRen · Red local '+$protocol) -Direction Inbound -Action Allow " +
                    "-Enabled True -Protocol $protocol -LocalPort " + RenveRen.App.Multicaja.Wire.Port + " -Profile Private,Domain -RemoteAddress LocalSubnet -InterfaceAlias $alias -Program '" + escaped + "' | Out-Null; " +
                    "$rule=Get-NetFirewallRule -Name $id -PolicyStore ActiveStore; if($rule.Enabled -ne 'True' -or $rule.Action -ne 'Allow'){throw 'No se pudo verificar el permiso de red'} }; " : "") +
                "exit 0 } catch { Write-Error $_; exit 1 }";
        }
        internal static Task Apply(int index, bool server, string executable)
        {
            var command = Command(index, server, executable);
            return Task.Run(() =>
            {
                // EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces,
                // so the script needs no command-line quoting.
                var startInfo = new System.Diagnostics.ProcessStartInfo(IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
                    "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command)))
                { UseShellExecute = true, Verb = "runas", WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
                using (var process = System.Diagnostics.Process.Start(startInfo))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new InvalidOperationException("Windows no pudo completar la preparación. Comprueba que la red siga conectada y que una política de tu empresa no impida modificarla. Puedes volver a intentarlo.");
                }
            });
        }
    }
}
