/*
 * Records audit entries through the injected repository and reads them back. Registrar stamps each
 * entry with local time, and Listar passes its limit, 200 by default, straight to the repository.
 */
using System;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Services
{
    public class AuditoriaService
    {
        private readonly IAuditoriaRepository _repo;

        public AuditoriaService(IAuditoriaRepository repo)
        {
            _repo = repo;
        }

        public void Registrar(int? usuarioId, string accion, string entidad = null, string entidadId = null, string detalle = null)
        {
            // Any exception from the repository is swallowed, so a failed write leaves no entry
            // and the caller carries on.
            try
            {
                _repo.Registrar(new Auditoria
                {
                    UsuarioId = usuarioId,
                    Accion = accion,
                    Entidad = entidad,
                    EntidadId = entidadId,
                    Detalle = detalle,
                    Fecha = DateTime.Now
                });
            }
            catch
            {
                // La auditoría nunca debe romper la operación principal.
            }
        }

        public System.Collections.Generic.List<Auditoria> Listar(int limite = 200) => _repo.Listar(limite);
    }
}
