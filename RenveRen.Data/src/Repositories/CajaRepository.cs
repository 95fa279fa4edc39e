/*
 * Manages cash-register shifts: opening a session, recording cash movements into it, summarizing
 * its sales and payments, and closing it with a stored cut. Each public method opens its own
 * connection, and AbrirCajaEnEquipo and CerrarCaja also run inside a transaction so their checks
 * and writes commit together or not at all. The open-session guards sit inside the INSERT or
 * UPDATE statements themselves, and affected-row counts decide whether to continue or throw
 * InvalidOperationException. The private CalcularResumen overload takes the caller's connection
 * and transaction, so CerrarCaja reads totals inside the same transaction that closes the session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using RenveRen.Core.Dtos;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Data.Repositories
{
    public class CajaRepository : RepositoryBase, ICajaRepository
    {
        /// <summary>
        /// This shared prefix ends in a space so callers append a WHERE clause directly; the inner
        /// JOIN drops any session whose user row is missing.
        /// </summary>
        private const string SelectSesion =
            "SELECT s.id, s.usuario_id, s.fecha_apertura, s.monto_inicial, s.fecha_cierre, s.estado, " +
            "u.nombre AS UsuarioNombre FROM caja_sesiones s JOIN usuarios u ON u.id = s.usuario_id ";

        public CajaRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Returns the newest open session of any user, or null when none is open.
        /// </summary>
        public CajaSesion ObtenerAbierta()
        {
            using (var cn = Open())
                return cn.QueryFirstOrDefault<CajaSesion>(
                    SelectSesion + "WHERE s.estado = 'abierta' ORDER BY s.id DESC LIMIT 1");
        }

        /// <summary>
        /// Same as ObtenerAbierta but limited to one user; null when that user has no open session.
        /// </summary>
        public CajaSesion ObtenerAbiertaPorUsuario(int usuarioId)
        {
            using (var cn = Open())
                return cn.QueryFirstOrDefault<CajaSesion>(
                    SelectSesion + "WHERE s.estado = 'abierta' AND s.usuario_id = @usuarioId ORDER BY s.id DESC LIMIT 1",
                    new { usuarioId });
        }

        /// <summary>
        /// All open sessions, oldest first by id; an empty list when none.
        /// </summary>
        public List<CajaSesion> ListarAbiertas()
        {
            using (var cn = Open())
                return cn.Query<CajaSesion>(
                    SelectSesion + "WHERE s.estado = 'abierta' ORDER BY s.id").AsList();
        }

        public CajaSesion ObtenerPorId(int id)
        {
            using (var cn = Open())
                return cn.QueryFirstOrDefault<CajaSesion>(
                    SelectSesion + "WHERE s.id = @id", new { id });
        }

        /// <summary>
        /// Opens a shift with no machine recorded, so the red_cajas check and insert are skipped.
        /// </summary>
        public int AbrirCaja(int usuarioId, decimal montoInicial)
        {
            return AbrirCajaEnEquipo(usuarioId, montoInicial, null);
        }

        /// <summary>
        /// Any exception before Commit leaves the transaction uncommitted, so disposing it discards
        /// the session row and opening movement already inserted.
        /// </summary>
        public int AbrirCajaEnEquipo(int usuarioId, decimal montoInicial, string equipo)
        {
            using (var cn = Open())
            using (var tx = cn.BeginTransaction())
            {
                DateTime ahora = DateTime.Now;

                // La condición de "usuario sin caja abierta" se decide dentro del único INSERT que
                // escribe el turno, y pasa por el mismo lock de escritura que la pregunta. No hay
                // ventana entre el chequeo previo y la apertura: dos cajeros pulsando "Abrir" a la
                // vez, o dos PCs de la red, nunca consiguen un segundo turno del mismo responsable.
                int afectadas = cn.Execute(
                    "INSERT INTO caja_sesiones (usuario_id, fecha_apertura, monto_inicial, estado) " +
                    "SELECT @usuarioId, @ahora, @montoInicial, 'abierta' " +
                    "WHERE NOT EXISTS (SELECT 1 FROM caja_sesiones " +
                    "                  WHERE usuario_id = @usuarioId AND estado = 'abierta')",
                    new { usuarioId, ahora, montoInicial }, tx);
                // Zero rows means NOT EXISTS found an open session for this user, so nothing was
                // inserted.
                if (afectadas != 1)
                    throw new InvalidOperationException("Usted ya tiene una caja abierta.");

                // Read on the same connection and transaction right after the INSERT, this is the
                // new session's rowid.
                int id = cn.ExecuteScalar<int>("SELECT last_insert_rowid();", transaction: tx);
                // The opening amount is also stored as an 'apertura' movement; CalcularResumen
                // reads only 'entrada' and 'salida' rows, so this row never enters TotalEntradas.
                cn.Execute(
                    "INSERT INTO movimientos_caja (caja_sesion_id, tipo, monto, motivo, usuario_id, fecha) " +
                    "VALUES (@id, 'apertura', @montoInicial, 'Apertura de caja', @usuarioId, @ahora)",
                    new { id, montoInicial, usuarioId, ahora }, tx);

                // Si el turno se abre desde un equipo concreto de la red, se comprueba que ese
                // equipo no tenga ya otro turno abierto y se registra qué equipo es.
                if (equipo != null)
                {
                    // The session just inserted has no red_cajas row yet, so the count covers only
                    // other open sessions tied to this machine; a nonzero count throws and the
                    // whole opening is rolled back.
                    int otros = cn.ExecuteScalar<int>(
                        "SELECT COUNT(*) FROM red_cajas r JOIN caja_sesiones s ON s.id=r.caja_id " +
                        "WHERE r.equipo=@equipo AND s.estado='abierta'", new { equipo }, tx);
                    if (otros != 0)
                        throw new InvalidOperationException("Este equipo ya tiene un turno abierto.");

                    cn.Execute("INSERT INTO red_cajas(caja_id,equipo) VALUES (@id,@equipo)",
                        new { id, equipo }, tx);
                }
                tx.Commit();
                return id;
            }
        }

        /// <summary>
        /// Throws when the guarded INSERT writes nothing, that is, when the session is missing,
        /// closed or belongs to a different UsuarioId; an unset Fecha is stored as the current
        /// local time.
        /// </summary>
        public void RegistrarMovimiento(MovimientoCaja m)
        {
            using (var cn = Open())
                // La comprobación de que la sesión está abierta y es del mismo cajero se hace
                // dentro del INSERT, no en un SELECT aparte: así un cambio entre la revisión y
                // la grabación no puede acabar metiendo movimientos en una caja ya cerrada.
                if (cn.Execute(
                        "INSERT INTO movimientos_caja (caja_sesion_id, tipo, monto, motivo, usuario_id, fecha) " +
                        "SELECT @CajaSesionId, @Tipo, @Monto, @Motivo, @UsuarioId, @Fecha " +
                        "WHERE EXISTS (SELECT 1 FROM caja_sesiones " +
                        "              WHERE id = @CajaSesionId AND usuario_id = @UsuarioId " +
                        "                AND estado = 'abierta')",
                        new { m.CajaSesionId, m.Tipo, m.Monto, m.Motivo, m.UsuarioId,
                              Fecha = m.Fecha == default(System.DateTime) ? System.DateTime.Now : m.Fecha }) != 1)
                    throw new InvalidOperationException("La caja ya no está abierta o no pertenece al usuario actual.");
        }

        /// <summary>
        /// Returns every movement of the session, the 'apertura' row included, in insertion order.
        /// </summary>
        public List<MovimientoCaja> ListarMovimientos(int cajaSesionId)
        {
            using (var cn = Open())
                return cn.Query<MovimientoCaja>(
                    "SELECT id, caja_sesion_id, tipo, monto, motivo, usuario_id, fecha " +
                    "FROM movimientos_caja WHERE caja_sesion_id = @cajaSesionId ORDER BY id",
                    new { cajaSesionId }).AsList();
        }

        public ResumenCorte CalcularResumen(int cajaSesionId)
        {
            using (var cn = Open())
                return CalcularResumen(cn, null, cajaSesionId);
        }

        /// <summary>
        /// Returns null when the session id does not exist. Example: completed sales of 100 and 50
        /// give NumeroVentas 2 and TotalVentas 150.
        /// </summary>
        private static ResumenCorte CalcularResumen(IDbConnection c, IDbTransaction tx, int cajaSesionId)
        {
            var sesion = c.QueryFirstOrDefault<CajaSesion>(
                SelectSesion + "WHERE s.id = @id", new { id = cajaSesionId }, tx);
            if (sesion == null) return null;

            var r = new ResumenCorte
            {
                CajaSesionId = cajaSesionId,
                CajeroNombre = sesion.UsuarioNombre,
                FechaApertura = sesion.FechaApertura,
                MontoInicial = sesion.MontoInicial
            };

            // Se cuentan sólo las ventas completadas.
            foreach (decimal t in c.Query<decimal>(
                "SELECT total FROM ventas WHERE caja_sesion_id = @id AND estado = 'completada'",
                new { id = cajaSesionId }, tx))
            {
                r.NumeroVentas++;
                r.TotalVentas += t;
            }

            // Los pagos en efectivo se cuentan aunque su venta no esté completada; los de los
            // demás métodos, sólo si la venta está completada.
            foreach (PagoVenta p in c.Query<PagoVenta>(
                "SELECT pv.metodo, pv.monto FROM pagos_venta pv " +
                "JOIN ventas v ON v.id = pv.venta_id " +
                "WHERE v.caja_sesion_id = @id AND (v.estado = 'completada' OR pv.metodo = 'efectivo')",
                new { id = cajaSesionId }, tx))
            {
                // Payment methods other than these three strings are read but added to no total;
                // the comparison is exact and case-sensitive.
                if (p.Metodo == "efectivo") r.TotalEfectivo += p.Monto;
                else if (p.Metodo == "tarjeta") r.TotalTarjeta += p.Monto;
                else if (p.Metodo == "transferencia") r.TotalTransferencia += p.Monto;
            }

            // Only 'entrada' and 'salida' rows are summed; the 'apertura' movement is left out
            // here, and the opening amount reaches the summary only through MontoInicial.
            foreach (MovimientoCaja m in c.Query<MovimientoCaja>(
                "SELECT tipo, monto FROM movimientos_caja WHERE caja_sesion_id = @id AND tipo IN ('entrada','salida')",
                new { id = cajaSesionId }, tx))
            {
                if (m.Tipo == "entrada") r.TotalEntradas += m.Monto;
                else if (m.Tipo == "salida") r.TotalSalidas += m.Monto;
            }
            return r;
        }

        public CorteCaja CerrarCaja(int cajaSesionId, decimal efectivoReal, int usuarioId)
        {
            using (var cn = Open())
            using (var tx = cn.BeginTransaction())
            {
                // A missing, closed or foreign session fails here with its own message before any
                // summary is computed, which also means CalcularResumen below finds the row and
                // does not return null.
                int filas = cn.ExecuteScalar<int>(
                    "SELECT COUNT(1) FROM caja_sesiones WHERE id = @cajaSesionId AND usuario_id = @usuarioId AND estado = 'abierta'",
                    new { cajaSesionId, usuarioId }, tx);
                if (filas != 1)
                    throw new InvalidOperationException("La caja no existe, ya fue cerrada o pertenece a otro usuario.");

                ResumenCorte r = CalcularResumen(cn, tx, cajaSesionId);
                decimal esperado = r.EfectivoEsperado;
                // Positive means more cash was counted than expected, negative means short; e.g.
                // expected 1250 and counted 1200 gives -50.
                decimal diferencia = efectivoReal - esperado;

                // El cierre comprueba de nuevo que la caja sigue abierta y que es de este
                // usuario. Si entre la lectura (de arriba) y esta orden cambió algo, 0 filas
                // afectadas, y se aborta: nunca queda grabado un corte de una caja sin cerrar.
                DateTime ahora = DateTime.Now;
                int afectadas = cn.Execute(
                    "UPDATE caja_sesiones SET estado = 'cerrada', fecha_cierre = @ahora " +
                    "WHERE id = @cajaSesionId AND usuario_id = @usuarioId AND estado = 'abierta'",
                    new { ahora, cajaSesionId, usuarioId }, tx);
                if (afectadas != 1)
                    throw new InvalidOperationException("La caja ya fue cerrada por otra operación.");

                // The cut stores the totals computed inside this same transaction, so they match
                // the session state at closing time.
                int idCorte = cn.ExecuteScalar<int>(
                    "INSERT INTO cortes_caja (caja_sesion_id, fecha, total_ventas, total_efectivo, total_tarjeta, total_transferencia, efectivo_esperado, efectivo_real, diferencia, usuario_id) " +
                    "VALUES (@cajaSesionId, @ahora, @TotalVentas, @TotalEfectivo, @TotalTarjeta, @TotalTransferencia, @esperado, @efectivoReal, @diferencia, @usuarioId); " +
                    "SELECT last_insert_rowid();",
                    new {
                        cajaSesionId, ahora,
                        r.TotalVentas, r.TotalEfectivo, r.TotalTarjeta, r.TotalTransferencia,
                        esperado, efectivoReal, diferencia, usuarioId
                    }, tx);

                tx.Commit();
                // The returned cut is built from local values rather than re-read; MontoInicial,
                // FechaApertura and the cashier name come from the summary.
                return new CorteCaja
                {
                    Id = idCorte,
                    CajaSesionId = cajaSesionId,
                    Fecha = ahora,
                    TotalVentas = r.TotalVentas,
                    TotalEfectivo = r.TotalEfectivo,
                    TotalTarjeta = r.TotalTarjeta,
                    TotalTransferencia = r.TotalTransferencia,
                    EfectivoEsperado = esperado,
                    EfectivoReal = efectivoReal,
                    Diferencia = diferencia,
                    UsuarioId = usuarioId,
                    UsuarioNombre = r.CajeroNombre,
                    MontoInicial = r.MontoInicial,
                    FechaApertura = r.FechaApertura
                };
            }
        }

        /// <summary>
        /// BETWEEN includes both ends; the LEFT JOIN keeps cuts whose session row is missing,
        /// leaving their opening fields unfilled.
        /// </summary>
        public List<CorteCaja> ListarCortes(DateTime desde, DateTime hasta)
        {
            using (var cn = Open())
                return cn.Query<CorteCaja>(
                    "SELECT cc.id, cc.caja_sesion_id, cc.fecha, cc.total_ventas, cc.total_efectivo, " +
                    "cc.total_tarjeta, cc.total_transferencia, cc.efectivo_esperado, cc.efectivo_real, cc.diferencia, " +
                    "cc.usuario_id, u.nombre AS UsuarioNombre, s.monto_inicial AS MontoInicial, s.fecha_apertura AS FechaApertura " +
                    "FROM cortes_caja cc JOIN usuarios u ON u.id = cc.usuario_id " +
                    "LEFT JOIN caja_sesiones s ON s.id = cc.caja_sesion_id " +
                    "WHERE cc.fecha BETWEEN @desde AND @hasta ORDER BY cc.id DESC",
                    new { desde, hasta }).AsList();
        }
    }
}
