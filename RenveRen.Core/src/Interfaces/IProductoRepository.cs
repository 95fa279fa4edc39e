/*
 * Contract for product storage: lookups by id, barcode, clave and search term, plus full listing,
 * low-stock listing and writes.
 */
using System.Collections.Generic;
using RenveRen.Core.Models;

namespace RenveRen.Core.Interfaces
{
    public interface IProductoRepository
    {
        Producto ObtenerPorId(int id);
        Producto ObtenerPorCodigo(string codigoBarras);
        Producto ObtenerPorCodigoIncluyendoInactivos(string codigoBarras);
        Producto ObtenerPorClave(string clave);
        List<Producto> Buscar(string termino, int limite);
        List<Producto> Listar(bool soloActivos);
        List<Producto> ListarBajoStock();
        /// <summary>
        /// idExcluir lets an edit check a barcode for duplicates without matching the product being
        /// edited.
        /// </summary>
        bool ExisteCodigo(string codigoBarras, int idExcluir);
        int Crear(Producto producto);
        void Actualizar(Producto producto);
        /// <summary>
        /// Unlike Actualizar, this variant takes a user id, a reason and a reference alongside the
        /// product.
        /// </summary>
        void ActualizarIncluyendoExistencia(Producto producto, int? usuarioId, string motivo, string referencia);
        void Eliminar(int id);
    }
}
