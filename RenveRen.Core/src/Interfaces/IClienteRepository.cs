/*
 * Contract for client storage: listing with an active-only flag, lookup by id, creation returning
 * an int, update and deletion by id.
 */
using System.Collections.Generic;
using RenveRen.Core.Models;

namespace RenveRen.Core.Interfaces
{
    public interface IClienteRepository
    {
        List<Cliente> Listar(bool soloActivos);
        Cliente ObtenerPorId(int id);
        int Crear(Cliente cliente);
        void Actualizar(Cliente cliente);
        void Eliminar(int id);
    }
}
