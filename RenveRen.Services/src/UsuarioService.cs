/*
 * Manages user accounts on top of IUsuarioRepository, mostly by passing calls straight through.
 * Creating and updating run the shared Validar checks and trim names before storing. Password and
 * PIN changes check policy through AuthService and hash the values before they reach the
 * repository.
 */
using System;
using System.Collections.Generic;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;
using RenveRen.Services.Security;

namespace RenveRen.Services
{
    public class UsuarioService
    {
        private readonly IUsuarioRepository _usuarios;

        public UsuarioService(IUsuarioRepository usuarios)
        {
            _usuarios = usuarios;
        }

        public List<Usuario> Listar(bool incluirInactivos = true) => _usuarios.Listar(incluirInactivos);
        public List<Rol> ListarRoles() => _usuarios.ListarRoles();
        public Usuario ObtenerPorId(int id) => _usuarios.ObtenerPorId(id);

        /// <summary>
        /// Steps run in a fixed order: field checks, password policy, a duplicate check on the
        /// trimmed name, hashing, then PIN policy. The account is forced active with a local-time
        /// creation date, and the repository's return value is passed back.
        /// </summary>
        public int Crear(Usuario usuario, string password, string pin, int? actorUsuarioId = null)
        {
            Validar(usuario);
            AuthService.ValidarPasswordNueva(password);
            if (_usuarios.ObtenerPorNombreUsuario(usuario.NombreUsuario.Trim()) != null)
                throw new ArgumentException("Ya existe un usuario con ese nombre de usuario.");

            string hash, salt;
            // The password gets a hash plus a separate salt, while the PIN below is stored as a
            // single value in PinHash.
            RenveRen.Services.Security.PasswordHasher.CrearHash(password, out hash, out salt);
            usuario.NombreUsuario = usuario.NombreUsuario.Trim();
            usuario.Nombre = usuario.Nombre.Trim();
            usuario.PasswordHash = hash;
            usuario.Salt = salt;
            AuthService.ValidarPinNuevo(pin);
            // A null or empty PIN that passes ValidarPinNuevo is stored as a null hash.
            usuario.PinHash = string.IsNullOrEmpty(pin) ? null : RenveRen.Services.Security.PasswordHasher.CrearHashAutocontenido(pin);
            usuario.Activo = true;
            usuario.FechaCreacion = DateTime.Now;
            return _usuarios.Crear(usuario, actorUsuarioId);
        }

        /// <summary>
        /// Only the Validar checks and trimming apply here; name uniqueness is not checked and
        /// credentials are left untouched.
        /// </summary>
        public void Actualizar(Usuario usuario)
        {
            Validar(usuario);
            usuario.NombreUsuario = usuario.NombreUsuario.Trim();
            usuario.Nombre = usuario.Nombre.Trim();
            _usuarios.Actualizar(usuario);
        }

        public void CambiarPassword(int usuarioId, string nuevaPassword)
        {
            AuthService.ValidarPasswordNueva(nuevaPassword);
            string hash, salt;
            RenveRen.Services.Security.PasswordHasher.CrearHash(nuevaPassword, out hash, out salt);
            _usuarios.CambiarPassword(usuarioId, hash, salt);
        }

        public void EstablecerPin(int usuarioId, string pin, int? actorUsuarioId = null)
        {
            AuthService.ValidarPinNuevo(pin);
            // As in Crear, an empty PIN becomes a null hash before the repository records the
            // change with the actor.
            string pinHash = string.IsNullOrEmpty(pin) ? null : RenveRen.Services.Security.PasswordHasher.CrearHashAutocontenido(pin);
            _usuarios.CambiarPin(usuarioId, pinHash, actorUsuarioId);
        }

        public List<PinCambio> ListarCambiosPin(int usuarioId)
        {
            return _usuarios.ListarCambiosPin(usuarioId);
        }

        public void CambiarActivo(int usuarioId, bool activo) => _usuarios.CambiarActivo(usuarioId, activo);

        public List<Permiso> ListarPermisos() => _usuarios.ListarPermisos();
        public HashSet<string> PermisosDeRol(int rolId) => _usuarios.ObtenerPermisosDeRol(rolId);
        public Dictionary<int, bool> ObtenerOverrides(int usuarioId) => _usuarios.ObtenerOverrides(usuarioId);

        public HashSet<string> PermisosEfectivos(int usuarioId) { return _usuarios.ObtenerPermisos(usuarioId); }
        public void EstablecerOverride(int usuarioId, int permisoId, bool? permitido) => _usuarios.EstablecerOverride(usuarioId, permisoId, permitido);

        /// <summary>
        /// Checks run in order and stop at the first failure. The reserved-name test sees the name
        /// before trimming.
        /// </summary>
        private static void Validar(Usuario u)
        {
            if (u == null) throw new ArgumentNullException("u");
            if (string.IsNullOrWhiteSpace(u.Nombre)) throw new ArgumentException("El nombre es obligatorio.");
            if (string.IsNullOrWhiteSpace(u.NombreUsuario)) throw new ArgumentException("El nombre de usuario es obligatorio.");
            if (RenveRen.Licensing.PasswordRecoveryManager.EsNombreReservado(u.NombreUsuario)) throw new ArgumentException("Ese nombre de usuario está reservado por el sistema.");
            // RolId must be positive; 0 means no role was chosen.
            if (u.RolId <= 0) throw new ArgumentException("Debe seleccionar un rol.");
        }
    }
}
