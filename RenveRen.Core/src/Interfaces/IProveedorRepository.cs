/*
 * Contract for supplier storage: listing with an active-only flag, lookup by id, creation
 * returning an int, update and deletion by id.
 */
using System.Collections.Generic;
using RenveRen.Core.Models;

namespace RenveRen.Core.Interfaces
{
    public interface IProveedorRepository
    {
        List<Proveedor> Listar(bool soloActivos);
        Proveedor ObtenerPorId(int id);
        int Crear(Proveedor proveedor);
        void Actualizar(Proveedor proveedor);
        void Eliminar(int id);
    }
}
