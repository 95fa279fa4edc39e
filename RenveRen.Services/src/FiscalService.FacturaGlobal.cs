using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RenveRen.Core.Models;

namespace RenveRen.Services
{
    public sealed partial class FiscalService
    {
        /// <summary>
        /// Prepares a global invoice for the selected sales, or, with origenError, the retry of a
        /// rejected one. Mirrors CrearFacturaIndividual; the repository links the sales.
        /// </summary>
        private FiscalComprobante PrepararFacturaGlobalInterna(IEnumerable<int> ventaIds, string periodicidad, string meses, int anio, int usuarioId, FiscalComprobante origenError)
        {
            if (!_config.GetBool("fiscal.habilitada", false))
                throw new InvalidOperationException("La facturación electrónica todavía no está activada para este negocio.");
            // Sorted so the same set of sales in any order yields the same huella and folio.
            var seleccion = (ventaIds ?? Enumerable.Empty<int>()).OrderBy(id => id).ToList();
            if (seleccion.Count == 0) throw new InvalidOperationException("Selecciona al menos una venta para la factura global.");
            // Duplicates are rejected rather than removed, so the caller sees the mistake.
            if (seleccion.Distinct().Count() != seleccion.Count) throw new InvalidOperationException("Una venta no puede repetirse dentro de la factura global.");
            // A sale that no longer exists stays as null, so the builder reports it.
            var ventas = seleccion.Select(id => _ventas.ObtenerPorId(id)).ToList();
            // Trimmed before hashing, so surrounding spaces do not produce a different folio.
            periodicidad = (periodicidad ?? string.Empty).Trim();
            meses = (meses ?? string.Empty).Trim();
            var ambiente = NormalizarAmbiente(_config.Get("fiscal.ambiente", "pruebas"));
            var proveedor = NormalizarProveedor(_config.Get("fiscal.proveedor", "facturama"));
            // Uppercased before it enters the huella, so letter case does not change the folio.
            // Falls back to negocio.rfc.
            var rfc = Mayusculas(_config.Get("fiscal.emisor.rfc", _config.Get("negocio.rfc", "")));
            var emisorNombre = Mayusculas(_config.Get("fiscal.emisor.nombre", _config.NegocioNombre));
            var regimen = _config.Get("fiscal.emisor.regimen", "").Trim();
            // The same selection, environment, RFC and period always give the same folio, which is
            // also the order number used to reconcile an uncertain emission.
            var huella = string.Join(",", seleccion.Select(id => id.ToString(CultureInfo.InvariantCulture))) + "|" + ambiente + "|" + rfc + "|" + periodicidad + "|" + meses + "|" + anio.ToString(CultureInfo.InvariantCulture);
            // Example: "MT-G-" followed by the first 16 characters of the digest, upper-cased, for
            // 21 characters in total.
            var folioControl = "MT-G-" + Sha256(Encoding.UTF8.GetBytes(huella)).Substring(0, 16).ToUpperInvariant();
            // Missing sales are passed as null entries. The builder decides how to report them.
            var solicitud = new FiscalGlobalBuilder(_config).Construir(ventas, periodicidad, meses, anio, folioControl);
            var json = Serializar(solicitud);
            // The hash of the serialized request is stored as both SolicitudHash and PayloadHash.
            // It is also compared when another preparation wins the insert.
            var hash = Sha256(Encoding.UTF8.GetBytes(json));
            // Checked after building because the place of issue comes from the built request.
            ValidarEmisor(rfc, emisorNombre, regimen, solicitud.LugarExpedicion);
            // One local timestamp is shared by the comprobante and the operation.
            var ahora = DateTime.Now;
            // A first attempt's key derives from the folio, so preparing the same request twice
            // collides. A retry uses a key tied to the rejected comprobante, so the original's key
            // does not block it.
            var idempotencia = origenError == null ? "cfdi:G:" + ambiente + ":" + rfc + ":" + folioControl : ClaveReintento(origenError.Id);
            // Withheld and transferred taxes are summed separately across all concepts, then
            // rounded with Moneda.
            var trasladados = 0m; var retenciones = 0m;
            foreach (var concepto in solicitud.Conceptos)
                foreach (var impuesto in concepto.Impuestos)
                {
                    if (impuesto.EsRetencion) retenciones += impuesto.Importe;
                    else trasladados += impuesto.Importe;
                }
            // A user id of zero or below is stored as no user.
            int? usuario = usuarioId <= 0 ? (int?)null : usuarioId;
            var comprobante = new FiscalComprobante
            {
                VentaId = null,
                EsGlobal = true,
                Periodicidad = periodicidad,
                Meses = meses,
                Anio = anio,
                CreadoPorUsuarioId = usuario,
                FolioLocal = folioControl,
                EmisorRfc = rfc,
                EmisorNombre = emisorNombre,
                EmisorRegimenFiscal = regimen,
                LugarExpedicion = solicitud.LugarExpedicion,
                ReceptorRfc = solicitud.Receptor.Rfc,
                ReceptorNombre = solicitud.Receptor.Nombre,
                ReceptorRegimenFiscal = solicitud.Receptor.RegimenFiscal,
                ReceptorCodigoPostal = solicitud.Receptor.CodigoPostalFiscal,
                ReceptorUsoCfdi = solicitud.Receptor.UsoCfdi,
                ReceptorCorreo = null,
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
                // The repository stores the comprobante, its queued operation and the sale links
                // together.
                comprobante.Id = origenError == null
                    ? _repo.CrearComprobanteGlobalConOperacion(comprobante, operacion, seleccion)
                    : _repo.CrearReintentoGlobalConOperacion(origenError.Id, comprobante, operacion, seleccion);
            }
            catch
            {
                // A concurrent preparation of the same request may have stored it first.
                var previa = _repo.ObtenerOperacionPorIdempotencia(idempotencia);
                // Only a stored comprobante with the same key, environment, provider and hash is
                // returned as the result. Anything else rethrows the original exception with its
                // stack.
                var ganador = previa == null ? null : _repo.ObtenerComprobantePorId(previa.ComprobanteId);
                if (CoincideSolicitudPreparada(ganador, idempotencia, ambiente, proveedor, hash))
                    return ganador;
                throw;
            }
            // Events are written only after this call's own insert. A call that returns the other
            // preparation's comprobante writes none.
            if (origenError == null)
                Evento(comprobante.Id, null, usuario, "preparado", "CFDI global preparado con " + seleccion.Count + " venta(s) y agregado a la cola.", null);
            else
            {
                // A retry is logged on both the rejected comprobante and the new one.
                Evento(origenError.Id, null, usuario, "reintento_preparado", "Se creó el nuevo intento fiscal global " + comprobante.Id + " después de corregir el rechazo.", null);
                Evento(comprobante.Id, null, usuario, "preparado_como_reintento", "Nuevo intento del comprobante global rechazado " + origenError.Id + ".", null);
            }
            // Re-read to return the stored state; falls back to the in-memory object if the read
            // finds nothing.
            return _repo.ObtenerComprobantePorId(comprobante.Id) ?? comprobante;
        }
    }
}
