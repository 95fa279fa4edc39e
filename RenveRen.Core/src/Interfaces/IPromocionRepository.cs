/*
 * Contract for promotions: listing, writes by id, and ObtenerVigentePorProducto, which returns a
 * single Promocion for a product id.
 */
using System.Collections.Generic;
using RenveRen.Core.Models;

namespace RenveRen.Core.Interfaces
{
    public interface IPromocionRepository
    {
        List<Promocion> Listar(bool soloActivas);
        Promocion ObtenerVigentePorProducto(int productoId);
        int Crear(Promocion promocion);
        void Actualizar(Promocion promocion);
        void Eliminar(int id);
    }
}
