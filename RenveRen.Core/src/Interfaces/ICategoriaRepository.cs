/*
 * Contract for category storage: create, update and delete by id, listing with an active-only
 * flag, and a name lookup that also searches inactive categories.
 */
using System.Collections.Generic;
using RenveRen.Core.Models;

namespace RenveRen.Core.Interfaces
{
    public interface ICategoriaRepository
    {
        List<Categoria> Listar(bool soloActivas);
        Categoria ObtenerPorId(int id);
        Categoria ObtenerPorNombreIncluyendoInactivas(string nombre);
        int Crear(Categoria categoria);
        void Actualizar(Categoria categoria);
        void Eliminar(int id);
    }
}
