/*
 * Forwards a full system reset to the maintenance repository; what is reset is decided entirely by
 * the repository implementation.
 */
using RenveRen.Core.Interfaces;

namespace RenveRen.Services
{
    public class MantenimientoService
    {
        private readonly IMantenimientoRepository _repo;

        public MantenimientoService(IMantenimientoRepository repo)
        {
            _repo = repo;
        }

        /// <summary>
        /// Restablece el sistema al punto inicial.
        /// </summary>
        public void RestablecerAlPuntoInicial()
        {
            _repo.RestablecerAlPuntoInicial();
        }
    }
}
