/*
 * Contract for pending items: save returning an int, list all, fetch by id and delete by id.
 */
using System.Collections.Generic;
using RenveRen.Core.Models;

namespace RenveRen.Core.Interfaces
{
    public interface IPendienteRepository
    {
        int Guardar(Pendiente pendiente);
        List<Pendiente> Listar();
        Pendiente ObtenerPorId(int id);
        void Eliminar(int id);
    }
}
