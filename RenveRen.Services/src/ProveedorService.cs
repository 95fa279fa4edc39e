/*
 * Rejects a null supplier or a blank name, trims the name and hands the supplier to the
 * repository; creation also marks it active.
 */
using System;
using System.Collections.Generic;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Services
{
    public class ProveedorService
    {
        private readonly IProveedorRepository _repo;
        public ProveedorService(IProveedorRepository repo) { _repo = repo; }

        public List<Proveedor> Listar(bool soloActivos = true) => _repo.Listar(soloActivos);
        public Proveedor ObtenerPorId(int id) => _repo.ObtenerPorId(id);

        public int Crear(Proveedor p)
        {
            // Validation runs before trimming, so a name of only spaces is rejected rather than
            // saved as empty.
            Validar(p);
            p.Nombre = p.Nombre.Trim();
            p.Activo = true;
            return _repo.Crear(p);
        }

        public void Actualizar(Proveedor p)
        {
            Validar(p);
            p.Nombre = p.Nombre.Trim();
            _repo.Actualizar(p);
        }

        public void Eliminar(int id) => _repo.Eliminar(id);

        private static void Validar(Proveedor p)
        {
            if (p == null) throw new ArgumentNullException(nameof(p));
            if (string.IsNullOrWhiteSpace(p.Nombre)) throw new ArgumentException("El nombre del proveedor es obligatorio.");
        }
    }
}
