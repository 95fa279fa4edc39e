using System.Collections.Generic;
using RenveRen.Core.Models;

namespace RenveRen.Core.Interfaces
{
    /// <summary>
    /// Stock changes go through movements rather than direct edits.
    /// </summary>
    public interface IInventarioRepository
    {
        /// <summary>Aplica el movimiento y devuelve la existencia resultante.</summary>
        decimal AplicarMovimiento(InventarioMovimiento movimiento);
        /// <summary>
        /// Returns at most limite movements.
        /// </summary>
        List<InventarioMovimiento> ListarPorProducto(int productoId, int limite);
    }
}
