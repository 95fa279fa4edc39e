/*
 * Validates customer records and trims names before passing them to IClienteRepository; reads and
 * deletes pass straight through.
 */
using System;
using System.Collections.Generic;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Services
{
    public class ClienteService
    {
        private readonly IClienteRepository _repo;

        public ClienteService(IClienteRepository repo)
        {
            _repo = repo;
        }

        public List<Cliente> Listar(bool soloActivos = true) => _repo.Listar(soloActivos);
        public Cliente ObtenerPorId(int id) => _repo.ObtenerPorId(id);

        public int Crear(Cliente c)
        {
            Validar(c);
            c.Nombre = c.Nombre.Trim();
            // New customers are always stored active; Actualizar keeps whatever Activo the caller
            // set.
            c.Activo = true;
            return _repo.Crear(c);
        }

        public void Actualizar(Cliente c)
        {
            Validar(c);
            c.Nombre = c.Nombre.Trim();
            _repo.Actualizar(c);
        }

        public void Eliminar(int id) => _repo.Eliminar(id);

        /// <summary>
        /// Runs before trimming, so a name of only spaces is rejected and "  x  " is stored as "x".
        /// </summary>
        private static void Validar(Cliente c)
        {
            if (c == null) throw new ArgumentNullException(nameof(c));
            if (string.IsNullOrWhiteSpace(c.Nombre))
                throw new ArgumentException("El nombre del cliente es obligatorio.");
        }
    }
}
