/*
 * Passes pending-item operations straight through to IPendienteRepository without validation;
 * Guardar returns whatever int the repository returns.
 */
using System.Collections.Generic;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;
using RenveRen.Licensing;

namespace RenveRen.Services
{
    public class PendienteService
    {
        private readonly IPendienteRepository _repo;

        public PendienteService(IPendienteRepository repo) { _repo = repo; }

        public int Guardar(Pendiente pendiente) { return _repo.Guardar(pendiente); }

        public List<Pendiente> Listar() { return _repo.Listar(); }

        public Pendiente ObtenerPorId(int id) { return _repo.ObtenerPorId(id); }

        public void Eliminar(int id) { _repo.Eliminar(id); }
    }
}
