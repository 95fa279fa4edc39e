/*
 * Changes a product's stock by a signed quantity, records each change as a movement row, and reads
 * back a product's recent movements with the product name. AplicarMovimiento reads the current
 * stock, adds the quantity, writes the new stock and inserts the movement carrying that resulting
 * stock, all inside one transaction, so the product row and its movement log stay in step.
 */
using System;
using System.Collections.Generic;
using Dapper;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Data.Repositories
{
    public class InventarioRepository : RepositoryBase, IInventarioRepository
    {
        public InventarioRepository(IDbConnectionFactory factory) : base(factory) { }

        public decimal AplicarMovimiento(InventarioMovimiento m)
        {
            using (var cn = Open())
            using (var tx = cn.BeginTransaction())
            {
                var actual = cn.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id = @id", new { id = m.ProductoId }, tx);
                // Cantidad is signed, so entries add stock and exits subtract it: a stock of 10
                // with a Cantidad of -3 gives 7. That 7 is both stored on the product and logged
                // as existencia_resultante.
                var resultante = actual + m.Cantidad;

                cn.Execute("UPDATE productos SET existencia = @resultante, fecha_modificacion = @f WHERE id = @id",
                    new { resultante, f = DateTime.Now, id = m.ProductoId }, tx);

                cn.Execute(@"INSERT INTO inventario_movimientos
                            (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                            VALUES (@ProductoId, @Tipo, @Cantidad, @resultante, @Motivo, @Referencia, @UsuarioId, @Fecha)",
                    new { m.ProductoId, m.Tipo, m.Cantidad, resultante, m.Motivo, m.Referencia, m.UsuarioId,
                          Fecha = m.Fecha == default(DateTime) ? DateTime.Now : m.Fecha }, tx);

                // Nothing is kept unless the read, the update and the insert all succeed. The
                // method returns the new stock.
                tx.Commit();
                return resultante;
            }
        }

        public List<InventarioMovimiento> ListarPorProducto(int productoId, int limite)
        {
            using (var cn = Open())
            {
                // Newest movements come first by id, capped at limite rows. The inner join leaves
                // out movements whose product row no longer exists.
                return cn.Query<InventarioMovimiento>(
                    @"SELECT im.id, im.producto_id, im.tipo, im.cantidad, im.existencia_resultante,
                             im.motivo, im.referencia, im.usuario_id, im.fecha, p.nombre AS ProductoNombre
                      FROM inventario_movimientos im
                      JOIN productos p ON p.id = im.producto_id
                      WHERE im.producto_id = @productoId
                      ORDER BY im.id DESC LIMIT @limite",
                    new { productoId, limite }).AsList();
            }
        }
    }
}
