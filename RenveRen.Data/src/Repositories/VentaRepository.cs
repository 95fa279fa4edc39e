/*
 * Records sales, cancels them, and builds sales reports, all through Dapper SQL. Registrar and
 * Cancelar each open one connection and do every read and write inside a single transaction. So a
 * sale's folio increment, detail rows, stock changes, payments, cash movement and pending-ticket
 * removal are committed together or not at all. The report methods read only 'completada' sales
 * within an inclusive fecha range into private row classes, then total and group them in memory
 * with LINQ. The detail columns Registrar stores, such as cost, discounts, fiscal base and
 * promotion data, are the ones the report helpers read back later.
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
    /// <summary>
    /// Each public method opens its own connection and disposes it before returning, so no
    /// connection or query state is kept between calls. The only shared member is the static
    /// day-name table.
    /// </summary>
    public class VentaRepository : RepositoryBase, IVentaRepository
    {
        public VentaRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Checks the cash session and pending ticket, takes the next folio, then writes the
        /// header, details, stock, payments, cash movement and network record in that order, and
        /// commits once at the end. Any exception thrown before Commit leaves every earlier write
        /// in this transaction uncommitted, including the folio increment.
        /// </summary>
        public Venta Registrar(Venta venta)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // Captured once so the sale, product updates, inventory movements and cash
                // movement all carry the same timestamp.
                var ahora = DateTime.Now;
                // La sesión se revalida dentro de la misma transacción para impedir cobrar contra una caja ya cerrada.
                if (c.ExecuteScalar<int>(
                        "SELECT COUNT(1) FROM caja_sesiones WHERE id = @CajaSesionId AND usuario_id = @UsuarioId AND estado = 'abierta'",
                        new { venta.CajaSesionId, venta.UsuarioId }, transaction: tx) != 1)
                {
                    throw new InvalidOperationException("La caja ya no está abierta o no pertenece al usuario actual.");
                }
                // The ticket must still exist as exactly one row. Otherwise the sale is refused
                // before any write happens.
                if (venta.PendienteId.HasValue &&
                    c.ExecuteScalar<int>("SELECT COUNT(1) FROM pendientes WHERE id = @id", new { id = venta.PendienteId.Value }, transaction: tx) != 1)
                {
                    // Otro equipo pudo cobrar ese ticket primero; nunca registrar una venta duplicada.
                    throw new InvalidOperationException("El ticket pendiente ya fue utilizado o eliminado. Actualice la lista antes de cobrar.");
                }
                // A missing setting row or a null value falls back to the prefix "V".
                var prefijo = c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave = 'folio.prefijo'", transaction: tx) ?? "V";
                // A missing consecutive row is read as "1". A stored value that does not parse as
                // an invariant-culture integer also restarts the sequence at 1.
                if (!int.TryParse(c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave = 'folio.consecutivo'", transaction: tx) ?? "1", System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var seq)) seq = 1;
                // The number is zero-padded to six digits. For example, prefix "V" and consecutive
                // 42 give folio "V000042".
                var folio = prefijo + seq.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
                // Storing seq + 1 inside the same transaction means a later failure rolls this
                // back too, so the next sale reuses the same number. In the example above, "43" is
                // stored.
                c.Execute("UPDATE configuracion SET valor = @v WHERE clave = 'folio.consecutivo'", new { v = (seq + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) }, transaction: tx);

                // The state is always written as 'completada'. The trailing last_insert_rowid()
                // returns the rowid just inserted on this connection, which ExecuteScalar reads as
                // the new sale id.
                var insertSql =
                    "INSERT INTO ventas (folio, fecha, usuario_id, caja_sesion_id, subtotal, descuento, impuesto, total, estado, " +
                    "cliente_id, receptor_rfc, receptor_nombre_fiscal, receptor_regimen_fiscal, receptor_codigo_postal, receptor_uso_cfdi, receptor_correo, forma_pago_sat, metodo_pago_sat, moneda_sat, exportacion_sat) VALUES " +
                    "(@folio, @ahora, @UsuarioId, @CajaSesionId, @Subtotal, @Descuento, @Impuesto, @Total, 'completada', @ClienteId, @ReceptorRfc, @ReceptorNombreFiscal, @ReceptorRegimenFiscal, @ReceptorCodigoPostal, @ReceptorUsoCfdi, @ReceptorCorreo, @FormaPagoSat, @MetodoPagoSat, @MonedaSat, @ExportacionSat); " +
                    "SELECT last_insert_rowid();";
                // A blank or whitespace MonedaSat is stored as "MXN", and a blank ExportacionSat
                // as "01". The caller's object keeps its original values.
                var ventaId = c.ExecuteScalar<int>(insertSql, new
                {
                    folio, ahora, venta.UsuarioId, venta.CajaSesionId,
                    venta.Subtotal, venta.Descuento, venta.Impuesto, venta.Total,
                    venta.ClienteId, venta.ReceptorRfc, venta.ReceptorNombreFiscal, venta.ReceptorRegimenFiscal,
                    venta.ReceptorCodigoPostal, venta.ReceptorUsoCfdi, venta.ReceptorCorreo, venta.FormaPagoSat,
                    venta.MetodoPagoSat, MonedaSat = string.IsNullOrWhiteSpace(venta.MonedaSat) ? "MXN" : venta.MonedaSat,
                    ExportacionSat = string.IsNullOrWhiteSpace(venta.ExportacionSat) ? "01" : venta.ExportacionSat
                }, transaction: tx);

                foreach (var d in venta.Detalles)
                {
                    // A ProductoId of zero or less marks a line that is not tied to a catalog
                    // product. It is stored as NULL and skips the stock handling below.
                    var productoId = d.ProductoId > 0 ? (object)d.ProductoId : null;
                    // El descuento del detalle y la base/IVA fiscal se guardan para que los reportes no dependan de recalcular el snapshot.
                    c.Execute(
                        "INSERT INTO detalle_ventas (venta_id, producto_id, descripcion, cantidad, precio_unitario, costo_unitario, descuento, subtotal, promocion_id, promocion_nombre, promocion_tipo, promocion_veces, promocion_descuento, clave_prod_serv, clave_unidad, nombre_unidad_sat, objeto_impuesto, iva_tasa, ieps_tasa, retencion_iva_tasa, retencion_isr_tasa, base_fiscal, iva_importe, ieps_importe, retencion_iva_importe, retencion_isr_importe) VALUES " +
                        "(@ventaId, @productoId, @Descripcion, @Cantidad, @PrecioUnitario, @CostoUnitario, @Descuento, @Subtotal, @PromocionId, @PromocionNombre, @PromocionTipo, @PromocionVeces, @PromocionDescuento, @ClaveProdServ, @ClaveUnidad, @NombreUnidadSat, @ObjetoImpuesto, @IvaTasa, @IepsTasa, @RetencionIvaTasa, @RetencionIsrTasa, @BaseFiscal, @IvaImporte, @IepsImporte, @RetencionIvaImporte, @RetencionIsrImporte)",
                        new
                        {
                            ventaId, productoId, d.Descripcion, d.Cantidad, d.PrecioUnitario, d.CostoUnitario,
                            d.Descuento, d.Subtotal, d.PromocionId, d.PromocionNombre, d.PromocionTipo, d.PromocionVeces, d.PromocionDescuento,
                            d.ClaveProdServ, d.ClaveUnidad, d.NombreUnidadSat, d.ObjetoImpuesto, d.IvaTasa, d.IepsTasa,
                            d.RetencionIvaTasa, d.RetencionIsrTasa, d.BaseFiscal, d.IvaImporte, d.IepsImporte,
                            d.RetencionIvaImporte, d.RetencionIsrImporte
                        }, transaction: tx);

                    // The detail row is already inserted by this point. If the stock checks below
                    // throw, the whole sale is discarded along with that row.
                    if (d.ProductoId > 0)
                    {
                        // Stock is read inside the transaction, so it reflects rows this sale has
                        // already changed. Two lines for the same product therefore subtract in
                        // sequence.
                        var stock = c.QueryFirstOrDefault<StockFila>("SELECT existencia, unidad FROM productos WHERE id = @id", new { id = d.ProductoId }, transaction: tx);
                        if (stock == null) throw new InvalidOperationException("Uno de los productos ya no existe.");
                        // Products whose unit is "granel" (compared case-insensitively) may go
                        // negative. For example, existencia 0.5 and cantidad 1.2 yields -0.7
                        // instead of an error. Any other unit requires existencia of at least the
                        // quantity.
                        if (!string.Equals(stock.Unidad, "granel", StringComparison.OrdinalIgnoreCase) && stock.Existencia < d.Cantidad)
                            throw new InvalidOperationException("Existencia insuficiente durante el registro de la venta.");
                        // For example, existencia 5 minus cantidad 2 gives 3. That value is
                        // written both to the product and as the movement's resulting balance.
                        var nueva = stock.Existencia - d.Cantidad;
                        c.Execute("UPDATE productos SET existencia = @nueva, fecha_modificacion = @ahora WHERE id = @id",
                            new { nueva, ahora, id = d.ProductoId }, transaction: tx);
                        // The movement stores the quantity negated (-2 in the example) and uses
                        // the folio as its reference.
                        c.Execute(
                            "INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha) VALUES (@id, 'venta', @cantidad, @nueva, 'Venta', @folio, @usuarioId, @ahora)",
                            new { id = d.ProductoId, cantidad = -d.Cantidad, nueva, folio, usuarioId = venta.UsuarioId, ahora }, transaction: tx);
                    }
                }

                // Each payment becomes one row exactly as supplied. Methods and amounts are not
                // compared with the sale total here.
                foreach (var p in venta.Pagos)
                {
                    c.Execute("INSERT INTO pagos_venta (venta_id, metodo, monto) VALUES (@ventaId, @Metodo, @Monto)",
                        new { ventaId, p.Metodo, p.Monto }, transaction: tx);
                }

                // One cash movement records the full sale Total against the session, whatever mix
                // of payment methods was used.
                c.Execute("INSERT INTO movimientos_caja (caja_sesion_id, tipo, monto, motivo, usuario_id, fecha) VALUES (@CajaSesionId, 'venta', @Total, @motivo, @UsuarioId, @ahora)",
                    new { venta.CajaSesionId, venta.Total, motivo = "Venta " + folio, venta.UsuarioId, ahora }, transaction: tx);

                if (venta.PendienteId.HasValue)
                {
                    // Detail rows are removed before the header row they belong to.
                    c.Execute("DELETE FROM pendientes_detalle WHERE pendiente_id = @id", new { id = venta.PendienteId.Value }, transaction: tx);
                    // The count re-checks the earlier existence test. If the ticket vanished in
                    // between, zero rows are deleted and the sale is refused.
                    var eliminadas = c.Execute("DELETE FROM pendientes WHERE id = @id", new { id = venta.PendienteId.Value }, transaction: tx);
                    if (eliminadas != 1)
                        throw new InvalidOperationException("No se pudo consumir el ticket pendiente.");
                }

                // The network record is written only when RedOperacion is non-empty. Equipo and
                // contenido are stored as given.
                if (!string.IsNullOrEmpty(venta.RedOperacion))
                {
                    c.Execute(
                        "INSERT INTO red_ventas (equipo, operacion, contenido, venta_id) VALUES (@RedEquipo, @RedOperacion, @RedContenido, @ventaId)",
                        new { venta.RedEquipo, venta.RedOperacion, venta.RedContenido, ventaId },
                        transaction: tx);
                }

                // The caller's object is updated only after a successful commit, so on any
                // exception it keeps its original Id, Folio, Fecha and Estado. The same instance
                // is returned.
                tx.Commit();
                venta.Id = ventaId;
                venta.Folio = folio;
                venta.Fecha = ahora;
                venta.Estado = "completada";
                return venta;
            }
        }

        /// <summary>
        /// Returns null when no sale matches. Otherwise it fills Detalles and Pagos with two
        /// further queries on the same connection.
        /// </summary>
        public Venta ObtenerPorId(int id)
        {
            using (var c = Open())
            {
                // The inner join on usuarios means a sale whose user row is missing also comes
                // back as null. UsuarioNombre is filled through the explicit alias.
                var venta = c.QueryFirstOrDefault<Venta>(
                    "SELECT v.id, v.folio, v.fecha, v.usuario_id, v.caja_sesion_id, v.subtotal, v.descuento, v.impuesto, v.total, v.estado, " +
                    "v.motivo_cancelacion, v.usuario_cancela_id, v.cliente_id, v.receptor_rfc, v.receptor_nombre_fiscal, v.receptor_regimen_fiscal, v.receptor_codigo_postal, v.receptor_uso_cfdi, v.receptor_correo, v.forma_pago_sat, v.metodo_pago_sat, v.moneda_sat, v.exportacion_sat, " +
                    "u.nombre AS UsuarioNombre FROM ventas v JOIN usuarios u ON u.id = v.usuario_id WHERE v.id = @id", new { id });
                if (venta == null) return null;
                venta.Detalles = c.Query<DetalleVenta>(
                    "SELECT id, venta_id, producto_id, descripcion, cantidad, precio_unitario, costo_unitario, descuento, subtotal, " +
                    "promocion_id, promocion_nombre, promocion_tipo, promocion_veces, promocion_descuento, clave_prod_serv, clave_unidad, nombre_unidad_sat, objeto_impuesto, iva_tasa, ieps_tasa, retencion_iva_tasa, retencion_isr_tasa, base_fiscal, iva_importe, ieps_importe, retencion_iva_importe, retencion_isr_importe " +
                    "FROM detalle_ventas WHERE venta_id = @id", new { id }).ToList();
                venta.Pagos = c.Query<PagoVenta>(
                    "SELECT id, venta_id, metodo, monto FROM pagos_venta WHERE venta_id = @id", new { id }).ToList();
                return venta;
            }
        }

        public DevolucionResultado Cancelar(int ventaId, int usuarioId, string motivo, bool reintegrarStock, int? cajaSesionDevolucionId)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                var ahora = DateTime.Now;
                // A null result means no sale row exists. Any state other than "completada",
                // compared case-insensitively, is treated as already cancelled.
                var estado = c.ExecuteScalar<string>("SELECT estado FROM ventas WHERE id = @ventaId", new { ventaId }, transaction: tx);
                if (estado == null) throw new InvalidOperationException("La venta no existe.");
                if (!string.Equals(estado, "completada", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("La venta ya estaba cancelada.");
                // A fiscal document blocks cancellation unless its state is 'cancelado' or
                // 'error'. It blocks when it is linked directly by venta_id or through an active
                // relation row.
                var cfdiVigente = c.ExecuteScalar<int>(
                    "SELECT COUNT(1) FROM fiscal_comprobantes fc WHERE fc.estado NOT IN ('cancelado','error') AND (fc.venta_id = @ventaId OR EXISTS (SELECT 1 FROM fiscal_relaciones fr WHERE fr.comprobante_id=fc.id AND fr.venta_id=@ventaId AND fr.activa=1))",
                    new { ventaId }, transaction: tx) > 0;
                if (cfdiVigente)
                    throw new InvalidOperationException("Cancela primero el CFDI vigente de esta venta antes de devolver el pago o el inventario.");
                var devolucion = new DevolucionResultado();
                // Payments are split by method name, case-insensitively. A method outside the four
                // known names adds to no bucket and is not returned.
                foreach (var p in c.Query<PagoVenta>("SELECT metodo, monto FROM pagos_venta WHERE venta_id = @ventaId", new { ventaId }, transaction: tx))
                {
                    if (string.Equals(p.Metodo, "efectivo", StringComparison.OrdinalIgnoreCase)) devolucion.Efectivo += p.Monto;
                    else if (string.Equals(p.Metodo, "tarjeta", StringComparison.OrdinalIgnoreCase)) devolucion.Tarjeta += p.Monto;
                    else if (string.Equals(p.Metodo, "transferencia", StringComparison.OrdinalIgnoreCase)) devolucion.Transferencia += p.Monto;
                    else if (string.Equals(p.Metodo, "credito", StringComparison.OrdinalIgnoreCase)) devolucion.Credito += p.Monto;
                }

                // La devolución de efectivo sale en la caja abierta del mismo usuario; si no tiene caja, se rechaza la cancelación completa.
                if (devolucion.Efectivo > 0)
                {
                    // The cash check runs only when some cash was paid. A card-only or credit-only
                    // sale can be cancelled without an open session.
                    if (!cajaSesionDevolucionId.HasValue)
                        throw new InvalidOperationException("Abra su caja antes de devolver el efectivo de esta venta.");
                    var cajasValidas = c.ExecuteScalar<int>(
                        "SELECT COUNT(1) FROM caja_sesiones WHERE id = @cajaId AND usuario_id = @usuarioId AND estado = 'abierta'",
                        new { cajaId = cajaSesionDevolucionId.Value, usuarioId }, transaction: tx);
                    if (cajasValidas != 1)
                        throw new InvalidOperationException("La caja para la devolución ya no está abierta o no pertenece al usuario actual.");
                }

                // The state condition in the WHERE makes the update affect zero rows if the sale
                // is no longer 'completada' by the time this runs.
                var actualizado = c.Execute(
                    "UPDATE ventas SET estado = 'cancelada', motivo_cancelacion = @motivo, usuario_cancela_id = @usuarioId WHERE id = @ventaId AND estado = 'completada'",
                    new { motivo, usuarioId, ventaId }, transaction: tx);
                if (actualizado == 0)
                {
                    // Rolled back explicitly before throwing, so nothing from this call is kept.
                    tx.Rollback();
                    throw new InvalidOperationException("La venta no existe o ya estaba cancelada.");
                }

                // Regresa el stock solo cuando el usuario lo pidió (devolución de mercancía) y solo a productos de catálogo.
                if (reintegrarStock)
                {
                    // Only product id and quantity are needed to restore stock. NULL product ids
                    // on free-text lines are skipped by the next check.
                    var detalles = c.Query<DetalleVenta>("SELECT producto_id, cantidad FROM detalle_ventas WHERE venta_id = @ventaId", new { ventaId }, transaction: tx);
                    foreach (var d in detalles)
                    {
                        if (d.ProductoId <= 0) continue;
                        // Adds the sold quantity back. For example, existencia 3 plus cantidad 2
                        // gives 5, recorded as an 'entrada' movement that references the sale id.
                        var actual = c.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id = @id", new { id = d.ProductoId }, transaction: tx);
                        var nueva = actual + d.Cantidad;
                        c.Execute("UPDATE productos SET existencia = @nueva, fecha_modificacion = @ahora WHERE id = @id",
                            new { nueva, id = d.ProductoId, ahora }, transaction: tx);
                        c.Execute(
                            "INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha) VALUES (@id, 'entrada', @cantidad, @nueva, 'Cancelación de venta', @ref, @usuarioId, @ahora)",
                            new { id = d.ProductoId, cantidad = d.Cantidad, nueva, @ref = "Cancela venta " + ventaId, usuarioId, ahora }, transaction: tx);
                    }
                }

                // The refund leaves as a 'salida' from the session validated above, for exactly
                // the cash total of the payments.
                if (devolucion.Efectivo > 0)
                {
                    c.Execute(
                        "INSERT INTO movimientos_caja (caja_sesion_id, tipo, monto, motivo, usuario_id, fecha) VALUES (@cajaId, 'salida', @monto, @motivoCaja, @usuarioId, @ahora)",
                        new { cajaId = cajaSesionDevolucionId.Value, monto = devolucion.Efectivo, motivoCaja = "Devolución de venta #" + ventaId, usuarioId, ahora }, transaction: tx);
                }

                // The returned totals per method tell the caller what to refund. Only the cash
                // part is recorded as a cash movement here.
                tx.Commit();
                return devolucion;
            }
        }

        /// <summary>
        /// Lists sales of every state, not only completed ones, with fecha inside the inclusive
        /// range, newest id first.
        /// </summary>
        public List<VentaResumen> ListarTickets(DateTime desde, DateTime hasta)
        {
            using (var c = Open())
            {
                return c.Query<VentaResumen>(
                    "SELECT v.id, v.folio, v.fecha, u.nombre AS UsuarioNombre, v.total, v.descuento, v.estado " +
                    "FROM ventas v JOIN usuarios u ON u.id = v.usuario_id " +
                    "WHERE v.fecha BETWEEN @desde AND @hasta ORDER BY v.id DESC",
                    new { desde, hasta }).ToList();
            }
        }

        /// <summary>
        /// Builds the dashboard summary from completed sales in the range, plus month totals
        /// derived from refMes. refMes is independent of desde and hasta.
        /// </summary>
        public ResumenNegocio GenerarResumenNegocio(DateTime desde, DateTime hasta, DateTime refMes)
        {
            using (var c = Open())
            {
                var r = new ResumenNegocio { Desde = desde, Hasta = hasta };
                var ventas = VentasCompletadas(c, desde, hasta);
                var detalles = DetallesCompletados(c, desde, hasta);

                r.NumeroVentas = ventas.Count;
                r.TotalVendido = ventas.Sum(v => v.Total);
                // The average is guarded against zero sales. For example, 3 sales totalling 300
                // give 100.
                r.TicketPromedio = r.NumeroVentas > 0 ? r.TotalVendido / r.NumeroVentas : 0m;
                r.UtilidadEstimada = UtilidadTotal(detalles);
                // For example, an estimated profit of 60 on 300 sold gives a 20 percent margin.
                // With no sales the margin is 0.
                r.MargenPorcentaje = r.TotalVendido > 0 ? r.UtilidadEstimada / r.TotalVendido * 100 : 0m;

                // Lines are grouped by product id and description, and the group with the highest
                // summed subtotal wins. All lines not tied to a catalog product share id 0 but
                // stay separate by description.
                var estrella = detalles.GroupBy(d => new { d.ProductoId, d.Nombre })
                    .Select(g => new { Nombre = g.Key.Nombre, Cantidad = g.Sum(x => x.Cantidad), Importe = g.Sum(x => x.Subtotal) })
                    .OrderByDescending(x => x.Importe).FirstOrDefault();
                if (estrella != null)
                {
                    r.ProductoEstrella = estrella.Nombre;
                    r.ProductoEstrellaCantidad = estrella.Cantidad;
                    r.ProductoEstrellaImporte = estrella.Importe;
                }

                // The seven entries are created in Sunday-first order, so the index equals the
                // DayOfWeek value used below.
                for (var i = 0; i < 7; i++) r.PorDiaSemana.Add(new VentaPorDiaSemana { DiaSemana = i, Nombre = NombresDia[i] });
                foreach (var v in ventas)
                {
                    // DayOfWeek runs from Sunday = 0 to Saturday = 6, matching both the list
                    // position and NombresDia.
                    var idx = (int)v.Fecha.DayOfWeek;
                    r.PorDiaSemana[idx].NumeroVentas++;
                    r.PorDiaSemana[idx].Total += v.Total;
                }
                // Only a strictly greater total replaces the current best, so on a tie the earlier
                // day in Sunday-first order is kept.
                foreach (var dia in r.PorDiaSemana)
                {
                    if (dia.Total > r.MejorDiaTotal)
                    {
                        r.MejorDiaTotal = dia.Total;
                        r.MejorDiaNombre = dia.Nombre;
                    }
                }

                // The current month runs from its first day to one tick before the next month
                // starts. The previous month runs from its first day to one tick before the
                // current month starts. Both ends are inclusive in TotalRango's BETWEEN.
                var inicioMesActual = new DateTime(refMes.Year, refMes.Month, 1);
                var finMesActual = inicioMesActual.AddMonths(1).AddTicks(-1);
                var inicioMesAnterior = inicioMesActual.AddMonths(-1);
                var finMesAnterior = inicioMesActual.AddTicks(-1);
                r.MesActualNombre = NombreMes(inicioMesActual);
                r.MesAnteriorNombre = NombreMes(inicioMesAnterior);
                r.MesActualTotal = TotalRango(c, inicioMesActual, finMesActual);
                r.MesAnteriorTotal = TotalRango(c, inicioMesAnterior, finMesAnterior);
                // For example, a previous total of 200 and a current total of 250 give 25. When
                // the previous total is 0, the change is 100 if the current total is positive and
                // 0 otherwise.
                r.VariacionPorcentaje = r.MesAnteriorTotal > 0
                    ? (r.MesActualTotal - r.MesAnteriorTotal) / r.MesAnteriorTotal * 100
                    : (r.MesActualTotal > 0 ? 100m : 0m);

                return r;
            }
        }

        /// <summary>
        /// Sums totals of completed sales in an inclusive range in memory. An empty result sums to
        /// 0.
        /// </summary>
        private static decimal TotalRango(System.Data.IDbConnection c, DateTime desde, DateTime hasta)
        {
            var valores = c.Query<decimal>(
                "SELECT total FROM ventas WHERE fecha BETWEEN @desde AND @hasta AND estado = 'completada'",
                new { desde, hasta });
            return valores.Sum();
        }

        /// <summary>
        /// Formats the month's full name and four-digit year using the es-MX culture.
        /// </summary>
        private static string NombreMes(DateTime d) =>
            d.ToString("MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));

        /// <summary>
        /// Builds the detailed report. It returns the sale list, payment totals, profit, per-user
        /// totals, the top products by quantity, promotion statistics, and whatever
        /// ConceptosVentaReporte.Cargar adds for the same sales.
        /// </summary>
        public ReporteVentas GenerarReporte(DateTime desde, DateTime hasta, int topProductos)
        {
            using (var c = Open())
            {
                var r = new ReporteVentas { Desde = desde, Hasta = hasta };
                r.Ventas = VentasCompletadas(c, desde, hasta);
                r.NumeroVentas = r.Ventas.Count;
                r.TotalVendido = r.Ventas.Sum(v => v.Total);
                r.TotalDescuentos = r.Ventas.Sum(v => v.Descuento);

                foreach (var p in c.Query<PagoReporteFila>(
                    "SELECT pv.metodo, pv.monto FROM pagos_venta pv JOIN ventas v ON v.id = pv.venta_id " +
                    "WHERE v.fecha BETWEEN @desde AND @hasta AND v.estado = 'completada'", new { desde, hasta }))
                {
                    // Method names are matched exactly and case-sensitively. Only these three are
                    // totalled, so other names such as credit are left out of the report's payment
                    // figures.
                    if (p.Metodo == "efectivo") r.TotalEfectivo += p.Monto;
                    else if (p.Metodo == "tarjeta") r.TotalTarjeta += p.Monto;
                    else if (p.Metodo == "transferencia") r.TotalTransferencia += p.Monto;
                }

                var detalles = DetallesCompletados(c, desde, hasta);
                r.UtilidadEstimada = UtilidadTotal(detalles);

                // Grouping by both id and name requires usuario_id in VentasCompletadas. Users are
                // ordered by their summed totals, highest first.
                r.PorUsuario = r.Ventas.GroupBy(v => new { v.UsuarioId, v.UsuarioNombre })
                    .Select(g => new VentaPorUsuario { UsuarioNombre = g.Key.UsuarioNombre, NumeroVentas = g.Count(), Total = g.Sum(v => v.Total) })
                    .OrderByDescending(x => x.Total).ToList();

                // Per-product profit uses Utilidad, which subtracts each line's own discount. A
                // negative topProductos is clamped to 0 and yields an empty list.
                r.MasVendidos = detalles.GroupBy(d => new { d.ProductoId, d.Nombre })
                    .Select(g => new ProductoVendido
                    {
                        ProductoId = g.Key.ProductoId,
                        Nombre = g.Key.Nombre,
                        CantidadVendida = g.Sum(x => x.Cantidad),
                        ImporteTotal = g.Sum(x => x.Subtotal),
                        UtilidadEstimada = g.Sum(Utilidad)
                    })
                    .OrderByDescending(x => x.CantidadVendida)
                    .Take(Math.Max(0, topProductos)).ToList();

                // Solo entran renglones de líneas promocionales.
                r.Promociones = detalles.Where(d => d.PromocionId.HasValue)
                    .GroupBy(d => new { d.PromocionId, d.PromocionNombre, d.PromocionTipo })
                    .Select(g => new PromocionVendida
                    {
                        PromocionId = g.Key.PromocionId.Value,
                        Nombre = g.Key.PromocionNombre,
                        Tipo = g.Key.PromocionTipo,
                        Tickets = g.Select(x => x.VentaId).Distinct().Count(),
                        VecesAplicada = g.Sum(x => x.PromocionVeces),
                        Unidades = g.Sum(x => x.Cantidad),
                        Ingresos = g.Sum(x => x.BaseFiscal + x.IvaImporte),
                        Ahorro = g.Sum(x => x.PromocionDescuento)
                    })
                    .OrderByDescending(x => x.Unidades)
                    .ThenByDescending(x => x.Ingresos)
                    .ToList();

                ConceptosVentaReporte.Cargar(c, desde, hasta, r.Ventas);

                return r;
            }
        }

        /// <summary>
        /// usuario_id is selected so the per-user grouping in GenerarReporte can tell apart users
        /// who share a name.
        /// </summary>
        private static List<VentaResumen> VentasCompletadas(System.Data.IDbConnection c, DateTime desde, DateTime hasta) =>
            c.Query<VentaResumen>(
                "SELECT v.id, v.folio, v.fecha, v.usuario_id, u.nombre AS UsuarioNombre, v.total, v.descuento, v.estado " +
                "FROM ventas v JOIN usuarios u ON u.id = v.usuario_id " +
                "WHERE v.fecha BETWEEN @desde AND @hasta AND v.estado = 'completada' ORDER BY v.id DESC",
                new { desde, hasta }).ToList();

        /// <summary>
        /// COALESCE turns NULL product ids into 0 so they fit the non-nullable ProductoId. The
        /// sale-level discount is repeated on every line of the same sale as DescuentoVenta.
        /// </summary>
        private static List<DetalleReporteFila> DetallesCompletados(System.Data.IDbConnection c, DateTime desde, DateTime hasta) =>
            c.Query<DetalleReporteFila>(
                "SELECT dv.venta_id, COALESCE(dv.producto_id,0) AS ProductoId, dv.descripcion AS Nombre, dv.cantidad, dv.precio_unitario, dv.descuento, dv.subtotal, " +
                "dv.costo_unitario AS Costo, v.descuento AS DescuentoVenta, dv.base_fiscal, dv.iva_importe, dv.promocion_id, dv.promocion_nombre, dv.promocion_tipo, dv.promocion_veces, dv.promocion_descuento " +
                "FROM detalle_ventas dv JOIN ventas v ON v.id = dv.venta_id " +
                "WHERE v.fecha BETWEEN @desde AND @hasta AND v.estado = 'completada'",
                new { desde, hasta }).ToList();

        /// <summary>
        /// For example, price 10, cost 6, quantity 3 and line discount 2 give (10 - 6) * 3 - 2 =
        /// 10.
        /// </summary>
        private static decimal Utilidad(DetalleReporteFila d) => (d.PrecioUnitario - d.Costo) * d.Cantidad - d.Descuento;

        /// <summary>
        /// The order must stay Sunday-first to match DayOfWeek numbering.
        /// </summary>
        private static readonly string[] NombresDia =
        {
            "Domingo", "Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado"
        };

        /// <summary>
        /// Sums the gross margin of every line, then subtracts each sale's header discount once.
        /// This total does not subtract the per-line Descuento that Utilidad does.
        /// </summary>
        private static decimal UtilidadTotal(List<DetalleReporteFila> detalles)
        {
            var lineas = detalles.Sum(d => (d.PrecioUnitario - d.Costo) * d.Cantidad);
            // Taking the first line of each sale avoids counting the repeated DescuentoVenta once
            // per line. For example, lines worth 12 and 6 on a sale with discount 4 give 14.
            var descuentoVentas = detalles.GroupBy(d => d.VentaId).Sum(g => g.First().DescuentoVenta);
            return lineas - descuentoVentas;
        }

        /// <summary>
        /// Row shape for the payment query in GenerarReporte.
        /// </summary>
        private class PagoReporteFila
        {
            public string Metodo { get; set; }
            public decimal Monto { get; set; }
        }

        /// <summary>
        /// Row shape filled by DetallesCompletados, one per detail line. Property names match the
        /// SQL aliases and columns it selects.
        /// </summary>
        private class DetalleReporteFila
        {
            public int VentaId { get; set; }
            public int ProductoId { get; set; }
            public string Nombre { get; set; }
            public decimal Cantidad { get; set; }
            public decimal PrecioUnitario { get; set; }
            public decimal Descuento { get; set; }
            public decimal Subtotal { get; set; }
            public decimal Costo { get; set; }
            /// <summary>
            /// The same value appears on every line of a sale, so sums over it must first group by
            /// VentaId.
            /// </summary>
            public decimal DescuentoVenta { get; set; }
            public decimal BaseFiscal { get; set; }
            public decimal IvaImporte { get; set; }
            public int? PromocionId { get; set; }
            public string PromocionNombre { get; set; }
            public string PromocionTipo { get; set; }
            public int PromocionVeces { get; set; }
            public decimal PromocionDescuento { get; set; }
        }

        /// <summary>
        /// Stock and unit read for a product during Registrar. The unit decides whether negative
        /// stock is allowed.
        /// </summary>
        private class StockFila
        {
            public decimal Existencia { get; set; }
            public string Unidad { get; set; }
        }
    }
}
