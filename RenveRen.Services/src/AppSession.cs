/*
 * Holds the signed-in user's state in memory. Iniciar sets the user and permission set, and Cerrar
 * clears the user, the permissions and the open cash session. Both increment Revision, so callers
 * can detect a login or logout. Authenticated and open-cash status come from null checks.
 */
using System;
using System.Collections.Generic;
using RenveRen.Core.Models;

namespace RenveRen.Services
{
    /// <summary>Sesión en memoria del usuario actual durante la ejecución.</summary>
    public class AppSession
    {
        public Usuario UsuarioActual { get; private set; }
        public HashSet<string> Permisos { get; private set; } = new HashSet<string>();
        public CajaSesion CajaActual { get; set; }

        public bool Autenticado => UsuarioActual != null;
        public long Revision { get; private set; }

        public bool HayCajaAbierta => CajaActual != null;

        public void Iniciar(Usuario usuario, HashSet<string> permisos)
        {
            Revision++;
            UsuarioActual = usuario;
            // A null permission set becomes an empty one, so TienePermiso returns false instead of
            // failing.
            Permisos = permisos ?? new HashSet<string>();
        }

        public void Cerrar()
        {
            Revision++;
            UsuarioActual = null;
            Permisos = new HashSet<string>();
            CajaActual = null;
        }

        public bool TienePermiso(string clave) => Permisos != null && Permisos.Contains(clave);
    }
}
