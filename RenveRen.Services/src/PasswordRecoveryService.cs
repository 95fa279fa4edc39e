/*
 * Runs offline password recovery in two steps. A request built by PasswordRecoveryManager from a
 * username (or an account-listing marker) and this machine's hash is saved in configuration. An
 * authorization supplied later is checked against that saved request, the machine hash and the
 * current UTC time. Each authorization works once, because its fingerprint is stored as consumed.
 * Listing authorizations and reset authorizations each reject the other kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;
using RenveRen.Licensing;

namespace RenveRen.Services
{
    public class PasswordRecoveryService
    {
        private readonly IUsuarioRepository _usuarios;
        private readonly AuthService _auth;
        private readonly ConfiguracionService _config;

        public PasswordRecoveryService(IUsuarioRepository usuarios, AuthService auth, ConfiguracionService config)
        {
            _usuarios = usuarios;
            _auth = auth;
            _config = config;
        }

        /// <summary>
        /// A null name becomes empty before trimming; reserved names are refused so the listing
        /// marker cannot be requested as a user. A new request replaces any pending one.
        /// </summary>
        public string CrearSolicitud(string nombreUsuario)
        {
            string nombre = (nombreUsuario ?? "").Trim();
            if (PasswordRecoveryManager.EsNombreReservado(nombre))
                throw new ArgumentException("Use la consulta autorizada de cuentas.");
            var u = _usuarios.ObtenerPorNombreUsuario(nombre);
            if (u == null || !u.Activo) throw new ArgumentException("No existe un usuario activo con ese nombre.");
            string solicitud = PasswordRecoveryManager.CrearSolicitud(u.NombreUsuario,
                MachineFingerprint.ObtenerHash(), DateTime.UtcNow);
            _config.Guardar("seguridad.recuperacion.solicitud", solicitud);
            return solicitud;
        }

        public string CrearSolicitudConsultaCuentas()
        {
            // Refuses to create a listing request when the repository returns no users.
            if (_usuarios.Listar(true).Count == 0) throw new InvalidOperationException("No hay cuentas para consultar.");
            // A fixed marker takes the place of a username; CrearSolicitud refuses reserved names.
            string solicitud = PasswordRecoveryManager.CrearSolicitud("~CONSULTA-CUENTAS~",
                MachineFingerprint.ObtenerHash(), DateTime.UtcNow);
            _config.Guardar("seguridad.recuperacion.solicitud", solicitud);
            return solicitud;
        }

        public List<CuentaRecuperable> ConsultarCuentas(string autorizacion)
        {
            string huella;
            var request = VerificarSolicitudActiva(autorizacion, out huella);
            if (!PasswordRecoveryManager.EsConsultaCuentas(request))
                throw new InvalidOperationException("Esta autorización es para cambiar una contraseña, no para consultar cuentas.");
            var cuentas = _usuarios.Listar(true).Select(u => new CuentaRecuperable
            {
                Nombre = u.Nombre,
                NombreUsuario = u.NombreUsuario,
                RolNombre = u.RolNombre,
                Activo = u.Activo,
                TienePin = u.TienePin
            }).ToList();
            // La autorización protege la disponibilidad de los nombres; sus datos son visibles en el PC autorizado.
            _config.Guardar("seguridad.recuperacion.consumida", huella);
            // Clearing the pending request means a new one must be generated before any further
            // authorization can be used.
            _config.Guardar("seguridad.recuperacion.solicitud", "");
            return cuentas;
        }

        public Usuario Restablecer(string autorizacion, string nuevaPassword)
        {
            string huella;
            var request = VerificarSolicitudActiva(autorizacion, out huella);
            if (PasswordRecoveryManager.EsConsultaCuentas(request))
                throw new InvalidOperationException("Esta autorización sólo permite consultar cuentas; no cambia contraseñas.");
            var u = _usuarios.ObtenerPorNombreUsuario(request.Usuario);
            if (u == null || !u.Activo) throw new InvalidOperationException("El usuario ya no existe o está desactivado.");
            // The new password is checked before the authorization is consumed, so a rejected
            // password leaves the authorization usable.
            AuthService.ValidarPasswordNueva(nuevaPassword);

            // No transaccional: primero invalida la autorización; si algo falla después, no se reutiliza.
            _config.Guardar("seguridad.recuperacion.consumida", huella);
            _auth.CambiarPassword(u.Id, nuevaPassword);
            // Clears the user's recorded failed login attempts after the password change.
            _usuarios.LimpiarIntentosLogin(u.Id);
            _config.Guardar("seguridad.recuperacion.solicitud", "");
            return u;
        }

        /// <summary>
        /// Steps run in this order: a saved request must exist, the authorization must verify
        /// against it and this machine, and then its fingerprint is compared with the last consumed
        /// one.
        /// </summary>
        private PasswordRecoveryRequest VerificarSolicitudActiva(string autorizacion, out string huella)
        {
            string solicitud = _config.Get("seguridad.recuperacion.solicitud", "");
            if (string.IsNullOrWhiteSpace(solicitud))
                throw new InvalidOperationException("No hay una solicitud de recuperación activa. Genere una nueva.");
            PasswordRecoveryRequest request;
            string error;
            if (!PasswordRecoveryManager.VerificarAutorizacion(autorizacion, solicitud,
                MachineFingerprint.ObtenerHash(), DateTime.UtcNow, out request, out error))
                throw new InvalidOperationException(error);
            huella = PasswordRecoveryManager.HuellaAutorizacion(autorizacion);
            // Only the most recently consumed fingerprint is kept, compared exactly with an
            // ordinal comparison.
            if (string.Equals(_config.Get("seguridad.recuperacion.consumida", ""), huella, StringComparison.Ordinal))
                throw new InvalidOperationException("Esta autorización ya fue utilizada.");
            return request;
        }
    }
}
