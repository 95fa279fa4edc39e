using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace RenveRen.Licensing
{
    /// <summary>
    /// Machine ID del equipo: SHA-256("renveren-pos|" + id del sistema) en Base32, 20 caracteres en
    /// grupos de 5. El hash es SHA-256 del código, así el proveedor lo deriva del código dictado.
    /// </summary>
    public static class MachineFingerprint
    {
        /// <summary>
        /// The code is computed once per process under this lock. Every caller sees the same value.
        /// </summary>
        private static readonly object Sync = new object();
        private static string _codigo;
        private static byte[] _hash;

        public static string ObtenerCodigo()
        {
            Calcular();
            return _codigo;
        }

        public static byte[] ObtenerHash()
        {
            Calcular();
            // A copy is returned, so callers cannot alter the cached hash.
            return (byte[])_hash.Clone();
        }

        private static void Calcular()
        {
            lock (Sync)
            {
                if (_codigo != null) return;
                byte[] h = SignedText.Sha256("renveren-pos|" + IdSistema());
                const string alfabeto = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
                var b32 = new StringBuilder();
                // 20 Base32 characters need 100 bits, taken from the first 13 bytes.
                for (int bit = 0; b32.Length < 20; bit += 5)
                {
                    // Two bytes are joined into 16 bits, shifted right and masked to 5 bits.
                    // Example: bit = 5 uses bytes 0 and 1, shifts by 11 - 5 = 6 and keeps bits
                    // 5–9.
                    int v = ((h[bit / 8] << 8) | h[bit / 8 + 1]) >> (11 - bit % 8) & 31;
                    b32.Append(alfabeto[v]);
                }
                string s = b32.ToString();
                string codigo = s.Substring(0, 5) + "-" + s.Substring(5, 5) + "-" + s.Substring(10, 5) + "-" + s.Substring(15, 5);
                // The hash covers the dashed code, so anyone with the dictated code can recompute
                // it. Changing the format changes every machine's hash.
                _hash = SignedText.Sha256(codigo);
                // _codigo is the computed flag, so it is set only after _hash is ready.
                _codigo = codigo;
            }
        }

        private static string IdSistema()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    // The 64-bit view reads the same MachineGuid from both 32-bit and 64-bit
                    // processes.
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        string guid = k?.GetValue("MachineGuid") as string;
                        if (!string.IsNullOrWhiteSpace(guid)) return guid.Trim();
                    }
                }
                catch { }
            }
            else
            {
                // Tried in order; the first readable, non-empty id wins.
                foreach (string ruta in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    try
                    {
                        string id = File.Exists(ruta) ? File.ReadAllText(ruta).Trim() : null;
                        if (!string.IsNullOrEmpty(id)) return id;
                    }
                    catch { }
                }
            }
            // Falls back to the machine name and never throws, so a code is always produced.
            try { return Environment.MachineName ?? ""; }
            catch { return ""; }
        }
    }
}
