using System;
using System.Collections.Generic;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;
using RenveRen.Services.Security;

namespace RenveRen.Services
{
    /// <summary>Autenticación: login por usuario/contraseña y autorizaciones por PIN.</summary>
    public class AuthService
    {
        private const int MaxIntentos = 5;
        private static readonly TimeSpan DuracionBloqueo = TimeSpan.FromMinutes(5);

        private readonly IUsuarioRepository _usuarios;
        /// <summary>
        /// PIN failure count and lock live in this instance and are shared by all users, unlike the
        /// per-account login lock kept in the repository.
        /// </summary>
        private int _intentosPinFallidos;
        private DateTime? _pinBloqueadoHasta;

        public AuthService(IUsuarioRepository usuarios)
        {
            _usuarios = usuarios;
        }

        public Usuario Login(string nombreUsuario, string password) => Login(nombreUsuario, password, out _);

        /// <summary>
        /// Valida las credenciales con bloqueo temporal por intentos fallidos. Devuelve el usuario o null;
        /// en caso de null, <paramref name="error"/> indica el motivo (genérico por seguridad).
        /// </summary>
        public Usuario Login(string nombreUsuario, string password, out string error)
        {
            // Unknown users and wrong passwords share this message, so neither reveals whether the
            // account exists.
            error = "Usuario o contraseña incorrectos.";
            if (string.IsNullOrWhiteSpace(nombreUsuario))
                return null;

            var u = _usuarios.ObtenerPorNombreUsuario(nombreUsuario.Trim());
            if (u == null)
                return null;

            if (!u.Activo)
            {
                error = "Esta cuenta está desactivada. Solicita ayuda al administrador del negocio.";
                return null;
            }

            var ahora = DateTime.Now;
            // Checked before the password, so even the correct password is refused while the lock
            // lasts.
            if (u.BloqueadoHasta.HasValue && u.BloqueadoHasta.Value > ahora)
            {
                error = MensajeBloqueo(u.BloqueadoHasta.Value, ahora);
                return null;
            }

            if (!PasswordHasher.Verificar(password, u.PasswordHash, u.Salt))
            {
                // A lock date that has already passed restarts the count at 1; otherwise the fifth
                // consecutive failure locks the account for five minutes.
                var intentos = u.BloqueadoHasta.HasValue ? 1 : u.IntentosFallidos + 1;
                DateTime? bloqueo = intentos >= MaxIntentos ? (DateTime?)ahora.Add(DuracionBloqueo) : null;
                _usuarios.RegistrarIntentoLogin(u.Id, intentos, bloqueo);
                if (bloqueo.HasValue)
                    error = MensajeBloqueo(bloqueo.Value, ahora);
                return null;
            }

            _usuarios.LimpiarIntentosLogin(u.Id);
            // Only signing in as admin with the initial password flags a password change; the flag
            // is recomputed on each login.
            u.RequiereCambioPassword = string.Equals(u.NombreUsuario, "admin", StringComparison.OrdinalIgnoreCase)
                                       && string.Equals(password, "admin123", StringComparison.Ordinal);
            error = null;
            return u;
        }

        private static string MensajeBloqueo(DateTime hasta, DateTime ahora)
        {
            // Rounded up with a floor of 1: 4.2 seconds left shows as 5, and a lock about to
            // expire never shows 0.
            var segundos = Math.Max(1, (int)Math.Ceiling((hasta - ahora).TotalSeconds));
            return "Acceso bloqueado temporalmente por varios intentos fallidos. " +
                   "Intenta de nuevo en " + segundos + " segundos. La contraseña no se ha cambiado.";
        }

        public HashSet<string> ObtenerPermisos(int usuarioId) => _usuarios.ObtenerPermisos(usuarioId);

        /// <summary>Crea el usuario administrador inicial si no existe ningún usuario (primer arranque).</summary>
        /// <returns>El usuario administrador creado, o null si ya existían usuarios.</returns>
        public Usuario AsegurarUsuarioAdmin()
        {
            var todos = _usuarios.Listar(incluirInactivos: true);
            // The admin is created only when no user exists at all; otherwise this just clears an
            // admin PIN equal to 1234, which ValidarPinNuevo also refuses.
            if (todos.Count > 0)
            {
                // Un PIN público 1234 en la cuenta admin deja de ser válido:
                // se limpia para que el administrador lo reasigne.
                foreach (var legado in todos)
                {
                    if (string.Equals(legado.NombreUsuario, "admin", StringComparison.OrdinalIgnoreCase)
                        && PasswordHasher.VerificarAutocontenido("1234", legado.PinHash))
                    {
                        _usuarios.CambiarPin(legado.Id, null);
                    }
                }
                return null;
            }

            PasswordHasher.CrearHash("admin123", out string hash, out string salt);
            var admin = new Usuario
            {
                Nombre = "Administrador",
                NombreUsuario = "admin",
                PasswordHash = hash,
                Salt = salt,
                PinHash = null,
                RolId = 1, // administrador
                Activo = true,
                FechaCreacion = DateTime.Now
            };
            admin.Id = _usuarios.Crear(admin);
            return admin;
        }

