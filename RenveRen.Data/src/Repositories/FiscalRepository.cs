/*
 * Stores electronic invoices (comprobantes), the provider operations queued for them, and their
 * events, relations and files, using Dapper queries on connections from Open(). Each creation
 * method validates its input and inserts the invoice idempotently by environment and idempotency
 * key. It then adds the operation, sale relations or retry link in the same transaction, so
 * replaying a request returns the first row's id rather than creating a duplicate. A worker claims
 * pending operations with ReclamarSiguienteOperacion, which records a lock owner and expiry. It
 * closes them with the Completar, Reprogramar or Fallar methods, which can also update the invoice
 * atomically. Invoice updates require an expected current state, and moving an invoice to
 * cancelado or error deactivates its relations so its sales can be invoiced again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Data.Repositories
{
    /// <summary>
    /// Every public method opens its own connection and disposes it before returning. Multi-step
    /// writes share one transaction, and any exception before Commit leaves the block without
    /// committing, so that work is discarded.
    /// </summary>
    public class FiscalRepository : RepositoryBase, IFiscalRepository
    {
        /// <summary>
        /// The factory is only passed on to the base class, which is where Open() gets its
        /// connections.
        /// </summary>
        public FiscalRepository(IDbConnectionFactory factory)
            : base(factory)
        {
        }

        /// <summary>
        /// Returns null when no row has the id, because it uses QueryFirstOrDefault.
        /// </summary>
        public FiscalComprobante ObtenerComprobantePorId(int id)
        {
            using (var c = Open())
            {
                return c.QueryFirstOrDefault<FiscalComprobante>(
                    "SELECT * FROM fiscal_comprobantes WHERE id = @id",
                    new { id });
            }
        }

        /// <summary>
        /// Finds the invoice for a sale, whether the sale is linked directly through venta_id or
        /// through a fiscal_relaciones row, as with a global invoice.
        /// </summary>
        public FiscalComprobante ObtenerComprobantePorVenta(int ventaId)
        {
            // The ORDER BY puts live matches first: rows whose estado is not cancelado or error
            // and that hold the sale directly or through an active relation. Newer ids come next.
            // For example, if sale 9 has invoice 4 in error and invoice 6 live through an active
            // global relation, invoice 6 is returned. If both are dead, the higher id, 6, is
            // returned.
            const string sql =
                "SELECT fc.* FROM fiscal_comprobantes fc WHERE fc.venta_id = @ventaId OR EXISTS (SELECT 1 FROM fiscal_relaciones fr WHERE fr.comprobante_id = fc.id AND fr.venta_id = @ventaId) ORDER BY CASE WHEN fc.estado NOT IN ('cancelado','error') AND (fc.venta_id = @ventaId OR EXISTS (SELECT 1 FROM fiscal_relaciones activa WHERE activa.comprobante_id=fc.id AND activa.venta_id=@ventaId AND activa.activa=1)) THEN 0 ELSE 1 END, fc.id DESC LIMIT 1";
            using (var c = Open())
            {
                return c.QueryFirstOrDefault<FiscalComprobante>(
                    sql,
                    new { ventaId });
            }
        }

        public FiscalComprobante ObtenerComprobantePorUuid(string uuid)
        {
            // A null, empty or blank uuid returns null without querying, and a non-blank one is
            // trimmed before the exact match.
            if (string.IsNullOrWhiteSpace(uuid))
            {
                return null;
            }

            using (var c = Open())
            {
                return c.QueryFirstOrDefault<FiscalComprobante>(
                    "SELECT * FROM fiscal_comprobantes WHERE uuid = @uuid",
                    new { uuid = uuid.Trim() });
            }
        }

        /// <summary>
        /// Lists invoices newest first. The date bounds are inclusive and optional, and a null or
        /// empty estado means any state.
        /// </summary>
        public List<FiscalComprobante> ListarComprobantes(
            DateTime? desde,
            DateTime? hasta,
            string estado,
            int limite)
        {
            // Keeps the page size between 1 and 500. Zero or a negative value becomes 100, 50
            // stays 50, and 1000 becomes 500.
            limite = limite < 1 ? 100 : Math.Min(limite, 500);

            // Each filter has the form "@param IS NULL OR ..." so that one fixed statement serves
            // every combination of filters.
            const string sql =
                @"SELECT * FROM fiscal_comprobantes
                  WHERE (@desde IS NULL OR fecha_creacion >= @desde)
                    AND (@hasta IS NULL OR fecha_creacion <= @hasta)
                    AND (@estado IS NULL OR @estado = '' OR estado = @estado)
                  ORDER BY id DESC
                  LIMIT @limite";

            using (var c = Open())
            {
                return c.Query<FiscalComprobante>(
                    sql,
                    new { desde, hasta, estado, limite }).AsList();
            }
        }

        /// <summary>
        /// Creates a standalone invoice. Because InsertarComprobante ignores a conflicting
        /// idempotency key, a repeated call with the same environment, key and hashes returns the
        /// existing id.
        /// </summary>
        public int CrearComprobante(FiscalComprobante comprobante)
        {
            ValidarComprobante(comprobante);

            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // The returned id may belong to a row inserted by an earlier call with the same
                // key. InsertarComprobante throws if that row's hashes or global fields differ.
                int id = InsertarComprobante(c, tx, comprobante);
                tx.Commit();
                // Id is set again after Commit, so the caller's object carries the stored id only
                // once the transaction has succeeded.
                comprobante.Id = id;
                return id;
            }
        }

        /// <summary>
        /// Inserts the invoice and its first operation atomically, so an invoice is never left
        /// without its queued operation, and an operation never exists without its invoice.
        /// </summary>
        public int CrearComprobanteConOperacion(
            FiscalComprobante comprobante,
            FiscalOperacion operacion)
        {
            ValidarComprobante(comprobante);
            if (operacion == null)
            {
                throw new ArgumentNullException("operacion");
            }

            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // The operation is bound to the invoice id before InsertarOperacion runs, because
                // that method rejects ComprobanteId <= 0 and looks up its key within this invoice.
                int comprobanteId = InsertarComprobante(c, tx, comprobante);
                operacion.ComprobanteId = comprobanteId;
                InsertarOperacion(c, tx, operacion);
                tx.Commit();
                comprobante.Id = comprobanteId;
                return comprobanteId;
            }
        }

        /// <summary>
        /// Creates a new individual invoice that replaces comprobanteErrorId, which must be an
        /// invoice for the same sale rejected with estado error. It links the two with a
        /// reintento_de relation and queues the new invoice's operation.
        /// </summary>
        public int CrearReintentoConOperacion(
            int comprobanteErrorId,
            FiscalComprobante comprobante,
            FiscalOperacion operacion)
        {
            ValidarComprobante(comprobante);
            if (operacion == null)
            {
                throw new ArgumentNullException("operacion");
            }
            // Only a non-global invoice with a direct VentaId can be retried here. Global retries
            // go through CrearReintentoGlobalConOperacion.
            if (comprobante.EsGlobal || !comprobante.VentaId.HasValue)
            {
                throw new ArgumentException("El reintento individual requiere una venta directa.", "comprobante");
            }

            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // The insert runs before the checks because the checks need the new id:
                // ExigirReintentoPersistido compares it with the rejected id, and the occupancy
                // query excludes it. A failed check throws before Commit, so the insert is
                // discarded.
                int comprobanteId = InsertarComprobante(c, tx, comprobante);
                var origen = ExigirOrigenDeReintento(c, tx, comprobanteErrorId);
                // The rejected invoice must also be individual and hold the same sale. For
                // example, a retry for sale 12 cannot point at a rejected invoice for sale 15.
                if (origen.EsGlobal ||
                    !origen.VentaId.HasValue ||
                    origen.VentaId.Value != comprobante.VentaId.Value)
                {
                    throw new InvalidOperationException("El comprobante rechazado no corresponde a esta factura individual.");
                }
                // Fails if the idempotency key resolved to the rejected row itself, or if the new
                // row is not in pendiente_envio. That second case happens with a replay of a retry
                // that has already moved on, or when the caller left Estado blank and it defaulted
                // to borrador.
                ExigirReintentoPersistido(c, tx, comprobanteId, comprobanteErrorId);
                // Another live invoice, individual or global through an active link, must not
                // already hold the sale. This invoice is excluded by id.
                int ventaOcupada = c.ExecuteScalar<int>(
                    "SELECT (SELECT COUNT(1) FROM fiscal_comprobantes WHERE venta_id=@ventaId AND id<>@comprobanteId AND estado NOT IN ('cancelado','error')) + (SELECT COUNT(1) FROM fiscal_relaciones fr JOIN fiscal_comprobantes fc ON fc.id=fr.comprobante_id WHERE fr.venta_id=@ventaId AND fr.activa=1 AND fc.estado NOT IN ('cancelado','error') AND fr.comprobante_id<>@comprobanteId)",
                    new { ventaId = comprobante.VentaId.Value, comprobanteId },
                    tx);
                // The first subquery counts other live individual invoices on the sale, and the
                // second counts live invoices holding it through an active relation. Any non-zero
                // total blocks the retry.
                if (ventaOcupada > 0)
                {
                    throw new InvalidOperationException(
                        "La venta ya pertenece a otro CFDI vigente.");
                }
                // Order matters: the operation is inserted before the retry link, and both are
                // inside the transaction, so a key conflict in InsertarOperacion discards the
                // invoice as well.
                operacion.ComprobanteId = comprobanteId;
                InsertarOperacion(c, tx, operacion);
                // The retry link is stored inactive, so it never counts as holding the sale in the
                // occupancy queries, which filter on activa=1.
                InsertarRelacionReintento(c, tx, comprobanteId, comprobanteErrorId, comprobante.FechaCreacion);
                tx.Commit();
                comprobante.Id = comprobanteId;
                return comprobanteId;
            }
        }

        /// <summary>
        /// Public entry for a first global invoice; a null retry id means no rejected invoice is
        /// checked or linked.
        /// </summary>
        public int CrearComprobanteGlobalConOperacion(
            FiscalComprobante comprobante,
            FiscalOperacion operacion,
            IList<int> ventaIds)
        {
            return CrearComprobanteGlobalConOperacionInterno(
                null,
                comprobante,
                operacion,
                ventaIds);
        }

        /// <summary>
        /// Public entry for retrying a rejected global invoice. The sale list must match the
        /// rejected invoice's exactly.
        /// </summary>
        public int CrearReintentoGlobalConOperacion(
            int comprobanteErrorId,
            FiscalComprobante comprobante,
            FiscalOperacion operacion,
            IList<int> ventaIds)
        {
            return CrearComprobanteGlobalConOperacionInterno(
                comprobanteErrorId,
                comprobante,
                operacion,
                ventaIds);
        }

        /// <summary>
        /// Shared body for new and retried global invoices. It validates the sale list, inserts the
        /// invoice, checks the retry source when there is one, then either verifies the relations
        /// of a replayed request or claims the sales for this invoice. Finally it queues the
        /// operation.
        /// </summary>
        private int CrearComprobanteGlobalConOperacionInterno(
            int? comprobanteErrorId,
            FiscalComprobante comprobante,
            FiscalOperacion operacion,
            IList<int> ventaIds)
        {
            ValidarComprobante(comprobante);
            if (operacion == null)
            {
                throw new ArgumentNullException("operacion");
            }
            if (ventaIds == null)
            {
                throw new ArgumentNullException("ventaIds");
            }
            if (!comprobante.EsGlobal)
            {
                throw new ArgumentException(
                    "El comprobante debe estar marcado como factura global.",
                    "comprobante");
            }
            if (comprobante.VentaId.HasValue)
            {
                throw new ArgumentException(
                    "Una factura global se relaciona mediante su lista de ventas y no admite VentaId directo.",
                    "comprobante");
            }

            // The list is copied, so sorting it does not change the caller's list.
            var ventas = ventaIds.ToList();
            // An empty list, or any id of zero or below, is rejected before touching the database.
            if (ventas.Count == 0 || ventas.Any(id => id <= 0))
            {
                throw new ArgumentException(
                    "La factura global requiere ventas válidas.",
                    "ventaIds");
            }
            // Duplicates are rejected rather than collapsed. For example, [4, 4, 9] has 2 distinct
            // values against a count of 3, so it throws.
            if (ventas.Distinct().Count() != ventas.Count)
            {
                throw new ArgumentException(
                    "Una venta no puede repetirse dentro de la factura global.",
                    "ventaIds");
            }
            // Sorting is required because the later SequenceEqual comparisons read stored ids
            // ORDER BY venta_id. For example, [9, 2, 5] becomes [2, 5, 9].
            ventas.Sort();

            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // When this is a replay of an earlier global request, the id returned is the
                // existing invoice's. The relation checks below then run against that invoice's
                // stored sales.
                int comprobanteId = InsertarComprobante(c, tx, comprobante);

                // For a retry, the rejected invoice must pass ExigirOrigenDeReintento and must
                // itself be global.
                if (comprobanteErrorId.HasValue)
                {
                    var origen = ExigirOrigenDeReintento(
                        c,
                        tx,
                        comprobanteErrorId.Value);
                    if (!origen.EsGlobal)
                    {
                        throw new InvalidOperationException(
                            "El comprobante rechazado no corresponde a una factura global.");
                    }

                    // Reads the rejected invoice's venta_global sales, including inactive ones.
                    // Once that invoice moved to error its relations were deactivated, yet they
                    // still define which sales the retry must cover.
                    var ventasOrigen = c.Query<int>(
                            "SELECT DISTINCT venta_id FROM fiscal_relaciones WHERE comprobante_id=@comprobanteErrorId AND tipo=@tipo AND venta_id IS NOT NULL ORDER BY venta_id",
                            new { comprobanteErrorId, tipo = "venta_global" },
                            tx)
                        .AsList();
                    // Both lists are sorted and distinct, so equality means exactly the same set.
                    // For example, a rejected invoice with [3, 5, 7] cannot be retried with [3,
                    // 5].
                    if (!ventasOrigen.SequenceEqual(ventas))
                    {
                        throw new InvalidOperationException(
                            "El reintento global debe conservar exactamente las ventas del comprobante rechazado.");
                    }
                }

                // A replayed request whose stored invoice has already ended in cancelado or error
                // is refused, rather than being revived by adding a new operation.
                string estado = c.ExecuteScalar<string>(
                    "SELECT estado FROM fiscal_comprobantes WHERE id=@comprobanteId",
                    new { comprobanteId },
                    tx);
                if (string.Equals(estado, "cancelado", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(estado, "error", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "La misma solicitud global ya terminó cancelada o con error y no puede reactivarse automáticamente.");
                }

                // Existing venta_global rows for this invoice only appear when the insert above
                // returned a row created by an earlier call with the same key.
                var existentes = c.Query<int>(
                    "SELECT venta_id FROM fiscal_relaciones WHERE comprobante_id=@comprobanteId AND tipo=@tipo ORDER BY venta_id",
                    new { comprobanteId, tipo = "venta_global" },
                    tx).AsList();
                // On replay the stored sales must equal the requested ones. With a different list
                // the call throws, instead of adding or dropping relations.
                if (existentes.Count > 0)
                {
                    if (!existentes.SequenceEqual(ventas))
                    {
                        throw new InvalidOperationException(
                            "La solicitud global ya existe con una lista de ventas diferente.");
                    }
                }
                else
                {
                    // The ids are distinct, so the count equals the list length only if every sale
                    // exists and is completada. For example, 3 requested with 1 missing or not
                    // completed gives 2 and throws. Dapper expands "IN @ids" into one parameter
                    // per element.
                    int ventasDisponibles = c.ExecuteScalar<int>(
                        "SELECT COUNT(1) FROM ventas WHERE id IN @ids AND estado='completada'",
                        new { ids = ventas },
                        tx);
                    if (ventasDisponibles != ventas.Count)
                    {
                        throw new InvalidOperationException(
                            "Una o más ventas de la factura global no existen o ya están canceladas.");
                    }

                    // Any live individual invoice on one of these sales blocks the global invoice.
                    int nominativosOcupados = c.ExecuteScalar<int>(
                        "SELECT COUNT(1) FROM fiscal_comprobantes WHERE venta_id IN @ids AND estado NOT IN ('cancelado','error')",
                        new { ids = ventas },
                        tx);
                    if (nominativosOcupados > 0)
                    {
                        throw new InvalidOperationException(
                            "Una o más ventas ya tienen un CFDI nominativo vigente.");
                    }

                    // Active relations of other live invoices also block the sales. This invoice
                    // is excluded by id.
                    int globalesOcupadas = c.ExecuteScalar<int>(
                        "SELECT COUNT(1) FROM fiscal_relaciones fr JOIN fiscal_comprobantes fc ON fc.id=fr.comprobante_id WHERE fr.venta_id IN @ids AND fr.activa=1 AND fc.estado NOT IN ('cancelado','error') AND fr.comprobante_id<>@comprobanteId",
                        new { ids = ventas, comprobanteId },
                        tx);
                    if (globalesOcupadas > 0)
                    {
                        throw new InvalidOperationException(
                            "Una o más ventas ya pertenecen a otra factura global vigente.");
                    }

                    // One timestamp, taken from the invoice's creation date or the current local
                    // time, is shared by all relation rows.
                    DateTime fechaRelacion = comprobante.FechaCreacion == default(DateTime)
                        ? DateTime.Now
                        : comprobante.FechaCreacion;
                    // The sorted sales are inserted as active venta_global relations. From here on
                    // they count as held by this invoice in the occupancy queries of both creation
                    // paths.
                    foreach (int ventaId in ventas)
                    {
                        c.Execute(
                            "INSERT INTO fiscal_relaciones (comprobante_id,tipo,venta_id,activa,fecha_creacion) VALUES (@comprobanteId,@tipo,@ventaId,1,@fecha)",
                            new
                            {
                                comprobanteId,
                                tipo = "venta_global",
                                ventaId,
                                fecha = fechaRelacion
                            },
                            tx);
                    }
                }

                // The operation is queued on every path, including a replay. There
                // InsertarOperacion resolves an identical key to the existing operation, and
                // throws if its tipo or request differ.
                operacion.ComprobanteId = comprobanteId;
                InsertarOperacion(c, tx, operacion);
                // For a global retry, the persisted check and the inactive reintento_de link are
                // done last, after the relations and the operation, still inside the transaction.
                if (comprobanteErrorId.HasValue)
                {
                    ExigirReintentoPersistido(
                        c,
                        tx,
                        comprobanteId,
                        comprobanteErrorId.Value);
                    InsertarRelacionReintento(
                        c,
                        tx,
                        comprobanteId,
                        comprobanteErrorId.Value,
                        comprobante.FechaCreacion);
                }
                tx.Commit();
                comprobante.Id = comprobanteId;
                return comprobanteId;
            }
        }

        /// <summary>
        /// Loads and vets the invoice a retry is based on, and throws unless it is a confirmed
        /// rejection that is safe to issue again. The checks run in order: the id must be positive,
        /// the row must exist, the estado must not be resultado_por_confirmar or cancelado, and it
        /// must be error.
        /// </summary>
        private static FiscalComprobante ExigirOrigenDeReintento(
            IDbConnection c,
            IDbTransaction tx,
            int comprobanteErrorId)
        {
            if (comprobanteErrorId <= 0)
            {
                throw new ArgumentOutOfRangeException("comprobanteErrorId");
            }

            var origen = c.QueryFirstOrDefault<FiscalComprobante>(
                "SELECT * FROM fiscal_comprobantes WHERE id=@comprobanteErrorId",
                new { comprobanteErrorId },
                tx);
            if (origen == null)
            {
                throw new InvalidOperationException("No se encontró el comprobante que se quiere reintentar.");
            }

            // resultado_por_confirmar is the state ReclamarSiguienteOperacion sets when a call to
            // the provider was cut off, so the outcome is unknown and must be reconciled first.
            if (string.Equals(origen.Estado, "resultado_por_confirmar", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "El resultado de este CFDI todavía es incierto. Debe conciliarse y no puede volver a emitirse.");
            }
            if (string.Equals(origen.Estado, "cancelado", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Un CFDI cancelado requiere sustitución relacionada; esa operación aún no está disponible.");
            }
            if (!string.Equals(origen.Estado, "error", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Sólo un comprobante rechazado con estado error puede crear un reintento.");
            }
            // Even with estado error, a stored provider document id or uuid means the provider may
            // have issued the document, so a retry is refused until reconciled.
            if (!string.IsNullOrWhiteSpace(origen.ProveedorDocumentoId) ||
                !string.IsNullOrWhiteSpace(origen.Uuid))
            {
                throw new InvalidOperationException(
                    "El comprobante tiene datos de una posible emisión y debe conciliarse antes de cualquier reintento.");
            }

            return origen;
        }

        /// <summary>
        /// Guards a retry against resolving to the wrong row. The new invoice id must differ from
        /// the rejected one, and the new row must still be in pendiente_envio.
        /// </summary>
        private static void ExigirReintentoPersistido(
            IDbConnection c,
            IDbTransaction tx,
            int comprobanteId,
            int comprobanteErrorId)
        {
            // The ids can only be equal if the retry reused the rejected invoice's environment and
            // idempotency key, so that InsertarComprobante returned the rejected row.
            if (comprobanteId == comprobanteErrorId)
            {
                throw new InvalidOperationException(
                    "El reintento debe crear un comprobante nuevo y no puede reactivar el rechazado.");
            }

            // The state is read inside the transaction, so it reflects the row as inserted or
            // found by this same call.
            string estadoNuevo = c.ExecuteScalar<string>(
                "SELECT estado FROM fiscal_comprobantes WHERE id=@comprobanteId",
                new { comprobanteId },
                tx);
            if (!string.Equals(estadoNuevo, "pendiente_envio", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "El reintento fiscal existente ya no está pendiente de envío.");
            }
        }

        /// <summary>
        /// Records that comprobanteId retries comprobanteErrorId. The row is inactive, and it is
        /// written once even when the call is replayed.
        /// </summary>
        private static void InsertarRelacionReintento(
            IDbConnection c,
            IDbTransaction tx,
            int comprobanteId,
            int comprobanteErrorId,
            DateTime fechaCreacion)
        {
            DateTime fechaRelacion = fechaCreacion == default(DateTime)
                ? DateTime.Now
                : fechaCreacion;
            // INSERT ... SELECT ... WHERE NOT EXISTS inserts nothing when an identical link
            // exists, which makes replays harmless. venta_id stays null and activa is 0, so the
            // link never holds a sale.
            c.Execute(
                "INSERT INTO fiscal_relaciones (comprobante_id,tipo,comprobante_relacionado_id,activa,fecha_creacion) SELECT @comprobanteId,@tipo,@comprobanteErrorId,0,@fecha WHERE NOT EXISTS (SELECT 1 FROM fiscal_relaciones WHERE comprobante_id=@comprobanteId AND tipo=@tipo AND comprobante_relacionado_id=@comprobanteErrorId)",
                new
                {
                    comprobanteId,
                    tipo = "reintento_de",
                    comprobanteErrorId,
                    fecha = fechaRelacion
                },
                tx);
        }

        /// <summary>
        /// Updates the invoice only if its stored estado still equals estadoEsperado. It returns
        /// false when another writer changed the state first, or when the id does not exist.
        /// </summary>
        public bool ActualizarComprobante(FiscalComprobante x, string estadoEsperado)
        {
            ValidarActualizacion(x, estadoEsperado);
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                bool ok = ActualizarComprobanteInterno(c, tx, x, estadoEsperado);
                // Commit runs even when nothing matched. In that case no rows changed and no
                // relations were deactivated.
                tx.Commit();
                return ok;
            }
        }

        /// <summary>
        /// Updates the invoice and queues a follow-up operation atomically. No operation is queued
        /// unless the guarded update matched.
        /// </summary>
        public bool ActualizarComprobanteConOperacion(
            FiscalComprobante x,
            string estadoEsperado,
            FiscalOperacion operacion)
        {
            ValidarActualizacion(x, estadoEsperado);
            if (operacion == null)
            {
                throw new ArgumentNullException("operacion");
            }

            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // A lost state race is rolled back and reported as false, so the caller can reload
                // the invoice and decide again.
                if (!ActualizarComprobanteInterno(c, tx, x, estadoEsperado))
                {
                    tx.Rollback();
                    return false;
                }

                // The operation is bound to x.Id, which ValidarActualizacion has already required
                // to be positive.
                operacion.ComprobanteId = x.Id;
                InsertarOperacion(c, tx, operacion);
                tx.Commit();
                return true;
            }
        }

        /// <summary>
        /// Queues an operation for an existing invoice. ComprobanteId must already be set, and a
        /// repeated idempotency key returns the existing operation's id.
        /// </summary>
        public int EncolarOperacion(FiscalOperacion operacion)
        {
            if (operacion == null)
            {
                throw new ArgumentNullException("operacion");
            }

            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                int id = InsertarOperacion(c, tx, operacion);
                tx.Commit();
                operacion.Id = id;
                return id;
            }
        }

        /// <summary>
        /// A blank key returns null without querying. Otherwise the key is matched exactly, without
        /// trimming.
        /// </summary>
        public FiscalOperacion ObtenerOperacionPorIdempotencia(string idempotenciaClave)
        {
            if (string.IsNullOrWhiteSpace(idempotenciaClave))
            {
                return null;
            }

            using (var c = Open())
            {
                return c.QueryFirstOrDefault<FiscalOperacion>(
                    "SELECT * FROM fiscal_operaciones WHERE idempotencia_clave=@idempotenciaClave",
                    new { idempotenciaClave });
            }
        }

        /// <summary>
        /// Finds the newest operation of a type for an invoice, by highest id. The type is trimmed
        /// and lowercased on both sides, so " Emitir" matches a stored "emitir ".
        /// </summary>
        public FiscalOperacion ObtenerUltimaOperacion(
            int comprobanteId,
            string tipoOperacion)
        {
            if (comprobanteId <= 0 || string.IsNullOrWhiteSpace(tipoOperacion))
            {
                return null;
            }

            using (var c = Open())
            {
                return c.QueryFirstOrDefault<FiscalOperacion>(
                    "SELECT * FROM fiscal_operaciones WHERE comprobante_id=@comprobanteId AND lower(trim(tipo))=@tipoOperacion ORDER BY id DESC LIMIT 1",
                    new
                    {
                        comprobanteId,
                        tipoOperacion = tipoOperacion.Trim().ToLowerInvariant()
                    });
            }
        }

        /// <summary>
        /// Claims the next due operation for one environment, provider and type. It first closes
        /// stale claims, then locks the oldest pending operation to propagietario until
        /// bloqueadaHasta. It returns null when nothing is due or another worker won the race. All
        /// of this runs in one transaction.
        /// </summary>
        public FiscalOperacion ReclamarSiguienteOperacion(
            string propietario,
            string ambiente,
            string proveedor,
            string tipoOperacion,
            DateTime ahora,
            DateTime bloqueadaHasta)
        {
            if (string.IsNullOrWhiteSpace(propietario))
            {
                throw new ArgumentException("El propietario del bloqueo es obligatorio.", "propietario");
            }
            if (string.IsNullOrWhiteSpace(ambiente))
            {
                throw new ArgumentException("El ambiente fiscal es obligatorio.", "ambiente");
            }
            if (string.IsNullOrWhiteSpace(proveedor))
            {
                throw new ArgumentException("El proveedor fiscal es obligatorio.", "proveedor");
            }
            if (string.IsNullOrWhiteSpace(tipoOperacion))
            {
                throw new ArgumentException("El tipo de operación fiscal es obligatorio.", "tipoOperacion");
            }
            // The lock must end after ahora. Otherwise the claim would already count as expired in
            // the sweep of the next call.
            if (bloqueadaHasta <= ahora)
            {
                throw new ArgumentException("El bloqueo debe vencer después de la fecha actual.", "bloqueadaHasta");
            }

            // Normalized once here, so the same lowercase, trimmed values are compared against the
            // lower(trim(...)) columns in every query below.
            ambiente = ambiente.Trim().ToLowerInvariant();
            proveedor = proveedor.Trim().ToLowerInvariant();
            tipoOperacion = tipoOperacion.Trim().ToLowerInvariant();

            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // Finds operations left in procesando whose lock expired or was never set,
                // filtered by the same environment, provider and type as the claim.
                const string vencidasSql =
                    "SELECT fo.* FROM fiscal_operaciones fo JOIN fiscal_comprobantes fc ON fc.id=fo.comprobante_id WHERE fo.estado='procesando' AND (fo.bloqueada_hasta IS NULL OR fo.bloqueada_hasta < @ahora) AND lower(trim(fc.ambiente))=@ambiente AND lower(trim(fc.proveedor))=@proveedor AND lower(trim(fo.tipo))=@tipoOperacion ORDER BY fo.id";
                foreach (var expirada in c.Query<FiscalOperacion>(vencidasSql, new
                {
                    ahora,
                    ambiente,
                    proveedor,
                    tipoOperacion
                }, tx).AsList())
                {
                    string detalle =
                        "Se detuvo la operación vencida para impedir que el PAC recibiera una solicitud duplicada.";
                    // An expired operation is marked error instead of pending, so it is never sent
                    // again automatically. The WHERE repeats the expiry conditions, so a row
                    // finished or renewed in the meantime is left alone.
                    int marcada = c.Execute(
                        "UPDATE fiscal_operaciones SET estado='error', bloqueada_por=NULL, bloqueada_hasta=NULL, codigo_error=@codigoIncierto, mensaje_error=@mensajeIncierto, fecha_actualizacion=@ahora WHERE id=@id AND estado='procesando' AND (bloqueada_hasta IS NULL OR bloqueada_hasta < @ahora)",
                        new
                        {
                            id = expirada.Id,
                            codigoIncierto = "resultado_incierto_por_cierre",
                            mensajeIncierto = "La aplicación se cerró mientras esperaba la respuesta del proveedor. Consulta el CFDI antes de intentar otra emisión o cancelación.",
                            ahora
                        },
                        tx);
                    // The invoice and the event are only touched when this call actually closed
                    // the operation.
                    if (marcada == 1)
                    {
                        // Only invoices waiting for emission (pendiente_envio) or cancellation
                        // (cancelacion_solicitada) move to resultado_por_confirmar.
                        // ExigirOrigenDeReintento then blocks any retry until they are reconciled.
                        c.Execute(
                            "UPDATE fiscal_comprobantes SET estado='resultado_por_confirmar', codigo_error=@codigoIncierto, mensaje_error=@mensajeIncierto, fecha_actualizacion=@ahora WHERE id=@comprobanteId AND estado IN ('pendiente_envio','cancelacion_solicitada')",
                            new
                            {
                                comprobanteId = expirada.ComprobanteId,
                                codigoIncierto = "resultado_incierto_por_cierre",
                                mensajeIncierto = "La aplicación se cerró mientras esperaba la respuesta del proveedor. Consulta el CFDI antes de intentar otra emisión o cancelación.",
                                ahora
                            },
                            tx);
                        // Writes an audit event for the stale operation with no user id. Its type
                        // is the same code stored on the operation and the invoice.
                        c.Execute(
                            "INSERT INTO fiscal_eventos (comprobante_id,operacion_id,usuario_id,tipo,detalle,datos_json,fecha) VALUES (@comprobanteId,@operacionId,NULL,@tipo,@detalle,NULL,@ahora)",
                            new
                            {
                                comprobanteId = expirada.ComprobanteId,
                                operacionId = expirada.Id,
                                tipo = "resultado_incierto_por_cierre",
                                detalle,
                                ahora
                            },
                            tx);
                    }
                }

                // Picks the single pending operation that has been due longest, with ties broken
                // by lower id. For example, two due at the same time with ids 8 and 5 give 5.
                const string pendienteSql =
                    "SELECT fo.id FROM fiscal_operaciones fo JOIN fiscal_comprobantes fc ON fc.id=fo.comprobante_id WHERE fo.disponible_desde <= @ahora AND fo.estado='pendiente' AND lower(trim(fc.ambiente))=@ambiente AND lower(trim(fc.proveedor))=@proveedor AND lower(trim(fo.tipo))=@tipoOperacion ORDER BY fo.disponible_desde, fo.id LIMIT 1";
                int? id = c.QueryFirstOrDefault<int?>(pendienteSql, new
                {
                    ahora,
                    ambiente,
                    proveedor,
                    tipoOperacion
                }, tx);
                if (!id.HasValue)
                {
                    // Commits even when nothing is due, so the stale claims closed above are kept.
                    tx.Commit();
                    return null;
                }

                // The UPDATE repeats every selection condition, so if another worker claimed or
                // changed the row after the SELECT, no row changes. It also increments intentos
                // and records the owner and the expiry.
                const string reclamarSql =
                    "UPDATE fiscal_operaciones SET estado='procesando', bloqueada_por=@propietario, bloqueada_hasta=@bloqueadaHasta, intentos=intentos+1, fecha_actualizacion=@ahora WHERE id=@id AND disponible_desde <= @ahora AND estado='pendiente' AND lower(trim(tipo))=@tipoOperacion AND EXISTS (SELECT 1 FROM fiscal_comprobantes fc WHERE fc.id=fiscal_operaciones.comprobante_id AND lower(trim(fc.ambiente))=@ambiente AND lower(trim(fc.proveedor))=@proveedor)";
                int cambios = c.Execute(reclamarSql, new
                {
                    id = id.Value,
                    propietario,
                    bloqueadaHasta,
                    ahora,
                    ambiente,
                    proveedor,
                    tipoOperacion
                }, tx);
                // The row is re-read only after a successful claim, so the caller gets the updated
                // estado, lock and intentos. Zero changes return null.
                FiscalOperacion reclamada = cambios == 1
                    ? c.QueryFirst<FiscalOperacion>(
                        "SELECT * FROM fiscal_operaciones WHERE id=@id",
                        new { id = id.Value },
                        tx)
                    : null;
                tx.Commit();
                return reclamada;
            }
        }

        /// <summary>
        /// Marks a claimed operation completada and clears its lock and error fields. It returns
        /// false unless the row is still procesando and locked by this owner, as happens when the
        /// stale sweep already closed it.
        /// </summary>
        public bool CompletarOperacion(
            int operacionId,
            string propietario,
            string respuestaJson,
            string proveedorOperacionId,
            DateTime fecha)
        {
            const string sql =
                "UPDATE fiscal_operaciones SET estado='completada', respuesta_json=@respuestaJson, proveedor_operacion_id=@proveedorOperacionId, bloqueada_por=NULL, bloqueada_hasta=NULL, codigo_error=NULL, mensaje_error=NULL, fecha_actualizacion=@fecha WHERE id=@operacionId AND estado='procesando' AND bloqueada_por=@propietario";
            using (var c = Open())
            {
                return c.Execute(sql, new { operacionId, propietario, respuestaJson, proveedorOperacionId, fecha }) == 1;
            }
        }

        /// <summary>
        /// Completes the operation and updates its invoice in one transaction. Both must succeed,
        /// or neither is kept.
        /// </summary>
        public bool CompletarOperacionConComprobante(
            int operacionId,
            string propietario,
            string respuestaJson,
            string proveedorOperacionId,
            DateTime fecha,
            FiscalComprobante comprobante,
            string estadoEsperado)
        {
            ValidarActualizacion(comprobante, estadoEsperado);
            const string sql =
                "UPDATE fiscal_operaciones SET estado='completada', respuesta_json=@respuestaJson, proveedor_operacion_id=@proveedorOperacionId, bloqueada_por=NULL, bloqueada_hasta=NULL, codigo_error=NULL, mensaje_error=NULL, fecha_actualizacion=@fecha WHERE id=@operacionId AND estado='procesando' AND bloqueada_por=@propietario";
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // If the operation update fails, the || skips the invoice update entirely. If the
                // invoice update fails its estadoEsperado check, the operation change is rolled
                // back.
                if (c.Execute(
                        sql,
                        new
                        {
                            operacionId,
                            propietario,
                            respuestaJson,
                            proveedorOperacionId,
                            fecha
                        },
                        tx) != 1 || !ActualizarComprobanteInterno(c, tx, comprobante, estadoEsperado))
                {
                    tx.Rollback();
                    return false;
                }

                tx.Commit();
                return true;
            }
        }

        /// <summary>
        /// Returns a claimed operation to pendiente and releases the lock. disponibleDesde controls
        /// when ReclamarSiguienteOperacion can pick it again, and the error fields record why it
        /// was deferred.
        /// </summary>
        public bool ReprogramarOperacion(int operacionId, string propietario, DateTime disponibleDesde, string codigoError, string mensajeError, DateTime fecha)
        {
            const string sql =
                "UPDATE fiscal_operaciones SET estado='pendiente', disponible_desde=@disponibleDesde, bloqueada_por=NULL, bloqueada_hasta=NULL, codigo_error=@codigoError, mensaje_error=@mensajeError, fecha_actualizacion=@fecha WHERE id=@operacionId AND estado='procesando' AND bloqueada_por=@propietario";
            using (var c = Open())
            {
                return c.Execute(sql, new { operacionId, propietario, disponibleDesde, codigoError, mensajeError, fecha }) == 1;
            }
        }

        /// <summary>
        /// Deferral plus invoice update, applied atomically under the same owner and expected-state
        /// guards as CompletarOperacionConComprobante.
        /// </summary>
        public bool ReprogramarOperacionConComprobante(
            int operacionId,
            string propietario,
            DateTime disponibleDesde,
            string codigoError,
            string mensajeError,
            DateTime fecha,
            FiscalComprobante comprobante,
            string estadoEsperado)
        {
            ValidarActualizacion(comprobante, estadoEsperado);
            const string sql =
                "UPDATE fiscal_operaciones SET estado='pendiente', disponible_desde=@disponibleDesde, bloqueada_por=NULL, bloqueada_hasta=NULL, codigo_error=@codigoError, mensaje_error=@mensajeError, fecha_actualizacion=@fecha WHERE id=@operacionId AND estado='procesando' AND bloqueada_por=@propietario";
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                if (c.Execute(
                        sql,
                        new
                        {
                            operacionId,
                            propietario,
                            disponibleDesde,
                            codigoError,
                            mensajeError,
                            fecha
                        },
                        tx) != 1 || !ActualizarComprobanteInterno(c, tx, comprobante, estadoEsperado))
                {
                    tx.Rollback();
                    return false;
                }

                tx.Commit();
                return true;
            }
        }

        /// <summary>
        /// Ends a claimed operation in error, with the same owner guard. Unlike a deferral, it will
        /// not be claimed again, because claims only pick pendiente rows.
        /// </summary>
        public bool FallarOperacion(int operacionId, string propietario, string codigoError, string mensajeError, DateTime fecha)
        {
            const string sql =
                "UPDATE fiscal_operaciones SET estado='error', bloqueada_por=NULL, bloqueada_hasta=NULL, codigo_error=@codigoError, mensaje_error=@mensajeError, fecha_actualizacion=@fecha WHERE id=@operacionId AND estado='procesando' AND bloqueada_por=@propietario";
            using (var c = Open())
            {
                return c.Execute(sql, new { operacionId, propietario, codigoError, mensajeError, fecha }) == 1;
            }
        }

        /// <summary>
        /// Fails the operation and updates the invoice together. If the invoice moves to cancelado
        /// or error, ActualizarComprobanteInterno also deactivates its relations in the same
        /// transaction.
        /// </summary>
        public bool FallarOperacionConComprobante(
            int operacionId,
            string propietario,
            string codigoError,
            string mensajeError,
            DateTime fecha,
            FiscalComprobante comprobante,
            string estadoEsperado)
        {
            ValidarActualizacion(comprobante, estadoEsperado);
            const string sql =
                "UPDATE fiscal_operaciones SET estado='error', bloqueada_por=NULL, bloqueada_hasta=NULL, codigo_error=@codigoError, mensaje_error=@mensajeError, fecha_actualizacion=@fecha WHERE id=@operacionId AND estado='procesando' AND bloqueada_por=@propietario";
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                if (c.Execute(
                        sql,
                        new
                        {
                            operacionId,
                            propietario,
                            codigoError,
                            mensajeError,
                            fecha
                        },
                        tx) != 1 || !ActualizarComprobanteInterno(c, tx, comprobante, estadoEsperado))
                {
                    tx.Rollback();
                    return false;
                }

                tx.Commit();
                return true;
            }
        }

        /// <summary>
        /// Appends an audit event. A default Fecha is replaced with the current local time.
        /// </summary>
        public void RegistrarEvento(FiscalEvento x)
        {
            if (x == null)
            {
                throw new ArgumentNullException("x");
            }

            const string sql =
                "INSERT INTO fiscal_eventos (comprobante_id, operacion_id, usuario_id, tipo, detalle, datos_json, fecha) VALUES (@ComprobanteId,@OperacionId,@UsuarioId,@Tipo,@Detalle,@DatosJson,@Fecha)";
            using (var c = Open())
            {
                c.Execute(sql, new
                {
                    x.ComprobanteId,
                    x.OperacionId,
                    x.UsuarioId,
                    x.Tipo,
                    x.Detalle,
                    x.DatosJson,
                    Fecha = x.Fecha == default(DateTime) ? DateTime.Now : x.Fecha
                });
            }
        }

        /// <summary>
        /// Returns an invoice's events in insertion order, by id.
        /// </summary>
        public List<FiscalEvento> ListarEventos(int comprobanteId)
        {
            using (var c = Open())
            {
                return c.Query<FiscalEvento>(
                    "SELECT * FROM fiscal_eventos WHERE comprobante_id=@comprobanteId ORDER BY id",
                    new { comprobanteId }).AsList();
            }
        }

        /// <summary>
        /// Saves a relation and returns its id. If an identical relation already exists, its id is
        /// returned instead of inserting a second one.
        /// </summary>
        public int GuardarRelacion(FiscalRelacion x)
        {
            if (x == null)
            {
                throw new ArgumentNullException("x");
            }
            // At least one target must be given: a sale, a related invoice id or a related uuid.
            if (!x.VentaId.HasValue &&
                !x.ComprobanteRelacionadoId.HasValue &&
                string.IsNullOrWhiteSpace(x.UuidRelacionado))
            {
                throw new ArgumentException(
                    "La relación fiscal debe indicar una venta o un comprobante relacionado.",
                    "x");
            }

            DateTime fecha = x.FechaCreacion == default(DateTime)
                ? DateTime.Now
                : x.FechaCreacion;
            // INSERT OR IGNORE skips the row silently when a constraint rejects it. The lookup
            // below then tells a duplicate of this exact relation apart from a conflict with a
            // different one.
            const string insertarSql =
                "INSERT OR IGNORE INTO fiscal_relaciones (comprobante_id,tipo,venta_id,comprobante_relacionado_id, uuid_relacionado,tipo_relacion_cfdi,activa,fecha_creacion) VALUES (@ComprobanteId,@Tipo,@VentaId,@ComprobanteRelacionadoId,@UuidRelacionado,@TipoRelacionCfdi,@Activa,@fecha)";
            // IS compares nullable columns so that null equals null. A relation with no sale
            // therefore still matches its stored copy.
            const string consultarSql =
                "SELECT id FROM fiscal_relaciones WHERE comprobante_id=@ComprobanteId AND tipo=@Tipo AND venta_id IS @VentaId AND comprobante_relacionado_id IS @ComprobanteRelacionadoId AND uuid_relacionado IS @UuidRelacionado ORDER BY id DESC LIMIT 1";

            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                c.Execute(insertarSql, new
                {
                    x.ComprobanteId,
                    x.Tipo,
                    x.VentaId,
                    x.ComprobanteRelacionadoId,
                    x.UuidRelacionado,
                    x.TipoRelacionCfdi,
                    Activa = x.Activa == false ? 0 : 1,
                    fecha
                }, tx);

                int? id = c.QueryFirstOrDefault<int?>(consultarSql, new
                {
                    x.ComprobanteId,
                    x.Tipo,
                    x.VentaId,
                    x.ComprobanteRelacionadoId,
                    x.UuidRelacionado
                }, tx);
                // No matching row means the insert was ignored because of a different existing
                // row, which the message reports as the sale belonging to another live invoice.
                if (!id.HasValue)
                {
                    throw new InvalidOperationException(
                        "La venta ya está relacionada con otro CFDI vigente.");
                }

                tx.Commit();
                x.Id = id.Value;
                return id.Value;
            }
        }

        /// <summary>
        /// soloActivas only appends a fixed clause; the invoice id stays a parameter.
        /// </summary>
        public List<FiscalRelacion> ListarRelaciones(int comprobanteId, bool soloActivas)
        {
            string sql = "SELECT * FROM fiscal_relaciones WHERE comprobante_id=@comprobanteId " +
                         (soloActivas ? "AND activa=1 " : "") + "ORDER BY id";
            using (var c = Open())
            {
                return c.Query<FiscalRelacion>(sql, new { comprobanteId }).AsList();
            }
        }

        /// <summary>
        /// Returns the sorted, distinct sales an invoice covers as a global invoice, counting
        /// relations whether they are active or not.
        /// </summary>
        public List<int> ListarVentasRelacionadas(int comprobanteId)
        {
            const string sql =
                "SELECT DISTINCT venta_id FROM fiscal_relaciones WHERE comprobante_id=@comprobanteId AND tipo=@tipo AND venta_id IS NOT NULL ORDER BY venta_id";
            using (var c = Open())
            {
                return c.Query<int>(sql, new
                {
                    comprobanteId,
                    tipo = "venta_global"
                }).AsList();
            }
        }

        /// <summary>
        /// Deactivates every active relation of the invoice, which frees its sales for new invoices
        /// in the creation checks. Calling it again has no effect.
        /// </summary>
        public void DesactivarRelaciones(int comprobanteId)
        {
            using (var c = Open())
            {
                c.Execute(
                    "UPDATE fiscal_relaciones SET activa=0 WHERE comprobante_id=@comprobanteId AND activa=1",
                    new { comprobanteId });
            }
        }

        /// <summary>
        /// Stores or replaces the file of one type for an invoice and returns its row id. A blank
        /// Sha256 is rejected.
        /// </summary>
        public int GuardarArchivo(FiscalArchivo x)
        {
            if (x == null)
            {
                throw new ArgumentNullException("x");
            }
            if (string.IsNullOrWhiteSpace(x.Sha256))
            {
                throw new ArgumentException(
                    "La huella SHA-256 del archivo es obligatoria.",
                    "x");
            }

            DateTime fecha = x.FechaCreacion == default(DateTime)
                ? DateTime.Now
                : x.FechaCreacion;
            using (var c = Open())
            {
                // The upsert on (comprobante_id, tipo) keeps one file per type. Saving again
                // replaces every other column, including the content and the creation date.
                c.Execute(
                    "INSERT INTO fiscal_archivos (comprobante_id,tipo,nombre,mime_type,contenido,comprimido,ruta_cache,sha256,fecha_creacion) VALUES (@ComprobanteId,@Tipo,@Nombre,@MimeType,@Contenido,@Comprimido,@RutaCache,@Sha256,@fecha) ON CONFLICT(comprobante_id,tipo) DO UPDATE SET nombre=excluded.nombre,mime_type=excluded.mime_type, contenido=excluded.contenido,comprimido=excluded.comprimido,ruta_cache=excluded.ruta_cache, sha256=excluded.sha256,fecha_creacion=excluded.fecha_creacion",
                    new
                    {
                        x.ComprobanteId,
                        x.Tipo,
                        x.Nombre,
                        x.MimeType,
                        x.Contenido,
                        Comprimido = x.Comprimido ? 1 : 0,
                        x.RutaCache,
                        x.Sha256,
                        fecha
                    });

                // The id is read back by its key, because after an update the affected row is not
                // the newly inserted one.
                int id = c.ExecuteScalar<int>(
                    "SELECT id FROM fiscal_archivos WHERE comprobante_id=@ComprobanteId AND tipo=@Tipo",
                    new { x.ComprobanteId, x.Tipo });
                x.Id = id;
                return id;
            }
        }

        /// <summary>
        /// Returns null when the invoice has no file of that type.
        /// </summary>
        public FiscalArchivo ObtenerArchivo(int comprobanteId, string tipo)
        {
            using (var c = Open())
            {
                return c.QueryFirstOrDefault<FiscalArchivo>(
                    "SELECT * FROM fiscal_archivos WHERE comprobante_id=@comprobanteId AND tipo=@tipo",
                    new { comprobanteId, tipo });
            }
        }

        /// <summary>
        /// Inserts an invoice, or finds the row already stored under the same environment and
        /// idempotency key, and returns that row's id. Blank fields get defaults first, and the
        /// defaults are written back onto x.
        /// </summary>
        private static int InsertarComprobante(IDbConnection c, IDbTransaction tx, FiscalComprobante x)
        {
            // A default creation date becomes the current local time. A default FechaActualizacion
            // is then set equal to it, so both match on first insert.
            DateTime fecha = x.FechaCreacion == default(DateTime)
                ? DateTime.Now
                : x.FechaCreacion;
            if (x.FechaActualizacion == default(DateTime))
            {
                x.FechaActualizacion = fecha;
            }
            // Blank Estado defaults to borrador. The retry paths need pendiente_envio, so their
            // callers must set Estado explicitly.
            if (string.IsNullOrWhiteSpace(x.Estado))
            {
                x.Estado = "borrador";
            }
            if (string.IsNullOrWhiteSpace(x.TipoComprobante))
            {
                x.TipoComprobante = "I";
            }
            if (string.IsNullOrWhiteSpace(x.VersionCfdi))
            {
                x.VersionCfdi = "4.0";
            }
            if (string.IsNullOrWhiteSpace(x.Moneda))
            {
                x.Moneda = "MXN";
            }
            if (string.IsNullOrWhiteSpace(x.Exportacion))
            {
                x.Exportacion = "01";
            }
            if (string.IsNullOrWhiteSpace(x.ConceptosJson))
            {
                x.ConceptosJson = "[]";
            }

            // ON CONFLICT(ambiente, idempotencia_clave) DO NOTHING makes a replay insert nothing.
            // The SELECT below always finds the row for this key, old or new.
            const string sql =
                @"INSERT INTO fiscal_comprobantes (venta_id,folio_local,serie,folio,tipo_comprobante,ambiente,proveedor,
 proveedor_documento_id,uuid,estado,idempotencia_clave,solicitud_hash,payload_hash,version_cfdi,
 es_global,periodicidad,meses,anio,
 fecha_creacion,fecha_actualizacion,fecha_emision,fecha_timbrado,fecha_cancelacion_solicitud,
fecha_cancelacion,creado_por_usuario_id,emisor_rfc,emisor_nombre,emisor_regimen_fiscal,lugar_expedicion,receptor_rfc,
receptor_nombre,receptor_regimen_fiscal,receptor_codigo_postal,receptor_uso_cfdi,receptor_correo,forma_pago,
metodo_pago,moneda,tipo_cambio,exportacion,subtotal,descuento,total_impuestos_trasladados,
total_impuestos_retenidos,total,conceptos_json,codigo_error,mensaje_error,motivo_cancelacion,uuid_sustituto)
 VALUES (@VentaId,@FolioLocal,@Serie,@Folio,@TipoComprobante,@Ambiente,@Proveedor,@ProveedorDocumentoId,@Uuid,
@Estado,@IdempotenciaClave,@SolicitudHash,@PayloadHash,@VersionCfdi,@EsGlobal,@Periodicidad,@Meses,@Anio,
@ahora,@FechaActualizacion,@FechaEmision,
@FechaTimbrado,@FechaCancelacionSolicitud,@FechaCancelacion,@CreadoPorUsuarioId,@EmisorRfc,@EmisorNombre,
@EmisorRegimenFiscal,@LugarExpedicion,@ReceptorRfc,@ReceptorNombre,@ReceptorRegimenFiscal,
@ReceptorCodigoPostal,@ReceptorUsoCfdi,@ReceptorCorreo,@FormaPago,@MetodoPago,@Moneda,@TipoCambio,@Exportacion,
@Subtotal,@Descuento,@TotalImpuestosTrasladados,@TotalImpuestosRetenidos,@Total,@ConceptosJson,@CodigoError,
@MensajeError,@MotivoCancelacion,@UuidSustituto) ON CONFLICT(ambiente,idempotencia_clave) DO NOTHING";
            c.Execute(sql, new
            {
                x.VentaId,
                x.FolioLocal,
                x.Serie,
                x.Folio,
                x.TipoComprobante,
                x.Ambiente,
                x.Proveedor,
                x.ProveedorDocumentoId,
                x.Uuid,
                x.Estado,
                x.IdempotenciaClave,
                x.SolicitudHash,
                x.PayloadHash,
                x.VersionCfdi,
                EsGlobal = x.EsGlobal ? 1 : 0,
                x.Periodicidad,
                x.Meses,
                x.Anio,
                ahora = fecha,
                x.FechaActualizacion,
                x.FechaEmision,
                x.FechaTimbrado,
                x.FechaCancelacionSolicitud,
                x.FechaCancelacion,
                x.CreadoPorUsuarioId,
                x.EmisorRfc,
                x.EmisorNombre,
                x.EmisorRegimenFiscal,
                x.LugarExpedicion,
                x.ReceptorRfc,
                x.ReceptorNombre,
                x.ReceptorRegimenFiscal,
                x.ReceptorCodigoPostal,
                x.ReceptorUsoCfdi,
                x.ReceptorCorreo,
                x.FormaPago,
                x.MetodoPago,
                x.Moneda,
                x.TipoCambio,
                x.Exportacion,
                x.Subtotal,
                x.Descuento,
                x.TotalImpuestosTrasladados,
                x.TotalImpuestosRetenidos,
                x.Total,
                x.ConceptosJson,
                x.CodigoError,
                x.MensajeError,
                x.MotivoCancelacion,
                x.UuidSustituto
            }, tx);

            // QuerySingle throws if no row has this key, which happens when the insert failed
            // without a conflict on the key.
            var existente = c.QuerySingle<FiscalComprobante>(
                "SELECT * FROM fiscal_comprobantes WHERE ambiente=@Ambiente AND idempotencia_clave=@IdempotenciaClave",
                new { x.Ambiente, x.IdempotenciaClave }, tx);
            // A replay must carry the same request and payload hashes, compared
            // case-insensitively. A non-blank hash that differs from the stored one throws.
            if ((!string.IsNullOrWhiteSpace(x.SolicitudHash) &&
                 !string.Equals(x.SolicitudHash, existente.SolicitudHash, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(x.PayloadHash) &&
                 !string.Equals(x.PayloadHash, existente.PayloadHash, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("La clave de idempotencia ya existe con una solicitud fiscal diferente.");
            }
            // The global fields must also match exactly. For example, the same key reused for
            // periodicidad "04" instead of "02" throws.
            if (x.EsGlobal != existente.EsGlobal ||
                !string.Equals(x.Periodicidad, existente.Periodicidad, StringComparison.Ordinal) ||
                !string.Equals(x.Meses, existente.Meses, StringComparison.Ordinal) ||
                x.Anio != existente.Anio)
            {
                throw new InvalidOperationException(
                    "La clave de idempotencia ya existe con información global diferente.");
            }
            // x takes the stored id, but FechaCreacion is set to this call's date rather than the
            // stored row's.
            int id = existente.Id;
            x.Id = id;
            x.FechaCreacion = fecha;
            return id;
        }

        /// <summary>
        /// Applies mutable invoice fields under an optimistic check and returns true if exactly one
        /// row matched both Id and estadoEsperado. Identity and amount fields such as venta_id,
        /// ambiente and total are never changed here.
        /// </summary>
        private static bool ActualizarComprobanteInterno(
            IDbConnection c,
            IDbTransaction tx,
            FiscalComprobante x,
            string estadoEsperado)
        {
            // A default FechaActualizacion becomes the current local time instead of a zero date.
            DateTime fecha = x.FechaActualizacion == default(DateTime)
                ? DateTime.Now
                : x.FechaActualizacion;
            const string sql =
                "UPDATE fiscal_comprobantes SET serie=@Serie, folio=@Folio, proveedor_documento_id=@ProveedorDocumentoId, uuid=@Uuid, estado=@Estado, solicitud_hash=@SolicitudHash, payload_hash=@PayloadHash, fecha_actualizacion=@fecha, fecha_emision=@FechaEmision, fecha_timbrado=@FechaTimbrado, fecha_cancelacion_solicitud=@FechaCancelacionSolicitud, fecha_cancelacion=@FechaCancelacion, codigo_error=@CodigoError, mensaje_error=@MensajeError, motivo_cancelacion=@MotivoCancelacion, uuid_sustituto=@UuidSustituto WHERE id=@Id AND estado=@estadoEsperado";
            int cambios = c.Execute(sql, new
            {
                x.Serie,
                x.Folio,
                x.ProveedorDocumentoId,
                x.Uuid,
                x.Estado,
                x.SolicitudHash,
                x.PayloadHash,
                fecha,
                x.FechaEmision,
                x.FechaTimbrado,
                x.FechaCancelacionSolicitud,
                x.FechaCancelacion,
                x.CodigoError,
                x.MensajeError,
                x.MotivoCancelacion,
                x.UuidSustituto,
                x.Id,
                estadoEsperado
            }, tx);

            // A successful move to cancelado or error deactivates the invoice's relations in the
            // same transaction, freeing its sales. For example, a global invoice over sales 3 and
            // 5 that errors releases both of them.
            if (cambios == 1 &&
                (string.Equals(x.Estado, "cancelado", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(x.Estado, "error", StringComparison.OrdinalIgnoreCase)))
            {
                c.Execute(
                    "UPDATE fiscal_relaciones SET activa=0 WHERE comprobante_id=@id AND activa=1",
                    new { id = x.Id }, tx);
            }

            return cambios == 1;
        }

        /// <summary>
        /// Inserts an operation, or finds the one already stored under its idempotency key for the
        /// same invoice, and returns its id. Defaults are written back onto x.
        /// </summary>
        private static int InsertarOperacion(IDbConnection c, IDbTransaction tx, FiscalOperacion x)
        {
            // The operation must be bound to a stored invoice, and the key is mandatory because
            // deduplication depends on it.
            if (x.ComprobanteId <= 0)
            {
                throw new ArgumentException("La operación requiere un comprobante.", "x");
            }
            if (string.IsNullOrWhiteSpace(x.IdempotenciaClave))
            {
                throw new ArgumentException("La operación requiere una clave de idempotencia.", "x");
            }

            // Missing dates default to the creation time, so an operation with no DisponibleDesde
            // is due immediately. A blank Estado becomes pendiente, which makes it claimable.
            DateTime fecha = x.FechaCreacion == default(DateTime)
                ? DateTime.Now
                : x.FechaCreacion;
            if (x.FechaActualizacion == default(DateTime))
            {
                x.FechaActualizacion = fecha;
            }
            if (x.DisponibleDesde == default(DateTime))
            {
                x.DisponibleDesde = fecha;
            }
            if (string.IsNullOrWhiteSpace(x.Estado))
            {
                x.Estado = "pendiente";
            }

            // ON CONFLICT(idempotencia_clave) DO NOTHING means the key is unique across all
            // invoices, not just one. A null SolicitudJson is stored as "{}".
            const string sql =
                "INSERT INTO fiscal_operaciones (comprobante_id,tipo,estado,idempotencia_clave,solicitud_json,respuesta_json, proveedor_operacion_id,intentos,disponible_desde,bloqueada_por,bloqueada_hasta,codigo_error,mensaje_error, fecha_creacion,fecha_actualizacion) VALUES (@ComprobanteId,@Tipo,@Estado,@IdempotenciaClave,@SolicitudJson, @RespuestaJson,@ProveedorOperacionId,@Intentos,@DisponibleDesde,@BloqueadaPor,@BloqueadaHasta,@CodigoError, @MensajeError,@ahora,@FechaActualizacion) ON CONFLICT(idempotencia_clave) DO NOTHING";
            c.Execute(sql, new
            {
                x.ComprobanteId,
                x.Tipo,
                x.Estado,
                x.IdempotenciaClave,
                SolicitudJson = x.SolicitudJson ?? "{}",
                x.RespuestaJson,
                x.ProveedorOperacionId,
                x.Intentos,
                x.DisponibleDesde,
                x.BloqueadaPor,
                x.BloqueadaHasta,
                x.CodigoError,
                x.MensajeError,
                ahora = fecha,
                x.FechaActualizacion
            }, tx);

            // The lookup also requires the same invoice. A key already used by another invoice's
            // operation therefore finds nothing.
            const string consultarSql =
                "SELECT * FROM fiscal_operaciones WHERE idempotencia_clave=@IdempotenciaClave AND comprobante_id=@ComprobanteId";
            var existente = c.QueryFirstOrDefault<FiscalOperacion>(consultarSql, new
            {
                x.IdempotenciaClave,
                x.ComprobanteId
            }, tx);
            // Null here means the insert was skipped because the key belongs to an operation of a
            // different invoice.
            if (existente == null)
            {
                throw new InvalidOperationException(
                    "La clave de idempotencia ya pertenece a otra operación fiscal.");
            }
            // A replay must have the same Tipo and request JSON, compared ordinally, with null
            // treated as "{}". Otherwise the key is being reused for a different operation.
            if (!string.Equals(existente.Tipo, x.Tipo, StringComparison.Ordinal) ||
                !string.Equals(existente.SolicitudJson ?? "{}", x.SolicitudJson ?? "{}", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "La clave de idempotencia ya existe con una operación fiscal diferente.");
            }

            int id = existente.Id;
            x.Id = id;
            x.FechaCreacion = fecha;
            return id;
        }

        /// <summary>
        /// Checks the fields every new invoice needs: a key, both hashes, environment and provider.
        /// It also checks the global fields for the invoice's kind.
        /// </summary>
        private static void ValidarComprobante(FiscalComprobante x)
        {
            if (x == null)
            {
                throw new ArgumentNullException("x");
            }
            if (string.IsNullOrWhiteSpace(x.IdempotenciaClave))
            {
                throw new ArgumentException("El comprobante requiere una clave de idempotencia.", "x");
            }
            if (string.IsNullOrWhiteSpace(x.SolicitudHash) || string.IsNullOrWhiteSpace(x.PayloadHash))
            {
                throw new ArgumentException("El comprobante requiere las huellas de la solicitud y del payload.", "x");
            }
            if (string.IsNullOrWhiteSpace(x.Ambiente) || string.IsNullOrWhiteSpace(x.Proveedor))
            {
                throw new ArgumentException("Ambiente y proveedor fiscal son obligatorios.", "x");
            }
            // A global invoice takes no direct sale and needs all three period fields. They are
            // checked in the two steps below.
            if (x.EsGlobal)
            {
                if (x.VentaId.HasValue)
                {
                    throw new ArgumentException(
                        "Una factura global no admite una venta directa.",
                        "x");
                }
                int periodicidad;
                // Periodicidad must be exactly two characters that parse to 1..5, so "01" to "05"
                // pass and "5" or "06" fail. Meses must be two characters long, and Anio must be
                // between 2000 and 9999.
                if (string.IsNullOrWhiteSpace(x.Periodicidad) ||
                    x.Periodicidad.Length != 2 ||
                    !int.TryParse(x.Periodicidad, out periodicidad) ||
                    periodicidad < 1 ||
                    periodicidad > 5 ||
                    string.IsNullOrWhiteSpace(x.Meses) ||
                    x.Meses.Length != 2 ||
                    !x.Anio.HasValue ||
                    x.Anio.Value < 2000 ||
                    x.Anio.Value > 9999)
                {
                    throw new ArgumentException(
                        "La factura global requiere periodicidad, meses y año válidos.",
                        "x");
                }

                int meses;
                // Meses must also parse to 1..18. For example, "13" passes, while "00" and "19"
                // fail.
                if (!int.TryParse(x.Meses, out meses) || meses < 1 || meses > 18)
                {
                    throw new ArgumentException(
                        "La factura global requiere periodicidad, meses y año válidos.",
                        "x");
                }
            }
            else if (!string.IsNullOrWhiteSpace(x.Periodicidad) ||
                     !string.IsNullOrWhiteSpace(x.Meses) ||
                     x.Anio.HasValue)
            {
                // A non-global invoice must leave all three period fields empty. Any one of them
                // being set throws.
                throw new ArgumentException(
                    "Periodicidad, meses y año sólo corresponden a una factura global.",
                    "x");
            }
        }

        /// <summary>
        /// Preconditions shared by every guarded update: a non-null invoice with a positive id, and
        /// a non-blank expected state for the WHERE estado= check.
        /// </summary>
        private static void ValidarActualizacion(FiscalComprobante x, string estadoEsperado)
        {
            if (x == null)
            {
                throw new ArgumentNullException("x");
            }
            if (x.Id <= 0)
            {
                throw new ArgumentException("El comprobante fiscal no tiene identificador.", "x");
            }
            if (string.IsNullOrWhiteSpace(estadoEsperado))
            {
                throw new ArgumentException("Se requiere el estado esperado para evitar actualizaciones concurrentes.", "estadoEsperado");
            }
        }
    }
}
