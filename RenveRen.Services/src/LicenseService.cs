/*
 * Decides whether the app may run on this machine, either through a stored license key or through
 * a 15-day offline trial. A license key must be verified by LicenseManager and its machine hash
 * must match this machine's fingerprint. The trial's start and last-seen dates are kept in three
 * redundant marks: two hidden files and a registry value. Estado is the read path: it tries the
 * saved key first, falls back to the trial count, and returns a LicenseEstado for the UI. Activar
 * validates a key and writes it where Estado will find it, and every trial check rewrites the
 * marks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using RenveRen.Data;
using RenveRen.Licensing;

namespace RenveRen.Services
{
    /// <summary>Estado de licencia/prueba que ve la interfaz.</summary>
    public class LicenseEstado
    {
        /// <summary>Licencia válida y vigente activada.</summary>
        public bool Activado { get; set; }
        /// <summary>Sigue dentro del periodo de prueba.</summary>
        public bool EnPrueba { get; set; }
        /// <summary>Días de prueba que quedan (0 si ya terminó).</summary>
        public int DiasPruebaRestantes { get; set; }
        /// <summary>Vencimiento de la licencia (nula si es perpetua o no hay licencia vigente).</summary>
        public DateTime? Expira { get; set; }
        /// <summary>Machine ID de este equipo.</summary>
        public string MachineCodigo { get; set; }
        /// <summary>Mensaje de situación.</summary>
        public string Mensaje { get; set; }
        /// <summary>True si puede usar la app (licencia o prueba).</summary>
        public bool PuedeUsar
        {
            // A trial only grants use while days remain, so EnPrueba with 0 days left does not
            // make PuedeUsar true.
            get { return Activado || (EnPrueba && DiasPruebaRestantes > 0); }
        }
    }

    /// <summary>Offline: prueba de 15 días + activación por Machine ID.</summary>
    public class LicenseService
    {
        /// <summary>
        /// Serves as both the trial length and the upper clamp on the remaining-days result.
        /// </summary>
        public const int DiasPrueba = 15;
        /// <summary>
        /// Set by DiasPruebaRestantes and read by Estado right after that call, so Estado must
        /// count the trial before it builds the message; it is reset at the start of every count.
        /// </summary>
        string _errorPrueba;

        /// <summary>
        /// Registry key under HKEY_CURRENT_USER, with the value name below, holds the third trial
        /// mark.
        /// </summary>
        private const string RegPath = "Software\\RenveRen";
        private const string RegMarca = "td";
        /// <summary>
        /// Each mark's hash includes this salt, so changing it makes every existing mark fail
        /// validation; with marks present but none valid, the trial counts as used up.
        /// </summary>
        private const string SaltPrueba = "MTPOS-tr1al-2026-9f3a2c7b"; // anti-casual, no secreto

        /// <summary>
        /// Saved license key, stored as the trimmed key text in the data directory.
        /// </summary>
        private string RutaLlave
        {
            get { return Path.Combine(AppPaths.DataDirectory, "licencia.key"); }
        }

        /// <summary>
        /// First trial mark, kept alongside the application data.
        /// </summary>
        private string RutaMarcaA
        {
            get { return Path.Combine(AppPaths.DataDirectory, ".activacion"); }
        }

        /// <summary>
        /// Second trial mark, kept in the per-user local application data folder so it is stored
        /// independently of the data directory.
        /// </summary>
        private string RutaMarcaB
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(appData, "RenveRen", "estado.dat");
            }
        }

        /// <summary>
        /// Exposes this machine's code so the user can request a key for it.
        /// </summary>
        public string MachineCodigo
        {
            get { return MachineFingerprint.ObtenerCodigo(); }
        }

        public LicenseEstado Estado()
        {
            LicenseEstado e = new LicenseEstado();
            e.MachineCodigo = MachineFingerprint.ObtenerCodigo();

            // The key must be non-blank, pass LicenseManager verification and match this machine;
            // any failure falls through to the trial path without an error of its own.
            string llave = LeerLlaveGuardada();
            LicenseData d;
            string err;
            if (!string.IsNullOrWhiteSpace(llave) &&
                LicenseManager.Verificar(llave, out d, out err) && CoincideEquipo(d))
            {
                if (d.EsPerpetua)
                {
                    e.Activado = true;
                    e.Mensaje = "Licencia activada (perpetua).";
                    return e;
                }
                // The comparison is by date only, so a key whose expiry is today still counts as
                // active; a non-perpetual key is expected to carry an expiry value.
                if (d.FechaExpiracion.Value.Date >= DateTime.Today)
                {
                    e.Activado = true;
                    e.Expira = d.FechaExpiracion;
                    e.Mensaje = "Licencia activada. Vence el " + d.FechaExpiracion.Value.ToShortDateString() + ".";
                    return e;
                }
                // An expired key does not return here: the trial is still checked, and this
                // message survives only if the trial has ended and there is no trial storage
                // error.
                e.Mensaje = "La licencia venció el " + d.FechaExpiracion.Value.ToShortDateString() + ".";
            }

            // Runs even when a key exists but failed, and it also rewrites the trial marks as a
            // side effect.
            int dias = DiasPruebaRestantes();
            e.EnPrueba = dias > 0;
            e.DiasPruebaRestantes = dias;
            // The message is chosen in this order: trial days left, then a trial storage error,
            // then the expired-license message, then the generic trial-ended text.
            if (dias > 0)
                e.Mensaje = "Versión de prueba: te quedan " + dias + " día(s).";
            else if (!string.IsNullOrEmpty(_errorPrueba))
                e.Mensaje = _errorPrueba;
            else if (string.IsNullOrEmpty(e.Mensaje))
                e.Mensaje = "El periodo de prueba terminó. Activa el producto para continuar.";
            return e;
        }

        public bool Activar(string llave, out string error)
        {
            error = null;
            LicenseData d;
            // On failure, the error from Verificar is passed back to the caller unchanged.
            if (!LicenseManager.Verificar(llave, out d, out error)) return false;
            if (!CoincideEquipo(d))
            {
                error = "Esta llave es para otro equipo. Pide una llave para el Machine ID de esta computadora.";
                return false;
            }
            // Uses the same date-only rule as Estado, so a key expiring today is accepted.
            if (!d.EsPerpetua && d.FechaExpiracion.Value.Date < DateTime.Today)
            {
                error = "La llave ya venció (" + d.FechaExpiracion.Value.ToShortDateString() + ").";
                return false;
            }
            // Overwrites any previously saved key; the next Estado call reads the key back and
            // trims it again.
            try { File.WriteAllText(RutaLlave, llave.Trim()); }
            catch (Exception ex) { error = "No se pudo guardar la licencia: " + ex.Message; return false; }
            return true;
        }

        /// <summary>
        /// Compares the key's stored machine hash with the current fingerprint byte by byte; a null
        /// hash or a different length means no match.
        /// </summary>
        bool CoincideEquipo(LicenseData d)
        {
            byte[] h = MachineFingerprint.ObtenerHash();
            if (d.MachineHash == null || d.MachineHash.Length != h.Length) return false;
            for (int i = 0; i < h.Length; i++)
                if (d.MachineHash[i] != h[i]) return false;
            return true;
        }

        string LeerLlaveGuardada()
        {
            // A missing or unreadable file yields null, which Estado treats as having no license.
            try { return File.Exists(RutaLlave) ? File.ReadAllText(RutaLlave).Trim() : null; }
            catch { return null; }
        }

        // Redundancia de estado: se toma el MÁXIMO uso y el MÍNIMO inicio entre 3 marcas
        // (archivo oculto en Datos, archivo oculto en AppData y registro). Si falta una, se
        // repara desde las otras. El reloj solo puede ir hacia adelante.
        int DiasPruebaRestantes()
        {
            // Cleared on every count so that a storage error from an earlier call does not linger.
            _errorPrueba = null;
            DateTime hoy = DateTime.Today;
            // Sources are read in a fixed order: data-directory file, app-data file, registry; any
            // source that cannot be read becomes null.
            List<string> marcas = new List<string> { LeerArchivo(RutaMarcaA), LeerArchivo(RutaMarcaB), LeerReg() };
            // Separates a first run, where nothing exists anywhere, from marks that exist but are
            // all invalid.
            bool existeAlguna = marcas.Any(s => !string.IsNullOrWhiteSpace(s));
            List<Marca> validas = marcas.Select(Parsear).Where(m => m.Valido).ToList();

            if (!existeAlguna)
            {
                // On a first run, start and last-seen are both set to today, and the trial begins
                // if at least one of the three writes succeeds.
                if (!EscribirTodas(hoy, hoy))
                {
                    _errorPrueba = "No se pudo iniciar la prueba porque Windows no permitió guardar su estado. Ejecuta el sistema con un usuario que tenga permisos de escritura o activa el producto.";
                    return 0;
                }
                return DiasPrueba;
            }
            if (validas.Count == 0)
                return 0; // manipuladas y sin respaldo: se considera agotada

            // Example: valid marks with start days 1 and 3 and last-seen days 4 and 7 give a start
            // of day 1 and a last-seen of day 7.
            DateTime inicio = validas.Min(m => m.Inicio);
            DateTime uso = validas.Max(m => m.Visto);
            // A clock earlier than the start or the last-seen date is taken as set back: the trial
            // returns 0 and the marks are left unrewritten.
            if (hoy < inicio || hoy < uso)
                return 0;
            if (hoy > uso) uso = hoy;
            // Writes the merged values to all three places, which repairs any mark that was
            // missing or invalid.
            if (!EscribirTodas(inicio, uso))
            {
                _errorPrueba = "No se pudo actualizar el estado de la prueba. Revisa los permisos de Windows o activa el producto.";
                return 0;
            }

            // Example: start on day 1 and today day 6 gives 15 - 5 = 10 days left; today day 20
            // gives -4, which is clamped to 0.
            int restantes = DiasPrueba - (hoy - inicio).Days;
            if (restantes < 0) restantes = 0;
            if (restantes > DiasPrueba) restantes = DiasPrueba;
            return restantes;
        }

        /// <summary>
        /// Produces "yyyyMMdd|yyyyMMdd|hash" with invariant culture, so the text does not depend on
        /// the machine's locale.
        /// </summary>
        string Serializar(DateTime inicio, DateTime visto)
        {
            string cuerpo = inicio.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "|"
                          + visto.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            return cuerpo + "|" + Hash(cuerpo);
        }

        /// <summary>
        /// Any failure returns the default Marca with Valido false; the hash is checked before the
        /// dates are parsed.
        /// </summary>
        Marca Parsear(string s)
        {
            Marca m = default(Marca);
            if (string.IsNullOrWhiteSpace(s)) return m;
            string[] p = s.Trim().Split('|');
            if (p.Length != 3) return m;
            // Recomputes the hash over the first two fields and compares it with the third,
            // ignoring case.
            if (!string.Equals(Hash(p[0] + "|" + p[1]), p[2], StringComparison.OrdinalIgnoreCase)) return m;
            DateTime ini, vis;
            if (!DateTime.TryParseExact(p[0], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out ini)) return m;
            if (!DateTime.TryParseExact(p[1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out vis)) return m;
            m.Inicio = ini; m.Visto = vis; m.Valido = true;
            return m;
        }

        /// <summary>
        /// Hashes the body plus "|" plus the salt with SHA-256 and keeps the first 8 bytes as 16
        /// lowercase hex characters.
        /// </summary>
        static string Hash(string cuerpo)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(cuerpo + "|" + SaltPrueba));
                StringBuilder sb = new StringBuilder(16);
                for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Parsed trial mark; the default value has Valido false, which is how Parsear reports
        /// rejection.
        /// </summary>
        struct Marca
        {
            public DateTime Inicio;
            public DateTime Visto;
            public bool Valido;
        }

        /// <summary>
        /// All three writes are attempted whatever the outcome of the others; the call succeeds if
        /// any one of them succeeds.
        /// </summary>
        bool EscribirTodas(DateTime inicio, DateTime visto)
        {
            string valor = Serializar(inicio, visto);
            bool ok1 = EscribirArchivo(RutaMarcaA, valor);
            bool ok2 = EscribirArchivo(RutaMarcaB, valor);
            bool ok3 = EscribirReg(valor);
            return ok1 || ok2 || ok3;
        }

        string LeerArchivo(string ruta)
        {
            try
            {
                return File.Exists(ruta) ? File.ReadAllText(ruta).Trim() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Creates the folder if needed and clears the hidden attribute before overwriting, then
        /// hides the file again; any exception returns false.
        /// </summary>
        bool EscribirArchivo(string ruta, string contenido)
        {
            try
            {
                string dir = Path.GetDirectoryName(ruta);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                if (File.Exists(ruta))
                    File.SetAttributes(ruta, FileAttributes.Normal);
                File.WriteAllText(ruta, contenido);
                File.SetAttributes(ruta, FileAttributes.Hidden);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A missing key or value returns null; the stored value is returned through ToString.
        /// </summary>
        string LeerReg()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    object v = k == null ? null : k.GetValue(RegMarca);
                    return v == null ? null : v.ToString();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it, and any exception counts as a failed write.
        /// </summary>
        bool EscribirReg(string contenido)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    if (k == null) return false;
                    k.SetValue(RegMarca, contenido);
                    return true;
                }
            }
            catch { return false; }
        }

    }
}
