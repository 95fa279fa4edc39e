using System;
using System.Globalization;
using System.Security.Cryptography;

namespace RenveRen.Services.Security
{
    /// <summary>PBKDF2-HMAC-SHA256 con sal aleatoria de 16 bytes; las verificaciones nunca lanzan.</summary>
    public static class PasswordHasher
    {
        private const int Iteraciones = 20000;
        private const int MaxIteraciones = 200000;
        private const string Prefijo = "pbkdf2-sha256";

        public static void CrearHash(string password, out string hash, out string salt)
        {
            byte[] sal = NuevaSal();
            hash = Convert.ToBase64String(Derivar(password, sal, Iteraciones));
            salt = Convert.ToBase64String(sal);
        }

        public static bool Verificar(string password, string hash, string salt)
        {
            return Comparar(password, hash, salt, Iteraciones);
        }

        /// <summary>"pbkdf2-sha256$&lt;iteraciones&gt;$&lt;sal&gt;$&lt;hash&gt;" (PIN y códigos de emergencia).</summary>
        public static string CrearHashAutocontenido(string valor)
        {
            byte[] sal = NuevaSal();
            return Prefijo + "$" + Iteraciones.ToString(CultureInfo.InvariantCulture) + "$"
                + Convert.ToBase64String(sal) + "$" + Convert.ToBase64String(Derivar(valor, sal, Iteraciones));
        }

        public static bool VerificarAutocontenido(string valor, string almacenado)
        {
            if (string.IsNullOrEmpty(almacenado)) return false;
            string[] p = almacenado.Split('$');
            int iteraciones;
            if (p.Length != 4 || p[0] != Prefijo
                || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out iteraciones)
                || iteraciones < 1000 || iteraciones > MaxIteraciones) return false;
            return Comparar(valor, p[3], p[2], iteraciones);
        }

        private static bool Comparar(string password, string hash, string salt, int iteraciones)
        {
            if (password == null || string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt)) return false;
            try
            {
                byte[] esperado = Convert.FromBase64String(hash), sal = Convert.FromBase64String(salt);
                if (esperado.Length != 32 || sal.Length == 0) return false;
                byte[] real = Derivar(password, sal, iteraciones);
                int diff = 0;
                for (int i = 0; i < 32; i++) diff |= esperado[i] ^ real[i];
                return diff == 0;
            }
            catch { return false; }
        }

        private static byte[] NuevaSal()
        {
            byte[] sal = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(sal);
            return sal;
        }

        private static byte[] Derivar(string password, byte[] sal, int iteraciones)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, sal, iteraciones, HashAlgorithmName.SHA256))
                return kdf.GetBytes(32);
        }
    }
}
