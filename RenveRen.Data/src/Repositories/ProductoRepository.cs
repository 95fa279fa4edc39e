/*
 * Reads and writes product rows. Every read builds on SelectBase, which adds the category name
 * through a left join so products without a category still come back. Lookups by barcode or clave
 * return only active products, except ObtenerPorCodigoIncluyendoInactivos. Eliminar only
 * deactivates a product. Actualizar leaves stock alone, while ActualizarIncluyendoExistencia sets
 * it and logs the difference as an 'ajuste' row in inventario_movimientos within the same
 * transaction. That is the same table the inventory repository writes movements to.
 */
using System;
using System.Collections.Generic;
using Dapper;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Data.Repositories
{
    public class ProductoRepository : RepositoryBase, IProductoRepository
    {
        /// <summary>
        /// The query ends with a space so callers can append a WHERE or ORDER BY clause directly.
        /// </summary>
        private const string SelectBase =
            @"SELECT p.id, p.codigo_barras, p.clave, p.nombre, p.categoria_id, p.costo, p.precio_venta,
                     p.precio_mayoreo, p.existencia, p.stock_minimo, p.unidad, p.imagen_path, p.activo,
                     p.clave_prod_serv, p.clave_unidad, p.nombre_unidad_sat, p.objeto_impuesto,
                     p.iva_tasa, p.ieps_tasa, p.retencion_iva_tasa, p.retencion_isr_tasa, p.fiscal_validado,
                     p.fecha_creacion, p.fecha_modificacion,
                     c.nombre AS CategoriaNombre
              FROM productos p
              LEFT JOIN categorias c ON c.id = p.categoria_id ";

        public ProductoRepository(IDbConnectionFactory factory) : base(factory) { }

        public Producto ObtenerPorId(int id)
        {
            using (var cn = Open())
                return cn.QueryFirstOrDefault<Producto>(SelectBase + "WHERE p.id = @id", new { id });
        }

        /// <summary>
        /// Returns null both when the code is unknown and when the product is inactive.
        /// </summary>
        public Producto ObtenerPorCodigo(string codigoBarras)
        {
            using (var cn = Open())
                return cn.QueryFirstOrDefault<Producto>(SelectBase + "WHERE p.codigo_barras = @codigoBarras AND p.activo = 1", new { codigoBarras });
        }

        public Producto ObtenerPorCodigoIncluyendoInactivos(string codigoBarras)
        {
            // A blank code returns null without touching the database. Inactive products are found
            // too, unlike ObtenerPorCodigo.
            if (string.IsNullOrWhiteSpace(codigoBarras)) return null;
            using (var cn = Open())
                return cn.QueryFirstOrDefault<Producto>(SelectBase + "WHERE p.codigo_barras = @codigoBarras", new { codigoBarras });
        }

        public Producto ObtenerPorClave(string clave)
        {
            using (var cn = Open())
                return cn.QueryFirstOrDefault<Producto>(SelectBase + "WHERE p.clave = @clave AND p.activo = 1", new { clave });
        }

        public List<Producto> Buscar(string termino, int limite)
        {
            // termino is used as an exact match on barcode or clave and also inside a LIKE pattern
            // on name, barcode and clave. Any % or _ it contains act as wildcards. A null termino
            // gives the pattern "%%", which matches every non-null name. Results are ordered by
            // name and capped at limite.
            var like = "%" + termino + "%";
            using (var cn = Open())
                return cn.Query<Producto>(
                    SelectBase + @"WHERE p.activo = 1 AND (p.codigo_barras = @exacto OR p.clave = @exacto OR p.nombre LIKE @like
                       OR p.codigo_barras LIKE @like OR p.clave LIKE @like)
                     ORDER BY p.nombre LIMIT @limite",
                    new { exacto = termino, like, limite }).AsList();
        }

        public List<Producto> Listar(bool soloActivos)
        {
            // Without soloActivos the list also includes deactivated products.
            var filtro = soloActivos ? "WHERE p.activo = 1 " : "";
            using (var cn = Open())
                return cn.Query<Producto>(SelectBase + filtro + "ORDER BY p.nombre").AsList();
        }

        public List<Producto> ListarBajoStock()
        {
            using (var cn = Open())
            {
                var lista = cn.Query<Producto>(SelectBase + "WHERE p.activo = 1 ORDER BY p.nombre").AsList();
                // The low-stock filter runs in memory after all active products are loaded. A
                // product sitting exactly at its minimum counts as low, for example 5 ≤ 5.
                return lista.FindAll(p => p.Existencia <= p.StockMinimo);
            }
        }

        public bool ExisteCodigo(string codigoBarras, int idExcluir)
        {
            // Blank codes never count as duplicates. idExcluir lets an edit skip the product's own
            // row, and an id that matches no row checks against every product.
            if (string.IsNullOrWhiteSpace(codigoBarras)) return false;
            using (var cn = Open())
                return cn.ExecuteScalar<int>(
                    "SELECT COUNT(1) FROM productos WHERE codigo_barras = @codigoBarras AND id <> @idExcluir",
                    new { codigoBarras, idExcluir }) > 0;
        }

        /// <summary>
        /// An empty unit defaults to "pieza", flags are stored as 1/0, and the creation and
        /// modification dates share one timestamp. The new row id comes from last_insert_rowid in
        /// the same command.
        /// </summary>
        public int Crear(Producto p)
        {
            using (var cn = Open())
                return cn.ExecuteScalar<int>(
                    @"INSERT INTO productos (codigo_barras, clave, nombre, categoria_id, costo, precio_venta, precio_mayoreo,
                             existencia, stock_minimo, unidad, imagen_path, clave_prod_serv, clave_unidad, nombre_unidad_sat,
                            objeto_impuesto, iva_tasa, ieps_tasa, retencion_iva_tasa, retencion_isr_tasa, fiscal_validado, activo, fecha_creacion, fecha_modificacion)
                      VALUES (@CodigoBarras, @Clave, @Nombre, @CategoriaId, @Costo, @PrecioVenta, @PrecioMayoreo,
                              @Existencia, @StockMinimo, @Unidad, @ImagenPath, @ClaveProdServ, @ClaveUnidad, @NombreUnidadSat,
                              @ObjetoImpuesto, @IvaTasa, @IepsTasa, @RetencionIvaTasa, @RetencionIsrTasa, @FiscalValidado, @Activo, @Fecha, @Fecha);
                       SELECT last_insert_rowid();",
                    new
                    {
                        p.CodigoBarras, p.Clave, p.Nombre, p.CategoriaId, p.Costo, p.PrecioVenta,
                        p.PrecioMayoreo, p.Existencia, p.StockMinimo, Unidad = string.IsNullOrEmpty(p.Unidad) ? "pieza" : p.Unidad,
                        p.ImagenPath, p.ClaveProdServ, p.ClaveUnidad, p.NombreUnidadSat, p.ObjetoImpuesto, p.IvaTasa, p.IepsTasa, p.RetencionIvaTasa, p.RetencionIsrTasa, FiscalValidado = p.FiscalValidado ? 1 : 0, Activo = p.Activo ? 1 : 0, Fecha = DateTime.Now
                    });
        }

        /// <summary>
        /// Leaves existencia untouched, so stock changes made here are not lost and do not bypass
        /// the movement log. An unknown Id updates nothing and raises no error.
        /// </summary>
        public void Actualizar(Producto p)
        {
            using (var cn = Open())
                cn.Execute(
                    @"UPDATE productos SET codigo_barras = @CodigoBarras, clave = @Clave, nombre = @Nombre,
                             categoria_id = @CategoriaId, costo = @Costo, precio_venta = @PrecioVenta,
                             precio_mayoreo = @PrecioMayoreo, stock_minimo = @StockMinimo, unidad = @Unidad,
                             imagen_path = @ImagenPath, activo = @Activo, clave_prod_serv = @ClaveProdServ,
                             clave_unidad = @ClaveUnidad, nombre_unidad_sat = @NombreUnidadSat, objeto_impuesto = @ObjetoImpuesto,
                             iva_tasa = @IvaTasa, ieps_tasa = @IepsTasa, retencion_iva_tasa = @RetencionIvaTasa,
                             retencion_isr_tasa = @RetencionIsrTasa, fiscal_validado = @FiscalValidado, fecha_modificacion = @Fecha
                       WHERE id = @Id",
                    new
                    {
                        p.CodigoBarras, p.Clave, p.Nombre, p.CategoriaId, p.Costo, p.PrecioVenta,
                        p.PrecioMayoreo, p.StockMinimo, Unidad = string.IsNullOrEmpty(p.Unidad) ? "pieza" : p.Unidad,
                        p.ImagenPath, p.ClaveProdServ, p.ClaveUnidad, p.NombreUnidadSat, p.ObjetoImpuesto, p.IvaTasa, p.IepsTasa, p.RetencionIvaTasa, p.RetencionIsrTasa, FiscalValidado = p.FiscalValidado ? 1 : 0, Activo = p.Activo ? 1 : 0, Fecha = DateTime.Now, p.Id
                    });
        }

        /// <summary>Actualiza la ficha del producto y registra la diferencia de existencia como ajuste auditable.</summary>
        public void ActualizarIncluyendoExistencia(Producto p, int? usuarioId, string motivo, string referencia)
        {
            using (var cn = Open())
            using (var tx = cn.BeginTransaction())
            {
                // The old stock is read inside the same transaction before it is overwritten, so
                // the logged difference matches the value actually replaced.
                var actual = cn.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id = @Id", new { p.Id }, tx);
                cn.Execute(
                    @"UPDATE productos SET codigo_barras = @CodigoBarras, clave = @Clave, nombre = @Nombre,
                             categoria_id = @CategoriaId, costo = @Costo, precio_venta = @PrecioVenta,
                             precio_mayoreo = @PrecioMayoreo, existencia = @Existencia, stock_minimo = @StockMinimo, unidad = @Unidad,
                             imagen_path = @ImagenPath, clave_prod_serv = @ClaveProdServ,
                             clave_unidad = @ClaveUnidad, nombre_unidad_sat = @NombreUnidadSat, objeto_impuesto = @ObjetoImpuesto,
                             iva_tasa = @IvaTasa, ieps_tasa = @IepsTasa, retencion_iva_tasa = @RetencionIvaTasa,
                             retencion_isr_tasa = @RetencionIsrTasa, fiscal_validado = @FiscalValidado, activo = @Activo, fecha_modificacion = @Fecha
                       WHERE id = @Id",
                    new
                    {
                        p.CodigoBarras, p.Clave, p.Nombre, p.CategoriaId, p.Costo, p.PrecioVenta,
                        p.PrecioMayoreo, p.Existencia, p.StockMinimo, Unidad = string.IsNullOrEmpty(p.Unidad) ? "pieza" : p.Unidad,
                        p.ImagenPath, p.ClaveProdServ, p.ClaveUnidad, p.NombreUnidadSat, p.ObjetoImpuesto, p.IvaTasa, p.IepsTasa, p.RetencionIvaTasa, p.RetencionIsrTasa, FiscalValidado = p.FiscalValidado ? 1 : 0, Activo = p.Activo ? 1 : 0, Fecha = DateTime.Now, p.Id
                    }, tx);
                // With a stored stock of 12 and a new value of 9, the difference is -3 and it is
                // logged with a resulting stock of 9. An unchanged stock logs nothing. A blank
                // motivo falls back to a default text, and any other motivo is trimmed.
                var diferencia = p.Existencia - actual;
                if (diferencia != 0)
                    cn.Execute(@"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                            VALUES (@ProductoId, 'ajuste', @Cantidad, @Existencia, @Motivo, @Referencia, @UsuarioId, @Fecha)",
                        new { ProductoId=p.Id, Cantidad=diferencia, p.Existencia, Motivo=string.IsNullOrWhiteSpace(motivo)?"Actualización de producto":motivo.Trim(), Referencia=referencia, UsuarioId=usuarioId, Fecha=DateTime.Now }, tx);
                tx.Commit();
            }
        }

        /// <summary>
        /// This is a soft delete. The row stays, so ObtenerPorId,
        /// ObtenerPorCodigoIncluyendoInactivos and Listar(false) still return it, while the
        /// active-only lookups and searches no longer do.
        /// </summary>
        public void Eliminar(int id)
        {
            using (var cn = Open())
                cn.Execute("UPDATE productos SET activo = 0, fecha_modificacion = @f WHERE id = @id",
                    new { id, f = DateTime.Now });
        }
    }
}
