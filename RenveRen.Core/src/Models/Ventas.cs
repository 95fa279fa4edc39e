/*
 * Sale data passed between layers. A Venta owns its DetalleVenta lines and PagoVenta payments,
 * plus the receiver and payment fields for the fiscal invoice. DevolucionResultado reports what is
 * returned per payment method on cancellation. Pendiente holds a parked ticket as VentaLinea rows,
 * together with the same three Red* fields that Venta carries.
 */
using System;
using System.Collections.Generic;
using RenveRen.Core.Dtos;

namespace RenveRen.Core.Models
{
    public class Venta
    {
        public int Id { get; set; }
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public int CajaSesionId { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        /// <summary>
        /// Subtotal, Descuento, Impuesto and Total are independent stored values; nothing in this
        /// class recomputes Total from the others.
        /// </summary>
        public decimal Total { get; set; }
        public string Estado { get; set; }
        public string MotivoCancelacion { get; set; }
        /// <summary>
        /// Nullable so a sale that was never cancelled, or has no client, can carry no id rather
        /// than 0.
        /// </summary>
        public int? UsuarioCancelaId { get; set; }
        public int? ClienteId { get; set; }
        public string ReceptorRfc { get; set; }
        public string ReceptorNombreFiscal { get; set; }
        public string ReceptorRegimenFiscal { get; set; }
        public string ReceptorCodigoPostal { get; set; }
        public string ReceptorUsoCfdi { get; set; }
        public string ReceptorCorreo { get; set; }
        public string FormaPagoSat { get; set; }
        public string MetodoPagoSat { get; set; }
        public string MonedaSat { get; set; }
        public string ExportacionSat { get; set; }
        /// <summary>Not stored: parked ticket to delete, and the Multicaja network request.</summary>
        public int? PendienteId { get; set; }
        public string RedEquipo { get; set; }
        public string RedOperacion { get; set; }
        public string RedContenido { get; set; }
        /// <summary>
        /// Detalles and Pagos start as empty lists so lines and payments can be added right after
        /// construction. A setter can still replace either one with null.
        /// </summary>
        public List<DetalleVenta> Detalles { get; set; } = new List<DetalleVenta>();
        public List<PagoVenta> Pagos { get; set; } = new List<PagoVenta>();
    }

    /// <summary>
    /// Sale line. ProductoId 0 is a free-text line (stored as NULL).
    /// </summary>
    public class DetalleVenta
    {
        public int Id { get; set; }
        public int VentaId { get; set; }
        public int ProductoId { get; set; }
        public string Descripcion { get; set; }
        public decimal Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal CostoUnitario { get; set; }
        public decimal Descuento { get; set; }
        public decimal Subtotal { get; set; }
        public int? PromocionId { get; set; }
        public string PromocionNombre { get; set; }
        public string PromocionTipo { get; set; }
        /// <summary>
        /// PromocionVeces and PromocionDescuento default to 0 when no promotion applies, since they
        /// are not nullable like PromocionId.
        /// </summary>
        public int PromocionVeces { get; set; }
        public decimal PromocionDescuento { get; set; }
        public string ClaveProdServ { get; set; }
        public string ClaveUnidad { get; set; }
        public string NombreUnidadSat { get; set; }
        public string ObjetoImpuesto { get; set; }
        /// <summary>
        /// The fiscal rates and amounts are nullable, so a tax that does not apply (null) stays
        /// distinct from a tax at rate 0. For example, IvaTasa null is different from IvaTasa 0.
        /// </summary>
        public decimal? IvaTasa { get; set; }
        public decimal? IepsTasa { get; set; }
        public decimal? RetencionIvaTasa { get; set; }
        public decimal? RetencionIsrTasa { get; set; }
        public decimal? BaseFiscal { get; set; }
        public decimal? IvaImporte { get; set; }
        public decimal? IepsImporte { get; set; }
        public decimal? RetencionIvaImporte { get; set; }
        public decimal? RetencionIsrImporte { get; set; }
    }

    public class PagoVenta
    {
        public int Id { get; set; }
        public int VentaId { get; set; }
        /// <summary>Lowercase method name: "efectivo", "tarjeta", "transferencia", "credito".</summary>
        public string Metodo { get; set; }
        /// <summary>
        /// Stored as a decimal to avoid the rounding that float would add to amounts.
        /// </summary>
        public decimal Monto { get; set; }
    }

    /// <summary>
    /// Amounts returned per payment method when a sale is cancelled.
    /// </summary>
    public class DevolucionResultado
    {
        /// <summary>
        /// One field for each of the four PagoVenta.Metodo values, so a cancelled sale with a 100
        /// cash payment and a 50 card payment would give Efectivo 100 and Tarjeta 50.
        /// </summary>
        public decimal Efectivo { get; set; }
        public decimal Tarjeta { get; set; }
        public decimal Transferencia { get; set; }
        public decimal Credito { get; set; }
    }

    /// <summary>
    /// Parked ticket. Partidas and Total are filled by Listar.
    /// </summary>
    public class Pendiente
    {
        public int Id { get; set; }
        public int Numero { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public DateTime Fecha { get; set; }
        public string Etiqueta { get; set; }
        public decimal DescuentoGeneral { get; set; }
        public int Partidas { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// Initialized empty like Venta.Detalles, so a new parked ticket can receive lines without
        /// a null check.
        /// </summary>
        public List<VentaLinea> Lineas { get; set; } = new List<VentaLinea>();
        public string RedEquipo { get; set; }
        public string RedOperacion { get; set; }
        public string RedContenido { get; set; }
    }
}
