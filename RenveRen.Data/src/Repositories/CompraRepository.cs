/*
 * Records supplier purchases and reads them back. Registrar writes the purchase header, its detail
 * lines, each product's new stock and an inventory movement row, all on one connection inside one
 * transaction, so nothing is committed unless every statement succeeds. ObtenerPorId loads one
 * header with the supplier and user names joined in, then fills its detail lines with a second
 * query. Listar returns headers within a date range, optionally for a single supplier, with the
 * highest id first.
 */
using System;
using System.Collections.Generic;
using Dapper;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Data.Repositories
{
    public class CompraRepository : RepositoryBase, ICompraRepository
    {
        public CompraRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// actualizarCosto decides whether each product's costo is replaced by the line's
        /// CostoUnitario. The method hands back the same Compra instance it received, with Id and
        /// Fecha filled in.
        /// </summary>
        public Compra Registrar(Compra compra, bool actualizarCosto)
        {
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                // One timestamp is taken once so the header, every product update and every
                // movement row carry the same instant.
                var ahora = DateTime.Now;

                // last_insert_rowid() runs in the same batch on the same connection, so it returns
                // the id of the header just inserted. That id is the foreign key for the detail
                // rows and the movement reference.
                const string insertC =
                    "INSERT INTO compras (proveedor_id, fecha, total, usuario_id, nota) " +
                    "VALUES (@ProveedorId, @ahora, @Total, @UsuarioId, @Nota); " +
                    "SELECT last_insert_rowid();";

                var compraId = conn.ExecuteScalar<int>(insertC, new
                {
                    compra.ProveedorId,
                    ahora,
                    compra.Total,
                    compra.UsuarioId,
                    compra.Nota
                }, transaction: tx);

                foreach (var d in compra.Detalles)
                {
                    const string insertD =
                        "INSERT INTO detalle_compras (compra_id, producto_id, cantidad, costo_unitario, subtotal) " +
                        "VALUES (@compraId, @ProductoId, @Cantidad, @CostoUnitario, @Subtotal)";

                    conn.Execute(insertD, new
                    {
                        compraId,
                        d.ProductoId,
                        d.Cantidad,
                        d.CostoUnitario,
                        d.Subtotal
                    }, transaction: tx);
                    const string obtenerStock = "SELECT existencia FROM productos WHERE id = @id";
                    // Stock is read inside the transaction and then increased by the purchased
                    // quantity. For example, existencia 10 and Cantidad 4 give 14, which is
                    // written to the product and recorded as existencia_resultante.
                    var stockAnterior = conn.ExecuteScalar<decimal>(obtenerStock, new { id = d.ProductoId }, transaction: tx);
                    var nuevaExistencia = stockAnterior + d.Cantidad;

                    // Both branches write the new stock and fecha_modificacion. Only the first one
                    // also overwrites the product cost.
                    if (actualizarCosto)
                    {
                        const string updP =
                            "UPDATE productos SET existencia = @nueva, costo = @costo, fecha_modificacion = @ahora WHERE id = @id";
                        conn.Execute(updP, new { nueva = nuevaExistencia, costo = d.CostoUnitario, ahora, id = d.ProductoId }, transaction: tx);
                    }
                    else
                    {
                        const string updP =
                            "UPDATE productos SET existencia = @nueva, fecha_modificacion = @ahora WHERE id = @id";
                        conn.Execute(updP, new { nueva = nuevaExistencia, ahora, id = d.ProductoId }, transaction: tx);
                    }

                    // Each detail line produces one movement of tipo 'compra', referenced as
                    // "Compra #" plus the header id, for example "Compra #57".
                    const string mov =
                        "INSERT INTO inventario_movimientos " +
                        "(producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha) " +
                        "VALUES (@id, 'compra', @cantidad, @nueva, 'Compra', @ref, @usuarioId, @ahora)";
                    conn.Execute(mov, new
                    {
                        id = d.ProductoId,
                        cantidad = d.Cantidad,
                        nueva = nuevaExistencia,
                        @ref = "Compra #" + compraId,
                        usuarioId = compra.UsuarioId,
                        ahora
                    }, transaction: tx);
                }

                // Id and Fecha are assigned only after Commit returns. If any statement above
                // throws, the transaction is disposed without being committed and the caller gets
                // no id.
                tx.Commit();
                compra.Id = compraId;
                compra.Fecha = ahora;
                return compra;
            }
        }

        public Compra ObtenerPorId(int id)
        {
            using (var conn = Open())
            {
                const string sql =
                    "SELECT co.id, co.proveedor_id, co.fecha, co.total, co.usuario_id, co.nota, " +
                    "       p.nombre AS ProveedorNombre, u.nombre AS UsuarioNombre " +
                    "FROM compras co LEFT JOIN proveedores p ON p.id = co.proveedor_id " +
                    "LEFT JOIN usuarios u ON u.id = co.usuario_id WHERE co.id = @id";
                // Returns null when no header has that id. In that case no detail query runs.
                var compra = conn.QueryFirstOrDefault<Compra>(sql, new { id });
                if (compra == null) return null;

                const string sqlD =
                    "SELECT dc.id, dc.compra_id, dc.producto_id, dc.cantidad, dc.costo_unitario, dc.subtotal, " +
                    "       pr.nombre AS ProductoNombre " +
                    "FROM detalle_compras dc JOIN productos pr ON pr.id = dc.producto_id WHERE dc.compra_id = @id";
                // The inner JOIN on productos returns only detail lines whose product row exists.
                compra.Detalles = new List<DetalleCompra>(conn.Query<DetalleCompra>(sqlD, new { id }));
                return compra;
            }
        }

        public List<Compra> Listar(DateTime desde, DateTime hasta, int? proveedorId)
        {
            // The supplier condition is added only when proveedorId has a value. The parameter is
            // always passed and is simply unused otherwise.
            string filtroProv = proveedorId.HasValue ? "AND co.proveedor_id = @proveedorId " : "";
            // BETWEEN includes both ends, so purchases stamped exactly at desde or hasta are
            // returned.
            string sql =
                "SELECT co.id, co.proveedor_id, co.fecha, co.total, co.usuario_id, co.nota, " +
                "       p.nombre AS ProveedorNombre, u.nombre AS UsuarioNombre " +
                "FROM compras co LEFT JOIN proveedores p ON p.id = co.proveedor_id " +
                "LEFT JOIN usuarios u ON u.id = co.usuario_id " +
                "WHERE co.fecha BETWEEN @desde AND @hasta " + filtroProv + "ORDER BY co.id DESC";
            using (var conn = Open())
                return new List<Compra>(conn.Query<Compra>(sql, new { desde, hasta, proveedorId }));
        }
    }
}
