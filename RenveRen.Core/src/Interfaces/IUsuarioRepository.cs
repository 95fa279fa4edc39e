/*
 * Contract for users, credentials, login attempts and permissions. Permissions come as string sets
 * per user or per role. Per-user overrides are keyed by permission id.
 */
using System;
using System.Collections.Generic;
using RenveRen.Core.Models;

namespace RenveRen.Core.Interfaces
{
    public interface IUsuarioRepository
    {
        Usuario ObtenerPorId(int id);
        Usuario ObtenerPorNombreUsuario(string nombreUsuario);
        List<Usuario> Listar(bool incluirInactivos);
        int Crear(Usuario usuario, int? actorUsuarioId = null);
        void Actualizar(Usuario usuario);
        /// <summary>
        /// Passwords are stored as a hash plus a salt, while CambiarPin takes only a hash and an
        /// optional acting user id.
        /// </summary>
        void CambiarPassword(int usuarioId, string passwordHash, string salt);
        void CambiarPin(int usuarioId, string pinHash, int? actorUsuarioId = null);
        List<PinCambio> ListarCambiosPin(int usuarioId);
        void CambiarActivo(int usuarioId, bool activo);
        /// <summary>
        /// The caller supplies the failed-attempt count and an optional lockout time;
        /// LimpiarIntentosLogin clears them.
        /// </summary>
        void RegistrarIntentoLogin(int usuarioId, int intentosFallidos, DateTime? bloqueadoHasta);
        void LimpiarIntentosLogin(int usuarioId);

        HashSet<string> ObtenerPermisos(int usuarioId);
        List<Rol> ListarRoles();
        List<Permiso> ListarPermisos();
        HashSet<string> ObtenerPermisosDeRol(int rolId);
        Dictionary<int, bool> ObtenerOverrides(int usuarioId);
        /// <summary>
        /// permitido is nullable, which gives a third value besides allowing and denying.
        /// </summary>
        void EstablecerOverride(int usuarioId, int permisoId, bool? permitido);
    }
}
