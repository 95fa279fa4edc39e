/*
 * Stores held tickets (pendientes) with their lines, lists them with computed totals, loads one
 * back with its lines, and deletes them. Guardar either updates an existing header and replaces
 * all of its lines, or inserts a new header. It does this in one transaction, and it can also
 * queue a network record pointing at the ticket. Listar works out each ticket's total in memory
 * from the detail rows rather than in SQL. ObtenerPorId reverses the value mapping that Guardar
 * applies to the lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using RenveRen.Core.Dtos;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Data.Repositories
{
    public class PendienteRepository : RepositoryBase, IPendienteRepository
    {
        public PendienteRepository(IDbConnectionFactory factory) : base(factory) { }

        public int Guardar(Pendiente p)
        {
            using (var cn = Open())
            using (var tx = cn.BeginTransaction())
            {
		var now=DateTime.Now;int id;
		// An Id above zero means an update. If no row matched, the ticket was removed in the
		// meantime and the save fails. Otherwise every existing line is deleted so the loop below
		// rewrites the full set. In both branches the date is reset to now.
		if(p.Id>0){if(cn.Execute("UPDATE pendientes SET numero = @Numero, usuario_id = @UsuarioId, fecha = @ahora, etiqueta = @Etiqueta, descuento_general = @DescuentoGeneral WHERE id = @Id",new{p.Numero,p.UsuarioId,ahora=now,p.Etiqueta,p.DescuentoGeneral,p.Id},tx)!=1) throw new InvalidOperationException("El ticket pendiente ya no existe.");id=p.Id;cn.Execute("DELETE FROM pendientes_detalle WHERE pendiente_id = @id",new{id},tx);}
                else id = cn.ExecuteScalar<int>("INSERT INTO pendientes (numero, usuario_id, fecha, etiqueta, descuento_general) VALUES (@Numero, @UsuarioId, @ahora, @Etiqueta, @DescuentoGeneral); SELECT last_insert_rowid();",
                    new { p.Numero, p.UsuarioId, ahora = now, p.Etiqueta, p.DescuentoGeneral }, tx);

                // A ProductoId of 0 or less is stored as NULL, the flags as 1/0, and an unset
                // product modification date as NULL. ObtenerPorId turns a NULL product back into
                // 0.
                foreach (var l in p.Lineas)
                    cn.Execute(@"INSERT INTO pendientes_detalle (pendiente_id, producto_id, codigo_barras, descripcion, cantidad, precio_unitario, precio_normal, precio_mayoreo, mayoreo, es_promocion, descuento, promocion_descuento, unidad, imagen_path, producto_fecha_modificacion) VALUES (@id, @ProductoId, @CodigoBarras, @Nombre, @Cantidad, @PrecioUnitario, @PrecioNormal, @PrecioMayoreo, @Mayoreo, @EsPromocion, @Descuento, @PromocionDescuento, @Unidad, @ImagenPath, @ProductoFechaModificacion)",
                        new { id, ProductoId = l.ProductoId > 0 ? (object)l.ProductoId : null, l.CodigoBarras, l.Nombre, l.Cantidad, l.PrecioUnitario, l.PrecioNormal, l.PrecioMayoreo, Mayoreo = l.Mayoreo ? 1 : 0, EsPromocion = l.EsPromocion ? 1 : 0, l.Descuento, l.PromocionDescuento, l.Unidad, l.ImagenPath, ProductoFechaModificacion = l.ProductoFechaModificacion == default(DateTime) ? (object)null : l.ProductoFechaModificacion }, tx);
                // A network record is queued only when RedOperacion is set, and it is linked to
                // the saved ticket id.
                if(!string.IsNullOrEmpty(p.RedOperacion))cn.Execute("INSERT INTO red_pendientes(equipo,operacion,contenido,pendiente_id) VALUES(@RedEquipo,@RedOperacion,@RedContenido,@id)",new{p.RedEquipo,p.RedOperacion,p.RedContenido,id},tx);

                tx.Commit();
                return id;
            }
        }

        public List<Pendiente> Listar()
        {
            using (var cn = Open())
            {
		var res=cn.Query<Pendiente>(@"SELECT p.id, p.numero, p.usuario_id, p.fecha, p.etiqueta, p.descuento_general, u.nombre AS UsuarioNombre, (SELECT COUNT(*) FROM pendientes_detalle d WHERE d.pendiente_id = p.id) AS Partidas FROM pendientes p JOIN usuarios u ON u.id = p.usuario_id ORDER BY p.id DESC").AsList();
		// Tickets are indexed by id so each detail row can add to its ticket's total. Rows whose
		// pendiente_id is not in the list are skipped.
		var by=res.ToDictionary(p=>p.Id);
		// Each line adds price times quantity minus both discounts. For example, 2 × 15 − 3 − 0
		// adds 27.
		foreach(var r in cn.Query<PendienteTotalFila>("SELECT pendiente_id, precio_unitario, cantidad, descuento, promocion_descuento FROM pendientes_detalle")){Pendiente p;if(by.TryGetValue(r.PendienteId,out p))p.Total+=r.PrecioUnitario*r.Cantidad-r.Descuento-r.PromocionDescuento;}
		// The general discount is taken off once per ticket and the total is floored at zero. A 27
		// total with a general discount of 30 ends up as 0.
		foreach(var p in res) p.Total=Math.Max(0,p.Total-p.DescuentoGeneral);
		return res;
            }
        }
/// <summary>
/// Holds one detail row, used only for the in-memory total calculation in Listar.
/// </summary>
private sealed class PendienteTotalFila{public int PendienteId{get;set;}public decimal PrecioUnitario{get;set;}public decimal Cantidad{get;set;}public decimal Descuento{get;set;}public decimal PromocionDescuento{get;set;}}

        public Pendiente ObtenerPorId(int id)
        {
            using (var cn = Open())
            {
                var fila = cn.QueryFirstOrDefault<Pendiente>(
                    @"SELECT p.id, p.numero, p.usuario_id, p.fecha, p.etiqueta, p.descuento_general, u.nombre AS UsuarioNombre FROM pendientes p JOIN usuarios u ON u.id = p.usuario_id WHERE p.id = @id", new { id });
                // Returns null when no ticket has this id. Because of the inner join on usuarios,
                // it also returns null when the ticket's user row is missing.
                if (fila == null) return null;
                fila.Lineas = cn.Query<VentaLinea>(
                    @"SELECT COALESCE(producto_id,0) AS ProductoId, codigo_barras AS CodigoBarras, descripcion AS Nombre, unidad AS Unidad, precio_unitario AS PrecioUnitario, precio_normal AS PrecioNormal, precio_mayoreo AS PrecioMayoreo, mayoreo AS Mayoreo, es_promocion AS EsPromocion, descuento AS Descuento, promocion_descuento AS PromocionDescuento, cantidad AS Cantidad, imagen_path AS ImagenPath, producto_fecha_modificacion AS ProductoFechaModificacion FROM pendientes_detalle WHERE pendiente_id = @id", new { id }).AsList();
                return fila;
            }
        }

        public void Eliminar(int id)
        {
            using (var cn = Open())
            using (var tx = cn.BeginTransaction())
            {
                // Lines go before the header, both inside one transaction, so a failure leaves the
                // ticket whole.
                cn.Execute("DELETE FROM pendientes_detalle WHERE pendiente_id = @id", new { id }, tx);
                cn.Execute("DELETE FROM pendientes WHERE id = @id", new { id }, tx);
                tx.Commit();
            }
        }
    }
}