        public void CambiarPassword(int usuarioId, string nuevaPassword)
        {
            ValidarPasswordNueva(nuevaPassword);
            PasswordHasher.CrearHash(nuevaPassword, out string hash, out string salt);
            _usuarios.CambiarPassword(usuarioId, hash, salt);
        }

        /// <summary>Valida una contraseña operativa sin registrar su valor.</summary>
        public static void ValidarPasswordNueva(string password)
        {
            if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
                throw new ArgumentException("La contraseña debe tener al menos 8 caracteres.");
            // Compared ignoring case, so ADMIN123 is refused too.
            if (string.Equals(password, "admin123", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Elija una contraseña diferente a la contraseña inicial.");
        }

        /// <summary>PIN numérico de 4-8 dígitos. Un PIN vacío elimina la credencial de autorización rápida.</summary>
        public void EstablecerPin(int usuarioId, string pin)
        {
            ValidarPinNuevo(pin);
            var valor = string.IsNullOrEmpty(pin) ? null : PasswordHasher.CrearHashAutocontenido(pin);
            _usuarios.CambiarPin(usuarioId, valor);
        }

        /// <summary>Valida un PIN antes de aceptarlo; vacío elimina la credencial.</summary>
        public static void ValidarPinNuevo(string pin)
        {
            // Null or empty passes, and EstablecerPin then stores no PIN hash, removing it.
            if (string.IsNullOrEmpty(pin)) return;
            if (pin.Length < 4 || pin.Length > 8)
                throw new ArgumentException("El PIN debe tener entre 4 y 8 dígitos.");
            // char.IsDigit accepts any Unicode decimal digit, not only 0-9.
            foreach (var c in pin)
                if (!char.IsDigit(c))
                    throw new ArgumentException("El PIN solamente puede contener dígitos.");
            if (pin == "1234")
                throw new ArgumentException("El PIN público 1234 no está permitido.");
        }

        public bool VerificarPin(Usuario usuario, string pin) =>
            usuario != null && PasswordHasher.VerificarAutocontenido(pin, usuario.PinHash);

        /// <summary>
        /// ¿Hay algún usuario activo con PIN y con el permiso indicado que pueda autorizar esta acción?
        /// </summary>
        public bool HayAutorizadorPorPin(string permisoClave)
        {
            // Inactive users are skipped, and permissions are read per user on each call.
            foreach (var u in _usuarios.Listar(incluirInactivos: false))
                if (u.TienePin && _usuarios.ObtenerPermisos(u.Id).Contains(permisoClave))
                    return true;
            return false;
        }

        /// <summary>
        /// Autoriza una acción con el PIN de CUALQUIER supervisor con permiso: el dueño del
        /// negocio trabaja como cajero y no debe hacer logout para autorizar sus propios descuentos
        /// o cancelaciones. Devuelve al usuario autorizador o null si el PIN no corresponde a nadie
        /// con ese permiso. Tras varios intentos fallidos se bloquea brevemente.
        /// </summary>
        public Usuario AutorizarPorPin(string pin, string permisoClave)
        {
            if (string.IsNullOrWhiteSpace(pin)) return null;

            // While locked every PIN is refused, matching or not, and failures are not counted.
            if (_pinBloqueadoHasta.HasValue && _pinBloqueadoHasta.Value > DateTime.Now)
                return null;

            foreach (var u in _usuarios.Listar(incluirInactivos: false))
            {
                // The first active user in list order whose PIN matches and who holds the
                // permission wins; a match without the permission keeps scanning.
                if (!u.TienePin) continue;
                if (!PasswordHasher.VerificarAutocontenido(pin, u.PinHash)) continue;
                if (!_usuarios.ObtenerPermisos(u.Id).Contains(permisoClave)) continue;

                _intentosPinFallidos = 0;
                _pinBloqueadoHasta = null;
                return u;
            }

            _intentosPinFallidos++;
            // Five failures in a row block all PIN authorizations for one minute, and the counter
            // restarts at 0.
            if (_intentosPinFallidos >= 5)
            {
                _intentosPinFallidos = 0;
                _pinBloqueadoHasta = DateTime.Now.AddMinutes(1);
            }
            return null;
        }
    }
}
