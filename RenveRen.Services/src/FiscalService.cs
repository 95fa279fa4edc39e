/*
 * Turns completed sales into electronic invoice (CFDI) records and moves them through a work queue
 * kept in the repository. The preparation methods build a request, hash it and store the invoice
 * together with a pending operation under an idempotency key. ProcesarSiguienteAsync later claims
 * one operation, calls the gateway to issue or cancel, and records the outcome. Invoice state
 * changes pass the expected previous state to the repository, so a write is refused when something
 * else changed the record first. A gateway call without a clear answer parks the invoice in
 * resultado_por_confirmar until ConsultarYConciliarAsync matches it with the provider. Downloaded
 * XML, PDF and cancellation receipts are checked and stored beside an audit event log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;
using RenveRen.Fiscal;
using RenveRen.Fiscal.Contratos;
using RenveRen.Fiscal.Validacion;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace RenveRen.Services
{
    public sealed partial class FiscalService
    {
        /// <summary>
        /// Operation type values stored in FiscalOperacion.Tipo. Later comparisons against them are
        /// exact and ordinal, so queued operations must carry these lowercase forms.
        /// </summary>
        private const string OperacionEmitir = "emitir";
        private const string OperacionCancelar = "cancelar";

        private readonly IFiscalRepository _repo;
        private readonly IVentaRepository _ventas;
        private readonly ConfiguracionService _config;
        /// <summary>
        /// Built once from the same configuration service. CrearFacturaIndividual uses it to turn a
        /// sale and a receiver into an issue request.
        /// </summary>
        private readonly FiscalSaleBuilder _builder;

        /// <summary>
        /// Null dependencies are rejected here, so no other method checks these fields again.
        /// </summary>
        public FiscalService(IFiscalRepository repo, IVentaRepository ventas, ConfiguracionService config)
        {
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
            _ventas = ventas ?? throw new ArgumentNullException(nameof(ventas));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _builder = new FiscalSaleBuilder(config);
        }

        /// <summary>
        /// Returns the invoice record for a sale, creating and queueing one when none exists. An
        /// existing record is reused only when it belongs to the current environment and was never
        /// cancelled.
        /// </summary>
        public FiscalComprobante PrepararFactura(int ventaId, Cliente receptor, int usuarioId)
        {
            // The feature flag defaults to false, so nothing is prepared until the configuration
            // explicitly enables it.
            if (!_config.GetBool("fiscal.habilitada", false))
                throw new InvalidOperationException("La facturación electrónica todavía no está activada para este negocio.");

            var existente = _repo.ObtenerComprobantePorVenta(ventaId);
            if (existente != null)
            {
                // The stored environment is compared with the normalized current one. For example,
                // a record made under "pruebas" blocks preparation after the configuration
                // switches to "produccion".
                var ambienteActual = NormalizarAmbiente(_config.Get("fiscal.ambiente", "pruebas"));
                if (!string.Equals(existente.Ambiente, ambienteActual, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Este ticket ya tiene un registro fiscal en el ambiente " + (string.Equals(existente.Ambiente, "produccion", StringComparison.OrdinalIgnoreCase) ? "Producción" : "Pruebas") + ". No se puede reutilizar entre ambientes; usa un ticket de demostración distinto.");
                if (string.Equals(existente.Estado, "cancelado", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Este ticket tuvo un CFDI cancelado. Para emitir otro se requiere una sustitución relacionada, y esa operación aún no está disponible.");
                // An individual invoice that was never sent is rebuilt through
                // CrearFacturaIndividual. The creation step there falls back to the stored record
                // when its key, environment, provider and hash all match, and rethrows otherwise.
                if (!existente.EsGlobal && string.Equals(existente.Estado, "pendiente_envio", StringComparison.OrdinalIgnoreCase))
                    return CrearFacturaIndividual(ventaId, receptor, usuarioId, null);
                // Any other state is returned unchanged, including timbrado, error and
                // resultado_por_confirmar. Rejected invoices go through ReintentarFacturaRechazada
                // instead.
                return existente;
            }

            return CrearFacturaIndividual(ventaId, receptor, usuarioId, null);
        }

        /// <summary>
        /// Claims the next queued operation of one type for this owner and runs it against the
        /// gateway. Returns the reloaded invoice, or null when nothing was claimed or the claimed
        /// operation has no invoice. Every failure path records the operation as retried, failed or
        /// uncertain instead of leaving it claimed without a result.
        /// </summary>
        public async Task<FiscalComprobante> ProcesarSiguienteAsync(IFiscalGateway proveedor, string tipoOperacion, string propietario, CancellationToken cancellationToken)
        {
            if (proveedor == null) throw new ArgumentNullException(nameof(proveedor));
            // Normalizes the type before validating it, so " Emitir " is accepted as "emitir" and
            // null becomes an empty string that is rejected.
            tipoOperacion = (tipoOperacion ?? string.Empty).Trim().ToLowerInvariant();
            if (tipoOperacion != OperacionEmitir && tipoOperacion != OperacionCancelar)
                throw new ArgumentException("El tipo de operación fiscal no está soportado.", nameof(tipoOperacion));
            // Without a caller-supplied owner, a unique one is made from the machine name and a
            // fresh GUID, so separate calls never share a claim owner.
            propietario = string.IsNullOrWhiteSpace(propietario) ? Environment.MachineName + ":" + Guid.NewGuid().ToString("N") : propietario.Trim();
            var ahora = DateTime.Now;
            var ambiente = NormalizarAmbiente(_config.Get("fiscal.ambiente", "pruebas"));
            var proveedorCodigo = NormalizarProveedor(_config.Get("fiscal.proveedor", "facturama"));
            // The current time and a time two minutes later go to the repository, which interprets
            // both while choosing and claiming the operation. Only operations for the configured
            // environment and provider can be claimed.
            var operacion = _repo.ReclamarSiguienteOperacion(propietario, ambiente, proveedorCodigo, tipoOperacion, ahora, ahora.AddMinutes(2));
            if (operacion == null) return null;
            var comprobante = _repo.ObtenerComprobantePorId(operacion.ComprobanteId);
            // An operation whose invoice has disappeared is failed directly, because no invoice
            // state exists to update.
            if (comprobante == null)
            {
                _repo.FallarOperacion(operacion.Id, propietario, "comprobante_ausente", "La operación no tiene un comprobante asociado.", DateTime.Now);
                return null;
            }
            try
            {
                // The type is checked again on the claimed operation, because the repository row
                // decides the work, not the argument.
                if (operacion.Tipo == OperacionEmitir)
                    await ProcesarEmisionAsync(proveedor, propietario, operacion, comprobante, cancellationToken).ConfigureAwait(false);
                else if (operacion.Tipo == OperacionCancelar)
                    await ProcesarCancelacionAsync(proveedor, propietario, operacion, comprobante, cancellationToken).ConfigureAwait(false);
                else
                    throw new InvalidOperationException("La operación fiscal no está soportada.");
            }
            catch (ExcepcionProveedorFiscal ex)
            {
                // Provider errors go to ManejarErrorProveedor, which chooses between the uncertain
                // path, a scheduled retry and a permanent failure.
                ManejarErrorProveedor(propietario, operacion, comprobante, ex);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation requested through this token lands here. The request may
                // already have reached the provider, so the result is treated as unknown rather
                // than failed.
                ManejarResultadoIncierto(propietario, operacion, comprobante, "cancelado_local", "Se interrumpió la comunicación antes de confirmar el resultado.");
            }
            catch (OperationCanceledException ex)
            {
                // Any other cancellation, such as an HTTP client timeout surfacing as a canceled
                // task, is also unknown, recorded with code "timeout".
                ManejarResultadoIncierto(propietario, operacion, comprobante, "timeout", ex.Message);
            }
            catch (Exception ex)
            {
                // Local errors such as deserialization or a changed request hash mark an issue as
                // error, or return a cancellation to timbrado. If this write itself fails, its
                // exception leaves the method.
                FallarConEstadoSeguro(propietario, operacion, comprobante, "error_local", Limitar(ex.Message, 1000));
                Evento(comprobante.Id, operacion.Id, null, "error", "La operación fiscal falló antes de completarse.", null);
            }
            // The invoice is reloaded so the caller sees the state the handlers wrote, not the
            // in-memory copy.
            return _repo.ObtenerComprobantePorId(comprobante.Id);
        }

        /// <summary>
        /// Drains up to maximo operations of one type in sequence, all under one owner string, and
        /// returns how many were handled. It stops early on cancellation or on the first null
        /// result. A missing invoice also returns null, so it ends the batch as an empty queue
        /// would.
        /// </summary>
        public async Task<int> ProcesarPendientesAsync(IFiscalGateway proveedor, string tipoOperacion, int maximo, CancellationToken cancellationToken = default)
        {
            // The batch size is limited to 1 through 100. Zero or 101 throws before any claim is
            // made.
            if (maximo < 1 || maximo > 100) throw new ArgumentOutOfRangeException(nameof(maximo));
            var propietario = Environment.MachineName + ":" + Guid.NewGuid().ToString("N");
            var procesadas = 0;
            while (procesadas < maximo && !cancellationToken.IsCancellationRequested)
            {
                var resultado = await ProcesarSiguienteAsync(proveedor, tipoOperacion, propietario, cancellationToken).ConfigureAwait(false);
                if (resultado == null) break;
                procesadas++;
            }
            return procesadas;
        }

        /// <summary>
        /// Queues a cancellation for a stamped invoice and moves it to cancelacion_solicitada in
        /// the same repository write as the new operation. A repeated request is a no-op while an
        /// earlier cancellation is still pending or done.
        /// </summary>
        public FiscalComprobante SolicitarCancelacion(int comprobanteId, string motivo, string uuidSustituto, int usuarioId)
        {
            var comprobante = ExigirComprobante(comprobanteId);
            // The check is ordinal and case-sensitive. Only the exact lowercase "timbrado" state
            // can be cancelled, not cancelacion_pendiente or resultado_por_confirmar.
            if (!string.Equals(comprobante.Estado, "timbrado", StringComparison.Ordinal))
                throw new InvalidOperationException("Sólo se puede cancelar un CFDI timbrado y vigente.");
            var solicitud = new SolicitudCancelacionFiscal
            {
                IdentificadorProveedor = comprobante.ProveedorDocumentoId,
                Motivo = (motivo ?? "").Trim(),
                UuidSustitucion = string.IsNullOrWhiteSpace(uuidSustituto) ? null : uuidSustituto.Trim().ToUpperInvariant()
            };
            // The reason and substitute UUID are validated before any key or state is built, so an
            // invalid request changes nothing.
            ValidadorFiscal.ExigirValida(solicitud);
            var json = Serializar(solicitud);
            var ahora = DateTime.Now;
            // With invoice 7, reason "X" and no substitute, the base key is "cancelar:7:X:-". A
            // substitute UUID is uppercased first, so casing differences produce the same key.
            var claveBase = "cancelar:" + comprobante.Id + ":" + solicitud.Motivo + ":" + (solicitud.UuidSustitucion ?? "-");
            var anterior = _repo.ObtenerUltimaOperacion(comprobante.Id, OperacionCancelar);
            // Any earlier cancellation not in error state, whether pending, running or completed,
            // makes this call return the invoice unchanged.
            if (anterior != null && !string.Equals(anterior.Estado, "error", StringComparison.OrdinalIgnoreCase))
                return comprobante;
            // After a failed attempt with operation id 15, the key becomes
            // "cancelar:7:X:-:despues:15". A new attempt is then allowed while the key stays
            // unique per previous attempt.
            var idempotencia = anterior == null ? claveBase : claveBase + ":despues:" + anterior.Id.ToString(CultureInfo.InvariantCulture);
            // If an operation already holds this exact key, for example from a concurrent
            // identical request, nothing new is queued.
            if (_repo.ObtenerOperacionPorIdempotencia(idempotencia) != null)
                return comprobante;
            // The previous state is captured before mutation, because the repository uses it as
            // the concurrency check for the combined write.
            var estadoAnterior = comprobante.Estado;
            comprobante.Estado = "cancelacion_solicitada";
            comprobante.MotivoCancelacion = solicitud.Motivo;
            comprobante.UuidSustituto = solicitud.UuidSustitucion;
            comprobante.FechaCancelacionSolicitud = ahora;
            comprobante.FechaActualizacion = ahora;
            var operacion = new FiscalOperacion
            {
                ComprobanteId = comprobante.Id,
                Tipo = OperacionCancelar,
                Estado = "pendiente",
                IdempotenciaClave = idempotencia,
                SolicitudJson = json,
                DisponibleDesde = ahora,
                FechaCreacion = ahora,
                FechaActualizacion = ahora
            };
            // A false result means the stored state was no longer timbrado. The in-memory changes
            // are discarded by throwing, and the caller must reload.
            if (!_repo.ActualizarComprobanteConOperacion(comprobante, estadoAnterior, operacion))
                throw new InvalidOperationException("El estado del CFDI cambió. Actualiza la pantalla antes de cancelar.");
            // The event wording tells a first cancellation apart from a retry after an error. A
            // user id of zero or less is stored as null.
            Evento(comprobante.Id, null, usuarioId <= 0 ? (int?)null : usuarioId, "cancelacion_solicitada", (anterior == null ? "Se agregó la cancelación motivo " : "Se agregó un nuevo intento de cancelación motivo ") + solicitud.Motivo + " a la cola.", null);
            return comprobante;
        }

        /// <summary>
        /// Sends the stamped invoice by email through the provider and logs an event only after the
        /// gateway call returns without throwing.
        /// </summary>
        public async Task EnviarCorreoAsync(int comprobanteId, string correo, IFiscalGateway proveedor, int usuarioId, CancellationToken cancellationToken = default)
        {
            if (proveedor == null) throw new ArgumentNullException(nameof(proveedor));
            var comprobante = ExigirComprobante(comprobanteId);
            // Cancellation states are allowed here because the document was stamped before and
            // still exists at the provider.
            if (!string.Equals(comprobante.Estado, "timbrado", StringComparison.Ordinal) &&
                !string.Equals(comprobante.Estado, "cancelacion_solicitada", StringComparison.Ordinal) &&
                !string.Equals(comprobante.Estado, "cancelacion_pendiente", StringComparison.Ordinal))
                throw new InvalidOperationException("Sólo se puede enviar por correo un CFDI emitido.");
            if (string.IsNullOrWhiteSpace(comprobante.ProveedorDocumentoId))
                throw new InvalidOperationException("El CFDI aún no tiene identificador del proveedor.");
            correo = (correo ?? "").Trim();
            // The trimmed address is passed as is, so an empty or null argument reaches the
            // gateway as an empty string.
            await proveedor.EnviarCorreoAsync(comprobante.ProveedorDocumentoId, correo, cancellationToken).ConfigureAwait(false);
            Evento(comprobante.Id, null, usuarioId <= 0 ? (int?)null : usuarioId, "correo_enviado", "El proveedor confirmó el envío del CFDI al correo del receptor.", null);
        }

        /// <summary>
        /// Asks the provider for an invoice's real state and copies a confirmed stamp into the
        /// local record. This is the path out of resultado_por_confirmar. A known provider id is
        /// queried directly. Otherwise a reconciliation-capable gateway is searched by the order
        /// number saved in the original request, and only a single matching result is trusted.
        /// </summary>
        public async Task<FiscalComprobante> ConsultarYConciliarAsync(int comprobanteId, IFiscalGateway proveedor, CancellationToken cancellationToken = default)
        {
            if (proveedor == null) throw new ArgumentNullException(nameof(proveedor));
            var comprobante = ExigirComprobante(comprobanteId);
            var encontradaPorOrden = false;
            string numeroOrden = null;
            ConsultaDocumentoFiscal consulta;
            if (!string.IsNullOrWhiteSpace(comprobante.ProveedorDocumentoId))
            {
                // The response must echo the same provider id, compared case-insensitively, and
                // match the invoice's totals and parties. A stamp is not required here, so an
                // unstamped response still passes and only refreshes the update time.
                consulta = await proveedor.ConsultarAsync(comprobante.ProveedorDocumentoId, cancellationToken).ConfigureAwait(false);
                if (consulta == null || !string.Equals(comprobante.ProveedorDocumentoId, consulta.IdentificadorProveedor, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("La respuesta del proveedor no corresponde al CFDI consultado.");
                if (!CoincideDocumento(comprobante, null, consulta, false))
                    throw new InvalidOperationException("El CFDI encontrado no coincide con los datos fiscales de la venta.");
            }
            else
            {
                // Searching by order number needs the optional reconciliation interface. A plain
                // gateway cannot reconcile an issue that never returned an id.
                var conciliacion = proveedor as IFiscalReconciliationGateway;
                if (conciliacion == null)
                    throw new InvalidOperationException("El proveedor configurado no permite buscar una emisión incierta por número de orden.");
                // The order number comes from the request JSON stored when the invoice was
                // prepared, the same value CrearFacturaIndividual put into NumeroOrden.
                var solicitud = LeerSolicitudOriginal(comprobante);
                numeroOrden = (solicitud.NumeroOrden ?? string.Empty).Trim();
                if (numeroOrden.Length == 0)
                    throw new InvalidOperationException("La solicitud original no contiene un número de orden para conciliarla sin riesgo.");
                // A null search result counts as no matches. Candidates must be stamped and match
                // the data, then duplicates are collapsed by the key "provider id|UUID". Two rows
                // "A1|U1" and "a1|u1" count as one candidate.
                var coincidencias = (await conciliacion.BuscarEmitidosPorOrdenAsync(numeroOrden, cancellationToken).ConfigureAwait(false)) ?? new List<ConsultaDocumentoFiscal>();
                var candidatas = coincidencias
                    .Where(item => CoincideDocumento(comprobante, numeroOrden, item, true))
                    .GroupBy(item => item.IdentificadorProveedor.Trim() + "|" + (item.Uuid ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(grupo => grupo.First())
                    .ToList();
                // Zero or several distinct candidates leave the invoice untouched. Only an event
                // is logged, and the record is returned for manual review.
                if (candidatas.Count != 1)
                {
                    Evento(comprobante.Id, null, null, "conciliacion_no_concluyente",
                        candidatas.Count == 0
                            ? "La búsqueda por número de orden no encontró un CFDI que coincidiera de forma segura."
                            : "La búsqueda por número de orden devolvió más de un CFDI coincidente; se requiere revisión manual.", null);
                    return _repo.ObtenerComprobantePorId(comprobante.Id);
                }
                consulta = candidatas[0];
                encontradaPorOrden = true;
            }
            var estadoAnterior = comprobante.Estado;
            // Without a stamp, the invoice fields are left alone and only the update time is saved
            // below.
            if (consulta.TieneTimbre)
            {
                comprobante.ProveedorDocumentoId = consulta.IdentificadorProveedor.Trim();
                comprobante.Uuid = consulta.Uuid.Trim().ToUpperInvariant();
                // Empty serie or folio values from the provider keep the local ones instead of
                // blanking them.
                comprobante.Serie = string.IsNullOrWhiteSpace(consulta.Serie) ? comprobante.Serie : consulta.Serie;
                comprobante.Folio = string.IsNullOrWhiteSpace(consulta.Folio) ? comprobante.Folio : consulta.Folio;
                // A provider state of canceled, cancelled or cancelado maps to "cancelado".
                // Anything else, including null, becomes "timbrado".
                comprobante.Estado = EstadoConsulta(consulta.EstadoProveedor, "timbrado");
                comprobante.FechaEmision = consulta.FechaEmision;
                comprobante.CodigoError = null;
                comprobante.MensajeError = null;
            }
            comprobante.FechaActualizacion = DateTime.Now;
            // The save is conditional on the state read at the start of this method, so a
            // concurrent change makes it fail instead of overwriting.
            if (!_repo.ActualizarComprobante(comprobante, estadoAnterior))
                throw new InvalidOperationException("El CFDI cambió mientras se conciliaba. Actualiza la pantalla y vuelve a consultar.");
            Evento(comprobante.Id, null, null, encontradaPorOrden ? "conciliado_por_orden" : "conciliado",
                encontradaPorOrden
                    ? "Se recuperó una emisión incierta mediante su número de orden, sin volver a emitirla."
                    : "Se consultó el estado directamente con el proveedor.",
                null);
            return _repo.ObtenerComprobantePorId(comprobante.Id);
        }

        /// <summary>
        /// Reads back the issue request saved in ConceptosJson when the invoice was prepared.
        /// Missing or unreadable JSON becomes an InvalidOperationException with a
        /// reconciliation-specific message.
        /// </summary>
        private static SolicitudEmisionFiscal LeerSolicitudOriginal(FiscalComprobante comprobante)
        {
            if (string.IsNullOrWhiteSpace(comprobante.ConceptosJson))
                throw new InvalidOperationException("No se encontró la solicitud original necesaria para conciliar este CFDI.");
            try
            {
                return Deserializar<SolicitudEmisionFiscal>(comprobante.ConceptosJson);
            }
            catch (Exception ex) when (ex is SerializationException || ex is InvalidCastException)
            {
                // Only serializer and cast failures are rewrapped. Other exceptions keep their
                // original type.
                throw new InvalidOperationException("La solicitud original no se puede leer de forma segura para conciliar este CFDI.", ex);
            }
        }

        /// <summary>
        /// Decides whether a provider document belongs to this invoice. The provider id must be
        /// present, and totals must match to the cent. Order number, RFCs and comprobante type are
        /// compared only when the caller or provider supplies them, so a missing provider value
        /// never causes a rejection.
        /// </summary>
        private static bool CoincideDocumento(FiscalComprobante comprobante, string numeroOrden, ConsultaDocumentoFiscal consulta, bool exigirTimbre)
        {
            if (consulta == null || string.IsNullOrWhiteSpace(consulta.IdentificadorProveedor)) return false;
            if (exigirTimbre && !consulta.TieneTimbre) return false;
            // Both totals are rounded to two decimals first, so 100.004 and 100.00 are equal, but
            // 100.005 rounds to 100.01 and differs.
            if (Moneda(consulta.Total) != Moneda(comprobante.Total)) return false;
            // The order number check is skipped when no number is passed, which is the
            // direct-query path in ConsultarYConciliarAsync.
            if (!string.IsNullOrWhiteSpace(numeroOrden) && !string.Equals(numeroOrden.Trim(), (consulta.NumeroOrden ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            if (!CoincideSiDisponible(comprobante.EmisorRfc, consulta.RfcEmisor)) return false;
            if (!CoincideSiDisponible(comprobante.ReceptorRfc, consulta.RfcReceptor)) return false;
            // The type matches directly ("I" with "I") or through the one mapping defined here, so
            // a local "I" also accepts a provider value of "ingreso" in any casing.
            if (!string.IsNullOrWhiteSpace(consulta.TipoComprobante) &&
                !string.Equals(comprobante.TipoComprobante, consulta.TipoComprobante, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(comprobante.TipoComprobante == "I" ? "ingreso" : comprobante.TipoComprobante, consulta.TipoComprobante, StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        /// <summary>
        /// An empty received value counts as a match. Otherwise both sides are trimmed and compared
        /// case-insensitively, with a null expected value treated as empty.
        /// </summary>
        private static bool CoincideSiDisponible(string esperado, string recibido)
        {
            return string.IsNullOrWhiteSpace(recibido)
                || string.Equals((esperado ?? string.Empty).Trim(), recibido.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Downloads one format for a stamped invoice and stores it through GuardarDocumento, so
        /// XML must carry the invoice's UUID and PDF must pass the signature check.
        /// </summary>
        public async Task<FiscalArchivo> DescargarYGuardarAsync(int comprobanteId, FormatoDocumentoFiscal formato, IFiscalGateway proveedor, CancellationToken cancellationToken = default)
        {
            var comprobante = ExigirComprobante(comprobanteId);
            if (string.IsNullOrWhiteSpace(comprobante.ProveedorDocumentoId))
                throw new InvalidOperationException("El CFDI aún no tiene identificador del proveedor.");
            var documento = await proveedor.DescargarAsync(comprobante.ProveedorDocumentoId, formato, cancellationToken).ConfigureAwait(false);
            return GuardarDocumento(comprobante, documento);
        }

        public FiscalComprobante Obtener(int id) { return _repo.ObtenerComprobantePorId(id); }
        public FiscalComprobante ObtenerPorVenta(int ventaId) { return _repo.ObtenerComprobantePorVenta(ventaId); }
        public List<FiscalComprobante> Listar(DateTime? desde, DateTime? hasta, string estado, int limite = 500) { return _repo.ListarComprobantes(desde, hasta, estado, limite); }
        public List<FiscalEvento> Eventos(int comprobanteId) { return _repo.ListarEventos(comprobanteId); }
        public FiscalArchivo ObtenerArchivo(int comprobanteId, string tipo) { return _repo.ObtenerArchivo(comprobanteId, tipo); }

        /// <summary>
        /// Returns stored bytes in their original form. Compressed content is gunzipped,
        /// uncompressed content is returned as the same array, and a missing file or content gives
        /// null.
        /// </summary>
        public static byte[] LeerContenido(FiscalArchivo archivo)
        {
            if (archivo == null || archivo.Contenido == null) return null;
            if (!archivo.Comprimido) return archivo.Contenido;
            using (var input = new MemoryStream(archivo.Contenido))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Issues the queued request and stores the stamp. An invoice already marked timbrado just
        /// closes its operation, so a re-claimed operation never issues twice. Any failure after
        /// the provider confirms is rethrown as a provider exception for ManejarErrorProveedor to
        /// judge. XML and PDF downloads are tried last and never undo the stamp.
        /// </summary>
        private async Task ProcesarEmisionAsync(IFiscalGateway proveedor, string propietario, FiscalOperacion operacion, FiscalComprobante comprobante, CancellationToken cancellationToken)
        {
            if (string.Equals(comprobante.Estado, "timbrado", StringComparison.Ordinal))
            {
                _repo.CompletarOperacion(operacion.Id, propietario, null, comprobante.ProveedorDocumentoId, DateTime.Now);
                return;
            }
            // When an earlier attempt left a provider id, it is added to the request so the
            // gateway can relate the new call to that document.
            var solicitud = Deserializar<SolicitudEmisionFiscal>(operacion.SolicitudJson);
            if (!string.IsNullOrWhiteSpace(comprobante.ProveedorDocumentoId))
                solicitud.IdentificadorProveedorPrevio = comprobante.ProveedorDocumentoId;
            var json = Serializar(solicitud);
            var hash = Sha256(Encoding.UTF8.GetBytes(json));
            // The hash check runs only for a first attempt. Adding IdentificadorProveedorPrevio
            // changes the JSON, so a retry would never match the hash saved at preparation.
            if (string.IsNullOrWhiteSpace(solicitud.IdentificadorProveedorPrevio) &&
                !string.Equals(hash, comprobante.SolicitudHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("La solicitud fiscal cambió después de prepararse.");
            var resultado = await proveedor.EmitirAsync(solicitud, cancellationToken).ConfigureAwait(false);
            // A reply without both an id and a UUID is not accepted as a stamp.
            if (resultado == null || string.IsNullOrWhiteSpace(resultado.IdentificadorProveedor) || string.IsNullOrWhiteSpace(resultado.Uuid))
                throw new ExcepcionProveedorFiscal("El proveedor no confirmó el timbrado con identificador y UUID.", null, null, false, true);
            // The provider total must equal the stored total exactly. This is a plain decimal
            // comparison with no rounding, unlike CoincideDocumento.
            if (resultado.Total != comprobante.Total)
                throw new ExcepcionProveedorFiscal("El proveedor devolvió un total distinto al solicitado.", null, null, false, true);
            try
            {
                var estadoAnteriorTimbrado = comprobante.Estado;
                comprobante.ProveedorDocumentoId = resultado.IdentificadorProveedor;
                comprobante.Uuid = resultado.Uuid.ToUpperInvariant();
                comprobante.Serie = resultado.Serie ?? comprobante.Serie;
                comprobante.Folio = resultado.Folio ?? comprobante.Folio;
                comprobante.FechaEmision = resultado.FechaEmision;
                comprobante.FechaTimbrado = resultado.FechaTimbrado ?? DateTime.Now;
                comprobante.Estado = "timbrado";
                comprobante.CodigoError = null;
                comprobante.MensajeError = null;
                comprobante.FechaActualizacion = DateTime.Now;
                // The stamp and the operation closure are written together, and only if the
                // invoice still has the state read just before.
                var seCerroOperacion = _repo.CompletarOperacionConComprobante(operacion.Id, propietario, Serializar(resultado), resultado.IdentificadorProveedor, DateTime.Now, comprobante, estadoAnteriorTimbrado);
                if (!seCerroOperacion)
                    throw new InvalidOperationException("El CFDI cambió mientras se confirmaba el timbrado o no se pudo cerrar su operación.");
                Evento(comprobante.Id, operacion.Id, null, "timbrado", "El proveedor confirmó UUID " + comprobante.Uuid + ".", null);
            }
            catch (Exception ex)
            {
                // Any failure after confirmation, including the refused write above, keeps the
                // inner exception and a message that asks for reconciliation before reissuing.
                throw new ExcepcionProveedorFiscal("El proveedor confirmó la emisión, pero no fue posible guardar todo el resultado local. Es necesario conciliar antes de volver a emitir.", null, null, false, true, ex);
            }
            // The downloads run after the stamp is saved, XML first. Each failure only logs a
            // descarga_pendiente event.
            await IntentarGuardarDocumento(proveedor, comprobante, FormatoDocumentoFiscal.Xml, cancellationToken).ConfigureAwait(false);
            await IntentarGuardarDocumento(proveedor, comprobante, FormatoDocumentoFiscal.Pdf, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the queued cancellation and saves the provider's answer, mapping it to cancelado
        /// or cancelacion_pendiente. An invoice already cancelled just closes the operation.
        /// </summary>
        private async Task ProcesarCancelacionAsync(IFiscalGateway proveedor, string propietario, FiscalOperacion operacion, FiscalComprobante comprobante, CancellationToken cancellationToken)
        {
            if (string.Equals(comprobante.Estado, "cancelado", StringComparison.Ordinal))
            {
                _repo.CompletarOperacion(operacion.Id, propietario, null, comprobante.ProveedorDocumentoId, DateTime.Now);
                return;
            }
            var solicitud = Deserializar<SolicitudCancelacionFiscal>(operacion.SolicitudJson);
            var resultado = await proveedor.CancelarAsync(solicitud, cancellationToken).ConfigureAwait(false);
            // The confirmed UUID must equal the invoice's UUID after trimming, ignoring case. Any
            // other reply goes to ManejarErrorProveedor as a provider exception.
            if (resultado == null || string.IsNullOrWhiteSpace(resultado.Uuid) || !string.Equals(resultado.Uuid.Trim(), comprobante.Uuid, StringComparison.OrdinalIgnoreCase))
                throw new ExcepcionProveedorFiscal("El proveedor no confirmó la cancelación del UUID solicitado.", null, null, false, true);
            try
            {
                var estadoAnteriorCancelacion = comprobante.Estado;
                // Only canceled, cancelled or cancelado count as done. Any other provider state,
                // such as one still awaiting acceptance, becomes cancelacion_pendiente.
                comprobante.Estado = EstadoCancelacion(resultado.EstadoProveedor);
                comprobante.FechaCancelacionSolicitud = resultado.FechaSolicitud ?? comprobante.FechaCancelacionSolicitud;
                // The cancellation date is set only for a final cancellation, falling back to the
                // local clock when the provider gives none.
                if (comprobante.Estado == "cancelado")
                    comprobante.FechaCancelacion = resultado.FechaRespuesta ?? DateTime.Now;
                comprobante.CodigoError = null;
                comprobante.MensajeError = null;
                comprobante.FechaActualizacion = DateTime.Now;
                // The provider document id is recorded as the operation's external reference,
                // since the cancellation reply carries only the UUID.
                var seCerroOperacion = _repo.CompletarOperacionConComprobante(operacion.Id, propietario, Serializar(resultado), comprobante.ProveedorDocumentoId, DateTime.Now, comprobante, estadoAnteriorCancelacion);
                if (!seCerroOperacion)
                    throw new InvalidOperationException("El CFDI cambió mientras se confirmaba la cancelación o no se pudo cerrar su operación.");
                // A non-empty receipt is stored compressed as type "acuse". It is saved after the
                // operation closes, so a storage failure here is still reported through the catch
                // below.
                if (resultado.AcuseXml != null && resultado.AcuseXml.Length > 0)
                    GuardarBytes(comprobante, "acuse", "application/xml", resultado.AcuseXml, true);
                Evento(comprobante.Id, operacion.Id, null, "cancelacion_resultado", "Estado de cancelación: " + (resultado.EstadoProveedor ?? "sin estado") + ".", null);
            }
            catch (Exception ex)
            {
                throw new ExcepcionProveedorFiscal("El proveedor respondió a la cancelación, pero no fue posible guardar todo el resultado local. Es necesario conciliar antes de solicitarla otra vez.", null, null, false, true, ex);
            }
        }

        /// <summary>
        /// Turns a provider exception into one of three outcomes. An uncertain result stops
        /// retries. A retryable HTTP status reschedules the operation with growing waits. Anything
        /// else fails it and restores a safe invoice state.
        /// </summary>
        private void ManejarErrorProveedor(string propietario, FiscalOperacion operacion, FiscalComprobante comprobante, ExcepcionProveedorFiscal ex)
        {
            // The code is the provider's own code if present, else "http_" plus the status, for
            // example "http_503", else "timeout" or "proveedor".
            var codigo = ex.CodigoProveedor ?? (ex.CodigoHttp.HasValue ? "http_" + ((int)ex.CodigoHttp.Value).ToString(CultureInfo.InvariantCulture) : (ex.EsTiempoEspera ? "timeout" : "proveedor"));
            // Uncertain results are never retried automatically, because a repeat could stamp a
            // second invoice for the same sale.
            if (ex.ResultadoIncierto)
            {
                ManejarResultadoIncierto(propietario, operacion, comprobante, codigo, ex.Message);
                return;
            }
            if (EsReintentable(ex.CodigoHttp))
            {
                // The wait in minutes is 2 to the power of the attempt count, capped at 2^5, so
                // the result stays between 1 and 32 minutes. Three attempts give 8 minutes, and
                // six or more give 32.
                var espera = Math.Min(60, Math.Max(1, 1 << Math.Min(5, operacion.Intentos)));
                // The invoice is reloaded so the conditional write compares against the stored
                // state, not a copy that earlier handlers may have modified.
                var actualReintento = _repo.ObtenerComprobantePorId(comprobante.Id) ?? comprobante;
                var estadoAnteriorReintento = actualReintento.Estado;
                // A cancellation goes back to cancelacion_solicitada and an issue goes back to
                // pendiente_envio, the states their queued operations started from.
                actualReintento.Estado = string.Equals(operacion.Tipo, OperacionCancelar, StringComparison.Ordinal) ? "cancelacion_solicitada" : "pendiente_envio";
                actualReintento.CodigoError = Limitar(codigo, 100);
                actualReintento.MensajeError = Limitar(ex.Message, 1000);
                actualReintento.FechaActualizacion = DateTime.Now;
                // Rescheduling the operation and updating the invoice happen in one conditional
                // write. A refused write throws, and the exception leaves ProcesarSiguienteAsync.
                if (!_repo.ReprogramarOperacionConComprobante(operacion.Id, propietario, DateTime.Now.AddMinutes(espera), codigo, actualReintento.MensajeError, actualReintento.FechaActualizacion, actualReintento, estadoAnteriorReintento))
                    throw new InvalidOperationException("El estado fiscal cambió mientras se programaba el reintento.");
                Evento(comprobante.Id, operacion.Id, null, "reintento_programado", "El proveedor no está disponible; la operación quedó pendiente.", null);
            }
            else
            {
                // A rejection is permanent for this operation. FallarConEstadoSeguro marks an
                // issue as error so it can be retried later, or returns a cancellation to
                // timbrado.
                FallarConEstadoSeguro(propietario, operacion, comprobante, codigo, ex.Message);
                Evento(comprobante.Id, operacion.Id, null, "rechazado", "El proveedor rechazó la operación. Corrige la información antes de reintentar.", null);
            }
        }

        /// <summary>
        /// Handles an attempt whose outcome is unknown. If the invoice already shows the provider's
        /// result, only the operation is failed. Otherwise the invoice moves to
        /// resultado_por_confirmar, which blocks automatic retries and reissue until
        /// reconciliation.
        /// </summary>
        private void ManejarResultadoIncierto(string propietario, FiscalOperacion operacion, FiscalComprobante comprobante, string codigo, string mensaje)
        {
            // The state is reread from the repository, because a result may have been saved just
            // before the failure that brought control here.
            var actual = _repo.ObtenerComprobantePorId(comprobante.Id) ?? comprobante;
            if (ResultadoExternoYaPersistido(operacion.Tipo, actual))
            {
                _repo.FallarOperacion(operacion.Id, propietario, codigo, Limitar(mensaje, 1000), DateTime.Now);
                Evento(actual.Id, operacion.Id, null, "resultado_confirmado_persistido",
                    "El resultado del proveedor ya estaba guardado; no se modificó el estado fiscal.", null);
                return;
            }
            var estadoAnterior = actual.Estado;
            // ExigirReintentoPermitido refuses this state, so the invoice cannot be reissued until
            // ConsultarYConciliarAsync resolves it.
            actual.Estado = "resultado_por_confirmar";
            actual.CodigoError = Limitar(codigo, 100);
            actual.MensajeError = "No se recibió una respuesta concluyente. Consulta el proveedor antes de volver a emitir.";
            actual.FechaActualizacion = DateTime.Now;
            // Failing the operation and updating the invoice happen together, conditioned on the
            // state read above.
            if (!_repo.FallarOperacionConComprobante(operacion.Id, propietario, codigo, Limitar(mensaje, 1000), actual.FechaActualizacion, actual, estadoAnterior))
                throw new InvalidOperationException("El estado fiscal cambió mientras se detenía un resultado incierto.");
            Evento(actual.Id, operacion.Id, null, "resultado_incierto", "Se detuvieron los reintentos automáticos para evitar un CFDI duplicado.", null);
        }

        /// <summary>
        /// Tells whether the invoice already holds the result of the given operation type. For an
        /// issue this needs a provider id, a UUID and a stamped or later state. For a cancellation
        /// it needs cancelacion_pendiente or cancelado. Null or any other type gives false.
        /// </summary>
        private static bool ResultadoExternoYaPersistido(string tipoOperacion, FiscalComprobante comprobante)
        {
            if (comprobante == null) return false;
            if (string.Equals(tipoOperacion, OperacionEmitir, StringComparison.Ordinal))
                return !string.IsNullOrWhiteSpace(comprobante.ProveedorDocumentoId)
                    && !string.IsNullOrWhiteSpace(comprobante.Uuid)
                    && (string.Equals(comprobante.Estado, "timbrado", StringComparison.Ordinal)
                        || string.Equals(comprobante.Estado, "cancelacion_solicitada", StringComparison.Ordinal)
                        || string.Equals(comprobante.Estado, "cancelacion_pendiente", StringComparison.Ordinal)
                        || string.Equals(comprobante.Estado, "cancelado", StringComparison.Ordinal));
            return string.Equals(tipoOperacion, OperacionCancelar, StringComparison.Ordinal)
                && (string.Equals(comprobante.Estado, "cancelacion_pendiente", StringComparison.Ordinal)
                    || string.Equals(comprobante.Estado, "cancelado", StringComparison.Ordinal));
        }

        /// <summary>
        /// Sets a new state with error details and saves it only if the state read here is still
        /// stored. The code and message are truncated to 100 and 1000 characters.
        /// </summary>
        private void CambiarEstado(FiscalComprobante comprobante, string nuevo, string codigo, string mensaje)
        {
            var anterior = comprobante.Estado;
            comprobante.Estado = nuevo;
            comprobante.CodigoError = Limitar(codigo, 100);
            comprobante.MensajeError = Limitar(mensaje, 1000);
            comprobante.FechaActualizacion = DateTime.Now;
            if (!_repo.ActualizarComprobante(comprobante, anterior))
                throw new InvalidOperationException("El estado fiscal cambió mientras se guardaba la respuesta del proveedor.");
        }

        /// <summary>
        /// Records a definitive failure. The operation is failed and the invoice is updated in one
        /// conditional write against its freshly read state.
        /// </summary>
        private void FallarConEstadoSeguro(string propietario, FiscalOperacion operacion, FiscalComprobante comprobante, string codigo, string mensaje)
        {
            var actual = _repo.ObtenerComprobantePorId(comprobante.Id) ?? comprobante;
            var estadoAnterior = actual.Estado;
            // A failed cancellation leaves the document stamped at the provider, so the invoice
            // goes back to timbrado. A failed issue becomes error, which
            // ReintentarFacturaRechazada accepts.
            actual.Estado = string.Equals(operacion.Tipo, OperacionCancelar, StringComparison.Ordinal) ? "timbrado" : "error";
            actual.CodigoError = Limitar(codigo, 100);
            actual.MensajeError = Limitar(mensaje, 1000);
            actual.FechaActualizacion = DateTime.Now;
            if (!_repo.FallarOperacionConComprobante(operacion.Id, propietario, actual.CodigoError, actual.MensajeError, actual.FechaActualizacion, actual, estadoAnterior))
                throw new InvalidOperationException("El estado fiscal cambió mientras se registraba el error de la operación.");
        }

        /// <summary>
        /// Best-effort download used right after stamping. Every exception, including validation
        /// failures in GuardarDocumento, becomes a descarga_pendiente event with the message cut to
        /// 300 characters.
        /// </summary>
        private async Task IntentarGuardarDocumento(IFiscalGateway proveedor, FiscalComprobante comprobante, FormatoDocumentoFiscal formato, CancellationToken cancellationToken)
        {
            try
            {
                var documento = await proveedor.DescargarAsync(comprobante.ProveedorDocumentoId, formato, cancellationToken).ConfigureAwait(false);
                GuardarDocumento(comprobante, documento);
            }
            catch (Exception ex)
            {
                Evento(comprobante.Id, null, null, "descarga_pendiente", "El CFDI está timbrado, pero falta descargar " + formato.ToString().ToUpperInvariant() + ". " + Limitar(ex.Message, 300), null);
            }
        }

        /// <summary>
        /// Validates a downloaded document and stores it. The type name comes from the format, and
        /// the MIME type falls back by type when the provider sends none.
        /// </summary>
        private FiscalArchivo GuardarDocumento(FiscalComprobante comprobante, DocumentoFiscalDescargado documento)
        {
            if (documento == null || documento.Contenido == null || documento.Contenido.Length == 0)
                throw new InvalidOperationException("El proveedor devolvió un documento vacío.");
            // Any format other than XML or PDF is stored under the type name "html".
            var tipo = documento.Formato == FormatoDocumentoFiscal.Xml ? "xml" : (documento.Formato == FormatoDocumentoFiscal.Pdf ? "pdf" : "html");
            var mime = documento.TipoContenido;
            if (string.IsNullOrWhiteSpace(mime)) mime = tipo == "xml" ? "application/xml" : (tipo == "pdf" ? "application/pdf" : "text/html");
            // XML must contain the invoice's UUID and PDF must pass the signature check. Other
            // types are stored without content checks.
            if (tipo == "xml")
                ValidarXmlDelComprobante(comprobante, documento.Contenido);
            if (tipo == "pdf" && !EsPdf(documento.Contenido))
                throw new InvalidOperationException("El proveedor no devolvió un PDF válido.");
            // Only XML is compressed before storage.
            return GuardarBytes(comprobante, tipo, mime, documento.Contenido, tipo == "xml");
        }

        /// <summary>
        /// Parses the XML and requires the first TimbreFiscalDigital element, in any namespace, to
        /// carry a UUID attribute equal to the invoice's UUID, ignoring case. A missing element,
        /// attribute or value fails the same way as a different UUID.
        /// </summary>
        private static void ValidarXmlDelComprobante(FiscalComprobante comprobante, byte[] contenido)
        {
            try
            {
                // DTDs are prohibited and no resolver is set, so the parser never fetches external
                // entities.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                };
                using (var memoria = new MemoryStream(contenido))
                using (var lector = XmlReader.Create(memoria, settings))
                {
                    var documento = XDocument.Load(lector, LoadOptions.None);
                    var timbre = documento.Descendants().FirstOrDefault(e => string.Equals(e.Name.LocalName, "TimbreFiscalDigital", StringComparison.Ordinal));
                    var uuidXml = timbre?.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, "UUID", StringComparison.OrdinalIgnoreCase))?.Value?.Trim();
                    if (string.IsNullOrWhiteSpace(uuidXml) || !string.Equals(uuidXml, comprobante.Uuid, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("El XML descargado no pertenece al UUID del comprobante seleccionado.");
                }
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex) when (ex is XmlException || ex is IOException)
            {
                throw new InvalidOperationException("El proveedor no devolvió un XML fiscal válido.", ex);
            }
        }

        /// <summary>
        /// Checks that the content starts with a fixed five-byte signature. Content shorter than
        /// five bytes or null is rejected.
        /// </summary>
        private static bool EsPdf(byte[] contenido)
        {
            return contenido != null && contenido.Length >= 5 && contenido[0] == 0x25 && contenido[1] == 0x50 && contenido[2] == 0x44 && contenido[3] == 0x46 && contenido[4] == 0x2D;
        }

        /// <summary>
        /// Stores content for an invoice, optionally gzip-compressed. The hash is always taken from
        /// the uncompressed bytes, so it stays the same whether or not the copy is compressed. A
        /// receipt ("acuse") gets an .xml name, and other types use their type name as the
        /// extension.
        /// </summary>
        private FiscalArchivo GuardarBytes(FiscalComprobante comprobante, string tipo, string mime, byte[] original, bool comprimir)
        {
            var almacenado = comprimir ? Comprimir(original) : original;
            var archivo = new FiscalArchivo
            {
                ComprobanteId = comprobante.Id,
                Tipo = tipo,
                Nombre = NombreSeguro(comprobante) + "." + (tipo == "acuse" ? "xml" : tipo),
                MimeType = mime,
                Contenido = almacenado,
                Comprimido = comprimir,
                Sha256 = Sha256(original),
                FechaCreacion = DateTime.Now
            };
            archivo.Id = _repo.GuardarArchivo(archivo);
            return archivo;
        }

        /// <summary>
        /// Appends an audit event with the detail cut to 1000 characters and the local time as its
        /// date.
        /// </summary>
        private void Evento(int comprobanteId, int? operacionId, int? usuarioId, string tipo, string detalle, string datosJson)
        {
            _repo.RegistrarEvento(new FiscalEvento
            {
                ComprobanteId = comprobanteId,
                OperacionId = operacionId,
                UsuarioId = usuarioId,
                Tipo = tipo,
                Detalle = Limitar(detalle, 1000),
                DatosJson = datosJson,
                Fecha = DateTime.Now
            });
        }

        /// <summary>
        /// Loads an invoice by id and turns a missing one into an InvalidOperationException with a
        /// user-facing message.
        /// </summary>
        private FiscalComprobante ExigirComprobante(int id)
        {
            var comprobante = _repo.ObtenerComprobantePorId(id);
            if (comprobante == null) throw new InvalidOperationException("No se encontró el CFDI seleccionado.");
            return comprobante;
        }

        /// <summary>
        /// Only HTTP 429, 500, 502, 503 and 504 are retried. A missing status, as with a timeout or
        /// a provider code without a status, never is.
        /// </summary>
        private static bool EsReintentable(HttpStatusCode? codigo)
        {
            if (!codigo.HasValue) return false;
            var valor = (int)codigo.Value;
            return valor == 429 || valor == 500 || valor == 502 || valor == 503 || valor == 504;
        }

        /// <summary>
        /// Trims and lowercases the provider state first, so " Cancelled " gives "cancelado". Null
        /// or unknown states give cancelacion_pendiente.
        /// </summary>
        private static string EstadoCancelacion(string proveedor)
        {
            var valor = (proveedor ?? "").Trim().ToLowerInvariant();
            return valor == "canceled" || valor == "cancelled" || valor == "cancelado" ? "cancelado" : "cancelacion_pendiente";
        }

        /// <summary>
        /// Same cancellation mapping as EstadoCancelacion, but any other value returns the caller's
        /// default.
        /// </summary>
        private static string EstadoConsulta(string proveedor, string porDefecto)
        {
            var valor = (proveedor ?? "").Trim().ToLowerInvariant();
            return valor == "canceled" || valor == "cancelled" || valor == "cancelado" ? "cancelado" : porDefecto;
        }

        /// <summary>
        /// Checks the issuer configuration: an RFC of 12 or 13 characters, a non-blank name, a
        /// 3-digit regime and a 5-digit postal code. The lengths are checked before EsDigitos
        /// because an empty string passes EsDigitos.
        /// </summary>
        private static void ValidarEmisor(string rfc, string nombre, string regimen, string cp)
        {
            if (rfc.Length < 12 || rfc.Length > 13) throw new InvalidOperationException("Configura un RFC válido para el emisor.");
            if (string.IsNullOrWhiteSpace(nombre)) throw new InvalidOperationException("Configura el nombre fiscal exacto del emisor.");
            if (regimen.Length != 3 || !EsDigitos(regimen)) throw new InvalidOperationException("Configura el régimen fiscal del emisor.");
            if (cp.Length != 5 || !EsDigitos(cp)) throw new InvalidOperationException("Configura el código postal de expedición.");
        }

        private static bool EsDigitos(string valor)
        {
            for (var i = 0; i < valor.Length; i++) if (!char.IsDigit(valor[i])) return false;
            return true;
        }

        /// <summary>
        /// Only "produccion", trimmed and in any case, selects production. Every other value,
        /// including null or typos, falls back to "pruebas".
        /// </summary>
        private static string NormalizarAmbiente(string ambiente)
        {
            return string.Equals((ambiente ?? "").Trim(), "produccion", StringComparison.OrdinalIgnoreCase) ? "produccion" : "pruebas";
        }

        /// <summary>
        /// Trims and lowercases the provider code. A blank value becomes the default code used
        /// elsewhere in this class.
        /// </summary>
        private static string NormalizarProveedor(string proveedor)
        {
            var valor = (proveedor ?? string.Empty).Trim().ToLowerInvariant();
            return valor.Length == 0 ? "facturama" : valor;
        }

        private static string Mayusculas(string valor) { return (valor ?? "").Trim().ToUpperInvariant(); }
        /// <summary>
        /// Rounds to two decimals with halves away from zero: 2.345 gives 2.35 and -2.345 gives
        /// -2.35.
        /// </summary>
        private static decimal Moneda(decimal valor) { return Math.Round(valor, 2, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// Cuts a string to at most maximo characters. Null and empty values pass through, so a
        /// 1200-character message becomes its first 1000.
        /// </summary>
        private static string Limitar(string valor, int maximo) { return string.IsNullOrEmpty(valor) || valor.Length <= maximo ? valor : valor.Substring(0, maximo); }

        /// <summary>
        /// Builds a file name from the local folio, or the invoice id when there is none, and
        /// replaces characters the platform forbids. A folio "A/1" becomes "cfdi-A_1".
        /// </summary>
        private static string NombreSeguro(FiscalComprobante comprobante)
        {
            var nombre = string.IsNullOrWhiteSpace(comprobante.FolioLocal) ? comprobante.Id.ToString(CultureInfo.InvariantCulture) : comprobante.FolioLocal;
            foreach (var invalido in Path.GetInvalidFileNameChars()) nombre = nombre.Replace(invalido, '_');
            return "cfdi-" + nombre;
        }

        /// <summary>
        /// The gzip stream is created with leaveOpen set to true and disposed first, so its trailer
        /// is written before the memory stream is read.
        /// </summary>
        private static byte[] Comprimir(byte[] contenido)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
                    gzip.Write(contenido, 0, contenido.Length);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Returns the SHA-256 digest as 64 lowercase hex characters. Null input hashes like an
        /// empty array.
        /// </summary>
        private static string Sha256(byte[] contenido)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(contenido ?? new byte[0]);
                var builder = new StringBuilder(bytes.Length * 2);
                foreach (var item in bytes) builder.Append(item.ToString("x2", CultureInfo.InvariantCulture));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Serializes with the data contract JSON serializer and decodes the bytes as UTF-8. The
        /// hash comparisons in this class depend on the same type always producing the same text.
        /// </summary>
        private static string Serializar<T>(T valor)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, valor);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// A blank string is rejected before parsing. Other parse errors surface as the
        /// serializer's own exceptions.
        /// </summary>
        private static T Deserializar<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new InvalidOperationException("La operación fiscal no contiene una solicitud.");
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        /// <summary>
        /// Public entry for a new global invoice over several sales, with no rejected invoice to
        /// replace.
        /// </summary>
        public FiscalComprobante PrepararFacturaGlobal(IEnumerable<int> ventaIds, string periodicidad, string meses, int anio, int usuarioId)
        {
            return PrepararFacturaGlobalInterna(ventaIds, periodicidad, meses, anio, usuarioId, null);
        }

        /// <summary>
        /// Creates a new global invoice to replace a rejected one. The selected sales must be
        /// exactly those linked to the rejected invoice.
        /// </summary>
        public FiscalComprobante ReintentarFacturaGlobalRechazada(int comprobanteErrorId, IEnumerable<int> ventaIds, string periodicidad, string meses, int anio, int usuarioId)
        {
            var errorComprobante = ExigirReintentoPermitido(comprobanteErrorId, true);
            var relacionadas = _repo.ListarVentasRelacionadas(errorComprobante.Id);
            // The selection is sorted ascending and compared element by element with the stored
            // list. Related [3,5,9] and a selection {9,3,5} match, while a missing, extra or
            // repeated id fails.
            var seleccion = (ventaIds ?? Enumerable.Empty<int>()).OrderBy(id => id).ToList();
            if (!relacionadas.SequenceEqual(seleccion))
                throw new InvalidOperationException("El reintento global debe incluir exactamente las ventas del comprobante rechazado.");
            return PrepararFacturaGlobalInterna(seleccion, periodicidad, meses, anio, usuarioId, errorComprobante);
        }

        /// <summary>
        /// Overload that reuses the rejected invoice's own linked sales as the selection.
        /// </summary>
        public FiscalComprobante ReintentarFacturaGlobalRechazada(int comprobanteErrorId, string periodicidad, string meses, int anio, int usuarioId)
        {
            return ReintentarFacturaGlobalRechazada(comprobanteErrorId, _repo.ListarVentasRelacionadas(comprobanteErrorId), periodicidad, meses, anio, usuarioId);
        }

        public List<int> VentasDeFacturaGlobal(int comprobanteId) { return _repo.ListarVentasRelacionadas(comprobanteId); }

        /// <summary>
        /// Null, cancelled and error invoices are not in force. Every other state, pending or
        /// uncertain included, is.
        /// </summary>
        private static bool EstaVigente(FiscalComprobante comprobante)
        {
            return comprobante != null
                && !string.Equals(comprobante.Estado, "cancelado", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(comprobante.Estado, "error", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates a new individual invoice to replace a rejected one for the same sale, after
        /// checking that no other valid invoice exists for that sale.
        /// </summary>
        public FiscalComprobante ReintentarFacturaRechazada(int comprobanteErrorId, Cliente receptor, int usuarioId)
        {
            if (!_config.GetBool("fiscal.habilitada", false))
                throw new InvalidOperationException("La facturación electrónica todavía no está activada para este negocio.");
            var errorComprobante = ExigirReintentoPermitido(comprobanteErrorId, false);
            if (!errorComprobante.VentaId.HasValue)
                throw new InvalidOperationException("El comprobante rechazado no tiene una venta individual asociada.");
            // Another record for the sale blocks the retry only if it is in force and is not
            // itself a retry of this rejected invoice. A repeated retry call can therefore reach
            // the creation step and return the record already made.
            var actual = _repo.ObtenerComprobantePorVenta(errorComprobante.VentaId.Value);
            if (actual != null && actual.Id != errorComprobante.Id && EstaVigente(actual) && !string.Equals(actual.IdempotenciaClave, ClaveReintento(errorComprobante.Id), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("La venta ya tiene otro CFDI vigente. Actualiza la pantalla antes de continuar.");
            return CrearFacturaIndividual(errorComprobante.VentaId.Value, receptor, usuarioId, errorComprobante);
        }

        /// <summary>
        /// Builds the issue request for a completed sale, derives a stable order number and
        /// idempotency key, and stores the invoice with its pending issue operation in one
        /// repository call. When storing fails, it returns a matching record stored under the same
        /// key, if there is one, and rethrows otherwise.
        /// </summary>
        private FiscalComprobante CrearFacturaIndividual(int ventaId, Cliente receptor, int usuarioId, FiscalComprobante origenError)
        {
            var venta = _ventas.ObtenerPorId(ventaId);
            if (venta == null) throw new InvalidOperationException("No se encontró la venta seleccionada.");
            // Only sales with state "completada", in any casing, can be invoiced.
            if (!string.Equals(venta.Estado, "completada", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Sólo se puede facturar un ticket finalizado y vigente.");
            var ambiente = NormalizarAmbiente(_config.Get("fiscal.ambiente", "pruebas"));
            var proveedor = NormalizarProveedor(_config.Get("fiscal.proveedor", "facturama"));
            // The issuer RFC falls back to the business RFC setting and is uppercased, so it stays
            // the same inside the fingerprint and key below.
            var rfc = Mayusculas(_config.Get("fiscal.emisor.rfc", _config.Get("negocio.rfc", "")));
            var emisorNombre = Mayusculas(_config.Get("fiscal.emisor.nombre", _config.NegocioNombre));
            var regimen = _config.Get("fiscal.emisor.regimen", "").Trim();
            var solicitud = _builder.Construir(venta, receptor);
            // The order number comes from the sale id, folio, timestamp ticks, environment and
            // RFC. For sale 42 it is "MT-V-42-" followed by the first 16 hex digits of the SHA-256
            // hash, uppercased. The same sale in the same environment always gets the same number,
            // which is what reconciliation by order searches for.
            var huella = string.Concat(venta.Id.ToString(), "|", venta.Folio ?? string.Empty, "|", venta.Fecha.Ticks.ToString(), "|", ambiente, "|", rfc);
            var folioEntrega = Sha256(Encoding.UTF8.GetBytes(huella)).Substring(0, 16).ToUpperInvariant();
            solicitud.NumeroOrden = "MT-V-" + venta.Id + "-" + folioEntrega;
            var json = Serializar(solicitud);
            var hash = Sha256(Encoding.UTF8.GetBytes(json));
            // Validation runs after the request is built because the expedition postal code comes
            // from the request.
            ValidarEmisor(rfc, emisorNombre, regimen, solicitud.LugarExpedicion);
            var ahora = DateTime.Now;
            // A first attempt uses "cfdi:I:<environment>:<RFC>:venta:<id>:<fingerprint>". A retry
            // uses the rejected invoice's key, for example "cfdi:reintento:error:12".
            var idempotencia = origenError == null ? "cfdi:I:" + ambiente + ":" + rfc + ":venta:" + venta.Id + ":" + folioEntrega : ClaveReintento(origenError.Id);
            // Withheld and transferred tax amounts are summed over every concept, then rounded to
            // two decimals when stored.
            var trasladados = 0m; var retenciones = 0m;
            foreach (var concepto in solicitud.Conceptos)
                foreach (var impuesto in concepto.Impuestos)
                {
                    if (impuesto.EsRetencion) retenciones += impuesto.Importe;
                    else trasladados += impuesto.Importe;
                }
            // The same hash fills both SolicitudHash and PayloadHash. ProcesarEmisionAsync
            // compares the first, and CoincideSolicitudPreparada requires both.
            var comprobante = new FiscalComprobante
            {
                VentaId = venta.Id,
                CreadoPorUsuarioId = usuarioId <= 0 ? (int?)null : usuarioId,
                FolioLocal = venta.Folio,
                EmisorRfc = rfc,
                EmisorNombre = emisorNombre,
                EmisorRegimenFiscal = regimen,
                LugarExpedicion = solicitud.LugarExpedicion,
                ReceptorRfc = solicitud.Receptor.Rfc,
                ReceptorNombre = solicitud.Receptor.Nombre,
                ReceptorRegimenFiscal = solicitud.Receptor.RegimenFiscal,
                ReceptorCodigoPostal = solicitud.Receptor.CodigoPostalFiscal,
                ReceptorUsoCfdi = solicitud.Receptor.UsoCfdi,
                ReceptorCorreo = string.IsNullOrWhiteSpace(receptor.CorreoFacturacion) ? receptor.Correo : receptor.CorreoFacturacion,
                TipoComprobante = solicitud.TipoComprobante,
                Serie = solicitud.Serie,
                Folio = solicitud.Folio,
                FormaPago = solicitud.FormaPago,
                MetodoPago = solicitud.MetodoPago,
                Moneda = solicitud.Moneda,
                TipoCambio = solicitud.TipoCambio,
                Exportacion = solicitud.Exportacion,
                Subtotal = solicitud.Subtotal,
                Descuento = solicitud.Descuento,
                TotalImpuestosTrasladados = Moneda(trasladados),
                TotalImpuestosRetenidos = Moneda(retenciones),
                Total = solicitud.Total,
                Ambiente = ambiente,
                Proveedor = proveedor,
                Estado = "pendiente_envio",
                IdempotenciaClave = idempotencia,
                SolicitudHash = hash,
                PayloadHash = hash,
                VersionCfdi = "4.0",
                ConceptosJson = json,
                FechaCreacion = ahora,
                FechaActualizacion = ahora
            };
            // The operation carries the same key and JSON as the invoice. It starts available
            // immediately and is linked to the invoice when the repository stores both.
            var operacion = new FiscalOperacion
            {
                Tipo = OperacionEmitir,
                Estado = "pendiente",
                IdempotenciaClave = idempotencia,
                SolicitudJson = json,
                DisponibleDesde = ahora,
                FechaCreacion = ahora,
                FechaActualizacion = ahora
            };
            try
            {
                // A first attempt and a retry are stored through different repository methods,
                // each returning the new invoice id.
                comprobante.Id = origenError == null ? _repo.CrearComprobanteConOperacion(comprobante, operacion) : _repo.CrearReintentoConOperacion(origenError.Id, comprobante, operacion);
            }
            catch
            {
                // Another caller may already have stored the same request. That record is returned
                // only if key, environment, provider and both hashes match, and any other failure
                // is rethrown.
                var ganador = origenError == null ? _repo.ObtenerComprobantePorVenta(ventaId) : ObtenerReintentoPreparado(origenError.Id);
                if (CoincideSolicitudPreparada(ganador, idempotencia, ambiente, proveedor, hash))
                    return ganador;
                throw;
            }
            // A retry logs an event on both the rejected and the new invoice so each history
            // points to the other.
            if (origenError == null)
                Evento(comprobante.Id, null, usuarioId <= 0 ? (int?)null : usuarioId, "preparado", "CFDI preparado y agregado a la cola.", null);
            else
            {
                Evento(origenError.Id, null, usuarioId <= 0 ? (int?)null : usuarioId, "reintento_preparado", "Se creó el nuevo intento fiscal " + comprobante.Id + " después de corregir el rechazo.", null);
                Evento(comprobante.Id, null, usuarioId <= 0 ? (int?)null : usuarioId, "preparado_como_reintento", "Nuevo intento del comprobante rechazado " + origenError.Id + ".", null);
            }
            // The stored record is returned when available, otherwise the in-memory invoice with
            // its new id.
            return _repo.ObtenerComprobantePorId(comprobante.Id) ?? comprobante;
        }

        /// <summary>
        /// Lets a rejected invoice be retried only when its state is exactly error (ignoring case),
        /// its global flag matches the caller, and it carries no provider id or UUID. The uncertain
        /// and cancelled states get specific messages before the generic one.
        /// </summary>
        private FiscalComprobante ExigirReintentoPermitido(int comprobanteId, bool debeSerGlobal)
        {
            var errorComprobante = ExigirComprobante(comprobanteId);
            if (string.Equals(errorComprobante.Estado, "resultado_por_confirmar", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("El resultado del CFDI todavía es incierto. Debe conciliarse con el proveedor y no puede volver a emitirse.");
            if (string.Equals(errorComprobante.Estado, "cancelado", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Un CFDI cancelado requiere una sustitución relacionada; esa operación aún no está disponible.");
            if (!string.Equals(errorComprobante.Estado, "error", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Sólo un comprobante rechazado con estado error puede crear un reintento.");
            if (errorComprobante.EsGlobal != debeSerGlobal)
                throw new InvalidOperationException(debeSerGlobal ? "Selecciona una factura global rechazada." : "Este rechazo corresponde a una factura global y debe reintentarse desde Factura global.");
            // Any provider id or UUID suggests the document may exist at the provider, so
            // reconciliation must happen before a retry.
            if (!string.IsNullOrWhiteSpace(errorComprobante.ProveedorDocumentoId) || !string.IsNullOrWhiteSpace(errorComprobante.Uuid))
                throw new InvalidOperationException("El comprobante tiene datos de una posible emisión y debe conciliarse antes de cualquier reintento.");
            return errorComprobante;
        }

        /// <summary>
        /// Finds the invoice created by an earlier retry of this rejected invoice through the retry
        /// key. Returns null when no operation has that key.
        /// </summary>
        private FiscalComprobante ObtenerReintentoPreparado(int comprobanteErrorId)
        {
            var existente = _repo.ObtenerOperacionPorIdempotencia(ClaveReintento(comprobanteErrorId));
            return existente == null ? null : _repo.ObtenerComprobantePorId(existente.ComprobanteId);
        }

        /// <summary>
        /// The retry key depends only on the rejected invoice id, so retrying the same invoice
        /// twice can never produce two keys.
        /// </summary>
        private static string ClaveReintento(int comprobanteErrorId)
        {
            return "cfdi:reintento:error:" + comprobanteErrorId.ToString();
        }

        /// <summary>
        /// True only when a stored invoice has the same key, environment and provider, ignoring
        /// case, and both of its hashes equal the new hash. A null invoice gives false.
        /// </summary>
        private static bool CoincideSolicitudPreparada(FiscalComprobante comprobante, string idempotencia, string ambiente, string proveedor, string hash)
        {
            return comprobante != null
                && string.Equals(comprobante.IdempotenciaClave, idempotencia, StringComparison.OrdinalIgnoreCase)
                && string.Equals(comprobante.Ambiente, ambiente, StringComparison.OrdinalIgnoreCase)
                && string.Equals(comprobante.Proveedor, proveedor, StringComparison.OrdinalIgnoreCase)
                && string.Equals(comprobante.SolicitudHash, hash, StringComparison.OrdinalIgnoreCase)
                && string.Equals(comprobante.PayloadHash, hash, StringComparison.OrdinalIgnoreCase);
        }
    }
}
