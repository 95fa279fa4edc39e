/*
 * Reads and writes promotion rows, opening one connection per call and disposing it on return.
 * Every read joins the product table, so each promotion also carries its product's name and
 * barcode. The active flag is written as 1 or 0, which is the value the read filters test.
 */
using System;
using System.Collections.Generic;
using Dapper;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Data.Repositories
{
    public class PromocionRepository : RepositoryBase, IPromocionRepository
    {
        /// <summary>
        /// Shared SELECT ending in a space so a WHERE or ORDER BY clause can be appended directly.
        /// The inner JOIN drops any promotion whose product row does not exist.
        /// </summary>
        private const string SelectBase =
            @"SELECT pr.id, pr.nombre, pr.producto_id, pr.precio_promo, pr.tipo, pr.activa, pr.desde, pr.hasta,
                     p.nombre AS ProductoNombre, p.codigo_barras AS ProductoCodigoBarras
              FROM promociones pr JOIN productos p ON p.id = pr.producto_id ";

        public PromocionRepository(IDbConnectionFactory factory) : base(factory) { }

        public List<Promocion> Listar(bool soloActivas)
        {
            // With soloActivas false the filter is empty and inactive promotions are listed too;
            // results are sorted by name in both cases.
            string where = soloActivas ? "WHERE pr.activa = 1 " : "";
            using (var conn = Open())
                return conn.Query<Promocion>(SelectBase + where + "ORDER BY pr.nombre").AsList();
        }

        public Promocion ObtenerVigentePorProducto(int productoId)
        {
            // Local time, so desde and hasta are compared against values in the local clock; a
            // null bound leaves that side of the window open.
            DateTime ahora = DateTime.Now;
            // When several active promotions overlap for one product, the highest id wins. If none
            // is in force, the result is null.
            using (var conn = Open())
                return conn.QueryFirstOrDefault<Promocion>(
                    SelectBase +
                    @"WHERE pr.producto_id = @productoId AND pr.activa = 1
                      AND (pr.desde IS NULL OR pr.desde <= @ahora)
                      AND (pr.hasta IS NULL OR pr.hasta >= @ahora)
                      ORDER BY pr.id DESC LIMIT 1",
                    new { productoId, ahora });
        }

        public int Crear(Promocion x)
        {
            // The INSERT and SQLite's last_insert_rowid() run as one batch on the same connection,
            // so the returned int is the new row's id.
            using (var conn = Open())
                return conn.ExecuteScalar<int>(
                    @"INSERT INTO promociones (nombre, producto_id, precio_promo, tipo, activa, desde, hasta)
                      VALUES (@Nombre, @ProductoId, @PrecioPromo, @Tipo, @Activa, @Desde, @Hasta);
                      SELECT last_insert_rowid();",
                    new { x.Nombre, x.ProductoId, x.PrecioPromo, x.Tipo, Activa = x.Activa ? 1 : 0, x.Desde, x.Hasta });
        }

        public void Actualizar(Promocion x)
        {
            // Every column is overwritten from x. An Id that matches no row updates nothing and
            // raises no error.
            using (var conn = Open())
                conn.Execute(
                    @"UPDATE promociones
                      SET nombre = @Nombre, producto_id = @ProductoId, precio_promo = @PrecioPromo,
                          tipo = @Tipo, activa = @Activa, desde = @Desde, hasta = @Hasta
                      WHERE id = @Id",
                    new { x.Nombre, x.ProductoId, x.PrecioPromo, x.Tipo, Activa = x.Activa ? 1 : 0, x.Desde, x.Hasta, x.Id });
        }

        public void Eliminar(int id)
        {
            // A hard delete: the row is removed, unlike suppliers, which are only deactivated.
            using (var conn = Open())
                conn.Execute("DELETE FROM promociones WHERE id = @id", new { id });
        }
    }
}
