/*
 * Plain records for fiscal receipt storage: a FiscalComprobante with its FiscalOperacion entries,
 * FiscalEvento history, FiscalRelacion links and FiscalArchivo documents, the last four pointing
 * back through ComprobanteId. The classes hold data only and check nothing. Optional ids and dates
 * are nullable so unset stays null, while non-nullable dates default to DateTime.MinValue.
 */
using System;

namespace RenveRen.Core.Models
{
    /// <summary>
    /// CFDI receipt, one row of fiscal_comprobantes. VentaId is null for a global invoice.
    /// Estado takes the values of EstadosComprobanteFiscal.
    /// </summary>
    public class FiscalComprobante
    {
        public int Id { get; set; }
        public int? VentaId { get; set; }
        public string FolioLocal { get; set; }
        public string Serie { get; set; }
        public string Folio { get; set; }
        public string TipoComprobante { get; set; }
        /// <summary>
        /// Ambiente, Proveedor, Estado and the other code-like members are free strings, so no
        /// value is rejected by the type itself.
        /// </summary>
        public string Ambiente { get; set; }
        public string Proveedor { get; set; }
        public string ProveedorDocumentoId { get; set; }
        public string Uuid { get; set; }
        public string Estado { get; set; }
        public string IdempotenciaClave { get; set; }
        public string SolicitudHash { get; set; }
        public string PayloadHash { get; set; }
        public string VersionCfdi { get; set; }
        public bool EsGlobal { get; set; }
        public string Periodicidad { get; set; }
        public string Meses { get; set; }
        public int? Anio { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime FechaActualizacion { get; set; }
        public DateTime? FechaEmision { get; set; }
        public DateTime? FechaTimbrado { get; set; }
        public DateTime? FechaCancelacionSolicitud { get; set; }
        public DateTime? FechaCancelacion { get; set; }
        public int? CreadoPorUsuarioId { get; set; }
        public string EmisorRfc { get; set; }
        public string EmisorNombre { get; set; }
        public string EmisorRegimenFiscal { get; set; }
        public string LugarExpedicion { get; set; }
        public string ReceptorRfc { get; set; }
        public string ReceptorNombre { get; set; }
        public string ReceptorRegimenFiscal { get; set; }
        public string ReceptorCodigoPostal { get; set; }
        public string ReceptorUsoCfdi { get; set; }
        public string ReceptorCorreo { get; set; }
        public string FormaPago { get; set; }
        public string MetodoPago { get; set; }
        public string Moneda { get; set; }
        /// <summary>
        /// Nullable, so an absent exchange rate stays null rather than 0.
        /// </summary>
        public decimal? TipoCambio { get; set; }
        public string Exportacion { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal TotalImpuestosTrasladados { get; set; }
        public decimal TotalImpuestosRetenidos { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// Held as raw text; nothing here parses or validates the JSON.
        /// </summary>
        public string ConceptosJson { get; set; }
        public string CodigoError { get; set; }
        public string MensajeError { get; set; }
        public string MotivoCancelacion { get; set; }
        public string UuidSustituto { get; set; }
    }

    /// <summary>
    /// Queued provider operation ("emitir" or "cancelar") for a receipt.
    /// </summary>
    public class FiscalOperacion
    {
        public int Id { get; set; }
        public int ComprobanteId { get; set; }
        public string Tipo { get; set; }
        public string Estado { get; set; }
        public string IdempotenciaClave { get; set; }
        public string SolicitudJson { get; set; }
        public string RespuestaJson { get; set; }
        public string ProveedorOperacionId { get; set; }
        /// <summary>
        /// Starts at 0 on a new instance.
        /// </summary>
        public int Intentos { get; set; }
        /// <summary>
        /// Not nullable, so an unset value is DateTime.MinValue rather than null.
        /// </summary>
        public DateTime DisponibleDesde { get; set; }
        public string BloqueadaPor { get; set; }
        /// <summary>
        /// Nullable, paired with BloqueadaPor, so an entry can exist with neither set.
        /// </summary>
        public DateTime? BloqueadaHasta { get; set; }
        public string CodigoError { get; set; }
        public string MensajeError { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime FechaActualizacion { get; set; }
    }

    public class FiscalEvento
    {
        public int Id { get; set; }
        public int ComprobanteId { get; set; }
        /// <summary>
        /// Both ids are nullable, so an event may be stored without an operation or a user.
        /// </summary>
        public int? OperacionId { get; set; }
        public int? UsuarioId { get; set; }
        public string Tipo { get; set; }
        public string Detalle { get; set; }
        public string DatosJson { get; set; }
        public DateTime Fecha { get; set; }
    }

    /// <summary>
    /// Link of a receipt to a sale ("venta_global") or to the receipt it retries ("reintento_de").
    /// </summary>
    public class FiscalRelacion
    {
        public int Id { get; set; }
        public int ComprobanteId { get; set; }
        public string Tipo { get; set; }
        public int? VentaId { get; set; }
        /// <summary>
        /// VentaId and ComprobanteRelacionadoId are both nullable, so one row shape serves either
        /// kind of link.
        /// </summary>
        public int? ComprobanteRelacionadoId { get; set; }
        public string UuidRelacionado { get; set; }
        public string TipoRelacionCfdi { get; set; }
        /// <summary>
        /// Defaults to true on new instances, unlike the other bool members in these models, which
        /// start false.
        /// </summary>
        public bool Activa { get; set; } = true;
        public DateTime FechaCreacion { get; set; }
    }

    /// <summary>
    /// Stored document of a receipt ("xml", "pdf", "html", "acuse"). Contenido is gzip when
    /// Comprimido; Sha256 is of the uncompressed bytes.
    /// </summary>
    public class FiscalArchivo
    {
        public int Id { get; set; }
        public int ComprobanteId { get; set; }
        public string Tipo { get; set; }
        public string Nombre { get; set; }
        public string MimeType { get; set; }
        /// <summary>
        /// To check Sha256 on a compressed row, gunzip Contenido first and hash the result; hashing
        /// the stored bytes directly would not match.
        /// </summary>
        public byte[] Contenido { get; set; }
        public bool Comprimido { get; set; }
        public string RutaCache { get; set; }
        public string Sha256 { get; set; }
        public DateTime FechaCreacion { get; set; }
    }
}
