/*
 * Contract for storing fiscal receipts together with their queued operations, events, relations
 * and files. Receipt writes come in several variants: some also create an operation, some create a
 * retry from the id of a receipt in error, and some link a list of sale ids for a global receipt.
 * Queued operations are claimed with an owner string, then completed, rescheduled or failed with
 * that same owner string. Each of those calls returns a bool, as does each receipt update, and the
 * caller must check it.
 */
using System;
using System.Collections.Generic;
using RenveRen.Core.Models;

namespace RenveRen.Core.Interfaces
{
    public interface IFiscalRepository
    {
        FiscalComprobante ObtenerComprobantePorId(int id);
        FiscalComprobante ObtenerComprobantePorVenta(int ventaId);
        FiscalComprobante ObtenerComprobantePorUuid(string uuid);
        List<FiscalComprobante> ListarComprobantes(DateTime? desde, DateTime? hasta, string estado, int limite);
        int CrearComprobante(FiscalComprobante comprobante);
        int CrearComprobanteConOperacion(FiscalComprobante comprobante, FiscalOperacion operacion);
        int CrearReintentoConOperacion(int comprobanteErrorId, FiscalComprobante comprobante,
            FiscalOperacion operacion);
        int CrearComprobanteGlobalConOperacion(FiscalComprobante comprobante, FiscalOperacion operacion,
            IList<int> ventaIds);
        int CrearReintentoGlobalConOperacion(int comprobanteErrorId, FiscalComprobante comprobante,
            FiscalOperacion operacion, IList<int> ventaIds);
        /// <summary>
        /// Takes the state the caller expects the stored receipt to be in, alongside the new data.
        /// </summary>
        bool ActualizarComprobante(FiscalComprobante comprobante, string estadoEsperado);
        bool ActualizarComprobanteConOperacion(FiscalComprobante comprobante, string estadoEsperado,
            FiscalOperacion operacion);
        int EncolarOperacion(FiscalOperacion operacion);
        /// <summary>
        /// Looks up an operation by its idempotency key, so a caller can check for an existing one
        /// before enqueuing.
        /// </summary>
        FiscalOperacion ObtenerOperacionPorIdempotencia(string idempotenciaClave);
        FiscalOperacion ObtenerUltimaOperacion(int comprobanteId, string tipoOperacion);
        /// <summary>
        /// Besides the owner and filters, it takes the current time and a bloqueadaHasta time. The
        /// caller supplies both rather than reading a clock here.
        /// </summary>
        FiscalOperacion ReclamarSiguienteOperacion(string propietario, string ambiente,
            string proveedor, string tipoOperacion, DateTime ahora, DateTime bloqueadaHasta);
        bool CompletarOperacion(int operacionId, string propietario, string respuestaJson,
            string proveedorOperacionId, DateTime fecha);
        bool CompletarOperacionConComprobante(int operacionId, string propietario, string respuestaJson,
            string proveedorOperacionId, DateTime fecha, FiscalComprobante comprobante, string estadoEsperado);
        /// <summary>
        /// disponibleDesde sets when the rescheduled operation becomes available again; it is
        /// passed with an error code and message.
        /// </summary>
        bool ReprogramarOperacion(int operacionId, string propietario, DateTime disponibleDesde,
            string codigoError, string mensajeError, DateTime fecha);
        bool ReprogramarOperacionConComprobante(int operacionId, string propietario, DateTime disponibleDesde,
            string codigoError, string mensajeError, DateTime fecha, FiscalComprobante comprobante,
            string estadoEsperado);
        bool FallarOperacion(int operacionId, string propietario, string codigoError, string mensajeError,
            DateTime fecha);
        bool FallarOperacionConComprobante(int operacionId, string propietario, string codigoError,
            string mensajeError, DateTime fecha, FiscalComprobante comprobante, string estadoEsperado);
        void RegistrarEvento(FiscalEvento eventoFiscal);
        List<FiscalEvento> ListarEventos(int comprobanteId);
        int GuardarRelacion(FiscalRelacion relacion);
        List<FiscalRelacion> ListarRelaciones(int comprobanteId, bool soloActivas);
        /// <summary>
        /// Returns the sale ids linked to a receipt, the same kind of list the global-receipt
        /// methods accept.
        /// </summary>
        List<int> ListarVentasRelacionadas(int comprobanteId);
        void DesactivarRelaciones(int comprobanteId);
        int GuardarArchivo(FiscalArchivo archivo);
        FiscalArchivo ObtenerArchivo(int comprobanteId, string tipo);
    }
}
