/*
 * Plain data classes for user accounts, roles, permissions, PIN change records and
 * recoverable-account listings. They carry values only. The one piece of logic is
 * Usuario.TienePin, which is derived from PinHash. CuentaRecuperable keeps its own TienePin as a
 * settable flag.
 */
using System;

namespace RenveRen.Core.Models
{
    public class Usuario
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string NombreUsuario { get; set; }
        public string PasswordHash { get; set; }
        public string Salt { get; set; }
        public string PinHash { get; set; }
        public int RolId { get; set; }
        public string RolNombre { get; set; }
        public bool Activo { get; set; }
        public DateTime FechaCreacion { get; set; }
        public int IntentosFallidos { get; set; }
        public DateTime? BloqueadoHasta { get; set; }
        public DateTime? FechaUltimoPin { get; set; }
        /// <summary>Not stored: set at login when the password must be changed.</summary>
        public bool RequiereCambioPassword { get; set; }

        /// <summary>
        /// True when PinHash holds any text. Both null and "" give false, so clearing the hash to
        /// either value removes the PIN as far as this property reports.
        /// </summary>
        public bool TienePin => !string.IsNullOrEmpty(PinHash);
    }

    public class Rol
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Descripcion { get; set; }
    }

    public class Permiso
    {
        public int Id { get; set; }
        public string Clave { get; set; }
        public string Descripcion { get; set; }
    }

    /// <summary>
    /// One PIN change: "asignado", "quitado", "restablecido" or "registro anterior" (from auditoria).
    /// </summary>
    public class PinCambio
    {
        public int Id { get; set; }
        public int UsuarioId { get; set; }
        public int? ActorUsuarioId { get; set; }
        public string ActorUsuario { get; set; }
        public string Accion { get; set; }
        public DateTime Fecha { get; set; }
        public bool RegistroAnterior { get; set; }
    }

    public class CuentaRecuperable
    {
        public string Nombre { get; set; }
        public string NombreUsuario { get; set; }
        public string RolNombre { get; set; }
        public bool Activo { get; set; }
        /// <summary>
        /// Unlike Usuario.TienePin, this is a plain stored flag, so it must be filled by whoever
        /// builds the object.
        /// </summary>
        public bool TienePin { get; set; }
    }
}
