using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RenveRen.UI
{
    /// <summary>
    /// Guarda credenciales fiscales fuera de la configuración ordinaria de la base de datos.
    /// La protección usa DPAPI para el usuario actual de Windows; los archivos quedan en el
    /// almacenamiento local y separados por ambiente.
    /// </summary>
    internal static class FiscalCredentialStore
    {
        /// <summary>
        /// This entropy must stay the same. Files protected with any other value fail to unprotect
        /// and read as missing.
        /// </summary>
        private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("RenveRen.Fiscal.Credential.v1");

        private static string Directorio => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenveRen", "seguridad");
        private static string Ruta(string ambiente)
        {
            // Any value other than "produccion" (case-insensitive), including null, maps to the
            // test file.
            var archivo = string.Equals(ambiente, "produccion", StringComparison.OrdinalIgnoreCase) ? "facturama-produccion.bin" : "facturama-pruebas.bin";
            return Path.Combine(Directorio, archivo);
        }

        /// <summary>Indica si existe una contraseña protegida para el ambiente y usuario indicados.</summary>
        public static bool Existe(string ambiente, string usuario) => TryLeer(ambiente, usuario, out _);

        /// <summary>Lee la contraseña validando que pertenezca al usuario indicado.</summary>
        public static bool TryLeer(string ambiente, string usuario, out string password)
        {
            password = null;
            try
            {
                var ruta = Ruta(ambiente);
                if (!File.Exists(ruta)) return false;
                var cifrado = File.ReadAllBytes(ruta);
                // With CurrentUser scope, another Windows account cannot decrypt the file. The
                // CryptographicException becomes false.
                var plano = Encoding.UTF8.GetString(ProtectedData.Unprotect(cifrado, Entropia, DataProtectionScope.CurrentUser));
                var partes = plano.Split(new[] { '\n' }, 3);
                if (partes.Length != 3 || partes[0] != "v1") return false;
                var guardado = Encoding.UTF8.GetString(Convert.FromBase64String(partes[1]));
                // Exact match against the trimmed user. If the configured user changes, the
                // credential reads as absent until it is saved again.
                if (!string.Equals(guardado, (usuario ?? "").Trim(), StringComparison.Ordinal)) return false;
                password = Encoding.UTF8.GetString(Convert.FromBase64String(partes[2]));
                // An empty password counts as absent.
                return password.Length > 0;
            }
            catch (CryptographicException) { return false; }
            catch (FormatException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Guarda o reemplaza atómicamente la credencial de un ambiente. No registra la contraseña
        /// en logs ni en mensajes de error.
        /// </summary>
        public static void Guardar(string ambiente, string usuario, string password)
        {
            usuario = (usuario ?? "").Trim();
            if (usuario.Length == 0) throw new ArgumentException("El usuario del proveedor es obligatorio.");
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("La contraseña del proveedor es obligatoria.");
            Directory.CreateDirectory(Directorio);

            // Layout is "v1", base64 user, base64 password, joined by '\n'. Base64 never contains
            // '\n', so the three-part split is unambiguous.
            var plano = "v1\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(usuario)) +
                        "\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
            var cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(plano), Entropia, DataProtectionScope.CurrentUser);
            var ruta = Ruta(ambiente);
            var temporal = ruta + ".tmp";
            // Writing to ".tmp" first keeps the previous file intact if the write fails. A
            // leftover ".tmp" is simply overwritten.
            File.WriteAllBytes(temporal, cifrado);
            if (File.Exists(ruta)) File.Replace(temporal, ruta, null);
            else File.Move(temporal, ruta);
        }
    }
}
